/*
 * Rewrites the rows of a PowerSchool export table in place so they fit the user import rule.
 * ConvertAll reads the rule's default Category to pick an external-ID prefix, "s" for students or
 * "t" for staff, and adds it to each row's PowerSchool ID. When a school is given, it turns the
 * location into a room-level location ID and resolves the homeroom teacher text to an employee's
 * name through GetLocationFullName and LookupTeacher. It then maps a staff-type code to a category
 * and runs the generic UserDataConverter on each column. An exception stops the remaining rows and
 * is logged.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Entities.PowerSchool;
using System;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {
        #region constructor

        /// <summary>
        /// Holds no state; each ConvertAll call works only from its arguments.
        /// </summary>
        public PowerSchoolDataConverter()
        {
        }

        #endregion constructor
        #region enums

        private enum PSStaffType
        {
            NotAssigned = 0,
            Teacher = 1,
            Staff = 2,
            LunchStaff = 3,
            Substitute = 4

            /*
             NOTEACHER	0
            TEACHER	1
            NONTEACHING STAFF	2
            LUNCH	3
            SUBSTITUTE	4
             */
        }
        #endregion enums

        #region methods

        /// <summary>
        /// Converts PS data
        /// </summary>
        /// <param name="records"></param>
        /// <param name="session"></param>
        /// <param name="rule"></param>
        /// <param name="school"></param>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, PowerSchoolSchoolDetail school)
        {
            try
            {
                UserAccount.CategoryEnum userCat;
                string extIdPrefix = "";

                UserDataConverter userDataConverter = new UserDataConverter(session);
                userDataConverter.ImportRule = rule;

                if (rule != null)
                {
                    // If the rule has no Category default, or the default is neither Student nor
                    // Staff, no prefix is chosen and the external-ID step is skipped. A
                    // non-numeric default makes int.Parse throw, and the outer catch logs it
                    // before any row is changed.
                    var cat = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);

                    if (cat != null)
                    {
                        userCat = (UserAccount.CategoryEnum)int.Parse(cat.DefaultValue);
                        if (userCat == UserAccount.CategoryEnum.Student)
                        {
                            extIdPrefix = "s"; // Set the prefix for student external id
                        }
                        else if (userCat == UserAccount.CategoryEnum.Staff)
                        {
                            extIdPrefix = "t";  // Set the prefix for Staff external id
                        }
                    }
                }

                // A null table leaves nothing to convert.
                if (records != null)
                {
                    VNLocationCollection locCol = session.Locations;
                    MappedField mappedFieldExtId = null;
                    if (extIdPrefix != "")
                    {
                        // We are importing Students or staff rule - we need to update the external ID from PS - to differentiate from PS staff
                        mappedFieldExtId = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                    }

                    foreach (DataRow student in records.Rows)
                    {
                        if (mappedFieldExtId != null)
                        {
                            string existingExternalID = student[mappedFieldExtId.ExternalFieldName].IfNull();
                            if (existingExternalID != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + existingExternalID, MqEventLog.EventLogLevel.Debug);
                                // For example, a student ID "12345" becomes "s12345". Empty IDs
                                // stay empty, so a bare prefix is never written. Running this
                                // twice on the same table gives "ss12345".
                                student[mappedFieldExtId.ExternalFieldName] = extIdPrefix + existingExternalID;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + extIdPrefix + existingExternalID, MqEventLog.EventLogLevel.Debug);
                            }
                        }

                        if (school != null)
                        {
                            // This rule requires setting specific fields because we need to get location by mappings
                            MappedField mappedFieldLoc = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (mappedFieldLoc != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + student[mappedFieldLoc.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Debug);

                                // If the built name matches a session location, the cell gets that
                                // location's ID. Otherwise the name text itself is stored, and an
                                // empty name clears the original value.
                                string studentLocStr = GetLocationFullName(student, session, school);
                                if (studentLocStr != "")
                                {
                                    VNLocation studentLoc = locCol.FirstWithAnyKey(studentLocStr);
                                    if (studentLoc != null)
                                    {
                                        studentLocStr = studentLoc.ID.ToString();
                                    }
                                }
                                student[mappedFieldLoc.ExternalFieldName] = studentLocStr;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + student[mappedFieldLoc.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Debug);
                            }

                            MappedField mappedFieldTeacher = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (mappedFieldTeacher != null)
                            {
                                string teacherFullname = student[mappedFieldTeacher.ExternalFieldName].IfNull();
                                if (teacherFullname != "")
                                {
                                    string teacherName = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + teacherFullname, MqEventLog.EventLogLevel.Debug);

                                    // The teacher is searched for only at the school's own
                                    // location. If the school, its location or the teacher cannot
                                    // be resolved, the cell is set to empty and the source text is
                                    // lost.
                                    string teacherLocStr = PowerSchoolImporter.GetSchoolFullName(school, session);
                                    if (teacherLocStr != "")
                                    {
                                        VNLocation teacherLoc = locCol.FirstWithAnyKey(teacherLocStr);
                                        if (teacherLoc != null)
                                        {
                                            // The cell text is passed as the last-name criterion,
                                            // together with the Employee category that teacher
                                            // codes map to below.
                                            teacherName = LookupTeacher(teacherFullname, session, teacherLoc.ID);
                                        }
                                    }
                                    student[mappedFieldTeacher.ExternalFieldName] = teacherName;

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + student[mappedFieldTeacher.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Debug);
                                }
                            }
                        }

                        // This rule can be imported for student or staff
                        // It is determined by a default value for the category field on rule definition page
                        // If there is a mapped value for category then the PS staff type is converted to a category
                        MappedField mappedFieldCat = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();

                        // The ColumnExists guard means a mapping whose column is absent from the
                        // table is skipped instead of failing.
                        if (mappedFieldCat != null && VNDataRow.ColumnExists(student, mappedFieldCat.ExternalFieldName))
                        {
                            string catValue = VNDataRow.Get(student, mappedFieldCat.ExternalFieldName);
                            if (catValue != "")
                            {
                                string newCatValue = ((int)UserAccount.CategoryEnum.Staff).ToString();

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + catValue, MqEventLog.EventLogLevel.Debug);

                                // Only code "1" (Teacher in PSStaffType) becomes Employee; any
                                // other non-empty code, such as "2" or "4", becomes Staff.
                                switch (catValue)
                                {
                                    case "1":
                                        // teacher
                                        newCatValue = ((int)UserAccount.CategoryEnum.Employee).ToString();
                                        break;
                                }

                                student[mappedFieldCat.ExternalFieldName] = newCatValue;

                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + student[mappedFieldCat.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Debug);
                            }
                        }

                        // Built after the PowerSchool-specific rewrites so that the generic
                        // converter receives the converted values.
                        MappedDataRow dtsDataRow = new MappedDataRow(rule.MappedFields, student);

                        // Now for each column in the data row convert the value to meet the appropriate DTS value requirement
                        foreach (DataColumn col in records.Columns)
                        {
                            // The column caption is compared with the external name ignoring case.
                            // An unmapped column gives a null mapping, which is passed on
                            // unchanged.
                            MappedField mappedField = rule.MappedFields.Find(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            userDataConverter.ConvertMappedDataRowColumn(col, dtsDataRow, mappedField);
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
        /// Builds a room-level location from homeroom, grade level as the floor, school name, city
        /// and the default country, and resolves its full name for a lookup. A school without a
        /// physical address has no locations, so the name is empty.
        /// </summary>
        private string GetLocationFullName(DataRow studentRec, MqCensusSessionCore session, PowerSchoolSchoolDetail school)
        {
            string locName = "";

            if (studentRec != null && school.addresses != null && school.addresses.physical != null)
            {
                VNLocation loc = new VNLocation(session);

                // Reads fixed PowerSchool column names instead of rule mappings, so the table is
                // expected to carry these columns.
                loc.ShortName = VNDataRow.Get(studentRec, "schedule_setup.home_room");
                loc.Level = VNLocation.LevelEnum.Room;
                loc.Country = PowerSchoolImporter.DefaultCountry();
                loc.City = school.addresses.physical.city;
                loc.Building_School = school.name;
                loc.Floor = VNDataRow.Get(studentRec, "school_enrollment.grade_level");

                // Resolving at Room level makes the result the full location name, which the
                // caller then looks up by any key.
                locName = loc.ResolveFullName((int)VNLocation.LevelEnum.Room);
            }

            return locName;
        }

        /// <summary>
        /// Looks for the first user with this last name, category Employee and the given location
        /// ID, and returns that user's Name. Empty input or no match returns an empty string.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            string ret = "";
            if (teacherLastName != "")
            {
                UserAccountCollection userCol = new UserAccountCollection(session);
                UserAccount user = userCol.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName, UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Employee,
                    UserAccount.DtsFields.Location.Name, schoolLocation);
                if (user != null)
                {
                    ret = user.Name;
                }
            }
            return ret;
        }

        #endregion methods
    }
}
