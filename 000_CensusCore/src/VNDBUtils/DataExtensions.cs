using System.Data;

namespace VNDBUtils
{
    public static class DataExtensions
    {
        /// <summary>
        /// The value as text, "" when the column is missing or the value is null.
        /// </summary>
        public static string Get(this DataRow row, string column)
        {
            return VNDataRow.Get(row, column);
        }

        public static bool ColumnExists(this DataRow row, string column)
        {
            return VNDataRow.ColumnExists(row, column);
        }

        /// <summary>
        /// Trims leading and trailing white space from every text value of the table.
        /// </summary>
        public static void TrimAllValues(this DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    string text = row[column] as string;
                    if (text != null && text.Trim() != text)
                    {
                        row[column] = text.Trim();
                    }
                }
            }
        }
    }
}
