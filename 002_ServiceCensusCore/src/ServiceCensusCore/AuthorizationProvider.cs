/*
 * OWIN OAuth server provider that issues a resource-owner token when the given user name and
 * password can open a census session. Client authentication accepts every client. Exceptions in
 * either callback are logged and swallowed, so a failure leaves the context unvalidated.
 */
using MqCenCore;
using MqUtilsNET;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using System;

namespace ServiceCensusCore
{
    public class AuthorizationProvider : OAuthAuthorizationServerProvider
    {
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            try
            {
                MqEventLog.LogInformation("AuthorizationProvider.ValidateClientAuthentication, ");
                context.Validated();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                MqEventLog.LogInformation("AuthorizationProvider.GrantResourceOwnerCredentials, ");

                // A valid user gets an identity with the Admins role and the user name. Otherwise
                // the context is left unvalidated and no token is issued.
                if (AuthenticateUser(context.UserName, context.Password))
                {
                    ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);
                    identity.AddClaim(new Claim(ClaimTypes.Role, "Admins"));
                    identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));

                    context.Validated(identity);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        private bool AuthenticateUser(string userName, string password)
        {
            bool ret = false;
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile file = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // Credentials are checked by actually opening a session against the service logon
                // file's session file, which is closed at once on success.
                if (session.OpenSession(userName, password, file.CenSessionFile))
                {
                    ret = true;
                    session.CloseSession();
                }

                MqEventLog.LogInformation("AuthorizationProvider.AuthenticateUser, User is valid?: " + ret 
                    + ", UserID: " + userName);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Returns false on any exception as well as on rejected credentials.
            return ret;
        }
    }
}
