
namespace Selmeria.Utility
{
    public class PlatformGeneralData
    {
        public DeviceInfo data { get; set; }
    }

    public class NetworkNameIndex
    {
        public string name { get; set; }

        public int index { get; set; }
    }

    public class PingIPandIndex
    {
        public string ipAddress { get; set; }

        public string mac { get; set; }

        public int index { get; set; }

        public bool ping_status { get; set; }
    }

    public enum ScanType
    {
        /// <summary>
        /// default scan by mDNS.
        /// </summary>
        MDNS = 0,

        /// <summary>
        /// Use IPv6 to Scan.
        /// </summary>
        IPV6,

        /// <summary>
        /// found by the mDNS scan (the same as MDNS).
        /// </summary>
        mdns = MDNS,
        Existing,
        FULL_SCAN,
        Reachable,
        SCANTYPE_UPDATE,
        SELMERIA_NEW_DEVICE,
        SELMERIA_PLATFORM,

        /// <summary>
        /// unlocked through the device's agent (MEM platform), the same as SELMERIA_PLATFORM.
        /// </summary>
        mem = SELMERIA_PLATFORM,
    }
}
