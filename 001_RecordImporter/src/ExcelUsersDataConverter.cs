using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
	/// <summary>
	/// Users converter of the spreadsheet import: adds the groups that the rule maps to each
	/// row's organizational unit.
	/// </summary>
	internal class ExcelUsersDataConverter : ExcelDataConverter
	{
		/// <summary>
		/// Where the rule maps both Organizational_Unit and Groups, the groups cell of each row gets
		/// the groups mapped to the row's OU.
		/// </summary>
		public void ConvertOUGroups(DataTable records, MqCensusSessionCore session, ImportRule rule)
		{
			try
			{
				if (records != null && rule != null)
				{
					MappedField mappedFieldOU = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Organizational_Unit.ID).FirstOrDefault();
					MappedField mappedFieldGroups = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Groups.ID).FirstOrDefault();
					if (mappedFieldOU != null && mappedFieldGroups != null && records.Columns.Contains(mappedFieldOU.ExternalFieldName))
					{
						if (!records.Columns.Contains(mappedFieldGroups.ExternalFieldName))
						{
							records.Columns.Add(mappedFieldGroups.ExternalFieldName, typeof(string));
						}
						foreach (DataRow row in records.Rows)
						{
							string ou = row.Get(mappedFieldOU.ExternalFieldName);
							if (ou != "")
							{
								string ouGroups = rule.MappedGroups.GetGroupsListFromOU(ou);
								if (!string.IsNullOrEmpty(ouGroups))
								{
									row[mappedFieldGroups.ExternalFieldName] = ouGroups;
									MqEventLog.LogInformation("ExcelUsersDataConverter.ConvertOUGroups, OU [" + ou + "] gives the groups [" + row.Get(mappedFieldGroups.ExternalFieldName) + "]");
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
