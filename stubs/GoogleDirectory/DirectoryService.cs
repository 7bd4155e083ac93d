// Stand-in for the Google Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1): the service and its resources,
// working on the in-process directory of DirectoryStore; no network calls (the credential of the initializer is not used).
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public DirectoryService(BaseClientService.Initializer initializer)
            : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource();
            Orgunits = new OrgunitsResource();
            Users = new UsersResource();
            Groups = new GroupsResource();
            Customers = new CustomersResource();
            Domains = new DomainsResource();
        }

        public ChromeosdevicesResource Chromeosdevices { get; }
        public OrgunitsResource Orgunits { get; }
        public UsersResource Users { get; }
        public GroupsResource Groups { get; }
        public CustomersResource Customers { get; }
        public DomainsResource Domains { get; }

        public override string Name => "admin";
        public override string BaseUri => "https://admin.googleapis.com/";
        public override string BasePath => "";
        public override string BatchUri => "https://admin.googleapis.com/batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => new string[0];

        public class Scope
        {
            public const string AdminDirectoryDeviceMobile = "https://www.googleapis.com/auth/admin.directory.device.mobile";
            public const string AdminDirectoryDeviceMobileAction = "https://www.googleapis.com/auth/admin.directory.device.mobile.action";
            public const string AdminDirectoryDeviceMobileReadonly = "https://www.googleapis.com/auth/admin.directory.device.mobile.readonly";
            public const string AdminDirectoryDeviceChromeos = "https://www.googleapis.com/auth/admin.directory.device.chromeos";
            public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
            public const string AdminDirectoryGroupMemberReadonly = "https://www.googleapis.com/auth/admin.directory.group.member.readonly";
            public const string AdminDirectoryGroupReadonly = "https://www.googleapis.com/auth/admin.directory.group.readonly";
            public const string AdminDirectoryCustomerReadonly = "https://www.googleapis.com/auth/admin.directory.customer.readonly";
            public const string AdminDirectoryOrgunit = "https://www.googleapis.com/auth/admin.directory.orgunit";
            public const string AdminDirectoryDomainReadonly = "https://www.googleapis.com/auth/admin.directory.domain.readonly";
        }
    }

    public class ChromeosdevicesResource
    {
        public ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(body, customerId, resourceId);
        }

        public MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(body, customerId, orgUnitPath);
        }

        public UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId)
        {
            return new UpdateRequest(body, customerId, deviceId);
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest(customerId);
        }

        /// <summary>
        /// "disable" sets the status DISABLED, "deprovision" (with a reason) sets DEPROVISIONED.
        /// Execute returns "" on success and the error text otherwise.
        /// </summary>
        public class ActionRequest
        {
            private readonly ChromeOsDeviceAction _body;
            private readonly string _customerId;
            private readonly string _resourceId;

            public ActionRequest(ChromeOsDeviceAction body, string customerId, string resourceId)
            {
                _body = body;
                _customerId = customerId;
                _resourceId = resourceId;
            }

            /// <summary>
            /// This stub returns error text for a missing device, a missing deprovision reason or
            /// an unknown action. The library's Execute does not return error text; it throws
            /// GoogleApiException when the service answers with an error.
            /// </summary>
            public string Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerId);

                ChromeOsDevice device = DirectoryStore.FindDevice(data, _resourceId);
                if (device == null)
                {
                    return "Resource Not Found: device " + _resourceId;
                }
                string action = _body == null || _body.Action == null ? "" : _body.Action.ToLowerInvariant();
                if (action == "disable")
                {
                    device.Status = "DISABLED";
                }
                else if (action == "deprovision")
                {
                    if (String.IsNullOrEmpty(_body.DeprovisionReason))
                    {
                        return "Invalid Input: a deprovision reason is required.";
                    }
                    device.Status = "DEPROVISIONED";
                }
                else
                {
                    return "Invalid Input: unknown action " + action;
                }
                DirectoryStore.Save(data);
                return "";
            }
        }

        /// <summary>
        /// Sets the org unit path of every listed device. Execute returns "" on success and the error text otherwise (nothing is changed then).
        /// </summary>
        public class MoveDevicesToOuRequest
        {
            private readonly ChromeOsMoveDevicesToOu _body;
            private readonly string _customerId;
            private readonly string _orgUnitPath;

            public MoveDevicesToOuRequest(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
            {
                _body = body;
                _customerId = customerId;
                _orgUnitPath = orgUnitPath;
            }

            /// <summary>
            /// An unknown org unit or device gives error text here instead of an exception, unlike
            /// the library, whose Execute throws GoogleApiException on an error response.
            /// </summary>
            public string Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerId);

                if (_orgUnitPath != "/" && !data.OrgUnits.Any(o => String.Equals(o.OrgUnitPath, _orgUnitPath, StringComparison.OrdinalIgnoreCase)))
                {
                    return "Invalid Input: org unit " + _orgUnitPath;
                }
                IList<string> ids = _body == null || _body.DeviceIds == null ? new List<string>() : _body.DeviceIds;
                List<string> unknown = ids.Where(id => DirectoryStore.FindDevice(data, id) == null).ToList();
                if (unknown.Count > 0)
                {
                    return "Resource Not Found: device " + String.Join(", ", unknown);
                }
                foreach (string id in ids)
                {
                    DirectoryStore.FindDevice(data, id).OrgUnitPath = _orgUnitPath;
                }
                DirectoryStore.Save(data);
                return "";
            }
        }

        /// <summary>
        /// Sets the annotated fields and notes that the body carries (null ones are left as they are) and returns the stored device.
        /// </summary>
        public class UpdateRequest
        {
            private readonly ChromeOsDevice _body;
            private readonly string _customerId;
            private readonly string _deviceId;

            public UpdateRequest(ChromeOsDevice body, string customerId, string deviceId)
            {
                _body = body;
                _customerId = customerId;
                _deviceId = deviceId;
            }

            public ChromeOsDevice Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerId);

                ChromeOsDevice device = DirectoryStore.FindDevice(data, _deviceId);
                if (device == null)
                {
                    throw new GoogleApiException("admin", "Resource Not Found: device " + _deviceId);
                }
                device.AnnotatedAssetId = _body.AnnotatedAssetId ?? device.AnnotatedAssetId;
                device.AnnotatedLocation = _body.AnnotatedLocation ?? device.AnnotatedLocation;
                device.AnnotatedUser = _body.AnnotatedUser ?? device.AnnotatedUser;
                device.Notes = _body.Notes ?? device.Notes;
                DirectoryStore.Save(data);
                return device;
            }
        }

        /// <summary>
        /// One page of the devices that match Query ("register:" terms), in serial number order when OrderBy is SerialNumber.
        /// </summary>
        public class ListRequest
        {
            private readonly string _customerId;

            public ListRequest(string customerId)
            {
                _customerId = customerId;
            }

            public enum OrderByEnum
            {
                SerialNumber
            }

            public enum ProjectionEnum
            {
                Full
            }

            public enum SortOrderEnum
            {
                Ascending
            }

            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }
            public SortOrderEnum? SortOrder { get; set; }
            public string Query { get; set; }
            public string PageToken { get; set; }

            public ChromeOsDevices Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerId);

                List<ChromeOsDevice> devices = DirectoryStore.ApplyQuery(data.ChromeOsDevices, Query);
                if (OrderBy == OrderByEnum.SerialNumber)
                {
                    devices = devices.OrderBy(d => d.SerialNumber, StringComparer.Ordinal).ToList();
                }
                string next;
                List<ChromeOsDevice> page = DirectoryStore.Page(devices, MaxResults, PageToken, out next);
                return new ChromeOsDevices { Chromeosdevices = page.Count > 0 ? page : null, NextPageToken = next };
            }
        }
    }

    public class OrgunitsResource
    {
        public ListRequest List(string customerId)
        {
            return new ListRequest(customerId);
        }

        public class ListRequest
        {
            private readonly string _customerId;

            public ListRequest(string customerId)
            {
                _customerId = customerId;
            }

            public enum TypeEnum
            {
                All
            }

            public TypeEnum? Type { get; set; }

            public OrgUnits Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerId);
                return new OrgUnits { OrganizationUnits = data.OrgUnits.Count > 0 ? data.OrgUnits : null };
            }
        }
    }

    public class UsersResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        /// <summary>
        /// One page of the customer's users, in given name order when OrderBy is GivenName.
        /// </summary>
        public class ListRequest
        {
            public enum OrderByEnum
            {
                GivenName
            }

            public enum ProjectionEnum
            {
                Full
            }

            public string Customer { get; set; }
            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }
            public string PageToken { get; set; }

            public Users Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, Customer);

                List<User> users = data.Users;
                if (OrderBy == OrderByEnum.GivenName)
                {
                    users = users.OrderBy(u => u.Name == null ? "" : u.Name.GivenName ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                }
                string next;
                List<User> page = DirectoryStore.Page(users, MaxResults, PageToken, out next);
                return new Users { UsersValue = page.Count > 0 ? page : null, NextPageToken = next };
            }
        }
    }

    public class GroupsResource
    {
        public ListRequest List()
        {
            return new ListRequest();
        }

        /// <summary>
        /// The groups whose email is in Domain and that have the user of UserKey (ID or primary email) as a member.
        /// </summary>
        public class ListRequest
        {
            public string Domain { get; set; }
            public string UserKey { get; set; }

            public Groups Execute()
            {
                DirectoryFile data = DirectoryStore.Load();

                IEnumerable<DirectoryFileGroup> groups = data.Groups;
                if (!String.IsNullOrEmpty(Domain))
                {
                    groups = groups.Where(g => g.Email != null && g.Email.EndsWith("@" + Domain, StringComparison.OrdinalIgnoreCase));
                }
                if (!String.IsNullOrEmpty(UserKey))
                {
                    User user = data.Users.FirstOrDefault(u => u.Id == UserKey || String.Equals(u.PrimaryEmail, UserKey, StringComparison.OrdinalIgnoreCase));
                    if (user == null)
                    {
                        throw new GoogleApiException("admin", "Resource Not Found: user " + UserKey);
                    }
                    groups = groups.Where(g => g.Members != null && g.Members.Any(m => m == user.Id || String.Equals(m, user.PrimaryEmail, StringComparison.OrdinalIgnoreCase)));
                }
                // This stub fills in only the group name, whereas the library's groups list
                // returns each group's email, ID and other fields as well.
                List<Group> found = groups.Select(g => new Group { Name = g.Name }).ToList();
                return new Groups { GroupsValue = found.Count > 0 ? found : null };
            }
        }
    }

    public class CustomersResource
    {
        public GetRequest Get(string customerKey)
        {
            return new GetRequest(customerKey);
        }

        public class GetRequest
        {
            private readonly string _customerKey;

            public GetRequest(string customerKey)
            {
                _customerKey = customerKey;
            }

            public Customer Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customerKey);
                if (data.Customer == null)
                {
                    throw new GoogleApiException("admin", "Resource Not Found: customer " + _customerKey);
                }
                return data.Customer;
            }
        }
    }

    public class DomainsResource
    {
        public ListRequest List(string customer)
        {
            return new ListRequest(customer);
        }

        public class ListRequest
        {
            private readonly string _customer;

            public ListRequest(string customer)
            {
                _customer = customer;
            }

            public Domains2 Execute()
            {
                DirectoryFile data = DirectoryStore.Load();
                DirectoryStore.CheckCustomer(data, _customer);
                return new Domains2 { Domains = data.Domains.Count > 0 ? data.Domains : null };
            }
        }
    }
}
