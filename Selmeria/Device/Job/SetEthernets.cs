/*
 * Ethernet network layout as plain data. EthernetConfig names a network type, lists interfaces,
 * orders WAN interfaces and sets failback checking, and EthernetConfigData wraps it under data.
 * Each InterfacesListItem names its section and options. The SectionContent subclasses WAN, LAN,
 * LANBridge, Manual and None hold section-specific fields, with None holding none.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public abstract class SectionContent
    {
        protected SectionContent()
        {
        }
    }

    public class WAN : SectionContent
    {
        public bool keepAlive { get; set; }
        public int retryThreshold { get; set; }
        public int timeout { get; set; }
        public List<string> priority { get; set; }
        public List<string> profile { get; set; }
    }

    public class LAN : SectionContent
    {
        public bool dhcp { get; set; }
        public int timeout { get; set; }
        public List<string> profile { get; set; }
    }
    
    public class LANBridge : SectionContent
    {
        public bool dhcp { get; set; }
        public string ipv4Address { get; set; }
        public string subnetMask { get; set; }
    }

    public class Manual : SectionContent
    {
        public int timeout { get; set; }
        public List<string> profile { get; set; }
    }

    public class None : SectionContent
    {
        public None()
        {
        }
    }

    public class OptionsItem
    {
        public string section { get; set; }
        public List<string> profile { get; set; }
    }

    public class InterfacesListItem
    {
        public string name { get; set; }
        public string section { get; set; }
        public List<OptionsItem> options { get; set; }
        /// <summary>
        /// Typed as object rather than SectionContent, so nothing here ties the value to the
        /// section string; readers must check and convert it themselves.
        /// </summary>
        public object content { get; set; }
    }
    
    public class FailbackSettingItem
    {
        /// <summary>
        /// Nullable, so an absent value stays null and can be told apart from false.
        /// </summary>
        public bool? enable { get; set; }
        public int checkInterval { get; set; }
    }

    public class EthernetConfig
    {
        public string networkType { get; set; }
        public List<InterfacesListItem> interfacesList { get; set; }
        public List<string> wanInterfacePriority { get; set; }
        public FailbackSettingItem failbackSetting { get; set; }
    }
    
    public class EthernetConfigData
    {
        public EthernetConfigData()
        {
        }

        public EthernetConfig data { get; set; }
    }
}
