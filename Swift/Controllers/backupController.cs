/*
 * Exposes HTTP endpoints for device configuration backups and turns most requests into jobs for
 * the shared job runner. Create, delete, restore and upload requests each go through the same
 * sequence: prepare the request's device list, set the log path, make sure the task folder exists,
 * attach the WebSocket status callback, then hand the request object to
 * `SwiftGlobalValues.setJobUCO.SetJob`. Those calls answer 200 as soon as the job is handed over,
 * and job progress reaches clients through the callback. Download runs its work inside the request
 * and returns the result directly. Listing reads from the in-memory `Setting._tpeAndPlatformList`.
 * Every action catches all exceptions and answers 400 with an `ErrorData` body that carries the
 * exception text.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

using Selmeria.Device.Backup;
using Selmeria.Device.Job;
using Selmeria.Device.Protocol;
using Selmeria.Device.Swift;
using System;
using System.Linq;
using System.Threading.Tasks;
using Selmeria.Utility;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;


namespace Swift.Controllers;


/// <summary>
/// The `[controller]` token resolves to the class name, so routes sit under
/// `api/v1/utility/backup`.
/// </summary>
[Route("api/v1/utility/[controller]")]
[ApiController]
public class backupController : ControllerBase
{
    /// <summary>
    /// The body binds to `CreateBackupFileOfJobsMEM`, which is used directly as the job's
    /// parameters.
    /// </summary>
    [HttpPost("create")]
    public ObjectResult PostCreateBackupAsync(CreateBackupFileOfJobsMEM createBackupFileOfJobsMEM)
    {
        // Any failure, including a null body or device list, is reported as 400 rather than 500.
        try
        {
            var device_list = createBackupFileOfJobsMEM.deviceIpList;
            // The device list goes through `ResetDeviceIpList` and is assigned back to the request
            // before the request becomes the job.
            Selmeria.Device.TPEInformation.DeviceApi.ResetDeviceIpList(device_list);
            createBackupFileOfJobsMEM.deviceIpList = device_list;
            AbstractJobs parametersOfJobs = createBackupFileOfJobsMEM;
            Setting.SetLogPath();
            string folderName = Setting._TaskFolder;
            System.IO.Directory.CreateDirectory(folderName);
            // The job runner is a process-wide object, and every action sets the same status
            // callback just before `SetJob`, so updates from the queued job are pushed over
            // WebSocket.
            SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);
            // 200 here means only that the job was handed to the runner, not that any backup
            // finished.
            return StatusCode(200, "");
        }
        catch (Exception ex)
        {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            errorData.error.message = $"CreateBackup: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }

    /// <summary>
    /// No-store caching makes every call reach the device again rather than reuse an earlier
    /// result.
    /// </summary>
    [HttpPost("download/{ipv6Address}")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public ObjectResult PostDownloadBackupAsync(string ipv6Address) {
        try {
            string folderName = Setting._TaskFolder;
            System.IO.Directory.CreateDirectory(folderName);
            var downloadBackupFileOfJobs = new DownloadBackupFileOfJobs();
            downloadBackupFileOfJobs.ipv6Address = ipv6Address;
            var deviceInfo = new DeviceInfo();
            // The job object only carries the target address, and this use-case object performs
            // the download itself.
            var downloadBackupFileUCO = new DownloadBackupFileUCO
            {
                downloadBackupFileOfJobs = downloadBackupFileOfJobs
            };
            IBackupBehavior backupBehavior = downloadBackupFileUCO;
            // The two calls run in order, with null context arguments, an index of 0 and an empty
            // `DeviceInfo`, so all device-specific input comes from `ipv6Address`.
            backupBehavior.PrepareTask(null, null);
            backupBehavior.ExecuteConfigTask(null, 0, deviceInfo);
            // Failures inside the use case are reported through `GetErrorData` rather than thrown,
            // and the stored error code becomes the HTTP status.
            var errorData = downloadBackupFileUCO.GetErrorData();
            if (errorData.error != null) {
                return StatusCode(errorData.error.code, errorData);
            }
            return StatusCode(200, downloadBackupFileUCO.backupUrlRoot);
        } catch (Exception ex) {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            errorData.error.message = $"DownloadBackup: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }

    /// <summary>
    /// Returns the `backupList` cached for the device whose serial number matches, wrapped in
    /// `BackupFileListRoot`.
    /// </summary>
    [HttpGet("{serialNumber}")]
    [ProducesResponseType(typeof(BackupFileListRoot), 200)]
    public ObjectResult GetBackupList(string serialNumber) {
        try {
            var deviceInfo = new DeviceInfo();
            // When `platformDevices` is null, the list comes from a fresh `DeviceInfo`. When no
            // device matches, `First` throws `InvalidOperationException` and the caller gets 400.
            if (Setting._tpeAndPlatformList.data.platformDevices != null)
                deviceInfo = Setting._tpeAndPlatformList.data.platformDevices.First(platformDevices => platformDevices.serialNumber.Equals(serialNumber));
            var output = new BackupFileListRoot();
            output.data = deviceInfo.backupList;
            return StatusCode(200, output);
        } catch (Exception ex) {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            Setting._logger.LogEvent("Get BackupList: Unknown Error : {0}", ex);
            errorData.error.message = $"Get BackupList: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }

    /// <summary>
    /// Same flow as create, with the request typed as a delete job.
    /// </summary>
    [HttpPost("delete")]
    public ObjectResult PostDeleteBackupAsync(DeleteBackupFileOfJobsMEM deleteBackupFileOfJobsMEM)
    {
        try
        {
            var device_list = deleteBackupFileOfJobsMEM.deviceIpList;
            Selmeria.Device.TPEInformation.DeviceApi.ResetDeviceIpList(device_list);
            deleteBackupFileOfJobsMEM.deviceIpList = device_list;
            AbstractJobs parametersOfJobs = deleteBackupFileOfJobsMEM;
            Setting.SetLogPath();
            string folderName = Setting._TaskFolder;
            System.IO.Directory.CreateDirectory(folderName);
            SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);
            return StatusCode(200, "");
        }
        catch (Exception ex)
        {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            errorData.error.message = $"Delete Backup: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }

    /// <summary>
    /// Same flow as create, with the request typed as a restore job.
    /// </summary>
    [HttpPost("restore")]
    public ObjectResult PostRestoreBackupAsync(RestoreBackupFileOfJobsMEM restoreBackupFileOfJobsMEM)
    {
        try
        {
            var device_list = restoreBackupFileOfJobsMEM.deviceIpList;
            Selmeria.Device.TPEInformation.DeviceApi.ResetDeviceIpList(device_list);
            restoreBackupFileOfJobsMEM.deviceIpList = device_list;
            AbstractJobs parametersOfJobs = restoreBackupFileOfJobsMEM;
            Setting.SetLogPath();
            string folderName = Setting._TaskFolder;
            System.IO.Directory.CreateDirectory(folderName);
            SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);
            return StatusCode(200, "");
        }
        catch (Exception ex)
        {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            errorData.error.message = $"RestoreBackup: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }

    /// <summary>
    /// The size limits are lifted so large archives can be uploaded, and the file and the other job
    /// fields arrive as multipart form fields.
    /// </summary>
    [HttpPost("fromFile")]
    [Consumes("multipart/form-data")]
    [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
    [DisableRequestSizeLimit]
    public async Task<ObjectResult> PostBackupFromFileAsync([FromForm] BackupFromFileOfJobs backupFromFileOfJobs)
    {
        try
        {
            var file_c = new FileController();
            ErrorData errorData = new ErrorData();
            // The upload is accepted when its declared content type contains "tar" or "gz", for
            // example "application/x-tar" or "application/gzip". The file's bytes are not
            // inspected.
            if (!backupFromFileOfJobs.backupFile.ContentType.Contains("tar") && !backupFromFileOfJobs.backupFile.ContentType.Contains("gz"))
            {
                errorData.error = new Error();
                errorData.error.message = "Backup from file: Type Error " + backupFromFileOfJobs.backupFile.ContentType;
                Setting._logger.LogEvent("Backup from file: Type Error " + backupFromFileOfJobs.backupFile.ContentType);
                return StatusCode(400, errorData);
            }

            string uploadFileName = backupFromFileOfJobs.backupFile.FileName;
            // The name must be non-empty, equal to its own `Path.GetFileName`, and not "." or
            // "..". A name such as "dir/a.tar" therefore returns 400 before anything is written.
            if (string.IsNullOrEmpty(uploadFileName) || uploadFileName != System.IO.Path.GetFileName(uploadFileName) || uploadFileName == "." || uploadFileName == "..")
            {
                errorData.error = new Error();
                errorData.error.message = "Backup from file: File Name Error";
                errorData.error.code = 400;
                Setting._logger.LogEvent("Backup from file: File Name Error");
                return StatusCode(400, errorData);
            }

            long fileSize = backupFromFileOfJobs.backupFile.Length;
            // The check uses the base directory and the upload's size, and the threshold passed
            // matches the 11 GB quoted in the message below.
            bool checkDiskSpace = file_c.HasEnoughDiskSpace(Setting._BaseDirectoryPath, fileSize, 11);
            if (!checkDiskSpace)
            {
                errorData.error = new Error();
                errorData.error.message = $"Insufficient disk space on your Swift personal computer. Please ensure your Swift PC has at least 11 GB of available disk space to proceed with backup/restore image processing." ;
                errorData.error.code = 400;
                Setting._logger.LogEvent("Insufficient disk space on your Swift personal computer. Please ensure your Swift PC has at least 11 GB of available disk space to proceed with backup/restore image processing.");
                return StatusCode(400, errorData);
            }

            // A multipart form delivers the addresses as one comma-separated string in the first
            // element. For example, ["a,b"] becomes ["a", "b"]. An empty list makes the index
            // throw and returns 400.
            backupFromFileOfJobs.deviceIpList = new List<string>(backupFromFileOfJobs.deviceIpList[0].Split(","));
            AbstractJobs parametersOfJobs = backupFromFileOfJobs;
            Setting.SetLogPath();
            string folderName = Setting._TaskFolder;
            System.IO.Directory.CreateDirectory(folderName);
            // The archive is written into the task folder and awaited before `SetJob`, so the job
            // is only queued once the file is fully on disk.
            await new FileController().DownloadFile(backupFromFileOfJobs.backupFile, folderName);
            SwiftGlobalValues.setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            SwiftGlobalValues.setJobUCO.SetJob(parametersOfJobs);
            return StatusCode(200, "");
        }
        catch (Exception ex)
        {
            ErrorData errorData = new ErrorData();
            errorData.error = new Error();
            errorData.error.message = $"Backup from file: Unknown Error";
            errorData.error.exception = ex.ToString();
            errorData.error.code = 400;
            return StatusCode(400, errorData);
        }
    }
}
