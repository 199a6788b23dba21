/*
 * Declares the operations a script behavior supplies: building script info for a device list or a
 * payload, and running one device's config task.
 */
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Utility;

namespace Selmeria.Device.Script
{
    public interface IScriptBehavior
    {
        ScriptInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);

        ScriptInfo GetPayloadItem(object payload);

        int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);

    }
}
