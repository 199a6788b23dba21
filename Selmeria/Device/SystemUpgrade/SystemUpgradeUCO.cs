/*
 * Runs a firmware upgrade across the devices of one job. The constructor picks an upgrade behavior
 * from the job's runtime type and marks each eligible device row as pending. ExecuteUpgradeTask
 * then checks the shared JobStatus and starts one background worker per pending row. Each worker
 * marks its row running, runs the behavior's config task, records succeed or failed from the
 * returned status code, and writes the row to CSV and the log. Workers and the polling loop
 * coordinate only through the status strings on those shared rows. A static helper separately
 * queries a software repository whose endpoint depends on a registry setting.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Setting = Selmeria.Device.Job.Setting;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.SystemUpgrade {
  public class SystemUpgradeUCO
  {
    /// <summary>
    /// Shared with every worker thread; rows are addressed by the values stored in deviceIndexList.
    /// </summary>
    public JobStatus jobStatus { get; set; }
    public string task { get; set; }
    public int deviceCount { get; set; }
    public int jobDeviceCount { get; set; }
    /// <summary>
    /// Holds positions in jobStatus.deviceOperationStatusList, not positions in the job's IP list,
    /// so loops read deviceIndexList[j] to reach the row.
    /// </summary>
    public List<int> deviceIndexList { get; set; }
    public int finish { get; set; }
    /// <summary>
    /// Set only by DecideResetJob, so it stays null for any other job type.
    /// </summary>
    public ISettingSystemUpgradeBehavior iSettingSystemUpgradeBehavior { get; set; }

    public SystemUpgradeUCO() { }
    /// <summary>
    /// DecideResetJob must run before InitDeviceIndexList, because the pending message built there
    /// reads task.
    /// </summary>
    public SystemUpgradeUCO(JobStatus jobStatus, AbstractJobs upgradeOfJobs, string folderName)
    {
      this.jobStatus = jobStatus;
      jobStatus.provisioningAction = "firmwareUpgrade";
      DecideResetJob(upgradeOfJobs);
      finish = 0;
      deviceCount = jobStatus.deviceOperationStatusList.Count;
      jobDeviceCount = upgradeOfJobs.deviceIpList.Count;
      InitDeviceIndexList(jobStatus, upgradeOfJobs);
    }

    private void DecideResetJob(AbstractJobs upgradeOfJobs)
    {
      // Matches on the runtime type's simple name, so a subclass of SystemImageFromFileOfJobsMEM
      // does not match.
      if (upgradeOfJobs.GetType().Name.Equals(nameof(SystemImageFromFileOfJobsMEM)))
      {
        SystemImageFromFileUCO systemImageFromFileUCO = new SystemImageFromFileUCO();
        systemImageFromFileUCO.systemImageFromFileOfJobsMEM = (SystemImageFromFileOfJobsMEM)upgradeOfJobs;
        iSettingSystemUpgradeBehavior = systemImageFromFileUCO;

        task = "Device Update";
      }
      else if (upgradeOfJobs.GetType().Name.Equals(nameof(SystemUpgradeOfJobs)))
      {
        SystemPackUCO systemPackUCO = new SystemPackUCO();
        systemPackUCO.systemUpgradeOfJobs = (SystemUpgradeOfJobs)upgradeOfJobs;
        iSettingSystemUpgradeBehavior = systemPackUCO;

        task = "Device Update";
      }
    }

    private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs upgradeOfJobs)
    {
      deviceIndexList = new List<int>();
      // Example: rows [A ok, B failed, C ok] with job IPs {A, B} give [0]; B is dropped as failed
      // and C as not in the job.
      deviceIndexList = jobStatus.deviceOperationStatusList
        .Select((deviceOperationStatus, index) => new { deviceOperationStatus, index })
        .Where(p => p.deviceOperationStatus.overallStatus != "failed" &&
                    upgradeOfJobs.deviceIpList.Contains(p.deviceOperationStatus.ipAddress)
        ).Select(x => x.index).ToList();

      // Every selected row starts as pending, the only status for which the polling loop launches
      // a worker.
      deviceIndexList.ForEach((index) =>
      {
        jobStatus.deviceOperationStatusList[index].softwareUpgradeStatus = "pending";
        jobStatus.deviceOperationStatusList[index].message.value = "Processing " + task;
        jobStatus.deviceOperationStatusList[index].lastUpdatedTime = DateTime.UtcNow.ToString("o");
      });
    }

    public void ExecuteUpgradeTask()
    {
      // The behavior receives the selected row positions once, before any worker is started.
      iSettingSystemUpgradeBehavior.PrepareTask(deviceIndexList, jobStatus);
      List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();

      while (true)
      {
        // The flags are rebuilt on each pass from the current row statuses, since workers change
        // those statuses on other threads.
        List<bool> jobsPreTskStatus = CheckPreTaskStatus();
        bool allFinish = true;
        allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, jobsPreTskStatus, allFinish);

        if (allFinish) break;
        System.Threading.Thread.Sleep(5000);
      }
    }

    private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
    {
      for (int j = 0; j < deviceIndexList.Count; j++)
      {
        if (createJob[j])
        {
          // Rechecks the live status string, which a worker may have changed after the flags were
          // built, so a row already running or finished is not started again.
          if (!jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("skipped") &&
              !jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("none") &&
              !jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("running") &&
              !jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("succeed") &&
              !jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("failed"))
          {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(Reset_DoWork);
            // The row position is boxed as the worker argument and unboxed in Reset_DoWork.
            backgroundWorker.RunWorkerAsync(deviceIndexList[j]);
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorkers.Add(backgroundWorker);
            // Launches are spaced one second apart, so three pending devices add about three
            // seconds to a pass.
            System.Threading.Thread.Sleep(1000);
          }
        }
        else
        {
          if (jobStatus.deviceOperationStatusList[deviceIndexList[j]].softwareUpgradeStatus.Equals("pending"))
          {
            allFinish = false;
          }
        }
      }
      return allFinish;
    }
    /// <summary>
    /// Returns one flag per deviceIndexList entry, in the same order, true exactly when that row is
    /// pending; ExecuteTaskBackgroundWorker relies on this positional match.
    /// </summary>
    private List<bool> CheckPreTaskStatus()
    {
      List<bool> jobsPreTskStatus = new List<bool>();
      for (int i = 0; i < deviceIndexList.Count; i++)
      {
        jobsPreTskStatus.Add(false);
        if (!jobStatus.deviceOperationStatusList[deviceIndexList[i]].softwareUpgradeStatus.Equals("pending"))
        {
          jobsPreTskStatus[i] = false;
          continue;
        }
        DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndexList[i]];
        jobsPreTskStatus[i] = true;
      }
      return jobsPreTskStatus;
    }

    /// <summary>
    /// Runs on a worker thread for one row: mark running, run the config task, record the result,
    /// then stamp and export.
    /// </summary>
    private void Reset_DoWork(object sender, DoWorkEventArgs e)
    {
      int deviceIndex = (int)e.Argument;

      try
      {
        PrepareJobStatus(deviceIndex);
        DeviceInfo deviceInfo = JobUCO.GetMilAccount(deviceIndex, jobStatus);
        int statusCode = iSettingSystemUpgradeBehavior.ExecuteConfigTask(jobStatus, deviceIndex, deviceInfo);
        var deviceOperationStatus = CheckErrorStatus(deviceIndex, statusCode);
      }
      catch (Exception ex)
      {
        Setting._logger.LogEvent("[Error]:System Upgrade of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " " + ex.ToString());
        jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "failed";
        jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
        jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
      }
      FinishTask(deviceIndex);
    }

    private void PrepareJobStatus(int deviceIndex)
    {
      Setting._logger.LogEvent("[Info]:Prepare to device System Upgrade of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
      jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
      jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "running";
      jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
      // The row is exported here at start and again in FinishTask, so each device gets two CSV
      // writes per run.
      Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
      // The callback receives Setting._jobStatus, not this instance's jobStatus field.
      JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
    }

    private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
    {
      // Only 200 counts as success; any other code, for example 500, takes the failure branch.
      if (statusCode == 200)
      {
        jobStatus.deviceOperationStatusList[deviceIndex].completedStep++;
        jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "succeed";
        jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " succeed";
        jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
      }
      else
      {
        // Codes 0 and 401 also lock the row and set the DEVICE_DISCONNECT key and a
        // session-expired detail before the common failure fields are written.
        if (statusCode == 0 || statusCode == 401)
        {
          jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
          jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
          jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
        }
        jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus = "failed";
        jobStatus.deviceOperationStatusList[deviceIndex].message.value = task + " failed";
        jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed";
        Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed "+ jobStatus.deviceOperationStatusList[deviceIndex].messageDetails);
      }
      DeviceOperationStatusList deviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];

      // Failed rows are passed by reference to JobUCO.SetJobsSkipped.
      if (jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus.Equals("failed"))
      {
        JobUCO.SetJobsSkipped(ref deviceOperationStatus);
      }
      JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
      return deviceOperationStatus;
    }

    private void FinishTask(int deviceIndex)
    {
      jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
      Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
      Setting._logger.LogEvent("[Info]:System Upgrade of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].softwareUpgradeStatus + "\n");
    }

    /// <summary>
    /// Returns the raw response body for the series and type whatever the HTTP status. If building
    /// or executing the request throws, it logs to Log/Log.txt under Setting._BaseDirectoryPath and
    /// returns an empty string.
    /// </summary>
    public static string GetRepoResponse(string seriesName, string type)
    {
      string jsonResponse = string.Empty;
      try
      {
        var dlmUrlData = GetdlmUrl(Getenvironment());
        // Sets the process-wide security protocol to TLS 1.2 before the client is built.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // The message handler is replaced by the shared Setting._clientHandler instead of one
        // built by RestSharp.
        var client = new RestClient(new RestClientOptions(dlmUrlData.domain)
        {
          ConfigureMessageHandler = (handler) =>
          { return Selmeria.Utility.Setting._clientHandler; }
        });
        var request = new RestRequest($"software?seriesName={seriesName}&softwareType={type}", Method.Get);
        request.RequestFormat = DataFormat.Json;
        request.Timeout = TimeSpan.FromSeconds(30);
        request.AddHeader("x-api-key", dlmUrlData.key);
        request.AddHeader("x-api-secret", dlmUrlData.secret);
        request.AddParameter("application/json", ParameterType.RequestBody);
        var rs = client.Execute(request);
        var statuscode = rs.StatusCode;
        jsonResponse = rs.Content;
      }
      catch (Exception ex)
      {
        Setting._logger.LogEvent("Get Eligible Device Repo: {0}" + ex?.ToString(), Path.Combine(Setting._BaseDirectoryPath, "Log", "Log.txt"));
      }
      return jsonResponse;
    }
    /// <summary>
    /// Maps the environment name to an endpoint and credentials; dev and develop share one
    /// endpoint, and any unrecognized name falls back to the prod values.
    /// </summary>
    private static DlmUrlData GetdlmUrl(string environment)
    {
      var data = new DlmUrlData();
      if (environment.Equals("prod"))
      {
        data.domain = "https://repo-api.example/";
        data.key = "<PROD_API_KEY>";
        data.secret = "<PROD_API_SECRET>";
      }
      else if (environment.Equals("stage"))
      {
        data.domain = "https://repo-api-stage.example/";
        data.key = "<STAGE_API_KEY>";
        data.secret = "<STAGE_API_SECRET>";
      }
      else if (environment.Equals("dev"))
      {
        data.domain = "https://repo-api-dev.example/";
        data.key = "<DEV_API_KEY>";
        data.secret = "<DEV_API_SECRET>";
      }
      else if (environment.Equals("develop"))
      {
        data.domain = "https://repo-api-dev.example/";
        data.key = "<DEV_API_KEY>";
        data.secret = "<DEV_API_SECRET>";
      }
      else
      {
        data.domain = "https://repo-api.example/";
        data.key = "<PROD_API_KEY>";
        data.secret = "<PROD_API_SECRET>";
      }
      return data;
    }
    /// <summary>
    /// On Windows, reads the DLM value under HKLM\SOFTWARE\SELMERIA\Swift up to three times. It
    /// returns the first non-null result as a string, or prod if all three reads return null.
    /// </summary>
    private static string Getenvironment()
    {
      var mode = string.Empty;
      var tryTimes = 0;
      object res = null;
      do
      {
        if (CheckPlatform.CheckOSWindows())
        {
          res = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SELMERIA\\Swift", "DLM", null);
          if (res != null)
          {
            mode = res.ToString();
            break;
          }
          mode = "prod";
        }
        tryTimes++;
      } while (res == null && tryTimes < 3);
      return mode;
    }
    /// <summary>
    /// Base address plus the values sent as the x-api-key and x-api-secret headers.
    /// </summary>
    private class DlmUrlData
    {
      public string domain { get; set; }
      public string key { get; set; }
      public string secret { get; set; }
    }
  }
}
