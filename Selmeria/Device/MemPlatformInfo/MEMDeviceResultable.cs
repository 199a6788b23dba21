/*
 * Property bags shaped like device reply bodies: each *Root type holds its payload under data. The
 * payloads are general device details with disks, snapshot and backup sizes, a provisioning flag,
 * size estimates, and serial ports with their capabilities.
 */
using System.Collections.Generic;

namespace Selmeria.Device.MemPlatformInfo
{
    /// <summary>
    /// Disk usage figures here are text, while DiskItem holds the same figures as numbers.
    /// </summary>
    public class Tags
    {
        public string used { get; set; }

        public string free { get; set; }

        public string percent { get; set; }
    }

    /// <summary>
    /// total, free and used are whole numbers held as long; percent may be fractional.
    /// </summary>
    public class DiskItem
    {
        public string name { get; set; }

        public string mount { get; set; }

        public string device { get; set; }

        public long total { get; set; }

        public long free { get; set; }

        public long used { get; set; }

        public double percent { get; set; }

        public Tags tags { get; set; }
    }


    #region device.{devtype}.general DeviceRelatedInfo

    public class GeneralData
    {
        public string description { get; set; }

        public string hostName { get; set; }

        public string modelName { get; set; }

        public string serialNumber { get; set; }

        public string firmwareVersion { get; set; }

        public string softwareVersion { get; set; }

        public string biosVersion { get; set; }

        public string cpu { get; set; }

        /// <summary>
        /// memorySize is a long, and disk lists each disk with its own usage.
        /// </summary>
        public long memorySize { get; set; }

        public List<DiskItem> disk { get; set; }

        public string lastBootTime { get; set; }

        public string imageVersion { get; set; }

        public string buildDate { get; set; }

        public string milVersion { get; set; }

        public string secureType { get; set; }

        public bool secureBootEnable { get; set; }
    }

    public class GeneralRoot
    {
        public GeneralData data { get; set; }
    }
    #endregion device.{devtype}.general

    #region Snapshot file size
    /// <summary>
    /// Same shape as BackupSizeData, and size is text rather than a number.
    /// </summary>
    public class SnapshotSizeData
    {
        public string createTime { get; set; }

        public string size { get; set; }

        public string status { get; set; }
    }
    public class SnapshotSizeRoot
    {
        public SnapshotSizeData data { get; set; }
    }
    #endregion

    #region Backup file size
    public class BackupSizeData
    {
        public string createTime { get; set; }

        public string size { get; set; }

        public string status { get; set; }
    }

    public class BackupSizeRoot
    {
        public BackupSizeData data { get; set; }
    }

    #endregion

    #region Provision Data
    public class ProvisionRoot
    {
        public ProvisionItem data { get; set; }
    }

    public class ProvisionItem
    {
        public bool enable { get; set; }
    }
    #endregion

    #region device.system.estimate

    /// <summary>
    /// Both sizes are held as text, not numbers.
    /// </summary>
    public class EstimateData
    {
        public string estimationSizeMB { get; set; }

        public string availableSizeMB { get; set; }
    }

    public class EstimateRoot
    {
        public EstimateData data { get; set; }
    }

    #endregion device.system.estimate

    #region device.general.serial

    /// <summary>
    /// range is a list of whole-number rates, and special is free text.
    /// </summary>
    public class BaudRate
    {
        public string special { get; set; }

        public List<int> range { get; set; }
    }

    public class Capabilities
    {
        public List<string> mode { get; set; }

        public BaudRate baudRate { get; set; }

        public List<string> parities { get; set; }

        public List<int> dataBits { get; set; }

        public List<int> stopBits { get; set; }

        public List<string> flowControl { get; set; }
    }

    /// <summary>
    /// The current settings of one port; capabilities lists the values the port allows.
    /// </summary>
    public class SerialPortDataItem
    {
        public int id { get; set; }

        public string mode { get; set; }

        public string displayName { get; set; }

        public string device { get; set; }

        public int baudRate { get; set; }

        public string parity { get; set; }

        public int dataBits { get; set; }

        public int stopBits { get; set; }

        public string flowControl { get; set; }

        public Capabilities capabilities { get; set; }
    }

    public class SerialPortRoot
    {
        /// <summary>
        /// The ports come back as a list, alongside a separate count value.
        /// </summary>
        public List<SerialPortDataItem> data { get; set; }

        public int count { get; set; }
    }
    #endregion device.general.serial
}
