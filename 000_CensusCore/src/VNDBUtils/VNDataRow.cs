using System.Data;

namespace VNDBUtils
{
    /// <summary>
    /// A data row read as text.
    /// </summary>
    public class VNDataRow
    {
        public VNDataRow(DataRow row)
        {
            DataRow = row;
        }

        public DataRow DataRow { get; }

        public string Get(string column)
        {
            return Get(DataRow, column);
        }

        /// <summary>
        /// The value as a number, 0 when it is empty or not a number.
        /// </summary>
        public int GetL(string column)
        {
            int value;
            return int.TryParse(Get(column).Trim(), out value) ? value : 0;
        }

        /// <summary>
        /// The value as text, "" when the column is missing or the value is null.
        /// </summary>
        public static string Get(DataRow row, string column)
        {
            if (!ColumnExists(row, column) || row.IsNull(column))
            {
                return "";
            }
            return row[column].ToString();
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            return row != null && column != null && row.Table.Columns.Contains(column);
        }
    }
}
