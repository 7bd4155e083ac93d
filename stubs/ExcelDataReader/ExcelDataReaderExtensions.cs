// Stand-in for the ExcelDataReader.DataSet add-on: AsDataSet over the ExcelDataReader reader, one table per sheet.
using System;
using System.Collections.Generic;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// Gives the table configuration for the sheet the reader is on; null uses the defaults.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// When true the first row of the sheet gives the column names.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet into a table named after the sheet. Columns are "Column0", "Column1", ...
        /// unless the header row names them; rows whose cells are all empty are left out.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            DataSet dataSet = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = null;
                if (configuration != null && configuration.ConfigureDataTable != null)
                {
                    tableConfiguration = configuration.ConfigureDataTable(reader);
                }
                if (tableConfiguration == null)
                {
                    tableConfiguration = new ExcelDataTableConfiguration();
                }
                dataSet.Tables.Add(ReadSheet(reader, tableConfiguration));
            }
            while (reader.NextResult());

            return dataSet;
        }

        private static DataTable ReadSheet(IExcelDataReader reader, ExcelDataTableConfiguration configuration)
        {
            DataTable table = new DataTable(reader.Name);

            bool headerPending = configuration.UseHeaderRow;
            while (reader.Read())
            {
                if (headerPending)
                {
                    headerPending = false;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = Convert.ToString(reader.GetValue(i));
                        AddColumn(table, string.IsNullOrEmpty(name) ? "Column" + i : name.Trim());
                    }
                    continue;
                }

                object[] values = new object[reader.FieldCount];
                bool empty = true;
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    values[i] = value ?? DBNull.Value;
                    if (value != null && Convert.ToString(value) != "")
                    {
                        empty = false;
                    }
                }
                if (empty)
                {
                    continue;
                }
                while (table.Columns.Count < values.Length)
                {
                    AddColumn(table, "Column" + table.Columns.Count);
                }
                table.Rows.Add(values);
            }
            return table;
        }

        private static void AddColumn(DataTable table, string name)
        {
            string unique = name;
            for (int n = 1; table.Columns.Contains(unique); n++)
            {
                unique = name + "_" + n;
            }
            table.Columns.Add(unique, typeof(object));
        }
    }
}
