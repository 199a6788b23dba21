/*
 * Wraps a list of per-device network settings into one request object.
 */
using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Network
{
    public class RequestAssignIP
    {
        public List<NetworkSetting> settingList { get; set; }
    }
}
