/*
 * Contract for security steps run on one device: prepare the task list, read a payload, then
 * execute, returning a status code.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using System.Collections.Generic;

namespace Selmeria.Device.Security
{
    public interface ISettingSecurityBehavior
    {
        void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
        void GetPayloadItem(object payload);
        int ExecuteSecurityTask(JobStatus jobStatus, int deviceIndex, int ipIndex, DeviceLogin newdeviceLogin);
    }
}
