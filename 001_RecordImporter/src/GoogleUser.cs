/*
 * Builds the semicolon-separated list of groups for a Google user. The list joins groups mapped
 * from the user's Google group memberships with groups mapped from the user's organizational unit.
 * The directory API is queried only when some mapped external groups are not OUs. Errors are
 * logged and whatever list was built so far is returned.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    class GoogleUser
    {
        public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule, string googleDomain, DirectoryService directorySvc)
        {
            string retVal = "";

            try
            {
                // If either the OU or the Google ID is empty, the result is an empty string.
                if (!String.IsNullOrEmpty(userOU) && !String.IsNullOrEmpty(userGoogleID))
                {
                    if (!rule.MappedGroups.AllExternalGroupsAreOUs())
                    {
                        retVal = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, googleDomain, directorySvc));
                    }
                    if (retVal != "")
                    {
                        // Puts a separator between the two parts. For example, "A;B" from the
                        // external groups and "C" from the OU give "A;B;C".
                        retVal += ";";
                    }
                    retVal += rule.MappedGroups.GetGroupsListFromOU(userOU);
                    MqEventLog.LogInformation("User " + userGoogleID + " should be mapped to the VZ groups [" + retVal + "] ");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retVal;

        }
        public List<string> GetGoogleGroups(string userGoogleID, string googleDomain, DirectoryService directorySvc)
        {
            List<string> googleGroups = null;
            string strLog = "Groups of user: " + userGoogleID;
            try
            {
                // Lists the groups in the given domain that the user belongs to.
                Google.Apis.Admin.Directory.directory_v1.GroupsResource.ListRequest gs = directorySvc.Groups.List();
                gs.Domain = googleDomain;
                gs.UserKey = userGoogleID;
                Groups gGroups = gs.Execute();
                IList<Google.Apis.Admin.Directory.directory_v1.Data.Group> groupList = gGroups.GroupsValue;
                if (groupList != null)
                {
                    googleGroups = new List<string>();
                    foreach (Google.Apis.Admin.Directory.directory_v1.Data.Group gGroup in groupList)
                    {
                        // The group display name, not its email address, is what the mapped
                        // external groups are compared with.
                        googleGroups.Add(gGroup.Name);
                        strLog += "\n" + gGroup.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // This log is written even after a failure. The method returns null, not an empty
            // list, when the call fails or the response has no groups.
            MqEventLog.LogInformation(strLog);
            return googleGroups;
        }
    }
}
