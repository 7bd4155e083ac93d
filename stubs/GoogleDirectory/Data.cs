// Stand-in for the data classes of the Google Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1.Data):
// plain classes with the properties the callers read and write.
using System;
using System.Collections.Generic;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice
    {
        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public string BootMode { get; set; }
        public string DeviceId { get; set; }
        public string ETag { get; set; }
        public string EthernetMacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string Kind { get; set; }
        public string LastEnrollmentTimeRaw { get; set; }
        /// <summary>
        /// In this stub LastEnrollmentTime and LastEnrollmentTimeRaw are separate values, unlike
        /// the Directory client, where the DateTime property reads and writes the raw string.
        /// </summary>
        public DateTime? LastEnrollmentTime { get; set; }
        public string LastSyncRaw { get; set; }
        /// <summary>
        /// LastSync is likewise independent of LastSyncRaw here, unlike the client, which derives
        /// it from the raw string.
        /// </summary>
        public DateTime? LastSync { get; set; }
        public string MacAddress { get; set; }
        public string Meid { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OrderNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string OsVersion { get; set; }
        public string PlatformVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string SupportEndDateRaw { get; set; }
        /// <summary>
        /// SupportEndDate is likewise independent of SupportEndDateRaw here, unlike the client.
        /// </summary>
        public DateTime? SupportEndDate { get; set; }
        public bool? WillAutoRenew { get; set; }
    }

    /// <summary>
    /// One page of devices; Chromeosdevices is null when the page is empty, NextPageToken is null after the last page.
    /// </summary>
    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        /// <summary>"disable" or "deprovision".</summary>
        public string Action { get; set; }
        public string DeprovisionReason { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        public IList<string> DeviceIds { get; set; }
    }

    /// <summary>
    /// This stub has no properties, unlike the client's MobileDevice, which carries the device's
    /// fields.
    /// </summary>
    public class MobileDevice
    {
    }

    public class OrgUnit
    {
        public string OrgUnitPath { get; set; }
    }

    public class OrgUnits
    {
        public IList<OrgUnit> OrganizationUnits { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
        public string PrimaryEmail { get; set; }
        public UserName Name { get; set; }
        public string OrgUnitPath { get; set; }
        public IList<UserLocation> Locations { get; set; }
        public bool? Suspended { get; set; }
    }

    public class UserName
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string FullName { get; set; }
    }

    public class UserLocation
    {
        public string Area { get; set; }
        public string BuildingId { get; set; }
        public string FloorName { get; set; }
        public string FloorSection { get; set; }
        public string DeskCode { get; set; }
    }

    /// <summary>
    /// One page of users; UsersValue is null when the page is empty, NextPageToken is null after the last page.
    /// </summary>
    public class Users
    {
        public IList<User> UsersValue { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Group
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// GroupsValue is null when no group matches.
    /// </summary>
    public class Groups
    {
        public IList<Group> GroupsValue { get; set; }
    }

    public class Customer
    {
        public string Id { get; set; }
        public string CustomerDomain { get; set; }
        public CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress
    {
        public string OrganizationName { get; set; }
        public string CountryCode { get; set; }
    }

    public class Domains
    {
        public string DomainName { get; set; }
    }

    public class Domains2
    {
        public IList<Domains> Domains { get; set; }
    }
}
