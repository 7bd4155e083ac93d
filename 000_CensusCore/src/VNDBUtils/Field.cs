namespace VNDBUtils
{
    /// <summary>
    /// A census field: its Name is the column name of the project's table.
    /// </summary>
    public class Field
    {
        public Field(int id, string name, string caption, DataType dataType)
        {
            ID = id;
            Name = name;
            Caption = caption ?? name.Replace('_', ' ');
            DataType = dataType;
        }

        public int ID { get; }
        public string Name { get; }
        public string GID
        {
            get { return Name; }
        }
        public string Caption { get; }
        public DataType DataType { get; }

        /// <summary>
        /// The choice list of the field, read from the current census.
        /// </summary>
        public ChoiceTable ChoiceValues
        {
            get { return new ChoiceTable(this, VNDataStore.Current); }
        }
    }
}
