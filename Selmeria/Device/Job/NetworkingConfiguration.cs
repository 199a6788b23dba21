/*
 * Network settings as plain properties. EthernetRoot gives a port's mode, enable flag and
 * ProfilesItem list. CellularRoot gives a modem's keepalive, profile timeout and profiles, and
 * each profile nests a PdpContext holding its APN and Auth credentials.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class EthernetRoot
    {
        public string mode { get; set; }
        public bool enable { get; set; }
        public List<ProfilesItem> profiles { get; set; }
    }
    
    public class CellularRoot
    {
        public int id { get; set; }
        /// <summary>
        /// enable is a string here, while Keepalive.enable and EthernetRoot.enable are bools.
        /// </summary>
        public string enable { get; set; }
        public Keepalive keepalive { get; set; }
        public int profileTimeout { get; set; }
        public List<CellularProfilesItem> profiles { get; set; }
    }

    public class CellularProfilesItem
    {
        public string pinCode { get; set; }
        public int simSlot { get; set; }
        public string name { get; set; }
        public PdpContext pdpContext { get; set; }
    }

    public class Keepalive
    {
        public int intervalSec { get; set; }
        public bool enable { get; set; }
        public string targetHost { get; set; }
    }

    public class Auth
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class PdpContext
    {
        public string apn { get; set; }
        public Auth auth { get; set; }
        public string type { get; set; }
    }
}
