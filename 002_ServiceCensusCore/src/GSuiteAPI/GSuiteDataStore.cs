using System.IO;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using MqUtilsNET;

namespace GSuiteAPI
{
    /// <summary>
    /// The OAuth token store of one Google integration record: Google's file data store in the
    /// folder GSuite/&lt;integration id&gt; of the server folder.
    /// </summary>
    public class GSuiteDataStore : IDataStore
    {
        private readonly FileDataStore _store;

        public GSuiteDataStore(int integrationRecID)
        {
            string folder = Path.Combine(VIZORInstallationPaths.ServerFolder(), "GSuite", integrationRecID.ToString());
            _store = new FileDataStore(folder, true);
        }

        public Task StoreAsync<T>(string key, T value)
        {
            return _store.StoreAsync(key, value);
        }

        public Task DeleteAsync<T>(string key)
        {
            return _store.DeleteAsync<T>(key);
        }

        public Task<T> GetAsync<T>(string key)
        {
            return _store.GetAsync<T>(key);
        }

        public Task ClearAsync()
        {
            return _store.ClearAsync();
        }

        /// <summary>
        /// Removes the stored token, so the next connection asks Google for a new authorization.
        /// </summary>
        public void ClearToken()
        {
            _store.ClearAsync().Wait();
        }
    }
}
