using System.Collections.Generic;

namespace Selmeria.Device.TPEInformation
{
    public class DeviceInfoList
    {
        /// <summary>
        /// count
        /// </summary>
        public int count { get; set; }

        /// <summary>
        /// data
        /// </summary>
        public List<DeviceInfo> data { get; set; }
    }

    /// <summary>
    /// TPE與平台搜到的的設備
    /// </summary>
    public class TpeAndPlatformListData
    {
        /// <summary>
        /// tpe設備
        /// </summary>
        public List<DeviceInfo> tpeDevices { get; set; }

        /// <summary>
        /// 平台設備
        /// </summary>
        public List<PlatformDevicesItem> platformDevices { get; set; }

        /// <summary>
        /// DeviceList
        /// </summary>
        public List<IDDDeviceInfo> deviceList { get; set; }
    }

    /// <summary>
    /// TPE與平台掃描收獲
    /// </summary>
    public class TpeAndPlatformList
    {
        /// <summary>
        /// data
        /// </summary>
        public TpeAndPlatformListData data { get; set; }
    }
}
