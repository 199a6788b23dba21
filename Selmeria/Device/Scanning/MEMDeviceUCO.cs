/*
 * Unlocks scanned devices in parallel and keeps their SSH tunnels alive. UnlockFunction resets the
 * static state, and PrepareUnlock starts one BackgroundWorker per device running UnlockWork. Each
 * worker pings the device, opens SSH with the given login, and checks for a forced password change
 * or an edge install. It then forwards a local port to the device's agent port and logs in over
 * that tunnel through LoginAndGetDeviceInfo, adding the result to a static list under Lock.
 * ReSetTunnel rebuilds the SSH client and forward on the same bound port after a wait. Unlock
 * reruns the agent checks and login on an open shell. port_Exception handles a failing forward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Selmeria.Device.GeneralInformation;
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    /// <summary>
    /// The results list, counter, flags and worker list are static fields, so all workers of one
    /// run share them and each new run resets them first.
    /// </summary>
    public class MEMDeviceUCO
    {
        /// <summary>
        /// Held by workers when they take the next tunnel port from Setting._port and when they add
        /// to or count against newdeviceInfoList.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Raised once for each worker started and lowered when a worker finds its ipAddress
        /// already in the results. It is only written to the log.
        /// </summary>
        private static int deviceCount = 0;
        /// <summary>
        /// Collects each worker's device. PrepareUnlock replaces it with an empty list before
        /// starting workers and returns it when all are idle.
        /// </summary>
        private static List<Utility.DeviceInfo> newdeviceInfoList = new List<Utility.DeviceInfo>();

        /// <summary>
        /// Set by any worker whose device demands a new password. PrepareUnlock checks it before
        /// starting each worker, so later devices in the list are not started if that worker has
        /// set it by then.
        /// </summary>
        private static bool needChangePassword = false;
        /// <summary>
        /// Set when a worker ends in its catch block and cleared by UnlockFunction.
        /// </summary>
        private static bool _haslockdevice = false;

        private static UtilityType _utilityType;
        /// <summary>
        /// Holds the workers of the current run so that PrepareUnlock can poll them until none is
        /// busy.
        /// </summary>
        static List<BackgroundWorker> unlock_BackgroundWorkerList = new List<BackgroundWorker>();
        /// <summary>
        /// port_Exception reports through this callback, with "running" while a device reboots and
        /// "stop" when its tunnel is lost.
        /// </summary>
        public delegate bool SubJobCallBackIdxk(string status, Job.JobStatus jobStatus);
        public static SubJobCallBackIdxk _subJobCallBackIdx { get; set; }

        /// <summary>
        /// Serializes port_Exception, so failures from several forwards are handled one at a time.
        /// </summary>
        private static readonly object _portExceptionLock = new object();

        public MEMDeviceUCO()
        {

        }
        #region Unlock
        /// <summary>
        /// Unlock Function
        /// </summary>
        /// <param name="deviceInfoList"></param>
        /// <param name="deviceLogin"></param>
        /// <returns></returns>
        public static List<Utility.DeviceInfo> UnlockFunction(List<Utility.DeviceInfo> deviceInfoList, Utility.DeviceLogin deviceLogin)
        {
            // These resets must run before PrepareUnlock, because workers from the previous run
            // left their values in the static fields.
            unlock_BackgroundWorkerList = new List<BackgroundWorker>();
            needChangePassword = false;
            _haslockdevice = false;
            _utilityType = GeneralInformation.Setting.utility_type;
            // The returned list is the collected results, not the list that was passed in.
            deviceInfoList = PrepareUnlock(deviceInfoList, deviceLogin);
            return deviceInfoList;
        }

        /// <summary>
        /// Prepare for Unlock
        /// </summary>
        /// <param name="deviceInfoList"></param>
        /// <returns></returns>
        private static List<Utility.DeviceInfo> PrepareUnlock(List<Utility.DeviceInfo> deviceInfoList, Utility.DeviceLogin deviceLogin)
        {
            // The neighbour table is read once per run and passed to every worker, which only
            // searches it.
            List<MDNSUCO.NeighborInfo> list = new List<MDNSUCO.NeighborInfo>();
            list = MDNSUCO.GetIPv6RouteOutput();
            Job.Setting._logger.LogEvent("_neighborInfoList" + list.Count.ToString());
            // The counter and result list start empty here, before any worker can add to them.
            deviceCount = 0;
            newdeviceInfoList = new List<Utility.DeviceInfo>();
            for (int i = 0; i < deviceInfoList.Count; i++)
            {
                // Devices after the one that set needChangePassword are neither started nor put
                // into the result list.
                if (!needChangePassword)
                {
                    deviceCount++;
                    // The order device, login, neighbour list must match the casts at the top of
                    // UnlockWork.
                    List<object> para = new List<object>();
                    para.Add(deviceInfoList[i]);
                    para.Add(deviceLogin);
                    para.Add(list);

                    BackgroundWorker unlock_BW = new BackgroundWorker();
                    unlock_BW.DoWork += new System.ComponentModel.DoWorkEventHandler(UnlockWork);
                    unlock_BackgroundWorkerList.Add(unlock_BW);
                    // RunWorkerAsync returns at once. UnlockWork runs on a pool thread, so several
                    // devices are processed at the same time.
                    unlock_BW.RunWorkerAsync(para);
                }
            }
            // Each pass sleeps 500 ms before checking each worker and restarts at the first busy
            // one. The loop ends only after a full pass finds none busy. For example, three
            // finished workers still cost 1.5 s on that final pass.
            bool found = false;
            do
            {
                found = true;
                foreach (BackgroundWorker bw2 in unlock_BackgroundWorkerList)
                {
                    System.Threading.Thread.Sleep(500);
                    if (bw2.IsBusy)
                    {
                        found = false;
                        break;
                    }
                }
            } while (!found);
            Job.Setting._logger.LogEvent("unlock BackgroundWorkerList end ");
            Job.Setting._logger.LogEvent("[Final_deviceCount] = " + deviceCount.ToString());
            // Results appear in the order workers finished, with at most one entry per ipAddress
            // from the normal path. An entry added in the worker's catch is not checked for
            // duplicates.
            deviceInfoList = newdeviceInfoList;
            return deviceInfoList;
        }


        /// <summary>
        /// Unlock work
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void UnlockWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The argument is the three-item list built in PrepareUnlock.
            List<object> list = e.Argument as List<object>;
            Utility.DeviceInfo newDevices = (Utility.DeviceInfo)list[0];
            Utility.DeviceLogin newLogin = (Utility.DeviceLogin)list[1];
            List<MDNSUCO.NeighborInfo> _neighborInfoList = (List<MDNSUCO.NeighborInfo>)list[2];
            Job.Setting._logger.LogEvent(newDevices.ipAddress);
            // Stays at 401 unless the password-change branch sets 200 or LoginAndGetDeviceInfo
            // returns a code. It is only written to the log.
            int statusCode = 401;
            try
            {

                // The device is looked up by ipAddress in both the platform list and the mDNS list
                // to reuse its tunnel or detect an edge install.
                Utility.DeviceInfo? same_existingDevice = Job.Setting._tpeAndPlatformList.data.platformDevices
                 .Where(existingDevice => existingDevice.ipAddress.Equals(newDevices.ipAddress)).FirstOrDefault();
                uint _port = 0;
                Utility.DeviceInfo? same_existingDevice2 = Job.Setting._scanLock_MDNSPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress.Equals(newDevices.ipAddress)).FirstOrDefault();
                // An entry marked edge in either list fails the device at once, without pinging or
                // connecting.
                if ((same_existingDevice != null && same_existingDevice.edge) || (same_existingDevice2 != null && same_existingDevice2.edge))
                {
                    newDevices.lockStatus = true;
                    newDevices.status = "Failed";
                    newDevices.message = "Unlock failed";
                    newDevices.messageDetails = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                    Job.Setting._logger.LogEvent(newDevices.ipAddress + "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.");
                }
                else
                {
                    // A device already in the platform list with a live client and forward keeps
                    // its forward's bound port. Every other device takes a new one.
                    if (same_existingDevice != null)
                    {
                        if (newDevices.tunnelSshClient != null && newDevices.tunnelport != null)
                        {
                            _port = newDevices.tunnelport.BoundPort;
                        }
                        else
                        {
                            // The read and increment happen under Lock, so parallel workers never
                            // get the same port. For example, with Setting._port at 9000, three
                            // workers get 9000, 9001 and 9002 in the order they reach the lock.
                            lock (Lock)
                            {
                                _port = Setting._port;
                                Setting._port++;
                            }
                        }
                    }
                    else
                    {
                        lock (Lock)
                        {
                            _port = Setting._port;
                            Setting._port++;
                        }
                    }
                    // The old forward is stopped after its BoundPort was read above, so the new
                    // forward created later can reuse that port.
                    if (newDevices.tunnelport != null)
                    {
                        newDevices.tunnelport.Stop();
                        newDevices.tunnelport.Dispose();
                    }
                    // Contains lets a scoped address still match its neighbour row, as
                    // "fe80::1%12" matches the entry "fe80::1", and the row supplies the adapter
                    // index.
                    int _index = _neighborInfoList.FindIndex(neighbor => newDevices.ipAddress.Contains(neighbor.IPAddress));
                    if (_index != -1)
                    {
                        newDevices.interfaceIndex = _neighborInfoList[_index].InterfaceName;
                    }

                    // Each round tries the scoped address "ip%index" when the index is not 0, then
                    // the bare address. When the first try fails, the index is cleared whether or
                    // not the bare ping works. There are at most two rounds. For example, if the
                    // scoped ping fails and the bare one works, the loop ends with index 0.
                    bool ping = false;
                    int ping_retry = 0;
                    do
                    {
                        SSHController ssh = new SSHController();
                        if (newDevices.interfaceIndex != 0)
                        {
                            string confirm_address = string.Format("{0}%{1}", newDevices.ipAddress, newDevices.interfaceIndex); ;
                            ping = ssh.PingHost(confirm_address);
                        }
                        else
                        {
                            ping = ssh.PingHost(newDevices.ipAddress);
                        }
                        if (!ping)
                        {
                            ping = ssh.PingHost(newDevices.ipAddress);
                            newDevices.interfaceIndex = 0;
                        }
                        if (ping)
                            break;
                        ping_retry++;
                    } while (!ping && ping_retry < 2);
                    Job.Setting._logger.LogEvent(newDevices.ipAddress + " " + newDevices.interfaceIndex.ToString() + " ping retry" + ping_retry.ToString());
                    // A device that never answers is returned as a failed, locked entry and no SSH
                    // is tried.
                    if (!ping)
                    {
                        newDevices.lockStatus = true;
                        newDevices.status = "Failed";
                        newDevices.message = "Unlock failed";
                        newDevices.messageDetails = "Unable to access the device. Please try again.";
                        Job.Setting._logger.LogEvent(newDevices.ipAddress + "ping fail");
                    }
                    else
                    {
                        int ssh_retry = 0;

                        if (ping)
                        {
                            // There are at most two connect attempts with a 5 s timeout, each
                            // disposing the previous client. An error whose message contains
                            // "password" stops retrying at once. When all attempts fail, the
                            // Failed fields set in the catch remain on the device.
                            do
                            {
                                try
                                {
                                    Job.Setting._logger.LogEvent(newDevices.ipAddress + " ssh try to connect");
                                    string confirm_address = newDevices.ipAddress;
                                    if (newDevices.interfaceIndex != 0)
                                    {
                                        confirm_address = string.Format("{0}%{1}", newDevices.ipAddress, newDevices.interfaceIndex);
                                    }
                                    newDevices.tunnelSshClient?.Dispose();
                                    newDevices.tunnelSshClient = new Renci.SshNet.SshClient(confirm_address, 22, newLogin.name, newLogin.password);
                                    newDevices.tunnelSshClient.ConnectionInfo.Timeout = new TimeSpan(0, 0, 5);
                                    newDevices.tunnelSshClient.Connect();

                                    break;
                                }
                                catch (Exception ex)
                                {
                                    newDevices.lockStatus = true;
                                    newDevices.status = "Failed";
                                    newDevices.message = "Unlock failed";
                                    newDevices.changePassword = false;
                                    Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + ex.Message.ToString());
                                    if (ex.Message.Contains("password"))
                                    {
                                        newDevices.messageDetails = "Incorrect username or password. Please try again.";
                                        break;
                                    }
                                    ssh_retry++;
                                }
                            } while (ssh_retry < 2);
                        }

                        // Everything below runs only on a connected client. Otherwise the device
                        // goes to the results with the failure fields already set.
                        if (newDevices.tunnelSshClient.IsConnected)
                        {
                            Job.Setting._logger.LogEvent(newDevices.ipAddress + " ssh connecting");
                            // After a 500 ms pause, Expect waits up to 2 s for a prompt character
                            // and returns null when none comes. The password-change check below
                            // allows for that null.
                            Renci.SshNet.ShellStream shellStreamSSH = newDevices.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
                            Thread.Sleep(500);
                            string buffer = string.Empty;
                            buffer = shellStreamSSH.Expect(new Regex(@"[$#>:]"), new TimeSpan(0, 0, 2));
                            // The forced password change is detected from the login banner. The
                            // device is marked as new, credentials are stored on it and status 200
                            // is recorded. The sudo, agent and tunnel steps below are skipped.
                            if (buffer != null && (buffer.Contains("You are required to change your password") || buffer.Contains("You must change your password")))
                            {
                                newDevices.changePassword = true;
                                needChangePassword = true;
                                statusCode = 200;
                                Job.Setting._logger.LogEvent("ip = " + newDevices.ipv4Address + " required to change the password");
                                newDevices.messageDetails = null;
                                newDevices.scanType = ScanType.SELMERIA_NEW_DEVICE;
                                newDevices.platformAccount = new PlatformAccount();
                                newDevices.platformAccount.name = newLogin.name;
                                newDevices.platformAccount.password = newLogin.password;
                            }

                            if (!newDevices.changePassword)
                            {
                                // The password is written as the next line so that it answers
                                // sudo's prompt. The pauses give the device time to print that
                                // prompt.
                                shellStreamSSH.WriteLine("sudo su");
                                Thread.Sleep(500);
                                shellStreamSSH.WriteLine(newLogin.password);
                                Thread.Sleep(500);
                                bool isEdge = false;
                                // An edge install fails the device here, even after a successful
                                // SSH login.
                                isEdge = FindPlatform.CheckSwiftEdgeInstall(newDevices, shellStreamSSH);
                                newDevices.edge = isEdge;
                                if (isEdge)
                                {
                                    newDevices.status = "Failed";
                                    newDevices.lockStatus = true;
                                    newDevices.message = "Unlock failed";
                                    newDevices.messageDetails = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                                }
                                else
                                {
                                    bool haveAgent = false;
                                    // A known agent version counts as installed. Otherwise the
                                    // shell is checked, which may fill swiftAgentVesion.
                                    if (newDevices.swiftAgentVesion == null)
                                    {
                                        newDevices.platformAccount = new PlatformAccount();
                                        newDevices.platformAccount.name = newLogin.name;
                                        newDevices.platformAccount.password = newLogin.password;
                                        haveAgent = FindPlatform.CheckSwiftAgentInstall(newDevices, shellStreamSSH);
                                    }
                                    else
                                    {
                                        haveAgent = true;
                                    }
                                    Job.Setting._logger.LogEvent(newDevices.ipv4Address + " swiftAgentVesion = " + newDevices.swiftAgentVesion);
                                    // An installed agent older than FindPlatform._mem_version is
                                    // passed to PrepareInstallSwiftAgent, which can change
                                    // haveAgent through ref. A version string that Version cannot
                                    // parse throws into the outer catch.
                                    if (newDevices.swiftAgentVesion != null && new Version(newDevices.swiftAgentVesion) < FindPlatform._mem_version)
                                    {
                                        newDevices.platformAccount = new PlatformAccount();
                                        newDevices.platformAccount.name = newLogin.name;
                                        newDevices.platformAccount.password = newLogin.password;
                                        FindPlatform.PrepareInstallSwiftAgent(newDevices, shellStreamSSH, ref haveAgent);
                                    }
                                    Job.Setting._logger.LogEvent(newDevices.ipAddress + " tunnelport setting");
                                    // Connections to localhost:_port on this machine are carried
                                    // over SSH to the agent port on the device. The handlers are
                                    // attached before Start, so a failing forward reaches
                                    // port_Exception.
                                    newDevices.tunnelport = new Renci.SshNet.ForwardedPortLocal("localhost", _port, "localhost", FindPlatform.AgentPort);
                                    newDevices.tunnelport.Exception += port_Exception;
                                    newDevices.tunnelport.RequestReceived += port_RequestReceived;
                                    newDevices.tunnelSshClient.AddForwardedPort(newDevices.tunnelport);
                                    if (!newDevices.tunnelport.IsStarted)
                                    {
                                        newDevices.tunnelport.Start();
                                    }
                                    FindPlatform.CheckSwiftAgentStatus(newDevices, shellStreamSSH, false);

                                    Job.Setting._logger.LogEvent(newDevices.ipAddress + " tunnelport start");
                                    // tunnelIP becomes the base address for every REST call in
                                    // LoginAndGetDeviceInfo and later jobs.
                                    newDevices.tunnelIP = "localhost:" + _port.ToString();
                                    statusCode = LoginAndGetDeviceInfo(newDevices, newLogin);
                                }
                            }
                            // Only the shell is disposed. The SSH client and forward stay on the
                            // device object for later use.
                            shellStreamSSH.Dispose();
                        }
                    }
                }

                lock (Lock)
                {
                    // A second device with the same ipAddress is not added and lowers deviceCount
                    // instead.
                    if (newdeviceInfoList.Any(existingDevice => newDevices.ipAddress.Equals(existingDevice.ipAddress)))
                    {
                        deviceCount--;
                    }
                    else
                    {
                        newdeviceInfoList.Add(newDevices);
                    }
                }
            }
            catch (Exception error)
            {
                // Any exception in the steps above marks the device failed and still adds it to
                // the results, so PrepareUnlock returns an entry for it.
                newDevices.status = "Failed";
                newDevices.message = "Unlock failed";
                _haslockdevice = true;
                newDevices.lockStatus = true;
                newDevices.messageDetails = "Unable to access the device. Please try again.";
                lock (Lock)
                {
                    newdeviceInfoList.Add(newDevices);
                }
                Job.Setting._logger.LogEvent(" ip = " + newDevices.ipv4Address + " statusCode=" + statusCode.ToString() + error.Message.ToString());
            }
            Job.Setting._logger.LogEvent(newdeviceInfoList.Count.ToString() + " ip done= " + newDevices.ipv4Address + " statusCode=" + statusCode.ToString());
        }

        public static void port_RequestReceived(object sender, Renci.SshNet.Common.PortForwardEventArgs e)
        {

        }

        /// <summary>
        /// A failing forward is matched to its device in the platform list by bound port. If that
        /// device is rebooting, the job status is set to running and reported. Otherwise the device
        /// is reported as disconnected and locked, and its entry is reset.
        /// </summary>
        public static void port_Exception(object sender, Renci.SshNet.Common.ExceptionEventArgs e)
        {
            // The sender is the forward whose Exception event fired.
            Renci.SshNet.ForwardedPortLocal error_port = (Renci.SshNet.ForwardedPortLocal)sender;
            lock (_portExceptionLock)
            {
                int index = 0;
                lock (Job.Setting.JobLock)
                {
                    // Each read of the shared lists takes JobLock separately, so no list lock is
                    // held while the callback runs.
                    index = Job.Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.tunnelport != null && existingDevice.tunnelport.BoundPort.Equals(error_port.BoundPort));
                }

                // A port that matches no device is ignored.
                if (index != -1)
                {
                    Utility.DeviceInfo deviceInfo;
                    lock (Job.Setting.JobLock)
                    {
                        deviceInfo = Job.Setting._tpeAndPlatformList.data.platformDevices[index];
                    }
                    if (deviceInfo != null)
                    {
                        if (deviceInfo.message != null)
                        {
                            // During a reboot the tunnel is expected to drop, so the error is
                            // reported as running progress instead of a disconnect.
                            if (deviceInfo.message.Equals("Processing Device Reboot"))
                            {
                                int opertionStatus_Index = 0;
                                lock (Job.Setting.JobLock)
                                {
                                    opertionStatus_Index = Job.Setting._jobStatus.deviceOperationStatusList.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                                }
                                if (opertionStatus_Index != -1)
                                {
                                    lock (Job.Setting.JobLock)
                                    {
                                        Job.Setting._jobStatus.deviceOperationStatusList[opertionStatus_Index].overallStatus = "running";
                                        Job.Setting._jobStatus.deviceOperationStatusList[opertionStatus_Index].message.value = "Processing Device Reboot";
                                    }
                                    Job.JobStatus returns = new Job.JobStatus();
                                    returns.provisioningAction = "reboot";
                                    returns.allJobsCompleted = "running";
                                    returns.deviceOperationStatusList = new List<Job.DeviceOperationStatusList>();
                                    Job.DeviceOperationStatusList returnDevices = new Job.DeviceOperationStatusList();
                                    lock (Job.Setting.JobLock)
                                    {
                                        returnDevices = Job.Setting._jobStatus.deviceOperationStatusList[opertionStatus_Index];
                                        returnDevices.overallStatus = "running";
                                        returnDevices.message = new Utility.Message();
                                        returnDevices.message.value = "Processing Device Reboot";
                                        returnDevices.messageDetails = "Processing Device Reboot";
                                    }
                                    returns.deviceOperationStatusList.Add(returnDevices);
                                    _subJobCallBackIdx?.Invoke("running", returns);    //把狀態送出
                                    Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " reboot");
                                }
                            }
                            else
                            {
                                // The reported entry carries only identity and address fields,
                                // with lockStatus true, overallStatus "disconnected" and message
                                // "Locked".
                                Job.JobStatus returns = new Job.JobStatus();
                                returns.deviceOperationStatusList = new List<Job.DeviceOperationStatusList>();
                                Job.DeviceOperationStatusList returnDevices = new Job.DeviceOperationStatusList();
                                returnDevices.modelName = deviceInfo.modelName;
                                returnDevices.ipAddress = deviceInfo.ipAddress;
                                returnDevices.ipv4Address = deviceInfo.ipv4Address;
                                returnDevices.ipv6Address = deviceInfo.ipv6Address;
                                returnDevices.interfaceIndex = deviceInfo.interfaceIndex;
                                returnDevices.serialNumber = deviceInfo.serialNumber;
                                returnDevices.lockStatus = true;
                                returnDevices.overallStatus = "disconnected";
                                returnDevices.message = new Utility.Message();
                                returnDevices.message.value = "Locked";
                                returns.provisioningAction = "setNetwork";
                                returns.deviceOperationStatusList.Add(returnDevices);
                                _subJobCallBackIdx?.Invoke("stop", returns);    //把狀態送出
                                lock (Job.Setting.JobLock)
                                {
                                    // The entry is replaced by a new DeviceInfo with only identity
                                    // and discovery fields copied. Tunnel, account, token and
                                    // other fields collected at unlock are dropped.
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index] = new Utility.DeviceInfo();
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].lockStatus = true;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].modelName = deviceInfo.modelName;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].ipAddress = deviceInfo.ipAddress;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].ipv4Address = deviceInfo.ipv4Address;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].ipv6Address = deviceInfo.ipv6Address;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].interfaceIndex = deviceInfo.interfaceIndex;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].scanType = deviceInfo.scanType;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].mdns = deviceInfo.mdns;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].target = deviceInfo.target;
                                    Job.Setting._tpeAndPlatformList.data.platformDevices[index].port = deviceInfo.port;
                                }
                                // only the client that owns the failing port, and not on the session's listener
                                // thread (Dispose waits for that thread to end)
                                var deadClient = deviceInfo.tunnelSshClient;
                                // ReSetTunnel reuses the old bound port, so an error from a stale
                                // forward can match a device whose tunnelport is already a newer
                                // object. The reference check then keeps that device's new client
                                // alive.
                                if (deadClient != null && ReferenceEquals(deviceInfo.tunnelport, error_port))
                                {
                                    System.Threading.Tasks.Task.Run(() => { try { deadClient.Dispose(); } catch (Exception) { } });
                                }
                                Job.Setting._logger.LogEvent(returnDevices.ipv6Address + " disconnected");
                            }
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Login And Get Device Info
        /// </summary>
        /// <param name="newDevices"></param>
        /// <returns></returns>
        public static int LoginAndGetDeviceInfo(Utility.DeviceInfo newDevices, Utility.DeviceLogin newLogin)
        {
            string username = string.Empty;
            string password = string.Empty;
            int statusCode = 0;
            // lockStatus starts false, and each failure branch sets it back to true.
            newDevices.lockStatus = false;
            #region GET WELCOME UCO
            string access_token = string.Empty;
            // A new account object replaces any earlier one, and the login below uses these
            // credentials.
            newDevices.platformAccount = new PlatformAccount();
            newDevices.platformAccount.name = newLogin.name;
            newDevices.platformAccount.password = newLogin.password;
            newDevices.platformAccount.acceptEULA = newLogin.acceptEULA;
            // The welcome call runs first. Its status picks the branch: OK goes on to login, 4xx
            // means wrong credentials, and 0, 500 or any other code means the device could not be
            // reached.
            statusCode = MemPlatformInfo.WelcomeUCO.GetWelcome(newDevices.tunnelIP, newDevices.platformAccount, 1000);

            #endregion
            #region GET Login UCO
            if (statusCode == (int)HttpStatusCode.OK)
            {
                // GetLogin fills access_token through ref, and the token is stored only when the
                // status is OK.
                statusCode = MemPlatformInfo.MemLoginDevice.GetLogin(newDevices.platformAccount, newDevices.tunnelIP, "/api/v1/auth", ref access_token);
                if (statusCode == (int)HttpStatusCode.OK)
                {
                    newDevices.platformAccount.token = access_token;

                    #region Get Model info
                    try
                    {
                        // scanType is set before the info calls, so it stays SELMERIA_PLATFORM
                        // even if a later call throws.
                        newDevices.scanType = ScanType.SELMERIA_PLATFORM;
                        MemPlatformInfo.GeneralRoot json = new MemPlatformInfo.GeneralRoot();
                        // Each later call overwrites statusCode through ref, so the method returns
                        // the status of the last request made, not of the login. For example,
                        // login 200 and snapshot query 500 return 500.
                        json = MemPlatformInfo.Device.GetCurrentInfo(newDevices.tunnelIP, ref statusCode, newDevices.platformAccount);
                        newDevices.hostName = json.data.hostName;
                        newDevices.modelName = json.data.modelName;
                        newDevices.serialNumber = json.data.serialNumber;
                        newDevices.biosVersion = json.data.biosVersion;
                        newDevices.cpu = json.data.cpu;
                        newDevices.memorySize = json.data.memorySize;
                        newDevices.lockStatus = false;
                        // The first dotted number is kept, so "MIL 3.4.1 build 7" gives "3.4.1".
                        // With no match, the value is an empty string.
                        Regex regex = new Regex(@"\d+(?:\.\d+)+");
                        GroupCollection Groups = regex.Match(json.data.softwareVersion).Groups;
                        newDevices.softwareVersion = Groups[0].Value;
                        newDevices.firmwareVersion = json.data.firmwareVersion;
                        newDevices.status = "Idle";
                        newDevices.message = "Connected";
                        newDevices.messageDetails = null;
                        // Any value other than true gives "Standard".
                        if (json.data.secureBootEnable == true)
                        {
                            newDevices.secureType = "Secure";
                        }
                        else
                        {
                            newDevices.secureType = "Standard";
                        }
                        // Only the first disk reported is used for available space.
                        newDevices.availableSpace = Utility.FileController.FormatPercentageSpace(json.data.disk[0].free, json.data.disk[0].total);
                        #endregion
                        #region GET Ethernets UCO
                        // There are at most two passes. A non-OK status counts as a pass. An OK
                        // reply whose matched adapter has an empty ip also counts and is fetched
                        // again. Any other ip, including null, ends the loop.
                        int i = 0;
                        while (i < 2)
                        {
                            MemPlatformInfo.OverallEthernetRoot json_ethernets = MemPlatformInfo.Device.GetEthernetsInfo(newDevices.tunnelIP, ref statusCode, newDevices.platformAccount);
                            if (statusCode != (int)HttpStatusCode.OK)
                            {
                                i++;
                            }
                            else
                            {

                                MemPlatformInfo.EthernetsItem ethernetInfo = new MemPlatformInfo.EthernetsItem();
                                // With a loaded IP list, the adapter is matched by the device's
                                // IPv4 address. A device reached over IPv6 keeps IPv6 only if the
                                // adapter reports one. Otherwise the device switches to the
                                // adapter's IPv4 address and ipv6Address is cleared.
                                if (Job.Setting._scanLock_LoadIPList.Count != 0)
                                {
                                    ethernetInfo = json_ethernets.data.ethernets.Where(lan => lan.ip.Contains(newDevices.ipv4Address)).FirstOrDefault();
                                    if (newDevices.ipAddress.Contains(":") && ethernetInfo.ipv6Address != string.Empty)
                                    {
                                        newDevices.ipAddress = ethernetInfo.ipv6Address;
                                        newDevices.ipv6Address = ethernetInfo.ipv6Address;
                                    }
                                    else
                                    {
                                        newDevices.ipAddress = ethernetInfo.ip;
                                        newDevices.ipv6Address = string.Empty;
                                    }
                                }
                                else
                                {
                                    // Otherwise the adapter is matched by MAC. Each address the
                                    // adapter reports is copied, and ipAddress prefers IPv6.
                                    ethernetInfo = json_ethernets.data.ethernets.Where(lan => lan.mac.Contains(newDevices.macAddress)).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(ethernetInfo.ipv6Address))
                                    {
                                        newDevices.ipAddress = ethernetInfo.ipv6Address;
                                        newDevices.ipv6Address = ethernetInfo.ipv6Address;
                                    }
                                    if (!string.IsNullOrEmpty(ethernetInfo.ip))
                                    {
                                        newDevices.ipv4Address = ethernetInfo.ip;
                                    }
                                }
                                newDevices.ethernetId = ethernetInfo.id;
                                // Only the first profile of the adapter supplies the profile id
                                // and IPv6 method.
                                newDevices.profileId = ethernetInfo.profiles[0].id;
                                newDevices.ethernetConnect = ethernetInfo.displayName;
                                newDevices.netmask = ethernetInfo.netmask;
                                newDevices.ipv6Mode = ethernetInfo.profiles[0].ipv6Method;
                                newDevices.ipv4Mode = ethernetInfo.profiles[0].ipv4Method;
                                newDevices.macAddress = ethernetInfo.mac;
                                // This second assignment wins, so ipv4Mode ends up from the
                                // adapter, not from its first profile.
                                newDevices.ipv4Mode = ethernetInfo.ipv4Method;
                                if (ethernetInfo.ip != string.Empty)
                                {
                                    break;
                                }
                                Job.Setting._logger.LogEvent(newDevices.ipAddress + " ethernetsRetry " + i.ToString() + " statusCode=" + statusCode.ToString());
                                i++;
                            }
                        }
                        #endregion
                        #region GET Backup
                        MemPlatformInfo.BackupSizeRoot jsonBackupSpaceSize = MemPlatformInfo.Device.GetBackupSpaceSize(newDevices.tunnelIP, ref statusCode, newDevices.platformAccount);
                        // When data is null, the backup fields keep their earlier values.
                        // Otherwise availability follows whether a size was returned, and the list
                        // holds one entry or none.
                        if (jsonBackupSpaceSize.data != null)
                        {
                            newDevices.backupSize = jsonBackupSpaceSize.data.size;
                            newDevices.backupCreateTime = jsonBackupSpaceSize.data.createTime;
                            newDevices.backupAvailable = (jsonBackupSpaceSize.data.size != null) ? true : false;
                            newDevices.backupList = newDevices.backupAvailable ? new List<BackupFileData> { BackupFileData.Of(newDevices.backupCreateTime, newDevices.modelName, newDevices.backupSize) } : new List<BackupFileData>();
                        }
                        #endregion
                        #region GET Snapshots Size information
                        MemPlatformInfo.SnapshotSizeRoot jsonSnapshotSpaceSize = MemPlatformInfo.Device.GetSnapShotSpaceSize(newDevices.tunnelIP, ref statusCode, newDevices.platformAccount);
                        // Snapshot fields follow the same rule: unchanged on null data, and
                        // available only when a size was returned.
                        if (jsonSnapshotSpaceSize.data != null)
                        {
                            newDevices.snapshotSize = jsonSnapshotSpaceSize.data.size;
                            newDevices.snapshotCreateTime = jsonSnapshotSpaceSize.data.createTime;
                            newDevices.snapshotAvailable = (jsonSnapshotSpaceSize.data.size!=null) ? true : false;

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // An error after a successful login is only logged. Fields set so far
                        // stay, lockStatus stays false, and statusCode holds the last value
                        // written.
                        Job.Setting._logger.LogEvent(newDevices.ipAddress + "   " + ex.Message.ToString());

                    }
                    #endregion
                }
                else
                {
                    newDevices.lockStatus = true;
                    newDevices.status = "Failed";
                    newDevices.message = "Unlock failed";
                    // Login failure text is chosen by status: 4xx means wrong credentials,
                    // anything else means unreachable.
                    newDevices.messageDetails = (statusCode >= 400 && statusCode < 500) ? "Incorrect username or password. Please try again." : "Unable to access the device. Please try again.";
                }
            }
            else if (statusCode >= 400 && statusCode < 500)
            {
                newDevices.changePassword = false;
                newDevices.lockStatus = true;
                newDevices.status = "Failed";
                newDevices.message = "Unlock failed";
                newDevices.messageDetails = "Incorrect username or password. Please try again.";
                Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + newDevices.ipv6Address + " GetLogin statusCode=" + statusCode.ToString());
            }
            else if (statusCode == 0 || statusCode == 500)
            {
                newDevices.status = "Failed";
                newDevices.lockStatus = true;
                newDevices.message = "Unlock failed";
                newDevices.messageDetails = "Unable to access the device. Please try again.";
            }
            else
            {
                newDevices.status = "Failed";
                newDevices.lockStatus = true;
                newDevices.message = "Unlock failed";
                newDevices.messageDetails = "Unable to access the device. Please try again.";
                Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + newDevices.ipv6Address + " GetWelcome end statusCode=" + statusCode.ToString());
            }
            Job.Setting._logger.LogEvent(newDevices.ipv4Address + " " + newDevices.ipv6Address + " GetLogin end statusCode=" + statusCode.ToString());
            return statusCode;
        }
        #endregion
        /// <summary>
        /// Reset Tunnel
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="deviceLogin"></param>
        /// <param name="waitTimeMinSec"></param>
        /// <param name="restart"></param>
        /// <returns></returns>
        public static int ReSetTunnel(Utility.DeviceInfo deviceInfo, Utility.DeviceLogin deviceLogin, int waitTimeMinSec, bool restart)
        {
            SSHController ssh = new SSHController();
            FindPlatform findPlatform = new FindPlatform();
            Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " " + deviceInfo.ipv6Address + " ReSetTunnel ");
            // Returned unchanged when no SSH connection is made.
            int statusCode = (int)HttpStatusCode.BadRequest;

            // Thread.Sleep reads this value as milliseconds, which gives the device time to go
            // down before polling starts.
            Thread.Sleep(waitTimeMinSec);
            bool ping = false;
            int ping_retry = 0;
            // There are up to 30 rounds with 10 s between failed rounds, using the same
            // scoped-then-bare ping and index clearing as UnlockWork. A failed ping does not stop
            // the method, and SSH is still tried.
            do
            {
                findPlatform.PingIPv6NetworkInterfaces();
                if (deviceInfo.interfaceIndex != 0)
                {
                    string confirm_address = string.Format("{0}%{1}", deviceInfo.ipAddress, deviceInfo.interfaceIndex);
                    ping = ssh.PingHost(confirm_address);
                }
                else
                {
                    ping = ssh.PingHost(deviceInfo.ipAddress);
                }
                if (!ping)
                {
                    ping = ssh.PingHost(deviceInfo.ipAddress);
                    deviceInfo.interfaceIndex = 0;
                }
                if (ping)
                    break;
                Thread.Sleep(10000);
                ping_retry++;
            } while (!ping && ping_retry < 30);
            Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " ping retry " + ping_retry.ToString());
            // The stopped forward stays referenced so its BoundPort can be reused for the new
            // forward, which keeps tunnelIP on the same local port.
            if (deviceInfo.tunnelport != null)
            {
                deviceInfo.tunnelport.Stop();
                deviceInfo.tunnelport.Dispose();
            }

            int ssh_retry = 0;

            // There are at most three attempts, each disposing the previous client, with a 1 s
            // pause after each failure.
            do
            {
                try
                {
                    Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " " + deviceInfo.ipv4Address + " " + deviceInfo.ipv6Address + " ReSetTunnel ");
                    string confirm_address = deviceInfo.ipAddress;
                    if (deviceInfo.interfaceIndex != 0)
                    {
                        confirm_address = string.Format("{0}%{1}", deviceInfo.ipAddress, deviceInfo.interfaceIndex);
                    }
                    deviceInfo.tunnelSshClient?.Dispose();
                    deviceInfo.tunnelSshClient = new Renci.SshNet.SshClient(confirm_address, 22, deviceLogin.name, deviceLogin.password);
                    deviceInfo.tunnelSshClient.ConnectionInfo.Timeout = new TimeSpan(0, 0, 5);
                    deviceInfo.tunnelSshClient.Connect();
                    break;
                }
                catch (Exception ex)
                {
                    ssh_retry++;
                    Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " ReSetTunnel retry" + ssh_retry.ToString() + " " + ex.Message.ToString());
                }
                Thread.Sleep(1000);
            } while (ssh_retry < 3);
            if (deviceInfo.tunnelSshClient.IsConnected)
            {
                Renci.SshNet.ShellStream shellStreamSSH = deviceInfo.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
                Job.Setting._logger.LogEvent(deviceInfo.ipv4Address + " " + deviceInfo.ipv6Address + " ReSetTunnel IsConnected");
                // The new forward binds the same local port as before, so port_Exception can still
                // find the device by BoundPort.
                deviceInfo.tunnelport = new Renci.SshNet.ForwardedPortLocal("localhost", deviceInfo.tunnelport.BoundPort, "localhost", FindPlatform.AgentPort);
                deviceInfo.tunnelport.Exception += port_Exception;
                deviceInfo.tunnelport.RequestReceived += port_RequestReceived;
                deviceInfo.tunnelSshClient.AddForwardedPort(deviceInfo.tunnelport);
                if (!deviceInfo.tunnelport.IsStarted)
                {
                    deviceInfo.tunnelport.Start();
                }
                deviceInfo.tunnelIP = "localhost:" + deviceInfo.tunnelport.BoundPort.ToString();
                Thread.Sleep(1000);
                string buffer = string.Empty;
                buffer = shellStreamSSH.Expect(new Regex(@"[$#>:]"), new TimeSpan(0, 0, 2));
                shellStreamSSH.WriteLine("sudo su");
                Thread.Sleep(500);
                shellStreamSSH.WriteLine(deviceLogin.password);
                Thread.Sleep(500);
                bool isEdge = false;
                isEdge = FindPlatform.CheckSwiftEdgeInstall(deviceInfo, shellStreamSSH);
                // An edge install still returns 200, so a caller must check lockStatus and status
                // to see that the device failed.
                if (isEdge)
                {
                    FindPlatform.CheckMil(deviceInfo, shellStreamSSH);
                    FindPlatform.GetModelNameFWversion(deviceInfo, shellStreamSSH);
                    deviceInfo.status = "Failed";
                    deviceInfo.lockStatus = true;
                    deviceInfo.message = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                    deviceInfo.messageDetails = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                    statusCode = (int)HttpStatusCode.OK;
                }
                else
                {
                    // The agent service is restarted before the welcome check when restart is set.
                    if (restart)
                    {
                        shellStreamSSH.WriteLine("systemctl restart selmeria-swift-agent");
                    }
                    // When the welcome check fails, the agent status is checked before the login
                    // is tried.
                    if (!FindPlatform.CheckWelcome(deviceInfo, shellStreamSSH))
                    {
                        FindPlatform.CheckSwiftAgentStatus(deviceInfo, shellStreamSSH, false);
                    }
                    statusCode = LoginAndGetDeviceInfo(deviceInfo, deviceLogin);
                }
                shellStreamSSH.Dispose();
            }
            else
            {
                Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode.ToString() + " Connect failed ");
            }
            return statusCode;
        }

        /// <summary>
        /// Unlock
        /// </summary>
        /// <param name="platformInfo"></param>
        /// <param name="shellStreamSSH"></param>
        /// <returns></returns>
        public static Utility.DeviceInfo Unlock(Utility.DeviceInfo platformInfo, Renci.SshNet.ShellStream shellStreamSSH)
        {
            bool _isEdge = false;
            // The shell must already be elevated. An edge install fails the device without
            // touching the tunnel.
            _isEdge = FindPlatform.CheckSwiftEdgeInstall(platformInfo, shellStreamSSH);
            if (_isEdge)
            {
                platformInfo.status = "Failed";
                platformInfo.lockStatus = true;
                platformInfo.message = "Unlock failed";
                platformInfo.messageDetails = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                platformInfo.edge = _isEdge;
                Job.Setting._logger.LogEvent(platformInfo.ipAddress + " CheckSwiftEdgeInstall " + _isEdge.ToString());
            }
            else
            {
                if (!FindPlatform.CheckWelcome(platformInfo, shellStreamSSH))
                {
                    FindPlatform.CheckSwiftAgentStatus(platformInfo, shellStreamSSH, false);
                    Job.Setting._logger.LogEvent(platformInfo.ipAddress + " CheckSwiftAgentStatus end");
                }
                // This needs tunnelSshClient, tunnelport and platformAccount already set on the
                // device. The forward is started only when it is not running yet.
                if (!platformInfo.tunnelport.IsStarted)
                {
                    platformInfo.tunnelport.Start();
                }
                platformInfo.tunnelIP = "localhost:" + platformInfo.tunnelport.BoundPort.ToString();
                Job.Setting._logger.LogEvent(platformInfo.ipv6Address + " tunnelport.IsConnected " + platformInfo.tunnelSshClient.IsConnected.ToString());
                Job.Setting._logger.LogEvent(platformInfo.ipv6Address + " tunnelport.IsStarted " + platformInfo.tunnelport.IsStarted.ToString());
                // The stored account supplies the credentials, and EULA acceptance is always sent.
                Utility.DeviceLogin login = new Utility.DeviceLogin()
                {
                    acceptEULA = true,
                    name = platformInfo.platformAccount.name,
                    password = platformInfo.platformAccount.password
                };
                // The status code is not used here. The outcome is read from the fields
                // LoginAndGetDeviceInfo sets on the same object, which is returned.
                LoginAndGetDeviceInfo(platformInfo, login);
            }
            return platformInfo;

        }
    }
}
