namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// Allow list rule context
    /// Contains ipaddress, netmask, active toggle.
    /// </summary>
    public class AllowListRule
    {
        public bool active { get; set; }
        public string ipAddress { get; set; }
        public string netmask { get; set; }
    }
}
