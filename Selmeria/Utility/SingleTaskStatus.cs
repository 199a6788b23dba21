/*
 * Per-device status snapshot keyed by MAC address, covering registration, upgrade and
 * configuration.
 */
namespace Selmeria.Utility
{
    public class SingleTaskStatus
    {
        public string macAddress { get; set; }
        public string registrationStatus { get; set; }
        public string softwareUpgradeStatus { get; set; }
        public string configurationStatus { get; set; }
    }
}
