/*
 * Resets a device's connection manager to its defaults through the HTTP API and then rebuilds the
 * tunnel. ExecuteConfigTask sends the request to the tunnel address. When the status is 200 or 0
 * it marks the device as resetting and returns whatever MEMDeviceUCO.ReSetTunnel returns. Any
 * other status marks the device as failed and copies any error text into the job entry.
 * CreateConnect waits for a device to answer pings, opens an SSH session, gets through a forced
 * password change or the license prompt, becomes root with sudo and ends by calling
 * FindPlatform.SetTunnel.
 */
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Utility;
using Newtonsoft.Json;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Setting = Selmeria.Device.Job.Setting;
using ErrorData = Selmeria.Device.Job.ErrorData;

namespace Selmeria.Device.Reset
{
    public class ResetMCMUCO : ISettingResetBehavior
    {
        public ResetDefaultOfJobs resetDefaultOfJobs { get; set; }
        public Selmeria.Device.Job.ErrorData errorMessage { get; set; }
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            try
            {
                errorMessage = new Selmeria.Device.Job.ErrorData();
                var deviceLogin = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };
                int statusCode = 0;

                SetReset(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                // Status 0, which means no response, is accepted along with 200, so the tunnel
                // rebuild still runs after an unanswered request.
                if (statusCode == 200 || statusCode == 0)
                {
                    // Finds the device's entry in the shared platform list by ipAddress.
                    int _index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == deviceInfo.ipAddress);
                    Setting._tpeAndPlatformList.data.platformDevices[_index].message = "Processing Device Reset";
                    deviceInfo.message = "Processing Device Reset";
                    // The returned status is replaced by ReSetTunnel's result, so the outcome
                    // ResetUCO sees comes from the tunnel step rather than from the reset request.
                    statusCode = MEMDeviceUCO.ReSetTunnel(deviceInfo, deviceLogin, 10000, true);
                }
                else
                {
                    deviceInfo.message = "Reset failed";
                    // Only an error body parsed by SetReset gives this a value here; a 400 from an
                    // exception inside SetReset leaves it null, so nothing is logged.
                    if (errorMessage.error != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                        Setting._logger.LogEvent(deviceInfo.ipAddress
                            + " statusCode " + statusCode.ToString()
                            + " " + errorMessage.error.message);
                    }

                }
                return statusCode;
            }
            catch (Exception ex)
            {
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Reset] : Unknown Error";
                }
                // Any exception gives 400; the status text is written only when the status list
                // exists.
                return 400;
            }
        }

        /// <summary>
        /// Follows the same flow as the factory reset but targets the connection-manager path with
        /// reset-default=true: an error body goes into errorMessage, a null body with status 0
        /// becomes an expired error with code 401, and an exception sets 400.
        /// </summary>
        private string SetReset(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string result = string.Empty;
            try
            {
                var task = new MEMDeviceTask();
                task.method = "PUT";
                task.path = string.Format("/api/v1/system/connection-manager?reset-default=true");
                var api = new MEMDeviceApi(deviceLogin, ipAddress);
                api.Execute(task, ref statusCode, ref result);

                if (result != null)
                {
                    if (result.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(result);
                    }
                }
                else if (statusCode == 0 && result == null)
                {
                    errorMessage.error = new Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Setting._logger.LogEvent("Set Reset  Exception : {0}", ex);
            }
            return result;
        }

        /// <summary>
        /// Returns a shell on the device, or null when SSH fails to connect 5 times. It changes
        /// platformInfo along the way: interfaceIndex, tunnelSshClient, changePassword and the
        /// stored account password can all be rewritten.
        /// </summary>
        private static ShellStream CreateConnect(DeviceInfo platformInfo, string username, string password, string newpassword)
        {
            int connectCount = 0; //5次
            // Waits 60 seconds before the first ping.
            Thread.Sleep(60000);

            bool result = false;
            int pingRetry = 0;
            // Up to 30 attempts 10 seconds apart. The unscoped fallback ping sets interfaceIndex
            // to 0, so the SSH step below then uses the plain address.
            do
            {
                new FindPlatform().PingIPv6NetworkInterfaces();
                if (platformInfo.interfaceIndex != 0)
                {
                    result = new SSHController().PingHost($"{platformInfo.ipAddress}%{platformInfo.interfaceIndex}");
                }
                else
                {
                    result = new SSHController().PingHost($"{platformInfo.ipAddress}");
                }
                if (!result)
                {
                    result = new SSHController().PingHost($"{platformInfo.ipAddress}");
                    platformInfo.interfaceIndex = 0;
                }
                if (result) { break; }
                System.Threading.Thread.Sleep(10000);
                pingRetry++;
            } while (!result && pingRetry < 30);

            // The SSH attempts below run even when every ping failed.
            Setting._logger.LogEvent(platformInfo.ipAddress + " ping retry" + pingRetry.ToString());
            bool connected = false;
            // A failed connect disposes the half-built client and waits 10 seconds. The fifth
            // failure ends the loop, so at most about 5 × (30 s timeout + 10 s) is spent here.
            while (true)
            {
                try
                {
                    var connectionIP = $"{platformInfo.ipAddress}";
                    if (platformInfo.interfaceIndex != 0)
                    {
                        connectionIP = $"{platformInfo.ipAddress}%{platformInfo.interfaceIndex}";
                    }
                    // The client is kept on platformInfo so the password-change branch, Reconnect
                    // and SetTunnel work on the same connection.
                    platformInfo.tunnelSshClient = new SshClient(connectionIP, 22, platformInfo.platformAccount.name, "selmeria");
                    platformInfo.tunnelSshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                    platformInfo.tunnelSshClient.Connect();
                    connected = true;
                    break;
                }
                catch (Exception e)
                {
                    platformInfo.tunnelSshClient?.Dispose();
                    connectCount++;
                }

                Thread.Sleep(10000);

                if (connectCount >= 5)
                {
                    break;
                }
            }
            if (!connected)
            {
                return null;
            }
            Console.WriteLine(platformInfo.ipAddress + " ssh connecting");
            Setting._logger.LogEvent(platformInfo.ipAddress + " ssh connecting");
            // Opens an xterm shell of 80 columns by 60 rows, 800 by 600 pixels, with a 64 KiB
            // buffer.
            var shellStream = platformInfo.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 1024 * 64);
            Thread.Sleep(1000);
            string reply = string.Empty;
            // Reads until a prompt character such as $, #, > or : appears, waiting at most 2
            // seconds; the text read decides which branch runs.
            reply = shellStream.Expect(new Regex(@"([$#>:])"), TimeSpan.FromSeconds(2));
            // In the forced-change branch each answer is written only after its prompt appears;
            // the session is then dropped and reopened with the new password.
            if (reply.Contains("You are required to change your password"))
            {
                platformInfo.changePassword = true;
                // With no new password the flag stays set and the shell is left at the change
                // prompt.
                if (newpassword != null)
                {
                    Console.WriteLine("[!] MIL2.0 and above");
                    FindPlatform.WaitForProcessEnd(shellStream, "Current password", 1);
                    shellStream.WriteLine($"{password}");

                    FindPlatform.WaitForProcessEnd(shellStream, "New password", 1);
                    shellStream.WriteLine($"{newpassword}");

                    FindPlatform.WaitForProcessEnd(shellStream, "Retype new password", 1);
                    shellStream.WriteLine($"{newpassword}");

                    FindPlatform.WaitForProcessEnd(shellStream, "password updated successfully", 3);
                    shellStream.Close();
                    platformInfo.tunnelSshClient.Disconnect();

                    // The stored password is updated only after Reconnect returns, so it keeps the
                    // old value if Reconnect throws.
                    shellStream = FindPlatform.Reconnect(platformInfo, username, newpassword, shellStream);
                    platformInfo.changePassword = false;
                    platformInfo.platformAccount.password = newpassword;
                }

            }
            else
            {
                // Tab and then Enter, each followed by a half-second pause, answer the license
                // screen before any command is sent.
                if (reply.Contains("End-User License Agreement"))
                {
                    shellStream.WriteLine("\t");
                    System.Threading.Thread.Sleep(500);
                    shellStream.Write("\r\n");
                    System.Threading.Thread.Sleep(500);
                }

                // Becomes root by sending the login password to sudo; fixed 500 ms pauses are used
                // here instead of waiting for the prompts.
                shellStream.WriteLine("sudo su");
                System.Threading.Thread.Sleep(500);
                shellStream.WriteLine($"{password}");
                System.Threading.Thread.Sleep(500);

                // Runs only when an earlier session left changePassword set. passwd is run as
                // root, so only the new password is asked for.
                if (platformInfo.changePassword)
                {
                    shellStream.WriteLine($"sudo passwd {username}");
                    System.Threading.Thread.Sleep(500);
                    FindPlatform.WaitForProcessEnd(shellStream, "New password", 1);
                    shellStream.WriteLine($"{newpassword}");
                    FindPlatform.WaitForProcessEnd(shellStream, "Retype new password", 1);
                    shellStream.WriteLine($"{newpassword}");
                    platformInfo.changePassword = false;
                    platformInfo.platformAccount.password = newpassword;
                }
            }
            // Reached on every connected path, including a forced change with no new password.
            FindPlatform.SetTunnel(platformInfo);
            return shellStream;
        }

        public void GetPayloadItem(object payload)
        {
        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
        }
    }
}
