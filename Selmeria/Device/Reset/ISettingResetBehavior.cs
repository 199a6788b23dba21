/*
 * Contract for one kind of reset: PrepareTask runs before any worker starts, and ExecuteConfigTask
 * resets one device and returns the status code that ResetUCO maps to succeed or failed.
 */
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Utility;

namespace Selmeria.Device.Reset
{
    public interface ISettingResetBehavior
    {
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
        public void GetPayloadItem(object payload);
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);
    }
}
