using ThingsPro.ProxyRestfulApi.Utils;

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
    }
}
