// Stand-in for Microsoft.Owin.Security and Microsoft.Owin.Security.OAuth: the OAuth authorization server provider, its contexts and options.
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; set; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions()
            : base("Bearer")
        {
        }
    }

    /// <summary>
    /// The host calls these steps of a token request; a derived provider overrides them.
    /// By default nothing is validated.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.CompletedTask;
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The outcome of one step: validated or not.
    /// </summary>
    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(OAuthAuthorizationServerOptions options)
        {
            Options = options;
        }

        public OAuthAuthorizationServerOptions Options { get; private set; }

        public bool IsValidated { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            return true;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(OAuthAuthorizationServerOptions options)
            : base(options)
        {
        }
    }

    /// <summary>
    /// The "password" grant: the user name and password of the token request.
    /// </summary>
    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(OAuthAuthorizationServerOptions options, string userName, string password)
            : base(options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// The identity the token is issued for, once validated.
        /// </summary>
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Identity = identity;
            return Validated();
        }
    }
}
