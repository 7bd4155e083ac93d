/*
 * Opens a trusted session from the service logon file and runs the imports in a fixed order: Excel
 * users, Excel assets, Microsoft Graph users, then each PowerSchool user-account rule whose
 * IsTimeToRun is true. Each PowerSchool import is waited on before the next starts. The session is
 * closed at the end, and the exit code is 1 only when the session cannot be opened.
 */
using System;
using System.Linq;
using MqCenCore;
using RecordImporter;

namespace ImportService
{
    /// <summary>
    /// The program's start: opens the service session named by the service logon file, runs the
    /// imports that are due and exits.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_TOKEN_PLACEHOLDER"))
            {
                Console.Error.WriteLine("The service session could not be opened.");
                return 1;
            }
            ExcelImporter excelImporter = new ExcelImporter(session);
            excelImporter.ImportUsers();
            excelImporter.ImportAssets();
            new MSGraphImporter().ImportUsers();
            foreach (ImportRule rule in ImportRuleCollection.Load(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.PowerSchool, session).Where(r => r.IsTimeToRun()))
            {
                new PowerSchoolImporter(new UserImportRule(session, rule), session, rule.SecretKey).Import().Wait();
            }
            session.CloseSession();
            return 0;
        }
    }
}
