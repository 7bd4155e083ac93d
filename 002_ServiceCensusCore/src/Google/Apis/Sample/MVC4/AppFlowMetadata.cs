/*
 * Sets up a Google authorization code flow for one integration record. The constructor builds an
 * offline-access flow with Directory scopes and a data store created for that record id. The user
 * id and the callback path are both derived from the same id. Each integration record therefore
 * gets its own data store instance, user id and callback.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Requests;
using ServiceCensusCore;
using System.Web.Mvc;
using MqUtilsNET;



namespace Google.Apis.Sample.MVC4
{
    public class AppFlowMetadata : FlowMetadata
    {
        private IAuthorizationCodeFlow _flow;

        const string PREFIX_USER = "VZGSuiteUser_";
        public int VZIntegrationRecID;

        public AppFlowMetadata(string clientId, string clientSecret, int integrationRecID)
        {
            MqEventLog.LogInformation("AppFlowMetadata...stor, creating new AppFlowMetadata. For OAuth client id:[" + clientId 
                + "]");

            this.VZIntegrationRecID = integrationRecID;

            // GoogleOfflineAuthCodeFlow makes the consent URL request offline access with a forced
            // consent prompt, and it joins the scopes listed here with spaces into that URL.
            _flow = new GoogleOfflineAuthCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret
                },
                Scopes = new[] {
                                DirectoryService.Scope.AdminDirectoryDeviceMobile,
                                DirectoryService.Scope.AdminDirectoryDeviceMobileAction,
                                DirectoryService.Scope.AdminDirectoryDeviceMobileReadonly,
                                DirectoryService.Scope.AdminDirectoryDeviceChromeos,
                                DirectoryService.Scope.AdminDirectoryUserReadonly,
                                DirectoryService.Scope.AdminDirectoryGroupMemberReadonly,
                                DirectoryService.Scope.AdminDirectoryGroupReadonly,
                                DirectoryService.Scope.AdminDirectoryCustomerReadonly,
                                DirectoryService.Scope.AdminDirectoryOrgunit,
                                DirectoryService.Scope.AdminDirectoryDomainReadonly
                },
                DataStore = new GSuiteAPI.GSuiteDataStore(integrationRecID)
            });
        }

        public override string GetUserId(Controller controller)
        {
            // The user id is fixed per integration, not per signed-in person: record 7 gives
            // VZGSuiteUser_7, and the controller argument is ignored.
            var user = PREFIX_USER + VZIntegrationRecID; 

            MqEventLog.LogInformation("AppFlowMetadata.GetUserId, User:[" + 
                user);

            return user;
        }

        public override IAuthorizationCodeFlow Flow
        {
            get { return _flow; }
        }

        public override string AuthCallback
        {
            get
            {
                string strRet = "/connect/AuthCallback/IndexAsync";
                // Record 15 gets the bare path /connect/AuthCallback/IndexAsync. Any other record,
                // for example 3, gets /connect/AuthCallback/IndexAsync/3.
                if (VZIntegrationRecID == 15)
                {
                    return strRet;
                }
                return strRet + "/" + VZIntegrationRecID;
            }
        }
    }
}
