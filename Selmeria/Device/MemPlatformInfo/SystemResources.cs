/*
 * Shapes for device information JSON. MEMDeviceInfoRoot wraps MEMDeviceInfoData, which groups CPU,
 * identity, hostname, image and memory figures with the last boot time. Cpu and Memory each embed
 * a Usage, which has long totals and a double percent. Cpu and MEMDeviceInfoData drop null members
 * when Json.NET writes them, but their int members are always written, as 0 when unset.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Cpu
    {
        public int maxFrequency { get; set; }
        public int currentFrequency { get; set; }
        public int numbersOfProcessors { get; set; }
        public string modelName { get; set; }
        public Usage usage { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class MEMDeviceInfoDeviceInfo
    {
        public string serialNumber { get; set; }
        public string productSeries { get; set; }
        public string modelName { get; set; }
        public string secureBoot { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Hostname
    {
        public string name { get; set; }
        /// <summary>
        /// autoSync is a bool, so an absent key reads as false.
        /// </summary>
        public bool autoSync { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class ImageInfo
    {
        public string imageVersion { get; set; }
        public string optionCode { get; set; }
        public string milVersion { get; set; }
        public string buildDate { get; set; }
        public string bootloaderVersion { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Memory
    {
        /// <summary>
        /// These memory counts are int, while the nested Usage uses long. A figure above
        /// 2,147,483,647 in the given unit won't fit here, so the unit string sets how large the
        /// numbers can get.
        /// </summary>
        public int total { get; set; }
        public int used { get; set; }
        public int available { get; set; }
        public int unused { get; set; }
        public int buffers { get; set; }
        public int cached { get; set; }
        public int free { get; set; }
        public string unit { get; set; }
        public Usage usage { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class MEMDeviceInfoData
    {
        public Cpu cpu { get; set; }
        public MEMDeviceInfoDeviceInfo deviceInfo { get; set; }
        public Hostname hostname { get; set; }
        public ImageInfo imageInfo { get; set; }
        public Memory memory { get; set; }
        /// <summary>
        /// lastBootTime, like the image buildDate, is kept as the raw string from the body and is
        /// never parsed into a date.
        /// </summary>
        public string lastBootTime { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class MEMDeviceInfoRoot
    {
        public MEMDeviceInfoData data { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
/// <summary>
/// Cpu, Memory and PartitionDataItem all use this shape. percent is a double, so a reading such as
/// 37.5 keeps its fraction, and unit gives the measure of total, free and used.
/// </summary>
public class Usage
    {
        public long total { get; set; }
        public long free { get; set; }
        public long used { get; set; }
        public double percent { get; set; }
        public string unit { get; set; }
    }
}
