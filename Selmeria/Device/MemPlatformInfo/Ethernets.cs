/*
 * Json.NET data shapes for a device's REST interface: the login reply, WAN and wired-port status
 * lists, and network configuration in one form read from the device and another sent to it. Reply
 * envelopes wrap their payload in a data property (Root, WanRoot, OverallEthernetRoot,
 * AgentEthernetRoot, LogLevelOfMCMData), and MemLoginDevice reads the token and user id out of
 * Root. Status item types such as EthernetsItem, CellularsItem and WifisItem carry live values
 * like status, mac and address fields, while the matching assign types leave those out. Every
 * interface kind shares EthernetProfilesItem, so cellular, Wi-Fi and wired profile fields sit side
 * by side in one shape.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmeria.Device.MemPlatformInfo
{
    /// <summary>
    /// One role of a logged-in user, as listed in User.roles.
    /// </summary>
    public class RolesItem
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// User record inside the login reply; GetLogin copies only its id onto the login object.
    /// Timestamps such as createdAt and loginAt, and isActive, are kept as raw strings, so
    /// deserialization does no date or boolean parsing on them.
    /// </summary>
    public class User
    {
        public List<RolesItem> roles { get; set; }
        public int id { get; set; }
        public string createdAt { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string description { get; set; }
        public string isActive { get; set; }
        public string loginAt { get; set; }
        public string expiredAfter { get; set; }
        public string changedPasswordAt { get; set; }
        public int lastReadLogID { get; set; }
        public string remindPasswordExpiredAfter { get; set; }
        public List<string> permissions { get; set; }
    }

    /// <summary>
    /// Payload of a successful login; token is what GetLogin hands back through its deviceToken
    /// reference.
    /// </summary>
    public class Data
    {
        public string token { get; set; }
        public User user { get; set; }
    }

    /// <summary>
    /// Top-level login reply. Both token and user are reached through data, so a reply with no data
    /// object leaves it null and any caller that dereferences it throws.
    /// </summary>
    public class Root
    {
        public Data data { get; set; }
    }

    /// <summary>
    /// WAN addressing; dns is a list so several resolvers can be carried.
    /// </summary>
    public class WanData
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
    }

    public class WanRoot
    {
        public WanData data { get; set; }
    }


    /// <summary>
    /// DHCP server settings shared by the status and assign shapes; the range bounds and leaseTime
    /// are plain strings and are not checked here.
    /// </summary>
    public class DhcpServer
    {
        public bool enable { get; set; }
        public bool status { get; set; }
        public string startIp { get; set; }
        public string endIp { get; set; }
        public string leaseTime { get; set; }
    }

    /// <summary>
    /// One wired port inside an EthernetsRoot list; linkSpeed is a long here but an int in
    /// EthernetsItem.
    /// </summary>
    public class EthernetDataItem
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public int id { get; set; }
        public string status { get; set; }
        public string mac { get; set; }
        public long linkSpeed { get; set; }
        public string ipv6Mode { get; set; }
        public bool wan { get; set; }
        public bool enable { get; set; }
        public bool enableDhcp { get; set; }
        public bool enableLinkLocal { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public DhcpServer dhcpServer { get; set; }
    }

    public class EthernetsRoot
    {
        /// <summary>
        /// count is taken as sent and is not compared with data.Count.
        /// </summary>
        public int count { get; set; }
        public List<EthernetDataItem> data { get; set; }
    }

    /// <summary>
    /// Credential pair serialized under the keys username and password.
    /// </summary>
    public class Auth
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    /// <summary>
    /// A wrapper object, so keep-alive appears in the JSON as a nested object holding enable rather
    /// than as a bare flag.
    /// </summary>
    public class ConnectionKeepAlive
    {
        public bool enable { get; set; }
    }

    /// <summary>
    /// Packet data context of a profile; only the apn is modelled.
    /// </summary>
    public class EthernetPdpContext
    {
        public string apn { get; set; }
    }

    public class Route
    {
        /// <summary>
        /// default is a C# keyword, so the @ prefix is needed; Json.NET still reads and writes the
        /// key as default.
        /// </summary>
        public string @default { get; set; }
        public List<string> priorityList { get; set; }
    }

    public class BridgeIpv4
    {
        public string ip { get; set; }
        public string netmask { get; set; }
    }

    /// <summary>
    /// With null handling set to Ignore, an unset ipv4TargetHost or ipv6TargetHost is left out of
    /// the written JSON, while the three int settings are value types and are always written, as 0
    /// when never set.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CheckAlive
    {
        public string method { get; set; }
        public string ipv4TargetHost { get; set; }
        public string ipv6TargetHost { get; set; }
        public int pingTimeout { get; set; }
        public int checkInterval { get; set; }
        public int retryThreshold { get; set; }
    }

    /// <summary>
    /// Empty base that lets AssignNetworkRelatedConfigurations.ethernets hold both assign shapes in
    /// one list; Json.NET resolves the contract from each element's runtime type, so each element
    /// is written with its own properties.
    /// </summary>
    public abstract class EthernetsAssignBaseItem
    {
    }

    /// <summary>
    /// Same fields as EthernetsAssignItem minus profiles, and without the Ignore null handling, so
    /// a null bridgeIpv4, dhcpServer or connectionKeepAlive is written as an explicit null.
    /// </summary>
    public class EthernetsAssignItemWithoutProfile : EthernetsAssignBaseItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public BridgeIpv4 bridgeIpv4 { get; set; }
        public DhcpServer dhcpServer { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
    }

    /// <summary>
    /// Assign shape that carries profiles; null members, a null profiles list among them, are left
    /// out of the request body.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class EthernetsAssignItem : EthernetsAssignBaseItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public BridgeIpv4 bridgeIpv4 { get; set; }
        public DhcpServer dhcpServer { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }

        public List<EthernetProfilesItem> profiles { get; set; }
    }

    /// <summary>
    /// Full wired-interface record as the device reports it, joining live state (status, mac,
    /// linkSpeed, ipv6Address) with the settings the assign shapes carry.
    /// </summary>
    public class EthernetsItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public string ipv4Method { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public string ipv6Method { get; set; }
        public string ipv6Address { get; set; }
        public string mac { get; set; }
        public int linkSpeed { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
        public BridgeIpv4 bridgeIpv4 { get; set; }
        public DhcpServer dhcpServer { get; set; }

        public List<EthernetProfilesItem> profiles { get; set; }
    }

    /// <summary>
    /// Null members are omitted when this is serialized again.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CellularsItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public string mac { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
        public List<EthernetProfilesItem> profiles { get; set; }
        public EthernetCapabilities capabilities { get; set; }
    }

    /// <summary>
    /// Cellular assign shape: CellularsItem without status, addressing and mac, but still with
    /// capabilities.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CellularsAssignItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
        public List<EthernetProfilesItem> profiles { get; set; }
        public EthernetCapabilities capabilities { get; set; }
    }

    public class EthernetCapabilities
    {
        public int sim { get; set; }
    }

    /// <summary>
    /// Security mode and password of a profile; the password travels as plain JSON text.
    /// </summary>
    public class EthernetSecurity
    {
        public string mode { get; set; }
        public string password { get; set; }
    }

    /// <summary>
    /// One connection profile shared by wired, cellular and Wi-Fi interfaces. Because nulls are
    /// omitted, fields that do not apply, such as ssid on a cellular profile, vanish from the JSON
    /// while they stay null, but simSlot, id and activate are value types and are always written.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class EthernetProfilesItem
    {
        public int simSlot { get; set; }
        public string pinCode { get; set; }
        public int id { get; set; }
        public bool activate { get; set; }
        public string ipMethod { get; set; }

        public string ssid { get; set; }
        public string ipv4Method { get; set; }
        public string ipv6Method { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public CheckAlive checkAlive { get; set; }
        public EthernetPdpContext pdpContext { get; set; }
        public EthernetSecurity security { get; set; }
    }

    /// <summary>
    /// Wi-Fi status record; null members are omitted on serialization.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WifisItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public string mac { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
        public List<EthernetProfilesItem> profiles { get; set; }
    }

    /// <summary>
    /// Wi-Fi assign shape: WifisItem without status, addressing and mac.
    /// </summary>
    [Newtonsoft.Json.JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WifisAssignItem
    {
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public bool enable { get; set; }
        public string mode { get; set; }
        public bool wan { get; set; }
        public int profileTimeout { get; set; }
        public int profileRetry { get; set; }
        public ConnectionKeepAlive connectionKeepAlive { get; set; }
        public List<EthernetProfilesItem> profiles { get; set; }
    }

    /// <summary>
    /// Routing plus all three interface kinds; used as the data of OverallEthernetRoot and nested
    /// inside AgentEthernetData.
    /// </summary>
    public class NetworkRelatedConfigurations
    {
        public Route route { get; set; }
        public List<EthernetsItem> ethernets { get; set; }
        public List<CellularsItem> cellulars { get; set; }
        public List<WifisItem> wifis { get; set; }
    }

    /// <summary>
    /// Write shape limited to wired interfaces and typed to EthernetsAssignItem only, unlike
    /// AssignNetworkRelatedConfigurations.
    /// </summary>
    public class AssignIPConfigurations
    {
        public List<EthernetsAssignItem> ethernets { get; set; }
    }

    // logLevelOfMCM
    public class LogLevelOfMCM
    {
        /// <summary>
        /// No Ignore handling is set on this class, so a null logLevel is written as null.
        /// </summary>
        public bool enable { get; set; }
        public string logLevel { get; set; }
    }

    public class LogLevelOfMCMData
    {
        public LogLevelOfMCM data { get; set; }
    }

    /// <summary>
    /// Agent-level snapshot bundling the enableMCM flag, the network configuration and the same
    /// log-level shape that LogLevelOfMCMData wraps.
    /// </summary>
    public class AgentEthernetData
    {
        public bool enableMCM { get; set; }        
        public NetworkRelatedConfigurations networkRelatedConfigurations { get; set; }
        public LogLevelOfMCM logLevelOfMCM { get; set; }
    }

    public class AgentEthernetRoot
    {
        public AgentEthernetData data { get; set; }
    }


    public class OverallEthernetRoot
    {
        public NetworkRelatedConfigurations data { get; set; }
    }

    /// <summary>
    /// Counterpart of NetworkRelatedConfigurations for sending; ethernets is typed to the base
    /// class so one list can mix items with and without profiles.
    /// </summary>
    public class AssignNetworkRelatedConfigurations
    {
        public Route route { get; set; }


        public List<EthernetsAssignBaseItem> ethernets { get; set; }
        public List<CellularsAssignItem> cellulars { get; set; }
        public List<WifisAssignItem> wifis { get; set; }
    }
}
