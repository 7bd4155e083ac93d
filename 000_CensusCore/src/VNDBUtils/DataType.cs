namespace VNDBUtils
{
    /// <summary>
    /// The kind of value a census field holds. Every value is stored as text.
    /// </summary>
    public enum DataType
    {
        vndbText,
        vndbNumber,
        vndbDate,
        vndbTime,
        vndbYesNo,
        vndbSingleChoice,
        vndbMultiChoice
    }
}
