using System.Collections.Generic;
using System.Data;
using System.Reflection;

using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// Custom conversion of source objects into the data rows of an import, and of the mapped
    /// columns of a filled row.
    /// </summary>
    public interface IImportRecordConverter
    {
        /// <summary>
        /// Columns that the import needs besides the rule's mappings (one column per external name).
        /// </summary>
        List<MappedField> RequiredMappedFields { get; set; }

        /// <summary>
        /// True when dotted external names (parent.child) read nested properties.
        /// </summary>
        bool ConvertPropertiesInLowerLevels { get; }

        ImportRule ImportRule { get; set; }

        /// <summary>
        /// Converts one mapped column of a filled row; mappedField may be null.
        /// </summary>
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);

        /// <summary>
        /// True when the converter filled the cell itself; false leaves it to the generic conversion.
        /// </summary>
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);

        /// <summary>
        /// True when the source object gets a row.
        /// </summary>
        bool ValidateAddDataRow<T>(T sourceObject);
    }

    /// <summary>
    /// Field by field conversion of objects into recordset columns.
    /// </summary>
    public interface IDataFieldConverter
    {
        IImportRecordConverter CustomConverter { get; set; }
        FieldValueCollection AdditionalFieldValues { get; set; }

        bool ValidateAdd<T>(T sourceValue);
        bool IsException(PropertyInfo sourcePropInfo);
        string Convert(object sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName);
    }

    /// <summary>
    /// An importer of one kind of entity through an import rule.
    /// </summary>
    public interface IEntityImporter<T>
    {
        ImportRule ImpRuleDefinition { get; set; }
        IImportRecordConverter CustomConverter { get; set; }
    }

    /// <summary>
    /// An importer of records through an import rule.
    /// </summary>
    public interface IRecordImporter
    {
        ImportRule ImpRuleDefinition { get; set; }
        IImportRecordConverter CustomConverter { get; set; }
    }
}
