/*
 * Declares an upgrade contract: preparing a list of device indices, and upgrading one device with
 * a new Login, both report through a passed JobStatus.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using static Selmeria.Utility.OperationStatus;
using Selmeria.Utility;

namespace Selmeria.Device.SoftwareUpgrade
{
    public interface ISoftwareUpgradeBehavior
    {
        Task<bool> PrepareISoftwareUpgradeTaskAsync(List<int> deviceIndexList, JobStatus jobStatus);

        Task<Message> UpgradeSoftware(JobStatus jobStatus, int deviceIndex, Login newlogin);

        void SetDownloadpath();
    }
}
