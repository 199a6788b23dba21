/*
 * Fetches the model's system update and system image listings from the repository into
 * systemImageRoot. PrepareTask must run first, because it allocates systemImageRoot and its lists.
 * ExecuteConfigTask then replaces both lists with the repository data and returns 200. If fetching
 * or parsing throws, it records an unknown error on the device's status and returns 400.
 * deviceInfo is not read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Intrinsics.X86;
using Selmeria.Device.Job;
using Selmeria.Device.SystemUpgrade;
using Selmeria.Utility;

namespace Selmeria.Device.SystemUpgrade;
    
public class SystemImageUCO : ISettingSystemUpgradeBehavior {
    public string modelname { get; set; }
    public SystemImageRoot systemImageRoot { get; set; }
        
        
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo) {
        try {
            int result = 0;
            {
                // "SYSTEM%20UPDATE" and "SYSTEM%20IMAGE" are already URL-encoded release types
                // ("SYSTEM UPDATE", "SYSTEM IMAGE"). Each fetch overwrites the matching list.
                SystemImageRepoRoot listResultData =
                    JsonConvert.DeserializeObject<SystemImageRepoRoot>(SystemUpgradeUCO.GetRepoResponse(modelname, "SYSTEM%20UPDATE"));
                systemImageRoot.data.updateList = listResultData.data;
                listResultData =
                    JsonConvert.DeserializeObject<SystemImageRepoRoot>(SystemUpgradeUCO.GetRepoResponse(modelname, "SYSTEM%20IMAGE"));
                systemImageRoot.data.imageList = listResultData.data;
                result = 1;
            }
            
            // result is set to 1 once both fetches finish, so 400 comes only from the catch.
            return result==0 ? 400:200;
        } catch (Exception) {
            // Guards the status write, because jobStatus may be null here.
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
        systemImageRoot = new SystemImageRoot();
        systemImageRoot.data = new SystemImageData();
        systemImageRoot.data.imageList = new List<DataItem>();
        systemImageRoot.data.updateList = new List<DataItem>();
    }
}
