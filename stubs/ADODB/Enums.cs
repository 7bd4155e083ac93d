// Stand-in for the ADODB COM library: the enums of the in-memory recordset, with ADO's values.
namespace ADODB
{
    public enum CursorLocationEnum
    {
        adUseClient = 3
    }

    public enum CursorTypeEnum
    {
        adOpenUnspecified = -1,
        adOpenKeyset = 1
    }

    public enum LockTypeEnum
    {
        adLockUnspecified = -1,
        adLockOptimistic = 3
    }

    public enum DataTypeEnum
    {
        adInteger = 3,
        adDate = 7,
        adBoolean = 11,
        adVarWChar = 202
    }

    public enum FieldAttributeEnum
    {
        adFldUnspecified = -1,
        adFldIsNullable = 32
    }
}
