/*
 * Pairs an integer count with a list of DeviceInfo entries.
 */
using Selmeria.Utility;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Selmeria.Device.Scanning
{
    public class PlatformListData
    {
        public int count { get; set; }
        public List<DeviceInfo> data { get; set; }

        public PlatformListData()
        {
            
        }
    }
}
