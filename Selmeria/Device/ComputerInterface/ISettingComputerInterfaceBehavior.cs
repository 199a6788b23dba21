using System.Collections.Generic;

namespace Selmeria.Device.ComputerInterface
{
    public interface ISettingComputerInterfaceBehavior
    {

        void PrepareTask(List<int> deviceIndexList, Job.JobStatus jobStatus);
        /// <summary>
        /// receive computerinterface payload and parsing to computerinterface object
        /// </summary>
        /// <param name="payload">job payload</param>
        void GetPayloadItem(object payload);

        /// <summary>
        /// Excute the ComputerInterface task
        /// </summary>
        /// <param name="jobStatus">job state variable</param>
        /// <param name="deviceIndex">device index number</param>
        /// <param name="ipIndex">ip index number</param>
        /// <param name="newdeviceLogin">device login information</param>
        /// <returns>status code </returns>
        int ExecuteConfigTask(Job.JobStatus jobStatus, int deviceIndex, int ipIndex, Utility.DeviceLogin newdeviceLogin);
    }
}
