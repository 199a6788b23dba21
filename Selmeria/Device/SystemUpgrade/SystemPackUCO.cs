/*
 * Downloads one system update pack per job and installs it on each device over SSH. PrepareTask
 * records the first device index, drops earlier pack entries from the shared
 * Setting._debDownloadList, and allocates systemImageRoot; it must run before ExecuteConfigTask.
 * The first device's call finds the download URL by the job id, downloads the pack and records its
 * progress in the shared list. Every other device's call polls that list until the entry is
 * complete, then reuses the same file. Each device gets the pack by SCP, and ExtractFileAsync
 * unpacks it, runs mx-sw-updater configure and upgrade in a root shell, and deletes it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Selmeria.Device.Job;
using Renci.SshNet;
using Renci.SshNet.Common;
using Selmeria.Utility;
using System.Threading;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.SystemUpgrade;

public class SystemPackUCO : ISettingSystemUpgradeBehavior {

    /// <summary>
    /// Fixed name for both the local download and the remote copy; it is also the text FindDebIndex
    /// searches for in the shared list.
    /// </summary>
    private string tarfileName = "pack.tar.gz";
    private string tarfilePath = string.Empty;
    public string modelname { get; set; }
    public SystemUpgradeOfJobs systemUpgradeOfJobs { get; set; }
    public SystemImageRoot systemImageRoot { get; set; }
    /// <summary>
    /// Held only around additions to Setting._debDownloadList in this class.
    /// </summary>
    private readonly object Lock = new object();
    /// <summary>
    /// The device whose call does the download; every other call waits for its result.
    /// </summary>
    private int firstDeviceIndex;
        
    public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo) {
        try {
            var copyFileResult = false;
            var debFindStatus = -1;
            bool IsFailbackIp = systemUpgradeOfJobs.failbackIpList.Any(x => x.Contains(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress));
            if (deviceIndex == firstDeviceIndex)
            {
                modelname = deviceInfo.modelName;
                var downloadUrl = GetDownloadUrlbyID();
                // .Result blocks this thread until the download finishes.
                copyFileResult = FirstDowloadFile(downloadUrl).Result;
            }
            else
            {
                // Polls every second with no limit until the shared list has an entry for the
                // pack.
                Thread.Sleep(1000);
                do
                {
                    debFindStatus = FindDebIndex(tarfileName);
                    Thread.Sleep(1000);
                } while (debFindStatus == -1);

                // Uses the path the first device stored, so CopyPackToDevice sends that same
                // downloaded file.
                tarfilePath = Setting._debDownloadList[debFindStatus].debFileName; 
                // Polls every 5 s until the first device marks the download finished, whether it
                // succeeded or not.
                while (Setting._debDownloadList[debFindStatus].downloadCompleted == false)
                {
                    Setting._logger.LogEvent("Waiting for Downloading Deb File");
                    Thread.Sleep(5000);
                }

                copyFileResult = Setting._debDownloadList[debFindStatus].debFileSucceed;
            }
            // Any download failure is reported with the TIMEOUT code, whatever the cause.
            if (!copyFileResult) {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = JobStatusMsgType.DOWNLOADING_PACK;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = $"[System Upgrade] : Downloading Pack Error - code: TIMEOUT";
            } else {
                copyFileResult = CopyPackToDevice(jobStatus, deviceIndex, deviceInfo.platformAccount);
            }
            return copyFileResult ? 200:400;

        } catch (Exception) {
            // If the first device failed before registering its download, a placeholder marked
            // complete is added. Its debFileSucceed is left unset (false), so waiting devices stop
            // polling and report the download error.
            if (deviceIndex == firstDeviceIndex && FindDebIndex(tarfileName) == -1) {
                lock (Lock) Setting._debDownloadList.Add(new SoftwareUpgradeByUrl { debFileName = tarfileName, downloadCompleted = true });
            }
            if (jobStatus != null && jobStatus.deviceOperationStatusList!=null) {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = JobStatusMsgType.UNKNOW_ERROR;
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = $"[System Upgrade] : Unknown Error";
            }
            return 400;
        }
    }
    /// <summary>
    /// Returns the index of the first entry whose name contains the given text, or -1 if none does.
    /// The first device stores a full path ending in tarfileName, so a search for tarfileName finds
    /// it.
    /// </summary>
    private static int FindDebIndex(string debUrl)
    {
        int Index = -1;

        for (int i = 0; i < Setting._debDownloadList.Count; i++)
        {
            if (Setting._debDownloadList[i].debFileName.Contains(debUrl))
            {
                Index = i;
                break;
            }
        }

        return Index;
    }

    
    
    /// <summary>
    /// Refetches the SYSTEM UPDATE listing for modelname and returns the downloadUrl of the item
    /// whose id equals the job id. If no id matches, FirstOrDefault gives null, reading downloadUrl
    /// throws, and ExecuteConfigTask's catch handles it.
    /// </summary>
    private string GetDownloadUrlbyID()
    {
        SystemImageRepoRoot listResultData =
            JsonConvert.DeserializeObject<SystemImageRepoRoot>(SystemUpgradeUCO.GetRepoResponse(modelname, "SYSTEM%20UPDATE"));
        systemImageRoot.data.updateList = listResultData.data;
        return systemImageRoot.data.updateList.FirstOrDefault(x => x.id.Equals(systemUpgradeOfJobs.id)).downloadUrl;
        
    }
    /// <summary>
    /// Registers the entry before downloading, so waiting devices find it at once and block on
    /// downloadCompleted. On success both flags are set; on failure only downloadCompleted is set,
    /// so debFileSucceed stays false.
    /// </summary>
    private async Task<bool> FirstDowloadFile(string downloadUrl)
    {
        tarfilePath = Path.Combine(Setting._TaskFolder, tarfileName);
        SoftwareUpgradeByUrl entity = new SoftwareUpgradeByUrl();
        entity.firstDownload = true;
        entity.debFileName = tarfilePath;
        entity.debFileSucceed = false;
        entity.downloadCompleted = false;
        lock (Lock)
        {
            Setting._debDownloadList.Add(entity);
        }

        if (await SoftwareUpgradeCheck.DownloadFile(downloadUrl,tarfilePath))
        {
            var Index = Setting._debDownloadList.FindIndex(x => x == entity);
            Setting._debDownloadList[Index].debFileSucceed = true;
            Setting._debDownloadList[Index].downloadCompleted = true;
        }
        else
        {
            entity.downloadCompleted = true;
        }

        return entity.debFileSucceed;
    }
    
    /// <summary>
    /// Sends the pack to the device's home directory, where ExtractFileAsync later unpacks and
    /// deletes it, and returns false if either step fails.
    /// </summary>
    private bool CopyPackToDevice(JobStatus jobStatus, int deviceIndex, PlatformAccount platformAccount) {
        
        //step.1 PUT File to Device
        SCPParameter scpParameter = new SCPParameter();
        scpParameter.ipAddress = jobStatus.deviceOperationStatusList[deviceIndex].ipAddress;
        scpParameter.interfaceIndex = jobStatus.deviceOperationStatusList[deviceIndex].interfaceIndex;
        scpParameter.username = platformAccount.name;
        scpParameter.password = platformAccount.password;
        scpParameter.localFilePath = tarfilePath;
        scpParameter.remoteFilePath = "/home/selmeria/"+tarfileName;
        
        
        var putFileResult = SSHController.CopyFileRetry(scpParameter);
        
        //step.2 Extract File
        if (putFileResult) {
            putFileResult = ExtractFileAsync(scpParameter, tarfileName);
        }

        return putFileResult;
    }
    /// <summary>
    /// Runs synchronously. Returns true only when configure and then upgrade both report success;
    /// any exception gives false.
    /// </summary>
    public static bool ExtractFileAsync(SCPParameter scpParameter, string filename) {
        bool extractResult = false;
        try {
            string ipAddress = scpParameter.ipAddress;
            if(scpParameter.interfaceIndex != 0) {
                ipAddress = $"{scpParameter.ipAddress}%{scpParameter.interfaceIndex}";
            }
            SshClient sshClient = new SshClient(ipAddress, 22, scpParameter.username, scpParameter.password);
            IDictionary<TerminalModes, uint>? termkvp = new Dictionary<TerminalModes,uint>();
            termkvp.Add(TerminalModes.ECHO,53);
            sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
            sshClient.Connect();
            ShellStream shell = sshClient.CreateShellStream("xterm", 80, 24, 800, 600, 1024,termkvp);
            string resultString = string.Empty;
            // The root shell is used only for the shell commands; RunCommand below uses separate
            // channels that start in the login's home directory.
            shell.WriteLine("sudo su");
            shell.WriteLine(scpParameter.password);

            //Unzip Pack
            Regex regexInterface = new Regex(@"[/a-zA-Z_0-9-.+=@]*.tar.gz");
            Match match = regexInterface.Match(filename);
            var packfileName = string.Empty;
            if (match.Success) {
                // Example: "pack.tar.gz" matches whole, and splitting on ".tar.gz" leaves "pack",
                // so the archive unpacks into ~/pack and foldername becomes /home/selmeria/pack.
                packfileName = match.Value.Split(".tar.gz")[0];
            }

            if(packfileName != string.Empty){
			    sshClient.RunCommand("mkdir "+packfileName);
                sshClient.RunCommand("tar xvf "+filename+" -C "+packfileName);
                Thread.Sleep(500);
            }
            string foldername = "/home/selmeria/"+packfileName;
            shell.WriteLine("cd "+foldername);
            Thread.Sleep(500);
            string debfilename = string.Empty;
            int lsCount = 0;
            //Find *-pack Folder
            do {
                shell.WriteLine("ls");
                Thread.Sleep(500);
                Regex regexpackfoldere = new Regex(@"[/a-zA-Z_0-9-.+=@]*-pack");
                resultString = shell.Expect(regexpackfoldere, new TimeSpan(0,0,2));
                Match packfodler = regexpackfoldere.Match(resultString);
                if (packfodler.Success) {
                    debfilename = packfodler.Value;
                    break;
                }
            
                Thread.Sleep(1000);
                lsCount++;
            } while (lsCount<10);

            if(!debfilename.Equals(string.Empty))
            {
                // Example: folder "x-pack" is configured with checksum file "x-pack.sha512". Up to
                // 30 reads with 10 s gaps (about 5 minutes). It stops early on success, "invalid
                // model name" or "command not found".
                shell.WriteLine($"mx-sw-updater configure -p {debfilename} -s {debfilename + ".sha512"}");
                int configureCount = 0;
                do {
                    // Each Expect returns output only up to the next prompt character, so the
                    // reply is checked piece by piece across loop passes.
                    resultString = shell.Expect(new Regex(@"([$#>:])"), new TimeSpan(0,0,2));;
                    if (resultString.Contains("configure successfully")) {
                        extractResult = true;
                        break;
                    }

                    if (resultString.Contains("invalid model name")) {
                        extractResult = false;
                        break;
                    }
                    if (resultString.Contains("command not found")) {
                        extractResult = false;
                        break;
                    }
                    Thread.Sleep(10000);
                    configureCount++;
                } while (configureCount < 30);
            }
            if (extractResult) {
                // Up to 30 reads 2 s apart; extractResult is reset, so only an "upgrade
                // successfully" reply gives true.
                shell.WriteLine(string.Format(@$"mx-sw-updater upgrade -l"));
                extractResult = false;
                int upgradeCount = 0;
                do {
                    resultString = shell.Expect(new Regex(@"([$#>:])"), new TimeSpan(0,0,2));
                    if (resultString.Contains("upgrade successfully")) {
                        extractResult = true;
                        break;
                    }
                    Thread.Sleep(2000);
                    upgradeCount++;
                } while (upgradeCount < 30);
            }
            
            //delete pack folder
            shell.WriteLine("rm -r "+foldername);
            shell.WriteLine("rm "+foldername+".tar.gz");
            Thread.Sleep(500);
            shell.Close();
            sshClient.Disconnect();
        } catch (Exception) {
            extractResult = false;
        }
        return extractResult;
    }
    
    public void GetPayloadItem(Object payload) {
    }

    /// <summary>
    /// An empty device list leaves firstDeviceIndex at 0. Removing earlier entries keeps waiting
    /// devices from taking a previous job's download result.
    /// </summary>
    public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus) {
        firstDeviceIndex = deviceIndexList.FirstOrDefault();
        Setting._debDownloadList.RemoveAll(x => x.debFileName.Contains(tarfileName));
        systemImageRoot = new SystemImageRoot();
        systemImageRoot.data = new SystemImageData();
        systemImageRoot.data.imageList = new List<DataItem>();
        systemImageRoot.data.updateList = new List<DataItem>();
    }
}
