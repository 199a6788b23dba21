using System.Collections.Generic;
using Selmeria.Utility;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    ///TPE Parameter-裝置資訊
    /// </summary>
    public class IDDDeviceAddress
    {
        /// <summary>
        /// ipAddress
        /// </summary>
        public string ipAddress { get; set; }

        /// <summary>
        /// macAddress
        /// </summary>
        public string macAddress { get; set; }
    }

    /// <summary>
    /// 掃描區塊
    /// </summary>
    public class IDDScanIpRange
    {
        /// <summary>
        /// startIpAddress
        /// </summary>
        public string startIpAddress { get; set; }

        /// <summary>
        /// endIpAddress
        /// </summary>
        public string endIpAddress { get; set; }
    }

    /// <summary>
    /// TPE Parameter-物件
    /// </summary>
    public abstract class AbstractIDDDeviceScanning
    {
        /// <summary>
        /// 帳號
        /// </summary>
        public ParameterForDeviceScanning iddAccount { get; set; }
    }

    /// <summary>
    /// TPE-Parameter
    /// </summary>
    public class ParameterForIDDDeviceScanning : AbstractIDDDeviceScanning
    {
        /// <summary>
        /// deviceAddressList
        /// </summary>
        public List<IDDDeviceAddress> deviceAddressList { get; set; }

        /// <summary>
        /// searchIpList
        /// </summary>
        public List<string> searchIpList { get; set; }

        /// <summary>
        /// searchIpRange
        /// </summary>
        public IDDScanIpRange searchIpRange { get; set; }
    }

    /// <summary>
    /// 列表
    /// </summary>
    public class IDDDeviceListData
    {
        /// <summary>
        /// deviceList
        /// </summary>
        public List<IDDDeviceInfo> deviceList { get; set; }
    }

    /// <summary>
    /// 掃描到的裝置列表
    /// </summary>
    public class IDDDeviceListResponse
    {
        /// <summary>
        /// data
        /// </summary>
        public IDDDeviceListData data { get; set; }
    }
}
