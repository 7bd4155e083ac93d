/*
 * Abstract base that supplies a user id for an MVC controller, an authorization code flow, and a
 * callback path that subclasses can override.
 */
using Google.Apis.Auth.OAuth2.Flows;
using System.Web.Mvc;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    public abstract class FlowMetadata
    {
        public abstract string GetUserId(Controller controller);

        public abstract IAuthorizationCodeFlow Flow { get; }

        public virtual string AuthCallback
        {
            get { return "url always overwritten by implementation class, like: /AuthCallback/IndexAsync"; }
        }
    }
}
