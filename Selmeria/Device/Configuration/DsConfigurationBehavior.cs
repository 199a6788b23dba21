/*
 * Exports configuration files from, and imports one file into, a batch of devices held in
 * DsList.OneInfoList, with one BackgroundWorker per device. ExportIDDConfiguration and
 * ImportIDDConfiguration turn each requested address into a list index. Each worker gets a tuple
 * of that index, an option, a file path, the address and the indices of earlier requests with the
 * same IP. The shared BGW_IDDConfiguration_compeleted handler raises the entry's
 * isBackgroundWorkerFinish flag, which the export caller, same-IP waiters and BGW_WebSocket poll.
 * Export blocks until its workers finish; import returns at once and reports progress through
 * _setCallBack from the workers and BGW_WebSocket, which share _operationStatusList.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Selmeria.Device.Configuration
{
    using Selmeria.Device.TPEInformation;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Globalization;
    using System.Buffers.Binary;
    using System.Net;
    using System.Runtime.InteropServices;
    using DSC_ERROR = Selmeria.Device.TPEInformation.DSCI.DSC_ERROR;

    /// <summary>
    /// Each export or import clears SettingDsOneInfomationList and, for import,
    /// _operationStatusList, which the running workers and BGW_WebSocket keep using. So starting a
    /// new batch on the same instance disturbs one still in progress. The static fields below are
    /// shared by every instance, so their values carry over from one batch and one instance to the
    /// next.
    /// </summary>
    public class DsConfigurationBehavior
    {
        /// <summary>
        /// Holds the address a worker was started for, plus the IPv4 and IPv6 values read from the
        /// device before an import with KeepNetworkSetting, so they can be written back after the
        /// new configuration is uploaded.
        /// </summary>
        public class NetworkSetting
        {
            public IDDDeviceAddress DeviceAddress { get; set; }
            public Ipv4Configuration ipv4Configuration { get; set; }
            public Ipv6Configuration ipv6Configuration { get; set; }
        }

        /// <summary>
        /// IPv4 values are kept as uint exactly as the DSCI getters return them and are passed
        /// unchanged to the matching setters, so no byte-order conversion happens in this class.
        /// ipConfigOption takes ConfigOptionStatic or ConfigOptionIPv4DHCP; the keep-network import
        /// path sets it to static.
        /// </summary>
        public class Ipv4Configuration
        {
            public const int ConfigOptionStatic = 0;
            public const int ConfigOptionIPv4DHCP = 1;
            public int ipConfigOption { get; set; }
            public uint ipAddress { get; set; }
            public uint netmask { get; set; }
            public uint gateway { get; set; }
            public uint dns1 { get; set; }
            public uint dns2 { get; set; }
        }

        /// <summary>
        /// prefix holds the prefix length after the worker has byte-swapped it, and the swap is
        /// undone before it is sent back. ipAddress and gateway are kept as text and turned back
        /// into bytes with IPAddress.Parse before the setters are called.
        /// </summary>
        public class Ipv6Configuration
        {
            public const int ConfigOptionStatic = 0;
            public const int ConfigOptionAuto = 1;
            public const int ConfigOptionDisable = 2;
            public int ipConfigOption { get; set; }
            public string ipAddress { get; set; }
            public ushort prefix { get; set; }
            public string gateway { get; set; }
        }

        /// <summary>
        /// One entry of FindMatchDeviceList. enumsearchprocSdsci sets FindMatchDevice on the first
        /// entry whose Mac equals the MAC text produced by DSCI.BYTEtoMAC, so Mac has to be stored
        /// in that same text format to match.
        /// </summary>
        public class FindDeviceByMac
        {
            public int index { get; set; }
            public bool FindMatchDevice { get; set; }
            public string Mac { get; set; }
        }
        /// <summary>
        /// Invoked with event type "JOB_STATUS" and status "start", "running" or "complete". The
        /// list argument is the _operationStatusList field itself, so a receiver sees entries that
        /// workers keep changing after the call returns.
        /// </summary>
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);
        /// <summary>
        /// Indices into DsList.OneInfoList for the current batch, in request order. The export
        /// result loop and BGW_WebSocket walk it, and BGW_WebSocket also uses its Count as the
        /// number of status entries to wait for.
        /// </summary>
        private List<int> SettingDsOneInfomationList;

        /// <summary>
        /// One status per import worker, appended in the order workers get through the lock rather
        /// than in request order. Each worker keeps its own position in a local and later updates
        /// that entry in place. BGW_WebSocket has to look positions up by address because of this
        /// ordering.
        /// </summary>
        private List<IDDDeviceOperationStatus> _operationStatusList;

        /// <summary>
        /// Static, so the append-and-take-position step is serialized across all instances. Only
        /// that step is locked; the later field updates on an entry are made without it.
        /// </summary>
        private static readonly object _opStatusLock = new object();

        /// <summary>
        /// Created once per instance and started by every import. BackgroundWorker.RunWorkerAsync
        /// throws InvalidOperationException while the worker is still busy, so a second import on
        /// this instance must wait until the previous BGW_WebSocket run has returned.
        /// </summary>
        private System.ComponentModel.BackgroundWorker webSocketWorker;
        /// <summary>
        /// Reset to 0 at the start of each export. A failing export worker writes its error code
        /// here, and because every worker shares the field, the value read afterwards is whichever
        /// failure was written last.
        /// </summary>
        public int exportStatus;
        /// <summary>
        /// MAC text of the device whose restart an import worker is waiting for, compared by
        /// enumsearchproc against each enumerated record.
        /// </summary>
        private static string CurrentMac;
        /// <summary>
        /// Seconds used by BGW_WebSocket to scale progress steps and to bound its wait.
        /// UpgradeConfig replaces it with the device's CfgTout divided by 1000 when that buffer
        /// value is present, and since the field is static the new value stays for later batches.
        /// </summary>
        private static int CfgTimeout = 15;
        /// <summary>
        /// Extra seconds allowed for a restart. Import workers wait up to this long (76 one-second
        /// polls) for a same-IP predecessor, and BGW_WebSocket waits CfgTimeout + RestartTimeout
        /// per device, 15 + 75 = 90 seconds at the defaults.
        /// </summary>
        private static int RestartTimeout = 75;
        /// <summary>
        /// Set to true by enumsearchproc when the MAC matches, and reset to false by import workers
        /// once their restart wait is over.
        /// </summary>
        private static bool FindMatchDevice = false;
        private static List<FindDeviceByMac> FindMatchDeviceList = new List<FindDeviceByMac>();

        /// <summary>
        /// Must be assigned before ImportIDDConfiguration is called, since that method and the
        /// workers invoke it directly.
        /// </summary>
        public SetCallBack _setCallBack { get; set; }
        public RequestExportConfiguration requestExportConfiguration { get; set; }
        public RequestImportConfigurationFile requestImportConfigurationFile { get; set; }
        public List<IDDDeviceAddress> deviceAddressList  { get; set; }
        
        /// <summary>
        /// Compared by CheckMgateConfiguration with the leading bytes of an import file after they
        /// are decoded as ASCII.
        /// </summary>
        public const string MGATE_HEADER_DESC = "Selmeria File System for MGate";

        /// <summary>
        /// Only prepares empty lists and wires BGW_WebSocket to the shared worker; device workers
        /// are created per call by the export and import methods.
        /// </summary>
        public DsConfigurationBehavior()
        {
            SettingDsOneInfomationList = new List<int>();
            _operationStatusList = new List<IDDDeviceOperationStatus>();

            webSocketWorker = new BackgroundWorker();
            webSocketWorker.DoWork += BGW_WebSocket;
        }

        /// <summary>
        /// Runs one export worker per device and blocks the caller until each has finished or the
        /// polling loop returns early. It returns 0 when all succeed. As soon as the loop finds
        /// exportStatus nonzero it returns that code, and response.data.result then holds a Success
        /// entry for each device checked earlier plus one Failed entry. The response's data object
        /// is replaced at the start, so results of an earlier call are discarded.
        /// </summary>
        public int ExportIDDConfiguration(List<IDDDeviceAddress> deviceAddressList, ref ResponseExportConfiguration response, bool? includeGSDFile, string filePath)
        {
            int rv = 0;

            int ReturnCode = 0;

            string ConfigFileName = "";

            response.data = new ResponseExportConfigurationData();
            response.data.result = new List<IDDResultSchema>();

            // Deleting and recreating filePath leaves only this export's files in it. That matters
            // both for the zip, which takes the whole directory, and for the workers, which open
            // their files with File.OpenWrite, which does not truncate an existing file.
            if (System.IO.Directory.Exists(filePath))
            {
                System.IO.Directory.Delete(filePath, true);
            }
            System.IO.Directory.CreateDirectory(filePath);

            // The batch list and the shared error code are reset before any worker starts, so
            // indices and failures from an earlier export do not carry into this one.
            SettingDsOneInfomationList.Clear();
            exportStatus = 0;
            // One address object is reused for every lookup in the loop; only its IP and MAC are
            // overwritten each pass, and the worker receives the caller's own list element
            // instead.
            IDDDeviceAddress _deviceAddress = new IDDDeviceAddress()
            {
            };
            for (int i = 0; i < deviceAddressList.Count; i++)
            {
                // duplicateIndex collects the OneInfoList indices of earlier requests with the
                // same IP. For example requests [A ip1, B ip2, C ip1] give C the list [index of A]
                // and give A and B empty lists. C's worker then polls A's finish flag before it
                // logs in to the device.
                List<int> duplicateIndex = new List<int>();
                // Check if has othre one with the same ip 
                for (int j = 0; j < i; j++)
                {
                    if (deviceAddressList[i].ipAddress == deviceAddressList[j].ipAddress)
                    {
                        int index = Selmeria.Device.TPEInformation.DsList.GetIndexByDeviceAddress(new IDDDeviceAddress()
                        {
                            ipAddress = deviceAddressList[j].ipAddress,
                            macAddress = deviceAddressList[j].macAddress
                            
                        });
                        duplicateIndex.Add(index);
                    }
                }

                _deviceAddress.ipAddress = deviceAddressList[i].ipAddress;
                _deviceAddress.macAddress = deviceAddressList[i].macAddress;
                // GetIndexByDeviceAddress matches the address against DsList, and the index is
                // used below without a range check, so every requested address must already be
                // present in DsList.OneInfoList.
                int index_re = Selmeria.Device.TPEInformation.DsList.GetIndexByDeviceAddress(_deviceAddress);

                // Strips spaces and every ASCII punctuation character from the model name; the
                // ",-." inside the class is a range covering comma, hyphen and period. For example
                // "Ab-12 C/X" becomes "Ab12CX".
                string ModelName = Regex.Replace(Selmeria.Device.TPEInformation.DsList.OneInfoList[index_re].modelName, @"[!""#$%&'()*+,-./:;<=>?@\[\]^_`{|}~ ]", string.Empty);
                CultureInfo ci = CultureInfo.CreateSpecificCulture("en-US");
                // The en-US culture keeps the six yyMMdd digits independent of the server's
                // culture settings.
                string DateTime = System.DateTime.Now.ToString("yyMMdd", ci);
                // Removes colons only, so "00:11:22:33:44:55" gives "001122334455"; any other
                // separator in the MAC text would stay in the file name.
                string MacString = System.Text.RegularExpressions.Regex.Replace(_deviceAddress.macAddress, @"[:]", string.Empty);

                // true selects the .dat extension, while false and null both select .ini. The name
                // has the form model-mac_yyMMdd.ext, for example "Ab12CX-001122334455_" followed
                // by the six date digits and ".ini".
                if (includeGSDFile != null)
                {
                    if (includeGSDFile == true)
                    {
                        ConfigFileName = ModelName + "-" + MacString + '_' + DateTime + ".dat";
                    }
                    else
                    {
                        ConfigFileName = ModelName + "-" + MacString + '_' + DateTime + ".ini";
                    }
                }
                else
                {
                    ConfigFileName = ModelName + "-" + MacString + '_' + DateTime + ".ini";
                }
                (int, bool?, string, IDDDeviceAddress, List<int>) tuple = (index_re, includeGSDFile, System.IO.Path.Combine(filePath, ConfigFileName), deviceAddressList[i], duplicateIndex);

                // The index is recorded before the worker starts, so the polling loop below covers
                // this device even if its worker finishes immediately.
                SettingDsOneInfomationList.Add(index_re);

                // A fresh worker is created for each device on each export, with
                // BGW_ExportIDDConfiguration as DoWork and the shared completion handler that sets
                // the finish flag. Clearing the flag first stops the polling loop and same-IP
                // waiters from seeing a true left over from an earlier run.
                DsList.OneInfoList[index_re].dsBackgroundWorker = new BackgroundWorker();
                DsList.OneInfoList[index_re].isBackgroundWorkerFinish = false;
                DsList.OneInfoList[index_re].dsBackgroundWorker.DoWork += BGW_ExportIDDConfiguration;
                DsList.OneInfoList[index_re].dsBackgroundWorker.RunWorkerCompleted += BGW_IDDConfiguration_compeleted;
                // RunWorkerAsync hands the tuple to the worker as e.Argument, where it is cast
                // back to the same five-element type, so the tuple shape here and in
                // BGW_ExportIDDConfiguration must change together.
                DsList.OneInfoList[index_re].dsBackgroundWorker.RunWorkerAsync(tuple);
                var new_ip = Selmeria.Device.TPEInformation.DSCI.IPAddressToString(Selmeria.Device.TPEInformation.DsList.OneInfoList[index_re].ds_info.host_ip_addr);
            }
            // Waits for devices one at a time in request order, checking each finish flag every
            // 100 ms. An exception while reading the list, for instance an index that no longer
            // exists, ends that wait, and the loop still goes on to check exportStatus.
            for (int i = 0; i < SettingDsOneInfomationList.Count; i++)
            {
                try
                {
                    while (!Selmeria.Device.TPEInformation.DsList.OneInfoList[SettingDsOneInfomationList[i]].isBackgroundWorkerFinish)
                        Thread.Sleep(100);
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                }

                // exportStatus is shared, so a failure from any worker is reported against the
                // device being checked at this moment. The method then returns without building a
                // zip or setting a URL.
                if (exportStatus != 0)
                {
                    response.data.result.Add(new IDDResultSchema() { ipAddress = deviceAddressList[i].ipAddress, macAddress = deviceAddressList[i].macAddress, message = "Failed", code = exportStatus });
                    return exportStatus;
                }
                else
                {
                    // Success entries carry code 1, whereas the Failed entry carries the library
                    // error code held in exportStatus.
                    ReturnCode = 1;
                    response.data.result.Add(new IDDResultSchema() { ipAddress = deviceAddressList[i].ipAddress, macAddress = deviceAddressList[i].macAddress, message = "Success", code = ReturnCode });
                }
            }

            // Two or more requested devices produce a zip named filePath + ".zip", built from
            // every file in the directory and replacing any earlier zip. A single device instead
            // gets a URL ending with its own file name, taken from the last loop pass. With an
            // empty list the URL ends with an empty name.
            if (deviceAddressList.Count >= 2)
            {
                string filename = filePath + ".zip";
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }
                System.IO.Compression.ZipFile.CreateFromDirectory(filePath, filename);
                response.data.exportConfigurationUrl = "https://localhost:5005/Configuration.zip";
            }
            else
            {
                response.data.exportConfigurationUrl = "https://localhost:5005/Configuration/" + ConfigFileName;
            }

            // rv is never changed, so a call that gets this far returns 0; failures leave through
            // the early return above.
            return rv;
        }

        public string GetPort(string type)
        {
            string address = "";
            switch (type)
            {
                case "https":
                    {
                        string url = System.Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
                        int pos = 8;
                        int pos2 = url.IndexOf(";");
                        if (pos2 < 0) pos2 = url.Length;
                        string url4 = url.Substring(pos, pos2 - 8);
                        // pos3 is one past the first colon after the scheme, and everything from
                        // there to the end of the entry is returned as the port text.
                        int pos3 = url4.IndexOf(":") + 1;
                        address = url4.Substring(pos3, url4.Length - pos3);
                    }
                    break;
                case "http":
                    {
                        string url = System.Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
                        int pos2 = url.IndexOf(";");
                        string url6 = url.Substring(pos2 + 8, url.Length - (pos2 + 8));
                        int pos3 = url6.IndexOf(":") + 1;
                        address = url6.Substring(pos3, url6.Length - pos3);
                    }
                    break;
            }
            return address;
        }

        /// <summary>
        /// Starts one BGW_ImportIDDConfiguration worker per device plus the shared BGW_WebSocket
        /// worker, and returns 0 at once. Results arrive only through _setCallBack: "start" here,
        /// then "running" updates from workers and BGW_WebSocket, and finally "complete". The same
        /// fileName is uploaded to every listed device, and keepNetworkSetting applies to all of
        /// them.
        /// </summary>
        public int ImportIDDConfiguration(bool keepNetworkSetting, List<IDDDeviceAddress> deviceAddressList, string fileName)
        {
            int rv = 0;

            int device_cnt;
            IDDDeviceAddress deviceAddress = new IDDDeviceAddress()
            {
            };
            // Both lists are cleared before the "start" callback, so the receiver first sees an
            // empty status list; workers append their entries as they begin.
            SettingDsOneInfomationList.Clear();
            _operationStatusList.Clear();
            _setCallBack("JOB_STATUS","start", _operationStatusList);
            for (int k = 0; k < deviceAddressList.Count; k++)
            {
                // Same-IP grouping as in export: a later request for an IP waits for the workers
                // of earlier requests with that IP. Here the wait limit is RestartTimeout (76
                // polls at the default) instead of 31.
                List<int> duplicateIndex = new List<int>();
                // Check if has othre one with the same ip 
                for (int j = 0; j < k; j++)
                {
                    if (deviceAddressList[k].ipAddress == deviceAddressList[j].ipAddress)
                    {
                        int index = Selmeria.Device.TPEInformation.DsList.GetIndexByDeviceAddress(new IDDDeviceAddress()
                        {
                            ipAddress = deviceAddressList[j].ipAddress,
                            macAddress = deviceAddressList[j].macAddress
                        });
                        duplicateIndex.Add(index);
                    }
                }

                deviceAddress.ipAddress = deviceAddressList[k].ipAddress;
                deviceAddress.macAddress = deviceAddressList[k].macAddress;
                // device_cnt is the OneInfoList index and, as in export, is used without a range
                // check, so the address must exist in DsList.
                device_cnt = Selmeria.Device.TPEInformation.DsList.GetIndexByDeviceAddress(deviceAddress);

                (int, bool, string, IDDDeviceAddress, List<int>) tuple = (device_cnt, keepNetworkSetting, fileName, deviceAddressList[k], duplicateIndex);

                // BGW_WebSocket waits until _operationStatusList has as many entries as this list,
                // so each started worker is expected to add exactly one status.
                SettingDsOneInfomationList.Add(device_cnt);

                // The finish flag is cleared before the worker starts, as in export. The import
                // worker sets e.Result only when it reaches its end label, and the completion
                // handler ignores a null result. So on its other exits the flag stays false and
                // waiters run until their own time limits.
                DsList.OneInfoList[device_cnt].dsBackgroundWorker = new BackgroundWorker();
                DsList.OneInfoList[device_cnt].isBackgroundWorkerFinish = false;
                DsList.OneInfoList[device_cnt].dsBackgroundWorker.DoWork += BGW_ImportIDDConfiguration;
                DsList.OneInfoList[device_cnt].dsBackgroundWorker.RunWorkerCompleted += BGW_IDDConfiguration_compeleted;
                DsList.OneInfoList[device_cnt].dsBackgroundWorker.RunWorkerAsync(tuple);
            }

            // Started after all device workers have been queued; BGW_WebSocket first waits until
            // each of them has appended its status.
            webSocketWorker.RunWorkerAsync();

            return rv;
        }

        /// <summary>
        /// Builds a new status entry for a device. Model and server names are copied from the
        /// DsList entry matched by address, and lastUpdatedTime is the current UTC time in the
        /// round-trip "o" format (ISO 8601 with fractional seconds and a trailing Z). Import
        /// workers call it inside the status lock.
        /// </summary>
        public Selmeria.Device.TPEInformation.IDDDeviceOperationStatus CreateDeviceOperationStatus(
            IDDDeviceAddress deviceAddress,
            string status, 
            string key, 
            string value)
        {
            IDDDeviceOperationStatus m_operationStatus = new IDDDeviceOperationStatus()
            {
                message = new IDDDeviceOperationStatusMessage()
            };
            DsList.DsOneInfo dsOneInfo = new DsList.DsOneInfo();
            dsOneInfo = DsList.GetDsOneInfoByDeviceAddress(deviceAddress);

            m_operationStatus.ipAddress = deviceAddress.ipAddress;
            m_operationStatus.macAddress = deviceAddress.macAddress;
            m_operationStatus.modelName = dsOneInfo.modelName;
            m_operationStatus.serverName = dsOneInfo.serverName;
            m_operationStatus.status = status;
            m_operationStatus.lastUpdatedTime = System.DateTime.UtcNow.ToString("o");

            m_operationStatus.message.key = key;
            m_operationStatus.message.value = value;
            
            return m_operationStatus;
        }
        /// <summary>
        /// Shared completion handler for export and import workers; it runs after DoWork returns
        /// and marks the entry finished using the index the worker put in e.Result. When DoWork
        /// threw, or left e.Result null, no flag is set. A Result that is not a boxed int makes the
        /// cast throw, and the catch only writes a console line.
        /// </summary>
        public void BGW_IDDConfiguration_compeleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.ToString());
                return;
            }

            try
            {
                if (e.Result == null)
                {
                    return;
                }
                int index = (int)e.Result;

                Console.WriteLine("BGW_IDDConfiguration_compeleted " + index.ToString());

                DsList.OneInfoList[index].isBackgroundWorkerFinish = true;
            }
            catch (Exception)
            {
                Console.WriteLine("Unfinished but refresh the web...");
            }
            
        }
        /// <summary>
        /// Export worker for one device: it waits for earlier same-IP workers, logs in with the
        /// stored credentials, reads the configuration and writes it to file_path. Failures are
        /// recorded in the shared exportStatus instead of being thrown. e.Result is set to index on
        /// the early exit, after the switch and in the catch, so the polling loop in
        /// ExportIDDConfiguration can move on.
        /// </summary>
        public void BGW_ExportIDDConfiguration(object sender, DoWorkEventArgs e)
        {
            int ReturnCode;
            IDDDeviceAddress _deviceAddress = new IDDDeviceAddress()
            {

            };
            int index;
            bool? IncludeGsdmlFile;
            string file_path;
            IDDDeviceAddress device_address;
            List<int> duplicateIndex = new List<int>();
            (index, IncludeGsdmlFile, file_path, device_address, duplicateIndex) = ((int, bool?, string, IDDDeviceAddress, List<int>))e.Argument;

            // An empty list or a null entry ends the worker at once, but index is still reported
            // so the waiting caller is released.
            if (DsList.OneInfoList.Count == 0 || DsList.OneInfoList[index] == null)
            {
                e.Result = index;
                return;
            }

            // Polls each earlier same-IP worker once a second and gives up after 31 polls (timer >
            // 30), then proceeds even if that worker has not finished. An exception while reading
            // the list stops waiting for the remaining entries.
            for (int i = 0; i < duplicateIndex.Count; i++)
            {
                int timer = 0;
                try
                {
                    while (!DsList.OneInfoList[duplicateIndex[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        
                        timer++;
                        Console.WriteLine("timer = {0}, wait index = {1}", timer, i);
                        if (timer > 30)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }
            try
            {
                // dsci_type chooses between the DSCI session calls and the SDSCI server calls. Any
                // other value only logs a line and still reports the index.
                int dsciType = DsList.OneInfoList[index].suppInfo.dsci_type;
                switch (dsciType)
                {
                    case (int)DsList.DsciVersion.DSCI:
                        ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_Login_Express(DsList.OneInfoList[index].ds_handle, DsList.OneInfoList[index].userName, DsList.OneInfoList[index].password);
                        if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                        {
                            exportStatus = ReturnCode;
                        }
                        else
                        {
                            int IncludeGsdml = 0;
                            // && binds tighter than ||, so this is true for
                            // APID_MEP_ETHERNETIP_PRODUCT whatever its firmware, or for
                            // APID_MGATE_AP when the upper 16 bits of firm_version are at least
                            // 0x0101. For example 0x01020005 shifts to 0x0102 and qualifies, while
                            // 0x01000000 shifts to 0x0100 and does not. For other devices
                            // IncludeGsdml stays 0 and the plain configuration read is used even
                            // when the .dat file was requested.
                            if (((DsList.OneInfoList[index].ds_info.apid == (uint)DsIDMap.DeviceProductID.APID_MEP_ETHERNETIP_PRODUCT)
                                || (DsList.OneInfoList[index].ds_info.apid == (uint)DsIDMap.DeviceProductID.APID_MGATE_AP) 
                                && (DsList.OneInfoList[index].kernelInfo.firm_version >> 16) >= 0x0101)) // MGate MBEIP
                            {
                                if (IncludeGsdmlFile != null)
                                {
                                    if ((bool)IncludeGsdmlFile)
                                        IncludeGsdml = 1;
                                    else
                                        IncludeGsdml = 0;
                                }
                            }

                            Selmeria.Device.TPEInformation.DSCI.DSC_ERROR error;

                            string CfgTout = "";
                            // When the device's support buffer holds CfgTout, it is divided by
                            // 1000 before being passed as the timeout argument, so "30000" gives
                            // 30; otherwise the default 15 is used. A non-numeric value makes
                            // int.Parse throw, which the outer catch logs.
                            Selmeria.Device.TPEInformation.DSCI.GetDSBuff(DsList.OneInfoList[index].suppInfo.dsinfo, "CfgTout", ref CfgTout);
                            if (CfgTout != "")
                            {
                                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, int.Parse(CfgTout) / 1000);

                            }
                            else
                            {
                                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);
                            }

                            // Both read calls report through ReturnCode the size of the data
                            // waiting to be received, and the buffer below is allocated from that
                            // size.
                            if (IncludeGsdml == 1)
                            {
                                error = Selmeria.Device.TPEInformation.DSCI.dsc_MGate_GetFile(DsList.OneInfoList[index].ds_handle, 1, out ReturnCode);
                            }
                            else
                            {
                                error = Selmeria.Device.TPEInformation.DSCI.dsc_ReadConfig(DsList.OneInfoList[index].ds_handle, out ReturnCode);
                            }

                            // A library error or a reported size of zero counts as failure:
                            // exportStatus takes the library error value and the session is logged
                            // out without writing a file.
                            if ((error != Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK) || (ReturnCode == 0))
                            {
                                exportStatus = (int)error;
                                Selmeria.Device.TPEInformation.DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                            }
                            else
                            {
                                // DataBlock has exactly the announced size and is written to the
                                // file in full.
                                byte[] DataBlock = new byte[ReturnCode];
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_receive_data(DsList.OneInfoList[index].ds_handle, DataBlock, ReturnCode);
                                
                                using (System.IO.FileStream fs = System.IO.File.OpenWrite(file_path))
                                {
                                    using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs))
                                    {
                                        bw.Write(DataBlock);
                                    }
                                }
                                Selmeria.Device.TPEInformation.DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                            }
                        }
                        break;

                    // On the SDSCI path a failed login is only logged, and sdsc_ExportConfig is
                    // still called; it writes straight to file_path, and only its return code
                    // decides exportStatus.
                    case (int)DsList.DsciVersion.DSCI_SVR:
                        Selmeria.Device.TPEInformation.SDSCI.LOGIN Login = new Selmeria.Device.TPEInformation.SDSCI.LOGIN();
                        Selmeria.Device.TPEInformation.SDSCI.LOGIN_RESPONSE login_response = new Selmeria.Device.TPEInformation.SDSCI.LOGIN_RESPONSE();
                        Login.username = DsList.OneInfoList[index].userName;
                        Login.password = DsList.OneInfoList[index].password;

                        ReturnCode = Selmeria.Device.TPEInformation.SDSCI.sdsc_Login(DsList.OneInfoList[index].ds_handle, Login, out login_response);
                        if (ReturnCode != (int)Selmeria.Device.TPEInformation.SDSCI.DSC_ERROR.DSC_OK)
                        {
                            Console.WriteLine("sdsc_Login failed returnCode = {0}", ReturnCode);
                        }
                        ReturnCode = Selmeria.Device.TPEInformation.SDSCI.sdsc_ExportConfig(DsList.OneInfoList[index].ds_handle, file_path);
                        if (ReturnCode != (int)Selmeria.Device.TPEInformation.SDSCI.DSC_ERROR.DSC_OK)
                        {
                            exportStatus = ReturnCode;
                        }
                        break;
                    default:
                        Console.WriteLine("Not support dsci_type");
                        break;
                }
                e.Result = index;
            }
            catch (Exception ex)
            {
                // The exception is logged and the index is still reported, but exportStatus is
                // left alone, so an exception by itself does not make ExportIDDConfiguration
                // return a failure.
                Setting.logger.LogEvent("BGW_ExportIDDConfiguration Error : {0}", ex);
                e.Result = index;
            }
        }

        /// <summary>
        /// Import worker for one device. It registers a "running" status and waits for earlier
        /// same-IP workers. On the DSCI path it logs in, optionally reads the current network
        /// settings, uploads the file, writes the kept settings back, then saves, restarts and
        /// waits. On the SDSCI path it calls the server import and polls the device for up to 15
        /// seconds. Each failure sets this worker's entry to "failed" with a message key and jumps
        /// to SupportCMDCatch.
        /// </summary>
        public void BGW_ImportIDDConfiguration(object sender, DoWorkEventArgs e)
        {
            int ReturnCode;
            // The device address is filled from the tuple by the deconstruction below; the IPv4
            // and IPv6 parts are filled only when KeepNetworkSetting is true.
            NetworkSetting networkSetting = new NetworkSetting()
            {
                DeviceAddress = new IDDDeviceAddress(),
                ipv4Configuration = new Ipv4Configuration(),
                ipv6Configuration = new Ipv6Configuration()
            };
            int index;
            bool KeepNetworkSetting;
            string fileName;
            List<int> duplicateIndex = new List<int>();
            (index, KeepNetworkSetting, fileName, networkSetting.DeviceAddress, duplicateIndex) = ((int, bool, string, IDDDeviceAddress, List<int>))e.Argument;
            int i;
            // The lock makes reading Count and appending one step, so i is this worker's own
            // position even when workers start together; three workers get 0, 1 and 2 in whatever
            // order they enter.
            lock (_opStatusLock)
            {
                var status = new IDDDeviceOperationStatus();
                status = CreateDeviceOperationStatus(
                            networkSetting.DeviceAddress,
                            "running",
                            "CMD_CONFIGURATION_PROCESS",
                            "Import Configuration - Processing"
                            );
                i = _operationStatusList.Count;
                _operationStatusList.Add(status);
            }

            // This exit comes after the status was added, which keeps BGW_WebSocket's count check
            // satisfied. The entry, however, stays "running" and e.Result is not set, so the
            // finish flag for this index is not raised.
            if (DsList.OneInfoList.Count == 0 || DsList.OneInfoList[index] == null)
            {
                return;
            }

            // Waits up to 76 one-second polls (timer > RestartTimeout) for each earlier same-IP
            // worker, then continues even if that worker is still running; an exception while
            // reading stops the remaining waits.
            for (int j = 0; j < duplicateIndex.Count; j++)
            {
                int timer = 0;
                try
                {
                    while (!DsList.OneInfoList[duplicateIndex[j]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);

                        timer++;
                        Console.WriteLine("timer = {0}, wait index = {1}", timer, j);
                        if (timer > RestartTimeout)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }
            }
            try
            {
                int dsciType = DsList.OneInfoList[index].suppInfo.dsci_type;
                // needLogout records that a DSCI login was attempted, so each jump to
                // SupportCMDCatch before the save step logs out. It is cleared once
                // dsc_SaveAndRestart has been followed by its own logout.
                bool needLogout = false;
                switch (dsciType)
                {
                    case (int)DsList.DsciVersion.DSCI:
                        ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_Login_Express(DsList.OneInfoList[index].ds_handle, DsList.OneInfoList[index].userName, DsList.OneInfoList[index].password);
                        needLogout = true;
                        // Keep-network mode reads the device's current addresses before the upload
                        // so they can be written back after it. The IPv4 option restored later is
                        // static, together with the IPv4 address chosen from ds_info below.
                        if (KeepNetworkSetting == true)
                        {
                            // Based on ID list  Keep all setting
                            networkSetting.ipv4Configuration.ipConfigOption = Ipv4Configuration.ConfigOptionStatic;
                            networkSetting.ipv6Configuration.ipConfigOption = Ipv6Configuration.ConfigOptionAuto;
                            // Devices whose model flags include FLAG_SUP_IPv6Proto_Option_AutoCfg
                            // are read with separate netmask, gateway and DNS calls. All others
                            // use the interface query in the else branch, and only that branch
                            // also reads the IPv6 prefix and gateway.
                            if ((DsIDMap.GetModelFlag(DsList.OneInfoList[index].suppInfo.dsinfo,
                                DsList.OneInfoList[index].ds_info.apid,
                                DsList.OneInfoList[index].ds_info.hwid) & Selmeria.Device.TPEInformation.DSCI.FLAG_SUP_IPv6Proto_Option_AutoCfg) != 0)
                            {
                                uint netmask;
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetNetmask(DsList.OneInfoList[index].ds_handle, 255, out netmask);
                                if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    // Each failing step maps DSC_SOCKET_TOUT, DSC_SOCKET and
                                    // DSC_PARAM to their own message keys and anything else to a
                                    // _FAIL key, all with status "failed". The same pattern
                                    // repeats for every later step, differing in the key prefix
                                    // and message text.
                                    switch (ReturnCode)
                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 netmask in the configuration file. Please check and retry importing.";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    // The goto leaves the whole switch for SupportCMDCatch,
                                    // skipping the upload and restart, so a failed read leaves the
                                    // device's configuration unchanged by this worker.
                                    goto SupportCMDCatch;
                                }
                                // Each value is stored only after its read has succeeded, and a
                                // failure jumps out before the restore step that would use these
                                // fields.
                                networkSetting.ipv4Configuration.netmask = netmask;

                                uint gateway;
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetGateway(DsList.OneInfoList[index].ds_handle, 255, out gateway);
                                if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    switch (ReturnCode)

                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 gateway in the configuration file. Please check and retry importing.";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    goto SupportCMDCatch;
                                }
                                networkSetting.ipv4Configuration.gateway = gateway;

                                uint dns1, dns2;
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetDNS(DsList.OneInfoList[index].ds_handle, 255, out dns1, out dns2);
                                if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    switch (ReturnCode)
                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 DNS in the configuration file. Please check and retry importing.";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    goto SupportCMDCatch;
                                }
                                networkSetting.ipv4Configuration.dns1 = dns1;
                                networkSetting.ipv4Configuration.dns2 = dns2;
                            }
                            else
                            {
                                int index2;
                                uint dns1, dns2;

                                Selmeria.Device.TPEInformation.DSCI.IFCONFIGINFO ifInfo = new Selmeria.Device.TPEInformation.DSCI.IFCONFIGINFO();
                                // dsc_GetIfConfig for IFNO_ETH1 returns netmask and gateway
                                // together in IFCONFIGINFO, taking the place of the two separate
                                // reads in the other branch.
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetIfConfig(DsList.OneInfoList[index].ds_handle,
                                    Selmeria.Device.TPEInformation.DSCI.INTERFACE_ENUM.IFNO_ETH1,
                                    out index2,
                                    out ifInfo);
                                if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    switch (ReturnCode)
                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_GATEWAY_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_GATEWAY_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_GATEWAY_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Error in IPV4 netmask & gateway. Please check the IP configuration in device before processing further.";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_GATEWAY_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    goto SupportCMDCatch;
                                }
                                networkSetting.ipv4Configuration.netmask = ifInfo.netmask;
                                networkSetting.ipv4Configuration.gateway = ifInfo.gateway;
                                // DNS is read with the same call as in the other branch, so both
                                // branches fill dns1 and dns2 the same way.
                                ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetDNS(DsList.OneInfoList[index].ds_handle, 255, out dns1, out dns2);
                                if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    switch (ReturnCode)
                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 DNS in the configuration file. Please check and retry importing.";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_DNS_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                            break;
                                    }
                                    goto SupportCMDCatch;
                                }
                                networkSetting.ipv4Configuration.dns1 = dns1;
                                networkSetting.ipv4Configuration.dns2 = dns2;

                                // IPv6 values are read only when the DsList entry marks the device
                                // as supporting IPv6.
                                if (DsList.OneInfoList[index].support_ipv6)
                                {
                                    ushort prefix;
                                    byte[] gatewayV6 = new byte[16];
                                    ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetPrefix_V6(DsList.OneInfoList[index].ds_handle, 255, out prefix);
                                    if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                    {
                                        switch (ReturnCode)
                                        {
                                            case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_TOUT";
                                                _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_SOCKET:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_SOCKET";
                                                _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_PARAM:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_PARAM";
                                                _operationStatusList[i].message.value = "Import Configuration - Error with IPV6 prefix in the configuration file. Please check and retry importing.";
                                                break;

                                            default:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_FAIL";
                                                _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        goto SupportCMDCatch;
                                    }
                                    // The prefix is byte-swapped on the way in and swapped back
                                    // before dsc_SetPrefix_V6, so a raw 0x4000 is stored as
                                    // 0x0040, that is 64.
                                    networkSetting.ipv6Configuration.prefix = BinaryPrimitives.ReverseEndianness(prefix);

                                    ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_GetGateway_V6(DsList.OneInfoList[index].ds_handle, 255, gatewayV6);
                                    if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                    {
                                        switch (ReturnCode)
                                        {
                                            case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_TOUT";
                                                _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_SOCKET:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_SOCKET";
                                                _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_PARAM:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_PARAM";
                                                _operationStatusList[i].message.value = "Import Configuration - Error with IPV6 gateway in the configuration file. Please check and retry importing.";
                                                break;

                                            default:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_FAIL";
                                                _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        goto SupportCMDCatch;
                                    }
                                    // The scan stops at the first zero byte, but only j == 0
                                    // changes the outcome. A gateway whose first byte is zero is
                                    // stored as an empty string, and any other is formatted from
                                    // all 16 bytes by IPAddress, e.g. bytes starting 0xfe, 0x80
                                    // and ending 0x01 give "fe80::1".
                                    int j = 0;
                                    for (j = 0; j < 16; j++)
                                    {
                                        if (gatewayV6[j] == 0x00)
                                            break;
                                    }
                                    networkSetting.ipv6Configuration.gateway = (j != 0) ? new System.Net.IPAddress(gatewayV6).ToString() : "";
                                }
                            }

                            // The IPv4 address to restore is one of the two pseudo addresses in
                            // ds_info, selected by FLAG_PseudoIP_Index1st in from_ip_flag; the
                            // same flag later selects mac2 or mac after the restart.
                            if ((DsList.OneInfoList[index].ds_info.from_ip_flag & Selmeria.Device.TPEInformation.DSCI.FLAG_PseudoIP_Index1st) != 0)
                            {
                                networkSetting.ipv4Configuration.ipAddress = DsList.OneInfoList[index].ds_info.pseudo_ip_addr2;
                            }
                            else
                            {
                                networkSetting.ipv4Configuration.ipAddress = DsList.OneInfoList[index].ds_info.pseudo_ip_addr;
                            }

                        }

                        uint ModelFlag;
                        ModelFlag = DsIDMap.GetModelFlag(DsList.OneInfoList[index].suppInfo.dsinfo, DsList.OneInfoList[index].ds_info.apid, DsList.OneInfoList[index].ds_info.hwid);

                        if (((ModelFlag & Selmeria.Device.TPEInformation.DSCI.FLAG_SUP_MGate_MB3X80) == 0) &&
                            ((ModelFlag & Selmeria.Device.TPEInformation.DSCI.FLAG_SUP_MGate_AP) != 0))
                        {
                            ModelFlag = Selmeria.Device.TPEInformation.DSCI.FLAG_DEV_MGate_Series;
                        }

                        

                        if (DsList.OneInfoList[index].suppInfo.supp_stat == (int)Dsci.DSCLIB_SUPP_STAT.DSCLIB_CONN_BUF)
                        {
                            int buffCap = 0;
                            Selmeria.Device.TPEInformation.DSCI.GetDSBuffCap(DsList.OneInfoList[index].suppInfo.dsinfo, ref buffCap);

                            bool hasFolderUpdate = (buffCap & Selmeria.Device.TPEInformation.DSCI.BUFF_CAP_FOLDER) != 0;
                            bool hasImageUpdate = (buffCap & Selmeria.Device.TPEInformation.DSCI.BUFF_CAP_IMAGE) != 0;
                            
                        }
                            // Entries with is_mgate nonzero and is_mgate_mos zero first check the
                            // file header. When CheckMgateConfiguration returns 1 the file goes
                            // through dsc_MGate_PutFile, otherwise through UpgradeConfig. Every
                            // other device goes straight to UpgradeConfig.
                            if (DsList.OneInfoList[index].is_mgate != 0 && DsList.OneInfoList[index].is_mgate_mos == 0)
                            {
                                {
                                    // Split MGate configuration
                                    // MGate mos no this operation
                                    if (CheckMgateConfiguration(fileName) == 1)                           
                                    {
                                        ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_MGate_PutFile(DsList.OneInfoList[index].ds_handle, fileName);
                                        if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                        {
                                            // Upload errors add DSC_FOPEN_ERR, DSC_NO_FLASH,
                                            // DSC_CONFIG_TYPE_ERR and DSC_NOT_LOGIN to the usual
                                            // mapping; the same table is repeated for both
                                            // UpgradeConfig calls below.
                                            switch (ReturnCode)
                                            {
                                                case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_TOUT";
                                                    _operationStatusList[i].message.value = "Import Configuration - Session timeout. Please retry.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_SOCKET:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_SOCKET";
                                                    _operationStatusList[i].message.value = "Import Configuration - Unable to connect. Please check the network.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_PARAM:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_PARAM";
                                                    _operationStatusList[i].message.value = "Import Configuration - Input value does not comply. Please check and retry.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_FOPEN_ERR:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FOPEN";
                                                    _operationStatusList[i].message.value = "Import Configuration - Selected file cannot be opened.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_NO_FLASH:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FLASH_LEN";
                                                    _operationStatusList[i].message.value = "Import Configuration - Not enough space on the device.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_CONFIG_TYPE_ERR:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FILE_FORMAT";
                                                    _operationStatusList[i].message.value = "Import Configuration - File format is incorrect.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_NOT_LOGIN:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_NOT_LOGIN";
                                                    _operationStatusList[i].message.value = "Import Configuration - You have not logged in or the login session timeout. ";
                                                    break;

                                                default:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FAIL";
                                                    _operationStatusList[i].message.value = "Import Configuration - Unknown error occured. Please retry.";
                                                    break;
                                            }
                                            goto SupportCMDCatch;
                                        }
                                    }
                                    else
                                    {
                                        // UpgradeConfig also updates the static CfgTimeout when
                                        // the device has a CfgTout value, which changes how
                                        // BGW_WebSocket paces progress for the whole batch.
                                        ReturnCode = UpgradeConfig(index, fileName);
                                        if (ReturnCode != (int)DSC_ERROR.DSC_OK)
                                        {
                                            switch (ReturnCode)
                                            {
                                                case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_TOUT";
                                                    _operationStatusList[i].message.value = "Import Configuration - Session timeout. Please retry.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_SOCKET:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_SOCKET";
                                                    _operationStatusList[i].message.value = "Import Configuration - Unable to connect. Please check the network.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_PARAM:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_PARAM";
                                                    _operationStatusList[i].message.value = "Import Configuration - Input value does not comply. Please check and retry.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_FOPEN_ERR:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FOPEN";
                                                    _operationStatusList[i].message.value = "Import Configuration - Selected file cannot be opened.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_NO_FLASH:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FLASH_LEN";
                                                    _operationStatusList[i].message.value = "Import Configuration - Not enough space on the device.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_CONFIG_TYPE_ERR:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FILE_FORMAT";
                                                    _operationStatusList[i].message.value = "Import Configuration - File format is incorrect.";
                                                    break;

                                                case (int)DSC_ERROR.DSC_NOT_LOGIN:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_NOT_LOGIN";
                                                    _operationStatusList[i].message.value = "Import Configuration - You have not logged in or the login session timeout. ";
                                                    break;

                                                default:
                                                    _operationStatusList[i].status = "failed";
                                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FAIL";
                                                    _operationStatusList[i].message.value = "Import Configuration - Unknown error occured. Please retry.";
                                                    break;
                                            }
                                            goto SupportCMDCatch;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ReturnCode = UpgradeConfig(index, fileName);
                                if (ReturnCode != (int)DSC_ERROR.DSC_OK)
                                {
                                    switch (ReturnCode)
                                    {
                                        case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_TOUT";
                                            _operationStatusList[i].message.value = "Import Configuration - Session timeout. Please retry.";
                                            break;

                                        case (int)DSC_ERROR.DSC_SOCKET:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_SOCKET";
                                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect. Please check the network.";
                                            break;

                                        case (int)DSC_ERROR.DSC_PARAM:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_PARAM";
                                            _operationStatusList[i].message.value = "Import Configuration - Input value does not comply. Please check and retry.";
                                            break;

                                        case (int)DSC_ERROR.DSC_FOPEN_ERR:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FOPEN";
                                            _operationStatusList[i].message.value = "Import Configuration - Selected file cannot be opened.";
                                            break;

                                        case (int)DSC_ERROR.DSC_NO_FLASH:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FLASH_LEN";
                                            _operationStatusList[i].message.value = "Import Configuration - Not enough space on the device.";
                                            break;

                                        case (int)DSC_ERROR.DSC_CONFIG_TYPE_ERR:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FILE_FORMAT";
                                            _operationStatusList[i].message.value = "Import Configuration - File format is incorrect.";
                                            break;

                                        case (int)DSC_ERROR.DSC_NOT_LOGIN:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_NOT_LOGIN";
                                            _operationStatusList[i].message.value = "Import Configuration - You have not logged in or the login session timeout. ";
                                            break;

                                        default:
                                            _operationStatusList[i].status = "failed";
                                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FAIL";
                                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured. Please retry.";
                                            break;
                                    }
                                    goto SupportCMDCatch;
                                }
                            }
                        // Restore order is IPv4 address, netmask, gateway, then the static IPv4
                        // option, followed by IPv6 address, prefix and gateway when IPv6 is
                        // supported. A failure stops the sequence at that step: settings already
                        // written stay, and the device is neither saved nor restarted by this
                        // worker.
                        if (KeepNetworkSetting == true)
                        {
                            // The address written is the pseudo address selected above, not the
                            // address the caller used to find the device.
                            ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetIP(DsList.OneInfoList[index].ds_handle, 255, networkSetting.ipv4Configuration.ipAddress);
                            if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                            {
                                switch (ReturnCode)
                                {
                                    case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_TOUT";
                                        _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;

                                    case (int)DSC_ERROR.DSC_SOCKET:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_SOCKET";
                                        _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;

                                    case (int)DSC_ERROR.DSC_PARAM:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_PARAM";
                                        _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 address in the configuration file. Please check and retry importing.";
                                        break;

                                    default:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_FAIL";
                                        _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;
                                }
                                goto SupportCMDCatch;
                            }

                            ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetNetmask(DsList.OneInfoList[index].ds_handle, 255, networkSetting.ipv4Configuration.netmask);
                            if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                            {
                                switch (ReturnCode)
                                {
                                    case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_TOUT";
                                        _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                        break;
                                    case (int)DSC_ERROR.DSC_SOCKET:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_SOCKET";
                                        _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                        break;

                                    case (int)DSC_ERROR.DSC_PARAM:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_PARAM";
                                        _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 netmask in the configuration file. Please check and retry importing.";
                                        break;

                                    default:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_NETMASK_FAIL";
                                        _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;
                                }
                                goto SupportCMDCatch;
                            }
                            ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetGateway(DsList.OneInfoList[index].ds_handle, 255, networkSetting.ipv4Configuration.gateway);
                            if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                            {
                                switch (ReturnCode)
                                {
                                    case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_TOUT";
                                        _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                        break;
                                    case (int)DSC_ERROR.DSC_SOCKET:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_SOCKET";
                                        _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                        break;

                                    case (int)DSC_ERROR.DSC_PARAM:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_PARAM";
                                        _operationStatusList[i].message.value = "Import Configuration - Error with IPV4 gateway in the configuration file. Please check and retry importing.";
                                        break;

                                    default:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV4_GATEWAY_FAIL";
                                        _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;
                                }
                                goto SupportCMDCatch;
                            }
                            ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetIPConfig(DsList.OneInfoList[index].ds_handle, 255, networkSetting.ipv4Configuration.ipConfigOption);
                            if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                            {
                                switch (ReturnCode)
                                {
                                    case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPConfig_TOUT";
                                        _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;
                                    case (int)DSC_ERROR.DSC_SOCKET:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPConfig_SOCKET";
                                        _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check the IP configuration in device before processing further.";
                                        break;

                                    case (int)DSC_ERROR.DSC_PARAM:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPConfig_PARAM";
                                        _operationStatusList[i].message.value = "Import Configuration - Error in IPV4 config option in the configuration file. Please check and retry importing.";
                                        break;

                                    default:
                                        _operationStatusList[i].status = "failed";
                                        _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPConfig_FAIL";
                                        _operationStatusList[i].message.value = "Import Configuration - Unknown error occurred while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                        break;
                                }
                                goto SupportCMDCatch;
                            }
                            if (DsList.OneInfoList[index].support_ipv6)
                            {
                                // Runs only when an IPv6 address string is present.
                                // IPAddress.Parse throws FormatException for malformed text,
                                // including an empty gateway string, and the outer catch then logs
                                // it without setting e.Result.
                                if (networkSetting.ipv6Configuration.ipAddress != null)
                                {
                                    byte[] addrV6 = IPAddress.Parse(networkSetting.ipv6Configuration.ipAddress).GetAddressBytes();
                                    ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetIP_V6(DsList.OneInfoList[index].ds_handle, 255, addrV6);
                                    if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                    {
                                        switch (ReturnCode)
                                        {
                                            case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_TOUT";
                                                _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_SOCKET:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_SOCKET";
                                                _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_PARAM:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PARAM";
                                                _operationStatusList[i].message.value = "Import Configuration - Error with IPV6 address in the configuration file. Please check and retry importing," ;
                                                break;

                                            default:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_FAIL";
                                                _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        goto SupportCMDCatch;
                                    }
                                    var _prefix = BinaryPrimitives.ReverseEndianness(networkSetting.ipv6Configuration.prefix);
                                    ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetPrefix_V6(DsList.OneInfoList[index].ds_handle, 255, _prefix);
                                    if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                    {
                                        switch (ReturnCode)
                                        {
                                            case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_TOUT";
                                                _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_SOCKET:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_SOCKET";
                                                _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_PARAM:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_PARAM";
                                                _operationStatusList[i].message.value = "Import Configuration - Error with IPV6 prefix in the configuration file. Please check and retry importing.";
                                                break;

                                            default:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_PREFIX_FAIL";
                                                _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP.  Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        goto SupportCMDCatch;
                                    }

                                    byte[] gatewayV6 = IPAddress.Parse(networkSetting.ipv6Configuration.gateway).GetAddressBytes();
                                    ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SetGateway_V6(DsList.OneInfoList[index].ds_handle, 255, gatewayV6);
                                    if (ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                    {
                                        switch (ReturnCode)
                                        {
                                            case (int)DSC_ERROR.DSC_SOCKET_TOUT:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_TOUT";
                                                _operationStatusList[i].message.value = "Import Configuration - Session timeout while performing Keep IP. Please check IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_SOCKET:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_SOCKET";
                                                _operationStatusList[i].message.value = "Import Configuration - Unable to connect while performing Keep IP. Please check  IP configuration in device before processing further.";
                                                break;

                                            case (int)DSC_ERROR.DSC_PARAM:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_PARAM";
                                                _operationStatusList[i].message.value = "Import Configuration - Error with IPV6 gateway in the configuration file. Please check and retry importing.";
                                                break;

                                            default:
                                                _operationStatusList[i].status = "failed";
                                                _operationStatusList[i].message.key = "CMD_CONFIGURATION_IPV6_GATEWAY_FAIL";
                                                _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while performing Keep IP. Please check the IP configuration in device before processing further.";
                                                break;
                                        }
                                        goto SupportCMDCatch;
                                    }
                                }
                            }
                        }                     
                        
                        #region save and restart
                        // Save-and-restart is followed by an immediate logout, and needLogout is
                        // cleared so SupportCMDCatch does not log out a second time.
                        ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_SaveAndRestart(DsList.OneInfoList[index].ds_handle);
                        Selmeria.Device.TPEInformation.DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                        needLogout = false;
                        if (ReturnCode == (int)DSC_ERROR.DSC_OK)
                        {
                            var mountCurrentMac = new byte[6];
                            // CurrentMac is the static MAC text enumsearchproc compares against,
                            // while mountCurrentMac holds the raw bytes passed to the net-entry
                            // calls below.
                            if ((DsList.OneInfoList[index].ds_info.from_ip_flag & Selmeria.Device.TPEInformation.DSCI.FLAG_PseudoIP_Index1st) != 0)
                            {
                                CurrentMac = Selmeria.Device.TPEInformation.DSCI.BYTEtoMAC(DsList.OneInfoList[index].ds_info.mac2);
                                mountCurrentMac = DsList.OneInfoList[index].ds_info.mac2;
                            }
                            else
                            {
                                CurrentMac = Selmeria.Device.TPEInformation.DSCI.BYTEtoMAC(DsList.OneInfoList[index].ds_info.mac);
                                mountCurrentMac = DsList.OneInfoList[index].ds_info.mac;
                            }

                            // Unless FLAG_DontUseNetMAC is set, DoSetIpNetEntry and
                            // DoSetIpForwardEntry are called before the wait with the device IP,
                            // its MAC and host_ip_addr. The matching delete calls with the same IP
                            // follow after it. unchecked((uint)-1L) is the value with all 32 bits
                            // set, 0xFFFFFFFF.
                            if ((DsList.OneInfoList[index].ds_info.flag & Selmeria.Device.TPEInformation.DSCI.FLAG_DontUseNetMAC) == 0)
                            {
                                Selmeria.Device.TPEInformation.DSCI.DoSetIpNetEntry(Selmeria.Device.TPEInformation.DSCI.IPStringToInt(networkSetting.DeviceAddress.ipAddress), mountCurrentMac, DsList.OneInfoList[index].ds_info.host_ip_addr);

                                Selmeria.Device.TPEInformation.DSCI.DoSetIpForwardEntry(Selmeria.Device.TPEInformation.DSCI.IPStringToInt(networkSetting.DeviceAddress.ipAddress), unchecked((uint)-1L), DsList.OneInfoList[index].ds_info.host_ip_addr, DsList.OneInfoList[index].ds_info.host_ip_addr, 1);
                            }

                            // Polls kernel info once a second, lowering the timeout to 12 for each
                            // call and restoring 15 afterwards. The loop ends at the first failed
                            // query or after 15 successful ones, so it takes at least one second.
                            int returnCode_0 = 0;
                            do
                            {
                                Thread.Sleep(1000);
                                Selmeria.Device.TPEInformation.DSCI.KERNELINFO kernelInfo = new Selmeria.Device.TPEInformation.DSCI.KERNELINFO();
                                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 12);
                                ReturnCode = (int)Selmeria.Device.TPEInformation.DSCI.dsc_GetKernelInfo(DsList.OneInfoList[index].ds_handle, ref kernelInfo);
                                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);
                                if( ReturnCode != (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK)
                                {
                                    break;
                                }
                                returnCode_0++;
                            } while (returnCode_0 < 15);

                            FindMatchDevice = false;

                            // PROCESS_90 is sent as a separate running update; the succeed values
                            // written next reach the receiver in a later callback, such as
                            // BGW_WebSocket's closing "complete" one.
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_PROCESS_90";
                            _setCallBack("JOB_STATUS", "running", _operationStatusList);

                            _operationStatusList[i].status = "succeed";
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_OK";
                            _operationStatusList[i].message.value = "Import Configuration - Succeeded.";                           

                            if ((DsList.OneInfoList[index].ds_info.flag & Selmeria.Device.TPEInformation.DSCI.FLAG_DontUseNetMAC) == 0)
                            {
                                Selmeria.Device.TPEInformation.DSCI.DoDeleteIpForwardEntry(Selmeria.Device.TPEInformation.DSCI.IPStringToInt(networkSetting.DeviceAddress.ipAddress));
                                Selmeria.Device.TPEInformation.DSCI.DoDeleteIpNetEntry(Selmeria.Device.TPEInformation.DSCI.IPStringToInt(networkSetting.DeviceAddress.ipAddress), DsList.OneInfoList[index].ds_info.host_ip_addr, mountCurrentMac);
                            }
                        }
                        else if (ReturnCode == (int)DSC_ERROR.DSC_SOCKET)
                        {
                            _operationStatusList[i].status = "failed";
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_RESTART_SOCKET";
                            _operationStatusList[i].message.value = "Import Configuration - Unable to connect while trying to restart. Please restart the device manually.";
                        }
                        else if (ReturnCode == (int)DSC_ERROR.DSC_SOCKET_TOUT)
                        {
                            _operationStatusList[i].status = "failed";
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_RESTART_TOUT";
                            _operationStatusList[i].message.value = "Import Configuration - Session timeout while trying to restart. Please restart the device manually. ";
                        }
                        else
                        {
                            _operationStatusList[i].status = "failed";
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_RESTART_FAIL";
                            _operationStatusList[i].message.value = "Import Configuration - Unknown error occured while trying to restart. Please restart the device manually.";
                        }
                        #endregion
                        break;

                    // The SDSCI path imports through sdsc_ImportConfig with 0 as the third
                    // argument when network settings are kept and 1 otherwise. A failed login is
                    // only logged, so the import call is still attempted.
                    case (int)DsList.DsciVersion.DSCI_SVR:
                        int returnCode_1;
                        Selmeria.Device.TPEInformation.SDSCI.LOGIN Login = new Selmeria.Device.TPEInformation.SDSCI.LOGIN();
                        Selmeria.Device.TPEInformation.SDSCI.LOGIN_RESPONSE login_response = new Selmeria.Device.TPEInformation.SDSCI.LOGIN_RESPONSE();
                        Login.username = DsList.OneInfoList[index].userName;
                        Login.password = DsList.OneInfoList[index].password;

                        returnCode_1 = Selmeria.Device.TPEInformation.SDSCI.sdsc_Login(DsList.OneInfoList[index].ds_handle, Login, out login_response);
                        if (returnCode_1 != (int)Selmeria.Device.TPEInformation.SDSCI.DSC_ERROR.DSC_OK)
                        {
                            Console.WriteLine("sdsc_Login failed returnCode = {0}", returnCode_1);
                        }

                        Selmeria.Device.TPEInformation.SDSCI.IMPORT_CONFIG_RESPONSE import_config_response = new Selmeria.Device.TPEInformation.SDSCI.IMPORT_CONFIG_RESPONSE();
                        if (KeepNetworkSetting == true)
                        {
                            returnCode_1 = Selmeria.Device.TPEInformation.SDSCI.sdsc_ImportConfig(DsList.OneInfoList[index].ds_handle, fileName, 0, out import_config_response);
                        }
                        else
                        {
                            returnCode_1 = Selmeria.Device.TPEInformation.SDSCI.sdsc_ImportConfig(DsList.OneInfoList[index].ds_handle, fileName, 1, out import_config_response);
                        }
                        
                        if (returnCode_1 != (int)Selmeria.Device.TPEInformation.SDSCI.DSC_ERROR.DSC_OK)
                        {
                            switch (returnCode_1)
                            {
                                // SDSCI has its own error enumeration, so this table maps
                                // different codes than the DSCI ones; DSC_XML_WRITE is reported to
                                // the user as the feature being unsupported.
                                case (int)SDSCI.DSC_ERROR.DSC_XML_WRITE:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_REQUEST";
                                    _operationStatusList[i].message.value = "Import Configuration - The device does not support the feature.";
                                    break;

                                case (int)SDSCI.DSC_ERROR.DSC_LIB_INIT:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_LIB_INIT";
                                    _operationStatusList[i].message.value = "Import Configuration - Unable to import configuration. Please retry.";
                                    break;

                                case (int)SDSCI.DSC_ERROR.DSC_LIB_PERFORM:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_LIB_PERFORM";
                                    _operationStatusList[i].message.value = "Import Configuration - Unable to import configuration. Please retry.";
                                    break;

                                case (int)SDSCI.DSC_ERROR.DSC_PARAM:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_PARAM";
                                    _operationStatusList[i].message.value = "Import Configuration - Input value does not comply. Please check and retry.";
                                    break;

                                case (int)SDSCI.DSC_ERROR.DSC_NOT_LOGIN:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_NOT_LOGIN";
                                    _operationStatusList[i].message.value = "Import Configuration - You have not logged in or the login session timeout. ";
                                    break;

                                case (int)SDSCI.DSC_ERROR.DSC_PERMISSION:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_PERMISSION";
                                    _operationStatusList[i].message.value = "Import Configuration - Insufficient permission.";
                                    break;

                                default:
                                    _operationStatusList[i].status = "failed";
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_IMPORT_CONFIG_FAIL";
                                    _operationStatusList[i].message.value = "Import Configuration - Unknown error occured. Please retry.";
                                    break;
                            }
                            goto SupportCMDCatch;
                        }

                        {
                            // AP Sleep for import configuration
                            int returnCode_2 = 0;
                            // Progress polls sdsc_GetLoginInfo each second: polls 1 and 2 set
                            // PROCESS_25, polls 3 to 6 PROCESS_50, and poll 7 on PROCESS_75. A
                            // callback goes out only when the key changes, and the loop ends at
                            // the first failed poll or after 15 successful ones.
                            string lastStatus = "";
                            do
                            {
                                Thread.Sleep(1000);
                                SDSCI.LOGIN_PAGE loginPage = new Selmeria.Device.TPEInformation.SDSCI.LOGIN_PAGE()
                                {
                                    login_message = "",
                                    server_name = ""
                                };
                                returnCode_1 = SDSCI.sdsc_GetLoginInfo(DsList.OneInfoList[index].ds_handle, ref loginPage);
                                if (returnCode_1 != (int)SDSCI.DSC_ERROR.DSC_OK)
                                {
                                    break;
                                }
                                returnCode_2++;

                                if (returnCode_2 < 3)
                                {
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_PROCESS_25";
                                }
                                else if (returnCode_2 < 7)
                                {
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_PROCESS_50";
                                }
                                else
                                {
                                    _operationStatusList[i].message.key = "CMD_CONFIGURATION_PROCESS_75";
                                }
                                if (_operationStatusList[i].message.key != lastStatus)
                                {
                                    _setCallBack("JOB_STATUS", "running", _operationStatusList);
                                    lastStatus = _operationStatusList[i].message.key;
                                }
                                
                            } while (returnCode_2 < 15);

                            // After polling, PROCESS_90 is sent and the worker sleeps a fixed 13
                            // seconds before marking success. An SDSCI import therefore takes at
                            // least 14 seconds after the upload returns, and success is set
                            // whichever way the poll loop ended.
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_PROCESS_90";
                            _setCallBack("JOB_STATUS", "running", _operationStatusList);
                            Thread.Sleep(13000);
                            FindMatchDevice = false;
                            _operationStatusList[i].status = "succeed";
                            _operationStatusList[i].message.key = "CMD_CONFIGURATION_OK";
                            _operationStatusList[i].message.value = "Import Configuration - Succeeded.";
                        }
                        break;

                    // An unsupported type returns before the label, so no logout happens, e.Result
                    // stays unset and the status entry remains "running".
                    default:
                        Console.WriteLine("Not support dsci_type");
                        return;
                }
            // Every goto in the switch lands here, as does falling out of a completed case;
            // reaching this label is what reports index to the completion handler.
            SupportCMDCatch:
                if (needLogout)
                    Selmeria.Device.TPEInformation.DSCI.dsc_Logout(DsList.OneInfoList[index].ds_handle);
                e.Result = index;
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; e.Result is not set, so this index's finish flag
                // stays false and BGW_WebSocket waits out its full limit for it.
                Setting.logger.LogEvent("BGW_ImportIDDConfiguration Error : {0}", ex);
            }
        }

        /// <summary>
        /// Enumeration callback for DSCI device records. It copies the native DS_INFO at ptr into a
        /// managed struct and, when its MAC text from BYTEtoMAC equals CurrentMac, sets
        /// FindMatchDevice and returns 0; every other record returns 1. Marshal.PtrToStructure
        /// returns null for a zero pointer, which the null check covers.
        /// </summary>
        private readonly DSCI.WNDENUMSEARCHPROC enumsearchproc = new DSCI.WNDENUMSEARCHPROC((ptr) =>
        {
            DSCI.DS_INFO? info = (DSCI.DS_INFO?)Marshal.PtrToStructure(ptr, typeof(DSCI.DS_INFO));
            DsList.DsOneInfo one_info = new DsList.DsOneInfo();

            if (info != null && CurrentMac == Selmeria.Device.TPEInformation.DSCI.BYTEtoMAC(info.Value.mac))
            {
                FindMatchDevice = true;
                return 0;
            }
            return 1;
        });

        /// <summary>
        /// SDSCI counterpart: it logs each record's MAC, marks the first FindMatchDeviceList entry
        /// with the same MAC text and returns 0 for it, else 1. foreach over the static list throws
        /// InvalidOperationException if the list is changed while a callback runs.
        /// </summary>
        private readonly SDSCI.WNDSDSCENUMSEARCHPROC enumsearchprocSdsci = new SDSCI.WNDSDSCENUMSEARCHPROC((ptr) =>
        {
            SDSCI.SDS_INFO? info = (SDSCI.SDS_INFO?)Marshal.PtrToStructure(ptr, typeof(SDSCI.SDS_INFO));
            

            if (info != null)
            {
                Console.WriteLine("mac = {0}", DSCI.BYTEtoMAC(info.Value.mac));

                foreach (FindDeviceByMac oneDevice in FindMatchDeviceList)
                {
                    if (oneDevice.Mac == DSCI.BYTEtoMAC(info.Value.mac))
                    {
                        oneDevice.FindMatchDevice = true;
                        return 0;
                    }
                }                
            }
            return 1;
        });

        /// <summary>
        /// Reads at most the first 26 bytes of file_path, decodes them as ASCII and compares the
        /// string ordinally with MGATE_HEADER_DESC. Equality returns the numeric value of DSC_OK
        /// and anything else returns 0. A shorter file yields a shorter string, and a missing file
        /// makes File.OpenRead throw into the import worker's catch.
        /// </summary>
        private static int CheckMgateConfiguration(string file_path)
        {
            int ReturnValue;
            byte[] ReadBytes = new byte[26];
            string MgateHeader = "";
            using (FileStream fs = File.OpenRead(file_path))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    ReadBytes = reader.ReadBytes(ReadBytes.Length);

                    MgateHeader = System.Text.Encoding.ASCII.GetString(ReadBytes);
                }
            }

            if (String.Equals(MgateHeader, MGATE_HEADER_DESC))
            {
                ReturnValue = (int)Selmeria.Device.TPEInformation.DSCI.DSC_ERROR.DSC_OK;
            }
            else
            {
                ReturnValue = 0;
            }

            return ReturnValue;
        }


        /// <summary>
        /// Uploads fileName with dsc_UpdateConfig under a timeout taken from CfgTout (divided by
        /// 1000, default 15) and restores 15 afterwards, returning the library code unchanged. When
        /// CfgTout is present it also stores that value in the static CfgTimeout. Without it,
        /// CfgTimeout keeps whatever an earlier call left.
        /// </summary>
        private static int UpgradeConfig(int index, string fileName)
        {
            string CfgTout = "";
            Selmeria.Device.TPEInformation.DSCI.GetDSBuff(DsList.OneInfoList[index].suppInfo.dsinfo, "CfgTout", ref CfgTout);
            if (CfgTout != "")
            {
                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, int.Parse(CfgTout) / 1000);
                CfgTimeout = int.Parse(CfgTout) / 1000;
            }
            else
            {
                Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);
            }

            int ReturnCode = Selmeria.Device.TPEInformation.DSCI.dsc_UpdateConfig(DsList.OneInfoList[index].ds_handle, fileName);

            Selmeria.Device.TPEInformation.DSCI.dsc_LibSetTimeout(DsList.OneInfoList[index].ds_handle, 1000, 15);

            return ReturnCode;
        }

        /// <summary>
        /// Progress reporter for an import batch. It spins until every worker has added its status,
        /// then walks the batch in request order. For each device it waits for the finish flag for
        /// at most CfgTimeout + RestartTimeout seconds and, for DSCI devices, raises the progress
        /// key from elapsed time. It ends with a "complete" callback whether devices finished or
        /// timed out.
        /// </summary>
        public void BGW_WebSocket(object sender, DoWorkEventArgs e)
        {
            // Each import worker appends its status before doing anything else, so the counts
            // match once all workers have begun.
            while (_operationStatusList.Count != SettingDsOneInfomationList.Count)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            _setCallBack("JOB_STATUS", "running", _operationStatusList);
            for (int i = 0; i < SettingDsOneInfomationList.Count; i++)
            {
                int timer = 0;
                string lastStatus = "";
                // Status entries are in worker-arrival order, so this device's entry is found by
                // mapping each status's address back to a DsList index. FindIndex returns -1 when
                // nothing matches, and indexing with -1 then throws into the catch below, which
                // ends the loop over devices.
                int s = _operationStatusList.FindIndex(st => DsList.GetIndexByDeviceAddress(new IDDDeviceAddress() { ipAddress = st.ipAddress, macAddress = st.macAddress }) == SettingDsOneInfomationList[i]);
                try
                {
                    while (!DsList.OneInfoList[SettingDsOneInfomationList[i]].isBackgroundWorkerFinish)
                    {
                        Thread.Sleep(1000);
                        timer++;
                        Console.WriteLine("timer = {0}, CfgTimeout = {1}", timer, CfgTimeout);
                        // timer restarts at 0 for each device, so the total wait grows with the
                        // number of unfinished devices; two stalled devices take about 2 × 91
                        // seconds at the defaults.
                        if (timer > CfgTimeout + RestartTimeout || 
                            DsList.OneInfoList[SettingDsOneInfomationList[i]].isBackgroundWorkerFinish)
                        {
                            break;
                        }
                        // Only DSCI devices get time-based progress here; SDSCI workers set their
                        // own keys from their polling loop.
                        if (DsList.OneInfoList[SettingDsOneInfomationList[i]].suppInfo.dsci_type == 
                            (int)DsList.DsciVersion.DSCI)
                        {
                            if (_operationStatusList[s].message.key != 
                                "CMD_CONFIGURATION_PROCESS_90")
                            {
                                // Thresholds use integer division: with CfgTimeout 15 they are 11,
                                // 7 and 3, so the key becomes PROCESS_25 from second 4, PROCESS_50
                                // from second 8 and PROCESS_75 from second 12. Once a worker has
                                // set PROCESS_90, this code no longer changes the key.
                                if (timer > CfgTimeout * 3 / 4)
                                {
                                    _operationStatusList[s].message.key = 
                                        "CMD_CONFIGURATION_PROCESS_75";
                                }
                                else if (timer > CfgTimeout / 2)
                                {
                                    _operationStatusList[s].message.key = 
                                        "CMD_CONFIGURATION_PROCESS_50";
                                }
                                else if (timer > CfgTimeout / 4)
                                {
                                    _operationStatusList[s].message.key = 
                                        "CMD_CONFIGURATION_PROCESS_25";
                                }
                                // A callback is sent only when this device's key differs from the
                                // last one reported here, so each step is announced once.
                                if (_operationStatusList[s].message.key != lastStatus)
                                {
                                    _setCallBack("JOB_STATUS", "running", _operationStatusList);
                                    lastStatus = _operationStatusList[s].message.key;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("Unfinished but refresh the web...");
                    break;
                }                
            }
            // Sent even when the loop ended by timeout or exception, so "complete" does not mean
            // every device succeeded; each entry's own status says that.
            _setCallBack("JOB_STATUS", "complete", _operationStatusList);
        }
    }
}
