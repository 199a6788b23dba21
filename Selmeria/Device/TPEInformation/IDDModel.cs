/*
 * Names used by the network-setting behaviour for the two library types, address slots, station
 * slots, IP configuration options and the return codes of DSCI.dll and sdsci.dll. The values are
 * those of DSCI, SDSCI, DsList and DsIDMap.
 */
namespace Selmeria.Device.TPEInformation
{
    public static class IDDModel
    {
        public const int Type_DSCI = DsList.DSCI_TYPE_DSCI;
        public const int Type_SDSCI = DsList.DSCI_TYPE_SDSCI;

        // the device answered on its second LAN (DS_INFO.from_ip_flag)
        public const byte FROM_IP_SDS = DSCI.FROM_LAN2;

        // DS_INFO.flag bit 0: the device is reached by broadcast, without ARP entry and route
        public const ushort DSINFO_FLAG_BCAST_ENABLE = 0x0001;

        // models whose netmask and gateway are read directly (dual LAN); the others through dsc_GetIfConfig
        public const uint MODEL_SUPPORT_SYSINFO_FLAG = DsIDMap.MF_NP_DUAL;

        // number of interfaces that dsc_GetIfConfig may fill (one IFCONFIGINFO)
        public const int IF_MAX_TYPE_SSI = 1;

        public const int IPv6NotSupport = 0;
        public const int IPv6Supported = 1;

        // index of network_setting[] for the first and the second LAN
        public const int STATION_TYPE_INET = 0;
        public const int STATION_TYPE_SDS = 1;

        // slots of DSCI.GetIPv6ListFromDs_Info
        public enum IPv6AddressIndex
        {
            FE80Index = 0,
            GlobalIndex = 1
        }

        public static class IPConfigOption
        {
            public const int Static = DsList.IPCONFIGOPTION_STATIC;
            public const int DHCP = DsList.IPCONFIGOPTION_DHCP;
            // not read from the device yet
            public const int None = -1;
        }

        public static class IPConfigv6Option
        {
            public const int Static = DsList.IPV6CONFIGOPTION_STATIC;
            public const int Auto = DsList.IPV6CONFIGOPTION_AUTO;
            public const int None = DsList.IPV6CONFIGOPTION_DISABLE;
        }
    }

    public static class IDDMapping
    {
        public const int DSC_NO_ERROR = DSCI.DSC_OK;
        public const int DSC_ERR_TIMEOUT = DSCI.DSC_TOUT;
        public const int DSC_ERR_SOCKET = DSCI.DSC_SOCKET;
        public const int DSC_ERR_PARAM = DSCI.DSC_PARAM;

        public const int SDSC_SUCCESS = SDSCI.SDSC_OK;
        public const int SDSC_ERR_NOT_SUPPORT = SDSCI.SDSC_CMD_ERROR;
        public const int SDSC_ERR_CONNECT = SDSCI.SDSC_CURL_INIT;
        public const int SDSC_ERR_SEND = SDSCI.SDSC_CURL_PERFORM;
        public const int SDSC_ERR_PARAM = SDSCI.SDSC_PARAM;
        public const int SDSC_REQUEST_SESSION_TIMEOUT = SDSCI.SDSC_NOT_LOGIN;
        public const int SDSC_ACCOUNT_AUTH_DENY = SDSCI.SDSC_PERMISSION;
    }
}
