// Stand-in for the ADODB COM library: the field collection of the in-memory recordset.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ADODB
{
    public class Fields : IEnumerable
    {
        private readonly RecordsetClass _recordset;
        private readonly List<Field> _fields = new List<Field>();

        internal Fields(RecordsetClass recordset)
        {
            _recordset = recordset;
        }

        public int Count
        {
            get { return _fields.Count; }
        }

        /// <summary>
        /// A field by name (ignoring case, as ADO does) or by position.
        /// </summary>
        public Field this[object index]
        {
            get
            {
                if (index is int)
                {
                    return _fields[(int)index];
                }
                string name = Convert.ToString(index);
                Field field = _fields.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    throw new ArgumentException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + name);
                }
                return field;
            }
        }

        /// <summary>
        /// Fields can only be appended while the recordset is closed, and names must be unique.
        /// </summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize, FieldAttributeEnum Attrib, object FieldValue)
        {
            if (_recordset.IsOpen)
            {
                throw new InvalidOperationException("Fields cannot be appended to an open recordset.");
            }
            if (_fields.Exists(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("A field named " + Name + " already exists.");
            }
            _fields.Add(new Field(_recordset, _fields.Count, Name, Type, DefinedSize));
        }

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }
}
