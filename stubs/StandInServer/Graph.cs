// Stand-in for Microsoft Graph v1.0: groups by display name, group members in pages and a user's manager, from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        /// <summary>
        /// Pages hold two members unless $top is given, while Microsoft Graph's default page for
        /// members holds 100.
        /// </summary>
        private const int DEFAULT_MEMBERS_PAGE_SIZE = 2;
        private static readonly Regex DisplayNameFilter = new Regex(@"^\s*displayName\s+eq\s+'((?:[^']|'')*)'\s*$");

        /// <summary>
        /// path is the part after graph/{version}; graphUrl is the absolute URL of that version, for the next-page links.
        /// </summary>
        private (int, JToken) Graph(string[] path, Dictionary<string, string> query, string token, string graphUrl)
        {
            bool known;
            lock (_issuedTokens)
            {
                // Issued tokens never expire here, though IssueToken reports expires_in 3600.
                known = _issuedTokens.Contains(token);
            }
            if (!known)
            {
                return (401, GraphError("InvalidAuthenticationToken", "Access token validation failure."));
            }

            if (path.Length == 1 && path[0] == "groups")
            {
                return Groups(Value(query, "$filter"), graphUrl);
            }
            if (path.Length == 3 && path[0] == "groups" && path[2] == "members")
            {
                return Members(path[1], query, graphUrl);
            }
            if (path.Length == 3 && path[0] == "users" && path[2] == "manager")
            {
                return Manager(path[1], graphUrl);
            }
            return (404, GraphError("Request_ResourceNotFound", "Resource '" + string.Join("/", path) + "' does not exist."));
        }

        private (int, JToken) Groups(string filter, string graphUrl)
        {
            IEnumerable<JToken> groups = _data["azure"]["groups"] ?? new JArray();
            if (filter != "")
            {
                Match match = DisplayNameFilter.Match(filter);
                if (!match.Success)
                {
                    // Only one displayName eq '...' clause is understood, while Microsoft Graph
                    // accepts many other filters.
                    return (400, GraphError("Request_UnsupportedQuery", "Unsupported filter: " + filter));
                }
                string displayName = match.Groups[1].Value.Replace("''", "'");
                groups = groups.Where(g => string.Equals((string)g["displayName"], displayName, StringComparison.OrdinalIgnoreCase));
            }

            JArray value = new JArray();
            foreach (JObject group in groups)
            {
                JObject item = new JObject { ["@odata.type"] = "#microsoft.graph.group" };
                foreach (JProperty property in group.Properties().Where(p => p.Name != "members"))
                {
                    item[property.Name] = property.Value;
                }
                value.Add(item);
            }
            return (200, new JObject { ["@odata.context"] = graphUrl + "$metadata#groups", ["value"] = value });
        }

        /// <summary>
        /// One page of the group's users ($top of them, 2 by default) from $skiptoken; "@odata.nextLink"
        /// repeats $select and $top for the next page.
        /// </summary>
        private (int, JToken) Members(string groupID, Dictionary<string, string> query, string graphUrl)
        {
            JToken group = (_data["azure"]["groups"] ?? new JArray()).FirstOrDefault(g => (string)g["id"] == groupID);
            if (group == null)
            {
                return (404, GraphError("Request_ResourceNotFound", "Resource '" + groupID + "' does not exist or one of its queried reference-property objects are not present."));
            }

            // Members that are not users in the data file are dropped, while Microsoft Graph also
            // lists member groups, devices and other directory objects.
            List<JObject> users = (group["members"] ?? new JArray()).Select(id => FindUser((string)id)).Where(u => u != null).ToList();
            int top = int.TryParse(Value(query, "$top"), out int t) && t > 0 ? t : DEFAULT_MEMBERS_PAGE_SIZE;
            int skip = int.TryParse(Value(query, "$skiptoken"), out int s) && s > 0 ? s : 0;
            string select = Value(query, "$select");

            JObject result = new JObject
            {
                ["@odata.context"] = graphUrl + "$metadata#directoryObjects",
                ["value"] = new JArray(users.Skip(skip).Take(top).Select(u => UserJson(u, select)))
            };
            if (skip + top < users.Count)
            {
                string next = graphUrl + "groups/" + Uri.EscapeDataString(groupID) + "/members?";
                if (select != "")
                {
                    next += "$select=" + Uri.EscapeDataString(select) + "&";
                }
                if (Value(query, "$top") != "")
                {
                    next += "$top=" + top + "&";
                }
                // $skiptoken is the plain index of the next page's first user, while Microsoft
                // Graph's is opaque. With 5 users and $top 2, pages start at 0, 2 and 4, and the
                // page at 4 gets no link.
                result["@odata.nextLink"] = next + "$skiptoken=" + (skip + top);
            }
            return (200, result);
        }

        private (int, JToken) Manager(string userID, string graphUrl)
        {
            JObject user = FindUser(userID);
            JObject manager = user == null ? null : FindUser((string)user["managerId"]);
            if (manager == null)
            {
                return (404, GraphError("Request_ResourceNotFound", "Resource 'manager' does not exist or one of its queried reference-property objects are not present."));
            }
            JObject result = UserJson(manager, "");
            result.AddFirst(new JProperty("@odata.context", graphUrl + "$metadata#directoryObjects/$entity"));
            return (200, result);
        }

        private JObject FindUser(string id)
        {
            return string.IsNullOrEmpty(id) ? null : (_data["azure"]["users"] ?? new JArray()).OfType<JObject>().FirstOrDefault(u => (string)u["id"] == id);
        }

        /// <summary>
        /// The user as Graph returns it: its type, its id and the selected properties (all when none is selected).
        /// </summary>
        private static JObject UserJson(JObject user, string select)
        {
            string[] selected = select.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
            JObject result = new JObject { ["@odata.type"] = "#microsoft.graph.user" };
            foreach (JProperty property in user.Properties().Where(p => p.Name != "managerId"))
            {
                if (property.Name == "id" || selected.Length == 0 || selected.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    result[property.Name] = property.Value;
                }
            }
            return result;
        }

        private static JObject GraphError(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }
    }
}
