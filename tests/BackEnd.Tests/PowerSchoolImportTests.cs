/*
 * Runs the PowerSchool user import and its diagnostic calls against the local sample server, then
 * checks the census tables and console output. Rule stores the import settings row and a
 * PowerSchool rule with the standard field mappings plus any extra pairs, then rereads the rule
 * from the database. Import runs PowerSchoolImporter on the census session and waits for it.
 * Importer builds one on a new session, because the extension check and the student count close
 * the session they use. Some tests reshape the served data through the StandInHost edit callback
 * before the server starts.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using Xunit;
using F = MqCenCore.UserAccount.DtsFields;

namespace BackEnd.Tests
{
    public class PowerSchoolImportTests
    {
        [Fact]
        public void Import_AddsTheDistrictLocationTreeStaffAndStudents_AndASecondRunUpdates()
        {
            using (StandInHost standIn = new StandInHost())
            using (Census census = new Census())
            {
                // Students;Staff is the semicolon-separated list of record types written to
                // TypesToImport_PowerSchool.
                ImportRule rule = Rule(census, standIn, "Students;Staff");
                Import(census, rule);
                // The second run uses the rule as reread from the database, so it sees what the
                // first run saved. It must update the same records rather than add new ones, as
                // the counts at the end show.
                Import(census, census.Rule(rule.ID));

                // The district becomes the only organization, keyed by its PowerSchool identifier.
                Assert.Equal("Riverside Unified School District|6f1d2c3b-4a5e-4f60-8a7b-9c0d1e2f3a4b", census.Value("SELECT group_concat(Name || '|' || ExternalID) FROM tblOrganization"));
                // District staff, school staff at their school, a student in the homeroom under the grade.
                Assert.Equal("t501|Teachers;Employees|Riverside Unified School District|", User(census, "dgarcia"));
                // A location's FullName joins the levels of the tree with ' \ ', from the country
                // down to the school.
                Assert.Equal("t602|Teachers;Employees|Riverside Unified School District|USA \\ Riverside \\ Lincoln Elementary School", User(census, "tnguyen"));
                // For students, grade level and homeroom are both mapped to Location and add two
                // levels under the school: here grade 8, then room B210.
                Assert.Equal("s2003|Students|Riverside Unified School District|USA \\ Moreno Valley \\ Jefferson Middle School \\ 8 \\ B210", User(census, "lucas.kim"));
                // Teacher (1) gives Employee (3); non-teaching (2), lunch (3) and substitute (4) give Staff (2).
                Assert.Equal("dgarcia|2;jharris|2;mlopez|3;rbrooks|2;swilson|3;tnguyen|2",
                    census.Value("SELECT group_concat(UserName || '|' || Category, ';') FROM (SELECT * FROM tblUser WHERE nID > 1 AND Category <> '1' ORDER BY UserName)"));
                // One client serves each import, so its connections do not pile up.
                Assert.InRange(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == new Uri(standIn.Url).Port), 0, 2);
                // 13 users and 13 locations after two runs show that the second run added none.
                // Total_Synchronized is 12, which matches the imported users beside the one user a
                // fresh census holds.
                Assert.Equal("13|13|12", census.Value("SELECT (SELECT COUNT(*) FROM tblUser) || '|' || (SELECT COUNT(*) FROM tblLocation) || '|' || Total_Synchronized FROM tblConfig WHERE nID = @p0", rule.ID));
            }
        }

        [Fact]
        public void ExtensionCheckAndStudentCount_LogWhatTheyFindWithoutImporting()
        {
            using (StandInHost standIn = new StandInHost())
            using (Census census = new Census())
            {
                // The extra mapping pairs an extension field path (table, then column) with
                // PictureURL.
                ImportRule rule = Rule(census, standIn, "Students", "EXT.u_student_profile.photo_url", F.PictureURL);

                string log = StandInHost.Log(() =>
                {
                    // Each call gets its own importer and session, because both close the session
                    // they were given.
                    Importer(census, rule).TestPowerSchoolExtensions().Wait();
                    // Only students matching the grade-level filter are counted, per school and
                    // with a district total.
                    Importer(census, rule).GetStudentCount("school_enrollment.grade_level==3").Wait();
                });

                // The check prints each mapped extension field with its census field in
                // parentheses and a value it found.
                Assert.Contains("EXT.u_student_profile.photo_url (PictureURL-121) = https://photos.riverside.example/students/1001.jpg", log);
                Assert.Contains("1) Lincoln Elementary School = 2\r\n2) Jefferson Middle School = 0\r\n\r\nDistrict total = 2", log);
                // Still only the starting user, so neither call imports anything.
                Assert.Equal("1", census.Value("SELECT COUNT(*) FROM tblUser"));
            }
        }

        [Fact]
        public void ImportAndCount_FollowPagesToTheFirstEmptyOne()
        {
            // 101 students at the first school: two pages of 100, then an empty one; none at the second school.
            using (StandInHost standIn = new StandInHost(data =>
            {
                // Replaces the students under key "2" with 101 generated ones; for example i = 1
                // gives id 5001, student1 and homeroom R1, since the room alternates between R0
                // and R1 by i % 2.
                data["powerSchool"]["students"] = new JObject
                {
                    ["2"] = new JArray(Enumerable.Range(1, 101).Select(i => new JObject
                    {
                        ["id"] = 5000 + i,
                        ["student_username"] = "student" + i,
                        ["school_enrollment"] = new JObject { ["enroll_status"] = "A", ["grade_level"] = 4 },
                        ["schedule_setup"] = new JObject { ["home_room"] = "R" + i % 2 }
                    }))
                };
            }))
            using (Census census = new Census())
            {
                ImportRule rule = Rule(census, standIn, "Students");

                string log = StandInHost.Log(() =>
                {
                    // The import must ask for a third page and find it empty, so all 101 students
                    // arrive rather than only the first 100.
                    Import(census, rule);
                    // A null filter counts every student.
                    Importer(census, rule).GetStudentCount(null).Wait();
                });

                Assert.Equal("101", census.Value("SELECT COUNT(*) FROM tblUser WHERE Category = '1'"));
                // A school with zero students is reported, not skipped.
                Assert.Contains("found 0 students at Jefferson Middle School", log);
                Assert.Contains("1) Lincoln Elementary School = 101\r\n2) Jefferson Middle School = 0", log);
            }
        }

        [Fact]
        public void Import_FillsMappedExtensionColumnsOfTheStudentsThatHaveThem()
        {
            using (StandInHost standIn = new StandInHost())
            using (Census census = new Census())
            {
                // Rule returns the reread rule, which goes straight to Import here.
                Import(census, Rule(census, standIn, "Students", "EXT.u_student_profile.photo_url", F.PictureURL));

                // Asked for by the PowerSchool id (before the "s" prefix); 1002 has no extension record.
                Assert.Equal("s1001|https://photos.riverside.example/students/1001.jpg;s1002|;s2001|https://photos.riverside.example/students/2001.jpg",
                    census.Value("SELECT group_concat(ExternalID_PowerSchool || '|' || ifnull(PictureURL, ''), ';') FROM (SELECT * FROM tblUser WHERE ExternalID_PowerSchool IN ('s1001', 's1002', 's2001') ORDER BY nID)"));
            }
        }

        [Fact]
        public void Import_TakesTheStaffAndStudentsOfASchoolWithoutAnAddress()
        {
            // Parent of the addresses value is its JProperty, so Remove drops the key of the
            // second school along with its value.
            using (StandInHost standIn = new StandInHost(data => data["powerSchool"]["schools"][1]["addresses"].Parent.Remove()))
            using (Census census = new Census())
            {
                Import(census, Rule(census, standIn, "Students;Staff"));

                // Jefferson Middle School has no address, so no locations, but its staff and students come in.
                Assert.Equal("jharris|t702;lucas.kim|s2003;mia.johnson|s2002;mlopez|t701;noah.patel|s2001", census.Value(
                    "SELECT group_concat(UserName || '|' || ExternalID_PowerSchool, ';') FROM (SELECT * FROM tblUser WHERE UserName IN ('jharris', 'lucas.kim', 'mia.johnson', 'mlopez', 'noah.patel') ORDER BY UserName)"));
            }
        }

        /// <summary>
        /// The import settings (what to import) and a PowerSchool rule on the stand-in with the sample's
        /// mappings plus the given ones.
        /// </summary>
        private static ImportRule Rule(Census census, StandInHost standIn, string typesToImport, params object[] mappings)
        {
            // The settings row is written with nID 1 before the rule is added;
            // TypesToImport_PowerSchool lists the record types the import takes.
            census.Db.ExecuteNonQuery("INSERT INTO tblConfig (nID, Name, TypesToImport_PowerSchool) VALUES (1, 'Import settings', @p0)", typesToImport);
            // Mappings go in as a flat list of source path and census field pairs. Three username
            // sources all feed UserName, and grade level and homeroom both feed Location, which
            // builds the nested location path.
            ImportRule rule = census.AddRule("PowerSchool", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.PowerSchool, IDUtilsConstants.ConnectorType.POWER_SCHOOL,
                new object[] { "id", F.ExternalID_PowerSchool, "student_username", F.UserName, "teacher_username", F.UserName, "admin_username", F.UserName,
                    "school_affiliations.school_affiliation.type", F.Category, "schedule_setup.home_room", F.Location, "school_enrollment.grade_level", F.Location }.Concat(mappings).ToArray());
            // SecretKey is the token the importer later gets through rule.SecretKey, and
            // ServiceURL points the rule at the local server.
            census.Db.ExecuteNonQuery("UPDATE tblConfig SET SecretKey = 'ps-sample-token-7f3c2a91', ServiceURL = @p1 WHERE nID = @p0", rule.ID, standIn.Url);
            // Rereads the rule so the returned object carries the settings written above rather
            // than the state AddRule returned.
            return census.Rule(rule.ID);
        }

        /// <summary>
        /// The import as the import service runs it.
        /// </summary>
        private static void Import(Census census, ImportRule rule)
        {
            // Waits on the task so the assertions see the finished import.
            new PowerSchoolImporter(new UserImportRule(census.Session, rule), census.Session, rule.SecretKey).Import().Wait();
        }

        /// <summary>
        /// An importer on a session of its own: the extension check and the student count close theirs.
        /// </summary>
        private static PowerSchoolImporter Importer(Census census, ImportRule rule)
        {
            // Opens a session on census.db as admin; the extension check and the student count
            // close it when they are done.
            MqCensusSessionCore session = new MqCensusSessionCore();
            session.OpenTrustedSession("admin", "census.db", "token");
            return new PowerSchoolImporter(new UserImportRule(session, rule), session, rule.SecretKey);
        }

        private static string User(Census census, string userName)
        {
            // The LEFT JOIN keeps users with no location, whose last part is then empty.
            return census.Value("SELECT u.ExternalID_PowerSchool || '|' || u.Groups || '|' || u.Organization || '|' || ifnull(l.FullName, '') FROM tblUser u LEFT JOIN tblLocation l ON l.nID = u.Location WHERE u.UserName = @p0", userName);
        }
    }
}
