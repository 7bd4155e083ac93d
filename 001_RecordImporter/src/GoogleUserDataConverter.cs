/*
 * Reads the user stored by ValidateAddDataRow when it converts that user's mapped columns, so
 * ValidateAddDataRow must be called for a user before that user's columns are converted. Only
 * Groups and Location get directory values. Every mapped column, including those two, then goes
 * through UserDataConverter with the same rule. ConvertSourceValueToDataRowColumn returns false
 * for every property.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Converts directory users: the Groups column gets the census groups of the user's OU and
    /// directory groups, the Location column the ID of the user's first location; every column
    /// then goes through the shared user conversion.
    /// </summary>
    public class GoogleUserDataConverter : IImportRecordConverter
    {
        private MqCensusSessionCore _session;
        private DirectoryService _directoryService;
        private UserDataConverter _userDataConverter;
        private ImportRule _importRule;
        /// <summary>
        /// The user whose row is being converted (set when the row is validated, before it is
        /// filled and its mapped columns converted).
        /// </summary>
        private User _currentUser;

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule rule, DirectoryService directoryService)
        {
            _session = session;
            _directoryService = directoryService;
            _userDataConverter = new UserDataConverter(session);
            // This line must follow the one above, because the setter writes to
            // _userDataConverter, which would otherwise still be null.
            ImportRule = rule;
        }

        public List<MappedField> RequiredMappedFields { get; set; }

        /// <summary>
        /// Directory users have nested properties (Name.GivenName).
        /// </summary>
        public bool ConvertPropertiesInLowerLevels { get { return true; } }

        public ImportRule ImportRule
        {
            get { return _importRule; }
            set
            {
                _importRule = value;
                _userDataConverter.ImportRule = value;
            }
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            // A source that is not a User sets _currentUser to null, so its Groups and Location
            // cells are not overridden. The row is accepted either way.
            _currentUser = sourceObject as User;
            return true;
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                if (col != null && record != null && mappedField != null && _currentUser != null)
                {
                    if (mappedField.FieldID == UserAccount.DtsFields.Groups.ID)
                    {
                        string domain = "";
                        string email = _currentUser.PrimaryEmail ?? "";
                        if (email.Contains("@"))
                        {
                            // The domain is everything after the first @. An address without one
                            // leaves the domain empty.
                            domain = email.Substring(email.IndexOf('@') + 1);
                        }
                        // A new GoogleUser is created for each Groups cell, and its result
                        // replaces whatever the cell already held.
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = new GoogleUser().GetVZGroups(_currentUser.OrgUnitPath, _currentUser.Id, _importRule, domain, _directoryService);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Location.ID)
                    {
                        int locationID = FindLocationID(_currentUser);
                        // When no location matches, the cell gets DBNull rather than "0".
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = locationID > 0 ? (object)locationID.ToString() : DBNull.Value;
                    }
                }
                // This runs after the two overrides, so it sees the Groups and Location values set
                // above. An exception from either step is logged, and the column keeps whatever
                // was written before the exception.
                _userDataConverter.ConvertMappedDataRowColumn(col, record, mappedField);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The census location of the user's first directory location: the deepest of its names
        /// (country \ city \ building \ floor \ room) that a census location has; 0 when none.
        /// </summary>
        private int FindLocationID(User user)
        {
            UserLocation userLocation = FirstLocation(user.Locations);
            // A user without a location, or a rule without an organization, gives 0 before any
            // lookup is made.
            if (userLocation == null || _importRule.Organization == null)
            {
                return 0;
            }
            LocationBase location = GoogleLocation.ConvertTo(userLocation, _importRule.Organization);
            List<string> parts = new List<string>();
            // Blank levels are dropped. For example, a location with a country and a building but
            // no city gives two parts.
            foreach (string part in new string[] { location.Country, location.City, location.Building_School, location.Floor, location.Room })
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    parts.Add(part.Trim());
                }
            }
            // Tries the longest path first, then drops the last part each time. For parts A, B and
            // C it looks up A+B+C, then A+B, then A, joined by VNLocation.Separator, and returns
            // the first location found.
            for (int count = parts.Count; count > 0; count--)
            {
                VNLocation found = _session.Locations.FirstWithAnyKey(string.Join(VNLocation.Separator, parts.Take(count)));
                if (found != null)
                {
                    return found.ID;
                }
            }
            return 0;
        }

        private static UserLocation FirstLocation(object locations)
        {
            // The locations value may be a typed list or a JSON array. The first entry of either
            // is used; an empty array or any other value gives null.
            IEnumerable<UserLocation> list = locations as IEnumerable<UserLocation>;
            if (list != null)
            {
                return list.FirstOrDefault();
            }
            JArray array = locations as JArray;
            if (array != null && array.Count > 0)
            {
                return array[0].ToObject<UserLocation>();
            }
            return null;
        }
    }
}
