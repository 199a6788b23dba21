/*
 * Plain data classes that Newtonsoft.Json maps to and from the JSON for device scanning, gateway
 * and platform listings, upgrade review, IDD device operations and eligible-device settings. Most
 * replies arrive as an object whose data property holds the payload, so each listing has an outer
 * class with one data member and an inner class with the lists. DeviceInfo is also the working
 * record for one gateway: DeviceApi takes its ipv6Address as host and its
 * parameterForDeviceScanning for credentials or a saved token. It can also carry live SSH.NET
 * tunnel objects. Classes marked with ItemNullValueHandling.Ignore leave null members out when
 * serialized.
 */
using Newtonsoft.Json;
using Selmeria.Device.TPEInformation;
using Renci.SshNet;

namespace Selmeria.Utility
{
    /// <summary>
    /// Empty base type with no members, so DeviceInfo and PlatformDevicesItem can share one
    /// declared type, for example in a collection holding both kinds.
    /// </summary>
    public class AbstractDeviceInfo { }
    /// <summary>
    /// Null members are left out of the JSON, so optional text such as information is absent rather
    /// than null, while value types like lockStatus and port are always written.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DeviceInfo : AbstractDeviceInfo
    {
        // Most DeviceInfo from device scanning API
        #region DEVICE INFO
        public string modelName { get; set; }
        public bool lockStatus { get; set; }
        public string ipv4Address { get; set; }
        /// <summary>
        /// DeviceApi uses this address as the host for every call built from a DeviceInfo.
        /// </summary>
        public string ipv6Address { get; set; }
        public string macAddress { get; set; }
        public string serialNumber { get; set; }
        public string softwareVersion { get; set; }
        public string firmwareVersion { get; set; }
        public string imageVersion { get; set; }
        public string? information { get; set; }
        public bool pwdMustChange { get; set; }
        /// <summary>
        /// Defaults to 0 when the incoming JSON has no scanType.
        /// </summary>
        public ScanType scanType { get; set; } = 0;
        public string hostName { get; set; }
        public string ethernetConnect { get; set; }
        /// <summary>
        /// ushort, so only 0 to 65535 fits; JSON numbers outside that range fail to convert.
        /// </summary>
        public ushort port { get; set; }
        public string target { get; set; }
        public bool update { get; set; } = false;
        public string biosVersion { get; set; }
        public string cpu { get; set; }
        /// <summary>
        /// long, so sizes beyond the Int32 range still fit.
        /// </summary>
        public long memorySize { get; set; }
        public string secureType { get; set; }
        public string MIL { get; set; }
        public string availableSpace { get; set; }
        public string estimatedSpaceRequired { get; set; }
        public bool snapshotAvailable { get; set; }
        public string snapshotSize { get; set; }
        public string snapshotCreateTime { get; set; }
        public bool backupAvailable { get; set; }
        public string backupSize { get; set; }
        public string backupCreateTime { get; set; }
        public string tunnelIP { get; set; }
        /// <summary>
        /// These two hold live SSH.NET objects for a tunnel to the device, not values from the scan
        /// reply.
        /// </summary>
        public ForwardedPortLocal tunnelport { get; set; }
        public SshClient? tunnelSshClient { get; set; }
        #endregion

        // Device Search support
        public ParameterForDeviceScanning parameterForDeviceScanning { get; set; }

        /// <summary>
        /// Defaults to false when the JSON omits it.
        /// </summary>
        public bool sshFailDevices { get; set; } = false;

        // Industrial computer (Swift) record: address used for the device, its account, tunnel and area settings
        public string ipAddress { get; set; }
        public int interfaceIndex { get; set; }
        public int id { get; set; }
        public int ethernetId { get; set; }
        public int profileId { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public string messageDetails { get; set; }
        public string swiftAgentVesion { get; set; }
        public string thingsProVersion { get; set; }
        public bool httpsEnable { get; set; }
        public bool mdns { get; set; }
        public bool edge { get; set; }
        public bool changePassword { get; set; }
        public string ipv4Mode { get; set; }
        public string ipv6Mode { get; set; }
        public string netmask { get; set; }
        public string mp_flag { get; set; }
        public string mm_flags { get; set; }
        public string snapshotAvailableSpace { get; set; }
        public string snapshotEstimatedSpaceRequired { get; set; }
        public string backupAvailableSpace { get; set; }
        public string backupEstimatedSpaceRequired { get; set; }
        public List<BackupFileData> backupList { get; set; }
        public string backupFilePath { get; set; }
        public PlatformAccount platformAccount { get; set; }

    }

    /// <summary>
    /// Platform-side view of a gateway that shares many field names with DeviceInfo but has its own
    /// flags, account and backup list. String fields have no defaults and stay null when absent,
    /// while the three bool flags default to false.
    /// </summary>
    public class PlatformDevicesItem : AbstractDeviceInfo
    {
        public string modelName { get; set; }
        public string ipv6Address { get; set; }
        public string ipv4Address { get; set; }
        public string macAddress { get; set; }
        public bool lockStatus { get; set; }
        public string firmwareVersion { get; set; }
        public string serialNumber { get; set; }
        public string thingsProVersion { get; set; }
        public string biosVersion { get; set; }
        public string mp_flag { get; set; }
        public string mm_flags { get; set; }
        public string security { get; set; }
        public string MIL { get; set; }
        public string hostName { get; set; }
        public string ethernetConnect { get; set; }
        public string availableSpace { get; set; }
        public string estimatedSpaceRequired { get; set; }
        public bool snapshotAvailable { get; set; } = false;
        public string snapshotSize { get; set; }
        public string snapshotCreateTime { get; set; }
        public bool backupAvailable { get; set; } = false;
        public string backupSize { get; set; }
        public string backupCreateTime { get; set; }
        public bool changePassword { get; set; } = false;
        public PlatformAccount platformAccount { get; set; }
        // Backup file data
        public List<BackupFileData> backupList { get; set; }
    }

    /// <summary>
    /// Credentials and timeout used in scanning; the nullable sshPassword and token are dropped
    /// from the JSON when null, so a request can omit them.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ParameterForDeviceScanning
    {
        public string userName { get; set; }
        public string password { get; set; }
        public int timeout { get; set; }
        public string newPassword { get; set; }
        public string? sshPassword { get; set; }
        public string? token { get; set; }
        public string timeZoneId { get; set; }
    }

    public class DeviceMacAddress
    {
        public string macAddress { get; set; }
    }

    public class PlatformAccount : DeviceLogin
    {
        public string userName { get; set; }
        public string newPassword { get; set; }
        public int timeout { get; set; }

        public PlatformAccount Clone()
        {
            return (PlatformAccount)MemberwiseClone();
        }
    }

    /// <summary>
    /// Base for scanning requests that carry both a device account and a platform account; the two
    /// subclasses differ only in whether an explicit address list is sent.
    /// </summary>
    public abstract class AbstractDeviceScanning
    {
        public PlatformAccount tpeDeviceAccount { get; set; }
        public PlatformAccount platformAccount { get; set; }
    }

    public class ParameterForPlatformAndDeviceScanningWithIP : AbstractDeviceScanning
    {
        public List<string> deviceIpList { get; set; }
    }
    public class ParameterForPlatformAndDeviceScanning : AbstractDeviceScanning
    {
    }


    /// <summary>
    /// Envelope for the review reply, whose data splits devices into eligible and ineligible lists.
    /// </summary>
    public class ReviewDeviceData
    {
        public ReviewDeviceListData data { get; set; }
    }

    public class ReviewDeviceListData
    {
        public List<ReviewDeviceInfo> ineligibleDevices { get; set; }
        public List<ReviewDeviceInfo> eligibleDevices { get; set; }
    }

    /// <summary>
    /// One reviewed device. ExpectedSoftwareVersion sits beside the current softwareVersion so the
    /// two can be compared, and message explains the outcome.
    /// </summary>
    public class ReviewDeviceInfo
    {
        public string modelName { get; set; }
        public string ipAddress { get; set; }
        public string ipv4Address { get; set; }
        public string ipv6Address { get; set; }
        public string serialNumber { get; set; }

        public bool tpeInstalled { get; set; }

        public string softwareVersion { get; set; }
        public string firmwareVersion { get; set; }

        public string ExpectedSoftwareVersion { get; set; }

        public bool lockStatus { get; set; }

        public Message message { get; set; }
    }

    /// <summary>
    /// Key-value message with optional nested ErrorData that adds exception text.
    /// </summary>
    public class Message
    {
        public string key { get; set; }
        public string value { get; set; }

        public ErrorData data { get; set; }

        public Message Clone()
        {
            Message message = (Message)MemberwiseClone();
            if (data != null)
            {
                message.data = new ErrorData { key = data.key, value = data.value, exception = data.exception };
            }
            return message;
        }
    }

    public class ErrorData
    {
        public string key { get; set; }
        public string value { get; set; }

        public string exception { get; set; } 

    }

    /// <summary>
    /// count is read as sent and is not checked against the length of data.
    /// </summary>
    public class DeviceInfoList
    {
        public int count { get; set; }
        public List<DeviceInfo> data { get; set; }
    }

    /// <summary>
    /// Two parallel lists: scanned gateways as DeviceInfo and platform entries as
    /// PlatformDevicesItem.
    /// </summary>
    public class TpeAndPlatformListData
    {
        public List<DeviceInfo> tpeDevices { get; set; }
        public List<DeviceInfo> platformDevices { get; set; }
        public List<IDDDeviceInfo> deviceList { get; set; }
    }
    public class TpeAndPlatformList
    {
        public TpeAndPlatformListData data { get; set; }
    }

    public class TpeAndSSHFailDeviceList
    {
        public TpeAndSSHFailDeviceListData data { get; set; }
    }

    public class TpeAndSSHFailDeviceListData
    {
        public List<DeviceInfo> tpeDevices { get; set; }
        public List<DeviceInfo> sshFailDevices { get; set; }
    }

    public class BackupFileData
    {
        public string name { get; set; }
        public string createTime { get; set; }
        public string size { get; set; }
        public string filePath { get; set; }

        /// <summary>A device's backup as listed, named as its download is (create time without ':', model).</summary>
        public static BackupFileData Of(string createTime, string modelName, string size) =>
            new BackupFileData { name = createTime.Replace(":", "") + "-" + modelName + "-backup.tar", createTime = createTime, size = size };
    }

    public class ModelsItem
    {
        public string modelGroup { get; set; }
        public List<string> modelName { get; set; }
    }

    /// <summary>
    /// Upgrade eligibility settings and results: lists of categories, model groups and versions,
    /// together with package, check, release note and tutorial settings. The type of releaseNote is
    /// the ReleaseNote class inside Repo.
    /// </summary>
    public class EligibleDeviceData
    {
        public List<string> categories { get; set; }
        public List<ModelsItem> models { get; set; }
        public List<string> thingsproVersion { get; set; }
        public string tppVersion { get; set; }
        public bool ScanAllDevices { get; set; }
        public string newPackageVersion { get; set; }
        public bool autoCheckSetting { get; set; }
        public string lastCheckedTime { get; set; }
        public bool closeStatus { get; set; }
        public string downloadUrl { get; set; }
        public Repo.ReleaseNote releaseNote { get; set; }
        public string releasenoteUrl { get; set; }
        public string DLM { get; set; }
        public bool showTutorial { get; set; }
        public int upgradetimeOut { get; set; }
        public int ScanRetry { get; set; }
        public int ScanMilliSeconds { get; set; }
        public List<string> macPrefixes { get; set; }
    }

    /// <summary>
    /// Envelope whose data holds the eligible-device settings.
    /// </summary>
    public class EligibleDeviceRoot
    {
        public EligibleDeviceData data { get; set; }
    }

}
