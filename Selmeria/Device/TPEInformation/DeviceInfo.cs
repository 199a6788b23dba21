using System.Collections.Generic;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// TPE搜尋回來的訊息
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// 模型名称
        /// </summary>
        public string modelName { get; set; }

        /// <summary>
        /// DeviceLockStatus
        /// </summary>
        public bool lockStatus { get; set; }

        /// <summary>
        /// ipv4Address
        /// </summary>
        public string ipv4Address { get; set; }

        /// <summary>
        /// ipv6Address
        /// </summary>
        public string ipv6Address { get; set; }

        /// <summary>
        /// macAddress
        /// </summary>
        public string macAddress { get; set; }

        /// <summary>
        /// 序號
        /// </summary>
        public string serialNumber { get; set; }

        /// <summary>
        /// DeviceSoftwareVersion
        /// </summary>
        public string softwareVersion { get; set; }

        /// <summary>
        /// DeviceFirmwareVersion
        /// </summary>
        public string firmwareVersion { get; set; }

        /// <summary>
        /// 錯誤訊息
        /// </summary>
        public string information { get; set; }
    }

    /// <summary>
    /// 平台設備物件
    /// </summary>
    public class PlatformDevicesItem
    {
        /// <summary>
        /// ModelName
        /// </summary>
        public string modelName { get; set; }

        /// <summary>
        /// ipv6Address
        /// </summary>
        public string ipv6Address { get; set; }

        /// <summary>
        /// ipv4Address
        /// </summary>
        public string ipv4Address { get; set; }

        /// <summary>
        /// macAddress
        /// </summary>
        public string macAddress { get; set; }

        /// <summary>
        /// firmwareVersion
        /// </summary>
        public string firmwareVersion { get; set; }

        /// <summary>
        /// serialNumber
        /// </summary>
        public string serialNumber { get; set; }
    }

    /// <summary>
    /// 全區域掃描-搜尋參數
    /// </summary>
    public class ParameterForDeviceScanning
    {
        /// <summary>
        /// userName
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// password
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// timeout
        /// </summary>
        public int timeout { get; set; }

        /// <summary>
        /// timeZoneId
        /// </summary>
        public string timeZoneId { get; set; }
    }

    /// <summary>
    /// 針對mac掃描的參數
    /// </summary>
    public class DeviceMacAddress
    {
        /// <summary>
        /// macAddress
        /// </summary>
        public string macAddress { get; set; }
    }

    /// <summary>
    /// 平台驗證參數
    /// </summary>
    public class PlatformAccount
    {
        /// <summary>
        /// userName
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// password
        /// </summary>
        public string password { get; set; }
    }

    public abstract class AbstractDeviceScanning
    {
        /// <summary>
        /// 帳號
        /// </summary>
        public ParameterForDeviceScanning tpeDeviceAccount { get; set; }

        /// <summary>
        /// PlatformAccount
        /// </summary>
        public PlatformAccount platformAccount { get; set; }
    }

    public class ParameterForPlatformAndDeviceScanningWithIP : AbstractDeviceScanning
    {
        /// <summary>
        /// deviceIpList
        /// </summary>
        public List<string> deviceIpList { get; set; }

    }

    public class ParameterForPlatformAndDeviceScanning : AbstractDeviceScanning
    {
    }

    public class Message
    {
        /// <summary>
        /// key
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// value
        /// </summary>
        public string value { get; set; }
    }
}
