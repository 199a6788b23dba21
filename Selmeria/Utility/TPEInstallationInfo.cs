namespace Selmeria.Utility
{
    public class LoadPlan
    {
        public List<string> deviceIpList { get; set; }
    }
    /// <summary>
    /// UaPRO job - TPE installation
    /// </summary>
    public class TPEInstallation
    {
        public bool enable { get; set; }
        public string installationVersion { get; set; }
        public string tpeLocalFileName { get; set; }
    }
    /// <summary>
    /// Software upgrade
    /// </summary>
    public class SoftwareUpgrade
    {
        public bool enable { get; set; }
        public bool auto { get; set; }
        public bool isLocal { get; set; }
        public string url { get; set; }

        public string softwareUpgradeFileName { get; set; }
    }

    /// <summary>
    /// UaPRO job - Configuration (CloudService)
    /// </summary>
    public class CloudService
    {
        public bool enable { get; set; }
        public string serviceType { get; set; }
        public object post { get; set; }
        public List<CloudServiceListItem> cloudServiceList { get; set; }
    }

    public class CloudServiceListItem
    {
        public string serviceType { get; set; }
        public object post { get; set; }
    }

    /// <summary>
    /// UaPRO job - Linux command execution (LinuxCommand)
    /// </summary>
    public class LinuxCommand
    {
        public bool enable { get; set; }
        public int timeout { get; set; }
        public string linuxCommandFileName { get; set; }
        public string linuxAccount { get; set; }
        public string linuxPassword { get; set; }
    }

    /// <summary>
    /// UaPRO job - Security (Security)
    /// </summary>
    public class Security
    {
        public bool disableProvisionService { get; set; }
        public string newPassword { get; set; }
    }

    /// <summary>
    /// UaPRO job - EthernetConfig
    /// </summary>
    public class Ethernet
    {
        public string networkInterface { get; set; }
        public bool wan { get; set; }
        public bool enableDhcp { get; set; }
        // If the "enableDhcp" equayl to false, it need to config.
        public string startAddress { get; set; }
        public int increment { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
    }
    public class PlanProtection
    {
        public string planName { get; set; }
        public string password { get; set; }
    }
}
