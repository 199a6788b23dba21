/*
 * Installs a system image from media already attached to a device, then waits for the device to
 * come back. ExecuteConfigTask builds a login from the device's platform account and sends the
 * install-image PUT through InstallImageFromUSBorSD. On a 200 it waits, then pings the device
 * repeatedly, and reachability alone decides success; status and message are written both to the
 * shared Setting._tpeAndPlatformList entry and to the job's per-device status. CreateConnect is a
 * separate SSH helper that logs in after a reboot, handles a forced password change or EULA
 * prompt, then sets up the tunnel. systemImageFromFileOfJobsMEM must be set before
 * ExecuteConfigTask runs.
 */
using System;
using System.Collections.Generic;
using Selmeria.Device.Job;
using System.Threading;
using Selmeria.Device.Scanning;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using Renci.SshNet;
using System.Text.RegularExpressions;
using System.Linq;
using Renci.SshNet.Common;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.SystemUpgrade;

public class SystemImageFromFileUCO : ISettingSystemUpgradeBehavior {
    public SystemImageFromFileOfJobsMEM systemImageFromFileOfJobsMEM { get; set; }
    public static bool updateImage { get; set; }
    public string serialNumber { get; set; }
    /// <summary>
    /// Reset at the start of each ExecuteConfigTask and replaced when the install response mentions
    /// "error"; a non-null error then becomes messageDetails.
    /// </summary>
    public ErrorData errorMessage { get; set; }

    /// <summary>
    /// Returns 200 when the device answers a ping after the install, 0 when the install was not
    /// accepted or the device never answered, and 400 if anything throws.
    /// </summary>
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo) {
        try {
            errorMessage = new ErrorData();
            DeviceLogin platformLogin = new DeviceLogin {
                name = deviceInfo.platformAccount.name,
                token = deviceInfo.platformAccount.token,
                acceptEULA = deviceInfo.platformAccount.acceptEULA,
                password = deviceInfo.platformAccount.password,
                id = deviceInfo.id
            };
            var result = 0;
            // result is filled through ref by the API call; the helper sets it to 400 if the
            // request throws.
            InstallImageFromUSBorSD(deviceInfo.tunnelIP, ref result, platformLogin);
            // Matched by IP address. If no entry matches, FindIndex gives -1, the indexed writes
            // below throw, and the catch returns 400.
            var finishedDeviceId = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice =>
                existingDevice.ipAddress == deviceInfo.ipAddress);
            var connectResult = false;
            if (result == 200) {
                Setting._tpeAndPlatformList.data.platformDevices[finishedDeviceId].message = "Processing Device Reboot";
                deviceInfo.message = "Processing Device Reboot";
                // Fixed 90-second wait before the first ping, so the device has time to go down
                // for the reboot.
                Thread.Sleep(90000);
                int retry = 0;
                FindPlatform findPlatform = new FindPlatform();
                SSHController sshController = new SSHController();
                // At most 20 pings 10 s apart: 90 s + 20 × 10 s gives about 290 s, plus ping time,
                // before giving up.
                do {
                    findPlatform.PingIPv6NetworkInterfaces();
                    // A non-zero interfaceIndex is added as an IPv6 zone suffix (address%index),
                    // so a link-local address is pinged through that interface.
                    if(deviceInfo.interfaceIndex != 0) {
                        connectResult = sshController.PingHost($"{deviceInfo.ipAddress}%{deviceInfo.interfaceIndex}");
                    } else {
                        connectResult = sshController.PingHost(deviceInfo.ipAddress);
                    }
                    // Falls back to the bare address and clears interfaceIndex, so later attempts
                    // and later users of deviceInfo drop the zone.
                    if(!connectResult) {
                        connectResult = sshController.PingHost(deviceInfo.ipAddress);
                        deviceInfo.interfaceIndex = 0;
                    }
                    if(connectResult) break;
                    Thread.Sleep(10 * 1000);
                    retry++;
                } while (!connectResult && retry < 20);
                Setting._logger.LogEvent(deviceInfo.ipAddress + " ping retry"+retry.ToString());
            }
            
            // If the install did not return 200, connectResult is still false here, so result
            // becomes 0 even if the device could be reached.
            if(connectResult) {
                Setting._tpeAndPlatformList.data.platformDevices[finishedDeviceId].message = "Upgrade succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Upgrade succeed";
                jobStatus.deviceOperationStatusList[deviceIndex].scanType = ScanType.Reachable;
                Setting._tpeAndPlatformList.data.platformDevices[finishedDeviceId].scanType = ScanType.Reachable;
                result = 200;
            }
            else {
                result = 0;
            }
            // Copies the device's error text from the install response into both the device record
            // and the job status.
            if(errorMessage.error != null) {
                deviceInfo.messageDetails = errorMessage.error.message;
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
            }
        
            return result;
        } catch (Exception) {
            return 400;
        }
    }
    
    /// <summary>
    /// Returns an open shell on the device, or null if SSH fails after five tries. The first login
    /// always uses platformAccount.name with a fixed password, not the password argument. username
    /// is used only for passwd and for the reconnect.
    /// </summary>
    private static ShellStream CreateConnect(DeviceInfo platformInfo, string username, string password, string newpassword) {
        int retryTime = 0;
        FindPlatform findPlatform = new FindPlatform();
        SSHController sshController = new SSHController();
        //step.1 ping the platform device (IPv6 interfaces)
        Thread.Sleep(60 * 1000);
        bool pingResult = false;
        int pingRetry = 0;
        do {
            findPlatform.PingIPv6NetworkInterfaces();
            if(platformInfo.interfaceIndex != 0) {
                pingResult = sshController.PingHost($"{platformInfo.ipAddress}%{platformInfo.interfaceIndex}");
            } else {
                pingResult = sshController.PingHost(platformInfo.ipAddress);
            }
            if(!pingResult) {
                pingResult = sshController.PingHost(platformInfo.ipAddress);
                platformInfo.interfaceIndex = 0;
            }
            if(pingResult) break;
            Thread.Sleep(10 * 1000);
            pingRetry++;
        } while (!pingResult && pingRetry < 30);
        Setting._logger.LogEvent(platformInfo.ipAddress + " ping retry"+ pingRetry.ToString());
        
        string ipAddress;
        
        // Up to five connect attempts, each with a 5 s timeout. A failure waits 20 s before the
        // next try, and a success leaves the loop before that wait.
        do {
            try {
                ipAddress = platformInfo.ipAddress;
                if(platformInfo.interfaceIndex != 0) {
                    ipAddress = $"{platformInfo.ipAddress}%{platformInfo.interfaceIndex}";
                }
                platformInfo.tunnelSshClient = new SshClient(ipAddress, 22, platformInfo.platformAccount.name, "selmeria");
                platformInfo.tunnelSshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                platformInfo.tunnelSshClient.Connect();
                break;
            }
            catch (Exception) {
                retryTime++;
            }
            Thread.Sleep(1000 * 20);
        } while (retryTime < 5);
        // After five failures tunnelSshClient holds the last unconnected client, so IsConnected is
        // what shows the failure.
        if (platformInfo.tunnelSshClient == null || !platformInfo.tunnelSshClient.IsConnected) {
            Setting._logger.LogEvent(platformInfo.ipAddress + " ssh connect failed");
            return null;
        }
        Setting._logger.LogEvent(platformInfo.ipAddress + " ssh connecting");
        ShellStream shellStream;
        shellStream = platformInfo.tunnelSshClient.CreateShellStream("xterm",80,60,800,600,1024*64);
        Thread.Sleep(1000);
        string result = string.Empty;
        // Reads for up to 2 s until the first prompt character ($, #, > or :), to tell which
        // first-login screen is showing.
        result = shellStream.Expect(new Regex(@"([$#>:])"), new TimeSpan(0,0,2));
        // It's the first boot after image updated, need to change password and accept EULA
        // All platforms must have a default password "selmeria" regardless of having the capability to 
        // change the password or not.
        if(result.Contains("You are required to change your password")){
            // changePassword is set even when newpassword is null, so the pending change stays
            // visible to callers.
            platformInfo.changePassword = true;	
            if(newpassword != null){
                // A new shell stream drives the prompts in order (current, new, retype, then the
                // success text), waiting up to a few seconds for each.
                shellStream = platformInfo.tunnelSshClient.CreateShellStream("xterm",80,60,800,600,1024*64);
                FindPlatform.WaitForProcessEnd(shellStream, "Current password", 5);
                shellStream.WriteLine(password);
                FindPlatform.WaitForProcessEnd(shellStream, "New password", 5);
                shellStream.WriteLine(newpassword);
                FindPlatform.WaitForProcessEnd(shellStream, "Retype new password", 5);
                shellStream.WriteLine(newpassword);
                FindPlatform.WaitForProcessEnd(shellStream, "password updated successfully", 3);
                shellStream.Close();
                // The session is dropped because its password is now stale; Reconnect logs in with
                // newpassword and returns the stream used from here on.
                platformInfo.tunnelSshClient.Disconnect();
                // Reconnect with new password
                shellStream = FindPlatform.Reconnect(platformInfo, username, newpassword, shellStream);  
                      
                platformInfo.changePassword = false;	
                platformInfo.platformAccount.password = newpassword;
            }
        }else{
            // Tab and then Enter at the EULA screen, with half-second pauses so each keystroke is
            // taken.
            if(result.Contains("End-User License Agreement")){
                shellStream.WriteLine("\t");
                Thread.Sleep(500);
                shellStream.Write("\r\n");
                Thread.Sleep(500);
            }
            // Enters a root shell with the supplied password, so the passwd below and SetTunnel
            // run after sudo has been given the password.
            shellStream.WriteLine("sudo su");
            Thread.Sleep(500);
            shellStream.WriteLine(password);
            Thread.Sleep(500);
			
            //when we need to change the platform password (e.g. enteringDeviceDiscoveryAccount)
            if(platformInfo.changePassword){
                // Set by callers before CreateConnect when the account password should be
                // replaced; passwd is answered with newpassword twice.
                shellStream.WriteLine("sudo passwd "+username);
                Thread.Sleep(500);
                FindPlatform.WaitForProcessEnd(shellStream, "New password", 5);
                shellStream.WriteLine(newpassword);
                FindPlatform.WaitForProcessEnd(shellStream, "Retype new password", 5);
                shellStream.WriteLine(newpassword);
                platformInfo.changePassword = false;	
                platformInfo.platformAccount.password = newpassword;
            }
        }

        // Runs on both branches, after the login dialogue is finished.
        FindPlatform.SetTunnel(platformInfo);
        
        return shellStream;
    }
    
    public void GetPayloadItem(Object payload) {
    }

    public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus) {
    }
    
    /// <summary>
    /// Sends the job's image name and approach as a PUT and returns status and body through ref
    /// parameters. Any body containing the text "error" is parsed as ErrorData into errorMessage.
    /// </summary>
    public void InstallImageFromUSBorSD(string ipAddress, ref int statusCode, Login deviceLogin) {
        try {
            InstallImageRoot installImageRoot = new InstallImageRoot {
                imageName = systemImageFromFileOfJobsMEM.imageName,
                approach = systemImageFromFileOfJobsMEM.approach
            };
            var responseBody = string.Empty;
            MEMDeviceTask deviceTask = new MEMDeviceTask {
                method = "PUT",
                path = $"/api/v1/system/install-image",
                payload = JsonConvert.SerializeObject(installImageRoot, Formatting.Indented)
            };
            MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
            deviceApi.Execute(deviceTask, ref statusCode, ref responseBody);
            if (responseBody != null && responseBody.Contains("error")) {
                errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseBody);
            }
        }
        catch (Exception e) {
            // errorMessage keeps whatever it held before; only the status is set.
            statusCode = 400;
            Setting._logger.LogEvent("Install Image From USB or SD  Exception : {0}", e);
        }
    }
}
