/*
 * Windows patch behaviour under the upgrade interface, plus the shapes of a patch listing.
 * ExecuteConfigTask leaves result at 0, so every call writes the downloading-pack TIMEOUT message
 * to the device's status and returns 400. SystemPatchWindowsRoot holds a check time, a count and
 * items giving each patch's name, size, current and new version, and category.
 */
using System;
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Utility;
using Newtonsoft.Json;

namespace Selmeria.Device.SystemUpgrade;

public class SystemPatchWindowsUCO : ISettingSystemUpgradeBehavior {
    public string modelname { get; set; }
    public SystemPatchWindowsOfJobs systemPatchWindowsOfJobs { get; set; }
    public SystemPatchWindowsRoot systemPatchWindowsRoot { get; set; }
        
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo) {
        try {

            int result = 0;
            if (result == 0) {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = JobStatusMsgType.DOWNLOADING_PACK;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = $"[System Upgrade] : Downloading Pack Error - code: TIMEOUT";
            }
            return result==0 ? 400:200;
        } catch (Exception) {
            // Reached when jobStatus or the device entry cannot be accessed above. With a null
            // jobStatus the guard skips the write and only 400 is returned.
            if (jobStatus != null && jobStatus.deviceOperationStatusList!=null)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = JobStatusMsgType.UNKNOW_ERROR;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = $"[System Upgrade] : Unknown Error";
            }
            return 400;
        }
    }

    public void GetPayloadItem(Object payload) {
    }

    public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus) {
    }
}

public class SystemPatchWindowsDataItem
{
    public string name { get; set; }
    /// <summary>
    /// An int, so sizes above Int32.MaxValue in JSON make deserialization throw.
    /// </summary>
    public int size { get; set; }
    public string currentVersion { get; set; }
    public string newVersion { get; set; }
    public string category { get; set; }
}

/// <summary>
/// count is stored separately from data and is not derived from the list's length.
/// </summary>
public class SystemPatchWindowsRoot {
    public string checktime { get; set; }
    public int count { get; set; }
    public List<SystemPatchWindowsDataItem> data { get; set; }
}
