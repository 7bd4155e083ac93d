namespace VNDBUtils
{
    /// <summary>
    /// One entry of a choice field's list (a row of tblChoice).
    /// </summary>
    public class ChoiceValue
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }
}
