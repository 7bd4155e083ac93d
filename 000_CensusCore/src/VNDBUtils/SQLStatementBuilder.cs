using System.Collections.Generic;

namespace VNDBUtils
{
    /// <summary>
    /// Builds a SELECT with equal conditions whose values are parameters (@p0, @p1, ... in Parameters).
    /// </summary>
    public class SQLStatementBuilder
    {
        private readonly List<string> _conditions = new List<string>();
        private readonly List<object> _parameters = new List<object>();
        private string _selectColumn;
        private string _selectTable;
        private int _top;
        private string _sortColumn;
        private OrderDirection _sortDirection;

        public void AddEqualCondition(Field f, string value)
        {
            AddCondition(f, value);
        }

        public void AddEqualCondition(Field f, int value)
        {
            AddCondition(f, value);
        }

        /// <summary>
        /// The column and table of the statement; top > 0 keeps only that many rows.
        /// </summary>
        public void Select(string column, string table, int top)
        {
            _selectColumn = column;
            _selectTable = table;
            _top = top;
        }

        public void Sort(string column, OrderDirection direction)
        {
            _sortColumn = column;
            _sortDirection = direction;
        }

        /// <summary>
        /// " WHERE a = @p0 AND b = @p1", or "" without conditions.
        /// </summary>
        public string Where
        {
            get { return _conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _conditions); }
        }

        public object[] Parameters
        {
            get { return _parameters.ToArray(); }
        }

        public string ToSelect(string table, string columns)
        {
            string sql = "SELECT " + columns + " FROM " + table + Where;
            if (_sortColumn != null)
            {
                sql += " ORDER BY " + _sortColumn + (_sortDirection == OrderDirection.Descending ? " DESC" : " ASC");
            }
            if (_top > 0)
            {
                sql += " LIMIT " + _top;
            }
            return sql;
        }

        /// <summary>
        /// The statement set by Select.
        /// </summary>
        public override string ToString()
        {
            return ToSelect(_selectTable, _selectColumn);
        }

        private void AddCondition(Field f, object value)
        {
            _conditions.Add(f.Name + " = @p" + _parameters.Count);
            _parameters.Add(value);
        }
    }
}
