// Stand-in for the PowerSchool REST API (ws/v1): district, schools, students, staff and student extensions from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        private const int DEFAULT_PAGE_SIZE = 100;

        /// <summary>
        /// path is the part after ws/v1. Every call needs the bearer token named in the data file.
        /// </summary>
        private (int, JToken) PowerSchool(string[] path, Dictionary<string, string> query, string token)
        {
            JToken ps = _data["powerSchool"];
            if (token == "" || token != (string)ps["token"])
            {
                return (401, new JObject { ["message"] = "Invalid access token" });
            }

            if (path.Length == 1 && path[0] == "district")
            {
                return (200, new JObject { ["district"] = ps["district"] });
            }
            if (path.Length == 2 && path[0] == "district" && path[1] == "school")
            {
                return Page("schools", "school", ps["schools"], query);
            }
            if (path.Length == 3 && path[0] == "school" && path[2] == "student")
            {
                return Page("students", "student", ps["students"]?[path[1]], query);
            }
            if (path.Length == 3 && path[0] == "school" && path[2] == "staff")
            {
                return Page("staffs", "staff", ps["staff"]?[path[1]], query);
            }
            if (path.Length == 2 && path[0] == "student")
            {
                return StudentWithExtensions(ps, path[1], Value(query, "extensions"));
            }
            return (404, new JObject { ["message"] = "Not found: ws/v1/" + string.Join("/", path) });
        }

        /// <summary>
        /// {"wrapper": {"item": [...]}} with the items of the page after the q filter. A page past
        /// the end has no item list: {"wrapper": {}}.
        /// </summary>
        private static (int, JToken) Page(string wrapper, string item, JToken list, Dictionary<string, string> query)
        {
            IEnumerable<JToken> items = list as JArray ?? new JArray();

            // q holds conditions "path==value" separated by ';', all of which must hold.
            foreach (string condition in Value(query, "q").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int op = condition.IndexOf("==", StringComparison.Ordinal);
                if (op <= 0)
                {
                    return (400, new JObject { ["message"] = "Unsupported q condition: " + condition });
                }
                string fieldPath = condition.Substring(0, op);
                string value = condition.Substring(op + 2);
                items = items.Where(i => string.Equals(Text(i.SelectToken(fieldPath)), value, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            int pageSize = int.TryParse(Value(query, "pagesize"), out int size) && size > 0 ? size : DEFAULT_PAGE_SIZE;
            int page = int.TryParse(Value(query, "page"), out int number) && number > 0 ? number : 1;
            List<JToken> pageItems = items.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            JObject content = new JObject();
            if (pageItems.Count > 0)
            {
                content[item] = new JArray(pageItems);
            }
            return (200, new JObject { [wrapper] = content });
        }

        /// <summary>
        /// The student with its requested extension tables under _extension_data._table_extension:
        /// one table as an object, several as an array, none left out.
        /// </summary>
        private static (int, JToken) StudentWithExtensions(JToken ps, string studentID, string extensions)
        {
            JObject student = (ps["students"] as JObject)?.Properties().SelectMany(p => p.Value.Children<JObject>())
                .FirstOrDefault(s => Text(s["id"]) == studentID);
            if (student == null)
            {
                return (404, new JObject { ["message"] = "Student " + studentID + " not found" });
            }

            JObject result = (JObject)student.DeepClone();
            JArray tables = new JArray();
            foreach (string name in extensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct())
            {
                JObject fields = ps["extensions"]?[studentID]?[name] as JObject;
                if (fields != null)
                {
                    tables.Add(new JObject
                    {
                        ["recordFound"] = true,
                        ["name"] = name,
                        ["_field"] = new JArray(fields.Properties().Select(f => new JObject { ["name"] = f.Name, ["type"] = "String", ["value"] = f.Value }))
                    });
                }
            }
            if (tables.Count > 0)
            {
                result["_extension_data"] = new JObject { ["_table_extension"] = tables.Count == 1 ? tables[0] : tables };
            }
            return (200, new JObject { ["student"] = result });
        }
    }
}
