/*
 * Runs the scheduled imports that read spreadsheet files. For each rule that is due, it lists the
 * .xlsx, .xls and .csv files in that rule's folder and reads each file into a DataTable. It then
 * adds any missing column mappings, converts cell values, and passes the table to the user or
 * asset import rule, between one InitializeImport and one FinalizeImport call per rule. Each rule
 * runs inside its own try/catch, so a failing rule is logged and the next rule still runs. The
 * readers log their errors and return null, and a null table is skipped.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;

using MqCenCore;
using MqUtilsNET;
using MqHRITActionExec;
using VNDBUtils;
using ExcelDataReader;

namespace RecordImporter
{
	public class ExcelImporter
	{
		private const string EXT_XLSX = ".xlsx";
		private const string EXT_XLS = ".xls";
		private const string EXT_CSV = ".csv";
		private MqCensusSessionCore _session;
        public ExcelImporter(MqCensusSessionCore session)
		{
			_session = session;
		}

		public async void ImportUsers()
		{
			foreach (ImportRule rule in _session.ImportRules.Where(r => r.IsTimeToRun()))
			{
				try
				{
					VNProject vnUsersProject = _session.Projects.GetByID(ImportRule.Users.GID);
					MappedDataRow.Initialize(false);
					string resultSummary = rule.Name
						+ "\n\n" + "Started: " + MqCenUtils.IfNull(rule.LastRun.StartTime)
						+ "\n\n" + "Finished: " + MqCenUtils.IfNull(rule.LastRun.EndTime)
						+ "\n\n" + "Error: {ErrorCount}"
						+ "\n\n";
					// GetFolderFiles returns null when the folder is missing or holds no matching
					// files. In that case the rule is skipped without calling InitializeImport or
					// FinalizeImport.
					VNAttachmentCollection impFiles = GetFolderFiles(vnUsersProject, rule);
					if (impFiles != null)
					{
						UserImportRule userRule = new UserImportRule(_session, rule);
						rule.InitializeImport();
						foreach (VNAttachment impFile in impFiles)
						{
							// read the data into a dataset
							DataTable userData = GetSrcData(impFile, true);
							new ExcelUsersDataConverter().LoadAdditionalMappings(userData, vnUsersProject, rule);
							new ExcelUsersDataConverter().ConvertOUGroups(userData, _session, rule);
							if (userData != null)
							{
								resultSummary += "\n\n" + "Total rows to import: " + userData.Rows.Count;
								MqEventLog.LogInformation(rule.Name);
								userRule.Import(userData, null);
							}
						}
						rule.FinalizeImport();
					}
				}
				catch (Exception ex)
				{
					MqEventLog.LogError(ex);
				}
			}
		}

		public async void ImportAssets()
		{
			foreach (ImportRule rule in _session.ImportRules.Where(r => r.IsTimeToRun()))
			{
				try
				{
					VNProject vnAssetsProject = _session.Projects.GetByID(ImportRule.Assets.GID);
					string resultSummary = rule.Name
						+ "\n\n" + "Started: " + MqCenUtils.IfNull(rule.LastRun.StartTime)
						+ "\n\n" + "Finished: " + MqCenUtils.IfNull(rule.LastRun.EndTime)
						+ "\n\n" + "Error: {ErrorCount}"
						+ "\n\n";
					VNAttachmentCollection impFiles = GetFolderFiles(vnAssetsProject, rule);
					if (impFiles != null)
					{
						AssetImportRule assetRule = new AssetImportRule(_session, rule);
						assetRule.InitializeImport();
						foreach (VNAttachment impFile in impFiles)
						{
							// read the data into a dataset
							DataTable assetData = GetSrcData(impFile, false);
                            // Mappings must be added first, because ConvertAll looks up columns
                            // through rule.MappedFields. Both calls return without doing anything
                            // when assetData is null.
                            new ExcelAssetsDataConverter().LoadAdditionalMappings(assetData, vnAssetsProject, rule);
                            new ExcelAssetsDataConverter().ConvertAll(assetData, vnAssetsProject, rule);

							if (assetData != null)
							{
								MqEventLog.LogInformation(rule.Name);
								assetRule.Import(assetData);
							}
						}
						// Runs once per rule, after all files in the folder have been imported.
						assetRule.FinalizeImport();
					}
				}
				catch (Exception ex)
				{
					MqEventLog.LogError(ex);
				}
			}
		}

		/// <summary>
		/// Picks the reader by file extension, ignoring case. Only attachments whose Source is
		/// FilePath are read. Any other source or extension returns null. Trimming applies only
		/// when a table was read.
		/// </summary>
		private DataTable GetSrcData(VNAttachment file, bool trimValues)
		{
			DataTable userSourceData = null;

			// Files
			try
			{
				if (file.Source == AttachmentSource.FilePath)
				{
					if (file.Name.EndsWith(EXT_XLSX, StringComparison.OrdinalIgnoreCase))
					{
						userSourceData = GetSrcData_xlsx(file);
					}
					else if (file.Name.EndsWith(EXT_XLS, StringComparison.OrdinalIgnoreCase))
					{
						userSourceData = GetSrcData_xls(file);
					}
					else if (file.Name.EndsWith(EXT_CSV, StringComparison.OrdinalIgnoreCase))
					{
						userSourceData = GetSrcData_csv(file);
					}
				}

				// clean up
				if (userSourceData != null)
				{
					if (trimValues)
					{
						userSourceData.TrimAllValues();
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return userSourceData;
		}

		private DataTable GetSrcData_xlsx(VNAttachment file)
		{
			DataTable data = null;

			try
			{
				// The full path is resolved through the import-files configuration field.
				// ExcelDataReader opens both .xlsx and .xls workbooks from the stream.
				using var stream = File.Open(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), FileMode.Open, FileAccess.Read);
				using var reader = ExcelReaderFactory.CreateReader(stream);
				// UseHeaderRow turns the first sheet row into column names. Those names are what
				// MappedField.ExternalFieldName is matched against.
				var dataSetConfig = new ExcelDataSetConfiguration()
				{
					ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
					{
						UseHeaderRow = true
					}
				};
				var dataSet = reader.AsDataSet(dataSetConfig);
				if (dataSet != null)
				{
					// Only the first worksheet is imported; other sheets are ignored.
					data = dataSet.Tables[0];
				}
				stream.Close();

			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return data;
		}

		private DataTable GetSrcData_xls(VNAttachment file)
		{
			DataTable userTable = null;
			try
			{
				using OleDbConnection MyConnection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file.Path(ConfigurationItem.DtsFields.ImportFiles.GID) + ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\"");
				MyConnection.Open();
                string workbookName = "Sheet1$";
                // Takes the first table name the provider lists. The Sheet1$ default is used only
                // when no schema table comes back.
                var schema = MyConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if (schema != null && schema.Rows.Count >= 0)
                {
                    workbookName = schema.Rows[0]["TABLE_NAME"].ToString();
                }
                OleDbDataAdapter MyCommand = new OleDbDataAdapter(
					"SELECT * FROM [" + workbookName + "]",
					MyConnection);
				userTable = new DataTable();
				userTable.Locale = System.Globalization.CultureInfo.CurrentCulture;
				MyCommand.Fill(userTable);
				MyConnection.Close();
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
				// Returns null after a failure, so a partly filled table is never imported.
				userTable = null;
			}
			return userTable;
		}

		private DataTable GetSrcData_csv(VNAttachment file)
		{
			DataTable userTable = null;
			try
			{
				userTable = CSV.CSVFileToDataSet(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), true);
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
			return userTable;
		}


		/// <summary>
		/// Each rule has its own folder. A placeholder attachment with the rule's ID resolves the
		/// folder path under the import-files base path.
		/// </summary>
		private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
		{
			// the import files will be kept in a predefined place
			// look in that folder for the excel files
			VNAttachmentCollection attachments = null;
			try
			{
				string[] fileExts = new string[] { EXT_XLSX, EXT_XLS, EXT_CSV };
				VNAttachment dummy = new VNAttachment(project);
				dummy.ID = rule.ID;
				string attachmentsDir = dummy.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
				if (Directory.Exists(attachmentsDir))
				{
					MqEventLog.LogInformation("GetFolderFiles looking for files in " + attachmentsDir);

					foreach (string fileExt in fileExts)
					{
						foreach (string file in Directory.GetFiles(attachmentsDir, "*" + fileExt))
						{
							// On Windows, the "*.xls" pattern also matches .xlsx files, because a
							// three-character extension in a pattern matches longer extensions
							// that begin with it. This exact check stops a workbook named a.xlsx
							// from being added a second time during the .xls pass.
							if (!String.Equals(Path.GetExtension(file), fileExt, StringComparison.OrdinalIgnoreCase))
							{
								continue;
							}
							dummy = new VNAttachment(project);
							// Name holds the full path. GetSrcData tests its suffix, and file.Path
							// resolves it later.
							dummy.Name = file;
							dummy.Source = AttachmentSource.FilePath;
							MqEventLog.LogInformation("Found " + file);
							// The collection is created only when the first file is found, so a
							// null result means no files were found.
							if (attachments == null)
							{
								attachments = new VNAttachmentCollection(project);
							}
							attachments.Add(dummy);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return attachments;
		}

		/// <summary>
		/// Walks the rows from last to first and deletes those to skip. Going backwards keeps the
		/// remaining indices valid. Rows are dropped once 5000 have been kept, and also when an
		/// existing account has the row's Excel external ID and a Location other than -5555. With
		/// 6000 rows and no matches, rows 1000 to 5999 are kept and rows 0 to 999 are deleted.
		/// </summary>
		private void FixDataSet(DataTable userData, ImportRule ImpRuleDefinition)
		{
			int removedRows = 0;
			int maxRowsAtOnce = 5000;
			int rowsToImport = 0;
			for (int i = userData.Rows.Count - 1; i >= 0; i--)
			{
				bool deleteRow = false;
				string xID = "";
				if (rowsToImport >= maxRowsAtOnce)
				{
					deleteRow = true;
				}
				else
				{
					DataRow dr = userData.Rows[i];
					MappedDataRow mappedRow = new MappedDataRow(ImpRuleDefinition.MappedFields, dr);
					xID = mappedRow.Get(UserAccount.DtsFields.ExternalID_Excel);
					UserAccount userAccount = _session.UserAccounts.FirstWithExternalID_Excel(xID);
					if (userAccount != null && userAccount.Location != -5555)
					{
						MqEventLog.LogInformation("User with external id " + xID + " will NOT be imported, rows removed: " + removedRows + "\nTo import:" + rowsToImport, MqEventLog.EventLogLevel.Minimal);
						deleteRow = true;
					}
				}
				if (deleteRow)
				{
					userData.Rows[i].Delete();
					removedRows += 1;
				}
				else
				{
					rowsToImport += 1;
				}
			}
			// Commits the Delete calls so that the marked rows leave the table.
			userData.AcceptChanges();
		}
	}
}
