/*
 * Finds devices that advertise an mDNS service, turns each DNS answer into a device record, and
 * publishes the new ones to shared lists and a static callback. DNSSDscan builds the login values
 * and then takes one of two paths. It either hands the list to the unlock routine, or, when
 * neither the passed list nor the loaded IP list has entries, it refreshes an IPv6 neighbour table
 * from netsh and runs DNSSD_ScanLockDevice once per configured retry. Each pass starts a multicast
 * service, chains PTR, SRV, A and AAAA queries from discovery events, and builds devices inside an
 * answer handler. It then sleeps for the timeout and filters and merges what it collected in its
 * finally block. The neighbour table supplies the interface index attached to each new IPv6
 * device.
 */
using Makaretu.Dns;
using Selmeria.Device.Job;
using Selmeria.Utility;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace Selmeria.Device.Scanning
{
    /// <summary>
    /// Runs mDNS discovery of "_selmeria._tcp" devices, merges results into shared lists in
    /// Setting, and maps IPv6 neighbours to adapter indexes.
    /// </summary>
    public class MDNSUCO
    {
        private static readonly object LockScan = new object();
        /// <summary>
        /// Serializes the AnswerReceived handler, so concurrent answers do not interleave their
        /// reads and writes of the shared device list.
        /// </summary>
        private static readonly object LockAddHost = new object();
        /// <summary>
        /// Sent as the action argument of every callback raised from DNSSD_ScanLockDevice.
        /// </summary>
        static string actionString = "scan";

        /// <summary>
        /// Cleared when DNSSDscan starts, and set again at the end of every scan pass's finally
        /// block and after the retry loop.
        /// </summary>
        public static bool mdnsScan_End = false;
        /// <summary>
        /// Set by InitScanValue when either the passed device list or
        /// Job.Setting._scanLock_LoadIPList has entries. While it is true, the non-unlock path of
        /// DNSSDscan runs no mDNS scan.
        /// </summary>
        private bool _withIP;
        public delegate bool FindDeviceCallBackIdx(List<AbstractDeviceInfo> oneInfoList, string action, int stat, int wsidx);

        /// <summary>
        /// Invoked once at the end of each scan pass with that pass's new devices, status 1 and
        /// _MDNSUCO_wsidx. When it is null, no callback is raised.
        /// </summary>
        public static FindDeviceCallBackIdx _findDeviceCallBackIdx { get; set; }

        public static int _MDNSUCO_wsidx;

        /// <summary>
        /// Neighbour rows from the last netsh run. DNSSDscan refreshes them before the retry loop,
        /// and each pass reads them to fill interfaceIndex on new devices.
        /// </summary>
        private static List<NeighborInfo> _neighborInfoList = new List<NeighborInfo>() ;
        public MDNSUCO()
        {
        }

        /// <summary>
        /// Each DNSSD_ScanLockDevice call rebinds deviceInfoList to its filtered result, so the
        /// next retry starts from the devices already found. Every pass sleeps for the full
        /// timeout, so with ScanRetry 3 and 5000 ms the call blocks for at least 15 seconds. Any
        /// exception is logged and swallowed, which leaves mdnsScan_End false if it was thrown
        /// before the loop finished.
        /// </summary>
        public void DNSSDscan(ref List<DeviceInfo> deviceInfoList, string userName, string password, int timeout, bool _unlock)
        {
            mdnsScan_End = false;
            DeviceLogin deviceLogin = InitScanValue(deviceInfoList, userName, password, ref timeout);
            try {
                if (_unlock)
                {
                    deviceInfoList = MEMDeviceUCO.UnlockFunction(deviceInfoList, deviceLogin);
                }
                else
                {
                    Job.Setting._logger.LogEvent("++DNSSD_ScanLockDevice start++");
                    if(!_withIP)
                    {
                        _neighborInfoList = new List<NeighborInfo>();
                        // Runs netsh once per scan, before the retries, so every pass maps
                        // addresses against the same neighbour snapshot.
                        _neighborInfoList = GetIPv6RouteOutput();
                        Job.Setting._logger.LogEvent("_neighborInfoList" + _neighborInfoList.Count.ToString());
                        for (int _loop = 0; _loop < Job.Setting.ScanRetry; _loop++)
                        {
                            DNSSD_ScanLockDevice(ref deviceInfoList, ref timeout);
                        }
                        mdnsScan_End = true;
                    }
                    Job.Setting._logger.LogEvent("++DNSSD_ScanLockDevice end++");
                }

            }
            catch (Exception ex)
            {
                Job.Setting._logger.LogEvent("Scan device: Unknown Error : {0}", ex);
            }
        }

        /// <summary>
        /// Returns the login object used by the unlock path and decides the scan mode through
        /// _withIP.
        /// </summary>
        private DeviceLogin InitScanValue(List<DeviceInfo> deviceInfoList, string userName, string password, ref int timeout)
        {
            // A timeout of 0 means the default from Job.Setting.ScanMilliSeconds. The change goes back
            // to the caller through ref.
            if (timeout == 0)
            {
                timeout = Job.Setting.ScanMilliSeconds;
            }
            DeviceLogin newDeviceLogin = new DeviceLogin();
            newDeviceLogin.name = userName;
            newDeviceLogin.password = password;
            newDeviceLogin.acceptEULA = true;
            // Either source of addresses switches the scan to list mode. The returned login always
            // has acceptEULA set to true.
            if (deviceInfoList.Count != 0 || Job.Setting._scanLock_LoadIPList.Count != 0) { _withIP = true; }
            else
            {
                deviceInfoList.Clear();
            }
            // Forces a full collection and blocks this thread until pending finalizers have run.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            return newDeviceLogin;

        }

        /// <summary>
        /// One discovery pass. newdeviceInfoList refers to the same list object the caller passed,
        /// so devices from earlier passes take part in the duplicate checks below. The handlers are
        /// wired before Start, and the finally block publishes whatever was collected even if Start
        /// or the query throws.
        /// </summary>
        public static void DNSSD_ScanLockDevice(ref List<DeviceInfo> deviceInfoList, ref int timeout)
        {
            Job.Setting._logger.LogEvent("DNSSD_ScanLockDevice start " );

            //DNSSD mdns dll will start the new thread, so it not will stuck

            List<DeviceInfo> newdeviceInfoList = deviceInfoList;
            // Create a service discovery instance
            string service = "_selmeria._tcp";
            var mdns = new MulticastService();
            var sd = new ServiceDiscovery(mdns);

            // When a service instance is discovered, query the service instance
            sd.ServiceDiscovered += (s, serviceName) =>
            {
                // Each discovered service name is queried for its PTR records, the first step of
                // the query chain.
                mdns.SendQuery(serviceName, type: DnsType.PTR);
            };

            // When the service endpoint is discovered, query the records
            sd.ServiceInstanceDiscovered += (s, e) =>
            {
                // Each instance is asked for its SRV record (target and port) and its A and AAAA
                // records (addresses). The replies arrive through AnswerReceived below.
                mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
                mdns.SendQuery(e.ServiceInstanceName, type: DnsType.A);
                mdns.SendQuery(e.ServiceInstanceName, type: DnsType.AAAA);
            };

            // Every received mDNS answer reaches this handler, so it first checks that some
            // answer's canonical name contains the service type.
            mdns.AnswerReceived += (s, e) =>
            {
                lock (LockAddHost)
                {
                    DeviceInfo newDevice = new DeviceInfo();

                    var msg = e.Message;

                    // check if answer record has isRecord
                    if (msg.Answers.Any(q => q.CanonicalName.ToString().Contains(service)))
                    {
                        // lockStatus is set only when no known device has a modelName equal to the
                        // first answer's name. Otherwise it keeps its default.
                        if (!newdeviceInfoList.Any(existingDevice => existingDevice.modelName.Equals(msg.Answers[0].Name.ToString())))
                        {
                            newDevice.lockStatus = true;
                        }

                        // In the additional records, an address containing ':' is taken as IPv6
                        // and also becomes ipAddress. One containing '.' fills only ipv4Address.
                        foreach (var record in msg.AdditionalRecords.OfType<AddressRecord>())
                        {
                            if (record.Address.ToString().Contains(":")) { newDevice.ipv6Address = record.Address.ToString(); newDevice.ipAddress = record.Address.ToString(); }
                            else if (record.Address.ToString().Contains(".")) { newDevice.ipv4Address = record.Address.ToString(); }
                        }

                        foreach (var record in e.Message.Answers.OfType<AddressRecord>())
                        {
                            if (record.Address.ToString().Contains(":")) { newDevice.ipv6Address = record.Address.ToString(); newDevice.ipAddress = record.Address.ToString(); }
                            else if (record.Address.ToString().Contains(".")) { newDevice.ipv4Address = record.Address.ToString(); if (newDevice.ipv6Address == null) { newDevice.ipAddress = newDevice.ipv4Address; } }

                        }
                       
                        // Whether the additional section carries any address decides where model,
                        // target and port are read from.
                        var enumerable = msg.AdditionalRecords.OfType<AddressRecord>();
                        
                        // no addtionalRecord
                        if (enumerable.Count() == 0) { 
                            // With no additional addresses, the device is flagged edge. The TXT
                            // answer's owner name gives the model and target, and the SRV answer
                            // gives only the port.
                            newDevice.edge = true;
                            foreach (var record in e.Message.Answers.OfType<TXTRecord>())
                            {
                                // Escaped '\032' sequences in the first label are replaced with
                                // spaces, and everything from the last '_' onward is dropped.
                                // Example: label My\032Device_A1B2 gives modelName "My Device". A
                                // null name gives an empty model.
                                string model = record?.Name?.Labels[0]?.ToString()?.Replace(@"\032", " ") ?? "";
                                int index = model.LastIndexOf('_');
                                string result;
                                if (index != -1)
                                {
                                    result = model.Substring(0, index);
                                }
                                else
                                {
                                    result = model;
                                }
                                newDevice.modelName = result;
                                // In this branch, target is the full TXT owner name, whereas the
                                // SRV branches take the SRV target host.
                                newDevice.target = record.Name.ToString();
                            }
                            foreach (var record in e.Message.Answers.OfType<SRVRecord>())
                            {
                               
                                newDevice.port = record.Port;
                            }
                        }
                        else
                        {
                            // Counted further down to detect that the additional section held no
                            // SRV record.
                            var isAddtionalRecord = msg.AdditionalRecords.OfType<SRVRecord>();
                            foreach (var record in msg.AdditionalRecords.OfType<SRVRecord>())
                            {
                                string model = record?.Name?.Labels[0]?.ToString()?.Replace(@"\032", " ") ?? "";
                                int index = model.LastIndexOf('_');
                                string result;
                                if (index != -1)
                                {
                                    result = model.Substring(0, index);
                                }
                                else
                                {
                                    result = model;
                                }
                                newDevice.modelName = result;
                                newDevice.target = record.Target.ToString();
                                newDevice.port = record.Port;
                            }

                            // Only the first TXT string is used, and the part after the first '='
                            // goes to GetMacString. Example: key=ABC passes ABC. Strings without
                            // '=' are skipped, and the last usable record wins.
                            foreach (var txtRecord in msg.AdditionalRecords.OfType<TXTRecord>())
                            {
                                if (txtRecord.Strings == null || txtRecord.Strings.Count == 0 || txtRecord.Strings[0] == null)
                                {
                                    continue;
                                }
                                var values = txtRecord.Strings[0].Split('=');
                                if (values.Length < 2)
                                {
                                    continue;
                                }
                                newDevice.macAddress = ScanDeviceUCO.GetMacString(values[1]);
                            }
                            // When there are additional addresses but no additional SRV, the SRV
                            // and TXT data are read from the answer section instead, with the same
                            // parsing as above.
                            if(isAddtionalRecord.Count() == 0)
                            {
                                foreach (var record in e.Message.Answers.OfType<SRVRecord>())
                                {
                                    string model = record?.Name?.Labels[0]?.ToString()?.Replace(@"\032", " ") ?? "";
                                    int index = model.LastIndexOf('_');
                                    string result;
                                    if (index != -1)
                                    {
                                        result = model.Substring(0, index);
                                    }
                                    else
                                    {
                                        result = model;
                                    }
                                    newDevice.modelName = result;
                                    newDevice.target = record.Target.ToString();
                                    newDevice.port = record.Port;
                                }

                                foreach (var txtRecord in msg.Answers.OfType<TXTRecord>())
                                {
                                    if (txtRecord.Strings == null || txtRecord.Strings.Count == 0 || txtRecord.Strings[0] == null)
                                    {
                                        continue;
                                    }
                                    var values = txtRecord.Strings[0].Split('=');
                                    if (values.Length < 2)
                                    {
                                        continue;
                                    }
                                    newDevice.macAddress = ScanDeviceUCO.GetMacString(values[1]);
                                }
                            }
                        }

                        // A device is considered only when it has a target and at least one
                        // address.
                        if (newDevice.target != null)
                        {
                            if (newDevice.ipv4Address != null || newDevice.ipv6Address != null)
                            {
                                int insertIndex = -1;
                                if (newdeviceInfoList.Count > 0)
                                {
                                    // Matching is by IPv6 first, then narrowed to a device with
                                    // the same target. If the IPv6 matches but the target differs,
                                    // the index becomes -1, the else branch finds the same IPv6
                                    // again, and the answer is neither added nor merged.
                                    insertIndex = newdeviceInfoList.FindIndex(existingDevice => existingDevice.ipv6Address != null && existingDevice.ipv6Address.Equals(newDevice.ipv6Address));
                                    if (insertIndex != -1)
                                    {
                                        insertIndex = newdeviceInfoList.FindIndex(existingDevice => existingDevice.target != null && existingDevice.target.Equals(newDevice.target));
                                    }
                                }
                                
                                if (insertIndex != -1)
                                {

                                        // An existing match is updated once, and only while it
                                        // lacks one address family. Setting update then blocks
                                        // later answers from changing it.
                                        if (!newdeviceInfoList[insertIndex].update && (newdeviceInfoList[insertIndex].ipv4Address == null || newdeviceInfoList[insertIndex].ipv6Address == null))
                                        {
                                        newdeviceInfoList[insertIndex].scanType = ScanType.mdns;
                                        newdeviceInfoList[insertIndex].mdns = true;
                                        newdeviceInfoList[insertIndex].update = true;
                                            if (newDevice.ipv4Address != null) { newdeviceInfoList[insertIndex].ipv4Address = newDevice.ipv4Address; }
                                            if (newDevice.ipv6Address != null)
                                            {
                                                newdeviceInfoList[insertIndex].ipv6Address = newDevice.ipv6Address; newdeviceInfoList[insertIndex].ipAddress = newDevice.ipv6Address;
                                            }
                                     

                                    }
                                   
                                }
                                else
                                {
                                    int insertNewIndex = -1;
                                    if (newdeviceInfoList.Count > 0)
                                    {
                                        // Both IPv6 values must be present, so an answer carrying
                                        // only IPv4 never matches here and is appended each time
                                        // it arrives.
                                        insertNewIndex = newdeviceInfoList.FindIndex(existingDevice => existingDevice.ipv6Address != null && newDevice.ipv6Address != null && existingDevice.ipv6Address.Equals(newDevice.ipv6Address));
                                    }
                                    if (insertNewIndex == -1)
                                    {
                                        // update is preset when both address families are known,
                                        // so later answers leave this entry unchanged.
                                        if (newDevice.ipv4Address != null && newDevice.ipv6Address != null) { newDevice.update = true; }
                                        newDevice.scanType = ScanType.mdns;
                                        newDevice.mdns = true;
                                        newdeviceInfoList.Add(newDevice);
                                    }
                                     
                                }
                           
                            }
                        }
                    }
                }
            };
            
            try
            {
                mdns.Start();
                sd.QueryServiceInstances(service);
                // Blocks the calling thread for the whole timeout while answers are handled on the
                // library's threads.
                System.Threading.Thread.Sleep(timeout);
            }
            catch (Exception ex)
            {
                Job.Setting._logger.LogEvent("DNSSD_Scan Stop"+ex.Message.ToString());
            }
            finally
            {
                // The ref parameter is rebound to a new list holding only devices with an
                // ipAddress. newdeviceInfoList still points at the caller's original list, which
                // is cleared further down.
                deviceInfoList = newdeviceInfoList.Where(device => device.ipAddress != null).ToList(); 
                // Collects the IPv6 addresses already stored as mdns entries in the platform list.
                // Devices with one of these addresses, or with no IPv6, are left out of
                // filteredList, so a later retry does not report the same devices again.
                HashSet<string> existingIpv6Addresses = new HashSet<string>(Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Where(d => !string.IsNullOrEmpty(d.ipv6Address) && d.scanType == ScanType.mdns).Select(d => d.ipv6Address));
                List<DeviceInfo> filteredList = deviceInfoList.Where(d => !string.IsNullOrEmpty(d.ipv6Address) && !existingIpv6Addresses.Contains(d.ipv6Address)).ToList();
                foreach (var newDevice in filteredList)
                {

                    // The platform entry is looked up by ipAddress. interfaceIndex comes from the
                    // first neighbour whose address is a substring of the device's ipAddress.
                    int existingDeviceIndex = Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.FindIndex(d => d.ipAddress == newDevice.ipAddress);
                    int chacheIndex = _neighborInfoList.FindIndex(neighbor => newDevice.ipAddress.Contains(neighbor.IPAddress));
                    if(chacheIndex != -1)
                    {
                        newDevice.interfaceIndex = _neighborInfoList[chacheIndex].InterfaceName;
                    }
                    if (existingDeviceIndex >= 0)
                    {
                        // A non-mdns entry at the same address is replaced by the new device but
                        // keeps its own interfaceIndex. Because the slot now holds newDevice
                        // itself, that restored index also appears in filteredList and in the
                        // callback.
                        if (Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex].scanType != ScanType.mdns)
                        {

                            int originalValue = Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex].interfaceIndex;
                            Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex] = newDevice;
                            Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex].interfaceIndex = originalValue;
                        }
                        // A zero index counts as unset and takes the neighbour-table value, which
                        // is itself 0 when no neighbour matched.
                        if (Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex].interfaceIndex == 0)
                        {
                            Job.Setting._scanLock_MDNSPlatformList.data.platformDevices[existingDeviceIndex].interfaceIndex = newDevice.interfaceIndex;
                        }
                    }
                    else
                    {
                        Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Add(newDevice);
                    }
                }

                // Every new device goes both to the shared callback list and to the registered
                // callback.
                Job.Setting._ScanCallBackDeviceList.AddRange(filteredList);

                List<AbstractDeviceInfo> oneInfoList = new List<AbstractDeviceInfo>();
                oneInfoList.AddRange(filteredList);
                _findDeviceCallBackIdx?.Invoke(oneInfoList, actionString, 1, _MDNSUCO_wsidx);
                // Empties the caller's original list object. The caller keeps the filtered list
                // assigned above.
                newdeviceInfoList.Clear();
                Job.Setting._logger.LogEvent("DNSSD_ScanLockDevice end " );
                mdnsScan_End = true;
                sd.Dispose();
                mdns.Stop();
            }
        }

        /// <summary>
        /// One parsed netsh row. InterfaceName holds the adapter index from the header line above
        /// the row, not a name.
        /// </summary>
        public class NeighborInfo {
            public int InterfaceName { get; set; }
            public string IPAddress { get; set; }
            public string MACAddress { get; set; }
            public string Type { get; set; }  // host, router, multiCast
        }
        /// <summary>
        /// Runs netsh and returns neighbour rows whose adapter index is resolved against
        /// Job.Setting._networkNameIndex.
        /// </summary>
        public static List<NeighborInfo> GetIPv6RouteOutput()
        {
            string netshCommand = "interface ipv6 show neighbor";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = netshCommand,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            var process = new System.Diagnostics.Process { StartInfo = startInfo };
            // Standard output is read to the end before WaitForExit, so the child process cannot
            // stall on a full output pipe while this thread waits.
            process.Start();

            List<NeighborInfo> neighborList = ParseRoutes(process.StandardOutput);
            process.WaitForExit();
            return neighborList;
        }
        /// <summary>
        /// Carries the adapter index from header lines down to the neighbour rows beneath them.
        /// Rows before any recognised header get index 0. currentName is only logged.
        /// </summary>
        private static List<NeighborInfo> ParseRoutes(StreamReader netshOutput)
        {
            string line;

            var neighborList = new List<NeighborInfo>();
            var reader = new StringReader(netshOutput.ReadToEnd());
            string currentName = string.Empty;
            int currentIndex = 0;

            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("---"))
                    continue;
                // If the index found in a line matches Job.Setting._networkNameIndex, it becomes
                // the current adapter. Example: "Interface 12: Ethernet" selects 12 when an
                // adapter with index 12 is known. An unknown index or -1 leaves the current
                // adapter in place.
                int lineIndex = ExtractIndexFromLine(line.Normalize(NormalizationForm.FormC));
                var foundAdapter = Job.Setting._networkNameIndex.FindIndex(adapter => (adapter.index == lineIndex));
                if (foundAdapter != -1)
                {
                    currentName = Job.Setting._networkNameIndex[foundAdapter].name;
                    currentIndex = Job.Setting._networkNameIndex[foundAdapter].index;
                    Job.Setting._logger.LogEvent("adapterName " + currentName + " index = " + currentIndex.ToString());

                }
                // A row is kept when it mentions fe80 or a configured MAC prefix, contains a '-',
                // and is not the all-zero MAC.
                if ((line.Contains("fe80") || Job.Setting.macPrefixes.Any(prefix => line.Contains(prefix))))
                {

                    if (!line.Contains("00-00-00-00-00-00") && line.Contains("-"))
                    {
                        // The row is split on runs of spaces into address, MAC and type. Rows with
                        // fewer than three columns are dropped.
                        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            neighborList.Add(new NeighborInfo
                            {
                                InterfaceName = currentIndex,
                                IPAddress = parts[0],
                                MACAddress = parts[1],
                                Type = parts[2]
                            });
                        }
                    }

                }

            }

            return neighborList;
        }
    

        /// <summary>
        /// Returns the first number that starts at a word boundary and is directly followed by a
        /// colon, or -1 if there is none. In "fe80::1" the digits follow letters, so there is no
        /// boundary and no match.
        /// </summary>
        private static int ExtractIndexFromLine(string line)
        {
            Match match = Regex.Match(line, @"\b(\d+):");
            if (!match.Success)
            {
                return -1; // If no match, the adapter is not found
            }

            return int.Parse(match.Groups[1].Value);
        }



    }
}
