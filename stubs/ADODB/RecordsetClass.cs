// Stand-in for the ADODB COM library: a recordset that lives only in memory (no connection, client cursor).
using System;
using System.Collections.Generic;

namespace ADODB
{
    public class RecordsetClass : Recordset
    {
        private readonly List<object[]> _rows = new List<object[]>();
        private int _position;
        private bool _open;

        public RecordsetClass()
        {
            Fields = new Fields(this);
        }

        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        public Fields Fields { get; }

        public int RecordCount
        {
            get { return _rows.Count; }
        }

        public bool EOF
        {
            get { return _position >= _rows.Count; }
        }

        internal bool IsOpen
        {
            get { return _open; }
        }

        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            _open = true;
        }

        /// <summary>
        /// Adds an empty record at the end and makes it the current record.
        /// </summary>
        public void AddNew(object FieldList, object Values)
        {
            if (!_open)
            {
                throw new InvalidOperationException("The recordset is not open.");
            }
            _rows.Add(new object[Fields.Count]);
            _position = _rows.Count - 1;
        }

        /// <summary>
        /// Values are written straight into the current record, so there is nothing left to save.
        /// </summary>
        public void Update()
        {
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            if (_position < _rows.Count)
            {
                _position++;
            }
        }

        internal object GetValue(int column)
        {
            return CurrentRow()[column];
        }

        internal void SetValue(int column, object value)
        {
            CurrentRow()[column] = value;
        }

        private object[] CurrentRow()
        {
            if (EOF)
            {
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
            }
            return _rows[_position];
        }
    }
}
