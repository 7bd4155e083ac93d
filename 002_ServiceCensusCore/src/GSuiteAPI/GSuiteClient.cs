/*
 * Connects the census server to a Google Workspace tenant through the Admin Directory API. It
 * validates Google sign-in tokens, copies organizational units, users and Chrome OS devices into
 * local projects, and pushes device changes and actions back to Google. Everything except the
 * static token and integration-ID helpers depends on state set by OpenDirectoryService. That call
 * picks the import rule, authorizes through the OAuth flow, stores the DirectoryService and tenant
 * through Init, and links a local organization. SyncOUs, SyncUsers, the device import and the
 * device update methods then reuse that state. Device import reads Google's list one page at a
 * time, writes one XML file per page, and saves a resume point in the rule's record after each
 * page.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Drive.v3;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Sample.MVC4;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using VNDBUtils;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Auth;
using RecordImporter;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;

namespace GSuiteAPI
{
    /// <summary>
    /// Communicates with Gsuite integration modules via the Gsuite API
    /// This class should be used from one single request thread
    /// because it creates a new directory service object.  
    /// feed the result to class: ExternalLogonInfo.
    /// </summary>
    /// 
    public partial class GSuiteClient
    {
        /// <summary>
        /// Sent as the application name on every DirectoryService this class creates, and copied
        /// into the Drive service built in DownloadFile.
        /// </summary>
        private const string ApplicationName = "VIZOR";
        /// <summary>
        /// Keys under which ConfigureAuthentication publishes settings in GlobalVariables; they are
        /// public so that other code can read the same entries.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";        
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";        
        /// <summary>
        /// Relative to the server installation folder; Init joins the two to form the output folder
        /// for the per-page device XML files.
        /// </summary>
        private const string IMPORT_FOLDER_CHROMEBOOKS = @"Import\ExternalData\ChromeOsDevices";
        /// <summary>
        /// Used as the prefix of every generated import file name; GetFileName appends a range and
        /// a random suffix after it.
        /// </summary>
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        /// <summary>
        /// Page size for both the user list and the Chrome OS device list. It also sets how many
        /// records each device XML file holds, so every device file but the last covers this many
        /// devices.
        /// </summary>
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        /// <summary>
        /// Query-string parameter that the HTTP overload of GetLogonInfo reads the Google-signed
        /// JWT from.
        /// </summary>
        private const string QRY_STR_TOKEN = "id_token";

        // Actions available for devices, used in the query string including app/ou/family/ action
        private const string ACTION_DEPROVISION = "deprovision";
        /// <summary>
        /// Value placed in ChromeOsDeviceAction.Action by DisableDevice.
        /// </summary>
        private const string ACTION_DISABLE = "disable";

        /// <summary>
        /// Set only through Init after a successful OAuth authorization. Until then it is null, and
        /// the methods that call it directly fail inside their own try blocks.
        /// </summary>
        public DirectoryService DirectoryService { get; private set; }
        /// <summary>
        /// The Google customer ID of the integration rule. Every list, move, action and update
        /// request is scoped to this value.
        /// </summary>
        public string TenantID { get; private set; }
        private string _secretAPIkey;

        /// <summary>
        /// Output folder for the device XML files; assigned by Init, so it is empty until a
        /// directory service has been opened.
        /// </summary>
        private string _importFilePath;
        /// <summary>
        /// The integration rule chosen by the public OpenDirectoryService. Its record holds the
        /// source filter, the resume data, the lost OU and the user-field mapping that later calls
        /// read.
        /// </summary>
        private ImportRule _importRule;
        /// <summary>
        /// The local organization that matches the tenant. It is found by external ID or created by
        /// LinkToOrganization, and SyncUsers stamps its ID on every imported user.
        /// </summary>
        private OrganizationAccount _organization;

        public bool Simulation; // if true no actions should be taken against google only simulated

        /// <summary>
        /// Only the session is kept here. The directory service, tenant, rule and organization stay
        /// unset until OpenDirectoryService completes, so that call has to come before any sync or
        /// device method.
        /// </summary>
        public GSuiteClient( MqCensusSessionCore session)
        {
            _session = session;
        }

        

        /// <summary>
        /// A DirectoryService object is obtained through the thread authentication mechanism - AppFlowMetadata.
        /// to use this service in other threads, it should be passed as a parameter, to be properly initialize the variables the object needs.
        /// </summary>
        /// <param name="directoryService"></param>
        /// <param name="customerID"></param>
        /// <param name="secretAPIkey"></param>
        private void Init(string customerID, string secretAPIkey, DirectoryService directoryService)
        {
            // Init only stores values and does no I/O except logging, so calling it again
            // overwrites the tenant and service of the earlier connection.
            MqEventLog.LogInformation("GSuiteClient.Init, for customer ID:" + customerID);
            TenantID = customerID;
            _secretAPIkey = secretAPIkey;
            DirectoryService = directoryService;
            // Example: with a server folder of S, device files go to
            // S\Import\ExternalData\ChromeOsDevices.
            _importFilePath = System.IO.Path.Combine(VIZORInstallationPaths.ServerFolder(), IMPORT_FOLDER_CHROMEBOOKS);
        }


        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            return null;
        }

        /// <summary>
        /// Generates import files for all devices found in Google. Adds a parameter with the project instance ID for easy linking.
        /// </summary>
        private void ProcessDevicesToImport() 
        { 
            // The project is opened before the try block, so a failure to open it reaches the
            // caller instead of being logged here.
            VNProject projAssets = _session.OpenProject(VNProject.ProjTemplate.Assets);
            try
            {
                int totalRecords = 0;

                // Without an authorized service nothing is fetched, and the method only logs a
                // total of zero.
                if (DirectoryService != null) 
                {
                    MqEventLog.LogInformation("Getting list for Tenant ID:" + TenantID);                    
                    // false asks for the full list matching the rule's source filter, with no
                    // enrollment-time condition added.
                    ChromeosdevicesResource.ListRequest req = GetDevicesRequest(false);

                    // List devices.
                    ChromeOsDevices devices = req.Execute();
                    int currentPage = 1;

                    // A customer or filter without devices has no device list: nothing to export.
                    if (devices != null && devices.Chromeosdevices != null && devices.Chromeosdevices.Count > 0)
                    {
                        // ImportContinuation reads the rule's saved resume point. The converter
                        // receives the last imported item from it, and IsPageAlreadyProcessed uses
                        // it to skip pages a previous, interrupted run already wrote.
                        var resume = new ImportContinuation(_importRule);
                        var googleConverter = new GoogleDeviceDataConverter(projAssets, projAssets.Session, _importRule, resume.LastImportedItem );
                        // Must run before the first page is converted. It stamps every output
                        // record with this rule's ID as integration source, and the new-devices
                        // query later filters on that same field.
                        BeforeDevicesImport(googleConverter);

                        while (devices != null)
                        {
                            // Pages come back sorted by ascending serial number (see
                            // GetDevicesRequest), so the last serial of a page marks where that
                            // page ends. This is the marker saved as the resume point.
                            string lastSerialInPage = devices.Chromeosdevices.Last().SerialNumber;
                            // Skipped pages are still added to totalRecords below. This keeps
                            // file-name ranges and the processed count the same as in an
                            // uninterrupted run.
                            if (!resume.IsPageAlreadyProcessed(lastSerialInPage, totalRecords, currentPage))
                            {
                                ProcessDevicesPageToImport(devices, googleConverter, totalRecords, currentPage);
                            }
                            // Example: with pages of 100, 100 and 37 devices the running total
                            // becomes 100, 200 and 237. The third page's file then carries the
                            // range 201-237.
                            totalRecords += devices.Chromeosdevices.Count;

                            FieldValueCollection commonValues = _importRule.DtsRecord.FieldValuesToSave();
                            // Total_Processed is written back to the rule record on every page, so
                            // a run that stops partway still shows how far it got.
                            commonValues.Add(ConfigurationItem.DtsFields.Total_Processed, totalRecords);

                            if (!string.IsNullOrEmpty( devices.NextPageToken))
                            {
                                // The resume point is saved and the record updated before the next
                                // page is requested. If that request fails, the next run resumes
                                // after the last page already written.
                                resume.SetResumePoint(lastSerialInPage, commonValues);
                                _importRule.DtsRecord.Update(commonValues);

                                req.PageToken = devices.NextPageToken;
                                devices = req.Execute();
                                currentPage++;
                            }
                            else
                            {
                                // With no next page token the loop ends. The empty resume point
                                // makes the next run start again from the first page.
                                devices = null;
                                resume.SetResumePoint("", commonValues);
                                _importRule.DtsRecord.Update(commonValues);                                                                                                
                            }
                        }
                    }                    
                }
                MqEventLog.LogInformation("GSuiteClient.GetChromeOsDevices, Got list for customer ID:" + TenantID + 
                                            ", total items: " +totalRecords);
            }
            catch (Exception ex)
            {
                // Any failure, including one from a Google request, is only logged. Pages written
                // before the failure stay on disk, and the last saved resume point stays in the
                // record.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same paging and resume steps as ProcessDevicesToImport. The only difference
        /// is that the request is limited to devices registered at or after the newest enrollment
        /// time already imported for this rule.
        /// </summary>
        private void ProcessNewDevicesToImport() 
        { 
            VNProject projAssets = _session.OpenProject(VNProject.ProjTemplate.Assets);
            try
            {
                int totalRecords = 0;

                if (DirectoryService != null) 
                {
                    MqEventLog.LogInformation("Getting list for Tenant ID:" + TenantID);                    
                    // true appends the register-time condition from GetConditionForNewDevices to
                    // the rule's source filter.
                    ChromeosdevicesResource.ListRequest req = GetDevicesRequest(true);

                    // List devices.
                    ChromeOsDevices devices = req.Execute();
                    int currentPage = 1;

                    // A customer or filter without devices has no device list: nothing to export.
                    if (devices != null && devices.Chromeosdevices != null && devices.Chromeosdevices.Count > 0)
                    {
                        var resume = new ImportContinuation(_importRule);
                        var googleConverter = new GoogleDeviceDataConverter(projAssets, projAssets.Session, _importRule, resume.LastImportedItem );
                        BeforeDevicesImport(googleConverter);

                        while (devices != null)
                        {
                            string lastSerialInPage = devices.Chromeosdevices.Last().SerialNumber;
                            if (!resume.IsPageAlreadyProcessed(lastSerialInPage, totalRecords, currentPage))
                            {
                                ProcessDevicesPageToImport(devices, googleConverter, totalRecords, currentPage);
                            }
                            totalRecords += devices.Chromeosdevices.Count;

                            FieldValueCollection commonValues = _importRule.DtsRecord.FieldValuesToSave();
                            commonValues.Add(ConfigurationItem.DtsFields.Total_Processed, totalRecords);

                            if (!string.IsNullOrEmpty( devices.NextPageToken))
                            {
                                resume.SetResumePoint(lastSerialInPage, commonValues);
                                _importRule.DtsRecord.Update(commonValues);

                                req.PageToken = devices.NextPageToken;
                                devices = req.Execute();
                                currentPage++;
                            }
                            else
                            {
                                devices = null;
                                resume.SetResumePoint("", commonValues);
                                _importRule.DtsRecord.Update(commonValues);                                                                                                
                            }
                        }
                    }                    
                }
                MqEventLog.LogInformation("GSuiteClient.GetChromeOsDevices, Got list for customer ID:" + TenantID + 
                                            ", total items: " +totalRecords);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Converts one page of devices into a single XML file in the import folder. runningTotal
        /// is the number of devices seen before this page, and it is used only for the file name
        /// and the log message.
        /// </summary>
        private void ProcessDevicesPageToImport(ChromeOsDevices chromeDevicesPage, GoogleDeviceDataConverter googleConverter, int runningTotal, int currentPage)
        {
            ExtDataConversionParams convParams = new ExtDataConversionParams()
            {
                // Add the IntegrationSource as one additional field to save even when the data to save it is not in the data definition file
                AdditionalFields = new string[] {Asset.DtsFields.Manufacturer.Name, Asset.DtsFields.IntegrationSource.Name},

                OutputFolderPath = _importFilePath,
                OutputFileName = GetFileName(runningTotal+1, runningTotal + chromeDevicesPage.Chromeosdevices.Count)
            };

            googleConverter.ConvertToXML<ChromeOsDevice>(chromeDevicesPage.Chromeosdevices, convParams);
            MqEventLog.LogInformation("Getting " + chromeDevicesPage.Chromeosdevices.Count + 
                                        " in one query page " + currentPage + ". from a running total of " + runningTotal + 
                                        " devices, for customer ID:" + TenantID);
        }

        

        /// <summary>
        /// Test data generator
        /// </summary>
        /// <returns></returns>
        private IList<ChromeOsDevice> GetChromeOsDevices_Sim()
        {
            // Builds six ChromeOsDevice records in memory with fixed values. It calls no Google
            // service and reads no settings.
            IList<ChromeOsDevice> list = new List<ChromeOsDevice>();

            ChromeOsDevice device1 = new ChromeOsDevice();
device1.AnnotatedAssetId = "3455";
device1.AnnotatedLocation = "USA \\ New York \\ West Campus";
device1.AnnotatedUser = "asample@yourcompany.example";
device1.BootMode = "Verified";
device1.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
device1.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;";
device1.EthernetMacAddress = "";
device1.FirmwareVersion = "Google_Nautilus.10431.94.0";
device1.Kind = "admin#directory#chromeosdevice";
device1.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
device1.LastEnrollmentTime = DateTime.Parse("8/27/2019");
device1.LastSyncRaw = "2019-10-03T13:03:47.183Z";
device1.LastSync =  DateTime.Parse("10/3/2019");
device1.MacAddress = "d8f2ca758596";
device1.Meid = "";
device1.Model = "Samsung Chromebook Plus (V2)";
device1.Notes = "notes 1, many notes";
device1.OrderNumber = "";
device1.OrgUnitPath = "/Staff/School1/School1 Staff";
device1.OsVersion = "76.0.3809.136";
device1.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device1.SerialNumber = "0WQF91BM500339D";
device1.Status = "ACTIVE";
device1.SupportEndDateRaw = "02/02/2021";
device1.SupportEndDate = DateTime.Parse("02/02/2021");
device1.WillAutoRenew = true;
            list.Add(device1);


            ChromeOsDevice device2 = new ChromeOsDevice();
device2.AnnotatedAssetId = "3457";
device2.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
device2.AnnotatedUser = "Alex Sample";
device2.BootMode = "Verified";
device2.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
device2.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
device2.EthernetMacAddress = "";
device2.FirmwareVersion = "Google_Nautilus.10431.94.0";
device2.Kind = "admin#directory#chromeosdevice";
device2.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
device2.LastEnrollmentTime = DateTime.Parse("8/27/2019");
device2.LastSyncRaw = "2019-10-03T13:03:47.183Z";
device2.LastSync =  DateTime.Parse("10/3/2019");;
device2.MacAddress = "d8f2ca768004";
device2.Meid = "";
device2.Model = "Samsung Chromebook Plus (V2)";
device2.Notes = "notes 2, many notes";
device2.OrderNumber = "";
device2.OrgUnitPath = "/Staff/School1/School1 Staff";
device2.OsVersion = "76.0.3809.136";
device2.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device2.SerialNumber = "0WQF91BM500910R";
device2.Status = "ACTIVE";
device2.SupportEndDateRaw = "02/02/2021";
device2.SupportEndDate = DateTime.Parse("02/02/2021");;
device2.WillAutoRenew = true;
            list.Add(device2);

            ChromeOsDevice device3 = new ChromeOsDevice();
device3.AnnotatedAssetId = "3459";
device3.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
device3.AnnotatedUser = "bsample@yourcompany.example";
device3.BootMode = "Verified";
device3.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
device3.ETag = "&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
device3.EthernetMacAddress = "";
device3.FirmwareVersion = "Google_Nautilus.10431.94.0";
device3.Kind = "admin#directory#chromeosdevice";
device3.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
device3.LastEnrollmentTime = DateTime.Parse("9/15/2019");
device3.LastSyncRaw = "2019-10-13T13:03:47.183Z";
device3.LastSync =  DateTime.Parse("10/13/2019");
device3.MacAddress = "489D7BD80DBA";
device3.Meid = "";
device3.Model = "Samsung Chromebook Plus (V2)";
device3.Notes = "notes 3, many notes";
device3.OrderNumber = "";
device3.OrgUnitPath = "/Staff/School1/School1 Lost";
device3.OsVersion = "76.0.3809.136";
device3.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device3.SerialNumber = "6GZUG63H88LBNTE";
device3.Status = "ACTIVE";
device3.SupportEndDateRaw = "02/02/2021";
device3.SupportEndDate = DateTime.Parse("02/02/2021");
device3.WillAutoRenew = true;
            list.Add(device3);

            ChromeOsDevice device4 = new ChromeOsDevice();
device4.AnnotatedAssetId = "3460";
device4.AnnotatedLocation = "";
device4.AnnotatedUser = "bsample@yourcompany.example";
device4.BootMode = "Verified";
device4.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";
device4.ETag = "&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
device4.EthernetMacAddress = "";
device4.FirmwareVersion = "Google_Nautilus.10431.94.0";
device4.Kind = "admin#directory#chromeosdevice";
device4.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
device4.LastEnrollmentTime = DateTime.Parse("9/15/2019");
device4.LastSyncRaw = "2019-10-13T13:03:47.183Z";
device4.LastSync =  DateTime.Parse("10/13/2019");
device4.MacAddress = "F1BFA80A6BB8";
device4.Meid = "";
device4.Model = "Samsung Chromebook Plus (V2)";
device4.Notes = "notes 4, many notes";
device4.OrderNumber = "";
device4.OrgUnitPath = "/Staff/School1/School1 Repair";
device4.OsVersion = "76.0.3809.136";
device4.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device4.SerialNumber = "6GZUG63H88LBNTE";
device4.Status = "ACTIVE";
device4.SupportEndDateRaw = "02/02/2021";
device4.SupportEndDate = DateTime.Parse("02/02/2021");
device4.WillAutoRenew = true;
            list.Add(device4);

            ChromeOsDevice device5 = new ChromeOsDevice();
device5.AnnotatedAssetId = "3461";
device5.AnnotatedLocation = "";
device5.AnnotatedUser = "";
device5.BootMode = "Verified";
device5.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
device5.ETag = "&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
device5.EthernetMacAddress = "";
device5.FirmwareVersion = "Google_Nautilus.10431.94.0";
device5.Kind = "admin#directory#chromeosdevice";
device5.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
device5.LastEnrollmentTime = DateTime.Parse("9/15/2019");
device5.LastSyncRaw = "2019-10-13T13:03:47.183Z";
device5.LastSync =  DateTime.Parse("10/13/2019");
device5.MacAddress = "7B0B39DCBA98";
device5.Meid = "";
device5.Model = "Samsung Chromebook Plus (V2)";
device5.Notes = "notes 5, many notes";
device5.OrderNumber = "";
device5.OrgUnitPath = "/Staff/School1/School1 Retired";
device5.OsVersion = "76.0.3809.136";
device5.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device5.SerialNumber = "6RXSKLD4SM3Z8VG";
device5.Status = "ACTIVE";
device5.SupportEndDateRaw = "02/02/2021";
device5.SupportEndDate = DateTime.Parse("02/02/2021");
device5.WillAutoRenew = true;
            list.Add(device5);

            ChromeOsDevice device6= new ChromeOsDevice();
device6.AnnotatedAssetId = "3462";
device6.AnnotatedLocation = "USA \\ New York \\ Chelsea Office \\ Ground Floor";
device6.AnnotatedUser = "";
device6.BootMode = "Verified";
device6.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
device6.ETag = "&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
device6.EthernetMacAddress = "";
device6.FirmwareVersion = "Google_Nautilus.10431.94.0";
device6.Kind = "admin#directory#chromeosdevice";
device6.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
device6.LastEnrollmentTime = DateTime.Parse("9/15/2019");
device6.LastSyncRaw = "2019-10-13T13:03:47.183Z";
device6.LastSync =  DateTime.Parse("10/13/2019");
device6.MacAddress = "77C4FBBD131E";
device6.Meid = "";
device6.Model = "Samsung Chromebook Plus (V2)";
device6.Notes = "notes 6, many notes";
device6.OrderNumber = "";
device6.OrgUnitPath = "/Staff/School1/School1 Stock";
device6.OsVersion = "76.0.3809.136";
device6.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
device6.SerialNumber = "SNBK7BBY6PBCK7J";
device6.Status = "ACTIVE";
device6.SupportEndDateRaw = "02/02/2021";
device6.SupportEndDate = DateTime.Parse("02/02/2021");
device6.WillAutoRenew = true;
            list.Add(device6);

            return list;
        }


        /// <summary>
        /// Imports all tenant users, one page at a time, through a UserImportRule built on the
        /// current rule. It needs OpenDirectoryService to have set the directory service, rule and
        /// organization first.
        /// </summary>
        public void SyncUsers()
        {
            try
            {

                if (DirectoryService != null)
                {
                    MqEventLog.LogInformation("Getting users for customer ID:" + TenantID);

                    // A missing rule, or a rule whose SyncUsers field equals User_sync_disabled,
                    // skips the import. Any other value lets it run.
                    if (_importRule != null && _importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.SyncUsers) != (int)ConfigurationItem.SyncUsersMode.User_sync_disabled)
                    {
                        // The organization is attached to the rule before UserImportRule is built
                        // from it. _organization.ID is read on the next lines, so a null
                        // organization throws and the exception is only logged.
                        _importRule.Organization = _organization;
                        
                        UserImportRule uRule = new UserImportRule(_session, _importRule);
                        // Every imported user gets the linked organization and the external-user
                        // category as default values, unless the converted data supplies its own.
                        uRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, _organization.ID.ToString());
                        uRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int) UserAccount.CategoryEnum.External_user ).ToString());


                        string pageToken = "";
                        // An empty token requests the first page. GetUsersRequest returns null on
                        // any request failure, and a null response ends the loop below.
                        var usersResp = GetUsersRequest(pageToken);
                        int page = 0;

                        while (usersResp != null)
                        {
                            IList<User> users = usersResp.UsersValue;
                            page++;


                            // A new converter is built for each page and given the directory
                            // service, so it can make further directory calls while converting.
                            uRule.CustomConverter = new RecordImporter.GoogleUserDataConverter(_session, _importRule, DirectoryService );
                            uRule.Import(users);
                            if (!string.IsNullOrEmpty(usersResp.NextPageToken))
                            {
                                MqEventLog.LogInformation("Finish synchronizing page " + page + ". There are more users to sync.", MqEventLog.EventLogLevel.Always);
                                // A failed request for the next page returns null, which stops the
                                // loop. Users imported from earlier pages are kept.
                                usersResp = GetUsersRequest(usersResp.NextPageToken);
                            }
                            else
                            {
                                MqEventLog.LogInformation("Finish synchronizing page " + page + ". No more users", MqEventLog.EventLogLevel.Always);
                                usersResp = null;
                                break;
                            }
                        }                        
                    }
                    else
                    {
                        MqEventLog.LogInformation("Disabled in the configuration item. Skip synchronizing users for customer ID:" + TenantID, MqEventLog.EventLogLevel.Always);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// OUs are synchronized first, so the OU paths of the devices that follow already exist as
        /// choices in the Assets project. Then the full device list is imported.
        /// </summary>
        public void SyncDevices()
        {
            try
            {
                MqEventLog.LogInformation("Starting synchronization with Google.");

                SyncOUs();
                ProcessDevicesToImport();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        ///     Synchronous Method for extracting the user information from Google's verified token.
        ///     This is basic authentication. It verifies the social account holder but it doesn't mean the
        ///     person is allowed in MqCen's site.
        ///     ChartService handles the enforcement of valid users.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            // Access the GET parameter with the JWT token (signed by Google).  this token will be sent by the login call.
            string tokenJWT = MqCenUtils.IfNull(request.QueryString[QRY_STR_TOKEN]);
            // A missing parameter is passed through MqCenUtils.IfNull before validation.
            return GetLogonInfo(tokenJWT);
        }

        /// <summary>
        /// Always returns an ExternalLogonInfo. If the token is invalid, times out or throws, it
        /// comes back without user data and the caller has to treat that as not signed in.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo( string token)
        {
            ExternalLogonInfo response = new ExternalLogonInfo();
            try
            {
                MqEventLog.LogInformation("GetLogonInfo. validating token");

                Google.Apis.Auth.GoogleJsonWebSignature.Payload payload = null;
                if (IsValidToken(token, ref payload))
                {
                    // payload.Subject is Google's stable account ID; it is stored below as
                    // ExternalID, while the email becomes the user name.
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:"+ payload.Subject );

                    response.UserName = payload.Email;
                    response.UserAccount.UserName = response.UserName;
                    response.UserAccount.Email = payload.Email;
                    response.UserAccount.FirstName = payload.GivenName;
                    response.UserAccount.LastName = payload.FamilyName;
                    response.UserAccount.PictureURL = payload.Picture;
                    response.UserAccount.ExternalID = payload.Subject;
                    // Marks the account as authenticated through GSuite. Every validated user is
                    // placed only in the built-in Employees group.
                    response.UserAccount.AuthenticationID = (int)FSAuthenticationID.GSuite;

                    response.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex );
            }
            return response;
        }

        /// <summary>
        /// As a script starts,  communicates with Google's verification API to confirm the token is valid.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        public static bool IsValidToken(string token, ref Google.Apis.Auth.GoogleJsonWebSignature.Payload payload)
        {
            bool result = false;
            try
            {
                // ValidateAsync checks the JWT's signature and claims with the Google auth
                // library. The call blocks below, which makes this method synchronous.
                var t = Google.Apis.Auth.GoogleJsonWebSignature.ValidateAsync(token);

                // Waits at most 10000 ms. If validation does not finish in time, the method
                // returns false and the payload is left unchanged. A token that fails validation
                // faults the task, so Wait throws and the catch block also returns false.
                if (t.Wait(10000))  //wait 10 seconds for validation by Google's authentication service
                {
                    MqEventLog.LogInformation("token validated with result:" + t.Result);
                    payload = t.Result;
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError( ex );
            }
            return result;
        }


        // Device Actions

        public bool UpdateDevicesOU(IList<string> devices, string newOU)
        {
            bool result = false;
            
            // The list is indexed and counted before the try block, so the caller must pass at
            // least one device ID.
            MqEventLog.LogInformation("Directory Service opened, setting devices:" + devices[0] + " to OU:" + newOU + "\nCount:" + devices.Count);
            try
            {
                ChromeOsMoveDevicesToOu content = new ChromeOsMoveDevicesToOu();
                // All IDs are moved with one MoveDevicesToOu request, so the batch either reports
                // success as a whole or its error text is logged.
                content.DeviceIds = devices;
                ChromeosdevicesResource.MoveDevicesToOuRequest request = DirectoryService.Chromeosdevices.MoveDevicesToOu(content, TenantID, newOU);
                string itemList = request.Execute();

                // The Execute call yields a string here. An empty or null string counts as
                // success, and any text is treated as the error to log.
                if (string.IsNullOrEmpty(itemList))
                {
                    result = true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.UpdateDevicesOU, Error: " + itemList);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError( ex );
            }
            return result;
        }


        public bool DisableDevice(string deviceID)
        {
            bool result = false;

            MqEventLog.LogInformation("Directory Service opened, setting devices:" + deviceID);
            try
            {
                ChromeOsDeviceAction content = new ChromeOsDeviceAction();
                // Sends the disable action for one device through the Chromeosdevices.Action
                // request; success is judged by an empty result string, as in UpdateDevicesOU.
                content.Action = ACTION_DISABLE;
                ChromeosdevicesResource.ActionRequest request = DirectoryService.Chromeosdevices.Action(content, TenantID, deviceID);
                string itemList = request.Execute();

                if (string.IsNullOrEmpty(itemList))
                {
                    result = true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.DisableDevice, Error: " + itemList);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError( ex );
            }
            return result;
        }


        /// <summary>
        /// Adds every Google OU path to the Organizational_Unit choice list of the Assets project.
        /// Paths already present are left unchanged, and choices are never removed or renamed.
        /// </summary>
        public void SyncOUs()
        {
            try
            {
                MqEventLog.LogInformation("Synchronizing OUs for customer ID:" + TenantID );

                OrgunitsResource.ListRequest request = DirectoryService.Orgunits.List(TenantID);
                // The All type asks for every organizational unit, not only the direct children of
                // the root.
                request.Type = Google.Apis.Admin.Directory.directory_v1.OrgunitsResource.ListRequest.TypeEnum.All;

                IList<OrgUnit> orgunits = request.Execute().OrganizationUnits;

                VNDBUtils.Field ouField = _session.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Organizational_Unit);
                ChoiceTable ouChoices = ouField.ChoiceValues;


                foreach (OrgUnit ou in orgunits)
                {
                    string newOU = ou.OrgUnitPath;

                    // The ValueExists check keeps the method repeatable: running it again adds
                    // only OUs created in Google since the last run.
                    if (!ouChoices.ValueExists(newOU))
                    {
                        ouChoices.AddChoiceToDB(newOU);                        
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Publishes the Google integration settings to GlobalVariables. The enabled flag is always
        /// stored as an int. The client ID is stored only when integration is enabled and a Google
        /// People import rule exists.
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                YesNo.Values integrationPropEnabled = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Enable_GoogleIntegration);
                MqEventLog.LogInformation("GSuiteClient.Startup Initializing Authentication. Should enable?:" + integrationPropEnabled );

                GlobalVariables.Set(ConfigurationItemManager.Setting.Enable_GoogleIntegration.ToString(), (int) integrationPropEnabled );

                if (integrationPropEnabled == YesNo.Values.Yes)
                {
                    // Takes the first People rule whose source is Google; any further Google
                    // People rules are ignored here.
                    ImportRule googleIntegrationRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.People, ImportRule.SourceSystemType.Google, _session );

                    if (googleIntegrationRule != null)
                    {
                        MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + googleIntegrationRule.ClientID);
                        GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, googleIntegrationRule.ClientID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError( ex );
            }
        }


        /// <summary>
        /// Starts an authentication artifact and returns the redirect URL. When Google receives a response with the authentication it will load an url from portal/home.htm, parsing the token to a secure connection.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public async Task<StandardResponse> OpenDirectoryService(Controller controller, int integrationRecordID)
        {
            var response = new StandardResponse();
            response.Result = false;
            // Default reply when no rule is found or an error occurs: Result false, with a
            // redirect to the not-enabled page.
            response.Redirect = "/connect/GSuite/NotEnabled.htm";

            try
            {
                _importRule = ImportRuleCollection.GetWithIDOrFirst(integrationRecordID, ImportRule.ImportEntityType.People, ImportRule.SourceSystemType.Google, _session);

                if (_importRule != null)
                {
                    // The private overload builds its own response, which replaces the default set
                    // above.
                    response = await OpenDirectoryService(_importRule, controller);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return response;
            
        }

        /// <summary>
        /// Authorizes the rule's client through the MVC OAuth flow. With stored credentials it
        /// builds the DirectoryService, runs Init and links the organization, and returns Result
        /// true with no redirect. Otherwise it returns Google's authorization URI as the redirect.
        /// </summary>
        private async Task<StandardResponse> OpenDirectoryService(ImportRule importGSuite, Controller controller)
        {
            var response = new StandardResponse();
            response.Result = false;
            response.Redirect = "/connect/GSuite/NotEnabled.htm";
            try
            {

                string clientID = importGSuite.ClientID;  // Google's Client ID for creating the appflowmetada object.  this should be created once per client id.
                string tenantID = importGSuite.TenantID;
                string secretAPIkey = importGSuite.SecretKey;

                // A disabled rule starts no OAuth flow and leaves the not-enabled redirect in
                // place.
                if (importGSuite.Enabled)
                {                    

                    // User will be redirected to authentication artifact and then be routed to home/portal.htm for token validity check.
                    AppFlowMetadata flowdata = AuthResources.GetFlowData(importGSuite.ID, clientID, secretAPIkey );

                    MqEventLog.LogInformation("AppFlowMetadata retrieved or created for Google customer id:" + tenantID );

                    //whenever the user's credentials expire we need to re-setup AppFlowMetadata class to rebuild the flow object that contains the credentials.

                    AuthorizationCodeMvcApp app = new AuthorizationCodeMvcApp(controller, flowdata);

                    MqEventLog.LogInformation("Checking stored credentials or sending authorization to Google, Client ID:" + clientID );

                    // A result with no credential means the user still has to authorize. Its
                    // RedirectUri is handed back for the browser to follow.
                    var result = await app.AuthorizeAsync(CancellationToken.None);

                    if (result != null)
                    {
                        if (result.Credential != null)
                        {
                            MqEventLog.LogInformation("GSuite.GetDirectoryService, Creating Directory Service with token issued on:" + result.Credential.Token.IssuedUtc + " for user:" + result.Credential.UserId );                            

                            Google.Apis.Admin.Directory.directory_v1.DirectoryService directoryService = new DirectoryService(new Google.Apis.Services.BaseClientService.Initializer()
                            {
                                HttpClientInitializer = result.Credential,
                                ApplicationName = ApplicationName
                            });

                            // Init runs before the organization lookup, so TenantID and
                            // DirectoryService are set even if linking fails.
                            Init(tenantID, secretAPIkey, directoryService);
                            response.Result = true;
                            response.Redirect = "";

                            // The organization is first matched by the tenant ID stored as its
                            // external ID. Only when that fails does LinkToOrganization search by
                            // domain or create one.
                            _organization = _session.Organizations.FindWithExternalID(tenantID);

                            if (_organization == null)
                            {
                                this.LinkToOrganization(directoryService, tenantID);
                            }
                            
                        }
                        else
                        {
                            MqEventLog.LogWarning("GSuite.GetDirectoryService, Could not authenticate. Need to authenticate with URI:\n" + result.RedirectUri, MqEventLog.EventLogLevel.Always);

                            // User will be redirected to this URL to initiate a session. - controlled by the authentication artifact
                            response.Redirect = result.RedirectUri;
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("GSuite.GetDirectory, Could not authenticate. Error in parameters\nfor aplication: " + ApplicationName + "", MqEventLog.EventLogLevel.Always);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("GSuite.GetDirectory, Integration with Google is not enabled.", MqEventLog.EventLogLevel.Always);
                }
                tenantID = null;
                secretAPIkey = null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }
    
        /// <summary>
        /// Finds or creates the local organization for a Google customer. It reads the customer
        /// record, falls back to the first domain for the domain name, then matches by member email
        /// or creates a new account with that customer ID as external ID.
        /// </summary>
        private void LinkToOrganization( DirectoryService directoryService, string customerID )
        {
            try
            {
                if (directoryService != null && !string.IsNullOrEmpty(customerID))
                {
                    string customerDomain = "";
                    string organizationName = "";
                    string countryName = "";
                    string email;

                    // try retrieving company info from customers
                    try 
                    {
                        // Each of the two Google lookups has its own try block. A failure here
                        // only leaves the domain, name and country empty, and the domains lookup
                        // below gets its turn.
                        var customerReq = directoryService.Customers.Get(customerID);
                        var customer = customerReq.Execute();

                        customerDomain = customer.CustomerDomain;
                        organizationName = customer.PostalAddress.OrganizationName;
                        // The country code from the postal address is turned into a country name,
                        // which is used later to find the local location by short name.
                        countryName = MqCenCore.VNLocationCollection.GetCountryName( customer.PostalAddress.CountryCode );

                        MqEventLog.LogInformation("Customer domain from customers:" + customerDomain );
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError("Error using Google customer entity. Error:" + ex );
                    }

                    // try retrieving company info from domains
                    if (string.IsNullOrEmpty( customerDomain ) )
                    {
                        try 
                        {
                            var domainsReq = directoryService.Domains.List(customerID);
                            var domains = domainsReq.Execute();

                            // Takes the first domain the customer owns. An empty list throws,
                            // which this inner catch block only logs.
                            customerDomain = domains.Domains[0].DomainName;

                            MqEventLog.LogInformation("Customer domain from domains:" + customerDomain );
                        }
                        catch (Exception ex)
                        {
                            MqEventLog.LogError("Error using Google domains:" + ex );
                        }
                    }
                    MqEventLog.LogInformation("Customer domain:" + customerDomain );


                    //Get organization from domain. Organizations only have an email domain and not a full email,
                    //Add an email prefix for fitting an organization member email address
                    email = customerDomain;
                    // Organizations keep only an email domain, so a bare domain gets "info@" in
                    // front to form an address that the member-email lookup can match.
                    if (!email.Contains("@")) 
                    {
                        email = "info@" + email;
                    }

                    OrganizationAccount organization;
                    organization = _session.Organizations.FindFromMemberEmail(email);
                    if (organization != null)
                    {
                        // An organization found by domain is used as is. Its external ID is not
                        // updated, so the next connection will search by domain again.
                        _organization = organization;

                        MqEventLog.LogWarning("Already linked to the organization:" + organization.Name + 
                            " using the email domain " + customerDomain + " but maybe not using the external customer id: " + customerID + 
                            "\nConsider updating the customer id for faster lookup.", MqEventLog.EventLogLevel.Information);
                    }
                    else
                    {
                        MqEventLog.LogInformation("No organization using the domain:" + customerDomain );

                        // try to get locationID based on gsuite customer data
                        OrganizationAccount account = new OrganizationAccount();
                        account.Email = customerDomain;
                        account.ExternalID = customerID;

                        if (!string.IsNullOrEmpty(countryName))
                        {
                            MqCenCore.VNLocation country = _session.Locations.GetByShortName(countryName);
                            // The country name comes from GetCountryName. The location ID is set
                            // only when that name is not empty.
                            account.LocationID = country.ID;
                        }

                        if (string.IsNullOrEmpty( organizationName ))
                        {
                            // When Google gives no organization name, the name is built from the
                            // domain, so the new account is never created without a name.
                            organizationName = "Organization: " + customerDomain;
                        }
                        account.Name =organizationName;
                        int accountID = _session.Organizations.Create( account );

                        // The new account is re-read by external ID rather than using the returned
                        // ID, so _organization holds the stored record.
                        _organization = _session.Organizations.FindWithExternalID(customerID);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Clears the cached security first, configures the authentication again last
        /// </summary>
        /// <param name="integrationRecID"></param>
        public void Reset( int integrationRecID )
        {
            try
            {
                // Clearing comes first, so the flow rebuilt afterwards cannot reuse the token that
                // was just removed.
                ClearCachedSecurity( integrationRecID );
                ConfigureAuthentication();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex );
            }
        }

        /// <summary>
        /// Google OAuth 2.0 implemented by this point does not allow for revoking or refreshing token so the cached information has to be removed
        /// at the http application level.  cannot force the system to refresh the token with this mechanism.
        /// </summary>
        /// <param name="integrationRecID"></param>
        private void ClearCachedSecurity(int integrationRecID)
        {
            // Removes the stored OAuth token for the rule and drops its cached flow data, so the
            // next OpenDirectoryService has to authorize again.
            GSuiteDataStore securingStore = null;
            try
            {
                if (AuthResources.GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata flowMetadata = AuthResources.GetFlowData(integrationRecID, "", "");

                    if (flowMetadata != null)
                    {
                        // The flow's data store is reused when a cached flow exists, so the token
                        // is cleared from the same store the flow reads.
                        securingStore = (GSuiteDataStore)flowMetadata.Flow.DataStore;
                    }
                }
                if (securingStore == null)
                {
                    // Without a cached flow, a store is created for the record ID so that a token
                    // persisted earlier can still be cleared.
                    securingStore = new GSuiteDataStore(integrationRecID);
                }
                if (securingStore != null)
                {
                    securingStore.ClearToken();
                }
                // for this singleton pattern to work really need to disable authentication.
                AuthResources.ClearFlowData(integrationRecID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError( ex );
            }
        }

        /// <summary>
        /// Builds the file name from the device range and a random number. The random part comes
        /// from Random.Next(100000, 999999), so it is six digits from 100000 to 999998.
        /// </summary>
        private string GetFileName(int startRange, int EndRange )
        {
            var rnd = new Random();
            return CHROMEBOOK_IMPORT_FILE + "_" + startRange + "-" + EndRange + "_" + rnd.Next(100000, 999999) + ".xml";
        }

        /// <summary>
        /// Fetches one page of users for the tenant, at most 100, ordered by given name with the
        /// full projection. It returns null if the request throws.
        /// </summary>
        private Users GetUsersRequest( string pageToken )
        {
            Users usersResp;
            usersResp = null;

            try
            { 
                UsersResource.ListRequest req = DirectoryService.Users.List();
                req.Customer = TenantID;
                req.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
                req.OrderBy = UsersResource.ListRequest.OrderByEnum.GivenName;
                req.Projection = UsersResource.ListRequest.ProjectionEnum.Full;

                // An empty token leaves PageToken unset, which requests the first page.
                if (!string.IsNullOrEmpty(pageToken) )
                {
                    req.PageToken = pageToken;
                }
                usersResp = req.Execute();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return usersResp;
        }

        /// <summary>
        /// Returns the rule's LostOU field. If there is no rule or the read fails, it returns an
        /// empty string.
        /// </summary>
        public string LostOU()
        {
            string lostOU = "";
            try
            {
                lostOU = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return lostOU;
        }


        /// <summary>
        /// Pushes an asset's tag, notes, location and assigned user to its Chrome OS device in
        /// Google. A non-null device in the response counts as success.
        /// </summary>
        public bool UpdateDevice(AssetBase asset)
        {
            bool result = false;

            MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID);
            try
            {
                ChromeOsDevice device = ConvertToDevice(asset);                
                // The device ID comes from the asset's ExternalID, so it must hold Google's device
                // ID for the update to find the device.
                ChromeosdevicesResource.UpdateRequest request = DirectoryService.Chromeosdevices.Update(device, TenantID, device.DeviceId);
                device = request.Execute();  // this is the code that fails at the device is not assigned to the OU.

                if (device != null)
                {
                    result = true;
                }
                else
                {
                    MqEventLog.LogError("Updating device failed");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }


        /// <summary>
        /// Runs one GoogleDeviceActionExecuter for each Google Assets integration rule and returns
        /// true if any of them returned true.
        /// </summary>
        public bool ExecutePendingActions(Controller controller)
        {
            bool result = false;

            try
            {
                VNProject projAssets = _session.Projects.Get( VNProject.ProjTemplate.Assets );
                int[] integrationIDs = GetIntegrationIDs( _session );

                foreach( int integrationID in integrationIDs )
                {
                    GoogleDeviceActionExecuter executor = new GoogleDeviceActionExecuter( this, _session );
                    // The executor call comes before the || result check, so it runs for every
                    // rule even after an earlier rule has already returned true.
                    result = executor.ExecutePendingActions(controller,  integrationID, projAssets) || result;

                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }


            return result;
        }


        /// <summary>
        /// Builds a device holding only the fields to update. Location and user are filled in only
        /// when the asset's value differs from -5555; otherwise they stay null.
        /// </summary>
        private ChromeOsDevice ConvertToDevice(AssetBase asset)
        {
            ChromeOsDevice device = new ChromeOsDevice();
            device.DeviceId = asset.ExternalID;
            device.AnnotatedAssetId = asset.AssetTag;
            device.Notes = asset.Notes;

            VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

            if (asset.Location != -5555)
            {
                MqEventLog.LogInformation("Converting location id:" + asset.Location );
                
                // The stored location ID is turned into its choice text, and an empty result
                // leaves AnnotatedLocation unset.
                string location = projAssets.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location);
                if (!string.IsNullOrEmpty(location))
                {
                    MqEventLog.LogInformation("Converted location id:" + asset.Location + " to :" + location );

                    device.AnnotatedLocation = location;
                }
            }
            if (asset.AllocatedToPerson != -5555)
            {
                MqEventLog.LogInformation("Converting allocated person id:" + asset.AllocatedToPerson );

                UserAccount user = _session.UserAccounts.Get( asset.AllocatedToPerson );
                // The rule names which user field to send as the annotated user. If it is blank or
                // the field is not found, Email_1 of the users project is used.
                string userFieldName = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.UserFieldToMap);

                VNDBUtils.Field fldNetOA = null;

                if (!string.IsNullOrEmpty(userFieldName))
                {
                    fldNetOA = _session.Projects.GetUsersProject().Fields.GetField(userFieldName, true);
                }
                if (fldNetOA == null)
                {
                    fldNetOA = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Email_1);
                }
                // A missing value is passed through MqCenUtils.IfNull before it is written as the
                // annotated user.
                string userEmail = MqCenUtils.IfNull(user.DtsRecUser.GetFieldValue(fldNetOA));
                MqEventLog.LogInformation("Converted allocated person id:" + asset.AllocatedToPerson + " to :" + userEmail );

                device.AnnotatedUser = userEmail;
            }

            return device;            
        }

        /// <summary>
        /// Gets an array of integration rules ids for this particular integration.  the array allows multiple google integrated systems to use same behavior and set of rules.
        /// </summary>
        /// <returns></returns>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
        {
            VNProject projIntegrations = session.Projects.Get(VNProject.ProjTemplate.ImportRuleProject);

            SQLStatementBuilder stmt = new SQLStatementBuilder();
            stmt.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ImportRule.ImportEntityType.Assets);
            stmt.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.Google);

            return projIntegrations.Records.GetIDs(stmt);
        }

        /// <summary>
        /// Builds a Drive service from the directory service's credentials and application name,
        /// then lists up to 10 files and logs their names and IDs.
        /// </summary>
        public void DownloadFile()
        {
            var driveService = new Google.Apis.Drive.v3.DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = DirectoryService.HttpClientInitializer,
                ApplicationName = DirectoryService.ApplicationName
            });


            // Define parameters of request.
            Google.Apis.Drive.v3.FilesResource.ListRequest FileListRequest = driveService.Files.List();

            FileListRequest.PageSize = 10;
            // Limits the Drive response to the next page token and each file's id and name.
            FileListRequest.Fields = "nextPageToken, files(id, name)";

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> Files = FileListRequest.Execute().Files;
            string items = "Files:";

            if (Files != null && Files.Count > 0)
            {
                foreach (Google.Apis.Drive.v3.Data.File file in Files)
                {
                    items = items + file.Name + " "+ file.Id;                    
                }
            }
            else
            {
                items += "No files found.";
            }

            // The file list is logged at the Error level.
            MqUtilsNET.MqEventLog.LogInformation(items, MqEventLog.EventLogLevel.Error);
        }

        /// <summary>
        /// Builds the device list request. Pages of 100 are sorted by serial number in ascending
        /// order, which the resume logic relies on, and the rule's Source_Filter_2 is used as the
        /// search query.
        /// </summary>
        private ChromeosdevicesResource.ListRequest GetDevicesRequest(bool newDevicesOnly)
        {
            // Define parameters of request.
            ChromeosdevicesResource.ListRequest req = DirectoryService.Chromeosdevices.List(TenantID);
            req.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
            req.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            req.Projection =ChromeosdevicesResource.ListRequest.ProjectionEnum.Full;
            req.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.Ascending;

            string query = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Source_Filter_2);

            if (newDevicesOnly)
            {
                // Example: a filter F becomes F AND register:T.., where T is the newest imported
                // enrollment time. The trailing dots leave the range open, so it matches devices
                // registered at T or later.
                query += GetConditionForNewDevices();
            }

            req.Query = query;
            return req;
        }

        private string GetConditionForNewDevices()
        {
            DateTime lastRegistered = this.GetLastEnrollmentTS();
            // The timestamp is formatted as year-month-day, the letter T, then hours, minutes and
            // seconds, with no time zone.
            return " AND register:" + lastRegistered.ToString("yyyy-MM-ddTHH:mm:ss") + "..";
        }


        /// <summary>
        /// Reads the newest Source_Enrollment_Time among assets whose IntegrationSource is this
        /// rule's ID. It selects one row sorted newest first.
        /// </summary>
        private DateTime GetLastEnrollmentTS()
        {
            SQLStatementBuilder stmt = new SQLStatementBuilder();

            stmt.Select(Asset.DtsFields.Source_Enrollment_Time.Name, "tblDts", 1);
            stmt.AddEqualCondition(Asset.DtsFields.IntegrationSource, _importRule.ID );
            stmt.Sort(Asset.DtsFields.Source_Enrollment_Time.Name, OrderDirection.Descending);

            VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            return MqCenUtils.IfNullDate( projAssets.ExecuteScalar(stmt));
        }

        private void BeforeDevicesImport(GoogleDeviceDataConverter googleConverter)
        {
            VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            FieldValueCollection commonValues = new FieldValueCollection(projAssets);
            // This is the IntegrationSource value that GetLastEnrollmentTS filters on, which lets
            // the new-devices query find what this rule imported.
            commonValues.Add(Asset.DtsFields.IntegrationSource, _importRule.ID );
            // The converter is set as its own CustomConverter, and the IntegrationSource value
            // goes into AdditionalFieldValues.
            googleConverter.CustomConverter = googleConverter;
            googleConverter.AdditionalFieldValues = commonValues;
        }

    }
}
