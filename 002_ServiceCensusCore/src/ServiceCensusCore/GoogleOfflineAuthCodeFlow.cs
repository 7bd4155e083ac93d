/*
 * Google authorization code flow whose consent URL always asks for offline access and forces the
 * consent prompt, so each authorization can return a refresh token.
 */
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;

namespace ServiceCensusCore
{
    public class GoogleOfflineAuthCodeFlow : GoogleAuthorizationCodeFlow
    {
        public GoogleOfflineAuthCodeFlow(Initializer initializer)
            : base(initializer)
        {
        }

        /// <summary>
        /// Creates an authorization code request with the specified redirect URI.
        /// </summary>
        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
        {
            return new GoogleAuthorizationCodeRequestUrl(new System.Uri(AuthorizationServerUrl))
            {
                ClientId = ClientSecrets.ClientId,
                Scope = string.Join(" ", Scopes),
                RedirectUri = redirectUri,
                AccessType = "offline",
                Prompt = "consent"
            };
        }
    }
}
