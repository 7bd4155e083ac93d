// Stand-in for the ADODB COM library: the Recordset interface, as far as its callers use it.
namespace ADODB
{
    public interface Recordset
    {
        object ActiveConnection { get; set; }
        CursorLocationEnum CursorLocation { get; set; }
        CursorTypeEnum CursorType { get; set; }
        LockTypeEnum LockType { get; set; }
        Fields Fields { get; }
        int RecordCount { get; }
        bool EOF { get; }

        void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options);
        void AddNew(object FieldList, object Values);
        void Update();
        void MoveFirst();
        void MoveNext();
    }
}
