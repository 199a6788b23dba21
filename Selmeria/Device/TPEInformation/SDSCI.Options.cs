/*
 * Two SDSCI option enums whose numeric values go straight to the library: a locate switch and the
 * choice of whether a factory reset keeps network settings.
 */
namespace Selmeria.Device.TPEInformation
{
    public partial class SDSCI
    {
        // SET_LOCATE.locate_option
        public enum LOCATE_OPTION_TYPE
        {
            IS_LOCATE_CLOSE = 0,
            IS_LOCATE_LAN = 1
        }

        // keep_ip_setting argument of sdsc_LoadFactoryDefault
        public enum ENUM_SDSCI_KEEP_NETWORK_SETTING
        {
            SDSCI_LOAD_FACTORY_DEFAULT = 0,
            SDSCI_KEEP_NETWORK_SETTING = 1
        }
    }
}
