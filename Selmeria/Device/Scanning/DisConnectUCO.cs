/*
 * Resets every platform device in the shared Job.Setting._tpeAndPlatformList to a locked entry and
 * tears down its SSH tunnel. Each entry is replaced under JobLock by a new DeviceInfo that copies
 * only addressing, model, scan and target fields, so versions, serial number and the tunnel
 * references are not carried over. The original object is then used to close the tunnel, and the
 * callback is told "stop" only for tunnels that were still connected.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using System.Collections.Generic;

namespace Selmeria.Device.Scanning
{
    public class DisConnectUCO
    {
        /// <summary>
        /// Optional callback taking the action string and a status; it is invoked only for devices
        /// whose SSH client was connected.
        /// </summary>
        public JobStatusCallBack? _jobStatusCallBack { get; set; }
        public delegate void JobStatusCallBack(string status,JobStatus jobStatus);

        public DisConnectUCO()
        {

        }

        public void DisConnectSSHTunnel()
        {
            // The list count is read outside JobLock on every pass, while each entry is replaced
            // inside it.
            for (var d = 0; d < Job.Setting._tpeAndPlatformList.data.platformDevices.Count; d++)
            {
                DeviceInfo originalDevice = Job.Setting._tpeAndPlatformList.data.platformDevices[d];
                lock (Job.Setting.JobLock)
                {
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d] = new();
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].lockStatus = true;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].modelName = originalDevice.modelName;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].ipAddress = originalDevice.ipAddress;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].ipv4Address = originalDevice.ipv4Address;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].ipv6Address = originalDevice.ipv6Address;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].interfaceIndex = originalDevice.interfaceIndex;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].scanType = originalDevice.scanType;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].mdns = originalDevice.mdns;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].target = originalDevice.target;
                    Job.Setting._tpeAndPlatformList.data.platformDevices[d].port = originalDevice.port;
                }

                // A connected client is asked to exit its shell before disconnecting; the
                // forwarded port is stopped and disposed after the client.
                if (originalDevice.tunnelSshClient != null &&
                    originalDevice.tunnelSshClient.IsConnected)
                {
                    // Opens an xterm shell stream of 80 columns by 60 rows, 800×600 pixels, with a
                    // 65536-byte buffer, used only to send "exit".
                    var stream = originalDevice.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
                    stream.WriteLine($"exit");
                    stream.Close();
                    originalDevice.tunnelSshClient.Disconnect();
                    originalDevice.tunnelSshClient.Dispose();
                    originalDevice.tunnelport?.Stop();
                    originalDevice.
                    tunnelport?.Dispose();
                    Job.Setting._logger.LogEvent(originalDevice.ipAddress + " Disconnect");
                    if (_jobStatusCallBack != null)
                    {
                        JobStatus jobStatus = new();
                        jobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                        DeviceOperationStatusList deviceStatusList = new DeviceOperationStatusList();
                        deviceStatusList.modelName = originalDevice.modelName;
                        deviceStatusList.ipAddress = originalDevice.ipAddress;
                        deviceStatusList.ipv4Address = originalDevice.ipv4Address;
                        deviceStatusList.ipv6Address = originalDevice.ipv6Address;
                        deviceStatusList.interfaceIndex = originalDevice.interfaceIndex;
                        // The serial number comes from the original object because the reset entry
                        // no longer has it.
                        deviceStatusList.serialNumber = originalDevice.serialNumber;
                        deviceStatusList.lockStatus = true;
                        deviceStatusList.overallStatus = "disconnected";
                        deviceStatusList.message = new Message();
                        deviceStatusList.message.value = "Locked";
                        deviceStatusList.messageDetails = "Your session has expired due to inactivity. Please scan again to continue using Swift.";
                        jobStatus.provisioningAction = "security";
                        jobStatus.deviceOperationStatusList.Add(deviceStatusList);
                        _jobStatusCallBack?.Invoke("stop", jobStatus);
                        Job.Setting._logger.LogEvent(originalDevice.ipAddress + " Invoke Locked");
                    }
                }
                else if (originalDevice.tunnelSshClient != null)
                {
                    originalDevice.tunnelport?.Stop();
                    originalDevice.tunnelport?.Dispose();
                    originalDevice.tunnelSshClient.Dispose();
                    Job.Setting._logger.LogEvent(originalDevice.ipAddress + " Disconnect");
                }
            }
        }
    }
}
