/*
 * Declares the steps a snapshot runner calls: preparing a device batch, reading one payload item,
 * and configuring one device.
 */
using Selmeria.Device.Job;
using System.Collections.Generic;
using Selmeria.Utility;

namespace Selmeria.Device.Snapshot
{
    public interface ISettingSnapshoBehavior
    {
        BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
        BackupInfo GetPayloadItem(object payload);
        int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);
    }
}
