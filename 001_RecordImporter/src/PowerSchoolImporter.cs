/*
 * Pulls district, school, staff and student records from a remote JSON web API and feeds them into
 * the configured import rule. Import fetches the district and creates a matching organization. It
 * imports district-level staff, then pages through the schools, adding location entries and
 * importing each school's staff and active students one page at a time. Each page is flattened
 * into a DataTable, given default field values and any extension values, converted, and handed to
 * the import rule. Every request goes through one lazily built HttpClient, and paging stops when a
 * page deserializes with a null list. TestPowerSchoolExtensions and GetStudentCount fetch and log
 * data without importing it, and they close the session when they finish.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;
using VNDBUtils;
using static MqCenCore.UserAccount;

namespace RecordImporter
{
    class PowerSchoolImporter
    {
        /// <summary>
        /// Session used to create organizations and locations and to read import settings. Only the
        /// test and count methods close it; Import leaves it open.
        /// </summary>
        MqCensusSessionCore _session;
        /// <summary>
        /// Rule whose ImpRuleDefinition holds the service URL, field mappings and default values.
        /// It is Reset at the start of each staff or student batch.
        /// </summary>
        UserImportRule _importRule;
        /// <summary>
        /// Read only when the shared client is first built, so changing it afterwards has no effect
        /// on requests.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Running totals added to by ImportStudents and ImportStaff. Nothing in this class resets
        /// them, so a second Import on the same instance adds to the earlier counts.
        /// </summary>
        int _totalStudents;
        int _totalStaff;
        /// <summary>
        /// A mapped external field name with this prefix names an extension value in the form
        /// prefix, table, field, for example "EXT.u_students.bus".
        /// </summary>
        private const string EXTENSION_PREFIX = "EXT.";
        /// <summary>
        /// Comma-separated extension table names, cached by GetExtensionsFromMappings together with
        /// the flag below.
        /// </summary>
        private string _extensions = "";
        private bool _extensionsRetrieved = false;
        /// <summary>
        /// Built on the first GetHttpClient call and reused by every later request from this
        /// instance.
        /// </summary>
        private HttpClient _client;


        /// <summary>
        /// Only stores its arguments. No request is made until one of the public methods runs.
        /// </summary>
        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Diagnostic run that imports nothing. It reads the district and the first page of five
        /// schools, then the first ten active students of the first school, using the same
        /// expansions as ImportStudents. It converts them the way an import would and logs every
        /// mapped value. The finally block closes the session even when a request fails, and the
        /// exception still reaches the caller.
        /// </summary>
        public async Task TestPowerSchoolExtensions()
        {
            try
            {
                var client = GetHttpClient();

                // Called before any conversion, in the same position as in Import.
                _importRule.ImpRuleDefinition.InitializeImport();

                //get the PowerSchool district
                string strQuery = $"ws/v1/district?";
                MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict strQuery={strQuery}");

                HttpResponseMessage responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (responseGet.IsSuccessStatusCode)
                {
                    var districtString = await responseGet.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict districtString={districtString}");

                    // JsonConvert returns null for an empty body, and that case skips the whole
                    // district branch without logging anything.
                    var districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districtContainer != null)
                    {
                        var district = districtContainer.district;

                        //first get a list of schools
                        strQuery = $"ws/v1/district/school?pagesize=5&page=1";
                        // Only the first page, with five schools per page, is requested here,
                        // because a single school is enough for the test.
                        MqEventLog.LogInformation($"PowerSchoolImporter.Import strQuery={strQuery}");

                        responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                        if (responseGet.IsSuccessStatusCode)
                        {
                            var schoolsString = await responseGet.Content.ReadAsStringAsync();
                            MqEventLog.LogInformation($"PowerSchoolImporter.Import schoolsString={schoolsString}");

                            var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                            if (schools != null)
                            {
                                if (schools.schools.school == null)
                                {
                                    MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");

                                }
                                else
                                {

                                    foreach (var school in schools.schools.school)
                                    {
                                        
                                        // Same filter and expansions as ImportStudents, but with a
                                        // page size of 10 and only page 1.
                                        strQuery = $"ws/v1/school/{school.id}/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                                        MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents strQuery={strQuery}");


                                        responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                                        if (responseGet.IsSuccessStatusCode)
                                        {
                                            var studentString = await responseGet.Content.ReadAsStringAsync();
                                            // Logged at Warning level and tagged with the method
                                            // name, unlike the plain Information logs around it.
                                            MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents studentString={studentString}",MqEventLog.EventLogLevel.Warning, nameof(TestPowerSchoolExtensions));

                                            var students = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);

                                            if (students != null)
                                            {
                                                var studentList = students.students.student;
                                                if (studentList == null)
                                                {
                                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                                                }
                                                else
                                                {
                                                    MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents got {studentList.Count} students");


                                                    ImportToDataTableConverter importConverter = new ImportToDataTableConverter { ConvertPropertiesInLowerLevels = true };
                                                    DataTable dataTable = importConverter.Convert(studentList, _importRule.ImpRuleDefinition);

                                                    // Defaults, extension columns and ConvertAll run in
                                                    // the same order as in ImportStudents, so the logged
                                                    // values match what an import would see.
                                                    if (district != null)
                                                        _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Organization, district.name);
                                                    _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Category, ((int)CategoryEnum.Student).ToString());

                                                    await AddExtensionData(dataTable, CategoryEnum.Student);

                                                    PowerSchoolDataConverter pdc = new PowerSchoolDataConverter();
                                                    MqEventLog.LogInformation("Convert all");
                                                    pdc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, school);
                                                    MqEventLog.LogInformation("after Convert all");
                                                    // Captions are looked up in the Students project, so
                                                    // each logged field reads as caption-ID when that
                                                    // project has the field.
                                                    LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.Students));
                                                }
                                            }
                                            //test only 1 school
                                            break;
                                        }
                                        else
                                        {
                                            // A failed student request ends the test with the HTTP
                                            // status text as the message. The session is still
                                            // closed by the finally block.
                                            throw new Exception(responseGet.StatusCode.ToString());
                                        }

                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(responseGet.StatusCode.ToString());
                        }

                    }
                }
            }
            finally
            {
                _session.CloseSession();
            }
        }

        /// <summary>
        /// Counts students school by school, optionally filtered, and logs each school's count plus
        /// the district total at Warning level. It requests no expansions. Each school is paged at
        /// 100 per page until a page returns a null list. For example, 250 students come back as
        /// pages of 100, 100 and 50, then an empty fourth page, giving a count of 250. The session
        /// is closed when it finishes.
        /// </summary>
        public async Task GetStudentCount(string conditionsQuery)
        {
            try
            {
                string logResults = "";
                int districtCount = 0;

                var client = GetHttpClient();
                //get the PowerSchool district
                string strQuery = $"ws/v1/district?";
                MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict strQuery={strQuery}");

                HttpResponseMessage responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (responseGet.IsSuccessStatusCode)
                {
                    var districtString = await responseGet.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict districtString={districtString}");

                    var districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districtContainer != null)
                    {
                        var district = districtContainer.district;

                        //first get a list of schools
                        strQuery = $"ws/v1/district/school?pagesize=100&page=1";
                        MqEventLog.LogInformation($"PowerSchoolImporter.Import strQuery={strQuery}");

                        responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                        if (responseGet.IsSuccessStatusCode)
                        {
                            var schoolsString = await responseGet.Content.ReadAsStringAsync();
                            MqEventLog.LogInformation($"PowerSchoolImporter.Import schoolsString={schoolsString}");

                            var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                            if (schools != null)
                            {
                                if (schools.schools.school == null)
                                {
                                    MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");

                                }
                                else
                                {
                                    int schoolCount = 0;

                                    foreach (var school in schools.schools.school)
                                    {
                                        int countPerSchool = 0;
                                        // Page numbering starts at 1 because the counter is
                                        // incremented before the first request.
                                        int intCurrentPage = 0;
                                        bool boolMoreRecords = true;
                                        schoolCount++;

                                        MqEventLog.LogInformation("Getting Students for " + school.name);

                                        while (boolMoreRecords)
                                        {
                                            intCurrentPage += 1;

                                            strQuery = $"ws/v1/school/{school.id}/student?pagesize=100&page={intCurrentPage}";

                                            // The condition is appended exactly as given, with no
                                            // URL encoding here, so the caller passes a value that
                                            // is already valid in a query string.
                                            if (!string.IsNullOrEmpty(conditionsQuery))
                                                strQuery += "&q=" + conditionsQuery;

                                            MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents strQuery={strQuery}");
                                            responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                                            if (responseGet.IsSuccessStatusCode)
                                            {
                                                var studentString = await responseGet.Content.ReadAsStringAsync();
                                                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents studentString={studentString}");

                                                var students = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);

                                                if (students != null)
                                                {
                                                    List<PowerSchoolStudentDetail> studentList = students.students.student;

                                                    if (studentList == null)
                                                    {
                                                        boolMoreRecords = false;
                                                    }
                                                    else
                                                    {
                                                        countPerSchool += studentList.Count;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception(responseGet.StatusCode.ToString());
                                            }
                                        }

                                        // Each school adds a line such as "3) Name = 250",
                                        // numbered in the order the API returned the schools.
                                        logResults += $"{schoolCount}) {school.name} = {countPerSchool}\r\n";
                                        districtCount += countPerSchool;
                                    }
                                }
                            }

                            // Written only when the schools request succeeded. With a null school
                            // list, the total reads 0.
                            MqEventLog.LogWarning($"\r\nUsing query {conditionsQuery}\r\n\r\n{logResults}\r\nDistrict total = {districtCount}");
                        }
                    }
                }
            }
            finally
            {
                _session.CloseSession();
            }
        }

        /// <summary>
        /// Logs one block per row, numbered from 1. Only columns whose name matches a mapped
        /// field's external name (compared case-insensitively under the current culture) are
        /// included. A null mapping list therefore logs each student with no details.
        /// </summary>
        private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
        {
            int rowNumber = 1;
            foreach (DataRow row in dataTable.Rows)
            {
                string rowDetails = "";
                foreach (DataColumn dataColumn in row.Table.Columns)
                {
                    string colName = dataColumn.ColumnName;
                    if (mappedFields != null)
                    {
                        var mappedField = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
                        if (mappedField != null)
                        {
                            string fieldName = mappedField.FieldID.ToString();
                            if (usersProject.Fields.Exists(mappedField.FieldID))
                                fieldName = usersProject.Fields.GetField(mappedField.FieldID).Caption + "-" + mappedField.FieldID.ToString();

                            rowDetails += colName + " (" + fieldName + ") = " + VNDataRow.Get(row, colName) + "\r\n";
                        }
                    }
                }

                MqEventLog.LogInformation("student " + rowNumber + "\r\n" + rowDetails);

                rowNumber++;
            }
        }

        /// <summary>
        /// Main import. The order is district organization, then district staff, then every school
        /// page, where each school gets its location, staff and students. Any exception that
        /// escapes is logged and swallowed, so the caller sees a completed task. FinalizeImport and
        /// the totals log are then skipped.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff");
                var client = GetHttpClient();

                _importRule.ImpRuleDefinition.InitializeImport();

                //get the PowerSchool district
                string strQuery = $"ws/v1/district?";
                MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict strQuery={strQuery}");

                // The district stays null when the request fails or the body is empty. In that
                // case no organization is created and no Organization default is set for any
                // batch.
                PowerSchoolDistrictContainer districtContainer = null;
                PowerSchoolDistrictDetail district = null;
                HttpResponseMessage responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (responseGet.IsSuccessStatusCode)
                {
                    var districtString = await responseGet.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation($"PowerSchoolImporter.GetDistrict districtString={districtString}");

                    districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districtContainer != null)
                    {
                        district = districtContainer.district;
                    }
                }

                // The organization is created before any staff or student rows carry its name as
                // their Organization default.
                AddDistrict(district);

                if (ShouldImport(CategoryEnum.Staff))
                    await ImportStaff(null, _importRule.ImpRuleDefinition, district);
                else
                    MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to");

                // Schools are paged 100 at a time. A page whose school list is null ends the loop,
                // and a failed page throws out to the catch below.
                int intCurrentPage = 0;
                bool boolMoreRecords = true;

                while (boolMoreRecords)
                {
                    intCurrentPage += 1;

                    strQuery = $"ws/v1/district/school?pagesize=100&page={intCurrentPage}";
                    MqEventLog.LogInformation($"PowerSchoolImporter.Import strQuery={strQuery}");

                    responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (responseGet.IsSuccessStatusCode)
                    {
                        var schoolsString = await responseGet.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation($"PowerSchoolImporter.Import schoolsString={schoolsString}");

                        var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schools != null)
                        {
                            if (schools.schools.school == null)
                            {
                                //we have gone through all of the pages
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation($"PowerSchoolImporter.Import got{schools.schools.school.Count}schools");

                                foreach (var school in schools.schools.school)
                                {
                                    // The school location is added before ImportStaff, which
                                    // resolves that same location through GetSchoolFullName for
                                    // its Location default.
                                    AddLocation(school);

                                    // Per-school staff are gated by the Teacher category, which
                                    // ShouldImport enables through the same "Staff" choice as
                                    // district staff.
                                    if (ShouldImport(CategoryEnum.Teacher))
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, district);
                                    else
                                        MqEventLog.LogWarning($"Not importing staff from {school.name} because the setting for what to import says not to");

                                    if (ShouldImport(CategoryEnum.Student))
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, district);
                                    else
                                        MqEventLog.LogWarning($"Not importing students from {school.name} because the setting for what to import says not to");
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(responseGet.StatusCode.ToString());
                    }

                }
                // Reached only after every school page has been read without an escaping
                // exception.
                _importRule.ImpRuleDefinition.FinalizeImport(); 
                MqEventLog.LogInformation($"PowerSchool Importer - Total students found={_totalStudents} and staff={_totalStaff}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Creates an organization named after the district, with the district uuid as its external
        /// ID, unless one with that name already exists. It returns true only when Create reports a
        /// positive result. A null district, an existing name and a failure all return false, and a
        /// failure is also logged.
        /// </summary>
        private bool AddDistrict(PowerSchoolDistrictDetail district)
        {
            bool retVal = false;

            try
            {
                if (district != null)
                {
                    OrganizationCollection orgs = new OrganizationCollection(_session);
                    if (!orgs.Exists(district.name))
                    {
                        OrganizationAccount account = new OrganizationAccount();
                        account.ExternalID = district.uuid;
                        account.Name = district.name;

                        if (orgs.Create(account) > 0)
                            retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Adds the chain country, city, school. Each Add returns the ID that becomes the next
        /// level's parent, for example country 12, then city 40 under 12, then the school under 40.
        /// The country gets parent 0, placing it at the top level. Schools without a physical
        /// address are skipped and return false.
        /// </summary>
        private bool AddLocation(PowerSchoolSchoolDetail school)
        {
            bool retVal = false;

            try
            {
                if (school.addresses != null && school.addresses.physical != null)
                {
                    // The same country value is used when locations are resolved later, so this
                    // must match DefaultCountry.
                    var country = DefaultCountry();

                    //add country location if it does not exist
                    VNLocation countryLoc = new VNLocation(_session) { ShortName = country, Level = VNLocation.LevelEnum.Country };
                    countryLoc.SetParentID(0);
                    int parentID = countryLoc.Add();

                    //add city location if it does not exist
                    VNLocation city = new VNLocation(_session) { ShortName = school.addresses.physical.city, Level = VNLocation.LevelEnum.City, Country = country };
                    city.SetParentID(parentID);
                    int cityID = city.Add();

                    //add school location if it does not exist
                    VNLocation schoolLoc = new VNLocation(_session)
                    {
                        ShortName = school.name,
                        Level = VNLocation.LevelEnum.Building_School,
                        Country = country,
                        City = school.addresses.physical.city
                    };

                    schoolLoc.SetParentID(cityID);
                    schoolLoc.Add();

                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Adds a floor, and optionally a room, under the school. The caller passes the student's
        /// grade level as the floor and the home room as the room. No parent ID is set. Instead,
        /// the country, city and school names place the entry. It returns true only when a room was
        /// also added, so a floor-only add returns false.
        /// </summary>
        private bool AddLocation(PowerSchoolSchoolDetail school, string floor, string room)
        {
            bool retVal = false;

            try
            {
                if (school.addresses != null && school.addresses.physical != null && !string.IsNullOrEmpty(floor))
                {
                    var country = DefaultCountry();

                    //add floor location if it does not exist
                    VNLocation loc = new VNLocation(_session)
                    {
                        ShortName = floor,
                        Level = VNLocation.LevelEnum.Floor_Department,
                        Country = country,
                        City = school.addresses.physical.city,
                        Building_School = school.name,
                    };

                    loc.Add();

                    if (!string.IsNullOrEmpty(room))
                    {
                        //add room location if it does not exist
                        loc = new VNLocation(_session)
                        {
                            ShortName = room,
                            Level = VNLocation.LevelEnum.Room,
                            Country = country,
                            City = school.addresses.physical.city,
                            Building_School = school.name,
                            Floor = floor
                        };

                        loc.Add();

                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Shared by location creation and GetSchoolFullName, so both build the same location path.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Imports one school's active students, 100 per page, with expansions. Each page adds
        /// grade and home-room locations, is converted with district and category defaults and
        /// extension values, and is imported into the Students group. An exception stops the
        /// school, and it is only logged. Pages already imported stay imported, but their count is
        /// not added to the total.
        /// </summary>
        private async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, PowerSchoolDistrictDetail district)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students");

                // Reset once per school before the first page, not between pages.
                _importRule.Reset();
                var client = GetHttpClient();
                int studentCount = 0;

                int intCurrentPage = 0;
                bool boolMoreRecords = true;

                MqEventLog.LogInformation("Getting Students for " + school.name);

                while (boolMoreRecords)
                {
                    intCurrentPage += 1;

                    //since we are already getting this school, filter on it and enroll status = active
                    var strQuery = $"ws/v1/school/{school.id}/student?q=school_enrollment.enroll_status==A&" +
                                                 $"pagesize=100&page={intCurrentPage}&" +
                                                 $"expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";

                    MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents strQuery={strQuery}");
                    HttpResponseMessage responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (responseGet.IsSuccessStatusCode)
                    {
                        var studentString = await responseGet.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents studentString={studentString}");

                        var students = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                        if (students != null)
                        {
                            List<PowerSchoolStudentDetail> studentList = students.students.student;

                            if (studentList == null)
                            {
                                //we have gone through all of the pages
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents got{studentList.Count}students");

                                foreach (var student in studentList)
                                {
                                    // Every student in the page is read through school_enrollment
                                    // and schedule_setup, which come from the expansions requested
                                    // above.
                                    AddLocation(school, student.school_enrollment.grade_level, student.schedule_setup.home_room);
                                }

                                // Assigned rather than added, so this holds the count of the
                                // latest page only.
                                _importRule.ImpRuleDefinition.TotalProcessed = studentList.Count;

                                ImportToDataTableConverter importConverter = new ImportToDataTableConverter { ConvertPropertiesInLowerLevels = true };
                                DataTable dataTable = importConverter.Convert(studentList, _importRule.ImpRuleDefinition);
                                if (district != null)
                                    _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Organization, district.name);
                                _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Category, ((int)CategoryEnum.Student).ToString());

                                // Extension columns are added before ConvertAll and Import, so
                                // mapped extension fields are present in the table they receive.
                                await AddExtensionData(dataTable, CategoryEnum.Student);

                                PowerSchoolDataConverter pdc = new PowerSchoolDataConverter();
                                pdc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, school);

                                // Every imported row is placed in the built-in Students group.
                                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name }); 
                                studentCount += studentList.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(responseGet.StatusCode.ToString());
                    }
                }

                // Called on the parameter, which Import passes as the rule's ImpRuleDefinition,
                // and only after all pages have been read.
                importRule.SetLastRunData();
                _totalStudents += studentCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents found {studentCount} students at {school.name}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Imports staff for one school, or for the district office when the school is null. It
        /// pages 100 at a time with addresses, emails, phones and affiliations expanded. Rows get
        /// the Staff category, the Location default only when a school is given, and membership in
        /// the Teachers group. Exceptions are logged and stop this batch only.
        /// </summary>
        private async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, PowerSchoolDistrictDetail district)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff");

                _importRule.Reset();
                var client = GetHttpClient();
                int staffCount = 0;

                int intCurrentPage = 0;
                bool boolMoreRecords = true;

                // With no school, staff are requested under school id "0" and logged as "district
                // office".
                string schoolID = "0";
                string schoolName = "district office";

                if (school != null)
                {
                    schoolID = school.id;
                    schoolName = school.name;
                }

                MqEventLog.LogInformation($"Getting Staff for {schoolName}");

                while (boolMoreRecords)
                {
                    intCurrentPage += 1;

                    var strQuery = $"ws/v1/school/{schoolID}/staff?pagesize=100&page={intCurrentPage}&expansions=addresses,emails,phones,school_affiliations";

                    MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff strQuery={strQuery}");
                    HttpResponseMessage responseGet = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (responseGet.IsSuccessStatusCode)
                    {
                        var staffString = await responseGet.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff staffString={staffString}");

                        var staffs = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);

                        if (staffs != null)
                        {
                            List<PowerSchoolStaffDetail> staffList = staffs.staffs.staff;
                            if (staffList == null)
                            {
                                //we have gone through all of the pages
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff got{staffList.Count}staffs");

                                _importRule.ImpRuleDefinition.TotalProcessed = staffList.Count;

                                ImportToDataTableConverter importConverter = new ImportToDataTableConverter { ConvertPropertiesInLowerLevels = true };
                                DataTable dataTable = importConverter.Convert(staffList, _importRule.ImpRuleDefinition);
                                if (district != null)
                                    _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Organization, district.name);
                                if (school != null)
                                    _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Location, GetSchoolFullName(school, _session));
                              
                                _importRule.ImpRuleDefinition.AddDefaultValue(DtsFields.Category, ((int)CategoryEnum.Staff).ToString());

                                PowerSchoolDataConverter pdc = new PowerSchoolDataConverter();
                                // No school is passed to the converter for staff, even when the
                                // batch belongs to a school.
                                pdc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

                                _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount += staffList.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(responseGet.StatusCode.ToString());
                    }
                }

                importRule.SetLastRunData();
                _totalStaff += staffCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff found {staffCount} staff at {schoolName}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Acts only for students, and other categories leave the table unchanged. It needs the
        /// external-ID field to be mapped, because that column supplies each student's ID. Every
        /// row with a non-empty numeric ID triggers one extra request, so a 100-row page can cost
        /// 100 more calls.
        /// </summary>
        private async Task AddExtensionData(DataTable dataTable, CategoryEnum type)
        {
            try
            {
                string extensions = "";
                if (type == CategoryEnum.Student)
                {
                    extensions = GetExtensionsFromMappings();
                    MqEventLog.LogInformation($"AddExtensionData extensions={extensions}", MqEventLog.EventLogLevel.Warning, nameof(AddExtensionData));

                    if (!string.IsNullOrEmpty(extensions))
                    {
                        //first, set up extension fields from mappings; the data table was filled before we had a chance to parse mappings
                        AddExtensionMappingColumnsToTable(dataTable);

                        //make the extension ID fields is in the mapping. We need this to get extension values for the user
                        var mappedExtIDField = _importRule.ImpRuleDefinition.MappedFields.Where(f => f.FieldID == DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();

                        if (mappedExtIDField != null)
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                // The value is read from the column named by the mapping's
                                // external field name, and blank or non-numeric IDs are skipped.
                                string studentID = MqCenUtils.IfNull(row[mappedExtIDField.ExternalFieldName]);
                                if (studentID != "" && MqCenUtils.IsNumeric(studentID))
                                    await FillStudentExtensions(MqCenUtils.IfNullL(studentID), row, extensions);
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
        /// Collects the second dot-separated segment of each mapped "EXT." name, without
        /// duplicates, joined by commas. For example, EXT.u_students.bus, EXT.u_students.locker and
        /// EXT.u_health.allergy give "u_students,u_health". The result, even an empty one, is
        /// cached for the life of the instance, so later mapping changes are not seen. After an
        /// exception the flag stays unset and the next call retries.
        /// </summary>
        private string GetExtensionsFromMappings()
        {
            string extensions = "";
            try
            {
                if (!_extensionsRetrieved)
                {
                    List<string> extensionNames = new List<string>();

                    foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                    {
                        // Matched against the prefix constant, so a mapping must start with
                        // exactly "EXT." to count.
                        if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                        {
                            string extName = "";
                            string[] externalnames = field.ExternalFieldName.Split('.');

                            //should end up with just the table/extension table name
                            if (externalnames.Length >= 2)
                            {
                                extName = externalnames[1];

                                if (!string.IsNullOrEmpty(extName))
                                {
                                    if (!extensionNames.Exists(x => x == extName))
                                    {
                                        MqEventLog.LogInformation($"Adding extension {extName}", MqEventLog.EventLogLevel.Warning, nameof(GetExtensionsFromMappings));
                                        extensionNames.Add(extName);
                                    }
                                }
                            }
                        }
                    }
                    if (extensionNames.Count > 0)
                    {
                        extensions = String.Join(",", extensionNames);
                    }
                    _extensions = extensions;
                    _extensionsRetrieved = true;
                }
                MqEventLog.LogInformation($"GetExtensionsFromMappings returning {_extensions}", MqEventLog.EventLogLevel.Warning, nameof(GetExtensionsFromMappings));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return _extensions;
        }

        /// <summary>
        /// Adds a string column for each "EXT." mapping that the table lacks. The columns start
        /// empty and are filled row by row by FillStudentExtensions.
        /// </summary>
        private void AddExtensionMappingColumnsToTable(DataTable dataTable)
        {
            try
            {
                foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                {
                    if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                    {
                        if (!dataTable.Columns.Contains(field.ExternalFieldName))
                        {
                            MqEventLog.LogInformation($"Adding extension column {field.ExternalFieldName}", MqEventLog.EventLogLevel.Warning, nameof(AddExtensionMappingColumnsToTable));
                            DataColumn newColumn = new DataColumn(field.ExternalFieldName);
                            newColumn.DataType = System.Type.GetType("System.String");
                            dataTable.Columns.Add(newColumn);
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
        /// Fetches one student with the listed extensions and copies matching values into the row.
        /// Only the table held in _table_extension is matched. A mapping needs at least three
        /// segments, where the second equals that table's name and the third equals a field name,
        /// both compared with culture-sensitive, case-sensitive CompareTo. For example,
        /// EXT.u_students.bus with field bus = 12 sets that column to 12. Failures are logged and
        /// leave the row unfilled.
        /// </summary>
        private async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
        {
            try
            {
                var client = GetHttpClient();

                string extensionURLQuery = $"ws/v1/student/{studentID}?extensions={extensions}";
                MqEventLog.LogInformation($"PowerSchoolImporter.GetStudentExtensions strQuery={extensionURLQuery}");

                HttpResponseMessage responseGet = await client.GetAsync(extensionURLQuery).ConfigureAwait(false);
                if (responseGet.IsSuccessStatusCode)
                {
                    var studentStringWithExtensions = await responseGet.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation($"studentStringWithExtensions={studentStringWithExtensions}", MqEventLog.EventLogLevel.Warning, nameof(FillStudentExtensions));

                    var student = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentStringWithExtensions);

                    if (student != null)
                    {
                        // Students with no extension data, or with no fields in it, leave their
                        // extension columns empty.
                        if (student.student._extension_data != null && student.student._extension_data._table_extension != null && student.student._extension_data._table_extension._field != null)
                        {
                            //loop through all the values and insert them where needed
                            foreach (MappedField field in _importRule.ImpRuleDefinition.MappedFields)
                            {
                                if (field.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                                {
                                    string[] externalnames = field.ExternalFieldName.Split('.');
                                    if (externalnames.Length >= 3)
                                    {
                                        string extensionName = externalnames[1];
                                        if (extensionName.CompareTo(student.student._extension_data._table_extension.name) == 0)
                                        {
                                            foreach (PowerSchoolExtensionField extensionField in student.student._extension_data._table_extension._field)
                                            {
                                                if (externalnames[2].CompareTo(extensionField.name) == 0)
                                                {
                                                    row[field.ExternalFieldName] = extensionField.value;
                                                    MqEventLog.LogInformation($"Setting field {field.ExternalFieldName} to {extensionField.value} for student {studentID}", MqEventLog.EventLogLevel.Warning, nameof(FillStudentExtensions));
                                                }                                                
                                            }

                                           
                                        }
                                    }
                                }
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
        /// Reads the multi-choice setting on every call. "Students" enables students, and "Staff"
        /// enables both district staff and per-school teachers. A missing setting or a read error
        /// returns false, so that category is skipped.
        /// </summary>
        private bool ShouldImport(CategoryEnum type)
        {
            bool retVal = false;

            try
            {
                MultiChoiceValues typesToImportForPowerSchool = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ImportSettings).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);

                if (typesToImportForPowerSchool != null)
                {
                    if (type == CategoryEnum.Student && typesToImportForPowerSchool.Values.Contains("Students"))
                        retVal = true; 

                    if ((type == CategoryEnum.Staff || type == CategoryEnum.Teacher) && typesToImportForPowerSchool.Values.Contains("Staff"))
                        retVal = true; 
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retVal;
        }

        /// <summary>
        /// One client is built on the first call and reused by every later call, so its
        /// connections are reused too. It uses the rule's service URL as the base. Every query
        /// path is relative, with no leading slash, so it resolves beneath that URL.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            if (_client != null)
                return _client;

            var client = new HttpClient
            {
                BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL)
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The token is added without header validation, as a bearer credential.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));

            _client = client;
            return client;
        }

        /// <summary>
        /// The fields here mirror the school-level location in AddLocation, so the same name
        /// resolves. Like AddLocation, it needs the physical address: without one the name is empty.
        /// </summary>
        public static string GetSchoolFullName(PowerSchoolSchoolDetail school, MqCensusSessionCore session)
        {
            // Also empty when the school itself is null.
            string retVal = "";

            if (school != null && school.addresses != null && school.addresses.physical != null)
            {
                VNLocation schoolLoc = new VNLocation(session)
                {
                    ShortName = school.name,
                    Level = VNLocation.LevelEnum.Building_School,
                    Country = DefaultCountry(),
                    City = school.addresses.physical.city
                };

                retVal = schoolLoc.ResolveFullName((int)VNLocation.LevelEnum.Building_School);
            }

            return retVal;
        }
    }
}
