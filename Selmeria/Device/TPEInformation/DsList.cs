/*
 * Keeps a process-wide list of discovered devices, finds entries in it by MAC bytes or by an
 * address record, and turns each entry into an IDDDeviceInfo for callers. GetDeviceList passes
 * OneInfoList to getIDDDeviceInfoList, which calls setDeviceInfoByDsOneInfo once per entry. That
 * method branches on suppInfo.dsci_type to fill display strings, login permission, lock status and
 * the support sub-objects. OneInfoList is the only shared state: every lookup reads it, but no
 * code here adds entries, so it must already be filled before any lookup can succeed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.TPEInformation
{
    public class DsList
    {
        /// <summary>
        /// One record per discovered device: the raw discovery structs plus strings and flags.
        /// setDeviceInfoByDsOneInfo reads it to build the IDDDeviceInfo that callers see.
        /// </summary>
        public class DsOneInfo
        {
            public DSCI.DsSuppInfo suppInfo; // device support feature
            public DSCI.DS_INFO ds_info;
            public SDSCI.SDS_INFO sds_info;
            public DSCI.KERNELINFO kernelInfo;
            public String serverName = "";      // Kernel name
            public String modelName = "";       // AP name
            public String userName = "";        // login name
            public String password = "";        // login password
            public String firmwareVersion = ""; // Firmware version
            public String build_date = "";     // build date
            public String serialNo = "";        // SN
            public String gateway = "";         // default gateway
            public String netmask = "";         // netmask
            public String dns1 = "";            // Primary DNS
            public String dns2 = "";            // Secondary DNS
            public String gatewayIPv6 = "";     // default gateway for IPv6
            /// <summary>
            /// Bit set tested against the FG_ constants below. This file reads FG_K_PASSWORD,
            /// FG_UNLOCKED, FG_SUPPORT_IMPORT_EXPORT and FG_SET_DEF_ACC from it.
            /// </summary>
            public int flag;                    // status flag
            public int ds_handle;
            public int proc_func;
            public int proc_step;
            public int proc_value;
            public bool is_stop;
            public System.ComponentModel.BackgroundWorker dsBackgroundWorker;
            public bool isBackgroundWorkerFinish;
            public int ports;                   // total number of ports.
            public int k_upgtout;               // upgrade kernel timout
            public int f_upgtout;               // upgrade firmware timout
            public int ipConfigOption;          // IPv4 static or auto
            public int ipv6ConfigOption;        // IPv6: Static = 0, Auto = 1, Disable = 2
            public int prefix;                  //netmask prefix
            public int is_mgate;                // mgate flag
            public int is_mgate_mos;            // mgate flag
            /// <summary>
            /// Only the exact value 1 raises the allow-list limit from 16 to 24 in the DSCI branch.
            /// </summary>
            public int is_mb3000;               // mb3000 flag
            /// <summary>
            /// Drives the IPv6 parts of locate and assignIp support in both branches.
            /// </summary>
            public bool support_ipv6;           // IPv6 support

            /// <summary>
            /// Copied into dev.support.console; the DSCI branch zeroes http and https when the
            /// device has no IPv4 address.
            /// </summary>
            public CONSOLEINFO consoleInfo;
        }
        /// <summary>
        /// Shared by all callers. GetIndexByDeviceAddress returns positions in this list, so
        /// inserting or removing entries changes the meaning of any index a caller is still
        /// holding.
        /// </summary>
        public static List<DsOneInfo> OneInfoList = new List<DsOneInfo>();

        /// <summary>
        /// Values written to IDDDeviceInfo.loginPermission. The DSCI branch can produce all four;
        /// the SDSCI branch produces only NewSetup or Advance.
        /// </summary>
        private const int LoginPermLegacy = 0;
        private const int LoginPermNewSetup = 1;
        private const int LoginPermNormal = 2;        // user session in Normal Login
        private const int LoginPermAdvance = 3;       // user session in Advance Login

        // device attribut info.
        public const UInt16 FG_FIXED = 0x0001;
        /// <summary>
        /// Each constant is a single bit, so several can be set at once; for example a flag of
        /// 0x0022 is both FG_UNLOCKED and FG_LOGIN_OK.
        /// </summary>
        public const UInt16 FG_UNLOCKED = 0x0002;
        public const UInt16 FG_ATTACHFAILED = 0x0004;
        public const UInt16 FG_LOGINFAILED = 0x0008;
        public const UInt16 FG_ATTACH_OK = 0x0010;
        public const UInt16 FG_LOGIN_OK = 0x0020;
        public const UInt16 FG_K_PASSWORD = 0x0100;
        public const UInt16 FG_SUPPORT_IMPORT_EXPORT = 0x0200;
        public const UInt16 FG_SUPPORT_GET_BUILDDATE = 0x0400;
        public const UInt16 FG_AUTO_LOCKOUT = 0x0800;

        // IP Config Option
        public const int IPCONFIGOPTION_STATIC = 0;
        /// <summary>
        /// Values for DsOneInfo.ipConfigOption.
        /// </summary>
        public const int IPCONFIGOPTION_DHCP = 1;

        // IPV6 Config Option
        public const int IPV6CONFIGOPTION_STATIC = 0;
        /// <summary>
        /// Values for DsOneInfo.ipv6ConfigOption, matching the comment on that field.
        /// </summary>
        public const int IPV6CONFIGOPTION_AUTO = 1;
        public const int IPV6CONFIGOPTION_DISABLE = 2;

        public const UInt16 FG_SUPPORT_HTTPS = 0x1000;      // support https or not
        public const UInt16 FG_SET_DEF_ACC = 0x4000;
        public const int SUPP_STAT_NONE = 0x0;
        public const int SUPP_STAT_DS_LIST = 0x1;
        public const int SUPP_STAT_DS_APPENDED = 0x2;
        /// <summary>
        /// Compared with suppInfo.dsci_type to choose a branch in setDeviceInfoByDsOneInfo. Any
        /// other value leaves the output record untouched.
        /// </summary>
        public const int DSCI_TYPE_DSCI = 0x0;
        public const int DSCI_TYPE_SDSCI = 0x1;

        // Console enable control
        public const int CONSOLE_NOT_SUPPORT = 0x0;
        public const int CONSOLE_ENABLE = 0x1;
        public const int CONSOLE_DISABLE = 0x2;

        /// <summary>
        /// Value type, so assigning consoleInfo copies all six ints. setDeviceInfoByDsOneInfo
        /// passes them through without interpreting them.
        /// </summary>
        public struct CONSOLEINFO
        {
            public int http;
            public int https;
            public int https_ipv6;
            public int ssh;
            public int ssh_ipv6;
            public int telnet;
        };


        public static int searchCount = 10;

        /// <summary>
        /// Linear search of OneInfoList that returns the first entry whose ds_info.mac matches, or
        /// null. Only the primary MAC is checked, not mac2, and mac must hold at least six bytes or
        /// indexing throws.
        /// </summary>
        public static DsOneInfo GetDsOneInfoByMac(byte[] mac)
        {
            DsOneInfo result = null;

            for (int i = 0; i < OneInfoList.Count; i++)
            {
                result = OneInfoList[i];

                // Compares bytes 0 to 5 only; any further bytes in either array are ignored.
                if (result.ds_info.mac[0] == mac[0] &&
                    result.ds_info.mac[1] == mac[1] &&
                    result.ds_info.mac[2] == mac[2] &&
                    result.ds_info.mac[3] == mac[3] &&
                    result.ds_info.mac[4] == mac[4] &&
                    result.ds_info.mac[5] == mac[5])
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the matching entry, or null when there is no match or the ipAddress text does
        /// not parse. An IPv4 address is found by its MAC string, and the IPv4 value itself is
        /// never compared. An IPv6 address is found by comparing its text with the device's first
        /// two IPv6 strings.
        /// </summary>
        public static DsOneInfo GetDsOneInfoByDeviceAddress(IDDDeviceAddress deviceAddress)
        {
            DsOneInfo result = null;
            IDDDeviceAddress devAddress = deviceAddress;
            IPAddress ipAddress;

            if (IPAddress.TryParse(devAddress.ipAddress, out ipAddress))
            {
                switch (ipAddress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        // Without a MAC an IPv4 request cannot be resolved, so it returns null at
                        // once.
                        if (devAddress.macAddress == String.Empty)
                        {
                            return null;
                        }

                        for (int i = 0; i < OneInfoList.Count; i++)
                        {
                            // Exact string equality, so macAddress must use the same format and
                            // letter case that DSCI.BYTEtoMAC produces. Either the primary or the
                            // secondary MAC can match.
                            if (devAddress.macAddress == DSCI.BYTEtoMAC(OneInfoList[i].ds_info.mac) ||
                                devAddress.macAddress == DSCI.BYTEtoMAC(OneInfoList[i].ds_info.mac2))
                            {
                                result = OneInfoList[i];
                                break;
                            }
                        }
                        break;
                    case AddressFamily.InterNetworkV6:
                        List<String> wgsIPv6List;
                        for (int i = 0; i < OneInfoList.Count; i++)
                        {
                            wgsIPv6List = DSCI.GetIPv6ListFromDs_Info(OneInfoList[i].ds_info);

                            // Pads the list to at least two entries so that indices 0 and 1 below
                            // are valid; for example, one address becomes [addr, ""]. A parsed
                            // address is never empty, so the padding cannot cause a false match.
                            for (int k = wgsIPv6List.Count; k < 2; k++)
                            {
                                wgsIPv6List.Add("");
                            }

                            // Plain text comparison, so the same IPv6 address written with
                            // different case or zero compression will not match.
                            if (devAddress.ipAddress == wgsIPv6List[0] || devAddress.ipAddress == wgsIPv6List[1])
                            {
                                result = OneInfoList[i];
                                break;
                            }
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Same matching rules as GetDsOneInfoByDeviceAddress, but returns the entry's position in
        /// OneInfoList, or -1 when the text is unparsable, the MAC is empty or nothing matches.
        /// </summary>
        public static int GetIndexByDeviceAddress(IDDDeviceAddress deviceAddress)
        {
            int result = -1;

            IDDDeviceAddress devAddress = deviceAddress;
            IPAddress ipAddress;
            List<String> wgsIPv6List;

            if (IPAddress.TryParse(devAddress.ipAddress, out ipAddress))
            {
                switch (ipAddress.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        // MAC Address
                        if (devAddress.macAddress == String.Empty)
                        {
                            return result;
                        }

                        for (int i = 0; i < OneInfoList.Count; i++)
                        {
                            if (devAddress.macAddress == DSCI.BYTEtoMAC(OneInfoList[i].ds_info.mac) ||
                                devAddress.macAddress == DSCI.BYTEtoMAC(OneInfoList[i].ds_info.mac2))
                            {
                                DsOneInfo resultTmp = OneInfoList[i];
                                result = i;
                                break;
                            }
                        }
                        break;
                    case AddressFamily.InterNetworkV6:
                        // IPv6
                        for (int i = 0; i < OneInfoList.Count; i++)
                        {
                            // This branch reads indices 0 and 1 without padding, so it needs
                            // GetIPv6ListFromDs_Info to return at least two entries.
                            wgsIPv6List = DSCI.GetIPv6ListFromDs_Info(OneInfoList[i].ds_info);

                            if (devAddress.ipAddress == wgsIPv6List[0] || devAddress.ipAddress == wgsIPv6List[1])
                            {
                                DsOneInfo resultTmp = OneInfoList[i];
                                result = i;
                                break;
                            }
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Convert DS_INFO to SDS_INFO
        /// </summary>
        /// <param name="sdsInfo"></param>
        /// <param name="dsInfo"></param>
        public static void DsInfo2SdsInfo(ref SDSCI.SDS_INFO sdsInfo, DSCI.DS_INFO dsInfo)
        {
            // Copies these eleven fields only; any other field of sdsInfo keeps the value it had
            // before the call, which is why it is passed by ref.
            sdsInfo.apid = dsInfo.apid;
            sdsInfo.hwid = dsInfo.hwid;
            sdsInfo.flag = dsInfo.flag;
            sdsInfo.real_ip_addr = dsInfo.real_ip_addr;
            sdsInfo.pseudo_ip_addr = dsInfo.pseudo_ip_addr;
            sdsInfo.real_ip_addr2 = dsInfo.real_ip_addr2;
            sdsInfo.pseudo_ip_addr2 = dsInfo.pseudo_ip_addr2;
            sdsInfo.mac = dsInfo.mac;
            sdsInfo.mac2 = dsInfo.mac2;
            sdsInfo.from_ip_flag = dsInfo.from_ip_flag;
            sdsInfo.host_ip_addr = dsInfo.host_ip_addr;
        }

        /// <summary>
        /// Builds a new list on each call, so the result is a snapshot of OneInfoList at call time.
        /// Later changes to the stored entries do not show up in it.
        /// </summary>
        public static List<IDDDeviceInfo> GetDeviceList()
        {
            List<IDDDeviceInfo> deviceList = new List<IDDDeviceInfo>();

            getIDDDeviceInfoList(OneInfoList, ref deviceList);

            return deviceList;
        }

        /// <summary>
        /// Converts every entry into a new IDDDeviceInfo, in list order. A null input returns
        /// without touching deviceInfoList. The caller's list is replaced only after every entry is
        /// converted, so an exception part way leaves it unchanged.
        /// </summary>
        public static void getIDDDeviceInfoList(List<DsList.DsOneInfo> oneInfoList, ref List<IDDDeviceInfo> deviceInfoList)
        {
            List<IDDDeviceInfo> devList = new List<IDDDeviceInfo>();
            IDDDeviceInfo dev;

            if (oneInfoList == null)
            {
                return;
            }

            for (int i = 0; i < oneInfoList.Count; i++)
            {
                dev = new IDDDeviceInfo();
                // For a known dsci_type this blank dev is replaced by the object that
                // setDeviceInfoByDsOneInfo builds. For any other type the blank one stays in the
                // result.
                setDeviceInfoByDsOneInfo(oneInfoList[i], ref dev);
                devList.Add(dev);
            }

            deviceInfoList = devList;
        }

        /// <summary>
        /// Builds a new IDDDeviceInfo with every support sub-object created, fills it according to
        /// dsci_type and assigns it to deviceInfo at the end of each case. The two cases differ in
        /// how they show IPv6 addresses, decide login permission, gate console and locate, and set
        /// allow-list, configuration and certificate support.
        /// </summary>
        private static void setDeviceInfoByDsOneInfo(DsList.DsOneInfo oneInfo, ref IDDDeviceInfo deviceInfo)
        {
            IDDDeviceInfo dev = new IDDDeviceInfo();
            dev.support = new IDDSupportInfo();
            dev.support.console = new IDDConsoleSupport();
            dev.support.locate = new IDDLocateSupport();
            dev.support.assignIp = new IDDAssignIPSupport();
            dev.support.allowList = new IDDAllowListSupport();
            dev.support.configuration = new IDDConfigurationSupport();
            dev.support.certificate = new IDDCertificateSupport();
            dev.support.dsciType = new IDDDsciTypeSupport();
            String tmpStr;
            List<String> wgsIPv6List;

            switch (oneInfo.suppInfo.dsci_type)
            {
                case DsList.DSCI_TYPE_DSCI:

                    // modelName
                    dev.modelName = oneInfo.modelName;

                    // serverName
                    dev.serverName = oneInfo.serverName;

                    // ipv4Address1
                    if (oneInfo.ds_info.pseudo_ip_addr == 0x0)
                    {
                        // A zero address is shown as the " - " placeholder; every address and MAC
                        // field below follows the same rule.
                        dev.ipv4Address1 = " - ";
                    }
                    else
                    {
                        dev.ipv4Address1 = DSCI.IPAddressToString(oneInfo.ds_info.pseudo_ip_addr);
                    }

                    // ipv4Address2
                    if (oneInfo.ds_info.pseudo_ip_addr2 == 0x0)
                    {
                        dev.ipv4Address2 = " - ";
                    }
                    else
                    {
                        dev.ipv4Address2 = DSCI.IPAddressToString(oneInfo.ds_info.pseudo_ip_addr2);
                    }

                    // ipv6Address1, ipv6Address2
                    wgsIPv6List = DSCI.GetIPv6ListFromDs_Info(oneInfo.ds_info);
                    // The DSCI branch shows a single IPv6 address and prefers the second list
                    // entry over the first; ipv6Address2 is always " - ". It reads both indices,
                    // so the list must have at least two entries.
                    if (wgsIPv6List[1] != "")
                    {
                        // ipv6Address2
                        dev.ipv6Address1 = wgsIPv6List[1];
                    }
                    else if (wgsIPv6List[0] != "")
                    {
                        // ipv6Address1
                        dev.ipv6Address1 = wgsIPv6List[0];
                    }
                    else
                    {
                        dev.ipv6Address1 = " - ";
                    }
                    dev.ipv6Address2 = " - ";

                    // macAddress1
                    if (DSCI.BYTEtoMAC(oneInfo.ds_info.mac) == "00:00:00:00:00:00")
                    {
                        // An all-zero MAC counts as absent.
                        dev.macAddress1 = " - ";
                    }
                    else
                    {
                        dev.macAddress1 = DSCI.BYTEtoMAC(oneInfo.ds_info.mac);
                    }

                    // macAddress2
                    if (DSCI.BYTEtoMAC(oneInfo.ds_info.mac2) == "00:00:00:00:00:00")
                    {
                        dev.macAddress2 = " - ";
                    }
                    else
                    {
                        dev.macAddress2 = DSCI.BYTEtoMAC(oneInfo.ds_info.mac2);
                    }

                    // serialNo
                    dev.serialNo = oneInfo.serialNo;

                    // firmwareVersion
                    dev.firmwareVersion = oneInfo.firmwareVersion;

                    // loginPermission
                    if ((oneInfo.flag & DsList.FG_K_PASSWORD) != 0)
                    {
                        // With FG_K_PASSWORD set, the "Feature" text is parsed as hex and bit 0x40
                        // selects NewSetup; for example "C0" gives 0xC0 & 0x40 = 0x40, so
                        // NewSetup, while "80" gives 0 and falls through. Text that is not hex
                        // makes Convert.ToUInt32 throw.
                        tmpStr = "";
                        DSCI.GetDSBuff(oneInfo.suppInfo.dsinfo, "Feature", ref tmpStr);

                        if (tmpStr.Length > 0 && (Convert.ToUInt32(tmpStr, 16) & 0x40) != 0)
                        {
                            dev.loginPermission = LoginPermNewSetup;
                        }

                        // The UserAccount check runs only when the Feature bit did not select
                        // NewSetup. Any non-empty "UserAccount" value means Advance; an empty one
                        // means Normal.
                        if (dev.loginPermission != LoginPermNewSetup)
                        {
                            tmpStr = "";
                            DSCI.GetDSBuff(oneInfo.suppInfo.dsinfo, "UserAccount", ref tmpStr);

                            if (tmpStr.Length > 0)
                            {
                                dev.loginPermission = LoginPermAdvance;
                            }
                            else
                            {
                                dev.loginPermission = LoginPermNormal;
                            }
                        }
                    }
                    else
                    {
                        // Without FG_K_PASSWORD the device is treated as Legacy, and neither
                        // Feature nor UserAccount is read.
                        dev.loginPermission = LoginPermLegacy;
                    }

                    // lockStatus
                    if ((oneInfo.flag & FG_UNLOCKED) != 0)
                    {
                        // lockStatus is the inverse of FG_UNLOCKED; for example a flag of 0x0002
                        // gives false.
                        dev.lockStatus = false;
                    }
                    else
                    {
                        dev.lockStatus = true;
                    }

                    // console
                    if (oneInfo.ds_info.pseudo_ip_addr == 0x0 && oneInfo.ds_info.pseudo_ip_addr2 == 0x0)
                    {
                        // With no IPv4 address on either interface, http and https are reported as
                        // 0. SSH, telnet and the IPv6 entries below are copied regardless.
                        dev.support.console.http = 0;
                        dev.support.console.https = 0;
                    }
                    else
                    {
                        dev.support.console.http = oneInfo.consoleInfo.http;
                        dev.support.console.https = oneInfo.consoleInfo.https;
                    }
                    dev.support.console.ssh = oneInfo.consoleInfo.ssh;
                    dev.support.console.telnet = oneInfo.consoleInfo.telnet;
                    dev.support.console.https_ipv6 = oneInfo.consoleInfo.https_ipv6;
                    dev.support.console.ssh_ipv6 = oneInfo.consoleInfo.ssh_ipv6;

                    // locate
                    if ((DsIDMap.GetModelFlag(oneInfo.suppInfo.dsinfo, oneInfo.ds_info.apid, oneInfo.ds_info.hwid) & 0x40000) != 0)
                    {
                        // Model flag bit 0x40000 turns off locate for both IPv4 and IPv6, whatever
                        // the addresses are.
                        dev.support.locate.ipv4Support = false;
                        dev.support.locate.ipv6Support = false;
                    }
                    else
                    {
                        // v4
                        if (oneInfo.ds_info.pseudo_ip_addr == 0x0 && oneInfo.ds_info.pseudo_ip_addr2 == 0x0)
                        {
                            // IPv4 locate needs at least one non-zero IPv4 address.
                            dev.support.locate.ipv4Support = false;
                        }
                        else
                        {
                            dev.support.locate.ipv4Support = true;
                        }

                        // v6
                        if (oneInfo.support_ipv6 == true)
                        {
                            dev.support.locate.ipv6Support = true;
                        }
                        else
                        {
                            dev.support.locate.ipv6Support = false;
                        }
                    }

                    // assignIp
                    dev.support.assignIp.ipv6Support = false;
                    // ipv6SupportOption is set only when IPv6 is supported; otherwise it keeps the
                    // default of the new object.
                    if (oneInfo.support_ipv6 == true)
                    {
                        dev.support.assignIp.ipv6Support = true;
                        dev.support.assignIp.ipv6SupportOption = 0;
                    }

                    // allowList
                    if ((DsIDMap.GetModelFlag(oneInfo.suppInfo.dsinfo, oneInfo.ds_info.apid, oneInfo.ds_info.hwid) & 0x260000) == 0)
                    {
                        // The mask 0x260000 covers bits 0x200000, 0x40000 and 0x20000, and any one
                        // of them turns the allow list off. A model with 0x40000 therefore loses
                        // both locate and the allow list.
                        dev.support.allowList.allowListSupport = true;
                    }
                    else
                    {
                        dev.support.allowList.allowListSupport = false;
                    }
                    dev.support.allowList.maxRulesNumber = 16;
                    if (oneInfo.is_mb3000 == 1)
                    {
                        dev.support.allowList.maxRulesNumber = 24;
                    }

                    // configuration
                    dev.support.configuration.configurationSupport = false;
                    // Configuration support needs bit 0x10 of ds_info.flag clear and
                    // FG_SUPPORT_IMPORT_EXPORT set. Model flag 0x1000000 then forces it on
                    // regardless.
                    if ((oneInfo.ds_info.flag & 0x10) == 0 && (oneInfo.flag & FG_SUPPORT_IMPORT_EXPORT) != 0)
                    {
                        dev.support.configuration.configurationSupport = true;
                    }

                    if ((DsIDMap.GetModelFlag(oneInfo.suppInfo.dsinfo, oneInfo.ds_info.apid, oneInfo.ds_info.hwid) & 0x1000000) != 0)
                    {
                        dev.support.configuration.configurationSupport = true;
                    }
                    // gsdFileSupport
                    if (oneInfo.ds_info.apid == 0x80005101 || oneInfo.ds_info.apid == 0x80005102 || oneInfo.ds_info.apid == 0x80005105)
                    {
                        // Only these three apid values report GSD file support.
                        dev.support.configuration.gsdFileSupport = true;
                    }
                    else
                    {
                        dev.support.configuration.gsdFileSupport = false;
                    }

                    // certificate
                    dev.support.certificate.certificateSupport = false;

                    // dsci_type
                    dev.support.dsciType.dsciTypeSupport = oneInfo.suppInfo.dsci_type;

                    // fromLAN is 2 when bit 0x2 of from_ip_flag is set and 1 otherwise; for
                    // example 0x3 gives 2 and 0x1 gives 1.
                    if ((oneInfo.ds_info.from_ip_flag & 0x2) != 0)
                    {
                        dev.fromLAN = 2;
                    }
                    else
                    {
                        dev.fromLAN = 1;
                    }

                    // deviceInfo is replaced only here, after every field has been filled.
                    deviceInfo = dev;
                    break;
                // The SDSCI branch lists both IPv6 addresses separately, takes login permission
                // from FG_SET_DEF_ACC, copies console values without any IPv4 check, allows locate
                // only when the device is unlocked, and always reports allow-list, configuration
                // and certificate support.
                case DsList.DSCI_TYPE_SDSCI:
                    // modelName
                    dev.modelName = oneInfo.modelName;

                    // serverName
                    dev.serverName = oneInfo.serverName;

                    // ipv4Address1
                    if (oneInfo.ds_info.pseudo_ip_addr == 0x0)
                    {
                        dev.ipv4Address1 = " - ";
                    }
                    else
                    {
                        dev.ipv4Address1 = DSCI.IPAddressToString(oneInfo.ds_info.pseudo_ip_addr);
                    }

                    // ipv4Address2
                    if (oneInfo.ds_info.pseudo_ip_addr2 == 0x0)
                    {
                        dev.ipv4Address2 = " - ";
                    }
                    else
                    {
                        dev.ipv4Address2 = DSCI.IPAddressToString(oneInfo.ds_info.pseudo_ip_addr2);
                    }

                    // ipv6Address1, ipv6Address2
                    wgsIPv6List = DSCI.GetIPv6ListFromDs_Info(oneInfo.ds_info);
                    // Reads indices 0 and 1 directly, so the list must have at least two entries.
                    if (wgsIPv6List[0] != "")
                    {
                        dev.ipv6Address1 = wgsIPv6List[0];
                    }
                    else
                    {
                        dev.ipv6Address1 = " - ";
                    }

                    if (wgsIPv6List[1] != "")
                    {
                        dev.ipv6Address2 = wgsIPv6List[1];
                    }
                    else
                    {
                        dev.ipv6Address2 = " - ";
                    }

                    // macAddress1
                    if (DSCI.BYTEtoMAC(oneInfo.ds_info.mac) == "00:00:00:00:00:00")
                    {
                        dev.macAddress1 = " - ";
                    }
                    else
                    {
                        dev.macAddress1 = DSCI.BYTEtoMAC(oneInfo.ds_info.mac);
                    }

                    // macAddress2
                    if (DSCI.BYTEtoMAC(oneInfo.ds_info.mac2) == "00:00:00:00:00:00")
                    {
                        dev.macAddress2 = " - ";
                    }
                    else
                    {
                        dev.macAddress2 = DSCI.BYTEtoMAC(oneInfo.ds_info.mac2);
                    }

                    // serialNo
                    dev.serialNo = oneInfo.serialNo;

                    // firmwareVersion
                    dev.firmwareVersion = oneInfo.firmwareVersion;

                    // loginPermission
                    if ((oneInfo.flag & DsList.FG_SET_DEF_ACC) != 0)
                    {
                        // The SDSCI branch yields only NewSetup, when FG_SET_DEF_ACC is set, or
                        // Advance; it never yields Legacy or Normal.
                        dev.loginPermission = LoginPermNewSetup;
                    }
                    else
                    {
                        dev.loginPermission = LoginPermAdvance;
                    }

                    // lockStatus
                    if ((oneInfo.flag & FG_UNLOCKED) != 0)
                    {
                        dev.lockStatus = false;
                    }
                    else
                    {
                        dev.lockStatus = true;
                    }

                    // console
                    dev.support.console.http = oneInfo.consoleInfo.http;
                    dev.support.console.https = oneInfo.consoleInfo.https;
                    dev.support.console.https_ipv6 = oneInfo.consoleInfo.https_ipv6;
                    dev.support.console.ssh = oneInfo.consoleInfo.ssh;
                    dev.support.console.ssh_ipv6 = oneInfo.consoleInfo.ssh_ipv6;
                    dev.support.console.telnet = oneInfo.consoleInfo.telnet;

                    // locate
                    dev.support.locate.ipv4Support = false;
                    dev.support.locate.ipv6Support = false;
                    // Locate stays off for both families unless FG_UNLOCKED is set.
                    if ((oneInfo.flag & FG_UNLOCKED) != 0)
                    {
                        // v4
                        dev.support.locate.ipv4Support = true;

                        // v6
                        if (oneInfo.support_ipv6 == true && oneInfo.ds_info.real_ip_addr_v6 != null && oneInfo.ds_info.pseudo_ip_addr_v6[0] != 0x0)
                        {
                            dev.support.locate.ipv6Support = true;
                        }
                    }

                    // assignIp
                    dev.support.assignIp.ipv6Support = false;
                    // In this branch the option is always 0, whatever IPv6 support is reported.
                    dev.support.assignIp.ipv6SupportOption = 0;
                    if (oneInfo.support_ipv6 == true)
                    {
                        dev.support.assignIp.ipv6Support = true;
                    }

                    // allowList
                    dev.support.allowList.allowListSupport = true;
                    dev.support.allowList.maxRulesNumber = 16;

                    // configuration
                    dev.support.configuration.configurationSupport = true;

                    // gsdFileSupport
                    dev.support.configuration.gsdFileSupport = false;

                    // certificate
                    dev.support.certificate.certificateSupport = true;

                    // dsci_type
                    dev.support.dsciType.dsciTypeSupport = oneInfo.suppInfo.dsci_type;

                    if ((oneInfo.ds_info.from_ip_flag & 0x2) != 0)
                    {
                        dev.fromLAN = 2;
                    }
                    else
                    {
                        dev.fromLAN = 1;
                    }

                    // Writes the first IPv4 address and the fromLAN value to standard output once
                    // for each SDSCI entry converted.
                    Console.WriteLine("ipv4Address1:" + dev.ipv4Address1 + ", LAN: " + dev.fromLAN);

                    // As in the DSCI case, the caller's record is replaced only once the object is
                    // complete.
                    deviceInfo = dev;
                    break;
            }
        }
    }
}
