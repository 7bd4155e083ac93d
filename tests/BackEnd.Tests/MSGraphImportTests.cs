/*
 * Runs the Microsoft Graph user import against a local HTTP server that serves sample data, then
 * checks what lands in the census database. Each test builds a StandInHost and a Census. AzureRule
 * then writes an Azure AD import rule whose ServiceURL and the MSGRAPH_URL environment variable
 * both point at that server, so the token request and the Graph calls both reach it. StandInHost
 * finds the sample JSON, optionally edits it, writes it to a temp file and starts a StandInServer
 * on a free loopback port. Log captures console output while an action runs, and disposal stops
 * the server and deletes the temp file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using StandIn;
using Xunit;

namespace BackEnd.Tests
{
    public class MSGraphImportTests
    {
        [Fact]
        public void ImportUsers_ImportsEachMappedGroupsMembersWithManagerOrganizationAndInternalGroup()
        {
            using (StandInHost standIn = new StandInHost())
            using (Census census = new Census())
            {
                // The secret given here is the one the server accepts; the second test passes a
                // different one to make the token request fail with 401.
                AzureRule(census, standIn, "sample-secret-Qx7~pL2");

                // ImportUsers takes no arguments, so the test relies only on the rule AzureRule
                // stored in the database and on MSGRAPH_URL.
                new MSGraphImporter().ImportUsers();

                // All Staff's third member comes on the second page; Nina is also in IT Department; Karen has no manager.
                Assert.Equal("u-1001|Karen||Employees;u-1002|Paul|Karen Miller|Employees;u-1003|Nina|Karen Miller|Employees;IT Staff",
                    census.Value("SELECT group_concat(ExternalID || '|' || First_Name || '|' || ifnull(Supervisor, '') || '|' || Groups, ';') FROM (SELECT * FROM tblUser WHERE nID > 1 ORDER BY nID)"));
                // A single organization row exists after the import, taken from the mapped
                // companyName, and u-1003 refers to it by name.
                Assert.Equal("1|Riverside District Office", census.Value("SELECT COUNT(*) || '|' || Name FROM tblOrganization"));
                Assert.Equal("Riverside District Office", census.Value("SELECT Organization FROM tblUser WHERE ExternalID = 'u-1003'"));
                // Job titles missing from the choices are added, and the users keep their names.
                Assert.Equal("Principal;Systems Administrator;Teacher", census.Value("SELECT group_concat(Name, ';') FROM (SELECT Name FROM tblChoice WHERE FieldID = @p0 ORDER BY Name)", UserAccount.DtsFields.JobTitle.ID));
                // JobTitle on the user holds the choice name itself, not a choice ID.
                Assert.Equal("Principal", census.Value("SELECT JobTitle FROM tblUser WHERE ExternalID = 'u-1001'"));
            }
        }

        [Fact]
        public void ImportUsers_FailedTokenRequestImportsNothingAndStillEndsTheRun()
        {
            using (StandInHost standIn = new StandInHost())
            using (Census census = new Census())
            {
                ImportRule rule = AzureRule(census, standIn, "wrong secret");

                // Log restores Console.Out and rethrows if the action throws, so passing
                // assertions here also show that the failed token request is reported on the
                // console rather than thrown.
                string log = StandInHost.Log(() => new MSGraphImporter().ImportUsers());

                Assert.Contains("The token request to " + standIn.Url + "tenant-1/oauth2/v2.0/token failed: 401", log);
                // Still only the one user a fresh census already holds, so nothing was imported.
                Assert.Equal("1", census.Value("SELECT COUNT(*) FROM tblUser"));
                // LastRunEnd is filled even though the token request failed, so the end of the run
                // is recorded on the failure path too.
                Assert.NotEqual("", census.Value("SELECT LastRunEnd FROM tblConfig WHERE nID = @p0", rule.ID));
            }
        }

        /// <summary>
        /// Adds the Azure AD rule with five mappings, given as pairs of Graph property name and
        /// census field, then writes the connection settings and group mappings straight into the
        /// tables.
        /// </summary>
        private static ImportRule AzureRule(Census census, StandInHost standIn, string secret)
        {
            ImportRule rule = census.AddRule("Azure AD", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.AzureAD, IDUtilsConstants.ConnectorType.AzureAD,
                "id", UserAccount.DtsFields.ExternalID, "givenName", UserAccount.DtsFields.First_Name, "manager", UserAccount.DtsFields.Supervisor,
                "companyName", UserAccount.DtsFields.Organization, "jobTitle", UserAccount.DtsFields.JobTitle);
            // Lets the import add job titles that are not yet choices, which the first test's
            // choice list relies on.
            census.Db.ExecuteNonQuery("UPDATE tblMappedField SET CreateChoiceValIfMissing = 1 WHERE RuleID = @p0", rule.ID);
            census.Db.ExecuteNonQuery("UPDATE tblConfig SET ClientID = '3b9e6c1a-52f4-4d8e-9a07-6e1f2b8c4d5a', SecretKey = @p1, ServiceURL = @p2, TenantID = 'tenant-1' WHERE nID = @p0",
                rule.ID, secret, standIn.Url);
            // Only members of these two Graph groups are imported, each mapped to an internal
            // group name.
            census.Db.ExecuteNonQuery("INSERT INTO tblMappedGroup (RuleID, ExternalName, InternalName) VALUES (@p0, 'All Staff', 'Employees'), (@p0, 'IT Department', 'IT Staff')", rule.ID);
            // The Graph base address comes from the environment, not the rule, so it must be set
            // before ImportUsers runs; it is process-wide and stays set after the test.
            Environment.SetEnvironmentVariable("MSGRAPH_URL", standIn.Url + "graph/v1.0");
            return rule;
        }
    }

    /// <summary>
    /// The stand-in server on a free loopback port, serving the sample data (changed by edit, when given).
    /// </summary>
    internal sealed class StandInHost : IDisposable
    {
        private readonly string _file = Path.GetTempFileName();
        private readonly StandInServer _server;

        public StandInHost(Action<JObject> edit = null)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder one parent at a time until it reaches the
            // folder holding stubs/sample/standin.json.
            while (!File.Exists(Path.Combine(folder, "stubs", "sample", "standin.json")))
            {
                // TrimEnd drops a trailing separator so GetDirectoryName returns the parent rather
                // than the same folder.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(folder, "stubs", "sample", "standin.json")));
            // The edit runs on the parsed JSON before it is saved, so a test can reshape the
            // served data without touching the sample file.
            edit?.Invoke(data);
            File.WriteAllText(_file, data.ToString());

            // Binding to port 0 makes the system pick a free loopback port, which is read and then
            // released so StandInServer can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StandInServer(port, _file);
            _server.Start();
        }

        public string Url => _server.BaseUrl;

        /// <summary>
        /// What the event log printed while the action ran.
        /// </summary>
        public static string Log(Action action)
        {
            // The current writer is kept so finally can put it back even when the action throws.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            _server.Stop();
            File.Delete(_file);
        }
    }
}
