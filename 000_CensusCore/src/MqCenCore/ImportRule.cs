using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// An import rule: a tblConfig row whose Type is set, with its field mappings, default values
    /// and group mappings (tblMappedField, tblDefaultValue, tblMappedGroup by RuleID).
    /// </summary>
    public class ImportRule
    {
        public enum ImportEntityType
        {
            UserAccount = 1,
            People = 1,
            ASSET = 2,
            Assets = 2
        }

        public enum SourceSystemType
        {
            Excel = 1,
            AzureAD = 2,
            PowerSchool = 3,
            Google = 4
        }

        public static class Users
        {
            public const string GID = "Users";
        }

        public static class Assets
        {
            public const string GID = "Assets";
        }

        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly MqCensusSessionCore _session;
        private readonly StringBuilder _runLog = new StringBuilder();

        public ImportRule(MqCensusSessionCore session, DataRow configRow)
        {
            _session = session;
            ID = configRow.Get("nID").IfNullL();
            Name = configRow.Get("Name");
            string enabled = configRow.Get("Enabled").Trim();
            Enabled = enabled == "1" || enabled.Equals("Yes", StringComparison.OrdinalIgnoreCase) || enabled.Equals("True", StringComparison.OrdinalIgnoreCase);
            ImportSource = (IDUtilsConstants.ConnectorType)configRow.Get("ImportSource").IfNullL();
            ClientID = configRow.Get("ClientID");
            SecretKey = configRow.Get("SecretKey");
            ServiceURL = configRow.Get("ServiceURL");
            TenantID = configRow.Get("TenantID");
            UniqueFields = configRow.Get("UniqueFields");
            ImportAuthType = (CenConstants.AuthType)configRow.Get("ImportAuthType").IfNullL();
            LastRun = new ImportRuleLastRun
            {
                StartTime = ParseDate(configRow.Get("LastRunStart")),
                EndTime = ParseDate(configRow.Get("LastRunEnd"))
            };
            ScheduledTask = new ImportRuleSchedule(this, configRow.Get("IntervalInMinutes").IfNullL());
            TotalProcessed = configRow.Get("Total_Processed").IfNullL();
            TotalSynchronized = configRow.Get("Total_Synchronized").IfNullL();
            TotalErrors = configRow.Get("Total_Errors").IfNullL();
            TotalAdded = configRow.Get("Total_Added").IfNullL();
            _runLog.Append(configRow.Get("RunLog"));

            MappedFields = new List<MappedField>();
            foreach (DataRow row in session.DataStore.Query("SELECT * FROM tblMappedField WHERE RuleID = @p0 ORDER BY nID", ID).Rows)
            {
                MappedFields.Add(new MappedField(session, ID)
                {
                    ExternalFieldName = row.Get("ExternalFieldName"),
                    FieldID = row.Get("FieldID").IfNullL(),
                    CreateChoiceValIfMissing = row.Get("CreateChoiceValIfMissing").IfNullL() != 0
                });
            }
            DefaultValues = new List<DefaultValueField>();
            foreach (DataRow row in session.DataStore.Query("SELECT * FROM tblDefaultValue WHERE RuleID = @p0 ORDER BY nID", ID).Rows)
            {
                DefaultValues.Add(new DefaultValueField(row.Get("FieldID").IfNullL(), row.Get("DefaultValue")));
            }
            MappedGroups = new MappedGroupCollection();
            foreach (DataRow row in session.DataStore.Query("SELECT * FROM tblMappedGroup WHERE RuleID = @p0 ORDER BY nID", ID).Rows)
            {
                MappedGroups.List.Add(new MappedEntity(row.Get("ExternalName"), row.Get("InternalName")));
            }
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public bool Enabled { get; private set; }
        public IDUtilsConstants.ConnectorType ImportSource { get; private set; }
        public string ClientID { get; private set; }
        public string SecretKey { get; private set; }
        public string ServiceURL { get; private set; }
        public string TenantID { get; private set; }
        public string UniqueFields { get; private set; }
        public CenConstants.AuthType ImportAuthType { get; private set; }

        public ImportRuleLastRun LastRun { get; private set; }
        public ImportRuleSchedule ScheduledTask { get; private set; }

        public int TotalProcessed { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }
        public int TotalAdded { get; set; }

        public string RunLog
        {
            get { return _runLog.ToString(); }
        }

        public List<MappedField> MappedFields { get; private set; }
        public List<DefaultValueField> DefaultValues { get; private set; }
        public MappedGroupCollection MappedGroups { get; private set; }

        /// <summary>
        /// The organization the imported users belong to (kept in memory only).
        /// </summary>
        public OrganizationAccount Organization { get; set; }

        public DtsRecord DtsRecord
        {
            get { return _session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetRecord(ID); }
        }

        /// <summary>
        /// Sets the rule's default value of a field (in memory), replacing any it had. A location
        /// given by its name is kept as the location's ID.
        /// </summary>
        public void AddDefaultValue(Field field, string value)
        {
            if (field.ID == UserAccount.DtsFields.Location.ID || field.ID == Asset.DtsFields.Location.ID)
            {
                VNLocation location = _session.Locations.FirstWithAnyKey(value);
                if (location != null)
                {
                    value = location.ID.ToString();
                }
            }
            DefaultValues.RemoveAll(d => d.FieldID == field.ID);
            DefaultValues.Add(new DefaultValueField(field.ID, value));
        }

        /// <summary>
        /// The defaults of the fields of the project that have a value.
        /// </summary>
        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (DefaultValueField defaultValue in DefaultValues)
            {
                Field field = project.Fields.GetField(defaultValue.FieldID);
                if (field != null && !string.IsNullOrEmpty(defaultValue.DefaultValue))
                {
                    values.Add(field, defaultValue.DefaultValue);
                }
            }
            return values;
        }

        /// <summary>
        /// The external names of the mapped fields, comma-separated.
        /// </summary>
        public string GetExternalFieldNamesList()
        {
            return string.Join(",", MappedFields.Select(f => f.ExternalFieldName));
        }

        /// <summary>
        /// Enabled, and never run or run at least IntervalInMinutes ago (end of the last run, else its start).
        /// </summary>
        public bool IsTimeToRun()
        {
            if (!Enabled)
            {
                return false;
            }
            DateTime? last = ScheduledTask.LastRun;
            return last == null || DateTime.Now >= last.Value.AddMinutes(ScheduledTask.IntervalInMinutes);
        }

        /// <summary>
        /// Starts a run: zeroes the totals, clears the run log and stamps the start.
        /// </summary>
        public void InitializeImport()
        {
            TotalProcessed = 0;
            TotalSynchronized = 0;
            TotalErrors = 0;
            TotalAdded = 0;
            _runLog.Clear();
            LastRun.StartTime = DateTime.Now;
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.LastRunStart, LastRun.StartTime.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
            DtsRecord.Update(values);
        }

        public void FinalizeImport()
        {
            SetLastRunData();
        }

        /// <summary>
        /// Stamps the end of the run and saves the run times, totals and run log to the rule's row.
        /// </summary>
        public void SetLastRunData()
        {
            LastRun.EndTime = DateTime.Now;
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            if (LastRun.StartTime != null)
            {
                values.Add(ConfigurationItem.DtsFields.LastRunStart, LastRun.StartTime.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            values.Add(ConfigurationItem.DtsFields.LastRunEnd, LastRun.EndTime.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
            values.Add(ConfigurationItem.DtsFields.Total_Processed, TotalProcessed);
            values.Add(ConfigurationItem.DtsFields.Total_Synchronized, TotalSynchronized);
            values.Add(ConfigurationItem.DtsFields.Total_Errors, TotalErrors);
            values.Add(ConfigurationItem.DtsFields.Total_Added, TotalAdded);
            values.Add(ConfigurationItem.DtsFields.RunLog, RunLog);
            DtsRecord.Update(values);
        }

        /// <summary>
        /// Adds a line to the rule's run log and to the event log.
        /// </summary>
        public void LogInformation(string message)
        {
            _runLog.AppendLine(message);
            MqEventLog.LogInformation(message);
        }

        private static DateTime? ParseDate(string text)
        {
            DateTime date;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }
    }

    /// <summary>
    /// The start and end of a rule's last run.
    /// </summary>
    public class ImportRuleLastRun
    {
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// When a rule runs: every IntervalInMinutes after its last run.
    /// </summary>
    public class ImportRuleSchedule
    {
        private readonly ImportRule _rule;

        public ImportRuleSchedule(ImportRule rule, int intervalInMinutes)
        {
            _rule = rule;
            IntervalInMinutes = intervalInMinutes;
        }

        public int IntervalInMinutes { get; private set; }

        /// <summary>
        /// The end of the last run, else its start; null when never run.
        /// </summary>
        public DateTime? LastRun
        {
            get { return _rule.LastRun.EndTime ?? _rule.LastRun.StartTime; }
        }
    }

    public static class ImportRuleCollection
    {
        /// <summary>
        /// Every import rule of the census.
        /// </summary>
        public static List<ImportRule> LoadAll(MqCensusSessionCore session)
        {
            return Query(session, "Type IS NOT NULL AND Type <> ''");
        }

        public static List<ImportRule> Load(ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Query(session, "Type = @p0 AND SourceType = @p1", ((int)type).ToString(), ((int)source).ToString());
        }

        /// <summary>
        /// The first rule of that type and source; null when none.
        /// </summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(type, source, session).FirstOrDefault();
        }

        /// <summary>
        /// The rule with that ID, else the first rule of that type and source.
        /// </summary>
        public static ImportRule GetWithIDOrFirst(int id, ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Query(session, "nID = @p0 AND Type IS NOT NULL AND Type <> ''", id).FirstOrDefault()
                ?? GetFirst(type, source, session);
        }

        private static List<ImportRule> Query(MqCensusSessionCore session, string where, params object[] args)
        {
            DataTable table = session.DataStore.Query("SELECT * FROM tblConfig WHERE " + where + " ORDER BY nID", args);
            return table.Rows.Cast<DataRow>().Select(r => new ImportRule(session, r)).ToList();
        }
    }

    /// <summary>
    /// The mapping of a source column (ExternalFieldName) to a census field.
    /// </summary>
    public class MappedField
    {
        public MappedField(MqCensusSessionCore session, int importRuleID)
        {
        }

        public string ExternalFieldName { get; set; }
        public int FieldID { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
    }

    /// <summary>
    /// The mapping of an external group (or OU path, starting with "/") to an internal group.
    /// </summary>
    public class MappedEntity
    {
        public MappedEntity(string externalName, string internalName)
        {
            ExternalName = externalName;
            InternalName = internalName;
        }

        public string ExternalName { get; private set; }
        public string InternalName { get; private set; }
    }

    public class MappedGroupCollection
    {
        public MappedGroupCollection()
        {
            List = new List<MappedEntity>();
        }

        public List<MappedEntity> List { get; private set; }

        /// <summary>
        /// True when every external name is an OU path (starts with "/").
        /// </summary>
        public bool AllExternalGroupsAreOUs()
        {
            return List.All(m => m.ExternalName != null && m.ExternalName.StartsWith("/"));
        }

        /// <summary>
        /// The internal groups mapped to any of the external groups, ';'-separated; "" when none.
        /// </summary>
        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            if (externalGroups == null)
            {
                return "";
            }
            return Join(List.Where(m => externalGroups.Any(g => string.Equals(g, m.ExternalName, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// The internal groups mapped to the OU, ';'-separated; "" when none.
        /// </summary>
        public string GetGroupsListFromOU(string ou)
        {
            return Join(List.Where(m => string.Equals(m.ExternalName, ou, StringComparison.OrdinalIgnoreCase)));
        }

        private static string Join(IEnumerable<MappedEntity> entries)
        {
            return string.Join(";", entries.Select(m => m.InternalName).Where(n => !string.IsNullOrEmpty(n)).Distinct());
        }
    }

    /// <summary>
    /// A rule's default value of a field.
    /// </summary>
    public class DefaultValueField
    {
        public DefaultValueField(int fieldID, string defaultValue)
        {
            FieldID = fieldID;
            DefaultValue = defaultValue;
        }

        public int FieldID { get; private set; }
        public string DefaultValue { get; private set; }
    }
}
