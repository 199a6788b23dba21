/*
 * Plain data classes that Newtonsoft.Json fills from a device's general configuration JSON. A
 * wrapper holds one data object with identity, version, CPU and memory fields plus a list of
 * disks. Property names mirror the JSON keys, so renaming one breaks the mapping.
 */
namespace Selmeria.Utility
{
    public class DiscoveryServiceConfiguration
    {
        public DiscoveryServiceConfiguration()
        {

        }
        /// <summary>
        /// A single on/off flag; an absent key deserializes to false.
        /// </summary>
        public bool enable { get; set; }
    }
    public class Tags
    {
        public Tags() { }
        public string? used { get; set; }
        public string? free { get; set; }
        public string? percent { get; set; }
    }
    public class DiskItem
    {
        public DiskItem() { }
        public string? name { get; set; }
        public string? mount { get; set; }
        public string? device { get; set; }
        public long total { get; set; }
        public long free { get; set; }
        public long used { get; set; }
        public double percent { get; set; }
        /// <summary>
        /// Tag values are kept as strings, unlike the numeric totals on DiskItem.
        /// </summary>
        public Tags? tags { get; set; }
    }
    public class GeneralConfiguration
    {
        public GeneralConfiguration() { }
        public string? type { get; set; }
        public string? description { get; set; }
        public string? hostName { get; set; }
        public string? modelName { get; set; }
        public string? deviceType { get; set; }
        public string? serialNumber { get; set; }
        public string? firmwareVersion { get; set; }
        public string? thingsproVersion { get; set; }
        public string? softwareVersion { get; set; }
        public string? biosVersion { get; set; }
        public string? cpu { get; set; }
        public long memorySize { get; set; }
        public List<DiskItem>? disk { get; set; }
        public string? lastBootTime { get; set; }
    }

    public class GeneralConfigurationData
    {
        public GeneralConfigurationData() { }
        public GeneralConfiguration? data { get; set; }
    }
}
