/*
 * Tracks the progress of a provisioning plan across devices and copies it for readers. JobStatus
 * holds the plan identity and flags plus one DeviceOperationStatusList entry per device. Each
 * entry carries device identity, addressing, backup and snapshot details, and the per-job status
 * strings inherited from AbstractDeviceOperationStatus. Clone(true) takes Setting.JobLock and then
 * deep-copies the whole tree, so the caller gets a copy it can read or change without touching the
 * source, such as Setting._jobStatus.
 */
using Selmeria.Utility;
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    /// <summary>
    /// Only the per-job status strings live here, so DeviceOperationStatusList and the member-less
    /// DeviceOperationStatus share them.
    /// </summary>
    public abstract class AbstractDeviceOperationStatus
    {
        public string registrationStatus { get; set; }
        public string softwareUpgradeStatus { get; set; }
        public string configurationStatus { get; set; }
        public string securityStatus { get; set; }
        public string protocolStatus { get; set; }
        public string tpeInstallationStatus { get; set; }
        public string scriptStatus { get; set; }
        public string backupStatus { get; set; }
        public string resetStatus { get; set; }
        public string snapshotStatus { get; set; }
        public string ethernetStatus { get; set; }
        public string computerInterfaceStatus { get; set; }
    }

    public class DeviceOperationStatusList : AbstractDeviceOperationStatus
    {
        public string ipAddress { get; set; }
        public string ipv4Address { get; set; }
        public string ipv6Address { get; set; }
        public int interfaceIndex { get; set; }
        public string modelName { get; set; }
        public string serialNumber { get; set; }
        public string hostName { get; set; }
        public string macAddress { get; set; }
        public string softwareVersion { get; set; }
        public string firmwareVersion { get; set; }
        public string biosVersion { get; set; }
        public string swiftAgentVesion { get; set; }
        public string MIL { get; set; }

        public string ethernetConnect { get; set; }

        public string snapshotSize { get; set; }
        public string snapshotCreateTime { get; set; }
        public bool snapshotAvailable { get; set; }
        public string backupCreateTime { get; set; }
        public string backupSize { get; set; }
        public bool backupAvailable { get; set; }
        public string secureType { get; set; }
        public string backupEstimatedSpaceRequired { get; set; }
        public string backupAvailableSpace { get; set; }
        public string availableSpace { get; set; }
        public string snapshotEstimatedSpaceRequired { get; set; }
        public string snapshotAvailableSpace { get; set; }
        public string netmask { get; set; }
        public string ipv6Mode { get; set; }
        public string ipv4Mode { get; set; }
        public int ethernetId { get; set; }
        public int profileId { get; set; }
        public bool mdns { get; set; }
        public ScanType scanType { get; set; }
        public bool lockStatus { get; set; }
        public string overallStatus { get; set; }
        public string lastUpdatedTime { get; set; }
        public int completedStep { get; set; }
        public Message message { get; set; }
        public string messageDetails { get; set; }
        public PlatformAccount parameterForDeviceScanning { get; set; }

        /// <summary>
        /// MemberwiseClone copies every member as-is, which suffices for strings and value members.
        /// message and parameterForDeviceScanning are then replaced by their own Clone results so
        /// the copy does not share them; null members stay null.
        /// </summary>
        public DeviceOperationStatusList Clone()
        {
            DeviceOperationStatusList dup = (DeviceOperationStatusList)this.MemberwiseClone();
            if (message != null)
            {
                dup.message = message.Clone();
            }
            if(parameterForDeviceScanning != null)
            {
                dup.parameterForDeviceScanning = parameterForDeviceScanning.Clone();
            }
            return dup;
        }
    }

    public class DeviceOperationStatus : AbstractDeviceOperationStatus
    {
    }

    public class JobStatusData
    {
        public JobStatus data { get; set; }
    }

    public class JobStatus
    {
        public string planId { get; set; }
        public string planName { get; set; }
        public string provisioningMode { get; set; }
        public string provisioningAction { get; set; }
        public bool isScanning { get; set; }
        public List<DeviceOperationStatusList> deviceOperationStatusList { get; set; }
        public string allJobsCompleted { get; set; }
        /// <summary>
        /// Pass true when the caller does not already hold Setting.JobLock; a caller that holds it
        /// can pass false, and since C# monitors are reentrant, passing true there also works.
        /// </summary>
        public JobStatus Clone(bool isLock)
        {
            return isLock ? CloneLock() : CloneDirect();
        }
        
        private JobStatus CloneLock()
        {
            lock (Setting.JobLock)
            {
                return CloneDirect();
            }
        }

        /// <summary>
        /// The list is rebuilt rather than shared: each entry's Clone goes into a new list, so
        /// adding, removing or editing entries in the copy leaves the source alone. A null list
        /// stays null, and every entry must be non-null because Clone is called on it.
        /// </summary>
        private JobStatus CloneDirect()
        {
            JobStatus dup = (JobStatus)this.MemberwiseClone();
            if (this.deviceOperationStatusList != null)
            {
                dup.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                foreach (DeviceOperationStatusList item in this.deviceOperationStatusList)
                {
                    dup.deviceOperationStatusList.Add(item.Clone());
                }
            }
            return dup;
        }
    }
}
