/*
 * Turns comma-separated text into a DataTable whose columns all hold strings. CSVFileToDataSet
 * reads the whole file at once and hands the text to Parse. Parse is a one-pass state machine that
 * returns a list of records, each a list of field strings. The table then gets as many columns as
 * the longest record has fields, and one row per record. Any failure along the way is logged, and
 * the caller gets null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace MqUtilsNET
{
    public static class CSV
    {
        /// <summary>
        /// Reads a comma-separated file into a table of text columns. Fields may be quoted, with ""
        /// for a quote and commas or line breaks inside the quotes. With firstRowIsHeader the first
        /// record names the columns, otherwise they are Column1, Column2, ... Empty lines are skipped.
        /// Returns null (and logs the error) when the file cannot be read.
        /// </summary>
        public static DataTable CSVFileToDataSet(string path, bool firstRowIsHeader)
        {
            try
            {
                List<List<string>> records = Parse(File.ReadAllText(path));
                DataTable table = new DataTable(Path.GetFileNameWithoutExtension(path));
                // Records can differ in length. The width is the widest one, so every field has a
                // column to go into.
                int width = 0;
                foreach (List<string> record in records)
                {
                    width = Math.Max(width, record.Count);
                }
                for (int i = 0; i < width; i++)
                {
                    // If the header is shorter than the widest record, the extra columns get names
                    // by position. For example, two header names and a four-field row give the
                    // columns a, b, Column3, Column4.
                    string name = firstRowIsHeader && records.Count > 0 && i < records[0].Count ? records[0][i] : "Column" + (i + 1);
                    // Two header names that are the same make Columns.Add throw. The catch below
                    // then turns that into a null result.
                    table.Columns.Add(name, typeof(string));
                }
                for (int r = firstRowIsHeader ? 1 : 0; r < records.Count; r++)
                {
                    // A record shorter than the width fills the first columns only and leaves the
                    // rest unset.
                    table.Rows.Add(records[r].ToArray());
                }
                return table;
            }
            catch (Exception ex)
            {
                // A missing file, an unreadable file and a bad header all end up here in the same
                // way.
                MqEventLog.LogError(ex);
                return null;
            }
        }

        private static List<List<string>> Parse(string text)
        {
            List<List<string>> records = new List<List<string>>();
            List<string> record = new List<string>();
            StringBuilder field = new StringBuilder();
            // quoted is true between an opening and a closing double quote. While it is true,
            // commas and line breaks are ordinary text.
            bool quoted = false;
            // lineEmpty stays true until a comma or a quote is seen on the current line. It works
            // with field.Length to tell an empty line, which is skipped, apart from a line holding
            // only empty fields, which is kept.
            bool lineEmpty = true;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // A doubled quote inside quotes stands for one literal quote, and i++ skips
                    // the second one. For example, "a""b" gives a"b.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        // Closing the quote does not end the field. Any characters after it and
                        // before the next comma are added to the same field.
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote can open partway through a field. Text already collected for that
                    // field is kept, so ab"c,d" gives abc,d.
                    quoted = true;
                    lineEmpty = false;
                }
                else if (c == ',')
                {
                    record.Add(field.ToString());
                    field.Clear();
                    // This marks the line as not empty, so a line that is only ",," still gives a
                    // record of three empty fields.
                    lineEmpty = false;
                }
                else if (c == '\r' || c == '\n')
                {
                    // CR followed by LF is treated as a single line break. A lone CR or a lone LF
                    // also ends a line.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    // A line with no characters at all adds no record.
                    if (!lineEmpty || field.Length > 0)
                    {
                        record.Add(field.ToString());
                        records.Add(record);
                    }
                    record = new List<string>();
                    field.Clear();
                    lineEmpty = true;
                }
                else
                {
                    field.Append(c);
                }
            }
            // This flushes the last record when the text does not end with a line break. A quote
            // that is never closed keeps whatever text was collected for it.
            if (!lineEmpty || field.Length > 0)
            {
                record.Add(field.ToString());
                records.Add(record);
            }
            return records;
        }
    }
}
