/*
 * Convert builds the columns first, from the rule's fields and then the custom converter's
 * required fields, with duplicate or empty names skipped. It then makes one row per object,
 * reading each column's value through FindProperty and formatting it with ToText. When a custom
 * converter is set, it can drop whole objects, take over single cells, and afterwards adjust every
 * mapped column of each added row through a MappedDataRow. Dotted, nested lookups are on when
 * either this converter or the custom one asks for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Converts source objects into a table with one row per object and one text column per
    /// external name that the rule maps (plus the custom converter's required fields). A cell is
    /// the value of the object's property of that name, ignoring case.
    /// </summary>
    internal class ImportToDataTableConverter
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so every hook below is guarded by a
        /// null check.
        /// </summary>
        private IImportRecordConverter _customConverter;

        /// <summary>
        /// When true, a dotted name such as school_enrollment.grade_level reads a nested property.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels { get; set; }

        public ImportToDataTableConverter()
        {
        }

        public ImportToDataTableConverter(IImportRecordConverter customConverter)
        {
            _customConverter = customConverter;
        }

        public DataTable Convert<T>(IList<T> sourceObjects, ImportRule rule)
        {
            DataTable table = new DataTable();
            // A rule with no mapped fields gets no rule columns, but may still get the custom
            // converter's required fields.
            List<MappedField> mappedFields = rule.MappedFields ?? new List<MappedField>();

            AddColumns(table, mappedFields);
            // Added after the rule's columns; AddColumns skips names already present, so a field
            // in both lists yields one column.
            if (_customConverter != null && _customConverter.RequiredMappedFields != null)
            {
                AddColumns(table, _customConverter.RequiredMappedFields);
            }

            bool lowerLevels = ConvertPropertiesInLowerLevels || (_customConverter != null && _customConverter.ConvertPropertiesInLowerLevels);

            if (sourceObjects != null)
            {
                foreach (T sourceObject in sourceObjects)
                {
                    if (sourceObject == null)
                    {
                        continue;
                    }
                    // A false result drops the object entirely; no row is created for it.
                    if (_customConverter != null && !_customConverter.ValidateAddDataRow(sourceObject))
                    {
                        continue;
                    }

                    DataRow row = table.NewRow();
                    foreach (DataColumn col in table.Columns)
                    {
                        object owner;
                        // The column name is the property path, and the result is null when no
                        // property matches.
                        PropertyInfo property = FindProperty(sourceObject, col.ColumnName, lowerLevels, out owner);
                        // The hook runs even when no property was found; returning true means it
                        // filled the cell itself and the default copy is skipped.
                        if (_customConverter != null && _customConverter.ConvertSourceValueToDataRowColumn(row, property, sourceObject))
                        {
                            continue;
                        }
                        // The owner is null when a parent in a dotted path is null, and then the
                        // cell stays DBNull.
                        if (property != null && owner != null)
                        {
                            string value = ToText(property.GetValue(owner));
                            if (value != null)
                            {
                                row[col] = value;
                            }
                        }
                    }
                    // The row is attached to the table before the mapped-column pass, so the
                    // callbacks work on a row that is already in the table.
                    table.Rows.Add(row);

                    if (_customConverter != null)
                    {
                        MappedDataRow mappedRow = new MappedDataRow(mappedFields, row);
                        // The loop runs over a copy of the list, so it does not break if the list
                        // changes during the callbacks.
                        foreach (MappedField mappedField in mappedFields.ToList())
                        {
                            if (!string.IsNullOrEmpty(mappedField.ExternalFieldName) && table.Columns.Contains(mappedField.ExternalFieldName))
                            {
                                _customConverter.ConvertMappedDataRowColumn(table.Columns[mappedField.ExternalFieldName], mappedRow, mappedField);
                            }
                        }
                    }
                }
            }

            MqEventLog.LogInformation("ImportToDataTableConverter: " + table.Rows.Count + " rows with " + table.Columns.Count + " columns", MqEventLog.EventLogLevel.Debug);
            return table;
        }

        private static void AddColumns(DataTable table, List<MappedField> fields)
        {
            foreach (MappedField field in fields)
            {
                if (!string.IsNullOrEmpty(field.ExternalFieldName) && !table.Columns.Contains(field.ExternalFieldName))
                {
                    table.Columns.Add(field.ExternalFieldName, typeof(string));
                }
            }
        }

        /// <summary>
        /// The property a column name reads, and the object that holds it (null when a parent in a
        /// dotted name is null). Null when no such property exists.
        /// </summary>
        private static PropertyInfo FindProperty(object sourceObject, string name, bool lowerLevels, out object owner)
        {
            // The whole name is tried first, so a plain name never takes the dotted path.
            owner = sourceObject;
            PropertyInfo property = GetProperty(sourceObject.GetType(), name);
            // Example: for "school_enrollment.grade_level", part 0 finds school_enrollment on the
            // source and its value becomes the owner. Part 1 is then looked up on that value's
            // type and returned with it. If school_enrollment is null, the declared property type
            // is used instead, so grade_level is still found but its owner is null.
            if (property == null && lowerLevels && name.IndexOf('.') >= 0)
            {
                string[] parts = name.Split('.');
                Type type = sourceObject.GetType();
                for (int i = 0; i < parts.Length; i++)
                {
                    property = GetProperty(type, parts[i]);
                    if (property == null)
                    {
                        // Any missing segment makes the whole lookup fail.
                        return null;
                    }
                    if (i < parts.Length - 1)
                    {
                        owner = owner == null ? null : property.GetValue(owner);
                        // The runtime type is preferred, so properties that exist only on a
                        // derived type are still found.
                        type = owner != null ? owner.GetType() : property.PropertyType;
                    }
                }
            }
            return property;
        }

        private static PropertyInfo GetProperty(Type type, string name)
        {
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // An exact-case match wins over a case-insensitive one, and indexers are never chosen.
            return properties.FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.GetIndexParameters().Length == 0);
        }

        /// <summary>
        /// Text of a value: null stays null, dates as yyyy-MM-dd HH:mm:ss, lists as their items
        /// separated by ';'.
        /// </summary>
        private static string ToText(object value)
        {
            if (value == null)
            {
                return null;
            }
            // Strings are checked before IEnumerable, because a string is itself an enumerable of
            // chars.
            if (value is string)
            {
                return (string)value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset)
            {
                // Only the clock time is written; the offset is dropped.
                return ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // Example: ["a", null, "", 5] gives "a;5", because null and empty items are skipped.
            // Nested lists are joined the same way, and an empty list gives "" rather than null,
            // so its cell is set to an empty string.
            if (value is IEnumerable)
            {
                List<string> items = new List<string>();
                foreach (object item in (IEnumerable)value)
                {
                    string text = ToText(item);
                    if (!string.IsNullOrEmpty(text))
                    {
                        items.Add(text);
                    }
                }
                return string.Join(";", items);
            }
            // Other values use the invariant culture, so 1.5 becomes "1.5" on any machine.
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
