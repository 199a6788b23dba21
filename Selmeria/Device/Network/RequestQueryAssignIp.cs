/*
 * Wraps a list of device addresses into one request object.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Network
{
    public class RequestQueryAssignIp
    {
        public List<TPEInformation.IDDDeviceAddress> deviceAddressList { get; set; }
    }
}
