/*
 * Imports the members of one Graph group as users, one page at a time. ImportUsers asks Graph for
 * the group's members, limited to the external field names the rule maps. For each non-empty page
 * it installs a new MSGraphDataConverter on the rule and runs the rule's import, passing the given
 * internal group name. It follows NextPageRequest until no page remains or a page comes back
 * empty; an exception ends the loop and is logged, and pages already imported stay imported.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    class MSGraphGroupImporter
    {
        private MqCensusSessionCore _session;
        private UserImportRule _importUserRule;
        private Microsoft.Graph.GraphServiceClient _graphSvcClient;

        public MSGraphGroupImporter(UserImportRule importUserRule, MqCensusSessionCore session, Microsoft.Graph.GraphServiceClient graphSvcClient)
        {
            _session = session;
            _importUserRule = importUserRule;
            _graphSvcClient = graphSvcClient;
        }
        public async Task ImportUsers(Microsoft.Graph.Group group, string addToInternalGroup)
        {
            try
            {
                IGroupMembersCollectionWithReferencesPage users = null;

                MqEventLog.LogInformation("MSGraphGroupImporter.ImportUsers: Getting Users from group " + group.DisplayName, MqEventLog.EventLogLevel.Debug);

                // Request the group members with the mapped fields using Microsoft Graph SDK
                string fieldNames = _importUserRule.ImpRuleDefinition.GetExternalFieldNamesList();

                // Select limits the returned properties to the mapped external fields, so a
                // property the rule does not map arrives unset.
                users = await _graphSvcClient.Groups[group.Id].Members.Request().Select(fieldNames).GetAsync();

                while (users != null)
                {
                    // Count is the size of the current page only, not the whole group.
                    MqEventLog.LogInformation("MSGraphGroupImporter, GetAzureUsers: there are " + users.Count + " to import from group: '" + group.DisplayName + "'", MqEventLog.EventLogLevel.Error);
                    if (users.Count > 0)
                    {
                        // The converter is built with the same Graph client, so its supervisor
                        // step can fetch managers for the users on this page.
                        _importUserRule.CustomConverter = new MSGraphDataConverter(_session, _graphSvcClient, _importUserRule.ImpRuleDefinition);
                        _importUserRule.Import<DirectoryObject>(users, new string[] { addToInternalGroup });
                    }
                    else
                    {
                        break;
                    }

                    // fetch the next set of users
                    if (users.NextPageRequest != null)
                    {
                        MqEventLog.LogInformation("MSGraphGroupImporter. GetAzureUsers: there are more users to import from " + group.DisplayName, MqEventLog.EventLogLevel.Error);
                        users = await users.NextPageRequest.GetAsync();
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
