using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.Configuration
{
    /// <summary>
    /// One way of moving a configuration between the program and a device (export or import).
    /// </summary>
    public interface IConfigurationBehavior
    {
        Selmeria.Utility.Configuration PrepareConfigurationTask(List<int> deviceIndexList, JobStatus jobStatus);
        int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, Login newLogin);
    }
}
