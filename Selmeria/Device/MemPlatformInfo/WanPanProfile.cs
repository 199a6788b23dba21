/*
 * Profile shapes for Wi-Fi and cellular links. Both derive from the empty
 * AbstractEthernetProfilesItem, so either can be held through the base type. Both drop null
 * members when Json.NET writes them. GetProfilesData wraps a list of EthernetProfilesItem with its
 * count.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
public abstract class AbstractEthernetProfilesItem
    {
        /// <summary>
        /// Being protected, this constructor runs only when WifiProfilesItem, CellularProfilesItem
        /// or another subclass is built.
        /// </summary>
        protected  AbstractEthernetProfilesItem()
        {
        }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class WifiProfilesItem : AbstractEthernetProfilesItem
    {
        public Ipv4 ipv4 { get; set; }
        public Ipv6Setting ipv6 { get; set; }
        public Mil_Wifi wifi { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class CellularProfilesItem : AbstractEthernetProfilesItem
    {
        public Ipv4 ipv4 { get; set; }
        public Ipv6Setting ipv6 { get; set; }
        public Mil_Cellular cellular { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class GetProfilesData
    {
        /// <summary>
        /// The list holds EthernetProfilesItem, not the Wi-Fi or cellular subclasses above.
        /// </summary>
        public List<EthernetProfilesItem> data { get; set; }
        public int count { get; set; }
    }
}
