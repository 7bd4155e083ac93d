/*
 * Supplies each Graph request with a bearer token from a client-credentials POST to the token
 * endpoint built from the service URL and tenant ID. The token and its expiry time are held on the
 * instance. AuthenticateRequestAsync asks for a new token only when none is held or the held one
 * has expired, then sets the Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace RecordImporter.Models
{
    /// <summary>
    /// Authenticates Graph requests with an app token from the client-credentials grant of the
    /// rule's tenant; the token is kept until it expires.
    /// </summary>
    public class AzureAuthenticationProvider : Microsoft.Graph.IAuthenticationProvider
    {
        private const string GRAPH_SCOPE = "https://graph.microsoft.com/.default";
        /// <summary>
        /// Static, so one HttpClient is shared by every provider instance.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private string _clientID;
        private string _secretKey;
        private string _serviceURL;
        private string _tenantID;
        private string _accessToken;
        private DateTime _expiresOn;

        public AzureAuthenticationProvider(string clientID, string secretKey, string serviceURL, string tenantID)
        {
            _clientID = clientID;
            _secretKey = secretKey;
            _serviceURL = serviceURL;
            _tenantID = tenantID;
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            // The expiry is compared with no margin, so a token is reused right up to its computed
            // end.
            if (string.IsNullOrEmpty(_accessToken) || DateTime.UtcNow >= _expiresOn)
            {
                await RequestTokenAsync().ConfigureAwait(false);
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        private async Task RequestTokenAsync()
        {
            // The service URL's trailing slash is trimmed, so "base" and "base/" both give
            // "base/<tenant>/oauth2/v2.0/token".
            string tokenURL = (_serviceURL ?? "").TrimEnd('/') + "/" + _tenantID + "/oauth2/v2.0/token";
            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", _clientID ?? "" },
                { "client_secret", _secretKey ?? "" },
                { "scope", GRAPH_SCOPE },
                { "grant_type", "client_credentials" }
            });

            using (HttpResponseMessage response = await _httpClient.PostAsync(tokenURL, form).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // On failure the cached token and expiry are left unchanged, so the next request
                // tries again.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("The token request to " + tokenURL + " failed: " + (int)response.StatusCode + " " + body);
                }
                JObject token = JObject.Parse(body);
                string accessToken = (string)token["access_token"];
                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new HttpRequestException("The token response of " + tokenURL + " has no access token");
                }
                // A missing expires_in counts as 3600 seconds. Example: expires_in 3599 sets the
                // expiry to the current UTC time plus 3599 seconds.
                int expiresIn = token["expires_in"] != null ? (int)token["expires_in"] : 3600;
                _accessToken = accessToken;
                _expiresOn = DateTime.UtcNow.AddSeconds(expiresIn);
            }
        }
    }
}
