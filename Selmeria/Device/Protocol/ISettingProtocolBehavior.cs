/*
 * Contract for a per-device protocol task: PrepareTask receives the selected device indexes and
 * job status, GetPayloadItem receives a payload, and ExecuteProtocolTask runs one device and
 * returns a status code.
 */
using Selmeria.Device.Job;
using Selmeria.Device.Protocol;
using Selmeria.Utility;
using System.Linq.Expressions;

namespace Selmeria.Device.Protocol
{
    public interface ISettingProtocolBehavior
    {
        /// <summary>
        /// Prepare Task
        /// </summary>
        /// <param name="deviceIndexList"></param>
        /// <param name="jobStatus"></param>
        void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
        void GetPayloadItem(object payload);
        int ExecuteProtocolTask(JobStatus jobStatus, int deviceIndex, int ipIndex, DeviceLogin newdeviceLogin);
    }
}
