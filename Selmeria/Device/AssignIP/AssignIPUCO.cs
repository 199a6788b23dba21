/*
 * Runs the assign-IP job on every matching device in parallel and keeps each device's entry in the
 * shared job status up to date. The constructor marks each matched device that has not failed as
 * pending and records its index. ExecuteAssignIPTask then starts one BackgroundWorker per pending
 * device. Each worker sets its entry to running, calls SetAssignIP.ExecuteConfigTask, maps the
 * returned status code to succeed or failed, and writes the entry to CSV. Workers write only the
 * entry at their own index, and the sub-job callback is raised after each state change.
 */
using System.ComponentModel;
using Selmeria.Device.Job;
using Selmeria.Utility;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;

namespace Selmeria.Device.AssignIP;

public class AssignIPUCO
{
    /// <summary>
    /// 執行多個device完成的 task status 檔
    /// </summary>
    public JobStatus jobStatus {
        get;
        set;
    }

    /// <summary>
    /// job status中的內容
    /// </summary>
    public AssignIPOfJobs assignIPOfJobs {
        get;
        set;
    }
    
    /// <summary>
    /// job status中的內容上層 使用node傳下來的資訊
    /// </summary>
    public AssignIPItem assignIPItem {
        get;
        set;
    }

    /// <summary>
    /// Number of entries in the job status device list, captured in the constructor and used as the
    /// inner bound when matching job IPs to devices.
    /// </summary>
    public int deviceCount {
        get;
        set;
    }

    /// <summary>
    /// Number of IPs the job targets; it is the outer bound of the matching loop in
    /// InitDeviceIndexList.
    /// </summary>
    public int jobDeviceCount {
        get;
        set;
    }

    /// <summary>
    /// Indexes into jobStatus.deviceOperationStatusList of the devices this job works on; positions
    /// in this list line up with the flags returned by CheckPreTaskStatus.
    /// </summary>
    public List<int> deviceIndexList {
        get;
        set;
    }
    
    public int finish {
        get;
        set;
    } = 0;
        
    /// <summary>
    /// 執行DeviceIP的實體化物件
    /// </summary>
    public SetAssignIP setAssignIP 
    {
        get;
        set;
    }
    
    /// <summary>
    /// Leaves jobStatus, setAssignIP and deviceIndexList unset, so they must be assigned before
    /// ExecuteAssignIPTask is called.
    /// </summary>
    public AssignIPUCO() {}

    /// <summary>
    /// The cast to AssignIPOfJobs is a direct cast, so any other AbstractJobs subtype throws
    /// InvalidCastException here.
    /// </summary>
    public AssignIPUCO(JobStatus jobStatus, AbstractJobs assignIPOfJobs)
    {
        this.jobStatus = jobStatus;
        this.jobStatus.provisioningAction = "setNetwork";
        this.setAssignIP = new SetAssignIP();
        this.setAssignIP.assignIPOfJobs = (AssignIPOfJobs)assignIPOfJobs;
        this.finish = 0;
        // Both counts must be set before InitDeviceIndexList runs, because its loops use them as
        // bounds.
        this.deviceCount = jobStatus.deviceOperationStatusList.Count;
        this.jobDeviceCount = assignIPOfJobs.deviceIpList.Count;
        InitDeviceIndexList(jobStatus, assignIPOfJobs);
    }

    /// <summary>
    /// Walks the job IPs in order, and for each one marks as pending every device entry with that
    /// ipAddress whose overallStatus is not failed, appending its index. Example: job IPs [A, B]
    /// and devices [B, A (failed), A] give [2, 0]. A job IP listed twice adds its devices twice,
    /// and an IP with no live device adds nothing.
    /// </summary>
    private void InitDeviceIndexList(JobStatus jobStatus, AbstractJobs computerInterfaceOfJobs)
    {
        deviceIndexList = new List<int>();
        for (int jobDeviceNo = 0; jobDeviceNo < jobDeviceCount; jobDeviceNo++)
        {
            for (int deviceNo = 0; deviceNo < deviceCount; deviceNo++)
            {
                if (jobStatus.deviceOperationStatusList[deviceNo].overallStatus != "failed")
                {
                    if (computerInterfaceOfJobs.deviceIpList[jobDeviceNo].Equals(jobStatus.deviceOperationStatusList[deviceNo].ipAddress))
                    {
                        jobStatus.deviceOperationStatusList[deviceNo].ethernetStatus = "pending";
                        jobStatus.deviceOperationStatusList[deviceNo].message.value = "Processing Configuration";
                        jobStatus.deviceOperationStatusList[deviceNo].lastUpdatedTime = DateTime.UtcNow.ToString("o");
                        deviceIndexList.Add(deviceNo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 執行每台任務設定
    /// <para>會呼叫BackgroundWorker,加速執行Assign IP task</para>
    /// </summary>
    public void ExecuteAssignIPTask()
    {
        setAssignIP.PrepareTask(deviceIndexList, jobStatus);
        List<BackgroundWorker> backgroundWorkers = new List<BackgroundWorker>();
        // Each pass takes a fresh snapshot of which devices are pending, starts workers for them,
        // and ends when the pass leaves allFinish true; otherwise it sleeps five seconds and
        // repeats. The method does not wait on the workers themselves.
        while (true)
        {
            List<bool> createJob = CheckPreTaskStatus();
            bool allFinish = true;
            allFinish = ExecuteTaskBackgroundWorker(backgroundWorkers, createJob, allFinish);
            if (allFinish)
            {
                break;
            }
            else
            {
                System.Threading.Thread.Sleep(5000);
            }
        }
    }

    /// <summary>
    /// 為狀態為pending的device建立BackgroundWorker執行Assign IP
    /// </summary>
    private bool ExecuteTaskBackgroundWorker(List<BackgroundWorker> backgroundWorkers, List<bool> createJob, bool allFinish)
    {
        // createJob is indexed by position in deviceIndexList, so both lists are walked together.
        // A pending device passes the status check below and gets its own BackgroundWorker, whose
        // argument list holds only the device index read back by AssignIP_DoWork.
        for (int count = 0; count < deviceIndexList.Count; count++)
        {
            // job status 為pending才會去執行
            if (createJob[count])
            {
                if ((!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("skipped")) &&
                    (!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("none")) &&
                    (!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("running")) &&
                    (!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("succeed")) &&
                    (!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("failed")))
                {
                    List<object> arguments = new List<object>();
                    arguments.Add(deviceIndexList[count]);
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += AssignIP_DoWork;
                    backgroundWorker.RunWorkerAsync(arguments);
                    backgroundWorker.WorkerReportsProgress = true;
                    backgroundWorkers.Add(backgroundWorker);
                }
            }
            else
            {
                // allFinish is cleared only when a device that was not pending at snapshot time
                // now reads as pending.
                if (jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("pending"))
                    allFinish = false;
            }
        }
        return allFinish;
    }

    /// <summary>
    /// Returns one flag per deviceIndexList position, true exactly when that device's
    /// ethernetStatus is pending; for example, statuses [pending, running, succeed] give [true,
    /// false, false].
    /// </summary>
    private List<bool> CheckPreTaskStatus()
    {
        List<bool> createArray = new List<bool>();
        for (int count = 0; count < deviceIndexList.Count; count++)
        {
            createArray.Add(false);
            if (!jobStatus.deviceOperationStatusList[deviceIndexList[count]].ethernetStatus.Equals("pending"))
            {
                createArray[count] = false;
            }
            else 
            {
                createArray[count] = true;
            }
        }
        return createArray;
    }

    /// <summary>
    /// 這裡是執行每個device 的 AssignIP 操作 為同時間可以執行
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void AssignIP_DoWork(object sender, DoWorkEventArgs e)
    {
        // Runs on a worker thread, and the single argument is the device index placed there by
        // ExecuteTaskBackgroundWorker. The steps run in the order prepare, configure, classify,
        // finish, and each step touches only this device's entry.
        int deviceIndex = (int)(e.Argument as List<object>)[0];
        
        #region prepare running status
        PrepareJobStatus(deviceIndex);
        #endregion

        #region AssignIP 
        int statusCode;
        try
        {
            DeviceInfo device = JobUCO.GetMilAccount(deviceIndex, jobStatus);
            statusCode = setAssignIP.ExecuteConfigTask(jobStatus, deviceIndex, device);
        }
        catch (Exception ex)
        {
            Setting._logger.LogEvent("[Error]:Assign IP of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " threw " + ex.Message);
            // -1 matches neither 200 nor the 0/401 session case, so the device is simply marked
            // failed and is not locked.
            statusCode = -1;
        }
        #endregion

        #region status handling
        CheckErrorStatus(deviceIndex, statusCode);
        #endregion

        #region Task Finish
        FinishTask(deviceIndex);
        #endregion
    }

    /// <summary>
    /// Sets both overall and ethernet status to running before the configuration call, so later
    /// snapshots no longer count this device as pending. It then writes the entry to CSV and raises
    /// the callback with Setting._jobStatus.
    /// </summary>
    private void PrepareJobStatus(int deviceIndex)
    {
        Setting._logger.LogEvent("[Info]:Prepare to device Set ComputerInterface of" + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress);
        jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "running";
        jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "running";
        jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Processing Configuration";
        jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
        
        Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        if (JobUCO._subJobCallBackIdx != null)
        {
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }
    }

    /// <summary>
    /// 200 counts as success and advances completedStep by one. Any other code marks the device
    /// failed. 0 and 401 are treated as an expired session, so the device is also locked and its
    /// messageDetails is replaced with the unlock prompt, overwriting any detail ExecuteConfigTask
    /// stored.
    /// </summary>
    private DeviceOperationStatusList CheckErrorStatus(int deviceIndex, int statusCode)
    {
        if (statusCode == 200)
        {
            jobStatus.deviceOperationStatusList[deviceIndex].completedStep += 1;
            jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "succeed";
            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration succeed";
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "succeed";
        }
        else
        {
            if (statusCode == 0 || statusCode == 401) {
                jobStatus.deviceOperationStatusList[deviceIndex].lockStatus = true;
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "DEVICE_DISCONNECT";
                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = "Your session has expired. Please unlock the device to continue";
            }
            jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "failed";
            jobStatus.deviceOperationStatusList[deviceIndex].message.value = "Configuration failed";  
            jobStatus.deviceOperationStatusList[deviceIndex].overallStatus = "failed"; 
            Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " failed " + jobStatus.deviceOperationStatusList[deviceIndex].messageDetails); 
        }

        DeviceOperationStatusList successStatus = jobStatus.deviceOperationStatusList[deviceIndex];
        // After a failure, the entry is handed to JobUCO.SetJobsSkipped by ref.
        if (jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus.Equals("failed"))
        {
            JobUCO.SetJobsSkipped(ref successStatus);
        }

        if (JobUCO._subJobCallBackIdx != null)
        {
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }
        return successStatus;
    }

    /// <summary>
    /// Stamps the finish time, writes the final entry to CSV and logs the resulting ethernetStatus,
    /// such as succeed or failed, before raising the callback.
    /// </summary>
    private void FinishTask(int deviceIndex)
    {
        jobStatus.deviceOperationStatusList[deviceIndex].lastUpdatedTime = DateTime.UtcNow.ToString("o");
        Setting._exportCSV.WriteToCSV(jobStatus.deviceOperationStatusList[deviceIndex]);
        Setting._logger.LogEvent("[Info]:Assign IP of " + jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + " is " + jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus + "\n");

        if (JobUCO._subJobCallBackIdx != null)
        {
            JobUCO._subJobCallBackIdx?.Invoke("running", Setting._jobStatus);
        }
    }
}
