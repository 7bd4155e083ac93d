// Stand-in for the Microsoft.Graph 4.x client: the service client, its authentication and HTTP provider interfaces and the service exception.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Adds the credentials to each request before it is sent.
    /// </summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// Sends the requests. Only the type is used: the client always sends through its own HttpClient.
    /// </summary>
    public interface IHttpProvider
    {
    }

    /// <summary>
    /// Thrown when the service answers with an error status (404 when the resource does not exist).
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(HttpStatusCode statusCode, string responseBody)
            : base("Code: " + (int)statusCode + " " + statusCode + "\n" + responseBody)
        {
        }
    }

    /// <summary>
    /// Entry point of the request builders. The base URL is the environment variable MSGRAPH_URL,
    /// else https://graph.microsoft.com/v1.0.
    /// </summary>
    public class GraphServiceClient
    {
        private const string DEFAULT_BASE_URL = "https://graph.microsoft.com/v1.0";

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            AuthenticationProvider = authenticationProvider;
            string baseUrl = Environment.GetEnvironmentVariable("MSGRAPH_URL");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = DEFAULT_BASE_URL;
            }
            BaseUrl = baseUrl.TrimEnd('/');
        }

        public IAuthenticationProvider AuthenticationProvider { get; private set; }

        public string BaseUrl { get; private set; }

        public GraphServiceGroupsCollectionRequestBuilder Groups
        {
            get { return new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this); }
        }

        public GraphServiceUsersCollectionRequestBuilder Users
        {
            get { return new GraphServiceUsersCollectionRequestBuilder(BaseUrl + "/users", this); }
        }
    }
}
