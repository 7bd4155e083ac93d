/*
 * Builds an in-memory ADO recordset from a DataTable and writes it as an ADO XML file.
 * ConvertToRecordset declares one field per column, with the type from ToADOType and the size from
 * DefinedSize, opens the recordset, then copies each row that is not deleted as a new record.
 * SaveToADOXML builds a new recordset on every call and passes it to XML.RecordsetToADOXML.
 */
using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using MqUtilsNET;

namespace VNDBUtils
{
    /// <summary>
    /// A data table that can be turned into an ADO recordset and saved as an ADO XML file.
    /// </summary>
    public class VNDataTable
    {
        private readonly DataTable _table;

        public VNDataTable(DataTable table)
        {
            _table = table;
        }

        /// <summary>
        /// An in-memory recordset with one field per column and one record per row. Int columns
        /// become adInteger, bool adBoolean, DateTime adDate and all others wide-character text.
        /// </summary>
        public ADODB.Recordset ConvertToRecordset()
        {
            ADODB.Recordset recordset = new ADODB.RecordsetClass();
            // With no connection, the recordset lives only in memory and gets its records from
            // AddNew below.
            recordset.ActiveConnection = null;
            recordset.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
            recordset.CursorType = ADODB.CursorTypeEnum.adOpenKeyset;
            recordset.LockType = ADODB.LockTypeEnum.adLockOptimistic;

            foreach (DataColumn column in _table.Columns)
            {
                ADODB.DataTypeEnum type = ToADOType(column.DataType);
                // All fields must be appended before Open. Each field allows null, because null
                // cells are copied as null below.
                recordset.Fields.Append(column.ColumnName, type, DefinedSize(column, type), ADODB.FieldAttributeEnum.adFldIsNullable, Missing.Value);
            }
            // Opening with no source leaves the recordset empty, holding only the appended fields.
            recordset.Open(Missing.Value, Missing.Value, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

            foreach (DataRow row in _table.Rows)
            {
                // Deleted rows are skipped here and in DefinedSize, because reading their values
                // throws.
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                recordset.AddNew(Missing.Value, Missing.Value);
                for (int i = 0; i < _table.Columns.Count; i++)
                {
                    // Fields are set by position. This matches the column order, because both
                    // loops use the same Columns collection.
                    recordset.Fields[i].Value = row.IsNull(i) ? null : row[i];
                }
                recordset.Update();
            }
            return recordset;
        }

        public void SaveToADOXML(string filePath)
        {
            XML.RecordsetToADOXML(ConvertToRecordset(), filePath);
        }

        private static ADODB.DataTypeEnum ToADOType(Type type)
        {
            // Other types, such as long, decimal and double, fall through to wide-character text.
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte))
            {
                return ADODB.DataTypeEnum.adInteger;
            }
            if (type == typeof(bool))
            {
                return ADODB.DataTypeEnum.adBoolean;
            }
            if (type == typeof(DateTime))
            {
                return ADODB.DataTypeEnum.adDate;
            }
            return ADODB.DataTypeEnum.adVarWChar;
        }

        /// <summary>
        /// Text fields are as long as the longest value of the column (at least 1).
        /// </summary>
        private int DefinedSize(DataColumn column, ADODB.DataTypeEnum type)
        {
            switch (type)
            {
                case ADODB.DataTypeEnum.adInteger:
                    return 4;
                case ADODB.DataTypeEnum.adBoolean:
                    return 2;
                case ADODB.DataTypeEnum.adDate:
                    return 16;
            }
            // For example, a text column whose values are "ab" and "abcd" gets size 4. A column
            // whose values are all null or empty gets 1.
            int size = 1;
            foreach (DataRow row in _table.Rows)
            {
                if (row.RowState != DataRowState.Deleted && !row.IsNull(column))
                {
                    // The length is taken from the invariant-culture text, so a double column
                    // holding 12.5 counts 4 characters.
                    size = Math.Max(size, Convert.ToString(row[column], CultureInfo.InvariantCulture).Length);
                }
            }
            return size;
        }
    }
}
