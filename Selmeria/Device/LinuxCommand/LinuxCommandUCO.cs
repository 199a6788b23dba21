/*
 * Runs the plan's Linux command file on the devices of a plan (LinuxCommandOfJobs), one
 * BackgroundWorker per device, once the device's software upgrade, configuration import, cloud
 * registration and password change are done. The file's text runs as one command over SSH (port
 * 22 of the device's address) with the plan's Linux account; exit status 0 is success. A timeout
 * above 0 limits the run to that many seconds.
 */
using System.ComponentModel;
using System.Diagnostics;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Selmeria.Device.Control;
using Selmeria.Utility;
using static Selmeria.Utility.OperationStatus;

namespace Selmeria.Device.LinuxCommand
{
    /// <summary>
    /// Construct, then call ImportCommand once. ImportCommand sets linuxCommand and commandFilePath
    /// before any worker starts, and the workers then read them.
    /// jobStatus.deviceOperationStatusList is written both by ImportCommand's polling loop and by
    /// the background workers.
    /// </summary>
    public class LinuxCommandUCO
    {
        public JobStatus jobStatus { get; set; }
        public LinuxCommandOfJobs linuxCommandOfJobs { get; set; }
        /// <summary>
        /// Positions in jobStatus.deviceOperationStatusList, not addresses; every later step looks
        /// a device up by this index.
        /// </summary>
        public List<int> deviceIndexList { get; set; }
        private Selmeria.Utility.LinuxCommand linuxCommand;
        private string commandFilePath;

        public LinuxCommandUCO(JobStatus jobStatus, AbstractJobs abstractJobs)
        {
            this.jobStatus = jobStatus;
            linuxCommandOfJobs = (LinuxCommandOfJobs)abstractJobs;
            // Pairs each entry with its position, keeps those not already failed and listed in the
            // job's deviceIpList, and keeps only the positions. For example, entries A (running),
            // B (failed) and C (running), with deviceIpList holding A's and B's addresses, give
            // [0].
            deviceIndexList = jobStatus.deviceOperationStatusList
                .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
                .Where(p => p.deviceOperationStatus.overallStatus != "failed"
                    && abstractJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress))
                .Select(x => x.index).ToList();

            // ImportCommand only ever starts devices marked pending here. The "o" format stamps
            // the time in ISO 8601 form, in UTC.
            deviceIndexList.ForEach(index =>
            {
                jobStatus.deviceOperationStatusList[index].linuxCommandStatus = "pending";
                jobStatus.deviceOperationStatusList[index].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            });
        }

        /// <summary>
        /// Polls every 5 s and starts a worker for each pending device whose earlier steps are done;
        /// returns when no device is pending any more.
        /// </summary>
        public void ImportCommand(string folderName)
        {
            // The job carries the plan's linuxCommand {enable, timeout, linuxCommandFileName, linuxAccount, linuxPassword} as JSON.
            linuxCommand = JsonConvert.DeserializeObject<Selmeria.Utility.LinuxCommand>(linuxCommandOfJobs.linuxCommand);
            // GetFileName drops any folder part of the plan's file name, so the file is always
            // looked for directly in folderName; for example, "cmds/setup.sh" becomes folderName's
            // full path plus "setup.sh". The file is read later by each worker, so a missing file
            // fails each device separately with LINUX_COMMAND_EXCEPTION.
            commandFilePath = Path.GetFullPath(Path.Combine(folderName, Path.GetFileName(linuxCommand.linuxCommandFileName)));

            while (true)
            {
                // Stays true when every listed device is either no longer pending or was started
                // in this pass. The method can therefore return while started workers are still
                // running.
                bool allFinish = true;
                foreach (int deviceIndex in deviceIndexList)
                {
                    DeviceOperationStatusList device = jobStatus.deviceOperationStatusList[deviceIndex];
                    if (!device.linuxCommandStatus.Equals("pending"))
                        continue;
                    // All four earlier steps must pass JobUCO.GetStatus. Otherwise the device
                    // stays pending and keeps the loop going for another pass.
                    if (JobUCO.GetStatus(device.softwareUpgradeStatus) && JobUCO.GetStatus(device.configurationStatus)
                        && JobUCO.GetStatus(device.registrationStatus) && JobUCO.GetStatus(device.passwordStatus))
                    {
                        // Runs synchronously before the worker starts, so the status is already
                        // "running" on the next pass; without it the same device would be given a
                        // second worker.
                        PrepareJobStatus(deviceIndex);
                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += new DoWorkEventHandler(LinuxCommandWork);
                        backgroundWorker.RunWorkerAsync(deviceIndex);
                    }
                    else
                        allFinish = false;
                }
                if (allFinish)
                    break;
                // A device can wait up to these 5 s after its last earlier step completes before
                // its command starts.
                Thread.Sleep(5000);
            }
        }

        private void LinuxCommandWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a thread-pool thread; the boxed index passed to RunWorkerAsync comes
            // back here.
            int deviceIndex = (int)e.Argument;
            DeviceOperationStatusList device = jobStatus.deviceOperationStatusList[deviceIndex];
            Login newlogin = null;
            try
            {
                DeviceApi deviceApi;
                // The last argument is true unless the software upgrade step is "none". The login
                // this call returns is used later for the LED.
                JobUCO.SetDeviceApiAccount(deviceIndex, out newlogin, out deviceApi, jobStatus, !device.softwareUpgradeStatus.Equals("none"));
                // With no software version, the device fails without any SSH connection being
                // made.
                if (device.softwareVersion == null)
                {
                    SetFailed(device, "NO_OPTION_TO_INSTALL_TPE", "[Linux Command] : Can't proceed the provision plan due to the option of TPE installation is disabled.");
                }
                else
                {
                    // First throws if no scanned device has this address, and the general catch
                    // below reports that as LINUX_COMMAND_EXCEPTION.
                    DeviceInfo deviceInfo = GlobalSettings._tpeAndPlatformList.data.tpeDevices.First(d => device.ipAddress.Equals(d.ipv6Address));
                    RunCommandFile(device, deviceInfo);
                }
            }
            catch (SshAuthenticationException)
            {
                // Thrown by Connect when the device rejects the plan's account or password.
                SetFailed(device, "LINUX_ACCOUNT_ERROR", "[Linux Command] : Wrong Linux account or password for the target device.");
            }
            catch (SshOperationTimeoutException)
            {
                // SSH.NET raises this when CommandTimeout runs out, and CommandTimeout is only set
                // when the plan's timeout is above 0.
                SetFailed(device, "LINUX_COMMAND_TIMEOUT", "[Linux Command] : The Linux command did not finish within " + linuxCommand.timeout + " seconds.");
            }
            catch (Exception exception)
            {
                // The device message carries only the exception's Message, while the logger gets
                // the full exception text.
                SetFailed(device, "LINUX_COMMAND_EXCEPTION", "[Linux Command] : Unknown Error - Code: {" + exception.Message + "}");
                GlobalSettings._logger.LogEvent("Linux Command Exception : " + exception);
            }
            // newlogin stays null if SetDeviceApiAccount threw before setting it, and then the LED
            // is left alone.
            if (newlogin != null)
                LedUCO.SetLedStatus(ref device, newlogin);
            // Reached on every path through the try, because each exception is caught above, so
            // the CSV row and the log get the final status.
            FinishTask(deviceIndex);
        }

        /// <summary>
        /// Sends the whole file as one SSH exec command; its output is read only after the command
        /// ends.
        /// </summary>
        private void RunCommandFile(DeviceOperationStatusList device, DeviceInfo deviceInfo)
        {
            // The file may come from Windows; the device's shell needs plain line feeds.
            string script = File.ReadAllText(commandFilePath).Replace("\r\n", "\n");
            string host = GetSshHost(deviceInfo);
            using (SshClient sshClient = new SshClient(host, 22, linuxCommand.linuxAccount, linuxCommand.linuxPassword))
            {
                // Limits connecting to 30 s, apart from the command's own timeout.
                sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                sshClient.Connect();
                using (SshCommand command = sshClient.CreateCommand(script))
                {
                    // A timeout of 0 or below sets no limit here, leaving SSH.NET's own
                    // CommandTimeout in place.
                    if (linuxCommand.timeout > 0)
                        command.CommandTimeout = TimeSpan.FromSeconds(linuxCommand.timeout);
                    // Blocks this worker until the remote command exits. Standard output lands in
                    // Result and standard error in Error.
                    command.Execute();
                    GlobalSettings._logger.LogEvent("[Info]:Linux command on " + host + " exit status " + command.ExitStatus + "\n" + command.Result + command.Error);
                    if (command.ExitStatus == 0)
                    {
                        // For example, completedStep 3 becomes 4, shown as "Step 4 of N", with N
                        // the program-wide step count.
                        device.completedStep++;
                        device.message.value = "[Linux Command] Step " + device.completedStep + " of " + GlobalSettings._allStepCount + " is completed.";
                        device.linuxCommandStatus = "succeed";
                    }
                    else
                    {
                        // Any non-zero exit status fails the device, and the trimmed standard
                        // error is added to the message.
                        SetFailed(device, "LINUX_COMMAND_ERROR", "[Linux Command] : The Linux command failed on the target device - exit status: " + command.ExitStatus + " " + command.Error.Trim());
                    }
                }
                sshClient.Disconnect();
            }
        }

        /// <summary>
        /// The scanned address carries the HTTPS port ("[fe80::1]:8443" or "192.168.1.1:8443");
        /// SSH needs the bare address, with the interface scope for an IPv6 link-local address.
        /// </summary>
        private static string GetSshHost(DeviceInfo deviceInfo)
        {
            // A bracketed address keeps what lies between "[" and "]". An unbracketed one with
            // exactly one colon is treated as IPv4 with a port and loses everything from the colon
            // onward. A bare IPv6 address has several colons and is left as it is. A "[" with no
            // "]" makes Substring throw, which the worker reports as LINUX_COMMAND_EXCEPTION.
            string address = deviceInfo.ipv6Address;
            if (address.StartsWith("["))
                address = address.Substring(1, address.IndexOf(']') - 1);
            else if (address.Count(c => c == ':') == 1)
                address = address.Substring(0, address.IndexOf(':'));
            // The scope is added only to an address still holding a colon, that is IPv6, when the
            // index isn't 0 and no "%" is present; for example, index 12 appends "%12".
            if (deviceInfo.interfaceIndex != 0 && address.Contains(':') && !address.Contains('%'))
                address = address + "%" + deviceInfo.interfaceIndex;
            return address;
        }

        /// <summary>
        /// Marks the device failed before handing it to JobUCO.SetJobsSkipped.
        /// </summary>
        private void SetFailed(DeviceOperationStatusList device, string key, string value)
        {
            device.message.key = key;
            device.message.value = value;
            device.linuxCommandStatus = "failed";
            JobUCO.SetJobsSkipped(ref device);
        }

        /// <summary>
        /// Clears the message key and marks both the overall and the Linux command status running.
        /// It then writes a CSV row so the export shows that the step has started.
        /// </summary>
        private void PrepareJobStatus(int deviceIndex)
        {
            Debug.WriteLine("[Info]:Prepare to device Linux command of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            GlobalSettings._logger.LogEvent("[Info]:Prepare to device Linux command of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
            jobStatus.deviceOperationStatusList[deviceIndex].message.key = null;
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus = "running";
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        }

        /// <summary>
        /// Stamps the end time and writes the row again with the final Linux command status,
        /// whichever way the worker ended.
        /// </summary>
        private void FinishTask(int deviceIndex)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");
            GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
            Debug.WriteLine("[Info]:Linux command of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus + "\n");
            GlobalSettings._logger.LogEvent("[Info]:Linux command of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].linuxCommandStatus + "\n");
        }
    }
}
