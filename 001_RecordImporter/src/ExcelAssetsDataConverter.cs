/*
 * Rewrites the location and asset type cells of imported asset rows in place, replacing the text a
 * user typed with the matching record ID, so that the asset import that follows receives IDs. Each
 * cell is found through the rule's field mappings, including any that LoadAdditionalMappings added
 * in memory. A value with no match is written back unchanged. Any exception is logged and stops
 * the loop, so rows already converted stay converted.
 */
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
	internal class ExcelAssetsDataConverter : ExcelDataConverter
	{
		public void ConvertAll(DataTable records, VNProject project, ImportRule rule)
		{
			try
			{
				// Modifies the external data
				// ex. convert from VIZOR location database name, to id
				if (records != null)
				{
					foreach (DataRow row in records.Rows)
					{
						// location
						MappedField mappedFieldLoc = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Location.ID).FirstOrDefault();
						if (mappedFieldLoc != null)
						{
							string locValue = row.Get(mappedFieldLoc.ExternalFieldName);
							MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = " + locValue);
							if (locValue != "")
							{
								// Matches the cell against any key of a location. If nothing
								// matches, locValue keeps the original text and is still written
								// back below.
								VNLocation vnLoc = project.Session.Locations.FirstWithAnyKey(locValue);
								if (vnLoc != null)
								{
									locValue = vnLoc.ID.ToString();
									// if loc can be found then adjust the allocated to user
									MappedField mappedFieldUser = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
									if (mappedFieldUser != null)
									{
										string userValue = row.Get(mappedFieldUser.ExternalFieldName);
										// The row is assigned to its location only when the user
										// cell is empty or holds the None macro name. A named user
										// in the file is kept.
										if (userValue == UserMacros.None.Name || String.IsNullOrEmpty(userValue))
										{
											row[mappedFieldUser.ExternalFieldName] = UserAccount.BuiltinUsers.Assigned_to_Location.Name;
										}
									}
								}
								row[mappedFieldLoc.ExternalFieldName] = locValue;
								MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[mappedFieldLoc.ExternalFieldName]));
							}
						}
						// asset type
						MappedField mappedFieldAssetType = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();
						if (mappedFieldAssetType != null)
						{
							MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = " + MqCenUtils.IfNull(row[mappedFieldAssetType.ExternalFieldName]));
							string assetTypeValue = row.Get(mappedFieldAssetType.ExternalFieldName);
							if (assetTypeValue != "")
							{
								// Convert the value to the ID
								AssetType vnAssetType = project.Session.AssetTypes.Get(assetTypeValue);
								if (vnAssetType != null)
								{
									assetTypeValue = vnAssetType.ID.ToString();
								}
							}
							row[mappedFieldAssetType.ExternalFieldName] = assetTypeValue;
							MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = " + MqCenUtils.IfNull(row[mappedFieldAssetType.ExternalFieldName]));
						}
					}

				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}
	}

}
