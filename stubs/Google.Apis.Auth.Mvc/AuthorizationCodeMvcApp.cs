// Stand-in for the Google.Apis.Auth.Mvc package: the authorization code web app of an MVC controller.
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Mvc;

namespace Google.Apis.Auth.OAuth2.Web
{
    /// <summary>
    /// Authorizes the flow's user for a controller request. The redirect URI is the request's
    /// scheme, host and port followed by the flow's AuthCallback; the state is the request URL.
    /// </summary>
    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        private readonly Controller _controller;
        private readonly FlowMetadata _flowData;

        public AuthorizationCodeMvcApp(Controller controller, FlowMetadata flowData)
            : base(flowData.Flow,
                  controller.Request.Url.GetLeftPart(System.UriPartial.Authority) + flowData.AuthCallback,
                  controller.Request.Url.ToString())
        {
            _controller = controller;
            _flowData = flowData;
        }

        /// <summary>
        /// The stored credential of the flow's user, or the URI where the user must authorize.
        /// </summary>
        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return AuthorizeAsync(_flowData.GetUserId(_controller), taskCancellationToken);
        }
    }
}
