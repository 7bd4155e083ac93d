// Stand-in for the Microsoft.Graph 4.x client: the request builders and requests for groups, group members and a user's manager.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// A GET request on one URL with its OData query options. The authentication provider
    /// authenticates it, and an error status throws a ServiceException.
    /// </summary>
    public abstract class BaseRequest
    {
        /// <summary>
        /// Requests go out through this one shared HttpClient rather than the client's
        /// HttpProvider, so none of the Microsoft.Graph pipeline handlers, such as retry and
        /// redirect, act on them; only the AuthenticationProvider is called.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly List<string> _queryOptions = new List<string>();

        protected BaseRequest(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; private set; }

        public GraphServiceClient Client { get; private set; }

        protected void AddQueryOption(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _queryOptions.Add(name + "=" + Uri.EscapeDataString(value));
            }
        }

        public string GetRequestUrl()
        {
            if (_queryOptions.Count == 0)
            {
                return RequestUrl;
            }
            return RequestUrl + (RequestUrl.Contains("?") ? "&" : "?") + string.Join("&", _queryOptions);
        }

        protected async Task<JObject> SendAsync()
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GetRequestUrl()))
            {
                if (Client.AuthenticationProvider != null)
                {
                    await Client.AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                }
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ServiceException(response.StatusCode, body);
                    }
                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// The objects of the response's "value" array and the link to the next page, if any.
        /// </summary>
        protected async Task<(List<T> Items, string NextLink)> SendCollectionAsync<T>() where T : DirectoryObject
        {
            JObject json = await SendAsync().ConfigureAwait(false);
            List<T> items = new List<T>();
            JArray values = json["value"] as JArray;
            if (values != null)
            {
                foreach (JObject value in values)
                {
                    // An item that FromJson does not give as a T is dropped from the page here,
                    // while Microsoft.Graph deserializes every element of "value" into the page's
                    // type.
                    T item = DirectoryObject.FromJson(value) as T;
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }
            return (items, (string)json["@odata.nextLink"]);
        }
    }

    /// <summary>
    /// A request builder: the URL of its resource and the client that sends its requests.
    /// </summary>
    public abstract class BaseRequestBuilder
    {
        protected readonly string _url;
        protected readonly GraphServiceClient _client;

        protected BaseRequestBuilder(string url, GraphServiceClient client)
        {
            _url = url;
            _client = client;
        }
    }

    public class GraphServiceGroupsCollectionRequestBuilder : BaseRequestBuilder
    {
        public GraphServiceGroupsCollectionRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(_url + "/" + Uri.EscapeDataString(id), _client); }
        }

        public GraphServiceGroupsCollectionRequest Request()
        {
            return new GraphServiceGroupsCollectionRequest(_url, _client);
        }
    }

    public class GraphServiceGroupsCollectionRequest : BaseRequest
    {
        public GraphServiceGroupsCollectionRequest(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public GraphServiceGroupsCollectionRequest Filter(string value)
        {
            AddQueryOption("$filter", value);
            return this;
        }

        public async Task<IGraphServiceGroupsCollectionPage> GetAsync()
        {
            var result = await SendCollectionAsync<Group>().ConfigureAwait(false);
            // The response's "@odata.nextLink" is dropped here, while Microsoft.Graph builds a
            // NextPageRequest for the groups page from it.
            return new GraphServiceGroupsCollectionPage(result.Items);
        }
    }

    public class GroupRequestBuilder : BaseRequestBuilder
    {
        public GroupRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public GroupMembersCollectionWithReferencesRequestBuilder Members
        {
            get { return new GroupMembersCollectionWithReferencesRequestBuilder(_url + "/members", _client); }
        }
    }

    public class GroupMembersCollectionWithReferencesRequestBuilder : BaseRequestBuilder
    {
        public GroupMembersCollectionWithReferencesRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public GroupMembersCollectionWithReferencesRequest Request()
        {
            return new GroupMembersCollectionWithReferencesRequest(_url, _client);
        }
    }

    public class GroupMembersCollectionWithReferencesRequest : BaseRequest
    {
        public GroupMembersCollectionWithReferencesRequest(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public GroupMembersCollectionWithReferencesRequest Select(string value)
        {
            AddQueryOption("$select", value);
            return this;
        }

        public async Task<IGroupMembersCollectionWithReferencesPage> GetAsync()
        {
            var result = await SendCollectionAsync<DirectoryObject>().ConfigureAwait(false);
            GroupMembersCollectionWithReferencesRequest nextPageRequest = null;
            if (!string.IsNullOrEmpty(result.NextLink))
            {
                nextPageRequest = new GroupMembersCollectionWithReferencesRequest(result.NextLink, Client);
            }
            return new GroupMembersCollectionWithReferencesPage(result.Items, nextPageRequest);
        }
    }

    public class GraphServiceUsersCollectionRequestBuilder : BaseRequestBuilder
    {
        public GraphServiceUsersCollectionRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public UserRequestBuilder this[string id]
        {
            get { return new UserRequestBuilder(_url + "/" + Uri.EscapeDataString(id), _client); }
        }
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public DirectoryObjectWithReferenceRequestBuilder Manager
        {
            get { return new DirectoryObjectWithReferenceRequestBuilder(_url + "/manager", _client); }
        }
    }

    public class DirectoryObjectWithReferenceRequestBuilder : BaseRequestBuilder
    {
        public DirectoryObjectWithReferenceRequestBuilder(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        public DirectoryObjectWithReferenceRequest Request()
        {
            return new DirectoryObjectWithReferenceRequest(_url, _client);
        }
    }

    public class DirectoryObjectWithReferenceRequest : BaseRequest
    {
        public DirectoryObjectWithReferenceRequest(string url, GraphServiceClient client)
            : base(url, client)
        {
        }

        /// <summary>
        /// The object, as a User or Group when its "@odata.type" says so. A missing one (404) throws a ServiceException.
        /// </summary>
        public async Task<DirectoryObject> GetAsync()
        {
            JObject json = await SendAsync().ConfigureAwait(false);
            return DirectoryObject.FromJson(json);
        }
    }
}
