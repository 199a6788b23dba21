/*
 * JSON shapes for a device's general configuration reply. GeneralConfigurationData wraps one
 * GeneralConfiguration, which holds identity and version strings, memory size, last boot time and
 * a list of disks. Each DiskItem carries its totals as long values and its percent as a double,
 * plus a Tags object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmeria.Device.TPEInformation
{
    public class DiscoveryServiceConfiguration
    {
        public bool enable { get; set; }
    }
   public class Tags
    {
        public string used { get; set; }
        public string free { get; set; }
        public string percent { get; set; }
    }

    public class DiskItem
    {
        public string name { get; set; }
        public string mount { get; set; }
        public string device { get; set; }
        public long total { get; set; }
        public long free { get; set; }
        public long used { get; set; }
        public double percent { get; set; }
        /// <summary>
        /// String forms of used, free and percent, kept next to the numeric fields of the same
        /// names so either form can be read without converting.
        /// </summary>
        public Tags tags { get; set; }
    }
    public class GeneralConfiguration
    {
        public string type { get; set; }
        public string description { get; set; }
        public string hostName { get; set; }
        public string modelName { get; set; }
        public string deviceType { get; set; }
        public string serialNumber { get; set; }
        public string firmwareVersion { get; set; }
        public string thingsproVersion { get; set; }
        public string biosVersion { get; set; }
        public string cpu { get; set; }
        public long memorySize { get; set; }
        public List<DiskItem> disk { get; set; }
        public string lastBootTime { get; set; }
    }
    public class GeneralConfigurationData
    {
        public GeneralConfiguration data { get; set; }
    }
}
