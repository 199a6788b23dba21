/*
 * Reads and writes a device's IP allow list through one of two native libraries, DSCI or SDSCI,
 * chosen per device by suppInfo.dsci_type, with a further split for devices flagged is_mb3000.
 * GetAllowList runs BGW_GetAllowList on the device's BackgroundWorker and blocks until it ends. It
 * then returns the _enable, _rule and _maxRuleNumber fields that the worker filled, and
 * isOthersLogin turns the result code to -1. SetAllowList returns at once after starting two
 * workers: BGW_SetAllowList writes the rules and records the outcome in entry [0] of
 * _operationStatusList, while BGW_setJobStatus waits on that list and on the device worker and
 * reports it twice through _setCallBack. Device state lives in the static DsList.OneInfoList,
 * looked up by an index derived from the device address, while the result fields belong to this
 * instance and are shared by every device it serves.
 */
using Selmeria.Device.TPEInformation;
using System.ComponentModel;
using System.Text;

namespace Selmeria.Device.AllowList
{
    /// <summary>
    /// Both public entry points take and return object: GetAllowList casts its argument to
    /// IDDDeviceAddress and returns a boxed tuple, and SetAllowList casts to RequestAllowList and
    /// returns a boxed int.
    /// </summary>
    public class DsAllowListBehavior : IAllowListBehavior
    {
        /// <summary>
        /// Status entries for the current write job. SetAllowList clears it, and BGW_SetAllowList
        /// adds one entry and then updates only index [0]. BGW_setJobStatus hands this same list
        /// object to the callback, so the receiver holds the entry the worker keeps changing.
        /// </summary>
        private List<IDDDeviceOperationStatus> _operationStatusList;
        /// <summary>
        /// Second way out of the wait at the start of BGW_setJobStatus. This class only ever sets
        /// it to false, so here that wait ends only once a status entry has been added.
        /// </summary>
        public bool _restfulApiComplete;
        /// <summary>
        /// One worker for every write job of this instance. SetAllowList refuses a new job with -1
        /// while it is busy, so at most one report loop runs at a time.
        /// </summary>
        private BackgroundWorker jobStatusWorker;
        /// <summary>
        /// Must be assigned before SetAllowList is called, because BGW_setJobStatus invokes it
        /// without a null check. Both calls pass JOB_STATUS and running; the actual outcome is
        /// carried in the list entries.
        /// </summary>
        public SetCallBack? _setCallBack { get; set; } = null;
        /// <summary>
        /// Result fields of the last read. BGW_GetAllowList writes them on the worker thread, and
        /// GetAllowList reads them only after that worker is no longer busy.
        /// </summary>
        private bool _enable;
        /// <summary>
        /// Each successful DSCI read and each SDSCI read attempt assign a fresh list here, so a
        /// list returned earlier by GetAllowList is not changed by a later read.
        /// </summary>
        private List<AllowListRule> _rule;
        /// <summary>
        /// Slot capacity reported with the list: 24 for the is_mb3000 read, the count returned by
        /// dsc_GetIPFilter for the other DSCI reads, and 16 for SDSCI.
        /// </summary>
        private int _maxRuleNumber;
        /// <summary>
        /// Set to true by any exception in BGW_GetAllowList, which then makes GetAllowList report
        /// -1. GetAllowList sets it back to false before each read.
        /// </summary>
        public bool isOthersLogin = false;

        /// <summary>
        /// Constructor. Initializing the list and events.
        /// </summary>
        public DsAllowListBehavior()
        {
            _operationStatusList = new List<IDDDeviceOperationStatus>();
            jobStatusWorker = new BackgroundWorker();
            // The status reporter is wired to this worker once here and reused by every
            // SetAllowList, whereas the device workers are recreated on each call.
            jobStatusWorker.DoWork += new DoWorkEventHandler(BGW_setJobStatus);
            _restfulApiComplete = false;
            _enable = false;
            _rule = new List<AllowListRule>();
            _maxRuleNumber = 0;
        }

        /// <summary>
        /// Reads the allow list of a device. Returns (result, enable, rules, max rule number); result is 1 on success, -1 otherwise.
        /// </summary>
        /// <param name="e">Target device address.</param>
        public object GetAllowList(object e)
        {
            // (result, enable, rules, maxRuleNumber)
            var result = (-1, false, new List<AllowListRule>(), 0);
            IDDDeviceAddress? targetDevice;
            // A null argument returns the initial tuple, (-1, false, empty list, 0), without
            // starting a worker.
            if (e != null) // Parameter check.
            {
                targetDevice = (IDDDeviceAddress)e;
            }
            else
            {
                return result;
            }

            // The index is passed to the worker as its argument, and the worker looks the entry up
            // again in DsList.OneInfoList.
            int tIndex = DsList.GetIndexByDeviceAddress(targetDevice);
            // A new BackgroundWorker is created on each call, so a DoWork handler attached by an
            // earlier call does not run again.
            DsList.OneInfoList[tIndex].dsBackgroundWorker = new BackgroundWorker();
            DsList.OneInfoList[tIndex].isBackgroundWorkerFinish = false;
            // Reset before the worker starts, since the worker may set it at any point after
            // RunWorkerAsync. A stale true from an earlier read would otherwise turn this read
            // into -1.
            isOthersLogin = false;
            DsList.OneInfoList[tIndex].dsBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_GetAllowList);
            DsList.OneInfoList[tIndex].dsBackgroundWorker.RunWorkerAsync(tIndex);
            // Polls IsBusy every 100 ms, so GetAllowList blocks its caller for the whole device
            // read and turns the background worker into a synchronous call.
            while (DsList.OneInfoList[tIndex].dsBackgroundWorker.IsBusy)
            {
                System.Threading.Thread.Sleep(100);
            }
            DsList.OneInfoList[tIndex].isBackgroundWorkerFinish = true;
            // The result code depends only on isOthersLogin; the other three values are the fields
            // as the worker left them. Example: an SDSCI read whose sdsc_GetAccessibleIP returns 0
            // gives (-1, false, empty list, the _maxRuleNumber held before).
            if (isOthersLogin)
            {
                result = (-1, _enable, _rule, _maxRuleNumber);
            }
            else
            {
                result = (1, _enable, _rule, _maxRuleNumber);
            }
            
            return result;
        }

        /// <summary>
        /// Starts an asynchronous write and returns 1 as soon as both workers have started, or -1
        /// when e is null or the previous job is still being reported. A return of 1 says nothing
        /// about the device. The outcome arrives later
        /// through _setCallBack.
        /// </summary>
        public object SetAllowList(object e)
        {
            int retValue = -1;
            RequestAllowList? requestAllowList = new RequestAllowList();
            // Null returns -1 before anything is cleared or started.
            if (e != null) // Parameter check.
            {
                requestAllowList = (RequestAllowList)e;
            }
            else
            {
                return retValue;
            }

            // A busy reporter means the previous job is still being reported; returning -1 here
            // keeps _operationStatusList from being cleared while that job still uses it.
            if (jobStatusWorker.IsBusy)
            {
                return retValue;
            }
            // Cleared before the workers start so that the entry BGW_SetAllowList adds lands at
            // index [0], which every later status write targets.
            _operationStatusList.Clear();
            int tIndex = DsList.GetIndexByDeviceAddress(requestAllowList.deviceAddress);
            (int, RequestAllowList) orderPair = (tIndex, requestAllowList);
            // A fresh worker for each job, as in GetAllowList. BGW_setJobStatus watches this exact
            // worker through DsList to know when the job has ended.
            DsList.OneInfoList[tIndex].dsBackgroundWorker = new BackgroundWorker();
            DsList.OneInfoList[tIndex].isBackgroundWorkerFinish = false;
            DsList.OneInfoList[tIndex].dsBackgroundWorker.DoWork += new DoWorkEventHandler(BGW_SetAllowList);
            // BGW_SetAllowList unpacks this tuple in the same (index, request) order.
            DsList.OneInfoList[tIndex].dsBackgroundWorker.RunWorkerAsync(orderPair);
            // Started after the device worker, but the order does not matter: the reporter first
            // waits until the list holds an entry.
            jobStatusWorker.RunWorkerAsync(tIndex);
            retValue = 1;
            return retValue;
        }

        /// <summary>
        /// Builds one status entry. The address fields come from the argument, while model and
        /// server name come from the DsList entry found for that address.
        /// </summary>
        public IDDDeviceOperationStatus CreateDeviceOperationStatus(IDDDeviceAddress deviceAddress,
            string status, string key, string value)
        {
            // message is created here so that key and value can be set below and overwritten later
            // by the worker.
            IDDDeviceOperationStatus retValue = new() {
                message = new()
            };
            var dsinfo = new DsList.DsOneInfo();
            dsinfo = DsList.GetDsOneInfoByDeviceAddress(deviceAddress);
            retValue.ipAddress = deviceAddress.ipAddress;
            retValue.macAddress = deviceAddress.macAddress;
            retValue.modelName = dsinfo.modelName;
            retValue.serverName = dsinfo.serverName;
            retValue.status = status;
            // The timestamp is UTC in the round-trip "o" format, which carries a Z suffix and
            // seven fractional second digits.
            retValue.lastUpdatedTime = DateTime.UtcNow.ToString("o");
            retValue.message.key = key;
            retValue.message.value = value;
            return retValue;
        }

        /// <summary>
        /// Worker body for GetAllowList. It reads the filter from the device at the int index
        /// argument and stores it in _enable, _rule and _maxRuleNumber. Exceptions it catches are
        /// logged and flagged through isOthersLogin.
        /// </summary>
        public unsafe void BGW_GetAllowList(object sender, DoWorkEventArgs e)
        {
            int index;
            if (e != null) // Parameter check.
            {
                // The argument must be the int index that GetAllowList passes to RunWorkerAsync.
                index = (int)e.Argument;
            }
            else
            {
                return;
            }

            if (DsList.OneInfoList.Count == 0 || DsList.OneInfoList[index] == null)
            {
                return;
            }

            try
            {
                // Determine the type of the api being targeted.
                int mType = DsList.OneInfoList[index].suppInfo.dsci_type;

                // 0 selects the DSCI calls and 1 selects the SDSCI calls; any other value matches
                // no case, so nothing is read.
                switch (mType)
                {
                    case 0:
                        {
                            // dsc_GetIPFilter writes enable and num through pointers, which is why
                            // this method is marked unsafe.
                            Int32 enable = 0;
                            Int32 num = 0;
                            // Devices with is_mb3000 set to 1 are read first with the MGate call,
                            // which fills a fixed 24-entry array.
                            if (DsList.OneInfoList[index].is_mb3000 == 1)
                            {
                                DSCI.MGATE_ACCESSIP_RET ipFilter = new();
                                // The array is allocated here so the native call has 24 entries to
                                // fill. The loop below scans all 24 whatever the device holds.
                                ipFilter.info = new DSCI.ACCESSIPINFO_MGATE[24];
                                if (DSCI.dsc_GetMGate_IPFilter(DsList.OneInfoList[index].ds_handle, ref ipFilter) == 1)
                                {
                                    // Capacity is fixed at 24 for this call rather than taken from
                                    // the device.
                                    _maxRuleNumber = 24;
                                    _rule = new List<AllowListRule>();
                                    if (ipFilter.enable == 1)
                                    {
                                        _enable = true;
                                    }
                                    else
                                    {
                                        _enable = false;
                                    }

                                    for (int i = 0; i < 24; i++)
                                    {
                                        // Slots with address 0 are treated as empty and skipped.
                                        if (ipFilter.info[i].ip_addr != 0)
                                        {
                                            AllowListRule tempRule = new AllowListRule();
                                            // Only mode 1 counts as active; any other mode value
                                            // gives an inactive rule.
                                            if (ipFilter.info[i].mode != 1)
                                            {
                                                tempRule.active = false;
                                            }
                                            else
                                            {
                                                tempRule.active = true;
                                            }

                                            // 0xFFFFFFFF also maps to an empty address, and the
                                            // check at the end drops any rule with an empty
                                            // address, so slots holding 0xFFFFFFFF never reach
                                            // _rule.
                                            if (ipFilter.info[i].ip_addr == 0 || ipFilter.info[i].ip_addr == 0xFFFFFFFF)
                                            {
                                                tempRule.ipAddress = "";
                                            }
                                            else
                                            {
                                                tempRule.ipAddress = DSCI.IPAddressToString(ipFilter.info[i].ip_addr);
                                            }

                                            // A zero mask becomes an empty netmask but does not
                                            // drop the rule. Example: a set address with mask 0
                                            // gives a rule with that address and netmask "".
                                            if (ipFilter.info[i].mask == 0)
                                            {
                                                tempRule.netmask = "";
                                            }
                                            else
                                            {
                                                tempRule.netmask = DSCI.IPAddressToString(ipFilter.info[i].mask);
                                            }
                                            if (tempRule.ipAddress != "")
                                            {
                                                _rule.Add(tempRule);
                                            }
                                        }
                                    }
                                }
                                else if (DsList.OneInfoList[index].ds_info.apid == 0x80005217)
                                {
                                    DSCI.ACCESSIPINFO[] ipFilterAcl = new DSCI.ACCESSIPINFO[24];
                                    // The second argument is passed as 0, and enable and num come
                                    // back through the pointers.
                                    if (DSCI.dsc_GetIPFilter(DsList.OneInfoList[index].ds_handle, 0, &enable, ipFilterAcl, &num) == 1)
                                    {
                                        // Capacity here is the count the device returns.
                                        _maxRuleNumber = num;
                                        _rule = new List<AllowListRule>();
                                        if (enable == 1)
                                        {
                                            _enable = true;
                                        }
                                        else
                                        {
                                            _enable = false;
                                        }

                                        // The loop is bounded by both the returned count and the
                                        // 24 local slots. Example: num = 30 reads only slots 0 to
                                        // 23, while _maxRuleNumber still reports 30.
                                        for (int i = 0; i < num && i < ipFilterAcl.Length; i++)
                                        {
                                            if (ipFilterAcl[i].ip_addr != 0)
                                            {
                                                AllowListRule tempRule = new AllowListRule();
                                                if (ipFilterAcl[i].mode != 1)
                                                {
                                                    tempRule.active = false;
                                                }
                                                else
                                                {
                                                    tempRule.active = true;
                                                }

                                                if (ipFilterAcl[i].ip_addr == 0 || ipFilterAcl[i].ip_addr == 0xFFFFFFFF)
                                                {
                                                    tempRule.ipAddress = "";
                                                }
                                                else
                                                {
                                                    tempRule.ipAddress = DSCI.IPAddressToString(ipFilterAcl[i].ip_addr);
                                                }

                                                if (ipFilterAcl[i].mask == 0)
                                                {
                                                    tempRule.netmask = "";
                                                }
                                                else
                                                {
                                                    tempRule.netmask = DSCI.IPAddressToString(ipFilterAcl[i].mask);
                                                }
                                                if (tempRule.ipAddress != "")
                                                {
                                                    _rule.Add(tempRule);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {

                                // DSCI devices without the is_mb3000 flag go straight to the
                                // generic read, with the same decoding as the branch above.
                                DSCI.ACCESSIPINFO[] ipFilter = new DSCI.ACCESSIPINFO[24];
                                if (DSCI.dsc_GetIPFilter(DsList.OneInfoList[index].ds_handle, 0, &enable, ipFilter, &num) == 1)
                                {
                                    _maxRuleNumber = num;
                                    _rule = new List<AllowListRule>();
                                    if (enable == 1)
                                    {
                                        _enable = true;
                                    }
                                    else
                                    {
                                        _enable = false;
                                    }

                                    for (int i = 0; i < num && i < ipFilter.Length; i++)
                                    {
                                        if (ipFilter[i].ip_addr != 0)
                                        {
                                            AllowListRule tempRule = new AllowListRule();
                                            if (ipFilter[i].mode != 1)
                                            {
                                                tempRule.active = false;
                                            }
                                            else
                                            {
                                                tempRule.active = true;
                                            }

                                            if (ipFilter[i].ip_addr == 0 || ipFilter[i].ip_addr == 0xFFFFFFFF)
                                            {
                                                tempRule.ipAddress = "";
                                            }
                                            else
                                            {
                                                tempRule.ipAddress = DSCI.IPAddressToString(ipFilter[i].ip_addr);
                                            }

                                            if (ipFilter[i].mask == 0)
                                            {
                                                tempRule.netmask = "";
                                            }
                                            else
                                            {
                                                tempRule.netmask = DSCI.IPAddressToString(ipFilter[i].mask);
                                            }
                                            if (tempRule.ipAddress != "")
                                            {
                                                _rule.Add(tempRule);
                                            }
                                        }
                                    }
                                }
                            }

                            break;
                        }

                    case 1:
                        {
                            int result;
                            int num = 0;
                            // SDSCI calls need a login first, using the credentials stored in the
                            // DsList entry.
                            SDSCI.LOGIN m_login = new();
                            SDSCI.LOGIN_RESPONSE m_loginresponse = new();
                            m_login.username = DsList.OneInfoList[index].userName;
                            m_login.password = DsList.OneInfoList[index].password;
                            result = SDSCI.sdsc_Login(DsList.OneInfoList[index].ds_handle, m_login, ref m_loginresponse);
                            // A failed login is only written to the console. The read below still
                            // runs, and its result alone decides the outcome.
                            if (result != 1) { Console.WriteLine("sdsc_Login failed ret = {0}", result); }
                            SDSCI.ACCESSIBLE_IP_LIST_RESPONSE m_resAccessibleIP = new();
                            // Unlike the DSCI branch, this one clears the rule list and the flag
                            // even when the read fails, so earlier results never mix in.
                            _enable = false;
                            _rule = new List<AllowListRule>();
                            result = SDSCI.sdsc_GetAccessibleIP(DsList.OneInfoList[index].ds_handle, ref m_resAccessibleIP);
                            if (result == 1)
                            {
                                // Capacity is fixed at 16, the size of the list that
                                // BGW_SetAllowList sends.
                                num = 16;
                                _maxRuleNumber = num;
                                if(m_resAccessibleIP.ip_list_enable != 1) { _enable = false; }
                                else { _enable = true; }
                                // Every entry of the returned list becomes a rule, without the
                                // empty-address filtering of the DSCI branches, so the rule count
                                // follows whatever the library returns.
                                for (int i = 0; i < m_resAccessibleIP.list.Length; i++)
                                {
                                    AllowListRule tempRule = new AllowListRule();
                                    if(m_resAccessibleIP.list[i].accessible_ip_enable != 1) { tempRule.active = false; }
                                    else { tempRule.active = true; }
                                    // Address and mask arrive as strings here, so no conversion is
                                    // needed.
                                    tempRule.ipAddress = m_resAccessibleIP.list[i].accessible_ip;
                                    tempRule.netmask = m_resAccessibleIP.list[i].accessible_mask;
                                    _rule.Add(tempRule);
                                }
                            }
                            else
                            {
                                // The read failed, so GetAllowList reports -1 through this flag.
                                isOthersLogin = true;
                            }
                            break;
                        }
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as an invalid index, is reported to GetAllowList through this
                // flag.
                isOthersLogin = true;
                Setting.logger.LogEvent("BGW_GetAllowList Error : {0}", exception);
            }
        }

        public unsafe void BGW_SetAllowList(object sender, DoWorkEventArgs e)
        {
            int index;
            // The argument must be the (index, request) tuple built by SetAllowList. It is
            // unpacked outside the try, so any other argument throws here.
            RequestAllowList requestAllowList = new RequestAllowList();
            (index, requestAllowList) = ((int, RequestAllowList))e.Argument;
            IDDDeviceOperationStatus operationStatus = new IDDDeviceOperationStatus();
            operationStatus = this.CreateDeviceOperationStatus(requestAllowList.deviceAddress,
                "running", "", "");
            // Added before the index check so the reporter has an entry to wait for. If the check
            // below returns early, the entry stays running.
            _operationStatusList.Add(operationStatus);
            if (DsList.OneInfoList.Count == 0 || DsList.OneInfoList[index] == null)
            {
                return;
            }

            try
            {
                // Determine the type of the api being targeted.
                int mType = DsList.OneInfoList[index].suppInfo.dsci_type;

                switch (mType)
                {
                    case 0:
                        // Each break inside this switch leaves the whole switch and ends the job
                        // with whatever entry [0] holds at that point.
                        Int32 statusCode;
                        if (DsList.OneInfoList[index].is_mb3000 == 1)
                        {
                            // More than 24 rules are rejected because the rule loop writes into
                            // 24-slot arrays. The check runs before login, so this path needs no
                            // logout.
                            if (requestAllowList.rule.Count > 24)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                break;
                            }

                            // Logs in before any write. A failure here breaks out without calling
                            // dsc_Logout.
                            statusCode = DSCI.dsc_Login_Express(
                            DsList.OneInfoList[index].ds_handle, // Ptr Address handle.
                            DsList.OneInfoList[index].userName, // UTF-8 user name.
                            DsList.OneInfoList[index].password); // UTF-8 password.

                            
                            if (statusCode != 1)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                _operationStatusList[0].message.value = "Allowlist - Action failed for unknown reason. Please retry.";
                                break;
                            }
                            // Slots past the request's rule count keep their default values.
                            DSCI.MGATE_ACCESSIP_RET IPFilter = new();
                            IPFilter.info = new DSCI.ACCESSIPINFO_MGATE[24];
                            for (int i = 0; i < requestAllowList.rule.Count; i++)
                            {
                                if (!requestAllowList.rule[i].active)
                                {
                                    IPFilter.info[i].mode = 0;
                                }
                                else
                                {
                                    IPFilter.info[i].mode = 1;
                                }
                                // The generic path below stores the IPStringToInt value as is.
                                // This path instead reverses its bytes and reads back the first
                                // four as an Int32. For a four-byte value 0x0A000001 on a
                                // little-endian machine, the stored value is 0x0100000A.
                                byte[] addr = BitConverter.GetBytes(DSCI.IPStringToInt(requestAllowList.rule[i].ipAddress));
                                addr = (addr.Reverse()).ToArray();
                                IPFilter.info[i].ip_addr = (uint)BitConverter.ToInt32(addr);
                                byte[] mask = BitConverter.GetBytes(DSCI.IPStringToInt(requestAllowList.rule[i].netmask));
                                mask = (mask.Reverse()).ToArray();
                                IPFilter.info[i].mask = (uint)BitConverter.ToInt32(mask);
                            }

                            IPFilter.enable = 0;
                            if (requestAllowList.enable)
                            {
                                IPFilter.enable = 1;
                            }

                            // The login status was checked above. From here, only the outcome of
                            // the set call decides what happens next.
                            statusCode = DSCI.dsc_SetMGate_IPFilter(DsList.OneInfoList[index].ds_handle,
                                IPFilter);

                            // Each failure code maps to its own key and message, and the session
                            // is logged out before the switch is left.
                            if (statusCode != 1)
                            {
                                switch (statusCode)
                                {
                                    case -2:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_TOUT";
                                        _operationStatusList[0].message.value = "Allowlist - Session timeout. Please retry.";
                                        break;
                                    case -3:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_SOCKET";
                                        _operationStatusList[0].message.value = "Allowlist - Failed to establish connection with the device. Please check your network and retry.";
                                        break;
                                    case -5:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                        _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                        break;
                                    default:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                        _operationStatusList[0].message.value = "Allowlist - Action failed for unknown reason. Please retry.";
                                        break;
                                }
                                DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                                break;
                            }

                            //restart accessible
                            statusCode = DSCI.dsc_SaveAndRestart(DsList.OneInfoList[index].ds_handle);

                            // Logout runs whatever SaveAndRestart returned, so the session is
                            // closed before its result is examined.
                            DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);


                            // Restart codes -3 and -2 get their own keys; any other value except 1
                            // gets the generic restart failure.
                            if (statusCode != 1)
                            {
                                if (statusCode == -3)
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_SOCKET";
                                    _operationStatusList[0].message.value = "Allowlist - Failed to establish connection to the device. Please check your network and retry.";
                                }
                                else if (statusCode == -2)
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_TOUT";
                                    _operationStatusList[0].message.value = "Allowlist - Session timeout. Please retry.";
                                }
                                else
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_FAIL";
                                    _operationStatusList[0].message.value = "Allowlist - Action failed for unknown reason. Please retry.";
                                }
                                break;
                            }

                            // Waits one second before probing whether the device answers again.
                            System.Threading.Thread.Sleep(1000);

                            DSCI.KERNELINFO KI = default(DSCI.KERNELINFO);
                            // The first timeout argument is raised from 1000 to 5000 for the
                            // kernel-info probe only and set back right after it.
                            DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 5000, 12);
                            // Only this probe decides success: a reply of 1 marks the job succeed,
                            // and anything else records a restart timeout that asks for a manual
                            // restart.
                            statusCode = DSCI.dsc_GetKernelInfo(DsList.OneInfoList[index].ds_handle, ref KI);
                            DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);
                            if (statusCode != 1)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_TOUT";
                                _operationStatusList[0].message.value = "Allowlist - Session timeout while trying to restart. Please restart the device manually.";
                            }
                            else
                            {
                                _operationStatusList[0].status = "succeed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_OK";
                                _operationStatusList[0].message.value = "Allowlist - Succeeded.";
                            }

                        }
                        else
                        {
                            // Same 24-rule limit as the MGate path, checked before login.
                            if (requestAllowList.rule.Count > 24)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                break;
                            }

                            statusCode = DSCI.dsc_Login_Express(
                            DsList.OneInfoList[index].ds_handle, // Ptr Address handle.
                            DsList.OneInfoList[index].userName, // UTF-8 user name.
                            DsList.OneInfoList[index].password); // UTF-8 password.

                            if (statusCode != 1)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                _operationStatusList[0].message.value = "Allowlist - Unknown error occured. Please retry.";
                                break;
                            }

                            // Unlike the MGate path, addresses and masks are stored exactly as
                            // IPStringToInt returns them.
                            DSCI.ACCESSIPINFO[] ipFilter = new DSCI.ACCESSIPINFO[24];
                            for (int i = 0; i < requestAllowList.rule.Count; i++)
                            {
                                if (!requestAllowList.rule[i].active)
                                {
                                    ipFilter[i].mode = 0;
                                }
                                else
                                {
                                    ipFilter[i].mode = 1;
                                }
                                ipFilter[i].ip_addr = DSCI.IPStringToInt(requestAllowList.rule[i].ipAddress);
                                ipFilter[i].mask = DSCI.IPStringToInt(requestAllowList.rule[i].netmask);
                            }

                            int enable = 0;
                            if (requestAllowList.enable)
                            {
                                enable = 1;
                            }

                            int num = 0;
                            int currNum = 0;

                            // The read before the write supplies num, the device's slot count.
                            // That count both checks the request size and sets how many entries
                            // are written.
                            DSCI.ACCESSIPINFO[] currFilter = new DSCI.ACCESSIPINFO[24];

                            statusCode = DSCI.dsc_GetIPFilter(DsList.OneInfoList[index].ds_handle, 0,
                               &currNum, currFilter, &num);

                            if (statusCode != 1)
                            {
                                switch (statusCode)
                                {
                                    case -2:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_TOUT";
                                        _operationStatusList[0].message.value = "Allowlist - Session timeout. Please retry.";
                                        break;
                                    case -3:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_SOCKET";
                                        _operationStatusList[0].message.value = "Allowlist - Unable to connect. Please check the network.";
                                        break;
                                    case -5:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                        _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                        break;
                                    default:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                        _operationStatusList[0].message.value = "Allowlist - Unknown error occured. Please retry.";
                                        break;
                                }
                                DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                                break;
                            }

                            // A request with more rules than the device has slots fails as a
                            // parameter error. Example: num = 8 with 10 rules fails here, while
                            // num = 8 with 5 rules passes.
                            if (num < requestAllowList.rule.Count)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                                break;
                            }
                            // Grows the array when the device reports more than 24 slots.
                            // Array.Resize zero-fills the added slots.
                            if (num > ipFilter.Length)
                            {
                                Array.Resize(ref ipFilter, num);
                            }

                            // Sends the device's own slot count from the read above, not the
                            // request's rule count. The array is grown above to cover that count.
                            statusCode = DSCI.dsc_SetIPFilter_ex(DsList.OneInfoList[index].ds_handle,
                                enable, ipFilter, num);

                            // Uses the same code mapping as the read above, and logs out before
                            // leaving the switch.
                            if (statusCode != 1)
                            {
                                switch (statusCode)
                                {
                                    case -2:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_TOUT";
                                        _operationStatusList[0].message.value = "Allowlist - Session timeout. Please retry.";
                                        break;
                                    case -3:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_SOCKET";
                                        _operationStatusList[0].message.value = "Allowlist - Unable to connect. Please check the network.";
                                        break;
                                    case -5:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                        _operationStatusList[0].message.value = "Allowlist - Input values do not comply. Please check and retry.";
                                        break;
                                    default:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                        _operationStatusList[0].message.value = "Allowlist - Unknown error occured. Please retry.";
                                        break;
                                }
                                DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                                break;
                            }

                            //restart accessible
                            statusCode = DSCI.dsc_SaveAndRestart(DsList.OneInfoList[index].ds_handle);

                            // As in the MGate path, the session is closed before the restart
                            // result is checked.
                            DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);


                            if (statusCode != 1)
                            {
                                if (statusCode == -3)
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_SOCKET";
                                    _operationStatusList[0].message.value = "Allowlist - Unable to connect while trying to restart. Please restart the device manually. ";
                                }
                                else if (statusCode == -2)
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_TOUT";
                                    _operationStatusList[0].message.value = "Allowlist - Session timeout while trying to restart. Please restart the device manually. ";
                                }
                                else
                                {
                                    _operationStatusList[0].status = "failed";
                                    _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_FAIL";
                                    _operationStatusList[0].message.value = "Allowlist - Unknown error occured while trying to restart. Please restart the device manually. ";
                                }
                                break;
                            }

                            // Same one-second pause and kernel-info probe as the MGate path.
                            System.Threading.Thread.Sleep(1000);

                            DSCI.KERNELINFO KI = default(DSCI.KERNELINFO);
                            DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 5000, 12);
                            statusCode = DSCI.dsc_GetKernelInfo(DsList.OneInfoList[index].ds_handle, ref KI);
                            DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);
                            if (statusCode != 1)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_RESTART_TOUT";
                                _operationStatusList[0].message.value = "Allowlist - Session timeout while trying to restart. Please restart the device manually. ";
                            }
                            else
                            {
                                _operationStatusList[0].status = "succeed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_OK";
                                _operationStatusList[0].message.value = "Allowlist - Succeeded.";
                            }

                        }
                        break;

                    case 1:
                        {
                            int result;
                            // Rejects more than 16 rules because the list sent below has 16 slots.
                            if (requestAllowList.rule.Count > 16)
                            {
                                _operationStatusList[0].status = "failed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                _operationStatusList[0].message.value = "Allowlist - Input value does not comply. Please check and retry.";
                                break;
                            }
                            SDSCI.LOGIN m_login = new();
                            SDSCI.LOGIN_RESPONSE m_loginresponse = new();
                            m_login.username = DsList.OneInfoList[index].userName;
                            m_login.password = DsList.OneInfoList[index].password;
                            // As in the read, a failed login is only printed, and the later calls
                            // still run.
                            result = SDSCI.sdsc_Login(DsList.OneInfoList[index].ds_handle, m_login, ref m_loginresponse);
                            if (result != 1) { Console.WriteLine("sdsc_Login failed ret = {0}", result); }
                            int i = 0;
                            int maxIPListNum = 0;

                            SDSCI.ACCESSIBLE_IP_LIST_RESPONSE resAccessibleIP = new();
                            // Reads the current list only to count entries with
                            // accessible_ip_enable equal to 1. If the read fails, the count stays
                            // 0 and no padding happens below.
                            result = SDSCI.sdsc_GetAccessibleIP(DsList.OneInfoList[index].ds_handle, ref resAccessibleIP);
                            if (result == 1)
                            {
                                for (i = 0; i < resAccessibleIP.list.Length; i++)
                                {
                                    if (resAccessibleIP.list[i].accessible_ip_enable == 1) { maxIPListNum++; }
                                }
                            }

                            SDSCI.ACCESSIBLE_IP_LIST m_ipList = new();
                            SDSCI.ACCESSIBLE_IP_LIST_RESPONSE m_resIplist = new();
                            // Sixteen slots are always sent, whatever the rule count.
                            m_ipList.list = new SDSCI.IP_LIST[16];

                            for (i = 0; i < requestAllowList.rule.Count; i++)
                            {
                                // IDs are 1-based, so slot i gets ID i + 1. Only active rules set
                                // accessible_ip_enable; inactive ones keep the value the new array
                                // holds.
                                m_ipList.list[i].ID = i + 1;
                                if (requestAllowList.rule[i].active)
                                {
                                    m_ipList.list[i].accessible_ip_enable = 1;
                                }
                                m_ipList.list[i].accessible_ip = requestAllowList.rule[i].ipAddress;
                                m_ipList.list[i].accessible_mask = requestAllowList.rule[i].netmask;
                            }

                            // Blanks device entries past the end of the request, up to the number
                            // that were enabled and at most 16. Example: with 5 enabled on the
                            // device and 2 rules requested, slots 2 to 4 are blanked with IDs 3 to
                            // 5, and slots 5 to 15 stay as allocated.
                            for (i = requestAllowList.rule.Count; i < maxIPListNum && i < m_ipList.list.Length; i++)
                            {
                                m_ipList.list[i].ID = i + 1;
                                m_ipList.list[i].accessible_ip_enable = 0;
                                m_ipList.list[i].accessible_ip = "";
                                m_ipList.list[i].accessible_mask = "";
                            }

                            m_ipList.ip_list_enable = 0;
                            if (requestAllowList.enable)
                            {
                                m_ipList.ip_list_enable = 1;
                            }

                            // No save or restart follows for SDSCI, so the set call's code alone
                            // decides the status.
                            result = SDSCI.sdsc_SetAccessibleIP(DsList.OneInfoList[index].ds_handle, m_ipList, ref m_resIplist);

                            if (result == 1)
                            {
                                _operationStatusList[0].status = "succeed";
                                _operationStatusList[0].message.key = "CMD_ALLOWLIST_OK";
                                _operationStatusList[0].message.value = "Success.";
                            }
                            else
                            {
                                // -6 is reported as a parameter error and -2 as an unsupported
                                // feature. -3 and -4 get separate library keys with the same
                                // message.
                                switch (result)
                                {
                                    case -6:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_PARAM";
                                        _operationStatusList[0].message.value = "Allowlist - Input value does not comply. Please check and retry.";
                                        break;

                                    case -3:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_LIB_INIT";
                                        _operationStatusList[0].message.value = "Allowlist - Failed to set the Allowlist. Please retry.";
                                        break;

                                    case -4:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_LIB_PERFORM";
                                        _operationStatusList[0].message.value = "Allowlist - Failed to set the Allowlist. Please retry.";
                                        break;

                                    case -2:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_REQUEST";
                                        _operationStatusList[0].message.value = "Allowlist - The device does not support the feature.";
                                        break;

                                    default:
                                        _operationStatusList[0].status = "failed";
                                        _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                                        _operationStatusList[0].message.value = "Allowlist - Unknown error occured. Please retry.";
                                        break;
                                }
                            }
                            break;
                        }
                }


            }
            catch (Exception exception)
            {
                // Exceptions are logged and mark status entry [0] as failed.
                Setting.logger.LogEvent("BGW_SetAllowList Error : {0}", exception);
                _operationStatusList[0].status = "failed";
                _operationStatusList[0].message.key = "CMD_ALLOWLIST_IPFILTER_FAIL";
                _operationStatusList[0].message.value = "Allowlist - Unknown error occured. Please retry.";
            }

        }

        /// <summary>
        /// Report loop for one write job, given the device index. It waits until BGW_SetAllowList
        /// has added its entry and reports once. It then waits for the device worker to stop, marks
        /// the DsList entry finished, and reports again.
        /// </summary>
        public void BGW_setJobStatus(object sender, DoWorkEventArgs e)
        {
            int index = (int)e.Argument;
            // Polls every 100 ms until the first status entry exists.
            while (_operationStatusList.Count == 0 && !_restfulApiComplete)
            {
                System.Threading.Thread.Sleep(100);
            }

            // A further 100 ms pause before the first report.
            System.Threading.Thread.Sleep(100);
            // The first report normally carries the running entry, but if the device worker has
            // already finished, it carries the final one.
            _setCallBack("JOB_STATUS", "running", _operationStatusList);

            try
            {
                // If reading the worker throws, the message is printed and the wait is abandoned,
                // so the final report can go out before the job ends.
                while (DsList.OneInfoList[index].dsBackgroundWorker.IsBusy)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Unfinished but refresh the web...");
            }

            // The finished flag for write jobs is set here, after the worker stops, rather than by
            // BGW_SetAllowList.
            DsList.OneInfoList[index].isBackgroundWorkerFinish = true;
            // Second report with the same event and status text. When the wait above completed,
            // entry [0] now holds the final outcome.
            _setCallBack("JOB_STATUS", "running", _operationStatusList);
        }
        /// <summary>
        /// Callback shape used by BGW_setJobStatus: event type, a status string, and the shared
        /// status list.
        /// </summary>
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);
    }
}
