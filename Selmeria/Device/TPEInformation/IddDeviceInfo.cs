namespace Selmeria.Device.TPEInformation
{
    /// <summary>
    /// consoleSupport 回傳的支援協議
    /// </summary>
    public class IDDConsoleSupport
    {
        /// <summary>
        /// http
        /// </summary>
        public int http { get; set; }

        /// <summary>
        /// https
        /// </summary>
        public int https { get; set; }

        /// <summary>
        /// https_ipv6
        /// </summary>
        public int https_ipv6 { get; set; }

        /// <summary>
        /// ssh
        /// </summary>
        public int ssh { get; set; }

        /// <summary>
        /// ssh_ipv6
        /// </summary>
        public int ssh_ipv6 { get; set; }

        /// <summary>
        /// telnet
        /// </summary>
        public int telnet { get; set; }
    }

    /// <summary>
    /// 裝置的定位協議
    /// </summary>
    public class IDDLocateSupport
    {
        /// <summary>
        /// ipv4Support
        /// </summary>
        public bool ipv4Support { get; set; }

        /// <summary>
        /// ipv6Support
        /// </summary>
        public bool ipv6Support { get; set; }
    }

    /// <summary>
    /// 裝置的分配IP
    /// </summary>
    public class IDDAssignIPSupport
    {
        /// <summary>
        /// ipv6Support
        /// </summary>
        public bool ipv6Support { get; set; }

        /// <summary>
        /// ipv6SupportOption
        /// </summary>
        public int ipv6SupportOption { get; set; }
    }

    /// <summary>
    /// 允許名單
    /// </summary>
    public class IDDAllowListSupport
    {
        /// <summary>
        /// allowListSupport
        /// </summary>
        public bool allowListSupport { get; set; }

        /// <summary>
        /// maxRulesNumber
        /// </summary>
        public int maxRulesNumber { get; set; }
    }

    /// <summary>
    /// 設定組態
    /// </summary>
    public class IDDConfigurationSupport
    {
        /// <summary>
        /// configurationSupport
        /// </summary>
        public bool configurationSupport { get; set; }

        /// <summary>
        /// gsdFileSupport
        /// </summary>
        public bool gsdFileSupport { get; set; }
    }

    /// <summary>
    /// 憑證
    /// </summary>
    public class IDDCertificateSupport
    {
        /// <summary>
        /// certificateSupport
        /// </summary>
        public bool certificateSupport { get; set; }
    }

    /// <summary>
    /// 已知裝置資訊
    /// </summary>
    public class IDDDsciTypeSupport
    {
        /// <summary>
        /// dsciTypeSupport
        /// </summary>
        public int dsciTypeSupport { get; set; }
    }

    /// <summary>
    /// IDD支援資訊
    /// </summary>
    public class IDDSupportInfo
    {
        /// <summary>
        /// IDD支援的內部協議
        /// </summary>
        public IDDConsoleSupport console { get; set; }

        /// <summary>
        /// 支援的定位協議
        /// </summary>
        public IDDLocateSupport locate { get; set; }

        /// <summary>
        /// 支援的AssignIP種類
        /// </summary>
        public IDDAssignIPSupport assignIp { get; set; }

        /// <summary>
        /// 白名單
        /// </summary>
        public IDDAllowListSupport allowList { get; set; }

        /// <summary>
        /// 是否支援編輯設定組態
        /// </summary>
        public IDDConfigurationSupport configuration { get; set; }

        /// <summary>
        /// 憑證
        /// </summary>
        public IDDCertificateSupport certificate { get; set; }

        /// <summary>
        /// 已知裝置
        /// </summary>
        public IDDDsciTypeSupport dsciType { get; set; }
    }

    /// <summary>
    /// Idd設備訊息
    /// </summary>
    public class IDDDeviceInfo
    {
        /// <summary>
        /// modelName
        /// </summary>
        public string modelName { get; set; }

        /// <summary>
        /// serverName
        /// </summary>
        public string serverName { get; set; }

        /// <summary>
        /// ipv4Address1
        /// </summary>
        public string ipv4Address1 { get; set; }

        /// <summary>
        /// ipv4Address2
        /// </summary>
        public string ipv4Address2 { get; set; }

        /// <summary>
        /// ipv6Address1
        /// </summary>
        public string ipv6Address1 { get; set; }

        /// <summary>
        /// ipv6Address2
        /// </summary>
        public string ipv6Address2 { get; set; }

        /// <summary>
        /// macAddress1
        /// </summary>
        public string macAddress1 { get; set; }

        /// <summary>
        /// macAddress2
        /// </summary>
        public string macAddress2 { get; set; }

        /// <summary>
        /// serialNo
        /// </summary>
        public string serialNo { get; set; }

        /// <summary>
        /// firmwareVersion
        /// </summary>
        public string firmwareVersion { get; set; }

        /// <summary>
        /// loginPermission
        /// </summary>
        public int loginPermission { get; set; }

        /// <summary>
        /// DeviceLockStatus
        /// </summary>
        public bool lockStatus { get; set; }

        /// <summary>
        /// fromLAN
        /// </summary>
        public int fromLAN { get; set; }

        /// <summary>
        /// IDD支援的功能資訊
        /// </summary>
        public IDDSupportInfo support { get; set; }
    }

}
