/*
 * Models user accounts stored in tblUser and the helpers around them. UserAccountBase carries the
 * data, and UserAccount loads a row and writes group changes back through its DtsRecord.
 * UserAccountCollection finds users by ID, by external IDs or by field/value pairs.
 * UserAccountManager inserts new users through VNProject.Insert and reloads them. UserGroup
 * converts between the ';'-separated Groups column, the built-in group names and the numeric
 * categories. Everything runs on the DataStore of the session passed in, and lookups that could
 * match several rows take the lowest nID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A built-in name (a group, a user or a macro).
    /// </summary>
    public class BuiltinEntry
    {
        public BuiltinEntry(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The text that is compared with group names, user names and macros.
        /// </summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// The data of a user account. Fields that are not properties travel in AdditionalData.
    /// </summary>
    public class UserAccountBase
    {
        /// <summary>
        /// CreateUser writes only text properties that are not empty and number properties above 0.
        /// </summary>
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string ExternalID_PowerSchool { get; set; }
        public string ExternalID_Excel { get; set; }
        public string PictureURL { get; set; }
        /// <summary>
        /// Stored joined with ';' in one column and split on ';' when read, so a group name
        /// containing ';' comes back as two groups.
        /// </summary>
        public string[] Groups { get; set; }
        /// <summary>
        /// 0 or a negative value means not set, and CreateUser leaves the column out.
        /// </summary>
        public int AuthenticationID { get; set; }
        public int LocationID { get; set; }
        public FieldValueCollection AdditionalData { get; set; }
    }

    /// <summary>
    /// A user account of the users project (a tblUser row). Values are stored as text.
    /// </summary>
    public class UserAccount : UserAccountBase
    {
        /// <summary>
        /// Column definitions of tblUser. The users project's field list is built from this class,
        /// and FindFirst resolves field names against it.
        /// </summary>
        public static class DtsFields
        {
            /// <summary>
            /// The nID key; IsSavable drops it, so it is never written.
            /// </summary>
            public static readonly DtsFieldDef nID = new DtsFieldDef(100, "nID", DataType.vndbNumber);
            public static readonly DtsFieldDef UserName = new DtsFieldDef(101, "UserName");
            public static readonly DtsFieldDef First_Name = new DtsFieldDef(102, "First_Name");
            public static readonly DtsFieldDef Last_Name = new DtsFieldDef(103, "Last_Name");
            public static readonly DtsFieldDef Email_1 = new DtsFieldDef(104, "Email_1");
            public static readonly DtsFieldDef Category = new DtsFieldDef(105, "Category", DataType.vndbNumber);
            public static readonly DtsFieldDef Groups = new DtsFieldDef(106, "Groups");
            public static readonly DtsFieldDef Authentication = new DtsFieldDef(107, "Authentication", DataType.vndbNumber);
            public static readonly DtsFieldDef Can_Log_In = new DtsFieldDef(108, "Can_Log_In", DataType.vndbYesNo);
            public static readonly DtsFieldDef ExternalID = new DtsFieldDef(109, "ExternalID");
            public static readonly DtsFieldDef ExternalID_PowerSchool = new DtsFieldDef(110, "ExternalID_PowerSchool");
            public static readonly DtsFieldDef ExternalID_Excel = new DtsFieldDef(111, "ExternalID_Excel");
            public static readonly DtsFieldDef Organizational_Unit = new DtsFieldDef(112, "Organizational_Unit");
            public static readonly DtsFieldDef Location = new DtsFieldDef(113, "Location", DataType.vndbNumber);
            public static readonly DtsFieldDef Supervisor = new DtsFieldDef(114, "Supervisor", DataType.vndbNumber);
            public static readonly DtsFieldDef Organization = new DtsFieldDef(115, "Organization");
            public static readonly DtsFieldDef Department = new DtsFieldDef(116, "Department", DataType.vndbSingleChoice);
            public static readonly DtsFieldDef JobTitle = new DtsFieldDef(117, "JobTitle", DataType.vndbSingleChoice);
            public static readonly DtsFieldDef Homeroom_Teacher = new DtsFieldDef(118, "Homeroom_Teacher");
            public static readonly DtsFieldDef Last_Imported_Date = new DtsFieldDef(119, "Last_Imported_Date", DataType.vndbDate);
            public static readonly DtsFieldDef Last_Imported_Time = new DtsFieldDef(120, "Last_Imported_Time", DataType.vndbTime);
            public static readonly DtsFieldDef PictureURL = new DtsFieldDef(121, "PictureURL");
        }

        /// <summary>
        /// The kind of user; stored as its int in the Category field.
        /// </summary>
        public enum CategoryEnum
        {
            /// <summary>
            /// These numbers are accepted as digits by TryParseCategory and returned by
            /// GetCategoryFromGroups, so changing one changes what stored category values mean.
            /// </summary>
            Student = 1,
            Staff = 2,
            Employee = 3,
            Teacher = 4,
            External_user = 5
        }

        public static class BuiltinUsers
        {
            public static readonly BuiltinEntry Assigned_to_Location = new BuiltinEntry("Assigned to Location");
        }

        /// <summary>
        /// Used to reach the users project for AdditionalData, DtsRecUser and group writes.
        /// </summary>
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Loads the account from its row.
        /// </summary>
        internal UserAccount(MqCensusSessionCore session, DataRow row)
        {
            _session = session;
            // Columns are read by their DtsFields names, so the row must come from a SELECT * on
            // tblUser.
            ID = row.Get(DtsFields.nID.Name).IfNullL();
            UserName = row.Get(DtsFields.UserName.Name);
            FirstName = row.Get(DtsFields.First_Name.Name);
            LastName = row.Get(DtsFields.Last_Name.Name);
            Email = row.Get(DtsFields.Email_1.Name);
            ExternalID = row.Get(DtsFields.ExternalID.Name);
            ExternalID_PowerSchool = row.Get(DtsFields.ExternalID_PowerSchool.Name);
            ExternalID_Excel = row.Get(DtsFields.ExternalID_Excel.Name);
            PictureURL = row.Get(DtsFields.PictureURL.Name);
            // The Groups text is split on ';' with empty parts dropped. For example,
            // "Students;;Staff" gives two groups.
            Groups = UserGroup.Split(row.Get(DtsFields.Groups.Name));
            AuthenticationID = row.Get(DtsFields.Authentication.Name).IfNullL();
            LocationID = row.Get(DtsFields.Location.Name).IfNullL();
            // AdditionalData starts as an empty collection bound to the users project. No extra
            // columns are loaded into it.
            AdditionalData = new FieldValueCollection(session.Projects.GetUsersProject());
        }

        public int ID { get; private set; }

        public string Name
        {
            get { return UserName; }
        }

        public string ExternalIDPowerSchool
        {
            get { return ExternalID_PowerSchool; }
        }

        public string ExternalIDExcel
        {
            get { return ExternalID_Excel; }
        }

        /// <summary>
        /// The location ID; -5555 when the user has none.
        /// </summary>
        public int Location
        {
            // For example, a LocationID of 12 gives 12, and 0 or a negative value gives -5555.
            get { return LocationID > 0 ? LocationID : -5555; }
        }

        public DtsRecord DtsRecUser
        {
            // A new DtsRecord is built on each read from the users project and this ID. No query
            // runs here.
            get { return _session.Projects.GetUsersProject().Records.GetRecord(ID); }
        }

        /// <summary>
        /// Adds the groups the user is not in yet and saves the Groups field.
        /// </summary>
        public void AddToGroups(string[] groups)
        {
            // Existing groups keep their order and new ones are appended. Contains compares
            // exactly, so "students" is added next to an existing "Students".
            List<string> merged = new List<string>(Groups ?? new string[0]);
            foreach (string group in groups ?? new string[0])
            {
                if (!string.IsNullOrEmpty(group) && !merged.Contains(group))
                {
                    merged.Add(group);
                }
            }
            // merged starts as a copy of Groups, so an unchanged count means nothing was added,
            // and nothing is written.
            if (merged.Count == (Groups == null ? 0 : Groups.Length))
            {
                return;
            }
            // Groups in memory is replaced before the write, and the result of Update is not used.
            Groups = merged.ToArray();
            FieldValueCollection values = new FieldValueCollection(_session.Projects.GetUsersProject());
            // Only the Groups column is written, with the names joined by ';'.
            values.Add(DtsFields.Groups, string.Join(";", Groups));
            DtsRecUser.Update(values);
        }

        /// <summary>
        /// The ID of the user with that user name; 0 when none.
        /// </summary>
        public static int GetUserID(string userName, MqCensusSessionCore session)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return 0;
            }
            // When several rows share the name, ORDER BY nID LIMIT 1 returns the lowest ID.
            return session.DataStore.ExecuteScalar("SELECT nID FROM tblUser WHERE UserName = @p0 ORDER BY nID LIMIT 1", userName).IfNullL();
        }
    }

    public class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public UserAccountManager AccountManager
        {
            // A new manager is created on each read.
            get { return new UserAccountManager(_session); }
        }

        /// <summary>
        /// The user with that ID; null when none.
        /// </summary>
        public UserAccount Get(int id)
        {
            // The ID is passed as @p0, and only the first row is used.
            DataTable table = _session.DataStore.Query("SELECT * FROM tblUser WHERE nID = @p0", id);
            return table.Rows.Count == 0 ? null : new UserAccount(_session, table.Rows[0]);
        }

        public UserAccount FirstWithExternalID(string id)
        {
            // An empty or null ID returns null without a query; see FirstWith.
            return FirstWith(UserAccount.DtsFields.ExternalID, id);
        }

        public UserAccount FirstWithExternalID_PowerSchool(string id)
        {
            return FirstWith(UserAccount.DtsFields.ExternalID_PowerSchool, id);
        }

        public UserAccount FirstWithExternalID_Excel(string id)
        {
            return FirstWith(UserAccount.DtsFields.ExternalID_Excel, id);
        }

        /// <summary>
        /// The first user whose fields have all the given values: pairs of field name and value,
        /// e.g. FindFirst("Last_Name", "Smith", "Category", 3). Null when none.
        /// </summary>
        public UserAccount FindFirst(params object[] fieldValuePairs)
        {
            VNProject project = _session.Projects.GetUsersProject();
            List<string> conditions = new List<string>();
            List<object> args = new List<object>();
            // Elements are taken two at a time. A trailing name without a value is ignored, so
            // three arguments give one condition.
            for (int i = 0; i + 1 < fieldValuePairs.Length; i += 2)
            {
                // Names are resolved against the users project's fields. One unknown name makes
                // the whole search return null instead of skipping that pair.
                Field field = project.Fields.GetField(fieldValuePairs[i].IfNull(), true);
                if (field == null)
                {
                    return null;
                }
                // The parameter index is args.Count, so the conditions get @p0, @p1 and so on, in
                // order.
                conditions.Add(field.Name + " = @p" + args.Count);
                // Values are compared as invariant-culture text. For example, 3 becomes "3" and
                // 1.5 becomes "1.5" whatever the machine's culture.
                args.Add(Convert.ToString(fieldValuePairs[i + 1], CultureInfo.InvariantCulture));
            }
            // With no complete pair, null is returned instead of the first user.
            if (conditions.Count == 0)
            {
                return null;
            }
            return First(string.Join(" AND ", conditions), args.ToArray());
        }

        private UserAccount FirstWith(Field field, string value)
        {
            // A blank value never matches, so rows with an empty column are not returned.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            return First(field.Name + " = @p0", new object[] { value });
        }

        private UserAccount First(string where, object[] args)
        {
            // The condition goes into the SQL text and the values are parameters. The lowest-ID
            // match wins.
            DataTable table = _session.DataStore.Query("SELECT * FROM tblUser WHERE " + where + " ORDER BY nID LIMIT 1", args);
            return table.Rows.Count == 0 ? null : new UserAccount(_session, table.Rows[0]);
        }
    }

    /// <summary>
    /// Creates and updates user accounts.
    /// </summary>
    public class UserAccountManager
    {
        /// <summary>
        /// What CreateUser checks when asked to validate: EmailBlank refuses a user without email.
        /// </summary>
        public enum ValidateConditions
        {
            None = 0,
            EmailBlank = 1
        }

        private readonly MqCensusSessionCore _session;

        public UserAccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Creates the user from its properties and AdditionalData; the set properties win over the
        /// same fields in AdditionalData. Null when it could not be created.
        /// </summary>
        public UserAccount CreateUser(UserAccountBase user)
        {
            try
            {
                VNProject project = _session.Projects.GetUsersProject();
                FieldValueCollection values = new FieldValueCollection(project);
                // Text properties that are empty or null are left out of the INSERT.
                AddText(values, UserAccount.DtsFields.UserName, user.UserName);
                AddText(values, UserAccount.DtsFields.First_Name, user.FirstName);
                AddText(values, UserAccount.DtsFields.Last_Name, user.LastName);
                AddText(values, UserAccount.DtsFields.Email_1, user.Email);
                AddText(values, UserAccount.DtsFields.ExternalID, user.ExternalID);
                AddText(values, UserAccount.DtsFields.ExternalID_PowerSchool, user.ExternalID_PowerSchool);
                AddText(values, UserAccount.DtsFields.ExternalID_Excel, user.ExternalID_Excel);
                AddText(values, UserAccount.DtsFields.PictureURL, user.PictureURL);
                if (user.Groups != null && user.Groups.Length > 0)
                {
                    // Empty group names are dropped before joining. If every name is empty, "" is
                    // written.
                    values.Add(UserAccount.DtsFields.Groups, string.Join(";", user.Groups.Where(g => !string.IsNullOrEmpty(g))));
                }
                // Only positive IDs are written, so 0 leaves the column out of the INSERT.
                if (user.AuthenticationID > 0)
                {
                    values.Add(UserAccount.DtsFields.Authentication, user.AuthenticationID);
                }
                if (user.LocationID > 0)
                {
                    values.Add(UserAccount.DtsFields.Location, user.LocationID);
                }
                if (user.AdditionalData != null)
                {
                    // Values whose field is not in the users project, and any nID value, are
                    // dropped later by Insert.
                    values.Add(user.AdditionalData.List);
                }
                int id = project.Insert(values);
                // The new row is reloaded through UserAccounts.Get, so the result shows the stored
                // columns and its ID. An ID of 0 or less gives null.
                return id > 0 ? _session.UserAccounts.Get(id) : null;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as null.
                MqEventLog.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// Creates the user after the checks asked for; returns its ID, 0 when not created.
        /// </summary>
        public int CreateUser(UserAccountBase user, bool validate, ValidateConditions conditions)
        {
            if (validate)
            {
                // When validating, a user name is always required, whatever the conditions.
                if (string.IsNullOrEmpty(user.UserName))
                {
                    MqEventLog.LogWarning("CreateUser: the user has no user name");
                    return 0;
                }
                // The email check runs only when conditions is exactly EmailBlank.
                if (conditions == ValidateConditions.EmailBlank && string.IsNullOrEmpty(user.Email))
                {
                    MqEventLog.LogWarning("CreateUser: the user " + user.UserName + " has no email");
                    return 0;
                }
            }
            UserAccount created = CreateUser(user);
            // A failed insert also gives 0.
            return created == null ? 0 : created.ID;
        }

        /// <summary>
        /// Writes only the given values to the user's record.
        /// </summary>
        public bool UpdateUser(UserAccount user, FieldValueCollection values)
        {
            // The write goes through the user's DtsRecord, so only users-project fields are
            // written. An ID with no row gives false, unless no value is savable, in which case
            // the result is true.
            return user.DtsRecUser.Update(values);
        }

        private static void AddText(FieldValueCollection values, Field field, string value)
        {
            // Empty or null text is not added, so the column is left out.
            if (!string.IsNullOrEmpty(value))
            {
                values.Add(field, value);
            }
        }
    }

    /// <summary>
    /// User groups. The built-in groups match the user categories.
    /// </summary>
    public class UserGroup
    {
        public static class BuiltinGroups
        {
            /// <summary>
            /// Each name is also what GetCategoryFromGroups matches, ignoring case, to find a
            /// category.
            /// </summary>
            public static readonly BuiltinEntry Students = new BuiltinEntry("Students");
            public static readonly BuiltinEntry Teachers = new BuiltinEntry("Teachers");
            public static readonly BuiltinEntry Employees = new BuiltinEntry("Employees");
        }

        /// <summary>
        /// The built-in group of a category (its number or name): Student to Students, Teacher to
        /// Teachers, Staff and Employee to Employees; "" for any other.
        /// </summary>
        public static string GetFromCategory(string category)
        {
            UserAccount.CategoryEnum value;
            // For example, "3" and "employee" both give Employees. "External user" parses, but the
            // default case returns "".
            if (!TryParseCategory(category, out value))
            {
                return "";
            }
            switch (value)
            {
                case UserAccount.CategoryEnum.Student:
                    return BuiltinGroups.Students.Name;
                case UserAccount.CategoryEnum.Teacher:
                    return BuiltinGroups.Teachers.Name;
                case UserAccount.CategoryEnum.Staff:
                case UserAccount.CategoryEnum.Employee:
                    return BuiltinGroups.Employees.Name;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The category number (as text) of the first built-in group in the list; "" when none.
        /// </summary>
        public static string GetCategoryFromGroups(string[] groups)
        {
            // Groups are checked in order, ignoring case, and the first built-in one wins.
            // Employees gives the Employee number 3, never Staff, so passing the result to
            // GetFromCategory returns the same built-in group.
            foreach (string group in groups ?? new string[0])
            {
                if (string.Equals(group, BuiltinGroups.Students.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return ((int)UserAccount.CategoryEnum.Student).ToString();
                }
                if (string.Equals(group, BuiltinGroups.Teachers.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return ((int)UserAccount.CategoryEnum.Teacher).ToString();
                }
                if (string.Equals(group, BuiltinGroups.Employees.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return ((int)UserAccount.CategoryEnum.Employee).ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// The groups of a ';'-separated list, without empty names.
        /// </summary>
        internal static string[] Split(string groups)
        {
            // A null list gives an empty array. Names are not trimmed, so " Staff" stays as
            // written.
            return (groups ?? "").Split(';').Where(g => g != "").ToArray();
        }

        private static bool TryParseCategory(string category, out UserAccount.CategoryEnum value)
        {
            // Set before any return, because the out parameter must be assigned on every path.
            value = 0;
            string text = (category ?? "").Trim();
            int number;
            // A number counts only when it is a defined member: "4" succeeds and "9" fails.
            if (int.TryParse(text, out number))
            {
                value = (UserAccount.CategoryEnum)number;
                return Enum.IsDefined(typeof(UserAccount.CategoryEnum), value);
            }
            // Spaces become '_' and names match ignoring case, so "external user" gives
            // External_user. Empty text fails without calling Enum.TryParse.
            return text != "" && Enum.TryParse(text.Replace(' ', '_'), true, out value);
        }
    }

    /// <summary>
    /// Macros that stand for a user in imported data.
    /// </summary>
    public class UserMacros
    {
        /// <summary>
        /// A built-in macro entry named "None".
        /// </summary>
        public static readonly BuiltinEntry None = new BuiltinEntry("None");
    }
}
