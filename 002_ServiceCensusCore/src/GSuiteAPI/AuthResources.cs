using System.Collections.Generic;
using Google.Apis.Sample.MVC4;

namespace GSuiteAPI
{
    /// <summary>
    /// The OAuth flow data of each Google integration record, created once and kept for the
    /// life of the application.
    /// </summary>
    public static class AuthResources
    {
        public static readonly Dictionary<int, AppFlowMetadata> GoogleAppFlowMetadataList = new Dictionary<int, AppFlowMetadata>();

        /// <summary>
        /// The cached flow data of the integration record. When there is none, it is created from the
        /// client id and secret; with no client id, null is returned.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationRecID, string clientId, string clientSecret)
        {
            lock (GoogleAppFlowMetadataList)
            {
                AppFlowMetadata flowData;
                if (!GoogleAppFlowMetadataList.TryGetValue(integrationRecID, out flowData) && !string.IsNullOrEmpty(clientId))
                {
                    flowData = new AppFlowMetadata(clientId, clientSecret, integrationRecID);
                    GoogleAppFlowMetadataList[integrationRecID] = flowData;
                }
                return flowData;
            }
        }

        public static void ClearFlowData(int integrationRecID)
        {
            lock (GoogleAppFlowMetadataList)
            {
                GoogleAppFlowMetadataList.Remove(integrationRecID);
            }
        }
    }
}
