using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1.Data;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using VNDBUtils;

namespace ServiceCensusCore
{
    public partial class GoogleDeviceActionExecuter
    {
        const string ACTION_DEPROVISION = "deprovision";
        const string ACTION_DISABLE = "disable";

        public enum DeviceAction
        {
            different_model_replacement = 0,
            retiring_device = 1,
            same_model_replacement = 2,
            upgrade_transfer = 3,
            Disable = 4
        }

        GSuiteClient _gClient;
        
        public GoogleDeviceActionExecuter(GSuiteClient gClient, MqCensusSessionCore session)
        {
            this._gClient = gClient;
            this._session = session;
            
        }

        /// <summary>
        /// Execute the pending actions for the devices in Assets. Instructions are specified in field ToDoActions
        /// </summary>
        /// <returns></returns>
        public bool ExecutePendingActions(Controller controller, int integrationRecID, VNProject assetsProj)
        {
            bool actionsExecuted = false;
            try
            {
                bool gSessionOpen = false;

                FieldValueCollection fldValues = assetsProj.FieldValuesToSave();
                fldValues.Add(Asset.DtsFields.ToDoActions, "");

                foreach (DeviceAction action in Enum.GetValues(typeof(DeviceAction)))
                {
                    MqEventLog.LogInformation("Checking devices pending action type: " + action);
                    List<AssetBase> pendingActions = this.GetDevicesWithPendingAction(action.ToString(), assetsProj, integrationRecID);

                    if (pendingActions != null && pendingActions.Count > 0)
                    {
                        // The directory session is opened only once per call, and only if some
                        // action has pending devices.
                        if (gSessionOpen == false)
                        {
                            System.Threading.Tasks.Task<StandardResponse> getSessionTask = _gClient.OpenDirectoryService(controller,
                                    integrationRecID);

                            // Waits at most 10 seconds. On timeout gSessionOpen stays false, so
                            // this batch is skipped with a warning and the next non-empty batch
                            // tries to open the session again.
                            if (getSessionTask.Wait(10000))
                            {
                                gSessionOpen = getSessionTask.Result.Result;
                            }

                        }

                        if (gSessionOpen)
                        {
                            foreach (AssetBase device in pendingActions)
                            {
                                bool deviceActionExecuted = false;
                                // The four replacement and retirement values deprovision with the
                                // value's name as the reason; Disable disables the device.
                                switch (action)
                                {
                                    case DeviceAction.different_model_replacement:
                                    case DeviceAction.retiring_device:
                                    case DeviceAction.same_model_replacement:
                                    case DeviceAction.upgrade_transfer:
                                        if (DeprovisionDevice(device.ExternalID, action))
                                        {
                                            deviceActionExecuted = true;
                                        }
                                        break;
                                    case DeviceAction.Disable:
                                        if (DisableDevice(device.ExternalID))
                                        {
                                            deviceActionExecuted = true;

                                        }
                                        break;
                                }
                                if (deviceActionExecuted)
                                {
                                    // The method returns true if at least one device was handled,
                                    // even if others failed.
                                    actionsExecuted = true;
                                    //Clear action field
                                    Record assetRec = assetsProj.Records.GetRecord(device.ID);
                                    assetRec.Update(fldValues);
                                }
                            }
                        }
                        else
                        {
                            MqEventLog.LogWarning("Could not open a session with Google");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception stops the remaining actions, and records already updated stay
                // cleared.
                MqEventLog.LogError(ex);
            }
            return actionsExecuted;
        }

        /// <summary>
        /// Returns null, not an empty list, when no asset matches, which is why the caller checks
        /// for null. Each row yields only the record ID and the external device ID.
        /// </summary>
        public List<AssetBase> GetDevicesWithPendingAction(string action, VNProject assetsProj, int integrationRecID)
        {
            List<AssetBase> list = null;
            SQLStatementBuilder sqlBuilder = new SQLStatementBuilder();
            sqlBuilder.AddEqualCondition(Asset.DtsFields.ToDoActions, action);
            sqlBuilder.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            System.Data.DataTable tab = assetsProj.Records.Get(sqlBuilder, Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name);
            if (tab != null && tab.Rows.Count > 0)
            {
                list = new List<AssetBase>();
                foreach (System.Data.DataRow r in tab.Rows)
                {
                    VNDataRow row = new VNDataRow(r);
                    AssetBase asset = new AssetBase();
                    asset.ID = row.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = row.Get(Asset.DtsFields.ExternalID.Name);
                    list.Add(asset);
                }
                MqEventLog.LogInformation("Number of devices pending action " + action + " :" + list.Count);
            }
            return list;
        }

        /// <summary>
        /// Disable device 
        /// </summary>
        /// <returns></returns>
        public bool DisableDevice(string deviceID)
        {
            bool ret = false;
            MqEventLog.LogInformation("Disabling device:" + deviceID);
            try
            {
                ChromeOsDeviceAction content = new ChromeOsDeviceAction();
                content.Action = ACTION_DISABLE;
                
                var request = _gClient.DirectoryService.Chromeosdevices.Action(content, _gClient.TenantID, deviceID);
                // An empty or null response body counts as success; any other text is logged as an
                // error and returns false.
                string retVal = request.Execute();
                if (String.IsNullOrEmpty(retVal))
                {
                   ret = true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.DisableDevice, Error: " + retVal);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Deprovision devices in Google
        /// </summary>
        /// <returns></returns>
        public bool DeprovisionDevice(string deviceID, DeviceAction reason)
        {
            bool ret = false;
            if (String.IsNullOrEmpty(deviceID) )
            {
                return ret;
            }
            MqEventLog.LogInformation("Device:" + deviceID + " reason:" + reason);
            try
            {
                ChromeOsDeviceAction content = new ChromeOsDeviceAction();
                content.Action = ACTION_DEPROVISION;
                // For retiring_device the reason string sent is retiring_device, taken from the
                // enum name.
                content.DeprovisionReason = reason.ToString();

                var request = _gClient.DirectoryService.Chromeosdevices.Action(content, _gClient.TenantID, deviceID);
                // As in DisableDevice, success means an empty response body; exceptions are logged
                // and return false.
                string retVal = request.Execute();
                if (String.IsNullOrEmpty(retVal))
                {
                    MqEventLog.LogInformation("Device:" + deviceID + " deprovisioned in Google for reason:" + reason);
                    ret = true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + retVal);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
    }
}
