// Stand-in for the ADODB COM library: one field of the in-memory recordset; Value is the current record's value.
namespace ADODB
{
    public class Field
    {
        private readonly RecordsetClass _recordset;
        private readonly int _index;

        internal Field(RecordsetClass recordset, int index, string name, DataTypeEnum type, int definedSize)
        {
            _recordset = recordset;
            _index = index;
            Name = name;
            Type = type;
            DefinedSize = definedSize;
        }

        public string Name { get; }
        public DataTypeEnum Type { get; }
        public int DefinedSize { get; }

        public object Value
        {
            get { return _recordset.GetValue(_index); }
            set { _recordset.SetValue(_index, value); }
        }
    }
}
