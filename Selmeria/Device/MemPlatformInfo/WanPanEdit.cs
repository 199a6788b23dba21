/*
 * Shapes for editing network settings. SettingNetworkRoot wraps SettingNetworkData, which carries
 * the network type, DHCP server settings, profiles and failover order. ProfilesItem describes one
 * profile, and ConnectivityCheck gives its reachability test.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp.Serializers;
namespace  Selmeria.Device.MemPlatformInfo
{
/// <summary>
/// Has no members, and because its constructor is protected it can only be built through a
/// subclass.
/// </summary>
public abstract class MEMethernetAssignBaseItem
    {
        protected  MEMethernetAssignBaseItem()
        {
        }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ConnectivityCheck
    {
        public string method { get; set; }
        /// <summary>
        /// interval and pingTimeout are int, so they are written as 0 when unset, even though the
        /// null host and method strings are dropped.
        /// </summary>
        public int interval { get; set; }
        public int pingTimeout { get; set; }
        public string pingIPv4TargetHost { get; set; }
        public string pingIPv6TargetHost { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class ProfilesItem
    {
        /// <summary>
        /// active is a bool, so an absent key reads as false.
        /// </summary>
        public bool active { get; set; }
        public string name { get; set; }
        public string ipMethod { get; set; }
        public Ipv4 ipv4 { get; set; }
        public Ipv6Setting ipv6 { get; set; }
        public ConnectivityCheck connectivityCheck { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class SettingNetworkData
    {
        public string networkType { get; set; }
        public DhcpServer dhcpServer { get; set; }
        /// <summary>
        /// profiles holds EthernetProfilesItem, not the ProfilesItem declared above, so the two
        /// shapes are kept apart.
        /// </summary>
        public List<EthernetProfilesItem> profiles { get; set; }
        public List<string> profileFailoverPriority { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class SettingNetworkRoot
    {
        public SettingNetworkData data { get; set; }
    }
}
