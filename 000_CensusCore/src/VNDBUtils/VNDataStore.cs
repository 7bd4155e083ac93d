using System;
using System.Data;
using Mono.Data.Sqlite;

namespace VNDBUtils
{
    /// <summary>
    /// The census database. Values are passed as parameters named @p0, @p1, ... in argument order.
    /// </summary>
    public class VNDataStore
    {
        public enum DataStoreType
        {
            Records
        }

        public VNDataStore(SqliteConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// The store of the session opened last.
        /// </summary>
        public static VNDataStore Current { get; set; }

        public SqliteConnection Connection { get; }

        /// <summary>
        /// The first column of the first row; null when there is no row or the value is NULL.
        /// </summary>
        public object ExecuteScalar(string sql, params object[] args)
        {
            using (SqliteCommand cmd = CreateCommand(sql, args))
            {
                object result = cmd.ExecuteScalar();
                return result == DBNull.Value ? null : result;
            }
        }

        public int ExecuteNonQuery(string sql, params object[] args)
        {
            using (SqliteCommand cmd = CreateCommand(sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The rows of a query; every column is of type object.
        /// </summary>
        public DataTable Query(string sql, params object[] args)
        {
            DataTable table = new DataTable();
            using (SqliteCommand cmd = CreateCommand(sql, args))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        public long LastInsertRowId()
        {
            return Convert.ToInt64(ExecuteScalar("SELECT last_insert_rowid()"));
        }

        private SqliteCommand CreateCommand(string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Connection);
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                }
            }
            return cmd;
        }
    }
}
