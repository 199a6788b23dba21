/*
 * Response object that nests a list of per-device network settings under a data property; both
 * levels start as null.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Network
{
    public class ResponseQueryAssignIp
    {
        public ResponseQueryAssignIpData data { get; set; }
    }
    public class ResponseQueryAssignIpData
    {
        public List<NetworkSetting> settingList { get; set; }
    }
}
