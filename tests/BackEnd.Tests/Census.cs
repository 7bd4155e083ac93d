using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;
using MqCenCore;
using VNDBUtils;

// The census, the server folder and the stand-ins are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// A temporary server folder holding the service logon file and a census with the schema and
    /// an admin user (password "secret"), with the service session open on it.
    /// </summary>
    public sealed class Census : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "census-" + Guid.NewGuid().ToString("N"));
        public readonly MqCensusSessionCore Session = new MqCensusSessionCore();

        public Census()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("CENSUS_SERVER_FOLDER", Folder);
            File.WriteAllText(Path.Combine(Folder, "ServiceLogon.info"), "User=admin\nCenSessionFile=census.db\n");
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "census.db")))
            {
                connection.Open();
                VNDataStore store = new VNDataStore(connection);
                using (StreamReader schema = new StreamReader(typeof(MqCensusSessionCore).Assembly.GetManifestResourceStream("Census.sql")))
                {
                    store.ExecuteNonQuery(schema.ReadToEnd());
                }
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("secret"))).Replace("-", "").ToLowerInvariant();
                store.ExecuteNonQuery("INSERT INTO tblUser (UserName, Password) VALUES ('admin', @p0)", hash);
            }
            Session.OpenTrustedSession("admin", "census.db", "token");
        }

        public VNDataStore Db => Session.DataStore;

        /// <summary>
        /// Adds an enabled import rule that is always due, with its mappings as pairs of external
        /// name and field; returns it as the session loads it.
        /// </summary>
        public ImportRule AddRule(string name, ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, IDUtilsConstants.ConnectorType connector, params object[] mappings)
        {
            Db.ExecuteNonQuery("INSERT INTO tblConfig (Name, Enabled, Type, SourceType, ImportSource, IntervalInMinutes) VALUES (@p0, 1, @p1, @p2, @p3, 0)",
                name, (int)type, (int)source, (int)connector);
            int id = (int)Db.LastInsertRowId();
            for (int i = 0; i < mappings.Length; i += 2)
            {
                Db.ExecuteNonQuery("INSERT INTO tblMappedField (RuleID, ExternalFieldName, FieldID) VALUES (@p0, @p1, @p2)", id, mappings[i], ((Field)mappings[i + 1]).ID);
            }
            return Rule(id);
        }

        public ImportRule Rule(int id)
        {
            return ImportRuleCollection.LoadAll(Session).Find(r => r.ID == id);
        }

        public string Value(string sql, params object[] args)
        {
            return MqCenUtils.IfNull(Db.ExecuteScalar(sql, args));
        }

        public void Dispose()
        {
            Session.CloseSession();
            Directory.Delete(Folder, true);
        }
    }
}
