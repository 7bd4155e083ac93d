/*
 * Tests the Google directory client against a JSON directory file whose path is given in
 * GOOGLE_DIRECTORY_FILE. Devices the client changes are read back from that same file. xUnit
 * builds a new instance for each test, so the constructor gives every test a fresh Census and a
 * directory with four devices, and Dispose releases the Census. A test typically adds a rule with
 * GoogleRule, connects through OpenDirectoryService using a request controller from NewController,
 * and then calls a sync or device method before checking the database and the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Google.Apis.Auth.OAuth2.Responses;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceCensusCore.RequestResponseEntities;
using Xunit;

namespace BackEnd.Tests
{
    public class GSuiteClientTests : IDisposable
    {
        /// <summary>
        /// The customer ID appears both in the directory and in each rule's TenantID, and the tests
        /// expect it back as the client's TenantID and as the organization's ExternalID.
        /// </summary>
        private const string Customer = "C01abc23d";
        private readonly Census _census = new Census();
        private readonly string _directory;

        /// <summary>
        /// Controller is abstract, so this empty subclass exists only so a controller can be
        /// instantiated.
        /// </summary>
        private class HostController : Controller
        {
        }

        public GSuiteClientTests()
        {
            _directory = Path.Combine(_census.Folder, "google-directory.json");
            // The variable is process-wide and is set again by every test instance, so it always
            // names the file of the current test.
            Environment.SetEnvironmentVariable("GOOGLE_DIRECTORY_FILE", _directory);
            WriteDirectory(4);
        }

        public void Dispose()
        {
            _census.Dispose();
        }

        /// <summary>
        /// A controller of a request to the local web server, as the host's controllers are.
        /// </summary>
        public static Controller NewController(string url = "http://localhost:8080/connect/GSuite/Index", string query = "id=4")
        {
            // The response writes to TextWriter.Null, which discards any output. The host, port
            // and path in url are what the consent redirect URI is expected to be built from.
            HttpContext context = new HttpContext(new HttpRequest("", url, query), new HttpResponse(TextWriter.Null));
            Controller controller = new HostController();
            controller.ControllerContext = new ControllerContext(new RequestContext(new HttpContextWrapper(context), new RouteData()), controller);
            return controller;
        }

        /// <summary>
        /// The directory: the customer, three OUs, devices SN001.. (dev-1.. in /Students), two users and a group.
        /// </summary>
        private void WriteDirectory(int devices)
        {
            // The anonymous object serializes to the directory's JSON shape. The field names are
            // the ones the client reads, so renaming one changes what the client sees.
            var file = new
            {
                customer = new { id = Customer, customerDomain = "example.edu", postalAddress = new { organizationName = "Example District", countryCode = "US" } },
                orgUnits = new[] { new { orgUnitPath = "/Students" }, new { orgUnitPath = "/Staff" }, new { orgUnitPath = "/Lost" } },
                chromeOsDevices = Enumerable.Range(1, devices).Reverse().Select(i => new { deviceId = "dev-" + i, serialNumber = "SN" + i.ToString("000"), status = "ACTIVE", orgUnitPath = "/Students" }),
                users = new object[]
                {
                    new { id = "u-1", primaryEmail = "carol@example.edu", name = new { givenName = "Carol" }, orgUnitPath = "/Staff",
                          locations = new[] { new { area = "Main Office", buildingId = "Building A" } } },
                    new { id = "u-2", primaryEmail = "alice@example.edu", name = new { givenName = "Alice" }, orgUnitPath = "/Students" }
                },
                groups = new[] { new { email = "grade5@example.edu", name = "Grade 5", members = new[] { "u-2" } } }
            };
            File.WriteAllText(_directory, JsonConvert.SerializeObject(file));
        }

        private JToken Device(string id)
        {
            // The file is read fresh on each call, so the result reflects every write the client
            // has made since.
            return JObject.Parse(File.ReadAllText(_directory))["chromeOsDevices"].First(d => (string)d["deviceId"] == id);
        }

        /// <summary>
        /// An enabled Google rule with the sample's client and customer, user sync on, with or without a stored token.
        /// </summary>
        private int GoogleRule(ImportRule.ImportEntityType type, bool token, params object[] mappings)
        {
            int id = _census.AddRule("Google", type, ImportRule.SourceSystemType.Google, IDUtilsConstants.ConnectorType.Google, mappings).ID;
            // The rule gets client credentials, the customer as its tenant and user sync turned
            // on. Tests change these columns afterwards to cover the other cases.
            _census.Db.ExecuteNonQuery("UPDATE tblConfig SET ClientID = 'client-1', SecretKey = 'secret-1', TenantID = @p0, SyncUsers = '1' WHERE nID = @p1", Customer, id);
            // The rule's flow data is cleared before any token is stored, so the rule starts with
            // only what this method sets up.
            AuthResources.ClearFlowData(id);
            if (token)
            {
                // Without this stored token, connecting returns a consent redirect instead of
                // succeeding. IssuedUtc is now, so the token counts as fresh.
                new GSuiteDataStore(id).StoreAsync("VZGSuiteUser_" + id, new TokenResponse { AccessToken = "access", RefreshToken = "refresh", IssuedUtc = DateTime.UtcNow }).Wait();
            }
            return id;
        }

        private StandardResponse Connect(GSuiteClient client, int id)
        {
            // .Result blocks until the asynchronous connect completes.
            return client.OpenDirectoryService(NewController(), id).Result;
        }

        private GSuiteClient Connected(int id)
        {
            GSuiteClient client = new GSuiteClient(_census.Session);
            // The assertion makes a failed connect stop the test here, so later steps always run
            // on a connected client.
            Assert.True(Connect(client, id).Result);
            return client;
        }

        [Fact]
        public void ConnectUsesTheStoredTokenOrAsksForConsentAndLinksTheOrganization()
        {
            int linked = GoogleRule(ImportRule.ImportEntityType.People, true);
            int unauthorized = GoogleRule(ImportRule.ImportEntityType.People, false);
            // An organization whose Email is the customer's domain exists, and the count staying
            // at 1 shows connecting links it rather than adding one.
            _census.Db.ExecuteNonQuery("INSERT INTO tblOrganization (Name, Email) VALUES ('District', 'example.edu')");

            GSuiteClient client = new GSuiteClient(_census.Session);
            StandardResponse response = Connect(client, linked);
            Assert.True(response.Result);
            Assert.Equal("", response.Redirect);
            Assert.Equal(Customer, client.TenantID);
            Assert.Equal("1", _census.Value("SELECT COUNT(*) FROM tblOrganization"));

            response = Connect(new GSuiteClient(_census.Session), unauthorized);
            Assert.False(response.Result);
            // A rule with no token gets a Google consent URL that carries the rule's client ID and
            // a callback ending in the rule ID.
            Assert.StartsWith("https://accounts.google.com/", response.Redirect);
            Assert.Contains("client_id=client-1", response.Redirect);
            Assert.Contains("redirect_uri=" + Uri.EscapeDataString("http://localhost:8080/connect/AuthCallback/IndexAsync/" + unauthorized), response.Redirect);

            // The first rule still has its own token; with no organization of the domain, one is created for the customer,
            // in the customer's country.
            _census.Db.ExecuteNonQuery("DELETE FROM tblOrganization");
            // Location 3 is named USA; the customer's country code is US, and the new organization
            // is expected to get LocationID 3.
            _census.Db.ExecuteNonQuery("INSERT INTO tblLocation (nID, Level, ShortName, FullName) VALUES (3, 1, 'USA', 'USA')");
            Assert.True(Connect(new GSuiteClient(_census.Session), linked).Result);
            Assert.Equal("Example District|example.edu|3", _census.Value("SELECT Name || '|' || Email || '|' || LocationID FROM tblOrganization WHERE ExternalID = @p0", Customer));

            _census.Db.ExecuteNonQuery("UPDATE tblConfig SET Enabled = '0' WHERE nID = @p0", linked);
            response = Connect(new GSuiteClient(_census.Session), linked);
            Assert.False(response.Result);
            // A disabled rule fails to connect and redirects to a fixed NotEnabled page, even
            // though it has a token.
            Assert.Equal("/connect/GSuite/NotEnabled.htm", response.Redirect);
        }

        [Fact]
        public void SyncDevicesAddsOUsAndExportsPagesWithAResumePoint()
        {
            // With 150 devices the export splits into a page of 100 and a page of 50.
            WriteDirectory(150);
            int id = GoogleRule(ImportRule.ImportEntityType.Assets, true);
            GSuiteClient client = Connected(id);
            client.SyncDevices();

            // All three OUs become choices, including /Lost, which holds no device, so OUs come
            // from the OU list and not from the devices.
            Assert.Equal("/Lost;/Staff;/Students", _census.Value("SELECT group_concat(Name, ';') FROM (SELECT Name FROM tblChoice WHERE FieldID = @p0 ORDER BY Name)", Asset.DtsFields.Organizational_Unit.ID));
            string[] files = ExportFiles();
            Assert.Equal(2, files.Length);
            Assert.Contains("_1-100_", files[0]);
            System.Data.DataTable page = XML.XMLADOFileToDataSet(files[0]).Tables[0];
            Assert.Equal(100, page.Rows.Count);
            Assert.Equal("SN001", page.Rows[0]["SerialNumber"].ToString());
            Assert.Equal(id.ToString(), page.Rows[99][Asset.DtsFields.IntegrationSource.Name].ToString());
            // After a complete run the resume point is empty and Total_Processed counts every
            // device, here 150.
            Assert.Equal("|150", _census.Value("SELECT IFNULL(ResumePoint, '') || '|' || Total_Processed FROM tblConfig WHERE nID = @p0", id));

            // A run stopped after the first page resumes with the second.
            foreach (string file in files)
            {
                File.Delete(file);
            }
            // Setting the resume point to SN100 makes the next run skip serials up to SN100. It
            // then writes one file of 50 devices starting at SN101.
            _census.Db.ExecuteNonQuery("UPDATE tblConfig SET ResumePoint = 'SN100' WHERE nID = @p0", id);
            client = Connected(id);
            client.SyncDevices();
            files = ExportFiles();
            Assert.Single(files);
            Assert.Contains("_101-150_", files[0]);
            Assert.Equal("SN101", XML.XMLADOFileToDataSet(files[0]).Tables[0].Rows[0]["SerialNumber"].ToString());
        }

        private string[] ExportFiles()
        {
            // Ordering by length first puts "_1-100_" before "_101-150_", so files[0] is always
            // the first page.
            return Directory.GetFiles(_census.Folder, "ChromeOSDevices.xml_*", SearchOption.AllDirectories).OrderBy(f => f.Length).ThenBy(f => f).ToArray();
        }

        [Fact]
        public void SyncUsersImportsDirectoryUsersWithGroupsAndLocation()
        {
            // "Name.GivenName" reaches into a nested object, and "Locations" maps the user's list
            // of locations to one location field.
            int id = GoogleRule(ImportRule.ImportEntityType.People, true, "PrimaryEmail", UserAccount.DtsFields.UserName, "Name.GivenName", UserAccount.DtsFields.First_Name,
                "Id", UserAccount.DtsFields.ExternalID, "OrgUnitPath", UserAccount.DtsFields.Groups, "Locations", UserAccount.DtsFields.Location);
            _census.Db.ExecuteNonQuery("INSERT INTO tblMappedGroup (RuleID, ExternalName, InternalName) VALUES (@p0, '/Staff', 'Teachers'), (@p0, 'Grade 5', 'Students')", id);
            _census.Db.ExecuteNonQuery("INSERT INTO tblLocation (nID, Level, ShortName, FullName) VALUES (7, 1, 'USA', 'USA'), (8, 3, 'Building A', 'USA \\ Main Office \\ Building A')");
            GSuiteClient client = Connected(id);
            client.SyncUsers();

            string organization = _census.Value("SELECT nID FROM tblOrganization WHERE ExternalID = @p0", Customer);
            // Carol gets Teachers from her OU, location 8 by the building name "Building A", and
            // the organization created for the customer on connect.
            Assert.Equal("Carol|u-1|Teachers|8|" + organization, _census.Value("SELECT First_Name || '|' || ExternalID || '|' || Groups || '|' || Location || '|' || Organization FROM tblUser WHERE UserName = 'carol@example.edu'"));
            // Alice's OU /Students has no mapped group, so she gets only Students, through the
            // Grade 5 membership.
            Assert.Equal("Students", _census.Value("SELECT Groups FROM tblUser WHERE UserName = 'alice@example.edu'"));

            // User sync off in the rule: nothing is imported.
            _census.Db.ExecuteNonQuery("DELETE FROM tblUser WHERE UserName <> 'admin'");
            _census.Db.ExecuteNonQuery("UPDATE tblConfig SET SyncUsers = '0' WHERE nID = @p0", id);
            client = Connected(id);
            client.SyncUsers();
            // With SyncUsers at 0 the sync imports no one, and only the admin account is left.
            Assert.Equal("1", _census.Value("SELECT COUNT(*) FROM tblUser"));
        }

        [Fact]
        public void PendingActionsDeprovisionOrDisableDevicesAndClearTheAction()
        {
            int id = GoogleRule(ImportRule.ImportEntityType.Assets, true);
            // dev-9 is not in the directory, and dev-3 belongs to the next rule ID, so neither may
            // be acted on.
            _census.Db.ExecuteNonQuery("INSERT INTO tblDts (Name, ExternalID, IntegrationSource, ToDoActions) VALUES ('one', 'dev-1', @p0, 'retiring_device'), " +
                "('two', 'dev-2', @p0, 'Disable'), ('gone', 'dev-9', @p0, 'Disable'), ('other', 'dev-3', @p1, 'Disable')", id, id + 1);

            Assert.True(new GSuiteClient(_census.Session).ExecutePendingActions(NewController()));

            Assert.Equal("DEPROVISIONED", (string)Device("dev-1")["status"]);
            Assert.Equal("DISABLED", (string)Device("dev-2")["status"]);
            Assert.Equal("ACTIVE", (string)Device("dev-3")["status"]);
            // Only actions that succeeded are cleared. gone and other keep "Disable", and dev-3
            // stays ACTIVE.
            Assert.Equal("one:|two:|gone:Disable|other:Disable", _census.Value("SELECT group_concat(Name || ':' || IFNULL(ToDoActions, ''), '|') FROM tblDts"));
        }

        [Fact]
        public void DevicesAreMovedDisabledAndUpdated()
        {
            int id = GoogleRule(ImportRule.ImportEntityType.Assets, true);
            // LostOU is the OU that LostOU() returns. UserFieldToMap picks the user field written
            // to annotatedUser, here the user name.
            _census.Db.ExecuteNonQuery("UPDATE tblConfig SET LostOU = '/Lost', UserFieldToMap = 'UserName' WHERE nID = @p0", id);
            _census.Db.ExecuteNonQuery("INSERT INTO tblLocation (nID, Level, ShortName, FullName) VALUES (5, 1, 'West', 'USA \\ West')");
            GSuiteClient client = Connected(id);

            Assert.Equal("/Lost", client.LostOU());
            Assert.True(client.UpdateDevicesOU(new List<string> { "dev-1", "dev-2" }, client.LostOU()));
            // The list holds the unknown dev-9, so the call returns false, and dev-3 is expected
            // to stay in /Students.
            Assert.False(client.UpdateDevicesOU(new List<string> { "dev-3", "dev-9" }, "/Lost"));
            Assert.Equal("/Lost|/Lost|/Students", (string)Device("dev-1")["orgUnitPath"] + "|" + Device("dev-2")["orgUnitPath"] + "|" + Device("dev-3")["orgUnitPath"]);

            Assert.True(client.DisableDevice("dev-3"));
            Assert.False(client.DisableDevice("dev-9"));
            Assert.Equal("DISABLED", (string)Device("dev-3")["status"]);

            AssetBase asset = new AssetBase { ExternalID = "dev-4", AssetTag = "A-4", Notes = "Cart 3", Location = 5, AllocatedToPerson = UserAccount.GetUserID("admin", _census.Session) };
            Assert.True(client.UpdateDevice(asset));
            JToken device = Device("dev-4");
            // The location is written as its full name, "USA \ West", and the user as the name of
            // the account, admin.
            Assert.Equal("A-4|Cart 3|USA \\ West|admin", device["annotatedAssetId"] + "|" + device["notes"] + "|" + device["annotatedLocation"] + "|" + device["annotatedUser"]);
            // An unknown device with no valid location or user returns false.
            Assert.False(client.UpdateDevice(new AssetBase { ExternalID = "dev-9", Location = -5555, AllocatedToPerson = -5555 }));
        }

        [Fact]
        public void ConfigureAuthenticationPublishesTheClientAndResetForgetsTheToken()
        {
            int id = GoogleRule(ImportRule.ImportEntityType.People, true);
            GSuiteClient client = Connected(id);
            _census.Db.ExecuteNonQuery("INSERT INTO tblSetting (Name, Value) VALUES ('Enable_GoogleIntegration', '1')");
            client.ConfigureAuthentication();
            // The stored setting '1' is published as the integer 1, and the rule's client ID is
            // published under GLOBAL_GOOGLE_CLIENTID.
            Assert.Equal(1, GlobalVariables.Get("Enable_GoogleIntegration"));
            Assert.Equal("client-1", GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID));

            client.Reset(id);
            // After Reset the stored token is gone, so the same client can no longer connect
            // without consent.
            Assert.False(Connect(client, id).Result);
        }
    }
}
