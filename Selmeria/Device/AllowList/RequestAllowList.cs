/*
 * Bundles the allow list switch, its rules and the target device address.
 */
using System.Collections.Generic;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// Request message for allow list
    /// </summary>
    public class RequestAllowList
    {
        public bool enable { get; set; }
        /// <summary>
        /// Each rule carries its own active flag.
        /// </summary>
        public List<AllowListRule> rule { get; set; }
        public IDDDeviceAddress deviceAddress { get; set; }
    }
}
