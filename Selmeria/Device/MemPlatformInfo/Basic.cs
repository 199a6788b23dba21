/*
 * Plain data shapes for JSON payloads about stored size, backup state, space estimates and serial
 * port options. Each Root class has one member, data, so a response body is read into the Root and
 * its content is reached through data. Property names match the JSON key spelling, so binding by
 * name needs no attributes.
 */
using System.Collections.Generic;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_Size
    {
        public int value { get; set; }
        public string unit { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class CompressedSize
    {
        public int value { get; set; }
        public string unit { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_SizeData
    {
        public string createTime { get; set; }
        /// <summary>
        /// size and compressedSize are separate objects, and each has its own unit, so check that
        /// both units match before comparing their values.
        /// </summary>
        public Mil3_4_Size size { get; set; }
        public CompressedSize compressedSize { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_SizeRoot
    {
        public Mil3_4_SizeData data { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_BackupStateData
    {
        public string state { get; set; }
        /// <summary>
        /// available is a bool, so a missing key reads as false, not null.
        /// </summary>
        public bool available { get; set; }
        public string reason { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_BackupStateRoot
    {
        public Mil3_4_BackupStateData data { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_Estimate
    {
        /// <summary>
        /// Both sizes share the one unit below. Being int, a missing key leaves 0.
        /// </summary>
        public int estimatedSize { get; set; }
        public int availableSize { get; set; }
        public string unit { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class SerialPortCapabilities
    {
        public List<string> interfaceOptions { get; set; }
    }
}
