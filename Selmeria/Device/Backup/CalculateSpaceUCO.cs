/*
 * Refreshes backup or snapshot space figures for a batch of devices named by IP and reports them
 * through a callback. ExecuteConfigTask looks each IP up in the shared Setting._tpeAndPlatformList
 * platform list and builds a login from that entry's account. It queries the device over its
 * tunnel IP and writes the available, estimated and existing-size values straight back into the
 * shared entry. A non-200 status marks the entry Failed, with 0 and 401 treated as a locked
 * session. The touched entries are passed to _scanCallBack both on success and after an exception.
 */
using System;
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;


namespace Selmeria.Device.Backup;

using Device = Selmeria.Device.MemPlatformInfo.Device;

public class CalculateSpaceUCO
{
    /// <summary>
    /// Supplies the IP list to scan and the space type string; a null here throws inside the try
    /// and comes back as the 400 error.
    /// </summary>
    public CalculateSpaceOfJobs calculateSpaceOfJobs { get; set; }
    /// <summary>
    /// Holds the most recent estimate response; each device in the loop overwrites it, so after a
    /// run it reflects the last device queried.
    /// </summary>
    public EstimateRoot estimateRoot { get; set; }
    public string _spaceType { get; set; }
    /// <summary>
    /// Optional; invoked once at the end of ExecuteConfigTask, whether the loop finishes or throws.
    /// </summary>
    public ScanCallBack _scanCallBack { get; set; }

    public delegate void ScanCallBack(string eventType, string status, List<AbstractDeviceInfo> deviceInfo, int wsidx);

    /// <summary>
    /// The returned ErrorData has a null error when every matched device answered 200; otherwise
    /// error holds the code and details of the last failing device, since each failure replaces the
    /// previous one.
    /// </summary>
    public ErrorData ExecuteConfigTask()
    {
        ErrorData errorMessage = new ErrorData();
        List<AbstractDeviceInfo> listDeviceInfo = new List<AbstractDeviceInfo>();
        try
        {
            for (int i = 0; i < calculateSpaceOfJobs.deviceIpList.Count; i++)
            {
                // FindIndex returns the first entry with a matching ipAddress; an IP with no entry
                // gives -1 and is skipped, so it gets no status and does not appear in the
                // callback list.
                int index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice =>
                    existingDevice.ipAddress == calculateSpaceOfJobs.deviceIpList[i]);
                if (index != -1)
                {
                    // Starts at 0, so a spaceType other than "backup" or "snapshot" leaves it
                    // unchanged and the device falls into the 0/401 Locked branch below.
                    int statusCode = 0;
                    var deviceInfo = Setting._tpeAndPlatformList.data.platformDevices[index];
                    var deviceLogin = new DeviceLogin();
                    deviceLogin.name = deviceInfo.platformAccount.name;
                    deviceLogin.token = deviceInfo.platformAccount.token;
                    deviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                    deviceLogin.password = deviceInfo.platformAccount.password;
                    deviceLogin.id = deviceInfo.id;
                    // Case-sensitive comparison; a null spaceType throws and ends the whole scan
                    // in the catch.
                    if (calculateSpaceOfJobs.spaceType.Equals("backup"))
                    {
                        estimateRoot = Device.GetBackupInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                        if (statusCode == 200)
                        {
                            Setting._tpeAndPlatformList.data.platformDevices[index].backupAvailableSpace =
                                estimateRoot.data.availableSizeMB;
                            Setting._tpeAndPlatformList.data.platformDevices[index].backupEstimatedSpaceRequired =
                                estimateRoot.data.estimationSizeMB;
                            
                            // This call reuses statusCode, so the status tested after the branch
                            // is the one from the size request, not the estimate request.
                            var backupSizeRoot = Device.GetBackupSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceInfo.platformAccount);
                            if (backupSizeRoot.data != null)
                            {
                                Setting._tpeAndPlatformList.data.platformDevices[index].backupSize = backupSizeRoot.data.size;
                                Setting._tpeAndPlatformList.data.platformDevices[index].backupCreateTime = backupSizeRoot.data.createTime;
                                // Any non-null size, including an empty string, counts as an
                                // existing backup.
                                Setting._tpeAndPlatformList.data.platformDevices[index].backupAvailable = backupSizeRoot.data.size != null;
                            }
                        }
                    }
                    else if (calculateSpaceOfJobs.spaceType.Equals("snapshot"))
                    {
                        estimateRoot = Device.GetSnapshotInfo(deviceInfo.tunnelIP, ref statusCode, deviceLogin);
                        if (statusCode == 200)
                        {
                            Setting._tpeAndPlatformList.data.platformDevices[index].snapshotAvailableSpace =
                                estimateRoot.data.availableSizeMB;
                            Setting._tpeAndPlatformList.data.platformDevices[index].snapshotEstimatedSpaceRequired =
                                estimateRoot.data.estimationSizeMB;

                            var snapshotSizeRoot = Device.GetSnapShotSpaceSize(deviceInfo.tunnelIP, ref statusCode, deviceInfo.platformAccount);
                            if (snapshotSizeRoot.data != null)
                            {
                                Setting._tpeAndPlatformList.data.platformDevices[index].snapshotSize = snapshotSizeRoot.data.size;
                                Setting._tpeAndPlatformList.data.platformDevices[index].snapshotCreateTime = snapshotSizeRoot.data.createTime;
                                Setting._tpeAndPlatformList.data.platformDevices[index].snapshotAvailable = snapshotSizeRoot.data.size != null;
                            }
                        }
                    }

                    if (statusCode != 200)
                    {
                        // A status of 0 or 401 is reported as an expired session and sets
                        // lockStatus on the shared entry.
                        if (statusCode == 0 || statusCode == 401)
                        {
                            Setting._tpeAndPlatformList.data.platformDevices[index].status = "Failed";
                            Setting._tpeAndPlatformList.data.platformDevices[index].message = "Locked";
                            Setting._tpeAndPlatformList.data.platformDevices[index].messageDetails = "Your session has expired. Please unlock the device to continue";
                            Setting._tpeAndPlatformList.data.platformDevices[index].lockStatus = true;
                        }
                        else
                        {
                            Setting._tpeAndPlatformList.data.platformDevices[index].status = "Failed";
                            Setting._tpeAndPlatformList.data.platformDevices[index].message =
                                "Device Computing failed";
                            Setting._tpeAndPlatformList.data.platformDevices[index].messageDetails =
                                "Change Password Exception";
                        }

                        // Both branches above set status to Failed, so every non-200 device
                        // produces an error entry and a log line.
                        if (Setting._tpeAndPlatformList.data.platformDevices[index].status.Equals("Failed"))
                        {
                            errorMessage.error = new Error();
                            errorMessage.error.code = statusCode;
                            errorMessage.error.message = Setting._tpeAndPlatformList.data.platformDevices[index]
                                .messageDetails;
                            Setting._logger.LogEvent(errorMessage.error.message);
                        }
                    }

                    // Added whether or not the query succeeded, so the callback list holds every
                    // matched device in its updated or failed state.
                    listDeviceInfo.Add(Setting._tpeAndPlatformList.data.platformDevices[index]);
                }
            }

            _scanCallBack?.Invoke("scan", "complete", listDeviceInfo, 0);
            return errorMessage;
        }
        catch (Exception ex)
        {
            // Any exception stops the loop; devices processed so far are still reported through
            // the callback, and the caller gets code 400 with the exception text.
            Setting._logger.LogEvent(ex.Message);
            errorMessage.error = new Error();
            Setting._logger.LogEvent("Get Partitions: Unknown Error : {0}", ex);
            errorMessage.error.message = "Get Partitions: Unknown Error";
            errorMessage.error.exception = ex.ToString();
            errorMessage.error.code = 400;
            _scanCallBack?.Invoke("scan", "complete", listDeviceInfo, 0);
            return errorMessage;
        }
    }
}
