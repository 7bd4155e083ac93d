/*
 * Opens a trusted census session from the service logon file and runs one command against the
 * service helpers. The commands connect or sync a Google directory rule, run pending or single
 * device actions, test external sign-in or a password token grant, or print the add-asset
 * configuration. Each command builds what the web host would supply, such as a controller around a
 * request to the local server, calls the helper, and prints results read back from the data store.
 * Exit code 0 means success, 1 failure and 2 bad usage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using GSuiteAPI;
using Microsoft.Owin.Security.OAuth;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using VNDBUtils;

namespace ServiceCensusCoreExample
{
    /// <summary>
    /// Does the web host's part for the service helpers: opens the service session named by the
    /// service logon file, builds a controller over a request to the local web server and runs one
    /// job by command, printing what comes back.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The base of every request URL built below.
        /// </summary>
        private const string Host = "http://localhost:8080";

        /// <summary>
        /// Controller is abstract in ASP.NET MVC, so an empty subclass is needed to create one.
        /// </summary>
        private class HostController : Controller
        {
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: connect <ruleID> [reset] | sync <ruleID> [devices|users] | actions | actions <ruleID> move <OU> <deviceID>... |\n" +
                    "       actions <ruleID> disable <deviceID> | actions <ruleID> update <deviceID> <assetTag> [notes] | actions <ruleID> lost <deviceID> |\n" +
                    "       logon <userName> [email] [view] | token <userName> <password> | addassetconfig");
                return 2;
            }
            // Only warnings and above are logged, which keeps the console to the command's own
            // output.
            MqEventLog.Verbosity = MqEventLog.EventLogLevel.Warning;
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // Returns before the try block, so CloseSession is only called for a session that
            // opened.
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_TOKEN_PLACEHOLDER"))
            {
                Console.Error.WriteLine("The service session could not be opened.");
                return 1;
            }
            try
            {
                // Missing or non-numeric arguments throw here, inside the try block, so the
                // session is still closed by the finally block.
                switch (args[0])
                {
                    case "connect":
                        return Connect(session, int.Parse(args[1]), args.Length > 2 && args[2] == "reset");
                    case "sync":
                        return Sync(session, int.Parse(args[1]), args.Length > 2 ? args[2] : "");
                    case "actions":
                        // "actions" alone runs every pending action; with more arguments, the next
                        // one is the rule ID and the rest name one device action.
                        return args.Length == 1 ? PendingActions(session) : DeviceAction(session, int.Parse(args[1]), args.Skip(2).ToArray());
                    case "logon":
                        return Logon(args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : null);
                    case "token":
                        return Token(args[1], args[2]);
                    case "addassetconfig":
                        return PrintAddAssetConfig(session);
                }
                Console.Error.WriteLine("Unknown command: " + args[0]);
                return 2;
            }
            finally
            {
                session.CloseSession();
            }
        }

        /// <summary>
        /// A controller of a request to the local web server's Google page, as the host's controllers are.
        /// </summary>
        private static Controller NewController(int ruleID)
        {
            // The query string carries the rule, e.g. "id=7" for rule 7; the response writes to
            // TextWriter.Null, so anything rendered is discarded.
            HttpContext context = new HttpContext(new HttpRequest("", Host + "/connect/GSuite/Index", "id=" + ruleID), new HttpResponse(TextWriter.Null));
            Controller controller = new HostController();
            controller.ControllerContext = new ControllerContext(new RequestContext(new HttpContextWrapper(context), new RouteData()), controller);
            return controller;
        }

        private static StandardResponse Open(GSuiteClient client, int ruleID)
        {
            // Blocks on the task with Result, because the console has no async caller.
            StandardResponse response = client.OpenDirectoryService(NewController(ruleID), ruleID).Result;
            // On success it prints the client's TenantID; otherwise it prints the redirect a
            // browser would have to follow to authorize.
            Console.WriteLine("Directory open: " + response.Result + (response.Result ? ", customer " + client.TenantID : ", redirect to: " + response.Redirect));
            return response;
        }

        private static int Connect(MqCensusSessionCore session, int ruleID, bool reset)
        {
            GSuiteClient client = new GSuiteClient(session);
            // Reset clears the rule's stored data instead of configuring authentication, but both
            // paths still try to open the directory afterwards.
            if (reset)
            {
                client.Reset(ruleID);
                Console.WriteLine("Stored token and flow data of rule " + ruleID + " cleared.");
            }
            else
            {
                client.ConfigureAuthentication();
            }
            Console.WriteLine("Google integration enabled: " + GlobalVariables.Get(ConfigurationItemManager.Setting.Enable_GoogleIntegration.ToString()) +
                ", client ID: " + GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID));
            if (!Open(client, ruleID).Result)
            {
                return 1;
            }
            foreach (DataRow row in session.DataStore.Query("SELECT nID, Name, Email, ExternalID FROM tblOrganization ORDER BY nID").Rows)
            {
                Console.WriteLine("Organization " + row["nID"] + ": " + row["Name"] + ", domain " + row["Email"] + ", customer " + row["ExternalID"]);
            }
            return 0;
        }

        private static int Sync(MqCensusSessionCore session, int ruleID, string what)
        {
            GSuiteClient client = new GSuiteClient(session);
            if (!Open(client, ruleID).Result)
            {
                return 1;
            }
            // An empty or unknown value runs both parts; "devices" skips users and "users" skips
            // devices.
            if (what != "users")
            {
                // Files are listed before the sync, so Except leaves only the export files it
                // created.
                List<string> before = ExportFiles();
                client.SyncDevices();
                // Prints the Organizational_Unit choices held after the device sync.
                Field ouField = session.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Organizational_Unit);
                Console.WriteLine("OU choices: " + string.Join(", ", ouField.ChoiceValues.GetChoices().Select(c => c.Name)));
                foreach (string file in ExportFiles().Except(before))
                {
                    DataTable devices = XML.XMLADOFileToDataSet(file).Tables[0];
                    Console.WriteLine("Export file " + file + ": " + devices.Rows.Count + " devices, IntegrationSource " + devices.Rows[0][Asset.DtsFields.IntegrationSource.Name] +
                        ", serials " + string.Join(" ", devices.Rows.Cast<DataRow>().Select(r => r["SerialNumber"])));
                }
                DtsRecord rule = session.Settings.GetRecord(ruleID);
                Console.WriteLine("Rule " + ruleID + ": total processed " + rule.GetFieldValueS(ConfigurationItem.DtsFields.Total_Processed) +
                    ", resume point '" + rule.GetFieldValueS(ConfigurationItem.DtsFields.ResumePoint) + "'");
            }
            if (what != "devices")
            {
                client.SyncUsers();
                // Lists only users whose ExternalID starts with "u-".
                foreach (DataRow row in session.DataStore.Query("SELECT UserName, First_Name, Last_Name, ExternalID, Category, Groups, Location, Organization FROM tblUser WHERE ExternalID LIKE 'u-%' ORDER BY nID").Rows)
                {
                    Console.WriteLine("User " + string.Join(" | ", row.ItemArray));
                }
            }
            return 0;
        }

        private static List<string> ExportFiles()
        {
            // Searches the server folder and all its subfolders for device export files.
            return Directory.GetFiles(VIZORInstallationPaths.ServerFolder(), "ChromeOSDevices.xml_*", SearchOption.AllDirectories).ToList();
        }

        private static int PendingActions(MqCensusSessionCore session)
        {
            // Uses a controller for rule 0, because pending actions are run across all rules.
            bool executed = new GSuiteClient(session).ExecutePendingActions(NewController(0));
            Console.WriteLine("Actions executed: " + executed);
            foreach (DataRow row in session.DataStore.Query("SELECT nID, Name, ExternalID, IntegrationSource, ToDoActions FROM tblDts WHERE IntegrationSource <> '' ORDER BY nID").Rows)
            {
                Console.WriteLine("Asset " + row["nID"] + " " + row["Name"] + " (device " + row["ExternalID"] + ", rule " + row["IntegrationSource"] + "): pending action '" + row["ToDoActions"] + "'");
            }
            return executed ? 0 : 1;
        }

        private static int DeviceAction(MqCensusSessionCore session, int ruleID, string[] args)
        {
            GSuiteClient client = new GSuiteClient(session);
            if (!Open(client, ruleID).Result)
            {
                return 1;
            }
            bool done = false;
            // An unknown action leaves done false, so the command prints "failed" and exits with
            // 1.
            switch (args[0])
            {
                case "move":
                    // Example: "actions 7 move /Lost d1 d2" arrives here as [move, /Lost, d1, d2],
                    // so /Lost is the OU and d1 and d2 are the devices.
                    done = client.UpdateDevicesOU(args.Skip(2).ToList(), args[1]);
                    break;
                case "disable":
                    done = client.DisableDevice(args[1]);
                    break;
                case "update":
                    done = client.UpdateDevice(new AssetBase { ExternalID = args[1], AssetTag = args[2], Notes = args.Length > 3 ? args[3] : null });
                    break;
                case "lost":
                    Console.WriteLine("Lost OU of rule " + ruleID + ": " + client.LostOU());
                    // Moves the single device into the OU returned by LostOU.
                    done = client.UpdateDevicesOU(new List<string> { args[1] }, client.LostOU());
                    break;
            }
            Console.WriteLine(args[0] + " " + string.Join(" ", args.Skip(1)) + ": " + (done ? "done" : "failed"));
            return done ? 0 : 1;
        }

        private static int Logon(string userName, string email, string view)
        {
            // The View parameter is added to the query only when one is given.
            HttpRequestBase request = new HttpRequestWrapper(new HttpRequest("", Host + "/census/connect/GSuite/SignIn", view == null ? "" : "View=" + view));
            ExternalLogonInfo info = new ExternalLogonInfo { UserName = userName };
            info.UserAccount.UserName = userName;
            info.UserAccount.Email = email;
            info.UserAccount.AuthenticationID = (int)FSAuthenticationID.GSuite;
            string query;
            // The out query is appended to the default logon URL when printed below.
            bool signedIn = new ExternalLogon(request).SignIn(info, out query);
            Console.WriteLine("Signed in: " + signedIn);
            Console.WriteLine("Logon URL: " + ExternalLogon.GetDefaultLogonURL(request) + query);
            return signedIn ? 0 : 1;
        }

        private static int Token(string userName, string password)
        {
            AuthorizationProvider provider = new AuthorizationProvider();
            OAuthAuthorizationServerOptions options = new OAuthAuthorizationServerOptions();
            OAuthGrantResourceOwnerCredentialsContext context = new OAuthGrantResourceOwnerCredentialsContext(options, userName, password);
            // Blocks with Wait until the provider has decided; the context then holds the
            // validation result and any identity.
            provider.GrantResourceOwnerCredentials(context).Wait();
            Console.WriteLine("Validated: " + context.IsValidated);
            if (context.Identity != null)
            {
                foreach (Claim claim in context.Identity.Claims)
                {
                    Console.WriteLine("Claim " + claim.Type + " = " + claim.Value);
                }
            }
            return context.IsValidated ? 0 : 1;
        }

        private static int PrintAddAssetConfig(MqCensusSessionCore session)
        {
            AddAssetConfig config = new AddAssetConfig(session);
            config.Load();
            Print("Possible fields", config.Settings.AllPossibleFields);
            Print("Chosen fields", config.Settings.SelectedPossibleFields);
            Print("Possible unique fields", config.Settings.AllPossibleUniqueFields);
            Print("Chosen unique fields", config.Settings.SelectedUniqueFields);
            return 0;
        }

        private static void Print(string title, List<FieldSimple> fields)
        {
            // A null list prints "(none)"; otherwise entries print as "ID Caption", separated by
            // commas.
            Console.WriteLine(title + ": " + (fields == null ? "(none)" : string.Join(", ", fields.Select(f => f.ID + " " + f.Caption))));
        }
    }
}
