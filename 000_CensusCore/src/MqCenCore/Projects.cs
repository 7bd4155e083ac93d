/*
 * Maps census entities to their tables. Each VNProject ties a GID, a table name and a field list
 * built from a DtsFields class to the session, and turns a FieldValueCollection into an INSERT.
 * VNProjectCollection creates the three fixed projects (users, assets, configuration) once per
 * session and resolves them by GID or by template. IsSavable is the filter that both Insert and
 * Record.Update use to keep only the project's own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A project of the census: one table whose columns are the fields of the entity's DtsFields class.
    /// </summary>
    public class VNProject
    {
        /// <summary>
        /// Several names share one value. Students and PEOPLE_AND_EXTERNAL_ORG therefore resolve to
        /// the users project, INVENTORY to assets, and ImportRuleProject to configuration.
        /// </summary>
        public enum ProjTemplate
        {
            UserAccounts = 1,
            Students = 1,
            PEOPLE_AND_EXTERNAL_ORG = 1,
            INVENTORY = 2,
            Assets = 2,
            Configuration = 3,
            ImportRuleProject = 3
        }

        public VNProject(MqCensusSessionCore session, string gid, string tableName, Type dtsFieldsType)
        {
            Session = session;
            GID = gid;
            TableName = tableName;
            // The field list comes from the static fields of the given DtsFields type, and
            // IsSavable checks field IDs against it.
            Fields = new VNFieldCollection(dtsFieldsType);
            Records = new RecordCollection(this);
        }

        public string GID { get; private set; }

        public string TableName { get; private set; }

        public MqCensusSessionCore Session { get; private set; }

        public VNFieldCollection Fields { get; private set; }

        public RecordCollection Records { get; private set; }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return Session.DataStore;
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        public object ExecuteScalar(SQLStatementBuilder statement)
        {
            return Session.DataStore.ExecuteScalar(statement.ToString(), statement.Parameters);
        }

        /// <summary>
        /// Inserts a record with the values of the project's fields and returns its new ID.
        /// </summary>
        public int Insert(FieldValueCollection values)
        {
            List<string> columns = new List<string>();
            List<object> args = new List<object>();
            // Only savable values are taken. Column names and values are collected in the same
            // order, so the i-th column pairs with @pi.
            foreach (FieldValue value in values.Where(IsSavable))
            {
                columns.Add(value.Field.Name);
                args.Add(value.Value);
            }

            string sql;
            if (columns.Count == 0)
            {
                // With nothing to write, DEFAULT VALUES still creates a row, so a new ID is
                // returned.
                sql = "INSERT INTO " + TableName + " DEFAULT VALUES";
            }
            else
            {
                // For example, values for Name and AssetType give INSERT INTO tblDts (Name,
                // AssetType) VALUES (@p0, @p1), with the two values as arguments.
                sql = "INSERT INTO " + TableName + " (" + string.Join(", ", columns) + ") VALUES ("
                    + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            }
            Session.DataStore.ExecuteNonQuery(sql, args.ToArray());
            // The new rowid is read from the same store right after the insert and cast to int.
            return (int)Session.DataStore.LastInsertRowId();
        }

        /// <summary>
        /// True for a value of a field of this project other than the record ID.
        /// </summary>
        internal bool IsSavable(FieldValue value)
        {
            // A value is dropped when it has no field, when its field ID is not in this project's
            // list, or when its column is the nID key. A field of another project with a different
            // ID is therefore skipped without an error.
            return value.Field != null && Fields.Exists(value.Field.ID) && value.Field.Name != "nID";
        }
    }

    public class VNProjectCollection
    {
        private readonly List<VNProject> _projects;

        public VNProjectCollection(MqCensusSessionCore session)
        {
            // The list is fixed here, one entry per table. GetByID matches a GID ignoring case.
            _projects = new List<VNProject>
            {
                new VNProject(session, "Users", "tblUser", typeof(UserAccount.DtsFields)),
                new VNProject(session, "Assets", "tblDts", typeof(Asset.DtsFields)),
                new VNProject(session, "Configuration", "tblConfig", typeof(ConfigurationItem.DtsFields))
            };
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            // Only the three distinct template values are handled. Any other number cast to the
            // enum gives null.
            switch (template)
            {
                case VNProject.ProjTemplate.UserAccounts:
                    return GetByID("Users");
                case VNProject.ProjTemplate.Assets:
                    return GetByID("Assets");
                case VNProject.ProjTemplate.Configuration:
                    return GetByID("Configuration");
            }
            return null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.UserAccounts);
        }

        public VNProject GetByID(string gid)
        {
            return _projects.FirstOrDefault(p => string.Equals(p.GID, gid, StringComparison.OrdinalIgnoreCase));
        }
    }
}
