/*
 * Discovers devices through two native enumeration libraries, DSCI and SDSCI, then queries each
 * device found for details. StartSearch clears the shared DsList.OneInfoList, sets the search
 * parameters and starts three BackgroundWorkers. SDS_Search_DoWork and DS_Search_DoWork run the
 * enumerations, and their callbacks, enumsearchproc and enumsearchprocSdsci, add new entries or
 * merge into existing ones keyed by MAC address. Info_DoWork polls the list once a second and
 * starts each entry's own worker on DeviceInfo_DoWork, which routes to DS_DeviceInfo or
 * SDS_DeviceInfo to attach and fill model, flag, console and IPv6 fields. The static m_stop_search
 * flag, set by StopSearch, is checked by the callbacks and between steps to end all of this early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using Selmeria.Device.TPEInformation;
using System.Runtime.CompilerServices;

namespace Selmeria.Device.Scanning
{
    /// <summary>
    /// 提供設備搜尋的功能，包含 DS/SDS 兼容設備的搜尋與基本資訊收集。
    /// 使用 BackgroundWorker 進行背景作業，避免 UI 卡死。
    /// </summary>
    public class DsSearch
    {
        /// <summary>
        /// Address string passed to the string-based enumerations. The broadcast value also turns
        /// on the mDNS pass in SDS_Search_DoWork. It is not used while m_search_ip_array is
        /// non-empty.
        /// </summary>
        private string m_search_ip;//search with IP, ex 10.123:
        /// <summary>
        /// IPv4 addresses packed with the first octet in the low byte, filled only by the range
        /// overload of StartSearch. A non-empty array makes both search workers use the list-based
        /// enumerations instead of m_search_ip and m_family.
        /// </summary>
        private uint[] m_search_ip_array;
        /// <summary>
        /// Retry count passed to both libraries' search options. Together with m_search_timeout it
        /// also sets the length of Info_DoWork's countdown.
        /// </summary>
        private int m_search_cnt;
        /// <summary>
        /// Per-attempt timeout in milliseconds. The DS search gets it unchanged and the SDS search
        /// gets half of it.
        /// </summary>
        private int m_search_timeout;
        /// <summary>
        /// Seconds left in Info_DoWork's polling loop, one per pass. It starts at m_search_cnt *
        /// m_search_timeout / 1000 and is reset to that value whenever new entries appear.
        /// </summary>
        int search_timer;
        /// <summary>
        /// Passed unchanged to dsc_EnumSearch and sdsc_EnumSearch. The single-address StartSearch
        /// derives it from the address through CheckAddrFamiliy, while the range overload takes the
        /// caller's value as is.
        /// </summary>
        private short m_family;//AF_INET = 2;AF_INET6 = 23(since some selmeria device not support 10 in search);AF_UNSPEC = 0
        /// <summary>
        /// Set to enumsearchproc in the constructor and in both StartSearch overloads, and passed
        /// to both DS enumeration calls.
        /// </summary>
        private DSCI.WNDENUMSEARCHPROC m_lpenumproc; //結果callback

        /// <summary>
        /// Each worker is created once per instance. Their IsBusy states gate StartSearch and
        /// IsSearchFinish, and Info_DoWork waits for both search workers to go idle before it can
        /// finish.
        /// </summary>
        private BackgroundWorker ds_search_backgroundWorker;
        private BackgroundWorker sds_search_backgroundWorker;
        /// <summary>
        /// Runs Info_DoWork, which keeps running after both enumerations end until every entry's
        /// detail worker reports finished, the countdown runs out or a stop is requested.
        /// </summary>
        private BackgroundWorker info_backgroundWorker;

        /// <summary>
        /// Static, so StopSearch on any instance also stops enumerations and detail queries started
        /// by every other instance. Only StartSearch clears it again.
        /// </summary>
        private static bool m_stop_search; //停止和搜尋
        /// <summary>
        /// Guards against enumerating twice within one search. StartSearch and StopSearch clear
        /// these flags, and each search worker sets its own just before enumerating.
        /// </summary>
        private bool ds_search_started;
        private bool sds_search_started;

        // Add a lock object to protect shared variables
        private readonly object _searchLock = new object();
        // control access for get device information
        private static readonly object _LockDsSearch = new object();
        /// <summary>
        /// Static locks, so two instances never run the same kind of enumeration at once. The DS
        /// and SDS enumerations use different locks and may overlap each other.
        /// </summary>
        private static readonly object _LockSdsSearch = new object();
        /// <summary>
        /// Held for the whole of DS_DeviceInfo and SDS_DeviceInfo. Detail queries for different
        /// devices therefore run one at a time, even though each entry has its own worker.
        /// </summary>
        private static readonly object _LockGetDeviceInfo = new object();

        // For Info_DoWork
        private static readonly object Info_DoWorkLock = new object();

        // Add a lock object to ensure thread safety in callback
        private static readonly object callbackLock = new object();

        // Store the delegate instances to prevent GC collection
        private readonly DSCI.WNDLIBPROC libproc;
        /// <summary>
        /// Both enumeration callbacks take the static callbackLock, so records from the DS and SDS
        /// enumerations are merged into OneInfoList one at a time.
        /// </summary>
        private readonly DSCI.WNDENUMSEARCHPROC enumsearchproc;
        private readonly SDSCI.WNDSDSCENUMSEARCHPROC enumsearchprocSdsci;

        /// <summary>
        /// 初始化 DsSearch 實例，建立背景工作執行緒與回呼函式。
        /// </summary>
        public unsafe DsSearch()
        {
            // Library progress callback
            libproc = (func, step, value, user) =>
            {
                // the library hands back the device's DsOneInfo given to dsc_LibSetProc
                DsList.DsOneInfo dsOneInfo = (DsList.DsOneInfo)GCHandle.FromIntPtr(user).Target;
                // Update dsOneInfo status based on callback
                dsOneInfo.proc_func = func;
                // The function, step and value reported by the library are recorded on the entry
                // that was registered through dsc_LibSetProc in DS_DeviceInfo.
                dsOneInfo.proc_step = step;
                dsOneInfo.proc_value = value;

                // Check for stop request
                if (dsOneInfo.is_stop)
                {
                    // is_stop acts as a one-shot request. It is cleared here, so the following
                    // progress report continues unless is_stop is set again.
                    dsOneInfo.is_stop = false;
                    return 0; // Return zero to indicate we want to stop
                }

                return 1; // Return non-zero to continue
            };

            // Complete implementation of enumsearchproc
            enumsearchproc = (IntPtr) =>
            {
                // Use lock to ensure thread safety when accessing/modifying shared data
                lock (callbackLock)
                {
                    try
                    {
                        // Returning 0 asks the library to stop enumerating. Once StopSearch has
                        // set the flag, no further records are merged.
                        if (m_stop_search)
                        {
                            return 0;
                        }
                        lock (DsList.OneInfoList)
                        {
                            int size;
                            int i;
                            // Copies the native DS_INFO record out of the pointer the library
                            // passes. The pointer itself is not kept after this call.
                            DSCI.DS_INFO? result = (DSCI.DS_INFO?)Marshal.PtrToStructure(IntPtr, typeof(DSCI.DS_INFO));
                            // A new entry is created for every record, but it is added to the list
                            // only when the MAC is new and the pre-attach checks below succeed.
                            DsList.DsOneInfo dsOneInfo = new DsList.DsOneInfo();
                            if (result == null)
                                return 1;

                            if (result.HasValue)
                            {
                                size = DsList.OneInfoList.Count;

                                // Check if the device is already in the list using MAC address
                                for (i = 0; i < size; i++)
                                {
                                    // The MAC is the identity key. A device reported again by
                                    // either enumeration is merged into its existing entry instead
                                    // of being added twice.
                                    if (DsList.OneInfoList[i].ds_info.mac.SequenceEqual(result.Value.mac))
                                        break;
                                }

                                // Merge rule: only nonzero fields overwrite, so a later report
                                // that lacks an address does not erase one learned earlier.
                                // Example: the entry holds pseudo_ip_addr A and a new report has
                                // pseudo_ip_addr 0 and pseudo_ip_addr2 B. The entry ends with both
                                // A and B. An entry first created by the SDS callback keeps its
                                // dsci_type of 1.
                                if (i < size) // or only one -  real_host_ip_addr same change info
                                {
                                    // Update existing device info with new values (keeping valid ones)
                                    // This preserves previously discovered values if new ones are 0
                                    if (result.Value.real_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.real_ip_addr = result.Value.real_ip_addr;
                                    if (result.Value.real_ip_addr2 != 0)
                                        DsList.OneInfoList[i].ds_info.real_ip_addr2 = result.Value.real_ip_addr2;
                                    if (result.Value.pseudo_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.pseudo_ip_addr = result.Value.pseudo_ip_addr;
                                    if (result.Value.pseudo_ip_addr2 != 0)
                                        DsList.OneInfoList[i].ds_info.pseudo_ip_addr2 = result.Value.pseudo_ip_addr2;
                                    if (result.Value.from_ip_flag != 0)
                                        DsList.OneInfoList[i].ds_info.from_ip_flag = result.Value.from_ip_flag;
                                    if (result.Value.host_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.host_ip_addr = result.Value.host_ip_addr;
                                    // IPv6 fields are considered only when the report carries a v6
                                    // array. A zero first byte counts as no address, and so does
                                    // an empty host string.
                                    if (result.Value.real_ip_addr_v6 != null)
                                    {
                                        if (result.Value.real_ip_addr_v6[0] != 0)
                                            DsList.OneInfoList[i].ds_info.real_ip_addr_v6 = result.Value.real_ip_addr_v6;
                                        if (result.Value.pseudo_ip_addr_v6[0] != 0)
                                            DsList.OneInfoList[i].ds_info.pseudo_ip_addr_v6 = result.Value.pseudo_ip_addr_v6;
                                        if (result.Value.host_ip_addr_v6 != "")
                                            DsList.OneInfoList[i].ds_info.host_ip_addr_v6 = result.Value.host_ip_addr_v6;
                                    }
                                }
                                else
                                {
                                    // Initialize new device info
                                    dsOneInfo.suppInfo.supp_stat = 0;
                                    // dsci_type 0 routes this entry to DS_DeviceInfo later.
                                    // supp_stat starts at 0 and becomes 2 here if the op3 query
                                    // yields a model name.
                                    dsOneInfo.suppInfo.dsci_type = 0;
                                    dsOneInfo.ds_info = result.Value;
                                    dsOneInfo.modelName = string.Empty;
                                    dsOneInfo.isBackgroundWorkerFinish = false;
                                    dsOneInfo.dsBackgroundWorker = new BackgroundWorker();

                                    // Pre-attach: the device is attached briefly inside the
                                    // callback to confirm it answers. It is added only if
                                    // dsc_Attach and dsc_GetKernelInfo both return 1.
                                    int ds_handle = 0;
                                    // PreAttach (for enum search thread attach) Command_LASTSTATUS is not correct
                                    if (DSCI.dsc_Attach(ref dsOneInfo.ds_info, &ds_handle) == 1)
                                    {

                                        DSCI.KERNELINFO kernelInfoTemp = new DSCI.KERNELINFO();
                                        if (DSCI.dsc_GetKernelInfo(ds_handle, ref kernelInfoTemp) == 1)
                                        {
                                            // When kernel flag bit 0x40 is set, the op3 info query
                                            // is tried with a shorter timeout. On success, a
                                            // non-empty Model string becomes the model name.
                                            if ((kernelInfoTemp.flag & 0x40) != 0)
                                            {
                                                DSCI.dsc_LibSetTimeout(ds_handle, 300, 2);
                                                DSCI.DSINFO dsinfoTemp = new DSCI.DSINFO();
                                                if (DSCI.dsc_GetDSInfo_op3(ds_handle, ref dsinfoTemp) == 1)
                                                {
                                                    dsOneInfo.suppInfo.dsinfo = dsinfoTemp;
                                                    string tmpModel = string.Empty;
                                                    DSCI.GetDSBuff(dsOneInfo.suppInfo.dsinfo, "Model", ref tmpModel);
                                                    if ((tmpModel.Length > 0) && dsOneInfo.modelName == string.Empty)
                                                    {
                                                        dsOneInfo.modelName = tmpModel;
                                                        dsOneInfo.suppInfo.supp_stat = 2; // full support
                                                    }
                                                }
                                                else if (DsIDMap.GetModelIdx(dsOneInfo.ds_info.apid, dsOneInfo.ds_info.hwid) == -1)
                                                {
                                                    // The op3 query failed and DsIDMap has no model for
                                                    // this apid and hwid pair, so the device is not
                                                    // added.
                                                    return 1;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            return 1;
                                        }

                                        // Restores the longer timeout before detaching.
                                        // DS_DeviceInfo attaches again later for the full query.
                                        DSCI.dsc_LibSetTimeout(ds_handle, 1000, 15);
                                        DSCI.dsc_Detach(ds_handle);
                                    }
                                    else
                                    {
                                        return 1;
                                    }
                                    // The index this entry gets is its position in the list, which
                                    // Info_DoWork uses to track it.
                                    DsList.OneInfoList.Add(dsOneInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged and 1 is returned, so one bad record does not end
                        // the enumeration.
                        TPEInformation.Setting.logger.LogEvent("enumsearchproc exception: {0}", e);
                        return 1;
                    }
                }
                return 1; // Continue enumeration
            };

            // Complete implementation of enumsearchprocSdsci
            enumsearchprocSdsci = (IntPtr) =>
            {
                // Use lock to ensure thread safety
                lock (callbackLock)
                {
                    try
                    {
                        if (m_stop_search)
                        {
                            return 0;
                        }

                        int size;
                        int i;
                        // Copies the native SDS_INFO record out of the pointer the library passes.
                        SDSCI.SDS_INFO? result = (SDSCI.SDS_INFO?)Marshal.PtrToStructure(IntPtr, typeof(SDSCI.SDS_INFO));
                        DsList.DsOneInfo dsOneInfo = new DsList.DsOneInfo();

                        if (result == null)
                            return 1;

                        // Filter: a record is kept when its model contains "MGate", or when model,
                        // productType and configProtocol are all non-empty. Other records are
                        // ignored, but enumeration continues.
                        if (result.HasValue && (result.Value.model.Contains("MGate") || (result.Value.model != "" && result.Value.productType != "" && result.Value.configProtocol != "")))
                        {
                            lock (DsList.OneInfoList)
                            {
                                size = DsList.OneInfoList.Count;

                                // Check if the device is already in the list using MAC address
                                for (i = 0; i < size; i++)
                                {
                                    if (DsList.OneInfoList[i].ds_info.mac.SequenceEqual(result.Value.mac))
                                        break;
                                }

                                // Uses the same nonzero-wins merge as the DS callback. IPv4 fields
                                // go to ds_info, but the IPv6 fields are written to sds_info
                                // rather than ds_info. An entry first created by the DS callback
                                // keeps dsci_type 0.
                                if (i < size) // or only one -  real_host_ip_addr same change info
                                {
                                    // Update existing device info with new values (keeping valid ones)
                                    if (result.Value.real_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.real_ip_addr = result.Value.real_ip_addr;
                                    if (result.Value.real_ip_addr2 != 0)
                                        DsList.OneInfoList[i].ds_info.real_ip_addr2 = result.Value.real_ip_addr2;
                                    if (result.Value.pseudo_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.pseudo_ip_addr = result.Value.pseudo_ip_addr;
                                    if (result.Value.pseudo_ip_addr2 != 0)
                                        DsList.OneInfoList[i].ds_info.pseudo_ip_addr2 = result.Value.pseudo_ip_addr2;
                                    if (result.Value.from_ip_flag != 0)
                                        DsList.OneInfoList[i].ds_info.from_ip_flag = result.Value.from_ip_flag;
                                    if (result.Value.host_ip_addr != 0)
                                        DsList.OneInfoList[i].ds_info.host_ip_addr = result.Value.host_ip_addr;
                                    if (result.Value.real_ip_addr_v6 != null)
                                    {
                                        if (result.Value.real_ip_addr_v6[0] != 0)
                                            DsList.OneInfoList[i].sds_info.real_ip_addr_v6 = result.Value.real_ip_addr_v6;
                                        if (result.Value.pseudo_ip_addr_v6[0] != 0)
                                            DsList.OneInfoList[i].sds_info.pseudo_ip_addr_v6 = result.Value.pseudo_ip_addr_v6;
                                        if (result.Value.host_ip_addr_v6 != "")
                                            DsList.OneInfoList[i].sds_info.host_ip_addr_v6 = result.Value.host_ip_addr_v6;
                                    }
                                }
                                else
                                {
                                    // Initialize new device info
                                    dsOneInfo.suppInfo.supp_stat = 0;
                                    // dsci_type 1 routes the entry to SDS_DeviceInfo. Unlike the
                                    // DS callback, no pre-attach is done. The fields are copied
                                    // one by one into ds_info because Info_DoWork and CheckLan
                                    // read addresses from ds_info for both kinds of entry.
                                    dsOneInfo.suppInfo.dsci_type = 1;

                                    dsOneInfo.ds_info.apid = result.Value.apid;
                                    dsOneInfo.ds_info.hwid = result.Value.hwid;
                                    dsOneInfo.ds_info.flag = result.Value.flag;
                                    dsOneInfo.ds_info.real_ip_addr = result.Value.real_ip_addr;
                                    dsOneInfo.ds_info.pseudo_ip_addr = result.Value.pseudo_ip_addr;
                                    dsOneInfo.ds_info.real_ip_addr2 = result.Value.real_ip_addr2;
                                    dsOneInfo.ds_info.pseudo_ip_addr2 = result.Value.pseudo_ip_addr2;
                                    dsOneInfo.ds_info.real_ip_addr_v6 = result.Value.real_ip_addr_v6;
                                    dsOneInfo.ds_info.pseudo_ip_addr_v6 = result.Value.pseudo_ip_addr_v6;
                                    dsOneInfo.ds_info.host_ip_addr_v6 = result.Value.host_ip_addr_v6;
                                    dsOneInfo.ds_info.from_ip_flag = result.Value.from_ip_flag;
                                    dsOneInfo.ds_info.host_ip_addr = result.Value.host_ip_addr;
                                    dsOneInfo.ds_info.mac = result.Value.mac;
                                    dsOneInfo.ds_info.mac2 = result.Value.mac2;
                                    // The record's model becomes the model name directly, and
                                    // api_prefix is kept in sds_info.
                                    dsOneInfo.modelName = result.Value.model;
                                    dsOneInfo.sds_info.api_prefix = result.Value.api_prefix;
                                    dsOneInfo.isBackgroundWorkerFinish = false;
                                    dsOneInfo.dsBackgroundWorker = new BackgroundWorker();

                                    DsList.OneInfoList.Add(dsOneInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TPEInformation.Setting.logger.LogEvent("enumsearchprocSdsci exception: {0}", e);
                        return 1;
                    }
                }
                return 1; // Continue enumeration
            };

            // Initialize BackgroundWorkers

            sds_search_backgroundWorker = new BackgroundWorker();
            // StartSearch refuses to start while any of the three workers is busy, so each DoWork
            // handler runs at most once at a time per instance.
            sds_search_backgroundWorker.DoWork += new DoWorkEventHandler(SDS_Search_DoWork);

            ds_search_backgroundWorker = new BackgroundWorker();
            ds_search_backgroundWorker.DoWork += new DoWorkEventHandler(DS_Search_DoWork);

            info_backgroundWorker = new BackgroundWorker();
            info_backgroundWorker.DoWork += new DoWorkEventHandler(Info_DoWork);

            // Defaults are the broadcast address, no address list, the count from
            // DsList.searchCount, a 1000 ms timeout and an unspecified family. The range overload
            // of StartSearch keeps m_search_ip but replaces the rest.
            m_stop_search = false;
            m_search_ip = "255.255.255.255";
            m_search_ip_array = Array.Empty<uint>();
            m_search_cnt = DsList.searchCount;
            m_search_timeout = 1000;
            m_lpenumproc = enumsearchproc;
            m_family = 0; //AF_UNSPEC
        }

        /// <summary>
        /// 開始搜尋指定網段的設備（可選 IPv4/IPv6）。
        /// </summary>
        /// <param name="ip">欲搜尋的 IP 或網段</param>
        /// <param name="cnt">搜尋重試次數</param>
        /// <param name="timeout">搜尋逾時 (ms)</param>
        /// <param name="family">位址家族 (0:UNSPEC,2:IPv4,23:IPv6)</param>
        /// <returns>0 表示成功啟動；負值代表錯誤碼</returns>
        public int StartSearch(string ip, int cnt, int timeout, short family)
        {
            // Returns 0 once the workers are started. Returns -1 when a worker is missing or any
            // of the three is still busy, and in that case nothing is cleared.
            int ret = 0;
            lock (_searchLock)
            {
                if (ds_search_backgroundWorker == null ||
                    sds_search_backgroundWorker == null ||
                    info_backgroundWorker == null)
                {
                    return -1;
                }
                if ((ds_search_backgroundWorker.IsBusy == true) ||
                (sds_search_backgroundWorker.IsBusy == true) ||
                (info_backgroundWorker.IsBusy == true))
                {
                    return -1;
                }

                // Clear previous search results
                DsList.OneInfoList.Clear();

                // Initialize search parameters
                m_stop_search = false;
                // Resetting the started flags lets each search worker enumerate once in this
                // search.
                ds_search_started = false;
                sds_search_started = false;
                m_search_ip = ip;
                m_search_ip_array = Array.Empty<uint>();
                m_search_cnt = cnt;
                m_search_timeout = timeout;
                CheckAddrFamiliy(m_search_ip, ref family);
                m_family = family;
                m_lpenumproc = enumsearchproc;

                // Start search
                sds_search_backgroundWorker.RunWorkerAsync();
                ds_search_backgroundWorker.RunWorkerAsync();
                // Started last. RunWorkerAsync marks each worker busy at once, so Info_DoWork sees
                // both search workers busy on its first pass and does not end early with an empty
                // list.
                info_backgroundWorker.RunWorkerAsync();
                return ret;
            }
        }

        /// <summary>
        /// 以 IP 區間搜尋設備 (僅支援 IPv4 範圍展開)。
        /// </summary>
        /// <param name="start_ip">起始 IP</param>
        /// <param name="stop_ip">結束 IP</param>
        /// <param name="cnt">重試次數</param>
        /// <param name="timeout">逾時 (ms)</param>
        /// <param name="family">位址家族</param>
        /// <returns>0 成功；-1 代表搜尋進行中或未初始化</returns>
        public int StartSearch(string start_ip, string stop_ip, int cnt, int timeout, short family)
        {
            // Same return rule as the other overload: 0 when started, -1 when a worker is missing
            // or busy.
            int ret = 0;
            lock (_searchLock)
            {
                if (ds_search_backgroundWorker == null ||
                    sds_search_backgroundWorker == null ||
                    info_backgroundWorker == null)
                {
                    return -1;
                }
                if ((ds_search_backgroundWorker.IsBusy == true) ||
                    (sds_search_backgroundWorker.IsBusy == true) ||
                    (info_backgroundWorker.IsBusy == true))
                {
                    return -1;
                }

                // Clear previous search results
                DsList.OneInfoList.Clear();

                // Initialize search parameters
                m_stop_search = false;
                ds_search_started = false;
                sds_search_started = false;
                // m_search_ip is left as it was. It is used only if the range below yields no
                // addresses.
                m_search_cnt = cnt;
                m_search_timeout = timeout;
                m_family = family;
                m_lpenumproc = enumsearchproc;

                // IPAddress.Parse throws FormatException for an invalid string. That happens after
                // the list has been cleared and before any worker starts, and the exception
                // reaches the caller.
                IPAddress stStartIP = IPAddress.Parse(start_ip);
                IPAddress stStopIP = IPAddress.Parse(stop_ip);
                byte[] ucIP = new byte[4];
                byte[] startAddressBytes = stStartIP.GetAddressBytes();
                byte[] stopAddressBytes = stStopIP.GetAddressBytes();

                uint ulIP;
                List<uint> searchList = new List<uint>();
                // Only a pair of IPv4 addresses is expanded. For any other pair the list stays
                // empty.
                if ((stopAddressBytes.Length == 4) && (startAddressBytes.Length == 4))
                {
                    for (int i = 0; i < startAddressBytes.Length; i++)
                    {
                        ucIP[i] = startAddressBytes[i];
                    }

                    // Only the last octet varies. The first three octets come from start_ip, and
                    // those of stop_ip are ignored. A byte counter would wrap from 255 to 0, so
                    // the check below breaks at 255. A stop octet below the start octet adds no
                    // addresses.
                    for (byte i = startAddressBytes[3]; i <= stopAddressBytes[3]; i++)
                    {
                        ulIP = ((uint)ucIP[0] + ((uint)ucIP[1] << 8) + ((uint)ucIP[2] << 16) + ((uint)i << 24));
                        searchList.Add(ulIP);

                        if (i == 255)
                        {
                            break;
                        }
                    }
                }
                // An empty array here makes both search workers fall back to the string-based
                // enumeration.
                m_search_ip_array = searchList.ToArray();

                // Start search
                sds_search_backgroundWorker.RunWorkerAsync();
                ds_search_backgroundWorker.RunWorkerAsync();
                info_backgroundWorker.RunWorkerAsync();
                return ret;
            }
        }

        /// <summary>
        /// 停止目前的搜尋流程 (設定停止旗標，背景執行緒會清理)。
        /// </summary>
        public void StopSearch()
        {
            if (ds_search_backgroundWorker == null ||
    sds_search_backgroundWorker == null ||
    info_backgroundWorker == null)
            {
                return;
            }
            // Only sets flags and interrupts no native call already running. Each callback returns
            // 0 on its next record, Info_DoWork exits on its next pass within about one second,
            // and the detail methods stop at their next check.
            m_stop_search = true;
            ds_search_started = false;
            sds_search_started = false;
        }

        /// <summary>
        /// 取得目前已發現的設備數量。
        /// </summary>
        /// <returns>目前列表中設備數</returns>
        public static int GetSearchCount()
        {
            // Reads the shared static list, so the count covers entries from whichever instance
            // last searched.
            return DsList.OneInfoList.Count;
        }

        /// <summary>
        /// 判斷搜尋是否全部完成 (所有背景工作皆未執行)。
        /// </summary>
        /// <returns>true 表示結束，false 表示進行中</returns>
        public bool IsSearchFinish()
        {
            // True only when all three workers are idle. Per-device workers are not checked here,
            // but Info_DoWork waits for them as long as its own exit conditions allow.
            return !ds_search_backgroundWorker.IsBusy & !sds_search_backgroundWorker.IsBusy & !info_backgroundWorker.IsBusy;
        }


        /// <summary>
        /// 輔助方法：輸出 SDS 設備資訊 (目前僅打印 host IP)。
        /// </summary>
        /// <param name="info">SDS 設備資訊結構</param>
        public static void PrintSdsInfo(SDSCI.SDS_INFO info)
        {
            // Writes only the host address, formatted by DSCI.IPAddressToString, to the console.
            Console.WriteLine(
                "host_ip_addr: " + DSCI.IPAddressToString(info.host_ip_addr)
            );
        }

        /// <summary>
        /// 背景工作：執行 DS 搜尋。
        /// </summary>
        void DS_Search_DoWork(object? sender, DoWorkEventArgs e)
        {
            // The stop check runs inside the lock, so a search that was stopped before this worker
            // got the lock does nothing.
            lock (_LockDsSearch)
            {
                if (m_stop_search)
                {
                    return;
                }
                try
                {
                    // The library is initialised and given the current timeout and retry count on
                    // every search, before enumerating.
                    DSCI.dsc_init();
                    DSCI.dsc_SetSearchOpt(m_search_timeout, m_search_cnt);
                    if (ds_search_started == false)
                    {
                        ds_search_started = true;
                        // A non-empty address list from the range overload takes precedence over
                        // m_search_ip and m_family.
                        if (m_search_ip_array.Length > 0)
                        {
                            DSCI.dsc_EnumSearch_list(m_search_ip_array, m_lpenumproc, m_search_ip_array.Length);
                        }
                        else
                        {
                            // The worker stays busy until this call returns, which is how
                            // Info_DoWork learns that the DS enumeration has ended.
                            DSCI.dsc_EnumSearch(m_family, m_search_ip, m_lpenumproc);
                        }
                    }
                }
                catch (Exception error)
                {
                    // Exceptions are logged and the worker ends normally.
                    TPEInformation.Setting.logger.LogEvent("DSCI.dsc_EnumSearch crash: {0}", error);
                }
            }
        }

        /// <summary>
        /// 背景工作：執行 SDS 搜尋。
        /// </summary>
        void SDS_Search_DoWork(object? sender, DoWorkEventArgs e)
        {
            lock (_LockSdsSearch)
            {
                if (m_stop_search)
                {
                    return;
                }
                try
                {
                    SDSCI.sdsc_init();
                    // Half the timeout is used, so 1000 ms becomes 500 ms. Integer division drops
                    // any remainder, so 1 ms becomes 0.
                    SDSCI.sdsc_SetSearchOpt(m_search_timeout / 2, m_search_cnt);
                    if (sds_search_started == false)
                    {
                        sds_search_started = true;
                        if (m_search_ip_array.Length > 0)
                        {
                            SDSCI.sdsc_EnumSearch_list(m_search_ip_array, enumsearchprocSdsci, m_search_ip_array.Length);
                        }
                        else
                        {
                            // For a broadcast search, an mDNS query for "_selmeria._tcp" runs
                            // first, then the ordinary enumeration. Both feed enumsearchprocSdsci,
                            // whose MAC check merges a device reported by both.
                            if (m_search_ip == "255.255.255.255")
                            {
                                SDSCI.sdsc_MdnsEnumSearch("_selmeria._tcp", enumsearchprocSdsci);
                            }
                            SDSCI.sdsc_EnumSearch(m_family, m_search_ip, enumsearchprocSdsci);
                        }
                    }
                }
                catch (Exception error)
                {
                    TPEInformation.Setting.logger.LogEvent("DSCI.dsc_EnumSearch crash: {0}", error);
                }
                Console.WriteLine("SDS_Search_DoWork out");
            }
        }

        /// <summary>
        /// 背景工作：針對已發現的設備啟動詳細資訊查詢 (與 PreAttach 協調)。
        /// </summary>
        void Info_DoWork(object? sender, DoWorkEventArgs e)
        {
            // Counts passes and is only printed.
            int cc = 0;
            int lastCount;
            int tmpSearchSize = 0;
            // One entry per device index whose detail query must wait. Step 1 waits for a pseudo
            // address and step 2 waits for earlier devices that share a pseudo address. isSearch
            // becomes true once the entry's worker has been started.
            List<(int tmpIndex, int step, bool isSearch)> SearchLists = new List<(int tmpIndex, int step, bool isSearch)>();
            // Countdown in seconds. Example: 3 retries at 1000 ms give 3, and 4 retries at 500 ms
            // give 2000 / 1000 = 2.
            search_timer = m_search_cnt * m_search_timeout / 1000;          
            try
            {
                // Detaches handles 0 to 511 in both libraries first. Handles left attached, such
                // as those stored on entries by DS_DeviceInfo and SDS_DeviceInfo, are released
                // before new attaches begin.
                for (int i = 0; i < 512; i++)
                {
                    DSCI.dsc_Detach(i);
                    SDSCI.sdsc_Detach(i);
                }
                for (; ; )
                {
                    // Checked at the top of every pass, so a stop is noticed within about one
                    // second.
                    if (m_stop_search)
                    {
                        Console.WriteLine("Info_DoWork stopped");
                        return;
                    }
                    Console.WriteLine("Info_DoWork Infomation...{0}", cc);

                    // check if need to attach again           
                    for (int i = 0; i < SearchLists.Count; i++)
                    {
                        // Only entries not yet started are examined. The indexes stay valid
                        // because entries are only appended during a search.
                        if (DsList.OneInfoList.Count != 0 && DsList.OneInfoList[SearchLists[i].tmpIndex] != null && SearchLists[i].isSearch == false)
                        {
                            lock (Info_DoWorkLock)
                            {
                                int step = SearchLists[i].step;
                                switch (step)
                                {
                                    case 1: // First add do attach (sds: sm not ready && ds : no pseudo) or (sds search: first find / ds first find)
                                        // Step 1: the entry arrived with no IPv4 pseudo address.
                                        // Once a later merge in a callback supplies one, or a
                                        // nonzero first IPv6 pseudo byte appears, its worker is
                                        // started.
                                        if (DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr != 0 ||
                                            DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr2 != 0 ||
                                            DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr_v6[0] != 0)
                                        {
                                            if (!DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.IsBusy)
                                            {
                                                if (m_stop_search)
                                                {
                                                    Console.WriteLine("Info_DoWork stopped.");
                                                    return;
                                                }
                                                // Removing the handler before adding it keeps
                                                // exactly one DeviceInfo_DoWork subscription. The
                                                // list index is passed as the worker argument.
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.DoWork -= DeviceInfo_DoWork;
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.DoWork += DeviceInfo_DoWork;
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.RunWorkerAsync(SearchLists[i].tmpIndex);
                                                SearchLists[i] = (SearchLists[i].tmpIndex, SearchLists[i].step, true);
                                            }
                                        }
                                        break;
                                    case 2: //Second add compare  pseudo_ip_addr/pseudo_ip_addr2 when all sm ready notify do attach
                                        // Step 2 scans every earlier entry. For each one that
                                        // shares a nonzero pseudo address, this thread waits until
                                        // that entry's worker is idle, and at the last earlier
                                        // entry it starts this one. Example: entries 0 and 2 share
                                        // pseudo_ip_addr P, so entry 2 starts only after entry 0's
                                        // worker stops.
                                        for (int j = 0; j < SearchLists[i].tmpIndex; j++)
                                        {

                                            // compare if do attach
                                            if ((DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr == DsList.OneInfoList[j].ds_info.pseudo_ip_addr) && DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr != 0 ||
                                                (DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr == DsList.OneInfoList[j].ds_info.pseudo_ip_addr2) && DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr != 0 ||
                                                (DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr2 == DsList.OneInfoList[j].ds_info.pseudo_ip_addr) && DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr2 != 0 ||
                                                (DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr2 == DsList.OneInfoList[j].ds_info.pseudo_ip_addr2) && DsList.OneInfoList[SearchLists[i].tmpIndex].ds_info.pseudo_ip_addr2 != 0)
                                            {
                                                // This sleep blocks the whole polling loop, so other
                                                // pending entries and the countdown wait as well.
                                                while (DsList.OneInfoList[j].dsBackgroundWorker.IsBusy)
                                                {
                                                    Thread.Sleep(1000);
                                                }
                                            }

                                            if (j == SearchLists[i].tmpIndex - 1 &&
                                                !DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.IsBusy)
                                            {
                                                if (m_stop_search)
                                                {
                                                    Console.WriteLine("Info_DoWork stopped.");
                                                    return;
                                                }
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.DoWork -= DeviceInfo_DoWork;
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.DoWork += DeviceInfo_DoWork;
                                                DsList.OneInfoList[SearchLists[i].tmpIndex].dsBackgroundWorker.RunWorkerAsync(SearchLists[i].tmpIndex);
                                                SearchLists[i] = (SearchLists[i].tmpIndex, SearchLists[i].step, true);
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }

                    // check if add new search to List
                    lastCount = GetSearchCount();
                    // Any change in the count restarts the countdown, so the search keeps going
                    // while devices are still appearing.
                    if (tmpSearchSize != lastCount)
                    {
                        search_timer = (m_search_cnt * m_search_timeout) / 1000;
                    }
                    // Each index from tmpSearchSize up to the current count is classified once.
                    while (tmpSearchSize < lastCount)
                    {
                        if (DsList.OneInfoList.Count != 0 && DsList.OneInfoList[tmpSearchSize] != null)
                        {
                            // No pseudo address yet, so the entry is deferred as step 1.
                            if (DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr == 0 && DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr2 == 0)
                            {
                                SearchLists.Add((tmpSearchSize, 1, false));
                                tmpSearchSize++;
                            }
                            else // PS ip or PS ip2 already ready
                            {
                                bool isContinue = false;
                                // The entry has a pseudo address. If it equals a nonzero pseudo
                                // address, in either slot, of any earlier entry, it is deferred as
                                // step 2. Otherwise its worker starts at once.
                                for (int i = 0; i < tmpSearchSize; i++)
                                {
                                    if ((DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr == DsList.OneInfoList[i].ds_info.pseudo_ip_addr && DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr != 0) ||
                                        (DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr == DsList.OneInfoList[i].ds_info.pseudo_ip_addr2 && DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr != 0) ||
                                        (DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr2 == DsList.OneInfoList[i].ds_info.pseudo_ip_addr && DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr2 != 0) ||
                                        (DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr2 == DsList.OneInfoList[i].ds_info.pseudo_ip_addr2 && DsList.OneInfoList[tmpSearchSize].ds_info.pseudo_ip_addr2 != 0))
                                    {
                                        SearchLists.Add((tmpSearchSize, 2, false));
                                        isContinue = true;
                                        break; // compare the same time from SM or SM2, waiting other device none busy and do attach the same time
                                    }
                                }
                                if (isContinue)
                                {
                                    tmpSearchSize++;
                                    continue;
                                }

                                // Started immediately. The entry's BackgroundWorker was created by
                                // the callback that added it, so this is its first subscription.
                                DsList.OneInfoList[tmpSearchSize].dsBackgroundWorker.DoWork += DeviceInfo_DoWork;
                                DsList.OneInfoList[tmpSearchSize].dsBackgroundWorker.RunWorkerAsync(tmpSearchSize);
                                tmpSearchSize++;
                            }
                        }
                    }

                    // Break if all operations are completed
                    if (!ds_search_backgroundWorker.IsBusy && !sds_search_backgroundWorker.IsBusy)
                    {
                        // Finishing requires both enumerations to be over and every entry's
                        // isBackgroundWorkerFinish to be true. With no entries at all, the loop
                        // ends as soon as both search workers are idle.
                        bool bg_flag = true;
                        for (int i = 0; i < lastCount; i++)
                        {
                            bg_flag &= DsList.OneInfoList[i].isBackgroundWorkerFinish;
                        }

                        if (bg_flag)
                        {
                            break;
                        }
                        else
                        {
                            // Cancels the decrement below, so the countdown holds while any entry
                            // is unfinished. The loop then ends only when all entries finish or a
                            // stop is requested.
                            search_timer += 1;
                        }
                    }

                    // Handle total timer timeout and stop conditions
                    if (search_timer <= 0 || m_stop_search)
                    {
                        break;
                    }
                    // Example: countdown 3, search workers still busy and no new entries. After
                    // three one-second passes it reaches 0, and the check above ends the loop on
                    // the next pass.
                    Thread.Sleep(1000);
                    search_timer--;
                    cc++;
                }
            }
            catch (Exception error)
            {
                // Any exception ends the polling loop after it is logged.
                TPEInformation.Setting.logger.LogEvent("Info_DoWork Error : {0}", error);
                return;
            }
            Console.WriteLine("Info_DoWork out");
        }

        /// <summary>
        /// 背景工作：單一設備詳細資訊擷取 (DS 或 SDS 分流)。
        /// </summary>
        void DeviceInfo_DoWork(object? sender, DoWorkEventArgs e)
        {
            // Stays -1 when the argument is not an int, and the range check below rejects that.
            int Index = -1;
            try
            {
                if (m_stop_search)
                {
                    return;
                }

                // Validate and get the index
                if (e.Argument is int argIndex)
                {
                    Index = argIndex;
                }

                List<DsList.DsOneInfo> tempList = DsList.OneInfoList;

                lock (tempList)
                {
                    if (Index < 0 || Index >= DsList.OneInfoList.Count || DsList.OneInfoList[Index] == null)
                    {
                        TPEInformation.Setting.logger.LogEvent("DeviceInfo_DoWork: Invalid index {0}", Index);
                        return;
                    }
                }
                // dsci_type, set by whichever enumeration callback created the entry, chooses the
                // DS or SDS detail path.
                if (DsList.OneInfoList[Index].suppInfo.dsci_type == 0)
                {
                    DS_DeviceInfo(Index);
                }
                else
                {
                    SDS_DeviceInfo(Index);
                }

                // Mark as finished
                List<DsList.DsOneInfo> updateList = DsList.OneInfoList;
                lock (updateList)
                {
                    if (Index >= 0 && Index < DsList.OneInfoList.Count)
                    {
                        // Marks the entry finished even when the detail method returned early or
                        // logged a failure. Info_DoWork needs this flag to end.
                        DsList.OneInfoList[Index].isBackgroundWorkerFinish = true;
                    }
                }
            }
            catch (Exception error)
            {
                TPEInformation.Setting.logger.LogEvent("DeviceInfo_DoWork Exception: {0}", error);
            }
        }

        /// <summary>
        /// Attaches to a DS-library device and fills its entry with model data from DsIDMap, kernel
        /// and firmware flags, op3 info, server name, console services, IPv6 support, gateway type
        /// and build date. Each failure logs the error, marks the entry finished and returns. The
        /// stop flag is checked between network steps.
        /// </summary>
        unsafe void DS_DeviceInfo(int index)
        {
            // Static lock, so only one device across all instances is queried at a time. The
            // network entries added below for the pseudo address therefore belong to one device at
            // a time.
            lock (_LockGetDeviceInfo)
            {
                int tmpIndex = index;
                int ret;
                int ds_handle = 0;
                if (m_stop_search)
                {
                    return;
                }
                lock (DsList.OneInfoList)
                {
                    if (tmpIndex < 0 || tmpIndex >= DsList.OneInfoList.Count || DsList.OneInfoList[tmpIndex] == null)
                    {
                        TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo CountIndexError: Count = {0}, Index = {1}",
                                                DsList.OneInfoList.Count, tmpIndex);
                        return;
                    }
                }

                uint tmpPseudoIpAddr = 0;
                byte[] tmpMac = { 0, 0, 0, 0, 0, 0 };
                try
                {
                    // Credentials on the entry are cleared before each query.
                    DsList.OneInfoList[tmpIndex].userName = "";
                    DsList.OneInfoList[tmpIndex].password = "";
                    // Chooses which interface's pseudo address and MAC are used, as decided by
                    // CheckLan.
                    CheckLan(DsList.OneInfoList[tmpIndex], ref tmpPseudoIpAddr, ref tmpMac);

                    TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo DsList.Count = {0}, tmpIndex = {1}, ip = {2}, MAC = {3}",
                                                DsList.OneInfoList.Count, tmpIndex,
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac));
                    // When bit 1 of ds_info.flag is clear, DoSetIpNetEntry and DoSetIpForwardEntry
                    // are called for the pseudo address through host_ip_addr, with a 0xFFFFFFFF
                    // mask. The finally block removes both under the same test.
                    if ((DsList.OneInfoList[tmpIndex].ds_info.flag & 1) == 0)
                    {
                        DSCI.DoSetIpNetEntry(tmpPseudoIpAddr, tmpMac, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr);
                        DSCI.DoSetIpForwardEntry(tmpPseudoIpAddr, 0xFFFFFFFF, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, 0x00000001);
                    }

                    //setup DS_INFO
                    Int32 modelIdx = DsIDMap.GetModelIdx(DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid);
                    // A known apid and hwid pair gives supp_stat 1 and fills ports, upgrade
                    // timeouts and the model name from DsIDMap. The op3 query below raises
                    // supp_stat to 2 only while the name is still empty.
                    if (modelIdx != -1)//means this apid have map, and hwd is OK
                    {
                        DsList.OneInfoList[tmpIndex].suppInfo.supp_stat = 1; //at least has model
                        DsList.OneInfoList[tmpIndex].ports = DsIDMap.GetModelPorts(DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid);
                        DsList.OneInfoList[tmpIndex].k_upgtout = DsIDMap.GetModelKernelUpgTout(DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid);
                        DsList.OneInfoList[tmpIndex].f_upgtout = DsIDMap.GetModelFileUpgTout(DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid);

                        DsList.OneInfoList[tmpIndex].modelName = DsIDMap.GetModelString(DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid);
                    }

                    // Attach
                    DSCI.DS_INFO tmpdsinfo = DsList.OneInfoList[tmpIndex].ds_info;
                    // The attach uses a copy of ds_info, passed by reference.
                    ret = DSCI.dsc_Attach(ref tmpdsinfo, &ds_handle);
                    if (ret != 1)
                    {
                        Console.WriteLine("DS_DeviceInfo ip = {0}, mac = {1}, dsc_Attach failed, ret = {2}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                            BYTEtoMAC(tmpMac), ret);
                        TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo ip = {0}, mac = {1}, dsc_Attach failed, ret = {2}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                            BYTEtoMAC(tmpMac), ret);
                        // Entry flag bits after attach: failure sets 4 and clears 16, and success
                        // does the reverse.
                        DsList.OneInfoList[tmpIndex].flag |= 4;
                        DsList.OneInfoList[tmpIndex].flag &= (~16);
                        DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                        return;
                    }

                    DsList.OneInfoList[tmpIndex].flag &= (~4);
                    DsList.OneInfoList[tmpIndex].flag |= 16;
                    DsList.OneInfoList[tmpIndex].ds_handle = ds_handle;

                    // A GCHandle to the entry is passed as the user pointer. It keeps the entry
                    // reachable for libproc, which recovers it with GCHandle.FromIntPtr.
                    ret = DSCI.dsc_LibSetProc(ds_handle, libproc, GCHandle.ToIntPtr(GCHandle.Alloc(DsList.OneInfoList[tmpIndex])));

                    if (m_stop_search)
                    {
                        return;
                    }

                    DSCI.KERNELINFO kernelInfoTemp = new DSCI.KERNELINFO();
                    ret = DSCI.dsc_GetKernelInfo(ds_handle, ref kernelInfoTemp);
                    if (ret == 1)
                    {
                        DsList.OneInfoList[tmpIndex].kernelInfo = kernelInfoTemp;
                        DsList.OneInfoList[tmpIndex].firmwareVersion = DSCI.GetStringFWVersion(kernelInfoTemp);
                        // The serial number is stored as its decimal string.
                        DsList.OneInfoList[tmpIndex].serialNo = kernelInfoTemp.serial_no.ToString();

                        // Kernel flag bits map onto entry flag bits. Bit 1 gives 256; without it,
                        // 256 is cleared and 2 is set. Bit 8 gives 512 and bit 16 gives 1024, and
                        // 1024 later selects the dsc_GetBuildDate path.
                        if ((kernelInfoTemp.flag & 1) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].flag |= 256;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].flag &= ~256;
                            DsList.OneInfoList[tmpIndex].flag |= 2;
                        }

                        if ((kernelInfoTemp.flag & 8) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].flag |= 512;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].flag &= ~512;
                        }

                        if ((kernelInfoTemp.flag & 16) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].flag |= 1024;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].flag &= ~1024;
                        }

                        // Kernel bit 0x40 enables the op3 query, run with a short timeout. If it
                        // fails, the query for this device ends.
                        if ((kernelInfoTemp.flag & 0x40) != 0)
                        {
                            if (m_stop_search)
                            {
                                return;
                            }
                            DSCI.DSINFO dsinfo = new DSCI.DSINFO();
                            DSCI.dsc_LibSetTimeout(ds_handle, 300, 2);
                            ret = DSCI.dsc_GetDSInfo_op3(ds_handle, ref dsinfo);
                            if (ret != 1)
                            {
                                Console.WriteLine("DS_DeviceInfo ip = {0}, mac = {1}, dsc_GetDSInfo_op3 failed, ret = {2}",
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac), ret);
                                TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo ip = {0}, mac = {1}, dsc_GetDSInfo_op3 failed, ret = {2}",
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac), ret);
                                DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                                return;
                            }
                            DsList.OneInfoList[tmpIndex].suppInfo.dsinfo = dsinfo;

                            string tmpModel = "";
                            // supp_stat becomes 2 only when op3 supplies a model and DsIDMap has
                            // not already named the device.
                            DSCI.GetDSBuff((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, "Model", ref tmpModel);
                            if ((tmpModel.Length > 0) && DsList.OneInfoList[tmpIndex].modelName.Length == 0)
                            {
                                DsList.OneInfoList[tmpIndex].modelName = tmpModel;
                                DsList.OneInfoList[tmpIndex].suppInfo.supp_stat = 2; //full support
                            }

                            tmpModel = "";
                            DSCI.GetDSBuff((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, "Feature", ref tmpModel);
                            // Feature is parsed as hexadecimal. With bit 0x40 set, entry flag 32
                            // is cleared and 16384 is set, the same pair SDS_DeviceInfo sets for
                            // should_set_default_account 1. Example: "41" is 0x41, which has bit
                            // 0x40. A non-hex string makes Convert throw, which ends in the catch
                            // block.
                            if ((tmpModel.Length > 0) && (Convert.ToUInt32(tmpModel, 16) & 0x40u) != 0)
                            {
                                DsList.OneInfoList[tmpIndex].flag &= ~32;
                                DsList.OneInfoList[tmpIndex].flag |= 16384;
                            }                          
                        }
                        else
                        {
                            Console.WriteLine("DS_DeviceInfo ip = {0}, Not support dsc_GetDSInfo_op3",
                                    DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), ret);
                            TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo ip = {0}, Not support dsc_GetDSInfo_op3",
                                    DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), ret);
                        }
                    }
                    else
                    {
                        Console.WriteLine("DS_DeviceInfo ip = {0}, mac = {1}, handle = {2}, dsc_GetKernelInfo failed ret = {3}",
                                           DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), BYTEtoMAC(tmpMac), ds_handle, ret);
                        TPEInformation.Setting.logger.LogEvent("DS_DeviceInfo ip = {0}, mac = {1}, handle = {2}, dsc_GetKernelInfo failed ret = {3}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), BYTEtoMAC(tmpMac), ds_handle, ret);
                        DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                        return;
                    }

                    if (m_stop_search)
                    {
                        return;
                    }

                    byte[] sname;
                    sname = new byte[40];

                    // The name arrives in a 40-byte buffer. The loop finds the first zero byte,
                    // and if there is none, all 40 bytes are decoded with the system default
                    // encoding.
                    ret = DSCI.dsc_GetName(ds_handle, sname);
                    if (ret != 1)
                    {
                        Console.WriteLine("MAC = {0}, DeviceInfo_DoWork ip_addr = {1}, dsc_GetName failed ret = {2}",
                                                BYTEtoMAC(tmpMac),
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), ret);
                        TPEInformation.Setting.logger.LogEvent("MAC = {0}, DeviceInfo_DoWork ip_addr = {1}, dsc_GetName failed ret = {2}",
                                                BYTEtoMAC(tmpMac),
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), ret);
                        DsList.OneInfoList[tmpIndex].serverName = "";
                        DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                        return;
                    }
                    int i = 0;
                    for (i = 0; i < 40; i++)
                    {
                        if (sname[i] == 0)
                            break;
                    }

                    string name = System.Text.Encoding.Default.GetString(sname, 0, i);
                    DsList.OneInfoList[tmpIndex].serverName = name;

                    // Second op3 attempt for a device that still has no model name, for example
                    // when kernel bit 0x40 was clear.
                    if (DsList.OneInfoList[tmpIndex].modelName.Length == 0)
                    {
                        if (m_stop_search)
                        {
                            return;
                        }

                        DSCI.DSINFO dsinfo = new DSCI.DSINFO();
                        DSCI.dsc_LibSetTimeout(ds_handle, 300, 2);
                        ret = DSCI.dsc_GetDSInfo_op3(ds_handle, ref dsinfo);
                        if (ret != 1)
                        {
                            Console.WriteLine("DeviceInfo_DoWork ip = {0}, MAC = {1}, dsc_GetDSInfo_op3 failed, ret = {2}",
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac), ret);
                            TPEInformation.Setting.logger.LogEvent("DeviceInfo_DoWork ip = {0}, MAC = {1}," +
                                                "dsc_GetDSInfo_op3 failed, ret = {2}",
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac), ret);
                            DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                            return;
                        }
                        DsList.OneInfoList[tmpIndex].suppInfo.dsinfo = dsinfo;
                        string tmpModel = "";
                        DSCI.GetDSBuff((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, "Model", ref tmpModel);
                        if ((tmpModel.Length > 0) && DsList.OneInfoList[tmpIndex].modelName.Length == 0)
                        {
                            DsList.OneInfoList[tmpIndex].modelName = tmpModel;
                            DsList.OneInfoList[tmpIndex].suppInfo.supp_stat = 2; //full support
                        }
                    }

                    // Gateway markers and console states are reset before detection. For consoles,
                    // 0 means not determined, 1 enabled and 2 disabled.
                    DsList.OneInfoList[tmpIndex].is_mgate = 0;
                    DsList.OneInfoList[tmpIndex].is_mgate_mos = 0;
                    DsList.OneInfoList[tmpIndex].is_mb3000 = 0;

                    DsList.OneInfoList[tmpIndex].consoleInfo.http = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.https = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.telnet = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.ssh = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.ssh_ipv6 = 0;

                    // Get console
                    if (m_stop_search)
                    {
                        return;
                    }
                    // Short timeout for the console query. The longer one is restored before the
                    // build-date queries.
                    DSCI.dsc_LibSetTimeout(ds_handle, 300, 2);
                    int console = 0;
                    // Console bits are 1 for http, 16 for https and 2 for telnet. Example: console
                    // 0x11 gives http 1, https 1 and telnet 2. If the call fails, only https is
                    // decided, from capability bit 0x10000 of the op3 info, and http and telnet
                    // stay 0.
                    ret = DSCI.dsc_GetConsole(DsList.OneInfoList[tmpIndex].ds_handle, &console);
                    if (ret != 1)
                    {
                        Console.WriteLine("dsc_GetConsole failed, ret = {0}", ret);
                        TPEInformation.Setting.logger.LogEvent("dsc_GetConsole failed, ret = {0}", ret);
                        int apsys_cap = 0;
                        DSCI.GetDSBuffCap((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, ref apsys_cap);
                        if ((apsys_cap & 0x10000L) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 2;
                        }
                    }
                    else
                    {
                        if ((console & 1) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.http = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.http = 2;
                        }


                        if ((console & 16) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 2;
                        }


                        if ((console & 2) != 0)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.telnet = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.telnet = 2;
                        }
                    }
                    DsList.OneInfoList[tmpIndex].support_ipv6 = false; // default false

                    // IPv6 candidates are hwid 0x7100, 0x7101, 0x71A1, 0x71A2 and 0x71A3, hwid
                    // 0x71A4 with a firmware high byte of at least 0x02, or model flag bit
                    // 0x100000. Example: firm_version 0x0203 masks to 0x0200 and qualifies, while
                    // 0x0105 masks to 0x0100 and does not.
                    if (DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x7100 ||
                        DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x7101 ||
                        DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x71A1 ||
                        DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x71A2 ||
                        DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x71A3 ||
                        (DsList.OneInfoList[tmpIndex].ds_info.hwid == 0x71A4 &&
                        (DsList.OneInfoList[tmpIndex].kernelInfo.firm_version & 0xFF00) >= 0x0200) ||
                        (DsIDMap.GetModelFlag((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid) & 0x100000u) != 0)
                    {
                        DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 2; //no support
                        // support_ipv6 needs a v6 array with a nonzero first pseudo byte.
                        // https_ipv6 becomes 1 only if IPv4 https was found enabled; otherwise it
                        // stays 2.
                        if (DsList.OneInfoList[tmpIndex].ds_info.real_ip_addr_v6 != null)
                        {
                            if (DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr_v6[0] != 0)
                            {
                                DsList.OneInfoList[tmpIndex].support_ipv6 = true;
                                if (DsList.OneInfoList[tmpIndex].consoleInfo.https == 1)
                                {
                                    DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 1; //support
                                }
                            }
                        }

                    }

                    // supp_stat 1 uses model flag bit 0x1000000 to set is_mgate 1. supp_stat 2
                    // uses capability bit 0x1000000 to set is_mgate 2 and bit 0x2000000 to set
                    // is_mgate_mos. supp_stat 0 leaves both at 0.
                    switch (DsList.OneInfoList[tmpIndex].suppInfo.supp_stat)
                    {
                        case 1: // at least has model
                            {
                                if ((DsIDMap.GetModelFlag((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, DsList.OneInfoList[tmpIndex].ds_info.apid, DsList.OneInfoList[tmpIndex].ds_info.hwid) & 0x1000000u) != 0)
                                {
                                    DsList.OneInfoList[tmpIndex].is_mgate = 1;
                                }
                                break;
                            }
                        case 2: // full support
                            {
                                int buf_cap = 0;
                                DSCI.GetDSBuffCap((DSCI.DSINFO)DsList.OneInfoList[tmpIndex].suppInfo.dsinfo, ref buf_cap);
                                if ((buf_cap & 0x1000000L) != 0)
                                {
                                    DsList.OneInfoList[tmpIndex].is_mgate = 2;
                                }
                                if ((buf_cap & 0x2000000L) != 0)
                                {
                                    DsList.OneInfoList[tmpIndex].is_mgate_mos = 1;
                                }
                                break;
                            }
                    }

                    // These six apid values mark the entry as is_mb3000.
                    if (DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80003110u ||
                        DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80003100u ||
                        DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80003210u ||
                        DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80003200u ||
                        DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80003400u ||
                        DsList.OneInfoList[tmpIndex].ds_info.apid == 0x80005217u)
                    {
                        DsList.OneInfoList[tmpIndex].is_mb3000 = 1;
                    }

                    // Build-date source: gateway devices without the mos flag use the MGate query,
                    // and other devices with entry flag 1024 use dsc_GetBuildDate. Both restore
                    // the longer timeout first.
                    if ((DsList.OneInfoList[tmpIndex].is_mgate > 0) && (DsList.OneInfoList[tmpIndex].is_mgate_mos == 0))
                    {
                        if (m_stop_search)
                        {
                            return;
                        }
                        UInt32 build_date = 0;
                        DSCI.dsc_LibSetTimeout(ds_handle, 1000, 15);
                        ret = DSCI.dsc_GetMGate_System_VersionBuildDate(DsList.OneInfoList[tmpIndex].ds_handle, &build_date);
                        if ((ret == 1) && (build_date != 0x00))
                        {
                            string build = " Build ";
                            build = build + string.Format("{0:D2}", (build_date & 0xFF000000) >> 24);
                            build = build + string.Format("{0:D2}", (build_date & 0x00FF0000) >> 16);
                            build = build + string.Format("{0:D2}", (build_date & 0x0000FF00) >> 8);
                            build = build + string.Format("{0:D2}", (build_date & 0x000000FF));
                        }
                    }
                    else if ((DsList.OneInfoList[tmpIndex].flag & 1024) != 0)
                    {
                        if (m_stop_search)
                        {
                            return;
                        }
                        UInt32 build_date = 0;
                        DSCI.dsc_LibSetTimeout(ds_handle, 1000, 15);
                        ret = DSCI.dsc_GetBuildDate(DsList.OneInfoList[tmpIndex].ds_handle, &build_date);
                        if ((ret == 1) && (build_date != 0x00))
                        {
                            // Each byte is BCD, with tens in the high nibble and units in the low.
                            // Example: 0x24031509 decodes to 24, 3, 15 and 9, joined without
                            // padding as "243159".
                            UInt32 build_date_year = (build_date & 0xFF000000) >> 24;
                            build_date_year = ((build_date_year >> 4) * 10) + (build_date_year & 0x0F);
                            UInt32 build_date_month = (build_date & 0x00FF0000) >> 16;
                            build_date_month = ((build_date_month >> 4) * 10) + (build_date_month & 0x0F);
                            UInt32 build_date_day = (build_date & 0x0000FF00) >> 8;
                            build_date_day = ((build_date_day >> 4) * 10) + (build_date_day & 0x0F);
                            UInt32 build_date_hour = (build_date & 0x000000FF);
                            build_date_hour = ((build_date_hour >> 4) * 10) + (build_date_hour & 0x0F);

                            string build_date_string = build_date_year.ToString() + // year
                                                       build_date_month.ToString() + // month
                                                       build_date_day.ToString() + // day
                                                       build_date_hour.ToString(); // hour
                            DsList.OneInfoList[tmpIndex].build_date = build_date_string;
                        }
                    }

                    // Stop
                    DSCI.dsc_LibSetTimeout(ds_handle, 1000, 15);
                    // The handle stays attached with the longer timeout and remains stored on the
                    // entry.
                    if (m_stop_search)
                    {
                        return;
                    }

                    return;
                }
                catch (Exception error)
                {
                    // Logs the index and count, then the exception. The finally block still runs.
                    TPEInformation.Setting.logger.LogEvent("DeviceInfo Error tmpIndex: {0}, Count: {1}", tmpIndex, DsList.OneInfoList.Count);
                    TPEInformation.Setting.logger.LogEvent("DeviceInfo Error : {0}", error);
                    return;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns, and removes
                    // the pseudo-address entries under the same flag test used when they were
                    // added.
                    if ((DsList.OneInfoList[tmpIndex].ds_info.flag & 1) == 0)
                    {
                        DSCI.DoDeleteIpForwardEntry(tmpPseudoIpAddr);
                        DSCI.DoDeleteIpNetEntry(tmpPseudoIpAddr, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, tmpMac);
                    }
                }
            }
        }

        /// <summary>
        /// SDS counterpart of DS_DeviceInfo. After the same pseudo-address setup it attaches
        /// through SDSCI, reads the login page and service information, and fills the console, IPv6
        /// and flag fields. The firmware version is set to " - " and both gateway markers to 0.
        /// </summary>
        unsafe void SDS_DeviceInfo(int index)
        {
            lock (_LockGetDeviceInfo)
            {
                int tmpIndex = index;
                int ret;
                int ds_handle = 0;
                if (m_stop_search)
                {
                    return;
                }
                if ((DsList.OneInfoList.Count == 0) || (tmpIndex < 0 || tmpIndex > DsList.OneInfoList.Count))
                {
                    Console.WriteLine("SDS_DeviceInfo CountIndexError DsList.Count = {0}, tmpIndex = {1}, ip = {2}",
                                                DsList.OneInfoList.Count, tmpIndex,
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr));
                    TPEInformation.Setting.logger.LogEvent("SDS_DeviceInfo CountIndexError DsList.Count = {0}, tmpIndex = {1}, ip = {2}",
                                                        DsList.OneInfoList.Count, tmpIndex,
                                                        DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr)
                                                        );
                    return;
                }

                uint tmpPseudoIpAddr = 0;
                byte[] tmpMac = { 0, 0, 0, 0, 0, 0 };
                try
                {
                    DsList.OneInfoList[tmpIndex].userName = "";
                    DsList.OneInfoList[tmpIndex].password = "";
                    // Same interface choice and network-entry setup as in DS_DeviceInfo, undone in
                    // the finally block.
                    CheckLan(DsList.OneInfoList[tmpIndex], ref tmpPseudoIpAddr, ref tmpMac);

                    TPEInformation.Setting.logger.LogEvent("SDS_DeviceInfo DsList.Count = {0}, tmpIndex = {1}, ip = {2}, MAC = {3}",
                                                DsList.OneInfoList.Count, tmpIndex,
                                                DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                                BYTEtoMAC(tmpMac));
                    if ((DsList.OneInfoList[tmpIndex].ds_info.flag & 1) == 0)
                    {
                        DSCI.DoSetIpNetEntry(tmpPseudoIpAddr, tmpMac, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr);
                        DSCI.DoSetIpForwardEntry(tmpPseudoIpAddr, 0xFFFFFFFF, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, 0x00000001);
                    }

                    // sdsc_Attach takes an SDS_INFO, so the entry's sds_info is filled from its
                    // ds_info first.
                    DsList.DsInfo2SdsInfo(ref DsList.OneInfoList[tmpIndex].sds_info, DsList.OneInfoList[tmpIndex].ds_info);

                    if (m_stop_search)
                    {
                        return;
                    }

                    // Attach
                    SDSCI.SDS_INFO tmpsdsinfo = DsList.OneInfoList[tmpIndex].sds_info;
                    ret = SDSCI.sdsc_Attach(ref tmpsdsinfo, &ds_handle);
                    if (ret != 1)
                    {
                        Console.WriteLine("SDSDeviceInfo ip = {0}, MAC = {1}, sdsc_Attach failed, ret = {2}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                            BYTEtoMAC(tmpMac), ret);
                        TPEInformation.Setting.logger.LogEvent("SDSDeviceInfo ip = {0}, MAC = {1}, sdsc_Attach failed, ret = {2}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr),
                                            BYTEtoMAC(tmpMac), ret);
                        // Same flag pair as the DS path: failure sets 4 and clears 16, and success
                        // does the reverse.
                        DsList.OneInfoList[tmpIndex].flag |= 4;
                        DsList.OneInfoList[tmpIndex].flag &= (~16);
                        DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                        return;
                    }

                    DsList.OneInfoList[tmpIndex].flag &= (~4);
                    DsList.OneInfoList[tmpIndex].flag |= 16;
                    DsList.OneInfoList[tmpIndex].ds_handle = ds_handle;

                    SDSCI.LOGIN_PAGE loginPage;
                    loginPage = new SDSCI.LOGIN_PAGE();
                    loginPage.login_message = "";
                    loginPage.login_failure_message = "";
                    loginPage.server_name = "";
                    // Flag 16384 is cleared here and set again only when the login page reports
                    // should_set_default_account as 1.
                    DsList.OneInfoList[tmpIndex].flag &= ~16384;

                    if (m_stop_search)
                    {
                        return;
                    }

                    // A failed login-info read ends the query with the entry marked finished.
                    ret = SDSCI.sdsc_GetLoginInfo(ds_handle, ref loginPage);
                    if (ret != 1)
                    {
                        Console.WriteLine("SDSDeviceInfo ip = {0}, MAC = {1}, handle = {2}, sdsc_GetLoginInfo failed ret = {3}",
                                           DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), BYTEtoMAC(tmpMac), ds_handle, ret);
                        TPEInformation.Setting.logger.LogEvent("SDSDeviceInfo ip = {0}, MAC = {1}, handle = {2}, sdsc_GetLoginInfo failed ret = {3}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), BYTEtoMAC(tmpMac), ds_handle, ret);
                        DsList.OneInfoList[tmpIndex].isBackgroundWorkerFinish = true;
                        return;
                    }

                    if (loginPage.should_set_default_account == 1)
                    {
                        DsList.OneInfoList[tmpIndex].flag &= ~32;
                        DsList.OneInfoList[tmpIndex].flag |= 16384;
                    }

                    //console
                    DsList.OneInfoList[tmpIndex].consoleInfo.http = 0;
                    // Defaults before the service query. If sdsc_GetDeviceServiceInfo fails, the
                    // entry shows https 1 and every other console 0.
                    DsList.OneInfoList[tmpIndex].consoleInfo.https = 1;
                    DsList.OneInfoList[tmpIndex].consoleInfo.ssh = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.telnet = 0;
                    DsList.OneInfoList[tmpIndex].support_ipv6 = false;
                    DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 0;
                    DsList.OneInfoList[tmpIndex].consoleInfo.ssh_ipv6 = 0;

                    if (m_stop_search)
                    {
                        return;
                    }
                    SDSCI.DEVICE_SERVICE_INFO_RESPONSE DeviceServiceInfoResponse;
                    DeviceServiceInfoResponse = new SDSCI.DEVICE_SERVICE_INFO_RESPONSE();
                    ret = SDSCI.sdsc_GetDeviceServiceInfo(ds_handle, ref DeviceServiceInfoResponse);
                    if (ret != 1)
                    {
                        Console.WriteLine("sdsc_GetDeviceServiceInfo failed, ret = {0}", ret);
                        TPEInformation.Setting.logger.LogEvent("sdsc_GetDeviceServiceInfo failed, ret = {0}", ret);
                    }
                    else
                    {
                        if (DeviceServiceInfoResponse.httpIpv4Console == true)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.http = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.http = 2;
                        }
                        if (DeviceServiceInfoResponse.httpsIpv4Console == true)
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 1;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https = 2;
                        }
                        // https_ipv6 becomes 1 only when the device reports IPv6 https and the
                        // entry has a nonzero first pseudo v6 byte. With no v6 array it stays 0.
                        if (DeviceServiceInfoResponse.httpsIpv6Console == true)
                        {
                            if (DsList.OneInfoList[tmpIndex].ds_info.real_ip_addr_v6 != null)
                            {
                                if (DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr_v6[0] != 0)
                                {
                                    DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 1; //support
                                }
                                else
                                {
                                    DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 2; //no support
                                }
                            }
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].consoleInfo.https_ipv6 = 2;
                        }
                        // support_ipv6 follows assignIpv6IpAddr alone, unlike the DS path, which
                        // also requires a pseudo v6 address.
                        if (DeviceServiceInfoResponse.assignIpv6IpAddr == true)
                        {
                            DsList.OneInfoList[tmpIndex].support_ipv6 = true;
                        }
                        else
                        {
                            DsList.OneInfoList[tmpIndex].support_ipv6 = false;
                        }
                    }
                    // Flags 256, 512 and 4096 are set for every SDS device that gets this far,
                    // whether or not the service query succeeded.
                    DsList.OneInfoList[tmpIndex].flag |= 256;
                    DsList.OneInfoList[tmpIndex].flag |= 512;
                    DsList.OneInfoList[tmpIndex].flag |= 4096;

                    DsList.OneInfoList[tmpIndex].serverName = loginPage.server_name;
                    DsList.OneInfoList[tmpIndex].firmwareVersion = " - ";
                    DsList.OneInfoList[tmpIndex].is_mgate = 0;
                    DsList.OneInfoList[tmpIndex].is_mgate_mos = 0;

                    return;
                }
                catch (Exception error)
                {
                    // Recomputes the MAC so the log line can show it.
                    CheckLan(DsList.OneInfoList[tmpIndex], ref tmpPseudoIpAddr, ref tmpMac);
                    TPEInformation.Setting.logger.LogEvent("SDSDeviceInfo ip = {0}, MAC = {1}, tmpIndex = {2}",
                                            DSCI.IPAddressToString(DsList.OneInfoList[tmpIndex].ds_info.pseudo_ip_addr), BYTEtoMAC(tmpMac), tmpIndex);
                    TPEInformation.Setting.logger.LogEvent("SDSDeviceInfo Error : {0}", error);
                    return;
                }
                finally
                {
                    // Stop
                    if ((DsList.OneInfoList[tmpIndex].ds_info.flag & 1) == 0)
                    {
                        // Removes the pseudo-address entries on every exit, under the same flag
                        // test used when adding them.
                        DSCI.DoDeleteIpForwardEntry(tmpPseudoIpAddr);
                        DSCI.DoDeleteIpNetEntry(tmpPseudoIpAddr, DsList.OneInfoList[tmpIndex].ds_info.host_ip_addr, tmpMac);
                    }
                }
            }
        }

        /// <summary>
        /// 依來源旗標選擇對應網卡的 pseudo IP 與 MAC。
        /// </summary>
        /// <param name="dsOneInfo">單一設備資訊</param>
        /// <param name="tmpPseudoIpAddr">輸出的假設/偽裝 IP</param>
        /// <param name="tmpMac">輸出的 MAC 陣列</param>
        void CheckLan(DsList.DsOneInfo dsOneInfo, ref uint tmpPseudoIpAddr, ref byte[] tmpMac)
        {
            // Bit 2 of from_ip_flag selects the second interface's pseudo_ip_addr2 and mac2;
            // otherwise pseudo_ip_addr and mac are used. Example: from_ip_flag 3 picks the second
            // pair and 1 picks the first. tmpMac receives the entry's own array, not a copy.
            if ((dsOneInfo.ds_info.from_ip_flag & 2) != 0)
            {
                tmpPseudoIpAddr = dsOneInfo.ds_info.pseudo_ip_addr2;
                tmpMac = dsOneInfo.ds_info.mac2;
            }
            else
            {
                tmpPseudoIpAddr = dsOneInfo.ds_info.pseudo_ip_addr;
                tmpMac = dsOneInfo.ds_info.mac;
            }
        }

        /// <summary>
        /// 依IP位址字串決定搜尋用的位址家族。
        /// "255.255.255.255"(廣播) 為 0，IPv4 為 2，IPv6 為 23；無效位址時不變更。
        /// </summary>
        /// <param name="ipAddressString">欲檢查的IP位址字串</param>
        /// <param name="family">輸出的位址家族</param>
        void CheckAddrFamiliy(string ipAddressString, ref short family)
        {
            // The broadcast string is tested before the family, so it maps to 0 even though it
            // parses as IPv4.
            if (IPAddress.TryParse(ipAddressString, out IPAddress address))
            {
                if (ipAddressString == "255.255.255.255") // broadcast
                {
                    family = 0; //AF_UNSPEC; since some device support 255.255.255.255 search
                    return;
                }

                // Determine if it's IPv4 or IPv6
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    family = 2; // AF_INET
                    return;
                }
                else if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    family = 23; //AF_INET6 - since some selmeria device not support 10 in search, so change to 23
                    return;
                }
                // Any other family leaves the value unchanged.
                Console.WriteLine("Unknown address family");
                return;
            }
            // An unparseable string also leaves the family unchanged.
            Console.WriteLine("Invalid IP address format");
        }

        /// <summary>
        /// MAC byte[] to string.
        /// </summary>
        static string BYTEtoMAC(byte[] mac)
        {
            string temp = "";
            // Formats bytes 3 to 5 as two-digit upper-case hex, each preceded by a colon. Example:
            // 00-11-22-AB-CD-EF gives ":AB:CD:EF". An array shorter than six bytes throws.
            for (int j = 3; j < 6; j++)
            {
                if (j != 0)
                {
                    temp += ":";
                }
                temp += string.Format("{0:X2}", mac[j]);
            }
            return temp;
        }

    }
}
