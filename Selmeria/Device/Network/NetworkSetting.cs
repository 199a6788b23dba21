/*
 * Plain data holders for a device's network settings: a model name, a device address, and separate
 * IPv4 and IPv6 configurations. Each configuration stores mode codes as integers and addresses as
 * strings, with no validation or logic.
 */
using Selmeria.Device.Network;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Network
{
    public class NetworkSetting
    {
        public string modelName { get; set; }
        public IDDDeviceAddress DeviceAddress { get; set; }
        public Ipv4Configuration ipv4Configuration { get; set; }
        public Ipv6Configuration ipv6Configuration { get; set; }
    }
    public class Ipv4Configuration
    {
        /// <summary>
        /// ipConfigOption is meant to hold one of these two codes, but nothing here rejects other
        /// integers.
        /// </summary>
        public const int ConfigOptionStatic = 0;
        public const int ConfigOptionIPv4DHCP = 1;
        public int ipConfigOption { get; set; }
        public string ipAddress { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
    }
    public class Ipv6Configuration
    {
        /// <summary>
        /// These three codes apply to ipConfigOption; ipSupportMode has no named constants here.
        /// </summary>
        public const int ConfigOptionStatic = 0;
        public const int ConfigOptionAuto = 1;
        public const int ConfigOptionDisable = 2;
        public int ipSupportMode { get; set; }
        public int ipConfigOption { get; set; }
        public string ipAddress { get; set; }
        /// <summary>
        /// The IPv6 prefix is a plain int, unlike the IPv4 netmask string, and its range is not
        /// checked.
        /// </summary>
        public int prefix { get; set; }
        public string gateway { get; set; }
        /// <summary>
        /// Only the IPv6 configuration carries a status message, which is a single key string.
        /// </summary>
        public StatusMessage message { get; set; }
    }
    public class StatusMessage
    {
        public string key { get; set; }
    }
}
