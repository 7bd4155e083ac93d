/*
 * Imports user-account records into the users project. Each input row is wrapped with the rule's
 * field mappings and turned into a user object carrying an external ID, groups, import timestamps,
 * mapped data and default values. That object is matched against existing accounts and then either
 * updated or created. Matching tries the import source's external ID first, then falls back to
 * configured field sets turned into SQL lookups. A fallback hit is accepted only when that account
 * has no ID for the source yet. Match sets and default values are cached in fields after their
 * first build, and per-run counters and log text accumulate on the rule and two builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Data;

using MqUtilsNET;
using MqCenCore;
using VNDBUtils;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MqRulesNET;
using MqHRITActionExec;

namespace RecordImporter
{    
    public partial class UserImportRule : IRecordImporter
    {
        MqCensusSessionCore _session = null;
        /// <summary>
        /// Recreated at the start of each Import(DataTable) run; CreateUser appends one
        /// "id,name,externalID" line per added account, so it must exist before any row is
        /// processed.
        /// </summary>
        StringBuilder _logUsersImported;
        /// <summary>
        /// Same line format as the imported log, appended by UpdateUser for each successful update
        /// in the current run.
        /// </summary>
        StringBuilder _logUsersSynced;
        /// <summary>
        /// Each inner list is one match set whose fields are combined with AND; the outer list is
        /// tried in order and the first set that finds an account wins. It is filled once and never
        /// cleared by this class.
        /// </summary>
        List<List<Field>> _fieldIDsTocompare;
        /// <summary>
        /// Cached default values; null means not built yet. Only Reset sets it back to null, so the
        /// rule's defaults are read once per Reset.
        /// </summary>
        FieldValueCollection _defValues;

        public ImportRule ImpRuleDefinition { get; set; }
        /// <summary>
        /// Handed to ImportToDataTableConverter when typed objects are imported, so it shapes how
        /// those objects become table rows.
        /// </summary>
        public IImportRecordConverter CustomConverter { get; set; }

        public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
        {
            ImpRuleDefinition = impRuleDefinition;
             _session = session;
             _fieldIDsTocompare = new List<List<Field>>();
             // The users project is resolved once here; if it is null, Import(DataTable) skips all
             // work without logging anything.
             _projectUsers = session.Projects.GetUsersProject();
        }

        /// <summary>
        /// Clears only the default values; the match sets in _fieldIDsTocompare stay as built.
        /// </summary>
        public void Reset()
        {
            _defValues = null;
        }

        /// <summary>
        /// Match sets and default values must be ready, and both log builders created, before the
        /// row loop, because ImportUser and its callees read and append to them. The same
        /// addToGroups array is applied to every row.
        /// </summary>
        public void Import(DataTable records, string[] addToGroups)
        {
            try
            {
                if (_projectUsers != null)
                {
                    _session.Projects.Get(VNProject.ProjTemplate.UserAccounts);
                    GetFieldIDsToCompareUsers(_projectUsers);
                    FieldValueCollection defValues = GetDefaultValues(_projectUsers);

                    _logUsersImported = new StringBuilder("Imported Users:\n");
                    _logUsersSynced = new StringBuilder("Synchronized Users:\n");

                    foreach (DataRow row in records.Rows)
                    {
                        // The wrapper combines the row with the rule's mapped fields and provides
                        // the Get, Set and VNDataRow access used by the per-row methods.
                        MappedDataRow mappedRow = new MappedDataRow(ImpRuleDefinition.MappedFields, row);
                        ImportUser(mappedRow, defValues, addToGroups);
                    }
                    // Both run logs go out as a single event-log entry once every row has been
                    // handled.
                    MqEventLog.LogInformation("Imported: " + _logUsersImported.ToString() + "\nSynced: " + _logUsersSynced.ToString());
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised inside ImportUser are caught per row, so only failures outside
                // it, for example in the loop itself, end the remaining rows here.
                MqEventLog.LogError(ex);
            }            
        }

        /// <summary>
        /// Reads the row's category and group list and merges them with the groups passed to
        /// Import.
        /// </summary>
        private List<string> GetGroupsForUser(MappedDataRow userRecord, string[] addToGroups)
        {
            string category = userRecord.Get(UserAccount.DtsFields.Category);
            string groups = userRecord.Get(UserAccount.DtsFields.Groups);
            return MergeGroups(addToGroups, category, groups);
        }

        /// <summary>
        /// Builds the list in three passes: the caller's groups, then the group derived from the
        /// category, then the row's semicolon-separated groups. Duplicates are dropped by exact,
        /// case-sensitive comparison. For example, caller groups {"A","B"}, a category mapping to
        /// "C" and groups "B;D" give [A, B, C, D].
        /// </summary>
        private List<string> MergeGroups(string[] arrGroups, string category, string groups)
        {
            List<string> list = new List<string>();
            try
            {
                if (arrGroups != null && arrGroups.Length > 0)
                {
                    foreach (string grp in arrGroups)
                    {
                        if (!list.Exists(x => x == grp))
                        {
                            list.Add(grp);
                        }
                    }
                }
                //First Sync the user with the category group
                if (!string.IsNullOrEmpty(category))
                {
                    string categoryGroup = UserGroup.GetFromCategory(category);
                    if (!string.IsNullOrEmpty(categoryGroup) && !list.Exists(x => x == categoryGroup))
                    {
                        list.Add(categoryGroup);
                    }
                }

                //Then sync the user with the given groups, if the are not already assigned to the user
                if (!string.IsNullOrEmpty(groups))
                {
                    // Split keeps empty segments, so a value such as "B;" also adds an empty name
                    // once.
                    foreach (string grp in groups.Split(';'))
                    {
                        if (!list.Exists(x => x == grp))
                        {
                            MqEventLog.LogInformation("Will add this user to the groups [" + grp + "] ", MqUtilsNET.MqEventLog.EventLogLevel.Info);
                            list.Add(grp);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // On an exception the groups collected so far are still returned.
                MqEventLog.LogError(ex);
            }
            return list;
        }

        /// <summary>
        /// Builds the collection only on the first call after construction or Reset; later calls
        /// return the cache even if another project is passed. Only fields that exist in the
        /// project and have a non-empty default value are added.
        /// </summary>
        private FieldValueCollection GetDefaultValues(VNProject project)
        {
            try
            {
                if (_defValues == null)
                {
                    _defValues = new FieldValueCollection(project);
                    foreach (DefaultValueField defField in ImpRuleDefinition.DefaultValues)
                    {
                        MqEventLog.LogInformation("Adding default value for Field =" + defField.FieldID, MqUtilsNET.MqEventLog.EventLogLevel.Info);
                        Field f = project.Fields.GetField(defField.FieldID);
                        if (f != null)
                        {
                            if (!string.IsNullOrEmpty(defField.DefaultValue))
                            {
                                _defValues.Add(f, defField.DefaultValue);
                            }

                        }
                        else
                        {
                            // An unknown field ID is only logged, and the rest of the defaults are
                            // still loaded.
                            MqEventLog.LogWarning("The Field " + defField.FieldID + " is null");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs after the collection was created, the partly filled
                // collection stays cached and is returned.
                MqEventLog.LogError(ex);
            }
            return _defValues;
        }

        /// <summary>
        /// Returns the ID of an existing account found through the configured match sets, or 0.
        /// Each set becomes one query over the row's values for its fields, and the first set
        /// returning a positive ID wins.
        /// </summary>
        private int UserExistsButNotLinked(MappedDataRow mappedRow)
        {
            int userID = 0;
            try
            {
                StringBuilder squery = new StringBuilder();
                squery.Append("SELECT nID FROM tblUser WHERE ");
                StringBuilder sWh = new StringBuilder();
                foreach (var fieldsCompareGroup in _fieldIDsTocompare)
                {
                    sWh.Clear();
                    // Fields with an empty value in the row are left out. A set with fields F1 and
                    // F2 and an empty F2 therefore queries on F1 alone, and a set with no values
                    // at all is skipped.
                    foreach (var fld in fieldsCompareGroup)
                    {
                        string strVal = mappedRow.Get(fld);
                        if (!string.IsNullOrEmpty(strVal))
                        {
                            if (sWh.Length > 0)
                            {
                                sWh.Append(" AND ");
                            }
                            // Each value has single quotes doubled before SurroundSingleQuote is
                            // applied, so x'y is written as x''y.
                            sWh.Append(fld.Name + " = " + strVal.Replace("'", "''").SurroundSingleQuote());
                        }
                    }
                    if (sWh.Length > 0)
                    {
                        // The scalar result is passed through MqCenUtils.IfNullL, and only a value
                        // above 0 counts as a match; otherwise the next set is tried.
                        int id = MqCenUtils.IfNullL(_projectUsers.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar(squery.ToString() + sWh.ToString()));
                        if (id > 0)
                        {
                            userID = id;
                            break;
                        }
                    }
                }
                // sWh still holds the conditions of the last set tried, so the log shows that set
                // only.
                MqEventLog.LogInformation("Match for user account with query: " + sWh.ToString() + "? user id:" + userID, MqUtilsNET.MqEventLog.EventLogLevel.Info);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return userID;
        }

        /// <summary>
        /// Reads the match setting and splits it on ';' into sets and each set on ',' into macros.
        /// Each macro is resolved to a field ID, and that ID is looked up in the users project.
        /// Macros that resolve to nothing or to an unknown field are dropped, and so are sets left
        /// empty; "A,B;C" yields [[A,B],[C]] when all three resolve.
        /// </summary>
        private void GetFieldIDsToCompareUsers(VNProject usersProject)
        {
            try
            {
                //#COMPARE_USERS#	email_1,PersonID;primary_grole;secondary_grole;ExternalID
                if (usersProject != null && _fieldIDsTocompare.Count == 0)
                {

                    MqFieldMacroHelper fieldMacrohlpr = new MqFieldMacroHelper(usersProject);
                    string strFields = new ConfigurationItemManager(usersProject.Session).GetSettingValue(ConfigurationItemManager.Setting.UserMatchMacros);
                    MqMacroHelper actionParamsMacroHlpr = new MqMacroHelper();
                    string strVal = string.Empty;
                    foreach (string set in strFields.Split(';'))
                    {
                        List<Field> fieldList = new List<Field>();
                        if (set.Contains(','))
                        {
                            foreach (string strMacro in set.Split(','))
                            {
                                strVal = fieldMacrohlpr.ResolveMacro(strMacro);
                                MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + strMacro + "=" + strVal, MqUtilsNET.MqEventLog.EventLogLevel.Info);
                                if (!string.IsNullOrEmpty(strVal))
                                {
                                    Field f = usersProject.Fields.GetField(strVal.IfNullL());
                                    if (f != null) { fieldList.Add(f); }
                                }
                            }
                        }
                        else
                        {
                            strVal = fieldMacrohlpr.ResolveMacro(set);
                            MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + set + "=" + strVal, MqUtilsNET.MqEventLog.EventLogLevel.Info);
                            if (!string.IsNullOrEmpty(strVal))
                            {
                                Field f = usersProject.Fields.GetField(strVal.IfNullL());
                                if (f != null) { fieldList.Add(f); }
                            }
                        }
                        if (fieldList.Count > 0)
                        {
                            _fieldIDsTocompare.Add(fieldList);
                        }
                        
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // A failure such as a null setting value is logged, and whatever sets were added
                // before it remain in use.
                MqEventLog.LogError("GetFieldIDsTocompareUsers: " + ex);
            }
        }

        /// <summary>
        /// This overload runs only the rule's InitializeImport and FinalizeImport; this class reads
        /// and writes no rows on this path.
        /// </summary>
        public void Import<T>(string[] addToGroups)
        {
            ImpRuleDefinition.InitializeImport();
            ImpRuleDefinition.FinalizeImport();
        }

        /// <summary>
        /// A null or empty list returns at once without logging. Otherwise the objects are
        /// converted into a table with the rule and CustomConverter, and the table is passed to the
        /// row-based Import.
        /// </summary>
        public void Import<T>(IList<T> usersToImport, string[] addToGroups = null)
        {
            try
            {
                if (usersToImport != null && usersToImport.Count > 0)
                {
                    MqEventLog.LogInformation("Synchronizing " + usersToImport.Count + " user accounts.", MqUtilsNET.MqEventLog.EventLogLevel.Info);
                    ImportToDataTableConverter converter = new ImportToDataTableConverter(CustomConverter);
                    DataTable dtRecords = converter.Convert<T>(usersToImport, ImpRuleDefinition);

                    Import(dtRecords, addToGroups);
                    MqEventLog.LogInformation("Finished synchronizing " + usersToImport.Count + " user accounts.", MqUtilsNET.MqEventLog.EventLogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Per-row flow: build the user object, look for a matching account, decide on
        /// authentication, then update or create. TotalProcessed counts every row that reaches the
        /// end, including failed creates or updates, which UpdateUser and CreateUser count in
        /// TotalErrors. A row that throws is logged and not counted.
        /// </summary>
        private void ImportUser(MappedDataRow userRecord, FieldValueCollection defaultValues, string[] addToGroups)
        {
            try
            {
                if (userRecord != null)
                {
                    UserAccountBase userToImport = new UserAccountBase();
                    SetUserData_AllConnectors(userToImport, userRecord, defaultValues, addToGroups);
                    // Matching runs after SetUserData_AllConnectors because it needs the external
                    // ID set there.
                    UserAccount existingUser = FindExistingAccountMatch(userToImport, userRecord);

                    string toLog = GetUserFullNameToLog(userToImport) + ", Email: " + GetUserEmailToLog(userToImport) + ", Username: " + userToImport.UserName;
                    ImpRuleDefinition.LogInformation("Importing User: " + toLog);

                    //We need to ensure the right authentication for user was set on the object before we add/update in the database.
                    bool authenticationUpdate = false;
                    // The authentication type is applied to new accounts, and to matched accounts
                    // that have no external ID of this connector yet. An account that is already
                    // linked keeps its current sign-in setup.
                    if (existingUser == null)
                    {
                        authenticationUpdate = true;
                    }
                    else if (string.IsNullOrEmpty(GetExternalIDToLog(existingUser)))
                    {
                        authenticationUpdate = true;
                    }

                    //Set this user account to use field authentication
                    if (authenticationUpdate && ImpRuleDefinition.ImportAuthType > CenConstants.AuthType.NotUsed)
                    {
                        //Also need to save auth type and can niat as additional data for the update to work correctly.
                        userToImport.AuthenticationID = (int)ImpRuleDefinition.ImportAuthType;
                        userToImport.AdditionalData.Add(UserAccount.DtsFields.Authentication, (int)ImpRuleDefinition.ImportAuthType);
                        userToImport.AdditionalData.Add(UserAccount.DtsFields.Can_Log_In, YesNo.Values.YES);
                    }

                    //Try Update 1st, since its most likely a user was imported before. 
                    if (existingUser != null)
                    {
                        // The update path passes only AdditionalData and Groups to the account, so
                        // anything needed by an update must be in that collection.
                        UpdateUser(userToImport, existingUser);
                    }
                    else
                    {
                        CreateUser(userToImport);
                    }
                    ImpRuleDefinition.TotalProcessed++;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns an account to update, or null to create one. The lookup first uses the external
        /// ID that matches the import source. If that fails, the field-set fallback runs, and its
        /// hit is dropped when the account already carries an ID for this source, so the fallback
        /// only links accounts with no such ID.
        /// </summary>
        private UserAccount FindExistingAccountMatch(UserAccountBase userToImport, MappedDataRow userRecord)
        {
            UserAccount existingUser = null;
            // The logged ID comes from the source-specific property chosen by GetExternalIDToLog.
            MqEventLog.LogInformation("Looking for an existing user with tUID:" + GetExternalIDToLog(userToImport), MqUtilsNET.MqEventLog.EventLogLevel.Info);
            //Try Update 1st, since its most likely a user was imported before. 
            try
            {
                switch (ImpRuleDefinition.ImportSource)
                {
                    case IDUtilsConstants.ConnectorType.POWER_SCHOOL:
                        existingUser = _session.UserAccounts.FirstWithExternalID_PowerSchool(userToImport.ExternalID_PowerSchool);
                        break;
                    case IDUtilsConstants.ConnectorType.Excel:
                        existingUser = _session.UserAccounts.FirstWithExternalID_Excel(userToImport.ExternalID_Excel);
                        break;
                    default:
                        existingUser = _session.UserAccounts.FirstWithExternalID(userToImport.ExternalID);
                        break;
                }
                if (existingUser == null)
                {
                    //We also need to account for the case when basic user info already exists in the system. We match for this case based on email (temporarily)                        
                    int userID = UserExistsButNotLinked(userRecord);
                    if (userID > 0)
                    {
                        existingUser = _session.UserAccounts.Get(userID);
                        if (existingUser != null)
                        {
                            switch (ImpRuleDefinition.ImportSource)
                            {
                                case IDUtilsConstants.ConnectorType.POWER_SCHOOL:
                                    if (!string.IsNullOrEmpty(existingUser.ExternalIDPowerSchool))
                                        existingUser = null;
                                    break;
                                case IDUtilsConstants.ConnectorType.Excel:
                                    if (!string.IsNullOrEmpty(existingUser.ExternalIDExcel))
                                        existingUser = null;
                                    break;
                                default:
                                    if (!string.IsNullOrEmpty(existingUser.ExternalID))
                                        existingUser = null;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return existingUser;
        }

        /// <summary>
        /// Fills the new user in an order that later steps depend on. The external ID comes first,
        /// for matching. Groups are resolved before the category fallback reads them. The category
        /// is written into the row before Load reads userRecord.VNDataRow. SetLocationFromOU runs
        /// after Load, since it reads OU and location from AdditionalData. Defaults are added last.
        /// </summary>
        private void SetUserData_AllConnectors(UserAccountBase userToImport, MappedDataRow userRecord, FieldValueCollection defaultValues, string[] addToGroups)
        {
            try
            {
                SetExternalIDForImport(userToImport, userRecord);
                // A fresh collection per row, so no data carries over from the previous user.
                userToImport.AdditionalData = new FieldValueCollection(_projectUsers);
                string userName = userRecord.Get(UserAccount.DtsFields.UserName);
                if (!string.IsNullOrEmpty(userName))
                {
                    userToImport.UserName = userName;
                    userToImport.AdditionalData.Add(UserAccount.DtsFields.UserName, userToImport.UserName);
                }

                userToImport.AdditionalData.Add(UserAccount.DtsFields.Last_Imported_Date, DateTime.Now);
                userToImport.AdditionalData.Add(UserAccount.DtsFields.Last_Imported_Time, DateTime.Now);

                //Add to all groups defined on Import Rule  
                List<string> groups = GetGroupsForUser(userRecord, addToGroups);
                if (groups != null)
                {
                    userToImport.Groups = groups.ToArray();
                }

                // When the row has no category, one is derived from the merged groups and stored
                // in the row so the mapped load below can pick it up.
                if (string.IsNullOrEmpty(userRecord.Get(UserAccount.DtsFields.Category)))
                {
                    string category = UserGroup.GetCategoryFromGroups(userToImport.Groups);
                    if(!string.IsNullOrEmpty(category))
                    {
                        userRecord.Set(UserAccount.DtsFields.Category, category);
                        MqEventLog.LogInformation("Based on the groups, will add this user to the category [" + category + "] ", MqUtilsNET.MqEventLog.EventLogLevel.Info);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Will add this user to the category [" + userRecord.Get(UserAccount.DtsFields.Category) + "] ", MqUtilsNET.MqEventLog.EventLogLevel.Info);
                }
                   
                userToImport.AdditionalData.Load(userRecord.VNDataRow, ImpRuleDefinition.MappedFields);

                SetLocationFromOU(userToImport);

                // Default values are added after the mapped data, on top of what the row supplied.
                userToImport.AdditionalData.Add(defaultValues.List);


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Sets only the external ID property for the rule's import source, taking the row's
        /// matching ID column. When that is empty it uses the value of the rule's unique fields;
        /// for example, an empty ID column with a unique value of "123" gives "123".
        /// </summary>
        private void SetExternalIDForImport(UserAccountBase userToImport, MappedDataRow userRecord)
        {
            string uniqueVal = userRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
            switch (ImpRuleDefinition.ImportSource)
            {
                case IDUtilsConstants.ConnectorType.POWER_SCHOOL:
                    userToImport.ExternalID_PowerSchool = userRecord.Get(UserAccount.DtsFields.ExternalID_PowerSchool);
                    if (string.IsNullOrEmpty(userToImport.ExternalID_PowerSchool))
                    {
                        userToImport.ExternalID_PowerSchool = uniqueVal;
                    }
                    break;
                case IDUtilsConstants.ConnectorType.Excel:
                    userToImport.ExternalID_Excel = userRecord.Get(UserAccount.DtsFields.ExternalID_Excel);
                    if (string.IsNullOrEmpty(userToImport.ExternalID_Excel))
                    {
                        userToImport.ExternalID_Excel = uniqueVal;
                    }
                    break;
                default:
                    userToImport.ExternalID = userRecord.Get(UserAccount.DtsFields.ExternalID);
                    if (string.IsNullOrEmpty(userToImport.ExternalID))
                    {
                        userToImport.ExternalID = uniqueVal;
                    }
                    break;
            }
        }

        /// <summary>
        /// On success the account's group memberships are extended with AddToGroups; this method
        /// removes none. On failure the rule's error count is increased instead, and either outcome
        /// goes to the rule's log.
        /// </summary>
        private void UpdateUser(UserAccountBase userToImport, UserAccount user)
        {
            string toLog = "";
            
            if (_session.UserAccounts.AccountManager.UpdateUser(user, userToImport.AdditionalData))
            {
                toLog = "User [" + GetUserNameToLog(userToImport) + "] synchronized with external ID: " + GetExternalIDToLog(userToImport);
                //Also update group membership
                user.AddToGroups(userToImport.Groups);

                ImpRuleDefinition.TotalSynchronized += 1;
                _logUsersSynced.Append(user.ID + "," + GetUserNameToLog(userToImport) + "," + GetExternalIDToLog(userToImport) + "\n");
                MqEventLog.LogInformation(toLog, MqUtilsNET.MqEventLog.EventLogLevel.Info);
            }
            else
            {
                ImpRuleDefinition.TotalErrors += 1;
                toLog = "Failed to synchronize user [" + GetUserNameToLog(userToImport) + "] with external ID: " + GetExternalIDToLog(userToImport);
                MqEventLog.LogWarning(toLog, MqUtilsNET.MqEventLog.EventLogLevel.Normal);
            }

            ImpRuleDefinition.LogInformation(toLog);
        }

        /// <summary>
        /// Creation receives the whole user object, including groups and authentication, and a null
        /// result counts as a failure.
        /// </summary>
        private void CreateUser(UserAccountBase userToImport)
        {
            string toLog = "";
            UserAccount userAdded = _session.UserAccounts.AccountManager.CreateUser(userToImport);
            if (userAdded != null)
            {
                ImpRuleDefinition.TotalAdded += 1;
                toLog = "User [" + GetUserNameToLog(userToImport) + "] added with external ID: " + GetExternalIDToLog(userToImport);
                MqEventLog.LogInformation(toLog, MqUtilsNET.MqEventLog.EventLogLevel.Info);
                _logUsersImported.Append(userAdded.ID + "," + GetUserNameToLog(userToImport) + "," + GetExternalIDToLog(userToImport) + "\n");
            }
            else
            {
                ImpRuleDefinition.TotalErrors += 1;
                toLog = "Failed to add user [" + GetUserNameToLog(userToImport) + "] with external ID: " + GetExternalIDToLog(userToImport);
                MqEventLog.LogWarning(toLog, MqUtilsNET.MqEventLog.EventLogLevel.Normal);
            }

            ImpRuleDefinition.LogInformation(toLog);
        }

        /// <summary>
        /// Returns the external ID property for the rule's import source. Besides logging,
        /// ImportUser uses it on a matched account to decide whether that account is already
        /// linked.
        /// </summary>
        private string GetExternalIDToLog(UserAccountBase userToImport)
        {
            string toLog = "";
            switch (ImpRuleDefinition.ImportSource)
            {
                case IDUtilsConstants.ConnectorType.POWER_SCHOOL:
                    toLog = userToImport.ExternalID_PowerSchool;
                    break;
                case IDUtilsConstants.ConnectorType.Excel:
                    toLog = userToImport.ExternalID_Excel;
                    break;
                default:
                    toLog = userToImport.ExternalID;
                    break;
            }
            return toLog;
        }

        /// <summary>
        /// Uses the username when present, else the full name, which can itself be empty.
        /// </summary>
        private string GetUserNameToLog(UserAccountBase userToImport)
        {
            string toLog = "";

            //Username
            if (!string.IsNullOrEmpty(userToImport.UserName))
            {
                toLog = userToImport.UserName;
            }
            else
            {
                toLog = GetUserFullNameToLog(userToImport);                
            }
            
            return toLog;
        }

        /// <summary>
        /// The properties win if either name part is set, so a first name "Jo" with no last name
        /// gives "Jo ". Otherwise the mapped first and last name fields are used, but only when
        /// both exist; if not, the result is an empty string.
        /// </summary>
        private string GetUserFullNameToLog(UserAccountBase userToImport)
        {
            string toLog = "";
            //First fallback on name attributes
            if (!string.IsNullOrEmpty(userToImport.FirstName) || !string.IsNullOrEmpty(userToImport.LastName))
            {
                toLog = userToImport.FirstName + " " + userToImport.LastName;
            }
            else
            {
                FieldValue fFName = userToImport.AdditionalData.Get(UserAccount.DtsFields.First_Name);
                FieldValue fLName = userToImport.AdditionalData.Get(UserAccount.DtsFields.Last_Name);
                if (fFName != null && fLName != null)
                {
                    toLog = fFName.ValueS + " " + fLName.ValueS;
                }
            }
            return toLog;
        }

        /// <summary>
        /// Falls back to the mapped email field when the Email property is empty, and returns an
        /// empty string if neither is set.
        /// </summary>
        private string GetUserEmailToLog(UserAccountBase userToImport)
        {
            string toLog = "";
            //Email First fallback to email attribute
            if (!string.IsNullOrEmpty(userToImport.Email))
            {
                toLog = userToImport.Email;
            }
            else
            {
                //then email
                FieldValue fEmail1 = userToImport.AdditionalData.Get(UserAccount.DtsFields.Email_1);
                if (fEmail1 != null)
                {
                    toLog = fEmail1.ValueS;
                }
            }
            
            return toLog;
        }

        /// <summary>
        /// Only a user without a location ID, and with both an organizational unit and a location
        /// value in AdditionalData, gets a location. That location is resolved from the unit
        /// against the project's location field.
        /// </summary>
        private void SetLocationFromOU(UserAccountBase userToImport)
        {
            string ou= userToImport.AdditionalData.GetValueS(UserAccount.DtsFields.Organizational_Unit);
            string location = userToImport.AdditionalData.GetValueS(UserAccount.DtsFields.Location);
            if (userToImport != null && userToImport.LocationID <= 0 && !string.IsNullOrWhiteSpace(ou) && !string.IsNullOrWhiteSpace(location))
            {
                OrganizationalUnit objOU = new OrganizationalUnit(ou);
                VNDBUtils.Field locField = _projectUsers.Fields.GetField(UserAccount.DtsFields.Location);

                userToImport.LocationID = _session.Locations.FindBestMatchFromOU(objOU, locField);
            }
        }
    }
}
