/*
 * Reads and writes single rows of a project's table by nID. Record.Update builds a parameterized
 * UPDATE from the savable values only. DtsRecord reads one column per call with a scalar query and
 * converts the result. RecordCollection hands out DtsRecord objects without checking that the row
 * exists, and runs SELECTs built from an SQLStatementBuilder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A record (table row) of a project.
    /// </summary>
    public class Record
    {
        /// <summary>
        /// No query runs here and the row need not exist. An Update on a missing row changes
        /// nothing and returns false.
        /// </summary>
        public Record(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public int ID { get; private set; }

        public VNProject Project { get; private set; }

        /// <summary>
        /// Writes the given values (only those columns); false when the record could not be written.
        /// </summary>
        public bool Update(FieldValueCollection values)
        {
            try
            {
                // Values of other projects and the nID key are dropped by IsSavable.
                List<FieldValue> toSave = values.Where(Project.IsSavable).ToList();
                if (toSave.Count == 0)
                {
                    // With nothing to write, true is returned without touching the database, even
                    // when the row does not exist.
                    return true;
                }
                List<object> args = toSave.Select(v => v.Value).ToList();
                // Values take @p0 to @p(n-1) and the ID is appended last as @pn. For example, two
                // values give SET Name = @p0, Notes = @p1 WHERE nID = @p2.
                string sets = string.Join(", ", toSave.Select((v, i) => v.Field.Name + " = @p" + i));
                args.Add(ID);
                string sql = "UPDATE " + Project.TableName + " SET " + sets + " WHERE nID = @p" + toSave.Count;
                // The result is true only when at least one row changed. Exceptions are logged and
                // give false.
                return Project.Session.DataStore.ExecuteNonQuery(sql, args.ToArray()) > 0;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// A record whose field values are read from the project's table.
    /// </summary>
    public class DtsRecord : Record
    {
        public DtsRecord(VNProject project, int id)
            : base(project, id)
        {
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>
        /// The stored value of a field of the project, null when empty or not a field of the project.
        /// </summary>
        public object GetFieldValue(Field field)
        {
            // The given field is matched to this project's field. A field the project does not
            // have gives null without a query.
            Field projectField = Project.Fields.GetField(field);
            if (projectField == null)
            {
                return null;
            }
            // Each call runs its own query, so reading several fields takes one query per field.
            return Project.Session.DataStore.ExecuteScalar("SELECT " + projectField.Name + " FROM " + Project.TableName + " WHERE nID = @p0", ID);
        }

        public string GetFieldValueS(Field field)
        {
            return GetFieldValue(field).IfNull();
        }

        public int GetFieldValueL(Field field)
        {
            return GetFieldValue(field).IfNullL();
        }

        public MultiChoiceValues GetFieldValueMC(Field field)
        {
            string text = GetFieldValueS(field);
            // Empty text gives null rather than an empty MultiChoiceValues.
            return text == "" ? null : new MultiChoiceValues(text);
        }
    }

    public class RecordCollection
    {
        public RecordCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; private set; }

        public DtsRecord GetRecord(int id)
        {
            return new DtsRecord(Project, id);
        }

        public DataTable Get(SQLStatementBuilder where, params string[] columns)
        {
            // Null or no column names select every column.
            string cols = columns == null || columns.Length == 0 ? "*" : string.Join(", ", columns);
            return Project.Session.DataStore.Query(where.ToSelect(Project.TableName, cols), where.Parameters);
        }

        public int[] GetIDs(SQLStatementBuilder where)
        {
            DataTable table = Get(where, "nID");
            // Each nID is converted through IfNullL, in the order the query returns the rows.
            return table.Rows.Cast<DataRow>().Select(r => r["nID"].IfNullL()).ToArray();
        }
    }
}
