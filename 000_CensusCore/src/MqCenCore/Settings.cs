/*
 * Gives typed access to census settings and to configuration records. Settings are Name/Value text
 * rows in tblSetting, keyed by the Setting member's name. ConfigurationItemManager queries a
 * setting on every call, without caching, and converts it to text, a number or yes/no. It also
 * hands out records of the configuration project in tblConfig. ConfigurationItem only declares the
 * tblConfig columns, the fixed ID of the import settings record and the sync mode values.
 */
using System;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// Census settings (tblSetting) and configuration records (tblConfig).
    /// </summary>
    public class ConfigurationItemManager
    {
        /// <summary>
        /// Each member's name, as written, is the Name looked up in tblSetting. Renaming a member
        /// changes which row is read.
        /// </summary>
        public enum Setting
        {
            INVENTORY_ASSETTAG_WILLBE_REUSED,
            UserMatchMacros,
            SSOAutoCreateUser,
            Enable_GoogleIntegration
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        public string GetSettingValue(Setting setting)
        {
            // Each call runs a query, and the scalar passes through IfNull.
            return _session.DataStore.ExecuteScalar("SELECT Value FROM tblSetting WHERE Name = @p0", setting.ToString()).IfNull();
        }

        public int GetSettingValueL(Setting setting)
        {
            // The text value is converted through IfNullL.
            return GetSettingValue(setting).IfNullL();
        }

        /// <summary>
        /// Yes when the setting is 1 or "Yes" (any case).
        /// </summary>
        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            // The value is trimmed first, so " yes " counts as Yes. Anything else, such as "true",
            // "2" or empty text, gives No.
            string value = GetSettingValue(setting).Trim();
            if (value == "1" || value.Equals("Yes", StringComparison.OrdinalIgnoreCase))
            {
                return YesNo.Values.Yes;
            }
            return YesNo.Values.No;
        }

        public DtsRecord GetRecord(int id)
        {
            // The configuration project is found through its template. No query runs until a field
            // value is read, and the record need not exist.
            return _session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetRecord(id);
        }
    }

    /// <summary>
    /// A configuration item (a tblConfig row): the import settings record and the import rules.
    /// </summary>
    public class ConfigurationItem
    {
        /// <summary>
        /// Column definitions of tblConfig. The configuration project's field list is built from
        /// this class, so Insert and Update write only columns declared here.
        /// </summary>
        public static class DtsFields
        {
            /// <summary>
            /// The nID key; IsSavable drops it, so it is never written.
            /// </summary>
            public static readonly DtsFieldDef nID = new DtsFieldDef(300, "nID", DataType.vndbNumber);
            public static readonly DtsFieldDef Name = new DtsFieldDef(301, "Name");
            public static readonly DtsFieldDef Enabled = new DtsFieldDef(302, "Enabled", DataType.vndbYesNo);
            public static readonly DtsFieldDef Type = new DtsFieldDef(303, "Type", DataType.vndbNumber);
            public static readonly DtsFieldDef SourceType = new DtsFieldDef(304, "SourceType", DataType.vndbNumber);
            public static readonly DtsFieldDef ImportSource = new DtsFieldDef(305, "ImportSource", DataType.vndbNumber);
            public static readonly DtsFieldDef ClientID = new DtsFieldDef(306, "ClientID");
            public static readonly DtsFieldDef SecretKey = new DtsFieldDef(307, "SecretKey");
            public static readonly DtsFieldDef ServiceURL = new DtsFieldDef(308, "ServiceURL");
            public static readonly DtsFieldDef TenantID = new DtsFieldDef(309, "TenantID");
            public static readonly DtsFieldDef UniqueFields = new DtsFieldDef(310, "UniqueFields");
            public static readonly DtsFieldDef ImportAuthType = new DtsFieldDef(311, "ImportAuthType", DataType.vndbNumber);
            public static readonly DtsFieldDef IntervalInMinutes = new DtsFieldDef(312, "IntervalInMinutes", DataType.vndbNumber);
            public static readonly DtsFieldDef LastRunStart = new DtsFieldDef(313, "LastRunStart");
            public static readonly DtsFieldDef LastRunEnd = new DtsFieldDef(314, "LastRunEnd");
            public static readonly DtsFieldDef Total_Processed = new DtsFieldDef(315, "Total_Processed", DataType.vndbNumber);
            public static readonly DtsFieldDef Total_Synchronized = new DtsFieldDef(316, "Total_Synchronized", DataType.vndbNumber);
            public static readonly DtsFieldDef Total_Errors = new DtsFieldDef(317, "Total_Errors", DataType.vndbNumber);
            public static readonly DtsFieldDef Total_Added = new DtsFieldDef(318, "Total_Added", DataType.vndbNumber);
            public static readonly DtsFieldDef RunLog = new DtsFieldDef(319, "RunLog");
            public static readonly DtsFieldDef ResumePoint = new DtsFieldDef(320, "ResumePoint");
            public static readonly DtsFieldDef ImportFiles = new DtsFieldDef(321, "ImportFiles");
            public static readonly DtsFieldDef TypesToImport_PowerSchool = new DtsFieldDef(322, "TypesToImport_PowerSchool", DataType.vndbMultiChoice);
            public static readonly DtsFieldDef AddAssetsFields = new DtsFieldDef(323, "AddAssetsFields", DataType.vndbMultiChoice);
            public static readonly DtsFieldDef AddAssetsUniqueFields = new DtsFieldDef(324, "AddAssetsUniqueFields", DataType.vndbMultiChoice);
            public static readonly DtsFieldDef SyncUsers = new DtsFieldDef(325, "SyncUsers", DataType.vndbNumber);
            public static readonly DtsFieldDef LostOU = new DtsFieldDef(326, "LostOU");
            public static readonly DtsFieldDef UserFieldToMap = new DtsFieldDef(327, "UserFieldToMap");
            public static readonly DtsFieldDef Source_Filter_2 = new DtsFieldDef(328, "Source_Filter_2");
        }

        public static class RecordIDs
        {
            /// <summary>
            /// The nID of the tblConfig row that holds the import settings, for use with GetRecord.
            /// </summary>
            public const int ImportSettings = 1;
        }

        public enum SyncUsersMode
        {
            /// <summary>
            /// Only the 0 value is named here.
            /// </summary>
            User_sync_disabled = 0
        }
    }
}
