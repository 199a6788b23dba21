/*
 * Declares the managed binding to the native sdsci.dll library: the size limits and result codes
 * it uses, a callback type, its exported functions, and sequential, byte-packed structs that
 * mirror its memory layouts. Callers start with sdsc_init, which runs the native initialiser once
 * under a lock. sdsc_Attach then fills an SDS_INFO and writes an int through its pointer, and the
 * later device calls take an int handle. Request structs go in by value, and response structs go
 * by ref so the native side can fill them. policyCheck tests a candidate password against a
 * PASSWORD_STRENGTH obtained from the device, without calling native code.
 */
using System;
using System.Runtime.InteropServices;

namespace Selmeria.Device.TPEInformation
{
    public partial class SDSCI
    {
        /// <summary>
        /// Every DllImport below names this constant, so the library is resolved by this file name
        /// at the first call to any import.
        /// </summary>
        public const string sdsci = "sdsci.dll";

        /// <summary>
        /// These private lengths are used only as marshaling sizes inside the structs below. They
        /// have no "+ 1", so a ByValTStr sized by SVR_NAME_LEN holds at most 39 characters plus the
        /// terminator.
        /// </summary>
        private const int SVR_NAME_LEN = 40;
        private const int PREFIX_LENGTH = 256;
        private const int MAC_LEN = 6;
        private const int API_VERSION_LEN = 40;
        private const int MAX_VERSION_NUM = 64;

        /// <summary>
        /// Public buffer lengths. The structs add 1 to most of them for the terminating null, so a
        /// value of 40 yields a 41-character fixed field.
        /// </summary>
        public const int MODEL_NAME_LEN = 40;
        public const int FULL_SERIAL_NO_LEN = 13;
        public const int FIRMWARE_VERSION_LEN = 40;
        public const int UPTIME_LEN = 40;
        public const int MAX_IP_LEN = 40;
        public const int MAX_IP_NUM = 32;
        public const int MAX_MAC_LEN = 17;

        public const int SYS_LED_NUM = 3;
        public const int PORT_LED_NUM = 3;

        /// <summary>
        /// The XSRF token field in LOGIN_RESPONSE is this plus one, 65 characters, so it holds a
        /// token of up to 64 characters.
        /// </summary>
        public const int SDS_CSRF_TOKEN_LENGTH = 64;

        /// <summary>
        /// Success is the only positive code, and every failure below is negative. sdsc_init treats
        /// any value other than SDSC_OK as failure, including unlisted codes.
        /// </summary>
        public const int SDSC_OK = 1;
        public const int SDSC_FAIL = -1;
        public const int SDSC_CMD_ERROR = -2;
        public const int SDSC_CURL_INIT = -3;
        public const int SDSC_CURL_PERFORM = -4;
        public const int SDSC_CHANGE_PASSWORD = -5;
        public const int SDSC_PARAM = -6;
        public const int SDSC_NOT_LOGIN = -7;
        public const int SDSC_PERMISSION = -8;
        public const int SDSC_MAX_LIMIT = -9;
        public const int SDSC_MEM_ALLOC = -10;


        /// <summary>
        /// Each fixed string built from these lengths reserves one extra slot for the null. For
        /// example, USRNAMELEN + 1 gives a 33-byte ANSI field, and a longer managed username is cut
        /// to 32 characters when marshaled.
        /// </summary>
        public const int USRNAMELEN = 32;
        public const int DEVICE_LEN = 128;
        public const int SVRPASSWD_LEN = 256;
        public const int TIMESTAMP_LEN = 32;
        public const int FAIL_LOGIN_TIME_NUM = 3;
        public const int GROUP_NAME_LEN = 32;
        public const int MAX_LOGIN_MSG = 256;
        public const int RESPONSE_MSG = 256;

        /// <summary>
        /// Guards _AlreadyInit so that two threads calling sdsc_init at the same time cannot both
        /// run the native initialiser.
        /// </summary>
        private static readonly object _LockInit = new object();
        /// <summary>
        /// Set only after the native initialiser returns SDSC_OK. A failed attempt leaves it false,
        /// so the next sdsc_init call tries again.
        /// </summary>
        private static bool _AlreadyInit = false;

        /// <summary>
        /// NETWORK carries exactly this many IPv4 and IPv6 setting entries, and its ByValArray
        /// fields must hold arrays of exactly this length when marshaled into native memory.
        /// </summary>
        public const int MAX_NETWORK_SETTING = 2;
        public const int MAX_DNS_NUM = 2;
        public const int MAX_DNS_LEN = 255;
        /// <summary>
        /// This bounds both the IPv4 and the IPv6 accessible-IP tables, 16 entries each.
        /// </summary>
        public const int MAX_IPLIST_NUM = 16;

        public const int IP_CONFIG_STATIC = 0;
        public const int IP_CONFIG_DHCP = 1;

        public const int LAN_MODE_SWITCH = 0;
        public const int LAN_MODE_REDUNDANT = 1;
        public const int LAN_MODE_DUAL = 2;

        /// <summary>
        /// Callback signature for the enumeration searches. The native side receives a function
        /// pointer that is valid only while this delegate instance is reachable, so a caller keeps
        /// a reference to it for as long as native code may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int WNDSDSCENUMSEARCHPROC(IntPtr intPtr);

        /// <summary>
        /// The native export sdsc_init is bound under the managed name _sdsc_init. This leaves the
        /// name sdsc_init for the lock-guarded wrapper at the end of this class, which is the
        /// intended entry point.
        /// </summary>
        [DllImport(sdsci, EntryPoint = "sdsc_init", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int _sdsc_init();

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void sdsc_end();

        /// <summary>
        /// Applies search options before one of the enumeration calls below, taking a timeout and a
        /// retry count as plain ints.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void sdsc_SetSearchOpt(int timeout, int retrycnt);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_MdnsEnumSearch(string server_name,
            [MarshalAs(UnmanagedType.FunctionPtr)] SDSCI.WNDSDSCENUMSEARCHPROC lpenumsearchproc);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_EnumSearch(short family, string server_ip,
            [MarshalAs(UnmanagedType.FunctionPtr)] SDSCI.WNDSDSCENUMSEARCHPROC lpenumsearchproc);

        /// <summary>
        /// A uint array is passed as a pointer to its elements with no length information, so count
        /// is the only size the native side can see.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_EnumSearch_list(uint[] server_ip,
            [MarshalAs(UnmanagedType.FunctionPtr)] SDSCI.WNDSDSCENUMSEARCHPROC lpenumsearchproc, int count);

        /// <summary>
        /// Needs an unsafe context. The SDS_INFO is marshaled in and back out, and the int written
        /// through handle is the value the other device calls take.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern unsafe int sdsc_Attach(ref SDS_INFO info, int* handle);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_Detach(int handle);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetLoginInfo(int handle, ref LOGIN_PAGE login_page);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetDefaultPasswordStrength(int handle, ref PASSWORD_STRENGTH strength);

        /// <summary>
        /// The account struct is passed by value, so the native side gets a copy and nothing it
        /// writes comes back. Results arrive only through the ref response.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_SetDefaultAccount(int handle, DEFAULT_ACCOUNT account,
            ref DEFAULT_ACCOUNT_RESPONSE response);

        /// <summary>
        /// Like the other request structs, LOGIN goes in by value while LOGIN_RESPONSE is filled in
        /// place. The result code and response.error carry the outcome.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_Login(int handle, LOGIN login, ref LOGIN_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_Logout(int handle, ref LOGOUT_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_SetLocate(int handle, SET_LOCATE locate, ref SET_LOCATE_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetSystemInformation(int handle, ref SYSTEM_INFO_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetDeviceServiceInfo(int handle, ref DEVICE_SERVICE_INFO_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetNetworkSetting(int dshandle, ref NETWORK_RESPONSE response);

        /// <summary>
        /// The NETWORK passed in must have both embedded arrays sized MAX_NETWORK_SETTING, or
        /// marshaling fails before the native call runs. The current settings come back through
        /// response.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_SetNetworkSetting(int dshandle, NETWORK network, ref NETWORK_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_ExportConfig(int handle, string filepath);

        /// <summary>
        /// update_network_setting is a plain int flag passed straight through to native code.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_ImportConfig(int handle, string filepath, int update_network_setting,
            ref IMPORT_CONFIG_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_FirmwareUpgrade(int handle, string filepath, ref UPGRADE_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_RestartDevice(int handle, ref RESTART_DEVICE_RESPONSE response);

        /// <summary>
        /// keep_ip_setting is an int flag, and the response's REDIRECT portion carries an address
        /// and an estimated restart time.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_LoadFactoryDefault(int handle, int keep_ip_setting,
            ref LOAD_FACTORY_DEFAULT_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_GetAccessibleIP(int handle, ref ACCESSIBLE_IP_LIST_RESPONSE response);

        /// <summary>
        /// The list goes in by value, and the ref response gives back the rule table along with
        /// max_rule_count.
        /// </summary>
        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_SetAccessibleIP(int handle, ACCESSIBLE_IP_LIST accessible_ip_list,
            ref ACCESSIBLE_IP_LIST_RESPONSE response);

        [DllImport(sdsci, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int sdsc_ImportCertPEMFile(int handle, string filepath, ref CERT_PEMFILE_RESPONSE response);

        /// <summary>
        /// Pack = 1 removes all padding, so every field sits directly after the previous one.
        /// Adding, removing or reordering a field shifts every later offset and breaks the match
        /// with native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SDS_INFO
        {
            public uint apid;
            public ushort hwid;
            public ushort flag;

            public uint real_ip_addr;           // IPv4 address (DWORD)
            public uint pseudo_ip_addr;         // IPv4 address (DWORD)
            public uint real_ip_addr2;          // IPv4 address (DWORD)
            public uint pseudo_ip_addr2;        // IPv4 address (DWORD)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1280)]
            public char[] real_ip_addr_v6;     // IPv6 address
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1280)]
            public char[] pseudo_ip_addr_v6;   // IPv6 address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string host_ip_addr_v6;               // IPv6 string

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAC_LEN)]
            public byte[] mac;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAC_LEN)]
            public byte[] mac2;

            /// <summary>
            /// With Pack = 1, the uint after this single byte starts at an odd offset instead of
            /// being aligned to four bytes.
            /// </summary>
            public byte from_ip_flag;
            public uint host_ip_addr;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string configProtocol;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string productType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PREFIX_LENGTH)]
            public string api_prefix;

        }

        /// <summary>
        /// Embedded at the end of most response structs. The message field holds up to 256
        /// characters plus a null, in a 257-byte ANSI buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ERROR_INFO
        {
            public int code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string message;
        }

        /// <summary>
        /// The Boolean fields have no MarshalAs, so each marshals as a 4-byte Win32 BOOL, unlike
        /// the 1-byte U1 bools in the login and service responses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PASSWORD_STRENGTH
        {
            public int password_min_len;
            public Boolean enable_one_digit;
            public Boolean enable_mixed_case_letters;
            public Boolean enable_special_character;
        }

        /// <summary>
        /// Three of these are embedded in LOGIN_RESPONSE.failure_login. The time field is 33
        /// characters and the ip field is 40.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FAILURE_LOGIN
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TIMESTAMP_LEN + 1)]
            public string time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string ip;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SUCCESSFUL_LOGIN
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TIMESTAMP_LEN + 1)]
            public string time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVR_NAME_LEN)]
            public string ip;
        }

        /// <summary>
        /// Flags in this struct are raw bytes rather than bool, so the exact native byte value
        /// reaches managed code unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGIN_PAGE
        {
            public byte should_set_default_account;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_LOGIN_MSG + 1)]
            public string login_message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_LOGIN_MSG + 1)]
            public string login_failure_message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEVICE_LEN + 1)]
            public string server_name;
            public byte reach_max_session;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEFAULT_ACCOUNT
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USRNAMELEN + 1)]
            public string username;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVRPASSWD_LEN + 1)]
            public string password;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40 + 1)]
            public string timeZoneId;
        }

        /// <summary>
        /// Response to sdsc_SetDefaultAccount, which returns the created account id together with
        /// the error block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEFAULT_ACCOUNT_RESPONSE
        {
            public int account_id;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Unlike ERROR_INFO, this adds a failure message and a session flag. reach_max_session has
        /// no MarshalAs, so it occupies 4 bytes in native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ERROR_LOGIN
        {
            public int code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string error_messgae;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string login_failure_message;
            public bool reach_max_session;
        }

        /// <summary>
        /// The private id is still part of the marshaled layout, so it keeps the name at a 4-byte
        /// offset even though callers cannot read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGIN_GROUPS
        {
            private Int32 id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = GROUP_NAME_LEN)]
            public string name;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PRODUCT_PERMISSIONS
        {
            public int OP_MODE;
        }

        /// <summary>
        /// Seven ints laid out back to back, filled as part of LOGIN_RESPONSE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGIN_PERMISSIONS
        {
            public int overview;
            public int system_configuration;
            public int protocol_setting;
            public int diagnostic;
            public int security;
            public int maintenance;
            public int restart;
        }

        /// <summary>
        /// The largest response struct. Its layout runs the account data, the timestamps, the
        /// failure history, the token, the permissions, the groups and finally the error block, and
        /// each part is sized by the constants above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGIN_RESPONSE
        {
            public int account_id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USRNAMELEN + 1)]
            public string account_name;

            /// <summary>
            /// The U1 marshaling makes each of these four flags a single byte in native memory,
            /// unlike the 4-byte default for bool.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool should_mandatory_change_password;

            [MarshalAs(UnmanagedType.U1)]
            public bool is_lifetime_expired;

            [MarshalAs(UnmanagedType.U1)]
            public bool is_password_changed_by_me;

            [MarshalAs(UnmanagedType.U1)]
            public bool is_authenticated_by_remote;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TIMESTAMP_LEN + 1)]
            public string changed_password_time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TIMESTAMP_LEN + 1)]
            public string successful_login_time;
            /// <summary>
            /// A flat character buffer of 3 × 33 = 99 elements, laid out like three consecutive
            /// 33-character timestamps. Unlike failure_login below, it is not split into separate
            /// strings.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FAIL_LOGIN_TIME_NUM * (TIMESTAMP_LEN + 1))]
            public char[] failure_login_time;

            public SUCCESSFUL_LOGIN successful_login;
            /// <summary>
            /// An array of structs with a fixed count. It must hold exactly FAIL_LOGIN_TIME_NUM
            /// entries when marshaled in, because sdsc_Login receives this struct by ref.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FAIL_LOGIN_TIME_NUM)]
            public FAILURE_LOGIN[] failure_login;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SDS_CSRF_TOKEN_LENGTH + 1)]
            public string x_xsrf_token;

            public PRODUCT_PERMISSIONS product_permissions;
            public LOGIN_PERMISSIONS permissions;
            public LOGIN_GROUPS groups;

            /// <summary>
            /// This is an ERROR_LOGIN rather than the ERROR_INFO the other responses use, so login
            /// errors also report the failure message and the session limit.
            /// </summary>
            public ERROR_LOGIN error;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGOUT_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string message;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Both values are passed through as ints. The code here places no limits on locate_option
        /// or duration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SET_LOCATE
        {
            public int locate_option;
            public int duration;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SET_LOCATE_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string message;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Not used by any import declared here. Its field order still has to match native memory
        /// if a binding for it is added.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct GET_LOCATE_RESPONSE
        {
            public int locate_state;
            public int remaining_time;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Fixed strings are sized from the public *_LEN constants plus one. The two LED arrays
        /// hold exactly three ints each, and the error block comes last.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEM_INFO_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MODEL_NAME_LEN + 1)]
            public string modelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FULL_SERIAL_NO_LEN + 1)]
            public string serialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FIRMWARE_VERSION_LEN + 1)]
            public string firmwareVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UPTIME_LEN + 1)]
            public string upTime;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string ip;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_MAC_LEN + 1)]
            public string mac;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SYS_LED_NUM)]
            public int[] systemLed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PORT_LED_NUM)]
            public int[] portLed;
            public int sdCard;
            public ERROR_INFO error;
        }

         /// <summary>
         /// This response has no ERROR_INFO, so the call's return code is the only way a failure
         /// shows up.
         /// </summary>
         [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEVICE_SERVICE_INFO_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MODEL_NAME_LEN + 1)]
            public string modelName;
            /// <summary>
            /// Every capability flag below is a 1-byte U1 bool, packed back to back with no padding
            /// before the trailing int.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool configImport;
            [MarshalAs(UnmanagedType.U1)]
            public bool configExport;
            [MarshalAs(UnmanagedType.U1)]
            public bool certImport;
            [MarshalAs(UnmanagedType.U1)]
            public bool fwrUpgrade;
            [MarshalAs(UnmanagedType.U1)]
            public bool allowList;
            [MarshalAs(UnmanagedType.U1)]
            public bool httpIpv4Console;
            [MarshalAs(UnmanagedType.U1)]
            public bool httpsIpv4Console;
            [MarshalAs(UnmanagedType.U1)]
            public bool httpsIpv6Console;
            [MarshalAs(UnmanagedType.U1)]
            public bool assignIpv4IpAddr;
            [MarshalAs(UnmanagedType.U1)]
            public bool assignIpv6IpAddr;
            [MarshalAs(UnmanagedType.U1)]
            public bool deviceRestart;
            [MarshalAs(UnmanagedType.U1)]
            public bool deviceResetToDefault;
            [MarshalAs(UnmanagedType.U1)]
            public bool supp3GDriver;
            public int serialPortNum;
        }

        /// <summary>
        /// ip_config_option is a plain int that the IP_CONFIG_* constants name values for. The
        /// address, netmask and gateway are 41-character ANSI strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NETWORK_SETTING
        {
            public int ip_config_option;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string ip_address;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string netmask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string gateway;
        }

        /// <summary>
        /// Unlike the IPv4 form, this has no netmask and carries an int prefix after the gateway.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NETWORK_SETTING_V6
        {
            public int ip_config_option;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string ip_address;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string gateway;
            public int prefix;
        }

        /// <summary>
        /// lan_mode is a plain int that the LAN_MODE_* constants name values for. Both setting
        /// arrays are fixed at MAX_NETWORK_SETTING entries, and each DNS field is 256 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NETWORK
        {
            public int lan_mode;
            public int ipVersion;
            public int ipVersionLan2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_NETWORK_SETTING)]
            public NETWORK_SETTING[] network_setting;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_NETWORK_SETTING)]
            public NETWORK_SETTING_V6[] network_setting_v6;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_DNS_LEN + 1)]
            public string dns1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_DNS_LEN + 1)]
            public string dns2;
        }

        /// <summary>
        /// sdsc_GetNetworkSetting and sdsc_SetNetworkSetting both fill this response, so reading
        /// the current settings and writing new ones return the same shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NETWORK_RESPONSE
        {
            public NETWORK network;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Embedded in the responses of calls that can lead to a restart. It holds an address
        /// string and an estimated restart time as an int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct REDIRECT
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string ipAddress;
            public int estimatedRestartTime;
        }

        /// <summary>
        /// The username is limited to 32 characters and the password to 256 by the fixed buffers.
        /// Longer managed strings are cut off when marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOGIN
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USRNAMELEN + 1)]
            public string username;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SVRPASSWD_LEN + 1)]
            public string password;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMPORT_CONFIG_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string response;
            public int total_time;
            public ERROR_INFO error;
            public REDIRECT redirect;
        }

        /// <summary>
        /// Same layout as IMPORT_CONFIG_RESPONSE: a message, then total_time, then the error, then
        /// the redirect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UPGRADE_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string response;
            public int total_time;
            public ERROR_INFO error;
            public REDIRECT redirect;
        }

        /// <summary>
        /// No total_time field, so the error block follows the message directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RESTART_DEVICE_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string response;
            public ERROR_INFO error;
            public REDIRECT redirect;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LOAD_FACTORY_DEFAULT_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string response;
            public ERROR_INFO error;
            public REDIRECT redirect;
        }

        /// <summary>
        /// SYSTEM_SERVICE and the response version below share the same eleven int fields. The
        /// response adds an error block at the end.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEM_SERVICE
        {
            public int http;
            public int https;
            public int ping;
            public int sdcard;
            public int reset_button;
            public int snmp;
            public int lldp;
            public int serialConsole;
            public int WINS;
            public int gratuitousARP;
            public int beeper;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEM_SERVICE_RESPONSE
        {
            public int http;
            public int https;
            public int ping;
            public int sdcard;
            public int reset_button;
            public int snmp;
            public int lldp;
            public int serialConsole;
            public int WINS;
            public int gratuitousARP;
            public int beeper;
            public ERROR_INFO error;
        }

        /// <summary>
        /// In native memory each entry is 4 + 4 + 41 + 41 + 4 = 94 bytes, because Pack = 1 adds no
        /// padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IP_LIST
        {
             public int ID;
            public int accessible_ip_enable;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string accessible_ip;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IP_LEN + 1)]
            public string accessible_mask;
            public int prefix_length;
        }

        /// <summary>
        /// When this struct is passed in, both tables must hold exactly MAX_IPLIST_NUM entries,
        /// even if fewer rules are in use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACCESSIBLE_IP_LIST
        {
            public int ip_list_enable;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IPLIST_NUM)]
            public IP_LIST[] list;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IPLIST_NUM)]
            public IP_LIST[] list_v6;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACCESSIBLE_IP_LIST_RESPONSE
        {
            public int max_rule_count;
            public int ip_list_enable;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IPLIST_NUM)]
            public IP_LIST[] list;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IPLIST_NUM)]
            public IP_LIST[] list_v6;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Here redirect comes before error, the reverse of the other responses. The order must be
        /// kept because sequential layout follows declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CERT_PEMFILE_RESPONSE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RESPONSE_MSG + 1)]
            public string response;
            public REDIRECT redirect;
            public ERROR_INFO error;
        }

        /// <summary>
        /// Counts only ASCII A–Z, so accented or other non-ASCII capitals do not satisfy the
        /// mixed-case rule.
        /// </summary>
        private static bool isUpperCase(Char ch)
        {
            if ((ch >= 'A') && (ch <= 'Z')) return true;
            return false;
        }

        private static bool isLowerCase(Char ch)
        {
            if ((ch >= 'a') && (ch <= 'z')) return true;
            return false;
        }

        private static bool isDigit(Char ch)
        {
            if ((ch >= '0') && (ch <= '9')) return true;
            return false;
        }

        /// <summary>
        /// A character counts as special only if it appears in this fixed list. Characters such as
        /// space, quotes, '+', '=', '/', '?' and '\\' do not count.
        /// </summary>
        private static bool isPasswordSpecialChar(char ch)
        {
            string SpecialChar = "~!@#$%^&*-_|;:,.<>[]{}()";
            for (int i = 0; i < SpecialChar.Length; i++)
            {
                if (ch == SpecialChar[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when both at least one ASCII lowercase and at least one ASCII
        /// uppercase letter occur. For example, "abc" gives false and "aB" gives true, and an empty
        /// string gives false.
        /// </summary>
        private static bool isStrIncludeMixedCase(string str)
        {
            bool includeUpperCase = false;
            bool includeLowerCase = false;

            for (int i = 0; i < str.Length; i++)
            {
                if (isLowerCase(str[i])) includeLowerCase = true;
                if (isUpperCase(str[i])) includeUpperCase = true;
            }
            return (includeLowerCase & includeUpperCase);

        }
        /// <summary>
        /// Stops at the first ASCII digit. An empty string gives false.
        /// </summary>
        private static bool isStrIncludeDigit(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (isDigit(str[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as any character is in the special-character list.
        /// </summary>
        private static bool isStrIncludeSpecialChar(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (isPasswordSpecialChar(str[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 on success or the code of the first rule broken, checked in this order: length
        /// −1, mixed case −2, digit −3, special character −4. For example, with a minimum of 8 and
        /// mixed case required, "abcdefgh1" returns −2 and the digit check is never reached. A null
        /// password throws on the Length access.
        /// </summary>
        public static int policyCheck(string password, PASSWORD_STRENGTH policy)
        {
            // Length is counted in UTF-16 code units. A negative or zero minimum lets every string
            // through this check, including the empty one.
            if (password.Length < policy.password_min_len) return -1;
            // Each rule applies only when its flag is set. With every flag off, any password that
            // meets the length gives 0.
            if ((policy.enable_mixed_case_letters == true) && (!isStrIncludeMixedCase(password))) return -2;
            if ((policy.enable_one_digit == true) && (!isStrIncludeDigit(password))) return -3;
            if ((policy.enable_special_character == true) && (!isStrIncludeSpecialChar(password))) return -4;
            return 0;
        }

        /// <summary>
        /// Returns true if the library is already initialised or if this call initialises it
        /// successfully. Returns false only when the native initialiser returns anything other than
        /// SDSC_OK.
        /// </summary>
        public static Boolean sdsc_init()
        {
            Boolean flag;
            // The read of _AlreadyInit, the native call and the write all happen under one lock,
            // so concurrent callers see a single initialisation.
            lock (_LockInit)
            {
                // Preloading flag with the stored state makes the return value true without
                // calling native code once initialisation has succeeded.
                flag = _AlreadyInit;
                if (!_AlreadyInit)
                {
                    // Only an exact SDSC_OK counts as success. Any negative code, or any other
                    // value, leaves the flag false.
                    if (SDSCI._sdsc_init() == SDSCI.SDSC_OK) flag = true;
                    else flag = false;

                    // Recording success only after the native call returns OK means a failed
                    // attempt does not block later retries.
                    if (flag)
                    {
                        _AlreadyInit = true;
                    }
                }
            }
            return flag;
        }

    }
}
