// Stand-in for the PowerSchool REST API, the Azure AD client-credentials token endpoint and Microsoft Graph:
// an HttpListener on 127.0.0.1 that answers from a JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    /// <summary>
    /// Serves PowerSchool under ws/v1/, the token endpoint at {tenant}/oauth2/v2.0/token and Graph
    /// under graph/{version}/. Graph accepts only the tokens this server issued.
    /// </summary>
    public partial class StandInServer
    {
        private readonly int _port;
        private readonly JObject _data;
        private readonly HashSet<string> _issuedTokens = new HashSet<string>();
        private HttpListener _listener;

        public StandInServer(int port, string dataFile)
        {
            _port = port;
            _data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + _port + "/"; }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JToken body;
            try
            {
                string rawUrl = context.Request.RawUrl;
                int queryStart = rawUrl.IndexOf('?');
                string[] path = (queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart))
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                Dictionary<string, string> query = ParseForm(queryStart < 0 ? "" : rawUrl.Substring(queryStart + 1));
                string token = BearerToken(context.Request);

                // Any first segment is taken as the tenant and is not checked, unlike Azure AD,
                // which rejects an unknown tenant.
                if (path.Length == 4 && path[1] == "oauth2" && path[2] == "v2.0" && path[3] == "token" && context.Request.HttpMethod == "POST")
                {
                    (status, body) = IssueToken(context.Request);
                }
                else if (path.Length > 2 && path[0] == "ws" && path[1] == "v1")
                {
                    (status, body) = PowerSchool(path.Skip(2).ToArray(), query, token);
                }
                else if (path.Length > 2 && path[0] == "graph")
                {
                    (status, body) = Graph(path.Skip(2).ToArray(), query, token, BaseUrl + "graph/" + path[1] + "/");
                }
                else
                {
                    (status, body) = (404, new JObject { ["message"] = "Not found: " + rawUrl });
                }
            }
            catch (Exception ex)
            {
                (status, body) = (500, new JObject { ["message"] = ex.Message });
            }

            byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The client-credentials grant: the client id and secret must be those of the data file.
        /// </summary>
        private (int, JToken) IssueToken(HttpListenerRequest request)
        {
            Dictionary<string, string> form;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                form = ParseForm(reader.ReadToEnd());
            }

            JToken azure = _data["azure"];
            if (Value(form, "grant_type") != "client_credentials")
            {
                // Azure AD answers an unsupported grant type with 400, not 401.
                return (401, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Only client_credentials is supported." });
            }
            // The scope parameter is neither required nor checked here, while Azure AD's
            // client-credentials grant requires one.
            if (Value(form, "client_id") == "" || Value(form, "client_id") != (string)azure["clientId"] || Value(form, "client_secret") != (string)azure["clientSecret"])
            {
                return (401, new JObject { ["error"] = "invalid_client", ["error_description"] = "Invalid client id or client secret." });
            }

            byte[] random = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            // The token is random base64url text, not a signed JWT as Azure AD issues, so it
            // carries no claims; Graph here only looks it up in _issuedTokens.
            string token = Convert.ToBase64String(random).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (_issuedTokens)
            {
                _issuedTokens.Add(token);
            }
            return (200, new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = token });
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
        }

        /// <summary>
        /// name=value pairs joined by '&amp;' (a query string or a form body); the value is everything after the first '='.
        /// </summary>
        private static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                values[Decode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
            }
            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static string Value(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out string value) ? value : "";
        }

        /// <summary>
        /// The text of a JSON value (numbers as written), "" for a missing value or an object.
        /// </summary>
        private static string Text(JToken token)
        {
            JValue value = token as JValue;
            return value == null || value.Value == null ? "" : Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
