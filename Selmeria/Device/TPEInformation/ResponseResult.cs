using System.Collections.Generic;

namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// 執行結果
    /// </summary>
    public class IDDResultSchema
    {
        /// <summary>
        /// IPAddress
        /// </summary>
        public string ipAddress { get; set; }

        /// <summary>
        /// MAC
        /// </summary>
        public string macAddress { get; set; }

        /// <summary>
        /// 狀態訊息
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 狀態代號
        /// </summary>
        public int code { get; set; }
    }

    /// <summary>
    /// 結果
    /// </summary>
    public class IDDResponseResult
    {
        /// <summary>
        /// 執行結果
        /// </summary>
        public List<IDDResultSchema> result { get; set; }
    }

    /// <summary>
    /// 結果輸出
    /// </summary>
    public class IDDResponse
    {
        /// <summary>
        /// data
        /// </summary>
        public IDDResponseResult data { get; set; }
    }

    /// <summary>
    /// 解開鎖定後回應
    /// </summary>
    public class IDDUnlockResponse
    {
        /// <summary>
        /// data
        /// </summary>
        public IDDUnlockResponseResult data { get; set; }
    }

    /// <summary>
    /// 解除鎖定後回應-回應
    /// </summary>
    public class IDDUnlockResponseResult
    {
        /// <summary>
        /// 執行結果
        /// </summary>
        public List<IDDUnlockResultSchema> result { get; set; }
    }

    /// <summary>
    /// 解除鎖定後回應-執行結果
    /// </summary>
    public class IDDUnlockResultSchema : IDDResultSchema
    {
        public IDDDeviceInfo deviceInformation { get; set; }
    }

    /// <summary>
    /// IDD 操作狀態
    /// </summary>
    public class IDDDeviceOperationStatus
    {
        /// <summary>
        /// Ip
        /// </summary>
        public string ipAddress { get; set; }

        /// <summary>
        /// mac address
        /// </summary>
        public string macAddress { get; set; }

        /// <summary>
        /// 型號
        /// </summary>
        public string modelName { get; set; }

        /// <summary>
        /// server name
        /// </summary>
        public string serverName { get; set; }

        /// <summary>
        /// 狀態
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// 最後更新時間
        /// </summary>
        public string lastUpdatedTime { get; set; }

        /// <summary>
        /// 訊息
        /// </summary>
        public IDDDeviceOperationStatusMessage message { get; set; }
    }

    /// <summary>
    /// 訊息內容
    /// </summary>
    public class IDDDeviceOperationStatusMessage
    {
        /// <summary>
        /// key
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// value
        /// </summary>
        public string value { get; set; }
    }
}
