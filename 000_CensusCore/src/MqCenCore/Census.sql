-- The census schema. It is run on every open of a census, so every statement may run again.
CREATE TABLE IF NOT EXISTS tblUser (nID INTEGER PRIMARY KEY, UserName TEXT, First_Name TEXT, Last_Name TEXT, Email_1 TEXT,
  Category TEXT, Groups TEXT, Authentication TEXT, Can_Log_In TEXT, ExternalID TEXT, ExternalID_PowerSchool TEXT,
  ExternalID_Excel TEXT, Organizational_Unit TEXT, Location TEXT, Supervisor TEXT, Organization TEXT, Department TEXT,
  JobTitle TEXT, Homeroom_Teacher TEXT, Last_Imported_Date TEXT, Last_Imported_Time TEXT, PictureURL TEXT, Password TEXT);
CREATE TABLE IF NOT EXISTS tblDts (nID INTEGER PRIMARY KEY, Name TEXT, AssetType TEXT, AssetTypeFull TEXT, SerialNumber TEXT,
  AssetTag TEXT, ExternalID TEXT, ExternalID_Excel TEXT, Location TEXT, Allocated_To_Person TEXT, Manufacturer TEXT,
  Organizational_Unit TEXT, IntegrationSource TEXT, Source_Enrollment_Time TEXT, ToDoActions TEXT, Notes TEXT,
  Last_Imported_Date TEXT, Last_Imported_Time TEXT, Source_Type TEXT, Source_Name TEXT);
CREATE TABLE IF NOT EXISTS tblConfig (nID INTEGER PRIMARY KEY, Name TEXT, Enabled TEXT, Type TEXT, SourceType TEXT,
  ImportSource TEXT, ClientID TEXT, SecretKey TEXT, ServiceURL TEXT, TenantID TEXT, UniqueFields TEXT, ImportAuthType TEXT,
  IntervalInMinutes TEXT, LastRunStart TEXT, LastRunEnd TEXT, Total_Processed TEXT, Total_Synchronized TEXT,
  Total_Errors TEXT, Total_Added TEXT, RunLog TEXT, ResumePoint TEXT, ImportFiles TEXT, TypesToImport_PowerSchool TEXT,
  AddAssetsFields TEXT, AddAssetsUniqueFields TEXT, SyncUsers TEXT, LostOU TEXT, UserFieldToMap TEXT, Source_Filter_2 TEXT);
CREATE TABLE IF NOT EXISTS tblMappedField (nID INTEGER PRIMARY KEY, RuleID INTEGER, ExternalFieldName TEXT, FieldID INTEGER,
  CreateChoiceValIfMissing INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS tblDefaultValue (nID INTEGER PRIMARY KEY, RuleID INTEGER, FieldID INTEGER, DefaultValue TEXT);
CREATE TABLE IF NOT EXISTS tblMappedGroup (nID INTEGER PRIMARY KEY, RuleID INTEGER, ExternalName TEXT, InternalName TEXT);
CREATE TABLE IF NOT EXISTS tblChoice (nID INTEGER PRIMARY KEY, FieldID INTEGER, Name TEXT, Alias TEXT);
CREATE TABLE IF NOT EXISTS tblLocation (nID INTEGER PRIMARY KEY, ParentID INTEGER, Level INTEGER, ShortName TEXT, FullName TEXT,
  Country TEXT, City TEXT, Building_School TEXT, Floor TEXT);
CREATE TABLE IF NOT EXISTS tblOrganization (nID INTEGER PRIMARY KEY, Name TEXT, ExternalID TEXT, Email TEXT, LocationID INTEGER);
CREATE TABLE IF NOT EXISTS tblSetting (Name TEXT PRIMARY KEY, Value TEXT);
