/*
 * Data shapes for assigning IP settings to device Ethernet ports, all plain settable properties
 * with no logic. AssignIPItem carries a list of AssignIPRoot entries. Each entry holds one port's
 * id, mode and enable flag plus a list of ProfilesItem addressing profiles. AssignIPOfJobs wraps
 * an AssignIPItem together with the target device IP list. The three EthernetsBaseItem subclasses
 * are separate per-port shapes, ranging from a full address set down to a link-local flag or an
 * IPv6 method alone.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    /// <summary>
    /// Has no members, and its protected constructor means only subclasses are created, so it
    /// serves as the common type for the three per-port item shapes.
    /// </summary>
    public abstract class EthernetsBaseItem
    {
        protected EthernetsBaseItem()
        {
        }
    }

    public class AssignIPEthernetsItem : EthernetsBaseItem
    {
        public int id { get; set; }
        public bool enable { get; set; }
        public bool enableDhcp { get; set; }
        public bool wan { get; set; }
        public string ipv6Method { get; set; }
        public string ipv6Mode { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public bool enableLinkLocal { get; set; }
        public string ipv6Address { get; set; }
    }

    public class LinkLocalItem : EthernetsBaseItem
    {
        public int id { get; set; }
        public bool enable { get; set; }
        public bool enableLinkLocal { get; set; }
    }

    public class IPV6Item : EthernetsBaseItem
    {
        public int id { get; set; }
        public bool enable { get; set; }
        public string ipv6Method { get; set; }
    }

    public class AssignIPItem
    {
        public List<AssignIPRoot> ethernets { get; set; }
    }

    public class ProfilesItem
    {
        public bool activate { get; set; }
        public string ipMethod { get; set; }
        public string ipv4Method { get; set; }
        public string ipv6Method { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
    }

    public class DhcpServer
    {
        public string enable { get; set; }
        public string startIp { get; set; }
        public string endIp { get; set; }
        public string leaseTime { get; set; }
    }

    public class AssignIPRoot
    {
        public int id { get; set; }
        public string mode { get; set; }
        public bool enable { get; set; }
        public List<ProfilesItem> profiles { get; set; }
        public string ipv6Address { get; set; }
        public string ipv4Address { get; set; }
    }
}
