using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;

using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Exports ChromeOS devices to the import XML files (every device property is a column). When
    /// an earlier run stopped part way, the devices up to its resume point are skipped: the
    /// export is sorted by serial number, so only serials after lastImportedItem are written.
    /// </summary>
    public class GoogleDeviceDataConverter : Converter, IImportRecordConverter
    {
        private string _lastImportedItem;

        public GoogleDeviceDataConverter(VNProject project, MqCensusSessionCore session, ImportRule rule, string lastImportedItem)
        {
            ImportRule = rule;
            _lastImportedItem = lastImportedItem;
        }

        public List<MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels { get { return false; } }
        public ImportRule ImportRule { get; set; }

        public override bool ValidateAdd<T>(T sourceValue)
        {
            ChromeOsDevice device = sourceValue as ChromeOsDevice;
            if (device != null && ImportContinuation.IsDone(device.SerialNumber, _lastImportedItem))
            {
                MqEventLog.LogInformation("Device " + device.SerialNumber + " was exported before the resume point " + _lastImportedItem + ", skipped", MqEventLog.EventLogLevel.Debug);
                return false;
            }
            return true;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return ValidateAdd(sourceObject);
        }
    }
}
