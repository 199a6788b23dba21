/*
 * Shape of one network interface entry in a JSON list, carrying its identity, link status, address
 * method, capabilities and profile list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ReturnEthernetsItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public string mac { get; set; }
        public string status { get; set; }
        public string mode { get; set; }
        public string ipMethod { get; set; }
        public string profile { get; set; }
        public Capabilities capabilities { get; set; }
        /// <summary>
        /// The class attribute already drops null members when Json.NET writes this class, and this
        /// attribute repeats that for dhcpServer alone. id is still written, as 0 when unset,
        /// because an int cannot be null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DhcpServer dhcpServer { get; set; }
        public List<EthernetProfilesItem> profiles { get; set; }
    }
}
