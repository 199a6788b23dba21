/*
 * Plain data classes describing a device's security settings: login-failure banning, idle logout
 * and firewall rules. Read shapes wrap their payload in a data property (LoginAndLogoutRoot,
 * LogoutRoot, LoginRoot, FirewallRoot), while write shapes name the payload by its section
 * (SetLogoutRoot, SetLoginRoot, SecurityFirewallItem). Fail2ban and IdleTimeout are shared by both
 * directions, so changing either alters reads and writes together.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class Fail2ban
    {
        public bool enable { get; set; }
        public int maxRetryCount { get; set; }
        /// <summary>
        /// Units of findDuration and bannedDuration are not stated here, unlike IdleTimeout.second.
        /// </summary>
        public int findDuration { get; set; }
        public int bannedDuration { get; set; }
    }

    public class IdleTimeout
    {
        public bool enable { get; set; }
        public int second { get; set; }
    }
    public class LoginAndLogoutData
    {
        public bool enable { get; set; }
        public int port { get; set; }
        public Fail2ban fail2ban { get; set; }
        public IdleTimeout idleTimeout { get; set; }
    }
    public class LoginAndLogoutRoot
    {
        public LoginAndLogoutData data { get; set; }
    }


    public class LogoutRoot
    {
        public IdleTimeout data { get; set; }
    }
    public class LoginRoot
    {
        public Fail2ban data { get; set; }
    }

    public class SetLogoutRoot
    {
        public IdleTimeout idleTimeout { get; set; }
    }

    public class SetLoginRoot
    {
        public Fail2ban fail2ban { get; set; }

    }

    public class FirewallDataItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public string protocol { get; set; }
        /// <summary>
        /// Ports and IPs are strings, so ranges or empty values pass through without numeric
        /// checks.
        /// </summary>
        public string gatewayPort { get; set; }
        public string sourceIp { get; set; }
        public string sourcePort { get; set; }
        public string destinationIp { get; set; }
        public string destinationPort { get; set; }
        public string option { get; set; }
    }

    public class FirewallRoot
    {
        /// <summary>
        /// count is held separately from data; nothing here keeps it equal to data.Count.
        /// </summary>
        public int count { get; set; }
        public List<FirewallDataItem> data { get; set; }
    }

    /// <summary>
    /// Differs from FirewallDataItem by having type and no option, so one cannot stand in for the
    /// other.
    /// </summary>
    public class SetFirewallItem
    {
        public int id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string gatewayPort { get; set; }
        public string protocol { get; set; }
        public string sourceIp { get; set; }
        public string sourcePort { get; set; }
        public string destinationIp { get; set; }
        public string destinationPort { get; set; }
    }

    public class SecurityFirewallItem
    {
        public Fail2ban fail2ban { get; set; }
        public IdleTimeout idleTimeout { get; set; }

        public List<SetFirewallItem> firewall { get; set; }

    }
}
