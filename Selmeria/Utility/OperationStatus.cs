/*
 * Status models for provisioning jobs, nested inside OperationStatus so they are named
 * OperationStatus.JobStatus and so on. The wrapper classes JobStatusData, CreatePlanId and
 * CreatePlanStatusData each hold their payload in a single data property. Per-device results share
 * seven step-status strings through AbstractDeviceOperationStatus. Both the full device-list entry
 * and the bare create-plan entry extend it.
 */
namespace Selmeria.Utility
{
    public class OperationStatus
    {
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
            /// <summary>
            /// This is a string, not a bool, both here and in CreatePlanStatus.
            /// </summary>
            public string allJobsCompleted { get; set; }
        }
        /// <summary>
        /// Shared step statuses for registration, upgrade, configuration, security, password, Linux
        /// command and Ethernet. The class is abstract, so only its subclasses are created.
        /// </summary>
        public abstract class AbstractDeviceOperationStatus
        {
            public string registrationStatus { get; set; }
            public string softwareUpgradeStatus { get; set; }
            public string configurationStatus { get; set; }
            public string securityStatus { get; set; }
            public string passwordStatus { get; set; }
            public string linuxCommandStatus { get; set; }
            public string ethernetStatus { get; set; }

        }
        public class DeviceOperationStatusList : AbstractDeviceOperationStatus
        {
            public string ipAddress { get; set; }
            public string modelName { get; set; }
            public string serialNumber { get; set; }
            public string macAddress { get; set; }
            public string softwareVersion { get; set; }
            public string firmwareVersion { get; set; }
            public string overallStatus { get; set; }
            public string tpeInstallationStatus { get; set; }
            public string latestUpdatedTime { get; set; }
            /// <summary>
            /// This is the only numeric progress field; every step status, inherited or declared
            /// here, is a string.
            /// </summary>
            public int completedStep { get; set; }
            public Message message { get; set; }
            public ParameterForDeviceScanning parameterForDeviceScanning { get; set; }
        }
        // Create plan
        public class DeviceOperationStatus : AbstractDeviceOperationStatus
        {
        }
        public class CreatePlanId
        {
            public CreatePlanIdData data { get; set; }
        }
        public class CreatePlanIdData
        {
            public string planId { get; set; }
        }
        public class CreatePlanStatusData
        {
            public CreatePlanStatus data { get; set; }

        }
        public class CreatePlanStatus
        {
            public string planId { get; set; }
            public string planName { get; set; }
            /// <summary>
            /// Holds one DeviceOperationStatus rather than a list, although the property has the
            /// same name as the List field on JobStatus.
            /// </summary>
            public DeviceOperationStatus deviceOperationStatusList { get; set; }
            public string allJobsCompleted { get; set; }
        }
    }

}
