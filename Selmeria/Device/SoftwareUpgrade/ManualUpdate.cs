/*
 * Prepares and performs a manual software upgrade for a group of devices in a job.
 * PrepareISoftwareUpgradeTaskAsync first resolves a local package path. For a URL source it checks
 * the YAML, then either waits on the shared GlobalSettings._SoftwareUpgradeByUrlList entry for the
 * job's plan or finds and downloads the package itself and records the outcome in that entry. For
 * a local source it uses the uploaded file's name under folderName. Failures mark each listed
 * device as failed, export it to CSV and set its LED. The resolved path lands in
 * debUrlfileLocalpath, which SetDownloadpath must copy into downloadpath before UpgradeSoftware
 * uploads the file, triggers the upgrade and records the firmware version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Selmeria.Device.Control;
using static Selmeria.Device.TPEInformation.WelcomeUCO;
using Selmeria.Utility;
using static Selmeria.Utility.SoftwareUpgradeCheck;
#nullable disable
namespace Selmeria.Device.SoftwareUpgrade
{
  /// <summary>
  /// folderName and softwareUpgrade are read without null checks on every preparation, and
  /// softwareUpgradeOfJobs is read whenever softwareUpgrade.isLocal is true.
  /// </summary>
  public class ManualUpdate : ISoftwareUpgradeBehavior
  {
    public string _folderpath { get; set; }

    /// <summary>
    /// Full local path of the resolved package, set by whichever preparation branch produces a file
    /// name.
    /// </summary>
    public string debUrlfileLocalpath { get; set; }

    public string folderName { get; set; }

    public string downloadpath { get; set; }

    public Login newlogin { get; set; }

    public Utility.SoftwareUpgrade softwareUpgrade { get; set; }

    public SoftwareUpgradeByUrl softwareUpgradeByUrl { get; set; }

    public SoftwareUpgradeOfJobs softwareUpgradeOfJobs { get; set; }

    /// <summary>
    /// Returns true only when a package was resolved; GetUrlIndex links this job to the shared
    /// download entry for its plan.
    /// </summary>
    public async Task<bool> PrepareISoftwareUpgradeTaskAsync(
      List<int> deviceIndexList,
      OperationStatus.JobStatus jobStatus)
    {
      // Starts true so that the local branch, which never changes it, reaches CheckDownloadStatus
      // as a success.
      bool downloadSucceed = true;
      var DebFileName = string.Empty;
      int index = GetUrlIndex(jobStatus);
      if (!softwareUpgrade.isLocal)
      {
        // A failed YAML check skips any download, so DebFileName stays empty and every device is
        // reported as an invalid URL.
        if (!VerifyYaml(softwareUpgrade.url))
          downloadSucceed = false;
        else if (jobStatus.provisioningMode.Equals("onAir") && softwareUpgradeByUrl == null)
        {
          // In on-air mode without a SoftwareUpgradeByUrl, this reuses the result already stored
          // in the shared entry instead of downloading.
          var debInfo = onAirFirstDownloadSoftwareUrl(index);
          DebFileName = debInfo.debfilename;
          downloadSucceed = debInfo.find;
        }
        else
        {
          var debInfo = await CheckDebUrlfileLocalpathExist();
          // Writing the result and setting downloadCompleted releases any
          // onAirFirstDownloadSoftwareUrl loop that is waiting on the same plan's entry.
          GlobalSettings._SoftwareUpgradeByUrlList[index].debFileSucceed = debInfo.find;
          GlobalSettings._SoftwareUpgradeByUrlList[index].debFileName = debInfo.debfilename;
          GlobalSettings._SoftwareUpgradeByUrlList[index].downloadCompleted = true;
          DebFileName = debInfo.debfilename;
          downloadSucceed = debInfo.find;
        }
      }
      else
      {
        // A missing upload returns early, so the devices are marked file-not-found and are not
        // marked a second time as an invalid URL by CheckDownloadStatus.
        if (softwareUpgradeOfJobs.softwareUpgradeFile == null)
        {
          CheckIfSoftwarePackageIsAvailable(deviceIndexList, jobStatus);
          return false;
        }
        DebFileName = softwareUpgradeOfJobs.softwareUpgradeFile.FileName;
        var path = Path.Combine(folderName, DebFileName);
        debUrlfileLocalpath = Path.GetFullPath(path);
      }
      CheckDownloadStatus(deviceIndexList, jobStatus, downloadSucceed, DebFileName);
      return downloadSucceed;
    }

    private DebInfo onAirFirstDownloadSoftwareUrl(int index)
    {
      DebInfo debInfo = new DebInfo();
      // Polls every 10 seconds and blocks the calling thread; the loop has no time limit.
      while (!GlobalSettings._SoftwareUpgradeByUrlList[index].downloadCompleted)
      {
        Debug.WriteLine("Waiting for Downloading Deb File");
        GlobalSettings._logger.LogEvent("Waiting for Downloading Deb File");
        Thread.Sleep(10000);
      }
      debInfo.debfilename = GlobalSettings._SoftwareUpgradeByUrlList[index].debFileName;
      debInfo.find = GlobalSettings._SoftwareUpgradeByUrlList[index].debFileSucceed;
      var path = Path.Combine(folderName, debInfo.debfilename);
      debUrlfileLocalpath = Path.GetFullPath(path);
      return debInfo;
    }

    private async Task<DebInfo> CheckDebUrlfileLocalpathExist()
    {
      var debInfo = new DebInfo();
      // GetDebName supplies the file name, the folder URL and a find flag that tells whether a
      // name was resolved.
      debInfo = await GetDebName(softwareUpgrade.url, folderName);
      var debfilename = debInfo.debfilename;
      var path = Path.Combine(folderName, debfilename);
      debUrlfileLocalpath = Path.GetFullPath(path);
      var folderUrl = debInfo.folderUrl;
      // A file already on disk is reused without a download; otherwise the file is downloaded only
      // when a name was found, and the download's result becomes find.
      if (File.Exists(debUrlfileLocalpath))
        debInfo.find = true;
      else if (debInfo.find)
        debInfo.find = await DownloadFile(folderUrl + debfilename, debUrlfileLocalpath);
      else
        debInfo.find = false;
      return debInfo;
    }

    private void CheckIfSoftwarePackageIsAvailable(
      List<int> deviceIndexList,
      OperationStatus.JobStatus jobStatus)
    {
        // Each listed device gets the same failure status, message and timestamp, is exported to
        // CSV and then has its LED updated.
        for (var x = 0; x < deviceIndexList.Count; x++)
      {
        ((OperationStatus.AbstractDeviceOperationStatus) jobStatus.deviceOperationStatusList[deviceIndexList[x]])
          .softwareUpgradeStatus = "failed";
        // The "o" format writes a round-trip ISO 8601 UTC timestamp.
        jobStatus.deviceOperationStatusList[deviceIndexList[x]].latestUpdatedTime = DateTime.UtcNow.ToString("o");
        jobStatus.deviceOperationStatusList[deviceIndexList[x]].message.key = "SOFTWARE_UPGRADE_FILE_NOT_FOUND";
        jobStatus.deviceOperationStatusList[deviceIndexList[x]].message.value =
          "[Software Upgrade] : File not found, please check your file is available.";
        GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndexList[x]]);
        // Copied into a local variable because SetLedStatus takes its argument by ref.
        OperationStatus.DeviceOperationStatusList deviceOperationStatusList = jobStatus.deviceOperationStatusList[deviceIndexList[x]];
        // Resolves the login for this particular device, which SetLedStatus needs.
        JobUCO.SetDeviceApiAccount(deviceIndexList[x], out Login login, out DeviceApi deviceApi, jobStatus);
        LedUCO.SetLedStatus(ref deviceOperationStatusList, login);
      }
    }

    private void CheckDownloadStatus(
      List<int> deviceIndexList,
      OperationStatus.JobStatus jobStatus,
      bool downloadSucceed,
      string DebFileName)
    {
      if (downloadSucceed)
      {
        string[] strArray = DebFileName.Split('-', StringSplitOptions.None);
      }
      else
      {
        // Same per-device failure handling as CheckIfSoftwarePackageIsAvailable, but with the
        // invalid-URL key and message.
        for (var index = 0; index < deviceIndexList.Count; ++index)
        {
          ((OperationStatus.AbstractDeviceOperationStatus) jobStatus.deviceOperationStatusList[deviceIndexList[index]])
            .softwareUpgradeStatus = "failed";
          jobStatus.deviceOperationStatusList[deviceIndexList[index]].latestUpdatedTime =
            DateTime.UtcNow.ToString("o");
          jobStatus.deviceOperationStatusList[deviceIndexList[index]].message.key =
            "SOFTWARE_UPGRADE_INVALID_URL_ERROR";
          jobStatus.deviceOperationStatusList[deviceIndexList[index]].message.value =
            "[Software Upgrade] : Invalid software upgrade file url.";
          GlobalSettings._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndexList[index]]);
          OperationStatus.DeviceOperationStatusList deviceOperationStatusList =
            jobStatus.deviceOperationStatusList[deviceIndexList[index]];
          JobUCO.SetDeviceApiAccount(deviceIndexList[index], out Login login, out DeviceApi deviceApi, jobStatus);
          LedUCO.SetLedStatus(ref deviceOperationStatusList, login);
        }
      }
    }

    /// <summary>
    /// Returns the last entry whose planId matches, or 0 when none matches; for example, planIds A,
    /// B, A with job plan A give 2, and plan C gives 0.
    /// </summary>
    private static int GetUrlIndex(OperationStatus.JobStatus jobStatus)
    {
      var urlIndex = 0;
      for (var index = 0; index < GlobalSettings._SoftwareUpgradeByUrlList.Count; ++index)
      {
        if (GlobalSettings._SoftwareUpgradeByUrlList[index].planId.Equals(jobStatus.planId))
          urlIndex = index;
      }
      return urlIndex;
    }

    public void SetDownloadpath() => downloadpath = debUrlfileLocalpath;

    /// <summary>
    /// Reads downloadpath rather than debUrlfileLocalpath, so SetDownloadpath must run after
    /// preparation.
    /// </summary>
    public async Task<Message> UpgradeSoftware(
      OperationStatus.JobStatus jobStatus,
      int deviceIndex,
      Login login)
    {
      Message softwareUpgradeSuccess = new Message();
      softwareUpgradeSuccess = await ManualUpdate.UpgradeSoftwarePackageManually(jobStatus
        .deviceOperationStatusList[deviceIndex], _folderpath, downloadpath, login);
      return softwareUpgradeSuccess;
    }

    /// <summary>
    /// The result is reported through message.key, which is "SUCCESS" or one of the error keys
    /// below.
    /// </summary>
    public static async Task<Message> UpgradeSoftwarePackageManually(
      OperationStatus.DeviceOperationStatusList deviceOperationStatusList,
      string _folderpath,
      string downloadpath,
      Login newlogin)
    {
      SoftwareUpgradeUCO softwareUpgrade = new SoftwareUpgradeUCO();
      Message message = new Message();
      var statusCode = 400;
      GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: debPath - " + downloadpath);
      int id;
      string ipAddress;
      // statusCode is overwritten by the upload attempts; id and ipAddress come from the last
      // attempt.
      statusCode = RetryUploadFile(
        deviceOperationStatusList,
        downloadpath,
        newlogin,
        softwareUpgrade,
        statusCode,
        out id,
        out ipAddress);
      // An id other than 0 or -1 is used to start the upgrade on the device and then to poll its
      // status.
      if (id != 0 && id != -1)
      {
        softwareUpgrade.SetOperateUpgrade(ipAddress, deviceOperationStatusList.modelName, id, ref statusCode, newlogin);
        if (statusCode == 200 || statusCode == 201)
        {
          // Only the exact status string "succeed" counts as success; any other value is reported
          // as an upgrade failure.
          var upgradeStatus = softwareUpgrade.GetUpgradeStatus(ipAddress, id, ref statusCode, newlogin);
          if (upgradeStatus.Equals("succeed"))
          {
            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(
              deviceOperationStatusList,
              newlogin,
              softwareUpgrade,
              statusCode,
              ipAddress);
            LedUCO.SetLed(ipAddress, "running", newlogin, deviceOperationStatusList.modelName);
            // Waits 60 seconds after setting the LED to running before reporting success.
            Thread.Sleep(60000);
            message.key = "SUCCESS";
          }
          else
          {
            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
            message.value = "[Software Upgrade] AIG: Upgrade(AIG) fail";
            GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upgrade(AIG) fail");
          }
        }
        else
        {
          message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
          message.value = "[Software Upgrade] AIG: Set operate upgrade failed.";
          GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Set operate upgrade failed.");
        }
      }
      else if (id == 0 && deviceOperationStatusList.modelName.Contains("AIG-302"))
      {
        // For id 0 on AIG-302 models there is no operate step: success depends on the upload
        // status being 200 or 202 and then on GetWelcome returning 200.
        if (statusCode == 200 || statusCode == 202)
        {
          var welcome = GetWelcome(ipAddress, newlogin, 60000);
          if (welcome == 200)
          {
            statusCode = SoftwareUpgradeUCO.SetFirmwareVersion(
              deviceOperationStatusList,
              newlogin,
              softwareUpgrade,
              statusCode,
              ipAddress);
            message.key = "SUCCESS";
          }
          else
          {
            message.key = "SOFTWARE_UPGRADE_(TPE)_FAIL";
            message.value = "[Software Upgrade] AIG: Upgrade(AIG) fail";
            GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upgrade(AIG) fail");
          }
        }
        else
        {
          message.key = "SOFTWARE_SET_OPERATE_UPGRADE_ERROR";
          message.value = "[Software Upgrade] AIG: Set operate upgrade failed.";
          GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Set operate upgrade failed.");
        }
      }
      else
      {
        message.key = "SOFTWARE_UPGRADE_TPE_UPLOAD_FILE_FAIL";
        message.value = "[Software Upgrade] AIG: Upload AIG file fail";
        GlobalSettings._logger.LogEvent("[Software Upgrade] AIG: Upload AIG file fail");
      }
      return message;
    }

    /// <summary>
    /// Makes up to 5 upload attempts 1 second apart and stops at status 200 or 202; for example,
    /// three failures followed by a 202 mean 4 calls and 3 seconds of sleep.
    /// </summary>
    private static int RetryUploadFile(
      OperationStatus.DeviceOperationStatusList deviceOperationStatusList,
      string downloadpath,
      Login newlogin,
      SoftwareUpgradeUCO softwareUpgrade,
      int statusCode,
      out int id,
      out string ipAddress)
    {
      // Initialised because an out parameter must be assigned before returning, even if the loop
      // body never succeeds.
      id = 0;
      ipAddress = deviceOperationStatusList.ipAddress;
      for (var index = 0; index < 5; ++index)
      {
        id = softwareUpgrade.UploadFile(ipAddress, downloadpath, deviceOperationStatusList.modelName, ref statusCode, newlogin);
        if (statusCode == 200 || statusCode == 202)
          break;
        Thread.Sleep(1000);
      }
      return statusCode;
    }
  }
}
