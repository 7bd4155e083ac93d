-- The sample census: settings, choices, a small location tree, the admin user and one import rule per source.
-- Run after 000_CensusCore/src/MqCenCore/Census.sql (setup.sh does both). Rule IDs are fixed:
--   10 Excel users, 11 Excel assets, 12 Azure AD users, 13 PowerSchool users, 14 Google (people), 15 Google (devices).
-- Field IDs are those of UserAccount.DtsFields (100-121) and Asset.DtsFields (200-219).

INSERT INTO tblSetting (Name, Value) VALUES
  ('UserMatchMacros', 'email_1,PersonID;ExternalID'),
  ('Enable_GoogleIntegration', '1'),
  ('SSOAutoCreateUser', '1'),
  ('INVENTORY_ASSETTAG_WILLBE_REUSED', '0');

-- The admin user; the password "secret" as SHA-256 hex.
INSERT INTO tblUser (nID, UserName, First_Name, Last_Name, Email_1, Can_Log_In, Password) VALUES
  (1, 'admin', 'Census', 'Administrator', 'admin@riverside.example', '1', '2bb80d537b1da3e38bd30361aa855686bde0eacd7162fef6a25fe97bf527a25b');

-- Asset types (AssetType, 202) and departments (Department, 116).
INSERT INTO tblChoice (nID, FieldID, Name, Alias) VALUES
  (1, 202, 'Laptop', 'Notebook'),
  (2, 202, 'Chromebook', NULL),
  (3, 202, 'Projector', NULL),
  (4, 202, 'Printer', NULL),
  (11, 116, 'Administration', NULL),
  (12, 116, 'Science', NULL),
  (13, 116, 'Mathematics', 'Math'),
  (14, 116, 'IT', 'Information Technology');

-- Country, city and the district office; the PowerSchool import adds the schools, grades and homerooms under them.
INSERT INTO tblLocation (nID, ParentID, Level, ShortName, FullName, Country, City, Building_School, Floor) VALUES
  (1, 0, 1, 'USA', 'USA', NULL, NULL, NULL, NULL),
  (2, 1, 2, 'Riverside', 'USA \ Riverside', 'USA', NULL, NULL, NULL),
  (3, 2, 3, 'District Office', 'USA \ Riverside \ District Office', 'USA', 'Riverside', NULL, NULL);

-- Row 1: the import settings (what the PowerSchool import brings in).
INSERT INTO tblConfig (nID, Name, TypesToImport_PowerSchool) VALUES (1, 'Import settings', 'Students;Staff');

-- Type: 1 users, 2 assets. SourceType: 1 Excel, 2 Azure AD, 3 PowerSchool, 4 Google.
-- ImportSource: 1 Excel, 2 PowerSchool, 3 Azure AD, 4 Google. ImportAuthType: 0 none, 1 password, 2 Google, 3 Azure AD.
-- IntervalInMinutes 0: due on every run of the import service.
INSERT INTO tblConfig (nID, Name, Enabled, Type, SourceType, ImportSource, ClientID, SecretKey, ServiceURL, TenantID, UniqueFields,
    ImportAuthType, IntervalInMinutes, SyncUsers, LostOU, UserFieldToMap) VALUES
  (10, 'Staff spreadsheet', '1', '1', '1', '1', NULL, NULL, NULL, NULL, 'Employee ID', '1', '0', NULL, NULL, NULL),
  (11, 'Asset spreadsheet', '1', '2', '1', '1', NULL, NULL, NULL, NULL, 'Serial', '0', '0', NULL, NULL, NULL),
  (12, 'Azure AD staff', '1', '1', '2', '3', '3b9e6c1a-52f4-4d8e-9a07-6e1f2b8c4d5a', 'sample-secret-Qx7~pL2', 'http://127.0.0.1:8085',
    'riverside.example', 'id', '3', '0', NULL, NULL, NULL),
  (13, 'PowerSchool district', '1', '1', '3', '2', NULL, 'ps-sample-token-7f3c2a91', 'http://127.0.0.1:8085/', NULL, 'id', '2', '0', NULL, NULL, NULL),
  (14, 'Google Workspace', '1', '1', '4', '4', 'sample-client.apps.example', 'sample-client-secret', NULL, 'C01abc23d', 'id', '2', '0',
    '1', '/Lost', 'Email_1');

INSERT INTO tblMappedField (RuleID, ExternalFieldName, FieldID, CreateChoiceValIfMissing) VALUES
  -- Staff spreadsheet (users.csv); its other columns are mapped on the fly by field name.
  (10, 'Employee ID', 111, 0),
  (10, 'User Name', 101, 0),
  (10, 'First Name', 102, 0),
  (10, 'Last Name', 103, 0),
  (10, 'Email', 104, 0),
  (10, 'OU', 112, 0),
  (10, 'Groups', 106, 0),
  (10, 'Department', 116, 1),
  -- Asset spreadsheet (assets.csv); Manufacturer is mapped on the fly.
  (11, 'Asset ID', 207, 0),
  (11, 'Name', 201, 0),
  (11, 'Type', 202, 0),
  (11, 'Serial', 204, 0),
  (11, 'Asset Tag', 205, 0),
  (11, 'Location', 208, 0),
  -- Azure AD: Graph user properties.
  (12, 'id', 109, 0),
  (12, 'userPrincipalName', 101, 0),
  (12, 'givenName', 102, 0),
  (12, 'surname', 103, 0),
  (12, 'mail', 104, 0),
  (12, 'jobTitle', 117, 1),
  (12, 'department', 116, 1),
  (12, 'manager', 114, 0),
  (12, 'companyName', 115, 1),
  -- PowerSchool: student and staff properties (dotted names read nested ones). The staff type becomes the
  -- category; the homeroom (else the grade) becomes the location; EXT.<table>.<field> reads a student extension.
  (13, 'id', 110, 0),
  (13, 'student_username', 101, 0),
  (13, 'teacher_username', 101, 0),
  (13, 'admin_username', 101, 0),
  (13, 'name.first_name', 102, 0),
  (13, 'name.last_name', 103, 0),
  (13, 'contact_info.email', 104, 0),
  (13, 'emails.work_email', 104, 0),
  (13, 'school_affiliations.school_affiliation.type', 105, 0),
  (13, 'schedule_setup.home_room', 113, 0),
  (13, 'school_enrollment.grade_level', 113, 0),
  (13, 'EXT.u_student_profile.photo_url', 121, 0),
  -- Google: directory users.
  (14, 'id', 109, 0),
  (14, 'primaryEmail', 101, 0),
  (14, 'primaryEmail', 104, 0),
  (14, 'name.givenName', 102, 0),
  (14, 'name.familyName', 103, 0),
  (14, 'orgUnitPath', 112, 0),
  (14, 'groups', 106, 0),
  (14, 'locations', 113, 0);

INSERT INTO tblDefaultValue (RuleID, FieldID, DefaultValue) VALUES
  (10, 113, '3'),
  (10, 115, 'Riverside Unified School District'),
  (11, 215, 'Imported from the asset spreadsheet'),
  (11, 208, '3'),
  (12, 113, '3'),
  (13, 108, '1'),
  (14, 108, '1');

INSERT INTO tblMappedGroup (RuleID, ExternalName, InternalName) VALUES
  (10, '/Staff', 'Employees'),
  (10, '/Staff/IT', 'IT Staff'),
  (10, '/Teachers', 'Teachers'),
  (12, 'All Staff', 'Employees'),
  (12, 'IT Department', 'IT Staff'),
  (14, '/Students', 'Students'),
  (14, '/Staff', 'Teachers');

-- Rule 15: the ChromeOS devices of the same Google customer (device sync and device actions work on Google asset rules),
-- two of its Chromebooks with an action waiting to be sent to Google, and a location for the directory users' area.
INSERT INTO tblConfig (nID, Name, Enabled, Type, SourceType, ImportSource, ClientID, SecretKey, TenantID, ImportAuthType, IntervalInMinutes,
    LostOU, UserFieldToMap) VALUES
  (15, 'Google Workspace devices', '1', '2', '4', '4', 'sample-client.apps.example', 'sample-client-secret', 'C01abc23d', '2', '0', '/Lost', 'Email_1');
INSERT INTO tblDts (Name, AssetType, SerialNumber, ExternalID, IntegrationSource, ToDoActions) VALUES
  ('Chromebook SN2000B', '2', 'SN2000B', 'dev-0002', '15', 'retiring_device'),
  ('Chromebook SN4000D', '2', 'SN4000D', 'dev-0004', '15', 'Disable');
INSERT INTO tblLocation (nID, ParentID, Level, ShortName, FullName, Country, City, Building_School, Floor) VALUES
  (4, 2, 3, 'Main Office', 'USA \ Riverside \ Main Office', 'USA', 'Riverside', NULL, NULL);

-- Add-asset settings: the asset fields offered (choice ID = asset field ID) and, in row 32, the chosen ones.
INSERT INTO tblChoice (nID, FieldID, Name) VALUES
  (201, 323, 'Name'), (204, 323, 'Serial Number'), (205, 323, 'Asset Tag'), (208, 323, 'Location'),
  (203, 324, 'Asset Type'), (206, 324, 'External ID');
INSERT INTO tblConfig (nID, Name, AddAssetsFields, AddAssetsUniqueFields) VALUES
  (32, 'Add assets to the census', 'Name;Serial Number;Location', 'Asset Type');
