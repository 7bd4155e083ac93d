using System;
using System.Data;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
	/// <summary>
	/// Base converter; the assets and users converters inherit its mapping step.
	/// </summary>
	internal class ExcelDataConverter
	{
		/// <summary>
		/// Make sure any fields are mapped
		/// </summary>
		public void LoadAdditionalMappings(DataTable records, VNProject tgtProject, ImportRule rule)
		{
			try
			{
				// look thru the external columns/data.
				// if they are not defined then define them on the fly.
				// this way, imports do not have to be pre-configure with every 
				// column possible in the source data
				if (records != null)
				{
					foreach (DataColumn col in records.Columns)
					{
						// Columns are matched to mappings by exact external name, so a header that
						// differs only in case is treated as unmapped.
						if (!rule.MappedFields.Exists(x => x.ExternalFieldName == col.ColumnName))
						{
							MqEventLog.LogWarning("There is no mapping for " + col.ColumnName + " in the " + rule.Name + " import rule field mappings.");
							// add a mappedfield in memory to compensate (this will not remain in db)
							if (tgtProject != null)
							{
								// Columns with no matching project field stay unmapped and their
								// data is not carried by any mapping.
								Field field = tgtProject.Fields.GetField(col.ColumnName, true);
								if (field != null)
								{
									MappedField newField = new MappedField(tgtProject.Session, rule.ID);
									newField.ExternalFieldName = col.ColumnName;
									newField.FieldID = field.ID;
									MqEventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + field.ID);
									// The added mapping exists on this rule instance only, so it
									// is rebuilt on every run.
									rule.MappedFields.Add(newField);
								}
							}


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
