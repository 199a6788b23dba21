/*
 * Common contract through which a job drives a per-device backup download or restore.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;

namespace Selmeria.Device.Backup
{
    public interface IBackupBehavior
    {
        BackupInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
        BackupInfo GetPayloadItem(Object payload);

        int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);
    }
}
