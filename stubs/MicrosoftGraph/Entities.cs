// Stand-in for the Microsoft.Graph 4.x client: the directory objects (DirectoryObject, Group, User) read from the JSON responses.
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// A directory object. The JSON properties fill the properties of the same name (ignoring case).
    /// </summary>
    public class DirectoryObject
    {
        public string Id { get; set; }

        /// <summary>
        /// A User or a Group when "@odata.type" is "#microsoft.graph.user" or "#microsoft.graph.group",
        /// else a plain DirectoryObject.
        /// </summary>
        public static DirectoryObject FromJson(JObject json)
        {
            string odataType = (string)json["@odata.type"];
            if (odataType == "#microsoft.graph.user")
            {
                return json.ToObject<User>();
            }
            if (odataType == "#microsoft.graph.group")
            {
                return json.ToObject<Group>();
            }
            return json.ToObject<DirectoryObject>();
        }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A user. The import reads the mapped ($select) fields from these properties by name.
    /// </summary>
    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string CompanyName { get; set; }
        public string City { get; set; }
    }
}
