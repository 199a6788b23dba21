using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    /// <summary>
    /// Works on an industrial computer over its SSH shell: which agent it runs (the Swift agent,
    /// or the built-in edge agent of MIL 3.4 and newer), whether the agent answers, the first
    /// password change that a new device asks for, and the tunnel to the agent's HTTPS port.
    /// Shell commands run after "sudo su", so they see the root account of the device.
    /// </summary>
    public class FindPlatform
    {
        public const string SwiftAgent = "selmeria-swift-agent";
        public const string SwiftEdge = "selmeria-swift-edge";
        public const int AgentPort = 8443;

        /// <summary>
        /// Oldest Swift agent that this program works with; an older one is updated first.
        /// </summary>
        public static Version _mem_version = new Version(1, 0, 0);

        private static readonly object _portLock = new object();
        private readonly object _listLock = new object();
        private int _waitTime = 10;

        public int _deviceCount { get; set; }
        public int _deviceFinishCount { get; set; }
        public PlatformAccount platformAccount { get; set; }
        public List<DeviceInfo> _newplatformInfoList { get; set; } = new List<DeviceInfo>();

        /// <summary>
        /// Seconds to wait for each answer of the device's shell.
        /// </summary>
        public void SetWaitTime(int seconds)
        {
            _waitTime = seconds;
        }

        /// <summary>
        /// Runs one command in the shell and returns what it printed.
        /// </summary>
        public static string RunCommand(ShellStream stream, string command, int waitSeconds = 10)
        {
            RunCommand(stream, command, TimeSpan.FromSeconds(waitSeconds), out string output);
            return output;
        }

        /// <summary>
        /// Runs one command line in the shell and returns its exit status (-1 when it did not end
        /// within the timeout; it is then interrupted) and what it printed. The marks are written
        /// with split quotes, so the echoed command line never matches them.
        /// </summary>
        public static int RunCommand(ShellStream stream, string command, TimeSpan timeout, out string output)
        {
            string mark = Guid.NewGuid().ToString("N").Substring(0, 12);
            stream.WriteLine("echo \"BEGIN\"\"" + mark + "\"; " + command + "; echo \"END\"\"" + mark + ":$?\"");
            string text = stream.Expect(new Regex("END" + mark + @":\d+\r?\n"), timeout);
            Match match = text == null ? Match.Empty : Regex.Match(text, "BEGIN" + mark + @"\r?\n(?<output>[\s\S]*?)END" + mark + @":(?<status>\d+)");
            if (!match.Success)
            {
                stream.Write("\u0003");
                stream.Expect(new Regex(@"[#$>]\s*$"), TimeSpan.FromSeconds(10));
                output = string.Empty;
                return -1;
            }
            output = match.Groups["output"].Value.Replace("\r", string.Empty).Trim();
            return int.Parse(match.Groups["status"].Value);
        }

        private static string PackageVersion(ShellStream stream, string package)
        {
            string output = RunCommand(stream, "dpkg-query -W -f='${Status} ${Version}\\n' " + package + " 2>/dev/null");
            Match match = Regex.Match(output, @"install ok installed (\S+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// True when the device runs the built-in edge agent (MIL 3.4 and newer) instead of the
        /// Swift agent.
        /// </summary>
        public static bool CheckSwiftEdgeInstall(DeviceInfo deviceInfo, ShellStream stream)
        {
            return PackageVersion(stream, SwiftEdge) != null;
        }

        public static bool CheckSelmeriaEdgeInstall(DeviceInfo deviceInfo, ShellStream stream)
        {
            return CheckSwiftEdgeInstall(deviceInfo, stream);
        }

        /// <summary>
        /// True when the Swift agent is installed; its version goes to swiftAgentVesion.
        /// </summary>
        public static bool CheckSwiftAgentInstall(DeviceInfo deviceInfo, ShellStream stream)
        {
            string version = PackageVersion(stream, SwiftAgent);
            if (version != null)
            {
                Match match = Regex.Match(version, @"\d+(\.\d+)+");
                deviceInfo.swiftAgentVesion = match.Success ? match.Value : version;
            }
            return version != null;
        }

        /// <summary>
        /// Installs the newest Swift agent package kept in the program's Package folder and reads
        /// the installed version again.
        /// </summary>
        public static void PrepareInstallSwiftAgent(DeviceInfo deviceInfo, ShellStream stream, ref bool haveAgent)
        {
            string folder = Path.Combine(Job.Setting._BaseDirectoryPath ?? AppDomain.CurrentDomain.BaseDirectory, "Package");
            string package = Directory.Exists(folder) ? Directory.GetFiles(folder, SwiftAgent + "*.deb").OrderBy(f => f).LastOrDefault() : null;
            if (package == null)
            {
                Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " no " + SwiftAgent + " package in " + folder);
                return;
            }
            string remotePath = "/tmp/" + Path.GetFileName(package);
            var scpParameter = new SCPParameter
            {
                ipAddress = deviceInfo.ipAddress,
                interfaceIndex = deviceInfo.interfaceIndex,
                username = deviceInfo.platformAccount.name,
                password = deviceInfo.platformAccount.password,
                localFilePath = package,
                remoteFilePath = remotePath
            };
            if (SSHController.CopyFileRetry(scpParameter))
            {
                RunCommand(stream, "dpkg -i '" + remotePath + "' && rm -f '" + remotePath + "'", 300);
                haveAgent = CheckSwiftAgentInstall(deviceInfo, stream);
            }
        }

        /// <summary>
        /// Waits until the Swift agent service is active; starts it (or restarts it when asked)
        /// when it is not.
        /// </summary>
        public static void CheckSwiftAgentStatus(DeviceInfo deviceInfo, ShellStream stream, bool restart)
        {
            if (restart)
            {
                RunCommand(stream, "systemctl restart " + SwiftAgent, 60);
            }
            for (int i = 0; i < 10; i++)
            {
                if (RunCommand(stream, "systemctl is-active " + SwiftAgent).Split('\n').Any(line => line.Trim() == "active"))
                {
                    return;
                }
                RunCommand(stream, "systemctl start " + SwiftAgent, 60);
                Thread.Sleep(3000);
            }
            Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " " + SwiftAgent + " is not active");
        }

        /// <summary>
        /// True when the agent answers on the device itself and is ready.
        /// </summary>
        public static bool CheckWelcome(DeviceInfo deviceInfo, ShellStream stream)
        {
            string output = RunCommand(stream, "curl -sk https://localhost:" + AgentPort + "/api/_/welcome", 30);
            return output.Contains("\"normal\"") && output.Contains("\"ready\"");
        }

        /// <summary>
        /// The MIL release of the device (its OS release) goes to MIL.
        /// </summary>
        public static void CheckMil(DeviceInfo deviceInfo, ShellStream stream)
        {
            Match match = Regex.Match(RunCommand(stream, "grep '^VERSION_ID=' /etc/os-release"), "VERSION_ID=\"?([^\"\\s]+)");
            if (match.Success)
            {
                deviceInfo.MIL = match.Groups[1].Value;
            }
        }

        /// <summary>
        /// Model name and firmware (BIOS) version as the device's firmware tables give them.
        /// </summary>
        public static void GetModelNameFWversion(DeviceInfo deviceInfo, ShellStream stream)
        {
            string model = RunCommand(stream, "cat /sys/class/dmi/id/product_name 2>/dev/null");
            string firmware = RunCommand(stream, "cat /sys/class/dmi/id/bios_version 2>/dev/null");
            if (!string.IsNullOrEmpty(model))
            {
                deviceInfo.modelName = model;
            }
            if (!string.IsNullOrEmpty(firmware))
            {
                deviceInfo.firmwareVersion = firmware;
            }
        }

        /// <summary>
        /// Pings the all-nodes address on each IPv6 interface so that the neighbour table knows
        /// the devices again (after a reboot or a new address).
        /// </summary>
        public void PingIPv6NetworkInterfaces()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up || !networkInterface.Supports(NetworkInterfaceComponent.IPv6)
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                try
                {
                    int index = networkInterface.GetIPProperties().GetIPv6Properties().Index;
                    new Ping().Send("ff02::1%" + index, 1000);
                }
                catch (Exception ex)
                {
                    Job.Setting._logger.LogEvent("PingIPv6NetworkInterfaces " + networkInterface.Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Waits for the device to answer again after it restarts (up to five minutes).
        /// </summary>
        public static bool CheckPingStatus(DeviceInfo deviceInfo)
        {
            SSHController ssh = new SSHController();
            for (int retry = 0; retry < 30; retry++)
            {
                Thread.Sleep(10000);
                new FindPlatform().PingIPv6NetworkInterfaces();
                bool ping = deviceInfo.interfaceIndex != 0 && ssh.PingHost($"{deviceInfo.ipAddress}%{deviceInfo.interfaceIndex}");
                if (ping || ssh.PingHost(deviceInfo.ipAddress))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits until the shell prints the text, for at most the given number of seconds times ten.
        /// </summary>
        public static bool WaitForProcessEnd(ShellStream stream, string text, int waitTime)
        {
            return stream.Expect(new Regex(Regex.Escape(text), RegexOptions.IgnoreCase), TimeSpan.FromSeconds(waitTime * 10)) != null;
        }

        /// <summary>
        /// Opens a new SSH session with the new password and becomes root in its shell.
        /// </summary>
        public static ShellStream Reconnect(DeviceInfo deviceInfo, string username, string password, ShellStream stream)
        {
            stream?.Dispose();
            string address = deviceInfo.interfaceIndex != 0 ? $"{deviceInfo.ipAddress}%{deviceInfo.interfaceIndex}" : deviceInfo.ipAddress;
            deviceInfo.tunnelSshClient?.Dispose();
            deviceInfo.tunnelSshClient = new SshClient(address, 22, username, password);
            deviceInfo.tunnelSshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
            deviceInfo.tunnelSshClient.Connect();
            ShellStream shellStream = deviceInfo.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
            shellStream.Expect(new Regex(@"[$#>:]"), TimeSpan.FromSeconds(2));
            shellStream.WriteLine("sudo su");
            Thread.Sleep(500);
            shellStream.WriteLine(password);
            Thread.Sleep(500);
            return shellStream;
        }

        /// <summary>
        /// Forwards a local port to the agent's HTTPS port over the device's SSH session; the
        /// device is then reached at tunnelIP.
        /// </summary>
        public static void SetTunnel(DeviceInfo deviceInfo)
        {
            uint port;
            lock (_portLock)
            {
                port = deviceInfo.tunnelport != null ? deviceInfo.tunnelport.BoundPort : Setting._port++;
            }
            if (deviceInfo.tunnelport != null)
            {
                deviceInfo.tunnelport.Stop();
                deviceInfo.tunnelport.Dispose();
            }
            deviceInfo.tunnelport = new ForwardedPortLocal("localhost", port, "localhost", AgentPort);
            deviceInfo.tunnelport.Exception += MEMDeviceUCO.port_Exception;
            deviceInfo.tunnelport.RequestReceived += MEMDeviceUCO.port_RequestReceived;
            deviceInfo.tunnelSshClient.AddForwardedPort(deviceInfo.tunnelport);
            deviceInfo.tunnelport.Start();
            deviceInfo.tunnelIP = "localhost:" + port;
        }

        /// <summary>
        /// Worker for a device that must change its password before use (a new device): answers
        /// the password change that its SSH login asks for with platformAccount.newPassword, logs
        /// in again, opens the tunnel and reads the device. The device goes to
        /// _newplatformInfoList; on failure its status and messageDetails say why.
        /// </summary>
        public void BGW_GetPlatformInfo(object sender, DoWorkEventArgs e)
        {
            List<object> list = e.Argument as List<object>;
            DeviceInfo deviceInfo = (DeviceInfo)list[0];
            string oldPassword = deviceInfo.platformAccount.password;
            string newPassword = platformAccount.newPassword;
            try
            {
                string address = deviceInfo.interfaceIndex != 0 ? $"{deviceInfo.ipAddress}%{deviceInfo.interfaceIndex}" : deviceInfo.ipAddress;
                using (var client = new SshClient(address, 22, deviceInfo.platformAccount.name, oldPassword))
                {
                    client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(_waitTime);
                    client.Connect();
                    ShellStream stream = client.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
                    string reply = stream.Expect(new Regex(@"[$#>:]"), TimeSpan.FromSeconds(_waitTime)) ?? string.Empty;
                    if (reply.Contains("You are required to change your password") || reply.Contains("You must change your password"))
                    {
                        if (!reply.Contains("Current password"))
                        {
                            WaitForProcessEnd(stream, "Current password", 1);
                        }
                        stream.WriteLine(oldPassword);
                    }
                    else
                    {
                        stream.WriteLine("sudo su");
                        Thread.Sleep(500);
                        stream.WriteLine(oldPassword);
                        Thread.Sleep(500);
                        stream.WriteLine("passwd " + deviceInfo.platformAccount.name);
                    }
                    WaitForProcessEnd(stream, "New password", 1);
                    stream.WriteLine(newPassword);
                    WaitForProcessEnd(stream, "Retype new password", 1);
                    stream.WriteLine(newPassword);
                    if (!WaitForProcessEnd(stream, "password updated successfully", 3))
                    {
                        throw new InvalidOperationException("The new password was not accepted.");
                    }
                }

                deviceInfo.platformAccount.password = newPassword;
                deviceInfo.changePassword = false;
                ShellStream rootStream = Reconnect(deviceInfo, deviceInfo.platformAccount.name, newPassword, null);
                deviceInfo.edge = CheckSwiftEdgeInstall(deviceInfo, rootStream);
                if (deviceInfo.edge)
                {
                    deviceInfo.status = "Failed";
                    deviceInfo.lockStatus = true;
                    deviceInfo.message = "Unlock failed";
                    deviceInfo.messageDetails = "Selmeria Swift v2.0.0 or later is required to support Selmeria computers running MIL 3.4 or newer. Please install the required version of Swift.";
                }
                else
                {
                    CheckSwiftAgentInstall(deviceInfo, rootStream);
                    SetTunnel(deviceInfo);
                    CheckSwiftAgentStatus(deviceInfo, rootStream, false);
                    DeviceLogin login = new DeviceLogin { name = deviceInfo.platformAccount.name, password = newPassword, acceptEULA = true };
                    if (MEMDeviceUCO.LoginAndGetDeviceInfo(deviceInfo, login) != 200)
                    {
                        deviceInfo.status = "Failed";
                        deviceInfo.lockStatus = true;
                        deviceInfo.messageDetails = "Unable to access the device. Please try again.";
                    }
                }
            }
            catch (Exception ex)
            {
                deviceInfo.status = "Failed";
                deviceInfo.message = "Configuration failed";
                deviceInfo.messageDetails = ex.Message.Contains("password") ? "Incorrect username or password. Please try again." : ex.Message;
                Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " BGW_GetPlatformInfo " + ex.Message);
            }
            lock (_listLock)
            {
                _newplatformInfoList.Add(deviceInfo);
                _deviceFinishCount++;
            }
        }
    }
}
