/*
 * Adjusts imported user-account cells before they reach the census: department and job title
 * values can create missing roles, and choice field values are translated from an alias to a
 * choice name. ConvertMappedDataRowColumn is the entry point and runs these steps in a fixed order
 * on the same cell, each reading what the previous step wrote. Errors in the entry point and role
 * steps are logged and swallowed, so a failed conversion leaves the cell as last written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
  /// <summary>
  /// This class contains functions that are used to convert raw data to census format.
  /// </summary>
  internal class UserDataConverter : IImportRecordConverter
  {

    private MqCensusSessionCore _session;

    #region Properties
    public List<MqCenCore.MappedField> RequiredMappedFields { get; set; }
    public bool ConvertPropertiesInLowerLevels { get { return false; } }

    public ImportRule ImportRule { get; set; }

    #endregion

    #region Constructors and Destructors
    public UserDataConverter(MqCensusSessionCore session)
    {
      _session = session;
    }
    #endregion

    #region Methods

    

    public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
    {
      try
      {
        // Every step indexes the row by the mapped external field name, so nothing runs without a
        // column, record, mapping and underlying DataRow.
        if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
        {
          MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));

          if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Department.ID)
          {
            ConvertRecordField_Department(col, record, mappedField, ImportRule);
          }
          if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.JobTitle.ID)
          {
            ConvertRecordField_Job(col, record, mappedField, ImportRule);
          }
          
          // Runs after the role steps, so for a department or job field where a role was created
          // it sees the string of whatever RolesMgr.Add returned, not the original text.
          ConvertMappedField_ChoiceValue(col, record, mappedField);

          MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
    {
      try
      {
        // Roles are only created when the mapping allows missing choice values; otherwise the cell
        // is left untouched.
        if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
        {
          var valor = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
          if (valor != "")
          {
            var mgr = new RolesMgr(_session);
            if (!mgr.Exists(Role.Type.Department, valor))
            {
              valor = mgr.Add(Role.Type.Department, valor).ToString();
            }
          }
          // The value as returned by IfNull is written back even when no role was looked up, so an
          // empty value replaces the original cell content.
          record.VNDataRow.DataRow[mappedField.ExternalFieldName] = valor;
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

    private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
    {
      try
      {
        if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
        {
          var valor = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);

          if (valor != "")
          {
            var mgr = new RolesMgr(_session);
            if (!mgr.Exists(Role.Type.Job, valor))
            {
              valor = mgr.Add(Role.Type.Job, valor).ToString();
            }
          }
          record.VNDataRow.DataRow[mappedField.ExternalFieldName] = valor;
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
    }

        /// <summary>
        /// Interface members with fixed answers: no per-property conversion is done and every
        /// source object is accepted.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
    {
      if (col != null && record != null)
      {
        VNProject project = _session.Projects.GetUsersProject();
        if (project != null)
        {
          Field field = project.Fields.GetField(mappedField.FieldID);
          if (field != null)
          {
            // Only single and multi choice fields of the users project are translated; cells of
            // other field types are not written.
            if (field.DataType == DataType.vndbMultiChoice || field.DataType == DataType.vndbSingleChoice)
            {
              var valor = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);

              if (valor != "")
              {
                string name;
                int rc;
                name = field.ChoiceValues.FirstNameFromAlias(valor, out rc);
                // Any return code other than 0 or -5555 replaces the text with the first matching
                // choice name; with those two codes the original text is kept.
                if (rc != 0 && rc != -5555)
                {
                  valor = name;
                }
              }
              record.VNDataRow.DataRow[mappedField.ExternalFieldName] = valor;
            }
          }
        }
      }
    }

    #endregion
  }
}
