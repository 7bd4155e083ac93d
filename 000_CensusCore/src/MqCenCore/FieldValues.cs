using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The value of one field, held as the text that is stored.
    /// </summary>
    public class FieldValue
    {
        public FieldValue(Field field, string value)
        {
            Field = field;
            Value = value;
        }

        public int ID => Field.ID;

        public Field Field { get; private set; }

        public object Value { get; private set; }

        public string ValueS => Value.IfNull();

        public int ValueL => Value.IfNullL();
    }

    /// <summary>
    /// Field values of a project to save. The first value of a field is kept.
    /// </summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        public FieldValueCollection(VNProject project)
        {
            Project = project;
            List = new List<FieldValue>();
        }

        public VNProject Project { get; private set; }

        public List<FieldValue> List { get; private set; }

        /// <summary>
        /// Adds the value of a field unless the collection has a value for it already.
        /// A DateTime keeps its date part in a date field and its time part in a time field; an enum is stored as its int.
        /// </summary>
        public void Add(Field field, object value)
        {
            if (field == null || Get(field) != null)
            {
                return;
            }
            List.Add(new FieldValue(field, ToText(field, value)));
        }

        public void Add(List<FieldValue> values)
        {
            foreach (FieldValue value in values)
            {
                Add(value.Field, value.Value);
            }
        }

        public bool Exists(Field field, ref int valueID)
        {
            FieldValue value = Get(field);
            if (value == null)
            {
                return false;
            }
            valueID = value.ValueL;
            return true;
        }

        public string GetValueS(Field field)
        {
            FieldValue value = Get(field);
            return value == null ? "" : value.ValueS;
        }

        public FieldValue Get(Field field)
        {
            return List.FirstOrDefault(v => v.ID == field.ID);
        }

        /// <summary>
        /// Adds the text of each mapped column of the row under the mapped field. Empty cells are not added,
        /// so that the defaults can fill them.
        /// </summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mappedField in mappedFields)
            {
                if (!VNDataRow.ColumnExists(row.DataRow, mappedField.ExternalFieldName))
                {
                    continue;
                }
                string text = row.Get(mappedField.ExternalFieldName);
                if (text != "")
                {
                    Add(Project.Fields.GetField(mappedField.FieldID), text);
                }
            }
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string ToText(Field field, object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is DateTime date)
            {
                switch (field.DataType)
                {
                    case DataType.vndbDate:
                        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    case DataType.vndbTime:
                        return date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    default:
                        return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (value is Enum)
            {
                return Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
