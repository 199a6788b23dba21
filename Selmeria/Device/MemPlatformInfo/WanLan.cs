/*
 * Shapes for interface status JSON. Mil3_4_EthernetRoot holds a count and a list of
 * Mil3_4_EthernetDataItem, and each item combines its address blocks with medium detail in
 * Mil_Ethernet, Mil_Wifi and Mil_Cellular. Signal readings for 3G, 4G and 5G are strings, so any
 * numeric comparison needs parsing first. Classes marked with the JsonObject attribute drop null
 * members when Json.NET writes them. Mil3_4_EthernetDataItem is not marked, so its unset medium
 * blocks are written as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_3G
    {
        public string rssi { get; set; }
        public string ecio { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_4G
    {
        public string rsrp { get; set; }
        public string rsrq { get; set; }
        public string rssi { get; set; }
        public string rsrnr { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_5G
    {
        public string rsrp { get; set; }
        public string rsrq { get; set; }
        public string rssi { get; set; }
        public string snr { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_Cellular
    {
        /// <summary>
        /// simSlotCount and simSlot are int, so the null-dropping attribute never removes them:
        /// they are written as 0 when unset.
        /// </summary>
        public int simSlotCount { get; set; }
        public int simSlot { get; set; }
        public string apn { get; set; }
        /// <summary>
        /// sim is typed object, so it binds to whatever the serializer builds for an untyped value.
        /// With Json.NET that is a JToken for a JSON object or array, and it must be inspected or
        /// cast before use.
        /// </summary>
        public object sim { get; set; }
        public string pin { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string rat { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
/// <summary>
/// Holds only the method. Profiles use this in place of the fuller Ipv6 block that status items
/// carry.
/// </summary>
public class Ipv6Setting
    {
        public string method { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_Ethernet
    {
        /// <summary>
        /// linkSpeed is an int, but linkDetected and linkAutoneg are strings. When unset, the speed
        /// is written as 0, while the null strings are dropped.
        /// </summary>
        public int linkSpeed { get; set; }
        public string linkDetected { get; set; }
        public string linkAutoneg { get; set; }
        public string duplex { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Mil_Wifi
    {
        public string ssid { get; set; }
        public string password { get; set; }
        public string bssid { get; set; }
        public string encryption { get; set; }
        public string operationMode { get; set; }
        public string signal { get; set; }
        public string frequency { get; set; }
        /// <summary>
        /// channel, like linkSpeed, is an int and is always written, even when the Wi-Fi strings
        /// around it are null and dropped.
        /// </summary>
        public int channel { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_EthernetDataItem
    {
        public string name { get; set; }
        public string deviceName { get; set; }
        public string macAddress { get; set; }
        public string connectionStatus { get; set; }
        public string networkType { get; set; }
        public string ipMethod { get; set; }
        public string profile { get; set; }
        public Ipv4 ipv4 { get; set; }
        /// <summary>
        /// Status items use Ipv6, while ProfilesItem and the medium profiles use Ipv6Setting, so
        /// the two aren't interchangeable.
        /// </summary>
        public Ipv6 ipv6 { get; set; }
        public Mil_Ethernet ethernet { get; set; }
        public Mil_Wifi wifi { get; set; }
        public Mil_Cellular cellular { get; set; }
        /// <summary>
        /// Profile names are kept in the order of the JSON array.
        /// </summary>
        public List<string> profileFailoverPriority { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class Mil3_4_EthernetRoot
    {
        public int count { get; set; }
        public List<Mil3_4_EthernetDataItem> data { get; set; }
    }
}
