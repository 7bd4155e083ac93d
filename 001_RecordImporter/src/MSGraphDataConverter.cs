/*
 * Prepares one mapped column of a user row that came from Microsoft Graph before the general user
 * converter processes it. ConvertMappedDataRowColumn chooses a field-specific step by the mapped
 * field's ID. A location text becomes a location ID, a blank email is filled from the user-name
 * column, a blank supervisor is filled with the manager's name fetched from Graph, and a missing
 * organization may be created. It then hands the same row to a UserDataConverter that shares the
 * import rule given at construction. Setting ImportRule later changes only this class's copy, and
 * every step logs its exceptions instead of throwing.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace RecordImporter
{
    class MSGraphDataConverter : IImportRecordConverter
    {
        private MqCensusSessionCore _session;
        private Microsoft.Graph.GraphServiceClient _client;
        private UserDataConverter _userDataConverter;
        private ImportRule _importRule;

        public List<MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels
        {
            get
            {
                return false;
            }
        }

        public MSGraphDataConverter(MqCensusSessionCore session, Microsoft.Graph.GraphServiceClient client, ImportRule importRule)
        {
            _session = session;
            _client = client;
            _userDataConverter = new UserDataConverter(_session);
            _importRule = importRule;

            // Set the _userDataConverter import rule so that it can retain the result of user converter
            _userDataConverter.ImportRule = _importRule;
        }

        public ImportRule ImportRule
        {
            get
            {
                return _importRule;
            }

            set
            {
                _importRule = value;
            }
        }

        /// <summary>
        /// Acts only when the column, record, mapped field and underlying DataRow are all present;
        /// otherwise it does nothing. The Graph-specific step rewrites the cell in place first, so
        /// the generic converter sees the translated value, for example a location name already
        /// replaced by its ID string.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                if (col != null && record != null && mappedField != null &&
                    record.VNDataRow.DataRow != null)
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName +
                        "] value:" + record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull(),
                        MqEventLog.EventLogLevel.Debug);

                    if (mappedField.FieldID == UserAccount.DtsFields.Location.ID)
                    {
                        ConvertRecordField_Location(col, record, mappedField, _importRule);
                    }

                    if (mappedField.FieldID == UserAccount.DtsFields.Email_1.ID)
                    {
                        ConvertRecordField_Email(col, record, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Supervisor.ID)
                    {
                        ConvertRecordField_Supervisor(col, record, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Organization.ID)
                    {
                        ConvertRecordField_Organization(col, record, mappedField, _importRule);
                    }

                    // Runs for every mapped field, including the four handled above, so their
                    // output must still suit the generic conversion.
                    _userDataConverter.ConvertMappedDataRowColumn(col, record, mappedField);

                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName +
                        "] value:" + record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull(),
                        MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Replaces non-empty location text with the ID of the first session location that matches
        /// it by any key; for example, text matching location 12 becomes "12". Text with no match
        /// is left as read, and an empty cell is left alone.
        /// </summary>
        private void ConvertRecordField_Location(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    string newValue = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();
                    if (newValue != "")
                    {
                        VNLocation loc = _session.Locations.FirstWithAnyKey(newValue);
                        if (loc != null)
                        {
                            newValue = loc.ID.ToString();
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = newValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Fills a blank email cell from the column the rule maps to UserName; an existing email is
        /// never overwritten. Nothing changes if the rule maps no user name or the user-name cell
        /// is also empty.
        /// </summary>
        private void ConvertRecordField_Email(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    // If the rule maps UserName more than once, the first mapping is the one used.
                    MappedField mappedFieldUserName = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.UserName.ID).FirstOrDefault();

                    if (mappedField != null && mappedFieldUserName != null)
                    {
                        if (record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull() == "" &&
                            record.VNDataRow.DataRow[mappedFieldUserName.ExternalFieldName].IfNull() != "")
                        {
                            // if the email value is missing then use the same email address as in the user name
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = record.VNDataRow.DataRow[mappedFieldUserName.ExternalFieldName].IfNull();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Fills a blank supervisor cell with the display name of the Graph manager of the user
        /// whose key is in the ExternalID-mapped column. A non-empty supervisor, a rule without an
        /// ExternalID mapping, or an empty external ID leaves the cell untouched.
        /// </summary>
        private void ConvertRecordField_Supervisor(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    MappedField mappedFieldExtID = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                    if (mappedField != null && mappedFieldExtID != null)
                    {
                        if (record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull() == "")
                        {
                            string mgrName = "";

                            string externalID = record.VNDataRow.DataRow[mappedFieldExtID.ExternalFieldName].IfNull();

                            if (externalID != "")
                            {
                                try
                                {
                                    // Reading Result waits synchronously for the request, so each
                                    // row with a blank supervisor costs one Graph round trip
                                    // before the import continues.
                                    var task = _client.Users[externalID].Manager.Request().GetAsync();

                                    // The cast expects the manager object to be a User; a failed
                                    // request or cast goes to the catch below.
                                    var mgr = (Microsoft.Graph.User)task.Result;

                                    if (mgr != null)
                                    {
                                        mgrName = mgr.DisplayName;
                                    }
                                }
                                catch
                                {
                                    // Every failure here is reported as a missing manager at Info
                                    // level, and the supervisor cell stays empty.
                                    MqEventLog.LogInformation("User " + externalID + " doesn't have a manager", MqEventLog.EventLogLevel.Info);
                                }
                            }

                            if (mgrName != "")
                            {
                                record.VNDataRow.DataRow[mappedField.ExternalFieldName] = mgrName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Acts only when the mapping allows creating missing choice values. A non-empty name the
        /// session does not know yet is created as a new organization, and the cell gets the new
        /// ID; for example, a new name stored as ID 7 becomes "7".
        /// </summary>
        private void ConvertRecordField_Organization(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        string organizationName = record.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull();

                        if (organizationName != "")
                        {
                            OrganizationCollection organizationCol = new OrganizationCollection(_session);
                            if (!organizationCol.Exists(organizationName))
                            {
                                OrganizationAccount organization = new OrganizationAccount();
                                organization.Name = organizationName;
                                int newID = organizationCol.Create(organization);
                                organizationName = newID.ToString();
                            }
                        }
                        // Written back whether or not a record was created, so an existing or
                        // empty name is stored as the string IfNull returned.
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = organizationName;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false for every property and never touches the row.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Accepts every source object.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }
    }
}
