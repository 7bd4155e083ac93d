using System;
using System.Collections.Generic;
using System.Data;

using MqCenCore;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// A source row read and written through the rule's field mappings: a field's value is the
    /// cell of the column named by the external name of the mapping that has the field's ID.
    /// </summary>
    public class MappedDataRow
    {
        /// <summary>
        /// When true (the default), an external name also finds a column whose name differs only
        /// in case; when false, only the exact column name is used.
        /// </summary>
        private static bool _ignoreCase = true;

        private List<MappedField> _mappedFields;
        private DataRow _row;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields;
            _row = row;
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; private set; }

        /// <summary>
        /// Sets how external names are matched to column names for every mapped row read after
        /// this call: ignoring case (true) or exactly (false).
        /// </summary>
        public static void Initialize(bool ignoreCase)
        {
            _ignoreCase = ignoreCase;
        }

        /// <summary>
        /// The text of the field's mapped column; "" when the field is unmapped, the column is
        /// missing or the cell is empty.
        /// </summary>
        public string Get(Field field)
        {
            DataColumn col = FindMappedColumn(field);
            if (col == null)
            {
                return "";
            }
            object value = _row[col];
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        /// <summary>
        /// The field's value as a number; 0 when it is missing or not a number.
        /// </summary>
        public int GetL(Field field)
        {
            int value;
            return int.TryParse(Get(field), out value) ? value : 0;
        }

        /// <summary>
        /// Writes the field's mapped column. A field with no column gets one (named by its
        /// mapping, else by the field name), and a field with no mapping gets an in-memory
        /// mapping in the rule's list, so that a mapped load of the row stores the value.
        /// </summary>
        public void Set(Field field, string value)
        {
            DataColumn col = FindMappedColumn(field);
            if (col == null)
            {
                MappedField mappedField = _mappedFields.Find(f => f.FieldID == field.ID && !string.IsNullOrEmpty(f.ExternalFieldName));
                string columnName = mappedField != null ? mappedField.ExternalFieldName : field.Name;
                col = FindColumn(columnName);
                if (col == null)
                {
                    col = _row.Table.Columns.Add(columnName, typeof(string));
                }
                if (mappedField == null)
                {
                    mappedField = new MappedField(null, 0);
                    mappedField.ExternalFieldName = col.ColumnName;
                    mappedField.FieldID = field.ID;
                    _mappedFields.Add(mappedField);
                }
            }
            _row[col] = value;
        }

        private DataColumn FindMappedColumn(Field field)
        {
            if (_mappedFields != null && field != null)
            {
                foreach (MappedField mappedField in _mappedFields)
                {
                    if (mappedField.FieldID == field.ID && !string.IsNullOrEmpty(mappedField.ExternalFieldName))
                    {
                        DataColumn col = FindColumn(mappedField.ExternalFieldName);
                        if (col != null)
                        {
                            return col;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The column of that name, or of that name in another case when case is ignored.
        /// </summary>
        private DataColumn FindColumn(string name)
        {
            DataColumn col = _row.Table.Columns[name];
            return col != null && (_ignoreCase || col.ColumnName == name) ? col : null;
        }
    }
}
