using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Control
{
    /// <summary>
    /// Names that the control behaviours use for the library types and return codes of DSCI.dll
    /// and sdsci.dll and for model flags. The values are those of DSCI, SDSCI, DsList and DsIDMap.
    /// </summary>
    public enum DSCIReturnCode
    {
        DSCI_TYPE_TPE2 = DsList.DSCI_TYPE_DSCI,
        DSCI_TYPE_TPE3 = DsList.DSCI_TYPE_SDSCI,
        DSC_NOERR = DSCI.DSC_OK,
        DSCE_TIMEOUT = DSCI.DSC_TOUT,
        DSCE_SOCKET = DSCI.DSC_SOCKET,
        DSCE_PARAM = DSCI.DSC_PARAM,
        DSCE_UNSUPPORTED = SDSCI.SDSC_CMD_ERROR,
        DSCE_LIB_INITIAL = SDSCI.SDSC_CURL_INIT,
        DSCE_LIB_PERFORM = SDSCI.SDSC_CURL_PERFORM,
        DSCE_NOT_LOGIN = SDSCI.SDSC_NOT_LOGIN,
        DSCE_PERMISSION = SDSCI.SDSC_PERMISSION
    }

    public enum DCDSType
    {
        DC_TYPE = DsList.DSCI_TYPE_DSCI,
        SDC_TYPE = DsList.DSCI_TYPE_SDSCI
    }

    public enum EventStruct
    {
        DSCE_SUCCEED = DSCI.DSC_OK
    }

    public enum ModelFlag : uint
    {
        // more than one network interface (dual LAN)
        MF_SUPPORT_MULTINET = DsIDMap.MF_NP_DUAL
    }

    public enum DeviceType : uint
    {
        // model-flag bits that no model of DsIDMap sets: none of the listed models is a camera or an encoder
        DEV_TPE_IS_CAM = 0x10000000,
        DEV_TPE_IS_ENCORDER = 0x20000000
    }

    public enum CommandResponse
    {
        OK = 200
    }
}
