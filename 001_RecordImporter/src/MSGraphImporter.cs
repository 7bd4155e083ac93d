/*
 * Runs the scheduled Azure AD user import. It opens a trusted census session and loads the AzureAD
 * user-account import rules whose schedule says they are due. For each rule it builds a Microsoft
 * Graph client from that rule's credentials. Each mapped group is looked up by display name and
 * handed to MSGraphGroupImporter along with the internal name it maps to. The session is kept in a
 * field so that the group importer and the error path share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
  public class MSGraphImporter
  {
    #region Members
    /// <summary>
    /// Timeout in milliseconds for Task.Wait, used both for the group lookup and for importing one
    /// group's users: 3,600,000 ms is 60 minutes.
    /// </summary>
    private const int MAX_WAITING_IMPORT_USERS_FROM_GROUP = 3600000;//1 hour
    private MqCensusSessionCore _session;
    #endregion

    #region Constructors and Destructors
    public MSGraphImporter()
    {
    }
    #endregion

    #region Public Methods
    /*This function loads the Azure groups mapped to import users and synchronizes them with the census user accounts */
    public void ImportUsers()
    {
      try
      {
        // Must open an external Ixretra session to have access to Security & Audit subsystem.
        // Security subsystem is necessary to write audit records for imported user accounts.
        MqCensusSessionCore session = new MqCensusSessionCore();
        VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
        if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_TOKEN_PLACEHOLDER"))
        {
          // Stored only after the session has opened, so the catch closes a session only when one
          // exists; SyncGroupUsers also passes this field to the group importer.
          _session = session;

          //Check for connection rules
          List<ImportRule> rules = MqCenCore.ImportRuleCollection.Load(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.AzureAD, session);
          // Rules that are not yet due by their schedule are dropped here; if none remain, nothing
          // is imported and only an information entry is logged.
          rules = rules.Where(r => r.IsTimeToRun()).ToList();

          if (rules.Count > 0)
          {
            MqEventLog.LogInformation("MSGraphImporter.GetAzureUsers. Will import " + rules.Count + " rules from Azure");
            VNProject userProject = session.Projects.GetUsersProject();

            //Could create more than one 
            foreach (ImportRule rule in rules)
            {
              UserImportRule userImportRule = new UserImportRule(session, rule);
              Microsoft.Graph.GraphServiceClient graphSvcClient = new Microsoft.Graph.GraphServiceClient(new RecordImporter.Models.AzureAuthenticationProvider(rule.ClientID, rule.SecretKey, rule.ServiceURL, rule.TenantID), null);

              MqEventLog.LogInformation("GraphServiceClient was created. Interval in minutes: " + rule.ScheduledTask.IntervalInMinutes +
                "\nLastRun: " + rule.ScheduledTask.LastRun + "\nGroups to synchronize: " + rule.MappedGroups.List.Count + "\nImport Rule: " + rule.ID);
              // Group syncs run between these two calls; because SyncGroupUsers catches its own
              // errors, a failing group neither stops the rule nor skips FinalizeImport.
              rule.InitializeImport();
              foreach (MappedEntity mappedUserGroup in rule.MappedGroups.List)
              {
                SyncGroupUsers(mappedUserGroup, userImportRule, graphSvcClient);
              }
              rule.FinalizeImport();
            }
          }
          else
          {
            MqEventLog.LogInformation("GetAzureUsers: there are no import rules to execute");
          }
          // Not reached when an exception is thrown above; the catch below closes the session
          // then.
          session.CloseSession();
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError("GetAzureUsers: " + ex.ToString());
        _session?.CloseSession();
      }
    }
    #endregion
    
    #region Private Methods
    //Synchronize Users from a given Azure Group
    private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, Microsoft.Graph.GraphServiceClient graphSvcClient)
    {
      try
      {
        MqEventLog.LogInformation("MSGraphImporter.ImportUsers: Synchronizing with Azure group: " + mappedUserGroup.ExternalName);
        // Single quotes are doubled to escape them inside the OData string literal, so a group
        // named R'D is searched as R''D; a null name concatenates as an empty literal.
        string groupName = mappedUserGroup.ExternalName == null ? null : mappedUserGroup.ExternalName.Replace("'", "''");
        var getGroupsTask = graphSvcClient.Groups.Request().Filter("displayName eq '" + groupName + "'").GetAsync();
        // Task.Wait returns false on timeout, in which case the group is skipped without a log
        // entry; a failed request surfaces as an AggregateException caught below.
        if (getGroupsTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
        {
          //for each azure group
          Microsoft.Graph.IGraphServiceGroupsCollectionPage groups = getGroupsTask.Result;
          MSGraphGroupImporter grImporter = new MSGraphGroupImporter(userImpRule, _session, graphSvcClient);
          // When several groups share the display name only the first is imported; with no match
          // nothing happens for this mapping.
          if (groups.Count > 0)
          {
            Microsoft.Graph.Group group = groups[0];
            var importUsersTask = grImporter.ImportUsers(group, mappedUserGroup.InternalName);
            if (importUsersTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
            {
              MqEventLog.LogInformation("MSGraphImporter.GetUsers: Finished getting Users from group " + group.DisplayName);
            }
            else
            {
              MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }
    #endregion
  }
}
