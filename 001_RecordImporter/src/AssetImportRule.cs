/*
 * Imports asset records into the inventory project. Records come either from DataTable rows, read
 * through the import rule's mapped fields, or from ready AssetBase objects. Each record gets
 * import metadata and the rule's default values. It is then matched against existing assets of the
 * same type by the first unique field that finds one, and the matched asset is updated or a new
 * one is created. Results are added to the counters on ImpRuleDefinition, and two StringBuilder
 * logs of added and synced assets are written to the event log at the end of each Import call.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
	public partial class AssetImportRule
		: IEntityImporter< AssetBase>
	{
		#region Public properties

		/// <summary>
		/// Tsid cenpro session
		/// </summary>
		private MqCensusSessionCore _session;
		/// <summary>
		/// Holds the field mapping, the default values, the unique-field column and the counters
		/// (TotalProcessed, TotalErrors, TotalAdded, TotalSynchronized) that the import steps
		/// update.
		/// </summary>
		public ImportRule ImpRuleDefinition { get; set; }
		public IImportRecordConverter CustomConverter { get; set; }
		#endregion

		/// <summary>
		/// Rebuilt at the start of each Import call. Each added or synced asset appends a line
		/// "id,name,external ID", and both logs go to the event log after the loop.
		/// </summary>
		private StringBuilder _logAssetsImported;
		private StringBuilder _logAssetsSynced;

		/// <summary>
		/// Match keys in priority order: external ID, serial number, then asset tag.
		/// FindExistingAssetID stops at the first key that finds an asset.
		/// </summary>
		private List<int> _uniqueFieldIDs;
		private FieldValueCollection _defValues;
		/// <summary>
		/// Constructor
		/// </summary>
		public AssetImportRule (MqCensusSessionCore session, ImportRule impRuleDefinition)
		{
			ImpRuleDefinition = impRuleDefinition;
			_session = session;
			// _session must already be assigned here, because LoadUniqueFields reads a setting
			// through it.
			_uniqueFieldIDs = this.LoadUniqueFields();
			_projectAssets = session.Projects.Get(VNProject.ProjTemplate.INVENTORY);		
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public AssetImportRule (MqCensusSessionCore session, ImportRule.SourceSystemType sourceType)
		{
			_session = session;
			// Uses the first ASSET rule for the source type, looked up through _session, which is
			// why _session is set first.
			this.ImpRuleDefinition = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.ASSET, sourceType, _session);
			_uniqueFieldIDs = this.LoadUniqueFields();
			_projectAssets = session.Projects.Get(VNProject.ProjTemplate.INVENTORY);		
		}

		private List<int> LoadUniqueFields()
		{
			List<int> uniqueFields = new List<int>();
			uniqueFields.Add(Asset.DtsFields.ExternalID_Excel.ID);
			uniqueFields.Add(Asset.DtsFields.SerialNumber.ID);
			// A setting value of 1 means asset tags are reused, so a tag cannot identify one asset
			// and is left out. Any other value, 0 included, keeps the tag as a key.
			if (_session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.INVENTORY_ASSETTAG_WILLBE_REUSED) != 1)
			{
				uniqueFields.Add(Asset.DtsFields.AssetTag.ID);				
			}
			return uniqueFields;
		}

		/// <summary>
		/// Import records
		/// </summary>
		/// <param name="records">Records to process</param>
		public void Import(DataTable records)
		{
			try
			{
				// Without an inventory project nothing is read or counted.
				if (_projectAssets != null)
				{
					VNProject projectPeople = _session.Projects.Get(VNProject.ProjTemplate.PEOPLE_AND_EXTERNAL_ORG);
					// Default values are read once per call and passed to each record of the
					// batch.
					FieldValueCollection defaultValues = this.ImpRuleDefinition.GetDefaultValues(this._projectAssets);
					_logAssetsImported = new StringBuilder("Imported Assets:\n");
					_logAssetsSynced = new StringBuilder("Synchronized Assets:\n");

					foreach (DataRow record in records.Rows)
					{
						// Wraps the raw row with the rule's mapped fields so values can be read by
						// census field. An exception here is outside ImportAsset's handler, so it
						// ends the whole batch in the catch below.
						MappedDataRow mappedRecord = new MappedDataRow(this.ImpRuleDefinition.MappedFields, record);
						ImportAsset(mappedRecord, defaultValues);
					}

					MqEventLog.LogInformation("Imported: " + _logAssetsImported.ToString() + "\nSynced: " + _logAssetsSynced.ToString(), MqEventLog.EventLogLevel.LOW);
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
		}

		/// <summary>
		/// Same flow as the DataTable overload, for assets already built by a caller. ExternalID,
		/// AssetType and AdditionalData should be filled as SetAssetDataFromDataRow would fill
		/// them.
		/// </summary>
		public void Import(List<AssetBase> assetsToImport)
		{
			try
			{
				if (_projectAssets != null)
				{
					VNProject projectPeople = _session.Projects.Get(VNProject.ProjTemplate.PEOPLE_AND_EXTERNAL_ORG);
					FieldValueCollection defaultValues = this.ImpRuleDefinition.GetDefaultValues(this._projectAssets);
					_logAssetsImported = new StringBuilder("Imported Assets:\n");
					_logAssetsSynced = new StringBuilder("Synchronized Assets:\n");

					foreach (AssetBase assetToImport in assetsToImport)
					{
						ImportAsset(assetToImport, defaultValues);
					}

					MqEventLog.LogInformation("Imported: " + _logAssetsImported.ToString() + "\nSynced: " + _logAssetsSynced.ToString(), MqEventLog.EventLogLevel.LOW);
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
		}

		/// <summary>
		/// to find out if the asset exists in the census
		/// </summary>
		/// <param name="assetToCheck"></param>
		/// <returns></returns>
		private int FindExistingAssetID(AssetBase assetToCheck)
		{
			// Zero means no match, and it is also the result when the asset type is missing, so
			// such records are created rather than updated. A lookup that throws is passed on, so
			// the record counts as an error instead of being created again.
			int assetID = 0;
			try
			{
				AssetCollection assets = new AssetCollection(this._projectAssets);
				string query= "";

				// Without a positive asset type the loop is skipped and 0 is returned. Otherwise
				// the query limits each lookup to assets of the same type, e.g. "<type field>=5",
				// so a serial number shared across two types does not match.
				if (assetToCheck.AssetType > 0)
				{
					query = String.Concat(Asset.DtsFields.AssetType.Name, "=", assetToCheck.AssetType);
					foreach ( int uniqueFieldID in this._uniqueFieldIDs)
					{

						if (this._projectAssets.Fields.Exists(uniqueFieldID))
						{
							Field uniqueField = this._projectAssets.Fields.GetField(uniqueFieldID);
							string value = "";
							Int32 valueID = 0;
							// A value held in AdditionalData wins. Only serial number and asset
							// tag fall back to the asset's own properties, so the external ID key
							// is used only when it is in AdditionalData.
							if (assetToCheck.AdditionalData.Exists(uniqueField, ref valueID))
							{
								value = assetToCheck.AdditionalData.GetValueS(uniqueField);
							}
							else
							{
								if (uniqueFieldID == Asset.DtsFields.SerialNumber.ID)
								{
									value = assetToCheck.SerialNumber;
								}  
								if (uniqueFieldID == Asset.DtsFields.AssetTag.ID) 
								{
									value = assetToCheck.AssetTag;  
								}
							}
							if (!string.IsNullOrEmpty(value))
							{
								// Example: the external ID is empty and serial "SN1" is found as
								// asset 42. The result is 42 and the asset tag is never queried. A
								// result of 0 or less moves on to the next key.
								int tempassetID = assets.GetAssetID(uniqueField.Name, value, query);
								if (tempassetID >0)
								{
									assetID = tempassetID;
									MqEventLog.LogInformation("Match for asset with query: " + uniqueField.Name + "=" + value + "," + query + "? asset id:" + assetID, MqEventLog.EventLogLevel.HIGH);
									break;
								}									
							}							
						}					
					}
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
				throw;
			}

			return assetID;
		}

		private void ImportAsset(MappedDataRow assetRecord, FieldValueCollection defaultValues)
		{
			try
			{

				// A null row is skipped without being counted.
				if (assetRecord != null)
				{
					AssetBase assetToImport = new AssetBase();
					// Row data is copied first. If this throws, the catch below counts the row
					// once and the inner ImportAsset is never reached, so nothing is counted
					// twice.
					SetAssetDataFromDataRow(assetToImport, assetRecord, defaultValues);

					ImportAsset(assetToImport, defaultValues);
				}
			}
			catch (Exception exc)
			{
				// A row whose data could not be read is counted as a failed record.
				MqEventLog.LogError(exc);
				this.ImpRuleDefinition.TotalProcessed++;
				this.ImpRuleDefinition.TotalErrors += 1;
			}
		}
		private void ImportAsset(AssetBase assetToImport, FieldValueCollection defaultValues)
		{
			try
			{
				if (assetToImport != null)
				{
					// Metadata and defaults are merged into AdditionalData before the lookup, so
					// they take part both in matching and in the later update or create.
					SetAssetData_AllConnectors(assetToImport, defaultValues);

					MqEventLog.LogInformation("Looking for an existing asset with tSID:" + assetToImport.ExternalID);
					Asset assetToUpdate = FindExistingAssetMatch(assetToImport);

					this.ImpRuleDefinition.LogInformation("Importing Asset - Serial Number: " + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.SerialNumber) + ", Asset Tag: " + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.AssetTag));

					// A matched asset is updated in place. No match, including the 0 returned for
					// a missing asset type, leads to CreateAsset.
					if (assetToUpdate != null)
					{
						UpdateAsset(assetToImport, assetToUpdate);
					}
					else
					{
						CreateAsset(assetToImport);
					}

					// The record counts as processed even when Update or Create reported failure;
					// those paths add the error themselves. A thrown exception is counted once by
					// the catch instead.
					this.ImpRuleDefinition.TotalProcessed++;
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
				this.ImpRuleDefinition.TotalProcessed++;
				this.ImpRuleDefinition.TotalErrors += 1;
			}
		}

		/// <summary>
		/// Looks for record match inside the census using custom rules
		/// </summary>
		/// <param name="assetToImport">Record from external system</param>
		/// <returns>Census asset matching the rules</returns>
		private Asset FindExistingAssetMatch(AssetBase assetToImport)
		{
			Asset assetToUpdate = null;
			try
			{
				int assetID = this.FindExistingAssetID(assetToImport);
				
				if (assetID > 0)
				{
					// Loads the census asset with the matched ID; 0 leaves null, so the caller
					// creates a new asset.
					assetToUpdate = new Asset(this._projectAssets, assetID);
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
				throw;
			}
			return assetToUpdate;
		}

		private void SetAssetDataFromDataRow(AssetBase assetToImport, MappedDataRow assetRecord, FieldValueCollection defaultValues)
		{
			try
			{
				assetToImport.ExternalID = assetRecord.Get(Asset.DtsFields.ExternalID);
				// Matching uses this AssetType property, but CreateAsset reads the asset type from
				// AdditionalData, so the mapping must supply it there as well.
				assetToImport.AssetType = assetRecord.GetL(Asset.DtsFields.AssetType);
				if (string.IsNullOrEmpty(assetToImport.ExternalID))
				{
					// With no mapped external ID, the raw row's value in the rule's unique-field
					// column is used.
					assetToImport.ExternalID = assetRecord.VNDataRow.Get(this.ImpRuleDefinition.UniqueFields); // unqueid is external id
				}
				
				// A new collection bound to the inventory project replaces any earlier data, then
				// is filled from the raw row through the mapped fields.
				assetToImport.AdditionalData = new FieldValueCollection(_projectAssets);
				assetToImport.AdditionalData.Load(assetRecord.VNDataRow, this.ImpRuleDefinition.MappedFields);			
			}
			catch (Exception exc)
			{
				// A half-filled asset is not imported: the caller counts the record as an error.
				MqEventLog.LogError(exc);
				throw;
			}
		}

		private void SetAssetData_AllConnectors(AssetBase assetToImport, FieldValueCollection defaultValues)
		{
			try
			{
				if (assetToImport.AdditionalData == null)
					assetToImport.AdditionalData = new FieldValueCollection(_projectAssets);
				// The date and time fields both get the current local time. Source type and rule
				// name record where the asset came from.
				assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
				assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);
				assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, this.ImpRuleDefinition.ImportSource);
				assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, this.ImpRuleDefinition.Name);
				assetToImport.AdditionalData.Add(defaultValues.List);
			}
			catch (Exception exc)
			{
				// A failure here is only logged. The record still goes on to matching and import,
				// possibly without metadata or defaults.
				MqEventLog.LogError(exc);
			}
		}

		private void UpdateAsset(AssetBase assetToImport, Asset assetToUpdate)
		{
			string logMessage = "";
			// Update reports success as a bool. False counts as an error without an exception, and
			// the message reaches the rule log in both cases.
			if (assetToUpdate.Update(assetToImport.AdditionalData))
			{
				logMessage = "Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] synchronized with external ID: " + assetToImport.ExternalID;
				this.ImpRuleDefinition.TotalSynchronized += 1;
				_logAssetsSynced.Append(String.Concat(assetToUpdate.ID, ",", assetToImport.Name,",", assetToImport.ExternalID,"\n"));
				MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.HIGH);
			}
			else
			{
				this.ImpRuleDefinition.TotalErrors += 1;

				logMessage = "Failed to synchronize asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID;
				MqEventLog.LogWarning(logMessage, MqEventLog.EventLogLevel.LOW);
			}
			this.ImpRuleDefinition.LogInformation(logMessage);
		}

		private void CreateAsset(AssetBase assetToImport)
		{
			string logMessage = "";
			AssetCreator assetCreator = new AssetCreator(this._projectAssets);
			int assetTypeID = 0;
			
			// The type is read from the field data, not from AssetType. A missing field or a value
			// of 0 or less stops creation and counts an error.
			FieldValue assetTypeField =  assetToImport.AdditionalData.Get(Asset.DtsFields.AssetType);
			
			if (assetTypeField != null) 
				assetTypeID = assetTypeField.ValueL;

			if (assetTypeID > 0)
			{
				// Create returns the new asset's ID; 0 or less is taken as failure.
				int assetID = assetCreator.Create(assetTypeID, assetToImport.AdditionalData);
				if (assetID > 0)
				{
					this.ImpRuleDefinition.TotalAdded += 1;
					logMessage = "Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] added with external ID: " + assetToImport.ExternalID;
					MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.HIGH);
					_logAssetsImported.Append(String.Concat(assetID,",", assetToImport.Name,",", assetToImport.ExternalID,"\n"));
				}
				else
				{
					this.ImpRuleDefinition.TotalErrors += 1;
					logMessage = "Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID;
					MqEventLog.LogWarning(logMessage, MqEventLog.EventLogLevel.LOW);
				}
			}
			else
			{
				this.ImpRuleDefinition.TotalErrors += 1;
				logMessage = "Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID + " because there was no asset type specified";
				MqEventLog.LogWarning(logMessage, MqEventLog.EventLogLevel.LOW);
			}

			this.ImpRuleDefinition.LogInformation(logMessage);
		}

		public bool InitializeImport()
		{
			// Always returns true once the rule has prepared its import.
			this.ImpRuleDefinition.InitializeImport();

			return true;
		}

		public void FinalizeImport()
		{

			this.ImpRuleDefinition.FinalizeImport();
		}



	}
}
