/*
 * Runs device discovery on a DsSearch and passes progress to registered callbacks.
 * DsScanDeviceBehavior fills in a DsFindDevice's mode, addresses and timeout, points the static
 * DsFindDevice callback at its own AddNewDevice, and calls FindDevice. FindDevice starts the
 * search and a BackgroundWorker that polls DsList.OneInfoList every 500 ms, reporting newly
 * finished entries as stat 1, then stat 3 after a stop or stat 2 when the search ends.
 * AddNewDevice maps those codes to "start", "scanning", "complete" and "stop" for its owner's
 * callback. The current search and the stop flag are static and shared by all instances, and a new
 * FindDevice stops and waits out a search that is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Net;

using Selmeria.Device.TPEInformation;
using static Selmeria.Device.TPEInformation.DsList;
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    public class DsFindDevice
    {
        /// <summary>
        /// Each polling worker holds this lock for its whole run, so a worker started by a later
        /// FindDevice waits until the previous one returns.
        /// </summary>
        private static readonly Object _LockScan = new Object();
        /// <summary>
        /// Holds the search most recently started by any instance; FindDevice and StopFindDevice
        /// use it to find and cancel a search still in progress.
        /// </summary>
        private static DsSearch dsSearch;
        /// <summary>
        /// StopFindDevice sets this flag. The polling worker reads it, reports stat 3 and resets
        /// it, and FindDevice clears it before each new search.
        /// </summary>
        private static Boolean stop = false;

        public delegate bool FindDeviceCallBack(List<DsList.DsOneInfo> oneInfoList, string action, int stat);
        /// <summary>
        /// The stat argument is 0 when a search starts, 1 with newly found entries, 2 when the
        /// search finishes and 3 after a stop. The list is null for 0, 2 and 3.
        /// </summary>
        public delegate bool FindDeviceCallBackIdx(List<DsList.DsOneInfo> oneInfoList, string action, int stat, int wsidx);
        public static FindDeviceCallBack _findDeviceCallBack { get; set; }
        public static FindDeviceCallBackIdx _findDeviceCallBackIdx { get; set; }

        public string searchIp = "255.255.255.255";
        public string startIp = "";
        public string endIp = "";
        public int wsidx;
        public int timeout = 0;
        /// <summary>
        /// Selects the mode: 0 broadcast, 1 single address, 2 range. Any other value starts no
        /// search, but the polling worker is still launched.
        /// </summary>
        public int action = 0;
        String actionString = "BROADCAST_SEARCH";
        public void FindDevice()
        {
            // Blocks the caller, checking once a second, until the previous search reports it has
            // finished.
            if (dsSearch != null && dsSearch.IsSearchFinish() == false)
            {
                StopFindDevice();
                while (dsSearch.IsSearchFinish() == false)
                {
                    Thread.Sleep(1000);
                }
            }
            // Cleared before the new worker starts, so a stop meant for the previous search is not
            // read as a stop for this one.
            stop = false;
            dsSearch = new DsSearch();
            short flag;
            switch (action)
            {
                case 0:
                    this.actionString = "BROADCAST_SEARCH";
                    flag = 0;
                    _findDeviceCallBackIdx?.Invoke(null, this.actionString, 0, this.wsidx);
                    dsSearch.StartSearch(searchIp, timeout, 1000, flag);
                    break;

                case 1:
                    this.actionString = "IP_SEARCH";
                    IPAddress ipAddr;
                    // An address that does not parse starts no search and sends no start callback,
                    // but the worker below is still launched.
                    if (IPAddress.TryParse(searchIp, out ipAddr))
                    {
                        if (ipAddr != null)
                        {
                            switch (ipAddr.AddressFamily)
                            {
                                case System.Net.Sockets.AddressFamily.InterNetwork:
                                    flag = 2;
                                    break;
                                case System.Net.Sockets.AddressFamily.InterNetworkV6:
                                    flag = 23;
                                    break;
                                default:
                                    flag = 0;
                                    break;
                            }
                            _findDeviceCallBackIdx?.Invoke(null, this.actionString, 0, this.wsidx);
                            dsSearch.StartSearch(searchIp, timeout, 1000, flag);//1 sec
                        }
                    }
                    break;

                case 2:
                    this.actionString = "RANGE_SEARCH";
                    _findDeviceCallBackIdx?.Invoke(null, this.actionString, 0, this.wsidx);
                    // A range search always passes flag 2, the same value a single IPv4 address
                    // gets.
                    dsSearch.StartSearch(startIp, endIp, timeout, 1000, 2);//1 sec
                    break;
            }

            // The worker receives this call's search as its argument, so it keeps polling that
            // search even after the static field is replaced.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(DsFindDevice_DoWork);
            bw.RunWorkerAsync(dsSearch);
        }

        /// <summary>
        /// The flag is set before StopSearch. Because the worker checks it before checking for
        /// completion, a stopped search reports stat 3 rather than 2.
        /// </summary>
        public static void StopFindDevice()
        {
            if (dsSearch != null)
            {
                stop = true;
                dsSearch.StopSearch();
            }
        }

        private void DsFindDevice_DoWork(object sender, DoWorkEventArgs e)
        {
            lock (_LockScan)
            {
                List<DsOneInfo> resultFoundList = new List<DsOneInfo>();
                List<DsOneInfo> oldFoundList;
                // This local shadows the static field and refers to the search handed to this
                // worker.
                DsSearch dsSearch;

                if (e.Argument != null)
                {
                    dsSearch = (DsSearch)e.Argument;
                }
                else
                {
                    return;
                }
                // Each pass runs at least 500 ms after the previous one, and the loop ends only on
                // a stop or a finished search.
                while (true)
                {
                    bool updateDataFlag = false;
                    oldFoundList = new List<DsOneInfo>();
                    // Only the first GetSearchCount entries are inspected. resultFoundList keeps
                    // every entry reported during this run, and oldFoundList holds only the
                    // entries new in this pass.
                    for (int i = 0; i < DsSearch.GetSearchCount(); i++)
                    {

                        if (DsList.OneInfoList[i].isBackgroundWorkerFinish)
                        {
                            // Entries are compared by reference, so each entry object is reported
                            // once even if another entry holds equal values.
                            var result = resultFoundList.Exists(x => (object)x == (object)DsList.OneInfoList[i]);
                            if (!result)
                            {
                                resultFoundList.Add(DsList.OneInfoList[i]);
                                oldFoundList.Add(DsList.OneInfoList[i]);
                                updateDataFlag = true;
                            }
                        }
                    }

                    // New entries are reported before the stop and finish checks, so entries found
                    // in the last pass still go out ahead of the final callback.
                    if (updateDataFlag) _findDeviceCallBackIdx?.Invoke(oldFoundList, this.actionString, 1, this.wsidx);
                    if (stop)
                    {
                        _findDeviceCallBackIdx?.Invoke(null, this.actionString, 3, this.wsidx);
                        stop = false;
                        return;
                    }

                    if (dsSearch.IsSearchFinish())
                    {
                        _findDeviceCallBackIdx?.Invoke(null, this.actionString, 2, this.wsidx);
                        return;
                    }

                    Thread.Sleep(500);//ms
                }
            }
        }
    }


    public class DsScanDeviceBehavior : IScanDeviceBehavior
    {
        private static readonly Object _LockScan = new object();
        public delegate void ScanCallBack(string eventType, string status, List<IDDDeviceInfo> deviceInfo);
        public delegate void ScanCallBackIdx(string eventType, string status, List<IDDDeviceInfo> deviceInfo, int wsidx);
        public delegate int WebSocketCallback();
        public delegate void UnlockCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);
        /// <summary>
        /// Static. ScanTpeAndPlatformDevice waits for it to be set and then calls it once per scan
        /// to get wsidx.
        /// </summary>
        public static WebSocketCallback _webSocketCallback { get; set; }
        public ScanCallBack _scanCallBack { get; set; }
        public ScanCallBackIdx _scanCallBackIdx { get; set; }
        public UnlockCallBack _unlockCallBack { get; set; }
        public int wsidx;

        public string username = "";
        public string password = "";
        public string timeZoneId = "";

        public List<IDDDeviceAddress> _deviceIpList = new List<IDDDeviceAddress>();
        public IDDScanIpRange _searchIpRange = new IDDScanIpRange();

        /// <summary>
        /// Static, so all instances share it and each scan replaces it with an empty list.
        /// </summary>
        public static TpeAndPlatformList _tpeAndPlatformList;
        public int _timeout = 0;
        public List<string> _searchIPList = new List<string>();
        public int action = 0;//0 Broadcast, 1 IP, 2 Range
        public const int ACTION_BROADCAST = 0;
        public const int ACTION_SEARCH_IP = 1;
        public const int ACTION_SEARCH_RANGE = 2;
        public DsFindDevice dsFindDevice;
        public DsUnlock dsUnlock;

        public const int STAT_START = 0;
        public const int STAT_SCANNING = 1;
        public const int STAT_COMPLETE = 2;
        public const int STAT_STOP = 3;

        public TpeAndPlatformList ScanTpeAndPlatformDevice()
        {
            Console.WriteLine("ScanTpeAndPlatformDevice");

           
            _tpeAndPlatformList = new TpeAndPlatformList
            {
                data = new TpeAndPlatformListData
                {
                    deviceList = new List<IDDDeviceInfo>()
                }
            };

            // A zero timeout is replaced by DsList.searchCount, and the replacement stays in the
            // field for later scans.
            if (_timeout == 0)
            {
                _timeout = DsList.searchCount;
                
            }

            dsFindDevice = new DsFindDevice();
            // The method group binds to the four-argument overload because the delegate has four
            // parameters. The field is static, so the instance that started the latest scan
            // receives every callback.
            DsFindDevice._findDeviceCallBackIdx = this.AddNewDevice;


            // Blocks the caller, checking every 100 ms, for as long as the callback stays unset.
            while (DsScanDeviceBehavior._webSocketCallback == null)
                Thread.Sleep(100);

            wsidx = DsScanDeviceBehavior._webSocketCallback();
            dsFindDevice.wsidx = wsidx;

            switch (action)
            {
                case ACTION_BROADCAST:
                    Console.WriteLine("Broadcast search");
                    dsFindDevice.searchIp = "255.255.255.255";
                    dsFindDevice.timeout = _timeout;
                    dsFindDevice.action = ACTION_BROADCAST;
                    dsFindDevice.FindDevice();

                    break;
                case ACTION_SEARCH_IP:
                    Console.WriteLine("search by ip");
                    // Only the first address is used; an empty list throws
                    // ArgumentOutOfRangeException.
                    dsFindDevice.searchIp = _searchIPList[0];
                    dsFindDevice.timeout = _timeout;
                    dsFindDevice.action = ACTION_SEARCH_IP;
                    dsFindDevice.FindDevice();

                    break;
                case ACTION_SEARCH_RANGE:
                    Console.WriteLine("search by IP range");
                    dsFindDevice.startIp = _searchIpRange.startIpAddress;
                    dsFindDevice.endIp = _searchIpRange.endIpAddress;
                    dsFindDevice.timeout = _timeout;
                    dsFindDevice.action = ACTION_SEARCH_RANGE;
                    dsFindDevice.FindDevice();

                    break;
            }
            // Returns as soon as the search starts. This method adds no devices to the list; found
            // devices come later through _scanCallBackIdx from the polling worker.
            return _tpeAndPlatformList;
        }

        public void StopScanDevice()
        {
            DsFindDevice.StopFindDevice();
        }

        public IDDUnlockResponse LoginIDDDevice()
        {
            // A new DsUnlock is created on every call, using the current username, password and
            // timeZoneId, and its callbacks go through NewSetupAccount.
            dsUnlock = new DsUnlock(username, password, timeZoneId);
            dsUnlock._unlockCallBack = this.NewSetupAccount;

            return dsUnlock.UnlockDevice(_deviceIpList);
        }

        /// <summary>
        /// Clears the stored credentials of every entry in DsList.OneInfoList and always returns 0.
        /// </summary>
        public int LockoutAllDevice()
        {
            var response = 0;

            if (DsList.OneInfoList.Count > 0)
            {
                for (int i = 0; i < DsList.OneInfoList.Count; i++)
                {
                    // Entries with bit 256 set also lose bit 2 and gain bit 2048. For example,
                    // flag 262 (256+4+2) becomes 260, then 2308.
                    if ((DsList.OneInfoList[i].flag & 256) != 0)
                    {
                        DsList.OneInfoList[i].userName = "";
                        DsList.OneInfoList[i].password = "";
                        DsList.OneInfoList[i].flag &= ~2;
                        DsList.OneInfoList[i].flag |= 2048;
                    }
                    else
                    {
                        DsList.OneInfoList[i].userName = "";
                        DsList.OneInfoList[i].password = "";
                    }
                }
            }

            return response;
        }

        public void NewSetupAccount(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList)
        {
            // Invoking the delegate throws NullReferenceException if _unlockCallBack is unset.
            _unlockCallBack(eventType, status, operationStatusList);
        }

        /// <summary>
        /// Converts a stat code into a status string for _scanCallBack. "start" always sends an
        /// empty list, an unknown stat sends nothing, and the method always returns true.
        /// </summary>
        public Boolean AddNewDevice(List<DsList.DsOneInfo> oneInfoList, string action, int stat)
        {
            List<IDDDeviceInfo> deviceList = new List<IDDDeviceInfo>();

            switch (stat)
            {
                case STAT_START:
                    _scanCallBack(action, "start", deviceList);
                    break;
                case STAT_SCANNING:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBack(action, "scanning", deviceList);
                    break;
                case STAT_COMPLETE:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBack(action, "complete", deviceList);
                    break;
                case STAT_STOP:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBack(action, "stop", deviceList);
                    break;
            }
            return true;
        }
        /// <summary>
        /// Same mapping as the overload above, but it calls _scanCallBackIdx and passes on the
        /// wsidx argument rather than the field.
        /// </summary>
        public Boolean AddNewDevice(List<DsList.DsOneInfo> oneInfoList, string action, int stat, int wsidx)
        {
            List<IDDDeviceInfo> deviceList = new List<IDDDeviceInfo>();

            switch (stat)
            {
                case STAT_START:
                    _scanCallBackIdx(action, "start", deviceList, wsidx);
                    break;
                case STAT_SCANNING:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBackIdx(action, "scanning", deviceList, wsidx);
                    break;
                case STAT_COMPLETE:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBackIdx(action, "complete", deviceList, wsidx);
                    break;
                case STAT_STOP:
                    DsList.getIDDDeviceInfoList(oneInfoList, ref deviceList);
                    _scanCallBackIdx(action, "stop", deviceList, wsidx);
                    break;
            }
            return true;
        }
    }


    public class DsScanDeviceUCO
    {
        public IScanDeviceBehavior scanDeviceBehavior { get; set; }

        /// <summary>
        /// Starts a scan and returns a newly created empty list. tpeAndPlatformList is not
        /// reassigned, and found devices arrive through the behavior's scan callbacks.
        /// </summary>
        public List<IDDDeviceInfo> GetScanDevices(ref TpeAndPlatformList tpeAndPlatformList)
        {
            List<IDDDeviceInfo> devices = new List<IDDDeviceInfo>();
            PerformScanDevice(ref tpeAndPlatformList);

            return devices;
        }

        public void PerformScanDevice(ref TpeAndPlatformList tpeAndPlatformList)
        {
            // With no behavior set, no scan starts, and the list the behavior returns is
            // discarded.
            if (scanDeviceBehavior != null)
                scanDeviceBehavior.ScanTpeAndPlatformDevice();
        }

    }
}
