/*
 * Holds one route entry as a plain data object with a name, a device type and an integer priority.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;
using RestSharp;

namespace Selmeria.Device.MemPlatformInfo
{
    public class RouteListItem
    {
        public string name { get; set; }
        public string deviceType { get; set; }
        public int priority { get; set; }
    }
}
