/*
 * Runs one uploaded script on one device per call and reports the outcome as a status code. It
 * returns 200 on success, 400 after writing a reason to the device's messageDetails, and 0 when
 * the session is missing or lost. PrepareTask must run once before any ExecuteConfigTask call,
 * because it resolves the local file paths that every later call reads. Within a call, all remote
 * commands go through one shell stream on the device's tunnel SSH client, while the file copies go
 * over separate SCP connections. The remote folder is removed in a finally block whatever the
 * outcome.
 */
using Microsoft.AspNetCore.Http;
using Renci.SshNet;
using Renci.SshNet.Common;
using Selmeria.Device.Job;
using Selmeria.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JobStatus = Selmeria.Device.Job.JobStatus;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Script
{
    /// <summary>
    /// Runs the job's script on one device: copies the package and the script over SCP into a new
    /// folder in the platform account's home, runs the script there as root (sudo su in the
    /// device's SSH session) and removes the folder again. The script's exit status decides the
    /// result; its output goes to messageDetails when it fails.
    /// </summary>
    public class ExecuteScriptUCO : IScriptBehavior
    {
        /// <summary>
        /// Bounds each short housekeeping command run through the shell: mktemp, id -u and the
        /// final rm.
        /// </summary>
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Bounds the script run itself; a negative status from RunCommand is reported as exceeding
        /// this limit, so the message reads 30 minutes.
        /// </summary>
        private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Bounds each wait for a sudo prompt in SwitchToRoot.
        /// </summary>
        private static readonly TimeSpan PromptTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Set by LinuxCommandUCO before PrepareTask runs; folderName is the local folder the
        /// uploaded files were saved into.
        /// </summary>
        public ScriptOfJobs scriptOfJobs { get; set; }
        public string folderName { get; set; }

        /// <summary>
        /// Set once by PrepareTask and afterwards only read by ExecuteConfigTask, which
        /// LinuxCommandUCO calls from one background worker per device at the same time. A null
        /// packagePath means only the script is copied.
        /// </summary>
        private string packagePath;
        private string scriptPath;

        /// <summary>
        /// Keeps only the file-name part of the uploaded name, so directory parts in the
        /// client-supplied name reach neither the local lookup nor the remote path; the result is
        /// null when no script was uploaded.
        /// </summary>
        public ScriptInfo GetPayloadItem(object payload)
        {
            IFormFile scriptFile = ((ScriptOfJobs)payload).scriptFile;
            return new ScriptInfo { scriptFileName = scriptFile == null ? null : Path.GetFileName(scriptFile.FileName) };
        }

        /// <summary>
        /// Finds the uploaded package and script, which the controller saved into folderName/Package.
        /// </summary>
        public ScriptInfo PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
            ScriptInfo scriptInfo = GetPayloadItem(scriptOfJobs);
            // A null scriptPath is not an error here; each device then fails in ExecuteConfigTask
            // with the not-found message.
            scriptPath = FindUploadedFile(scriptInfo.scriptFileName);
            packagePath = scriptOfJobs.packageFile == null ? null : FindUploadedFile(Path.GetFileName(scriptOfJobs.packageFile.FileName));
            return scriptInfo;
        }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            SshClient sshClient = deviceInfo.tunnelSshClient;
            // Returns 0 without writing a message, and LinuxCommandUCO treats 0 as a lost session
            // and locks the device.
            if (sshClient == null || !sshClient.IsConnected || deviceInfo.platformAccount == null)
            {
                return 0;
            }
            if (scriptPath == null)
            {
                return Fail(jobStatus, deviceIndex, "The script file was not found.");
            }
            string remoteFolder = null;
            ShellStream shell = null;
            try
            {
                // One interactive shell carries every command for this device, so the root state
                // from sudo su lasts through the script run and the cleanup.
                shell = sshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536);
                // mktemp runs before sudo su, so $HOME is the home of the account the shell logged
                // in with, not root's; the X's are replaced with random characters.
                if (Scanning.FindPlatform.RunCommand(shell, "mktemp -d \"$HOME/swift-script-XXXXXXXX\"", CommandTimeout, out string output) != 0)
                {
                    return Fail(jobStatus, deviceIndex, "Unable to create a folder on the device. " + output);
                }
                // Only the last line of the captured output is kept as the folder path, so any
                // earlier lines in that output are not taken as part of it.
                remoteFolder = output.Split('\n').Last().Trim();

                // The package is copied first and the script second, each under its own file name
                // inside remoteFolder. A failed copy stops this device, and finally still removes
                // the folder.
                foreach (string localPath in new[] { packagePath, scriptPath }.Where(path => path != null))
                {
                    var scpParameter = new SCPParameter
                    {
                        ipAddress = deviceInfo.ipAddress,
                        interfaceIndex = deviceInfo.interfaceIndex,
                        username = deviceInfo.platformAccount.name,
                        password = deviceInfo.platformAccount.password,
                        localFilePath = localPath,
                        remoteFilePath = remoteFolder + "/" + Path.GetFileName(localPath)
                    };
                    if (!SSHController.CopyPackageToDevice(scpParameter))
                    {
                        return Fail(jobStatus, deviceIndex, "Unable to copy " + Path.GetFileName(localPath) + " to the device.");
                    }
                }

                // Root is taken only after the copies, which log in as the platform account over
                // their own SCP connections.
                if (!SwitchToRoot(shell, deviceInfo.platformAccount.password))
                {
                    return Fail(jobStatus, deviceIndex, "Unable to get root permission on the device.");
                }

                string script = Quote(Path.GetFileName(scriptPath));
                // cd makes the folder the working directory, so relative paths in the script
                // resolve next to the package. Redirecting stdin from /dev/null makes any read in
                // the script hit end of input instead of waiting until ScriptTimeout. Because the
                // steps are joined with &&, the first failing step's status is the one returned.
                int exitStatus = Scanning.FindPlatform.RunCommand(shell, "cd " + Quote(remoteFolder) + " && chmod 755 ./" + script + " && ./" + script + " < /dev/null", ScriptTimeout, out output);
                Setting._logger.LogEvent(deviceInfo.ipAddress + " script exit status " + exitStatus + "\n" + output);
                if (exitStatus == 0)
                {
                    return 200;
                }
                if (exitStatus < 0)
                {
                    return Fail(jobStatus, deviceIndex, "The script did not finish within " + ScriptTimeout.TotalMinutes + " minutes.");
                }
                // Empty output falls back to the exit status; for example, status 2 with no output
                // gives "The script exited with status 2.".
                return Fail(jobStatus, deviceIndex, output.Length > 0 ? output : "The script exited with status " + exitStatus + ".");
            }
            catch (Exception ex) when (ex is SshConnectionException || !sshClient.IsConnected)
            {
                // An SSH connection error, or any error raised after the client has dropped,
                // returns 0 without a message, so the caller treats the device as disconnected
                // rather than as running a failed script.
                Setting._logger.LogEvent(deviceInfo.ipAddress + " script: " + ex.Message);
                return 0;
            }
            catch (Exception ex)
            {
                // Any other error fails the device with a generic message; the exception text goes
                // only to the log.
                Setting._logger.LogEvent(deviceInfo.ipAddress + " script: " + ex.Message);
                return Fail(jobStatus, deviceIndex, "[Script] : Unknown Error");
            }
            finally
            {
                // Runs on every exit path once mktemp has succeeded, including failures and
                // timeouts. If sudo su worked, it runs as root, so files the script created as
                // root are removed too.
                RemoveFolder(shell, remoteFolder);
                shell?.Dispose();
            }
        }

        /// <summary>
        /// Looks in folderName/Package first and then in folderName itself, returning the first
        /// path that exists; for example, run.sh is checked as &lt;folderName&gt;/Package/run.sh
        /// before &lt;folderName&gt;/run.sh. It returns null for a null or empty name, or when
        /// neither file exists.
        /// </summary>
        private string FindUploadedFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            return new[] { Path.Combine(folderName, "Package"), folderName }
                .Select(folder => Path.Combine(folder, fileName))
                .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Writes the reason under JobLock because other device workers update the same job status
        /// at the same time. It returns 400, which LinuxCommandUCO marks as a plain failure without
        /// locking the device.
        /// </summary>
        private static int Fail(JobStatus jobStatus, int deviceIndex, string messageDetails)
        {
            lock (Setting.JobLock)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = messageDetails;
            }
            return 400;
        }

        /// <summary>
        /// sudo su in the shell, answering the password prompt when sudo asks; true once the shell
        /// runs as root. Each answer waits for the prompt, because sudo drops input typed ahead.
        /// </summary>
        private static bool SwitchToRoot(ShellStream shell, string password)
        {
            shell.WriteLine("sudo su");
            // One pattern waits for either a password prompt or a root '#' prompt, and "assword"
            // matches both "Password" and "password". A null answer after PromptTimeout skips
            // sending the password and falls through to the check.
            string answer = shell.Expect(new Regex(@"assword[^\r\n]*:\s*$|#\s*$"), PromptTimeout);
            if (answer != null && Regex.IsMatch(answer, @"assword[^\r\n]*:\s*$"))
            {
                shell.WriteLine(password);
                shell.Expect(new Regex(@"#\s*$"), PromptTimeout);
            }
            // Success is decided by id -u printing 0, not by the prompt match, so a '#' in other
            // output cannot make this pass.
            return Scanning.FindPlatform.RunCommand(shell, "id -u", CommandTimeout, out string uid) == 0 && uid == "0";
        }

        /// <summary>
        /// Does nothing when the shell was never created or mktemp failed. cd / first moves the
        /// shell out of the folder being deleted. Errors are logged and swallowed, so the cleanup
        /// in finally does not replace the result ExecuteConfigTask returned.
        /// </summary>
        private static void RemoveFolder(ShellStream shell, string remoteFolder)
        {
            if (shell == null || remoteFolder == null)
            {
                return;
            }
            try
            {
                Scanning.FindPlatform.RunCommand(shell, "cd / && rm -rf " + Quote(remoteFolder), CommandTimeout, out _);
            }
            catch (Exception ex)
            {
                Setting._logger.LogEvent("Remove " + remoteFolder + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps the value in single quotes for the remote shell and turns each embedded quote into
        /// '\'' (close, escaped quote, reopen); for example, it's becomes 'it'\''s'.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }
    }
}
