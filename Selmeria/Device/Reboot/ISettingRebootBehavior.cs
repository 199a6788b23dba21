/*
 * Defines the contract RebootUCO drives: prepare the selected devices, accept a payload, and run
 * the reboot for one device, returning its status code.
 */
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Utility;

namespace Selmeria.Device.Reboot
{
    public interface ISettingRebootBehavior
    {
        void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);

        void GetPayloadItem(object payload);


        int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);
    }
}
