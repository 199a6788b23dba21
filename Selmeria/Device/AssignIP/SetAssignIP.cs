/*
 * Applies a requested network configuration to one device and then rebuilds its SSH tunnel.
 * ExecuteConfigTask first reads the device's current ethernet settings through the existing tunnel
 * (GetLanID). It merges them with the job's requested settings and sends the result as a PUT
 * (SetIPInfo), pauses two seconds, and then re-pings the device, reconnects SSH, re-creates the
 * local port forward and logs in again (ReSetTunnel). On success, the refreshed addressing fields
 * are copied into both the cached platform device list and the job status entry. ethernetsItem and
 * errorMessage are instance state handed between these steps, and SetIPInfo runs under a static
 * lock so only one configuration request is built and sent at a time.
 */
using Renci.SshNet;
using Selmeria.Utility;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Selmeria.Device.Job;
using Newtonsoft.Json;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.AssignIP;

/// <summary>
/// Assign IP
/// </summary>
public class SetAssignIP
{
    /// <summary>
    /// 單一device的參數設定job
    /// </summary>
    public AssignIPOfJobs assignIPOfJobs { 
        // Job settings shared by every device this instance configures; its assignIPItem.ethernets
        // list supplies both the target interface id and the per-device settings.
        get;
        set; 
    }
    /// <summary>
    /// serial number
    /// </summary>
    public string serialNumber { 
        get;
        set; 
    }
    private string folderName = string.Empty;
    /// <summary>
    /// Current settings of the target interface, filled by GetLanID and used by SetIPInfo as the
    /// baseline for the new configuration.
    /// </summary>
    private EthernetsItem ethernetsItem {get; set;}
    /// <summary>
    /// Error reply from the last configuration request; ExecuteConfigTask resets it at the start
    /// and copies its message into the device entry on failure.
    /// </summary>
    public ErrorData errorMessage {get; set;}

    /// <summary>
    /// Returns the status of the last step attempted: 200 only when both the configuration PUT and
    /// the tunnel rebuild return 200. Any exception, including a lookup below that finds no match,
    /// is turned into 400 with the UNKNOW_ERROR message key.
    /// </summary>
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
    {
        try
        {
            errorMessage = new ErrorData();
            int statuscode = 0;

            // Credentials and id copied from the device account; the same object is used for the
            // configuration request and for the login after the tunnel is rebuilt.
            DeviceLogin milLogin = new DeviceLogin();
            
            milLogin.name = deviceInfo.platformAccount.name;
            milLogin.token = deviceInfo.platformAccount.token;
            milLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
            milLogin.password = deviceInfo.platformAccount.password;
            milLogin.id = deviceInfo.id;
            deviceInfo.messageDetails = string.Empty;

            // This status is replaced by the SetIPInfo result below; the call is still needed
            // because it fills ethernetsItem.
            statuscode = GetLanID(jobStatus, deviceIndex, deviceInfo, milLogin);

            // The job's ethernets entry is chosen by matching its ipv6Address to the device
            // entry's ipv6Address. When nothing matches, FindIndex returns -1 and the indexer on
            // the next lines throws into the catch below.
            int assignIPIndex = assignIPOfJobs.assignIPItem.ethernets.FindIndex(ethernets => ethernets.ipv6Address.Equals(jobStatus.deviceOperationStatusList[deviceIndex].ipv6Address));
            Setting._logger.LogEvent("{0} assignIPIndex : {1}, tunnelIP {2}", jobStatus.deviceOperationStatusList[deviceIndex].ipv6Address, assignIPIndex, deviceInfo.tunnelIP);
            AssignIPRoot applyEthernetsItem = assignIPOfJobs.assignIPItem.ethernets[assignIPIndex];
            string responseString = string.Empty;
            statuscode = SetIPInfo(deviceInfo.tunnelIP, applyEthernetsItem, milLogin, ref responseString);

            if (statuscode == 200) 
            {
                Thread.Sleep(2000);
                statuscode = ReSetTunnel(deviceInfo, milLogin);
            }

            // The refreshed addressing read back after re-login is copied into the cached platform
            // device found by ipAddress and into this job's status entry. edge is copied only to
            // the cached device, and messageDetails is cleared.
            if (statuscode == 200)
            {
                // update in temp json file
                int existingManagedDeviceIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress.Equals(deviceInfo.ipAddress));
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ethernetConnect = deviceInfo.ethernetConnect;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].netmask = deviceInfo.netmask;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ipv6Mode = deviceInfo.ipv6Mode;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ipv4Mode = deviceInfo.ipv4Mode;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ipv4Address = deviceInfo.ipv4Address;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ipv6Address = deviceInfo.ipv6Address;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].interfaceIndex = deviceInfo.interfaceIndex;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].ethernetId = deviceInfo.ethernetId;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].profileId = deviceInfo.profileId;
                Setting._tpeAndPlatformList.data.platformDevices[existingManagedDeviceIndex].edge = deviceInfo.edge;

                jobStatus.deviceOperationStatusList[deviceIndex].ethernetConnect = deviceInfo.ethernetConnect;
                jobStatus.deviceOperationStatusList[deviceIndex].netmask = deviceInfo.netmask;
                jobStatus.deviceOperationStatusList[deviceIndex].ipv6Mode = deviceInfo.ipv6Mode;
                jobStatus.deviceOperationStatusList[deviceIndex].ipv4Mode = deviceInfo.ipv4Mode;
                jobStatus.deviceOperationStatusList[deviceIndex].ipv6Address = deviceInfo.ipv6Address;
                jobStatus.deviceOperationStatusList[deviceIndex].ipv4Address = deviceInfo.ipv4Address;
                jobStatus.deviceOperationStatusList[deviceIndex].interfaceIndex = deviceInfo.interfaceIndex;
                jobStatus.deviceOperationStatusList[deviceIndex].ethernetId = deviceInfo.ethernetId;
                jobStatus.deviceOperationStatusList[deviceIndex].profileId = deviceInfo.profileId;
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = string.Empty;
            }
            // On failure, the device's messageDetails takes the error text recorded by SetIPInfo,
            // such as expired when the request returned status 0 with no body.
            if (errorMessage.error != null && statuscode != 200 && jobStatus != null && jobStatus.deviceOperationStatusList != null)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
            }

            return statuscode;
        }
        catch (Exception)
        {
            if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set ComputerInterface] : Unknown Error";
            }
            return 400;
        }
    }

    /// <summary>
    /// Static, so SetIPInfo calls from all instances and worker threads build and send one request
    /// at a time.
    /// </summary>
    private static readonly object Lock = new object();
    /// <summary>
    /// Returns 0 when the device never answers a ping or SSH never connects, and also when an
    /// exception is caught and logged. Otherwise it returns the status from
    /// MEMDeviceUCO.LoginAndGetDeviceInfo over the rebuilt tunnel.
    /// </summary>
    private static int ReSetTunnel(DeviceInfo deviceInfo, DeviceLogin deviceLogin)
    {
        int statuscode = 0;
        try 
        {
            bool connected = false;
            int connectCount = 0;

            SSHController sshController = new SSHController();
            // Up to five rounds. A nonzero interfaceIndex makes the target a scoped address; for
            // example, fe80::1 with index 3 becomes fe80::1%3. If that fails, the bare address is
            // tried and interfaceIndex is reset to 0, so later rounds and the SSH step use the
            // bare address.
            do {
                if (deviceInfo.interfaceIndex != 0)
                {
                    connected = sshController.PingHost(string.Format("{0}%{1}", deviceInfo.ipAddress, deviceInfo.interfaceIndex));
                }
                else
                {
                    connected = sshController.PingHost(deviceInfo.ipAddress);
                }
                if (!connected)
                {
                    connected = sshController.PingHost(deviceInfo.ipAddress);
                    deviceInfo.interfaceIndex = 0;
                }
                if (connected)
                {
                    break;
                }
                connectCount++;
            } while(!connected && connectCount < 5);

            Setting._logger.LogEvent(deviceInfo.ipAddress + " " + deviceInfo.interfaceIndex.ToString() + " ping retry" + connectCount.ToString());
            // A failed ping leaves the device locked, with an unlock prompt in messageDetails for
            // the caller to show.
            if (!connected)
            {
                deviceInfo.lockStatus = true;
                deviceInfo.status = "Failed";
                deviceInfo.message = "Unlock failed";
                deviceInfo.messageDetails = "Unable to access the device. Please try again.";
                Setting._logger.LogEvent(deviceInfo.ipAddress + "ping fail");
                return statuscode;
            }
            else
            {
                int sshCount = 0;
                // Up to three SSH attempts, each with a five-second connection timeout, and any
                // earlier client is disposed first. Each failed attempt marks the device locked
                // and failed, while a successful Connect leaves the loop at once.
                do
                {
                    try 
                    {
                        Setting._logger.LogEvent(deviceInfo.ipAddress + " ssh try to connect");
                        string ipStr = deviceInfo.ipAddress;
                        if (deviceInfo.interfaceIndex != 0)
                        {
                            ipStr = string.Format("{0}%{1}", deviceInfo.ipAddress, deviceInfo.interfaceIndex);
                        }
                        deviceInfo.tunnelSshClient?.Dispose();
                        deviceInfo.tunnelSshClient = new SshClient(ipStr, 22, deviceLogin.name, deviceLogin.password);
                        deviceInfo.tunnelSshClient.ConnectionInfo.Timeout = new TimeSpan(0, 0, 5);
                        deviceInfo.tunnelSshClient.Connect();
                        break;
                    }
                    catch (Exception ex) 
                    {
                        deviceInfo.lockStatus = true;
                        deviceInfo.status = "Failed";
                        deviceInfo.message = "Unlock failed";
                        deviceInfo.changePassword = false;
                        Setting._logger.LogEvent(deviceInfo.ipAddress + " " + ex.Message.ToString());
                        sshCount++;
                    }
                } while(sshCount < 3);

                if (deviceInfo.tunnelSshClient.IsConnected)
                {
                    // Opens a shell and, after one second, reads its output up to the first prompt
                    // character ($, #, > or :) or for two seconds, which clears the login banner.
                    var streamTCP = deviceInfo.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 1024 * 64);
                    // just for clean out the inital message
                    Thread.Sleep(1000);
                    streamTCP.Expect(new System.Text.RegularExpressions.Regex(@"([$#>:])"), new System.TimeSpan(0, 0, 2));

                    // The new forward reuses the port the previous forward was bound to, so the
                    // local tunnel address stays the same. With no previous forward the port stays
                    // 0, and the address below is built from BoundPort after Start.
                    uint boundPort = 0;
                    if (deviceInfo.tunnelport != null)
                    {
                        boundPort = deviceInfo.tunnelport.BoundPort;
                        deviceInfo.tunnelport.Stop();
                        deviceInfo.tunnelport.Dispose();
                    }
                    // Local connections are carried through SSH to FindPlatform.AgentPort on the
                    // device's own localhost.
                    deviceInfo.tunnelport = new ForwardedPortLocal("localhost", boundPort, "localhost", FindPlatform.AgentPort);
     
                    deviceInfo.tunnelport.Exception += MEMDeviceUCO.port_Exception;
                    deviceInfo.tunnelport.RequestReceived += MEMDeviceUCO.port_RequestReceived;
                    deviceInfo.tunnelSshClient.AddForwardedPort(deviceInfo.tunnelport);
                    if (!deviceInfo.tunnelport.IsStarted)
                    {
                        deviceInfo.tunnelport.Start();
                    }
                    // Later API calls reach the device through this address, for example
                    // localhost:50123.
                    deviceInfo.tunnelIP = "localhost:" + deviceInfo.tunnelport.BoundPort.ToString();

                    statuscode = MEMDeviceUCO.LoginAndGetDeviceInfo(deviceInfo, deviceLogin);
                }
                else 
                {
                    Setting._logger.LogEvent(deviceInfo.ipAddress + " " + deviceInfo.interfaceIndex.ToString() + " connectRetry retry" + sshCount.ToString());
                }
            }

            return statuscode;
        }
        catch (Exception ex) {
            Setting._logger.LogEvent(deviceInfo.ipv6Address + " " + ex.Message.ToString());
        }
        return statuscode;
    }

    /// <summary>
    /// Reads the device's ethernets over the current tunnel and keeps the one whose id equals the
    /// id of the job's first ethernets entry, so every device in the job targets that same
    /// interface id. With no match, FindIndex returns -1 and the indexer throws, which
    /// ExecuteConfigTask turns into 400.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:驗證平台相容性", Justification = "<Pending>")]
    private int GetLanID(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo, DeviceLogin deviceLogin)
    {
        int statuscode = 0;
        OverallEthernetRoot ethernets = MemPlatformInfo.Device.GetEthernetsInfo(deviceInfo.tunnelIP, ref statuscode, deviceLogin);
        int existingManagedDeviceIndex = ethernets.data.ethernets.FindIndex(ethernets => ethernets.id.Equals(assignIPOfJobs.assignIPItem.ethernets[0].id));
        ethernetsItem = ethernets.data.ethernets[existingManagedDeviceIndex];
        return statuscode;
    }

    /// <summary>
    /// Set IP info
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="applyEthernetsItem"></param>
    /// <param name="deviceLogin"></param>
    /// <param name="responseString"></param>
    /// <returns></returns>
    public int SetIPInfo(string ipAddress, AssignIPRoot applyEthernetsItem, Login deviceLogin, ref string responseString)
    {
        // Builds the PUT body by starting from the interface's current settings and overlaying the
        // requested ones, then sends it to the tunnel address. Returns the request status, or 400
        // if anything throws, and stores an error reply in errorMessage.
        int statuscode = 0;
        lock (Lock)
        {
            try 
            {
                EthernetsAssignItem newSetEthernetsItem = new EthernetsAssignItem();
                newSetEthernetsItem.profiles = new List<EthernetProfilesItem>();
                EthernetProfilesItem applyProfilesitem = new EthernetProfilesItem();
                newSetEthernetsItem.profiles.Add(applyProfilesitem);
                
                #region fill in default base value
                newSetEthernetsItem.id = ethernetsItem.id;
                newSetEthernetsItem.displayName = ethernetsItem.displayName;
                newSetEthernetsItem.name = ethernetsItem.name;
                newSetEthernetsItem.mode = ethernetsItem.mode;
                newSetEthernetsItem.wan = ethernetsItem.wan;
                newSetEthernetsItem.enable = ethernetsItem.enable;
                newSetEthernetsItem.profileTimeout = ethernetsItem.profileTimeout;
                newSetEthernetsItem.profileRetry = ethernetsItem.profileRetry;
                // Only Bridge use
                newSetEthernetsItem.bridgeIpv4 = ethernetsItem.bridgeIpv4;

                newSetEthernetsItem.dhcpServer = ethernetsItem.dhcpServer;
                newSetEthernetsItem.connectionKeepAlive = ethernetsItem.connectionKeepAlive;
                // From here, profiles is the device's own profile list, so profiles[0] below
                // refers to its first existing profile; an empty list makes profiles[0] throw into
                // the catch.
                newSetEthernetsItem.profiles = ethernetsItem.profiles;

                // Zero values are replaced with 90 and 2, so the request never sends zero for
                // timeout or retry.
                if (ethernetsItem.profileTimeout == 0)
                {
                    newSetEthernetsItem.profileTimeout = 90;
                }
                if (ethernetsItem.profileRetry == 0)
                {
                    newSetEthernetsItem.profileRetry = 2;
                }
                // For Lan1 and Lan2
                if (ethernetsItem.connectionKeepAlive == null)
                {
                    // A missing keep-alive block is sent as enabled.
                    newSetEthernetsItem.connectionKeepAlive = new ConnectionKeepAlive();
                    newSetEthernetsItem.connectionKeepAlive.enable = true;
                }
                #endregion

                #region fill in each ethernets value
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();
                memDeviceTask.method = "PUT";
                memDeviceTask.path = string.Format("/api/v1/device/network/overall?type=ethernets");
                newSetEthernetsItem.profiles[0].activate = true;

                // For an enabled interface, the requested mode and methods are applied, and for
                // static, the address fields as well. ipv4Method auto is sent as dhcp, wan is true
                // only for mode wan, and ipMethod ipv4 forces ipv6Method to auto. Example: mode
                // lan with ipv4Method auto gives mode lan, wan false and ipv4Method dhcp.
                if (applyEthernetsItem.enable)
                {
                    string ipMethod = applyEthernetsItem.profiles[0].ipv4Method == "auto" ? "dhcp" : applyEthernetsItem.profiles[0].ipv4Method;
                    newSetEthernetsItem.enable = true;
                    // Because the bridge mode has become wan mode.
                    newSetEthernetsItem.mode = applyEthernetsItem.mode;
                    newSetEthernetsItem.wan = applyEthernetsItem.mode.Equals("wan") ? true : false;
                    newSetEthernetsItem.profiles[0].activate = true;
                    newSetEthernetsItem.profiles[0].ipv4Method = ipMethod;
                    newSetEthernetsItem.profiles[0].ipMethod = applyEthernetsItem.profiles[0].ipMethod;
                    newSetEthernetsItem.profiles[0].ipv6Method = applyEthernetsItem.profiles[0].ipv6Method;
                    if (newSetEthernetsItem.profiles[0].ipMethod.Equals("ipv4"))
                    {
                        newSetEthernetsItem.profiles[0].ipv6Method = "auto";
                    }
                    Setting._logger.LogEvent("{0} applyEthernetsItem ip : {1}", ipAddress, applyEthernetsItem.profiles[0].ip);
                    if (ipMethod.Equals("static"))
                    {
                        newSetEthernetsItem.profiles[0].ip = applyEthernetsItem.profiles[0].ip;
                        newSetEthernetsItem.profiles[0].netmask = applyEthernetsItem.profiles[0].netmask;
                        newSetEthernetsItem.profiles[0].gateway = applyEthernetsItem.profiles[0].gateway;
                        newSetEthernetsItem.profiles[0].dns = applyEthernetsItem.profiles[0].dns;
                        Setting._logger.LogEvent("{0} newSetEthernetsItem ip : {1}", ipAddress, newSetEthernetsItem.profiles[0].ip);
                    }
                }
                else 
                {
                    // A disabled request changes only ipMethod to ipv6, so enable and the other
                    // fields keep the device's current values.
                    newSetEthernetsItem.profiles[0].ipMethod = "ipv6";
                }
                #endregion

                AssignIPConfigurations assignIPConfigurations = new AssignIPConfigurations();
                assignIPConfigurations.ethernets = new List<EthernetsAssignItem>();
                assignIPConfigurations.ethernets.Add(newSetEthernetsItem);
                Setting._logger.LogEvent("{0} assignIPConfigurations : {1}, tunnelIP {2}", assignIPConfigurations.ethernets[0].profiles[0].ip, newSetEthernetsItem.profiles[0].ip, ipAddress);
                // The body is a single-element ethernets list serialized as indented JSON.
                memDeviceTask.payload = Newtonsoft.Json.JsonConvert.SerializeObject(assignIPConfigurations, Newtonsoft.Json.Formatting.Indented);
                
                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                memDeviceApi.Execute(memDeviceTask, ref statuscode, ref responseString, 300);

                // Any body containing the text error replaces errorMessage with its parsed form.
                // Status 0 with no body is recorded as an expired session with code 401, while the
                // returned status stays 0.
                if (responseString != null) 
                {
                    if (responseString.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseString);
                    }
                } 
                else if (statuscode == 0 && responseString == null)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                } 
            }
            catch (Exception ex) 
            {
                statuscode = 400;
                Setting._logger.LogEvent("Set IP Info  Exception : {0}", ex);
            }
        }
        return statuscode;
    }

    public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus) 
    {

    }

    public void GetPayloadItem(object payload) 
    {

    }

    /// <summary>
    /// Inserts a colon after every two characters of each twelve-character run; for example,
    /// 001122334455 becomes 00:11:22:33:44:55, and a string shorter than twelve characters is
    /// returned unchanged.
    /// </summary>
    private static string GetMacString(string mac)
    {
        var ambil12digitterakhir = "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
        var format12digitdgnstrip = "$1:$2:$3:$4:$5:$6";
        mac = Regex.Replace(mac, ambil12digitterakhir, format12digitdgnstrip);
        return mac;
    }
}
