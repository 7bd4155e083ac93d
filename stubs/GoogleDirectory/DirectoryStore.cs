// Stand-in for the Google Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1): the in-process directory,
// a JSON file named by the environment variable GOOGLE_DIRECTORY_FILE, read for every request and written back after a change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>
    /// Contents of the directory file. Property names are matched ignoring case (camelCase in the file).
    /// </summary>
    internal class DirectoryFile
    {
        public Customer Customer { get; set; }
        public List<Domains> Domains { get; set; }
        public List<OrgUnit> OrgUnits { get; set; }
        public List<ChromeOsDevice> ChromeOsDevices { get; set; }
        public List<User> Users { get; set; }
        public List<DirectoryFileGroup> Groups { get; set; }
    }

    /// <summary>
    /// A group of the file; Members holds user IDs or primary emails.
    /// </summary>
    internal class DirectoryFileGroup
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public List<string> Members { get; set; }
    }

    internal static class DirectoryStore
    {
        public const string FileVariable = "GOOGLE_DIRECTORY_FILE";
        private const string MyCustomer = "my_customer";
        private const int DefaultMaxResults = 100;

        private static JsonSerializerSettings Settings()
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                Formatting = Formatting.Indented
            };
        }

        private static string FilePath()
        {
            string path = Environment.GetEnvironmentVariable(FileVariable);
            if (String.IsNullOrEmpty(path))
            {
                throw new GoogleApiException("admin", "The directory file is not set (" + FileVariable + ").");
            }
            if (!File.Exists(path))
            {
                throw new GoogleApiException("admin", "The directory file does not exist: " + path);
            }
            return path;
        }

        public static DirectoryFile Load()
        {
            DirectoryFile data = JsonConvert.DeserializeObject<DirectoryFile>(File.ReadAllText(FilePath()), Settings()) ?? new DirectoryFile();
            data.Domains = data.Domains ?? new List<Domains>();
            data.OrgUnits = data.OrgUnits ?? new List<OrgUnit>();
            data.ChromeOsDevices = data.ChromeOsDevices ?? new List<ChromeOsDevice>();
            data.Users = data.Users ?? new List<User>();
            data.Groups = data.Groups ?? new List<DirectoryFileGroup>();
            return data;
        }

        public static void Save(DirectoryFile data)
        {
            File.WriteAllText(FilePath(), JsonConvert.SerializeObject(data, Settings()));
        }

        /// <summary>
        /// The customer key must be "my_customer" or the ID of the file's customer (any key when the file's customer has no ID).
        /// </summary>
        public static void CheckCustomer(DirectoryFile data, string customerId)
        {
            if (String.IsNullOrEmpty(customerId))
            {
                throw new GoogleApiException("admin", "Bad Request: a customer is required.");
            }
            string ownId = data.Customer == null ? null : data.Customer.Id;
            if (customerId != MyCustomer && !String.IsNullOrEmpty(ownId) && customerId != ownId)
            {
                throw new GoogleApiException("admin", "Resource Not Found: customer " + customerId);
            }
        }

        public static ChromeOsDevice FindDevice(DirectoryFile data, string deviceId)
        {
            return data.ChromeOsDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        }

        /// <summary>
        /// Returns the page that starts at the offset written in pageToken; nextPageToken is null after the last page.
        /// </summary>
        public static List<T> Page<T>(List<T> items, int? maxResults, string pageToken, out string nextPageToken)
        {
            int start = 0;
            if (!String.IsNullOrEmpty(pageToken) && (!Int32.TryParse(pageToken, out start) || start < 0))
            {
                throw new GoogleApiException("admin", "Invalid page token: " + pageToken);
            }
            int size = maxResults.HasValue && maxResults.Value > 0 ? maxResults.Value : DefaultMaxResults;
            List<T> page = items.Skip(start).Take(size).ToList();
            nextPageToken = start + size < items.Count ? (start + size).ToString(CultureInfo.InvariantCulture) : null;
            return page;
        }

        /// <summary>
        /// Applies the "register:FROM..TO" terms of a device query (enrollment time within the range, either end may be empty).
        /// Other terms of the query are not evaluated.
        /// </summary>
        public static List<ChromeOsDevice> ApplyQuery(List<ChromeOsDevice> devices, string query)
        {
            if (String.IsNullOrWhiteSpace(query))
            {
                return devices;
            }
            foreach (string term in query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!term.StartsWith("register:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string range = term.Substring("register:".Length);
                int dots = range.IndexOf("..", StringComparison.Ordinal);
                string fromText = dots < 0 ? range : range.Substring(0, dots);
                string toText = dots < 0 ? range : range.Substring(dots + 2);
                DateTime? from = ParseTime(fromText);
                DateTime? to = ParseTime(toText);
                devices = devices.Where(d =>
                {
                    DateTime? enrolled = d.LastEnrollmentTime ?? ParseTime(d.LastEnrollmentTimeRaw);
                    return enrolled.HasValue && (!from.HasValue || enrolled.Value >= from.Value) && (!to.HasValue || enrolled.Value <= to.Value);
                }).ToList();
            }
            return devices;
        }

        private static DateTime? ParseTime(string text)
        {
            DateTime value;
            if (!String.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
            {
                return value;
            }
            return null;
        }
    }
}
