/*
 * Checks whether a platform device, found by serial number, has the Selmeria edge software
 * installed by running a check over a shell stream on the device's SSH tunnel, and returns an
 * HTTP-style status code. Error text is copied to the device record, the job's per-device status
 * and the log. A null reference inside the task is treated as an expired session: the device is
 * locked and 401 is returned. GetMdnsInfo reads provisioning data from the device's REST API and
 * maps a 0 or 401 status to the same locked state.
 */
using System;
using System.Collections.Generic;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.Scanning;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Protocol
{
    public class GetEdgeUCO : ISettingProtocolBehavior
    {
        private string folderName = string.Empty;
        public bool edgeStatus { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// ExecuteProtocolTask replaces this with a fresh instance on every run. GetMdnsInfo writes
        /// into it without creating it, so while it is null that write throws and the method
        /// reports 400.
        /// </summary>
        public ErrorData errorMessage { get; set; }

        public GetEdgeUCO()
        {
        }

        public int ExecuteProtocolTask(JobStatus jobStatus, int deviceIndex, int ipIndex, DeviceLogin newdeviceLogin)
        {
            // This lookup sits outside the try. If it yields null, the first member access inside
            // the try throws NullReferenceException, which the first catch turns into 401.
            var device = TPEInformation.Device.SearchIpBySerialNumber(serialNumber, Setting._tpeAndPlatformList.data.platformDevices);

            try
            {
                errorMessage = new ErrorData();

                var deviceLogin = new DeviceLogin
                {
                    name = device.platformAccount.name,
                    token = device.platformAccount.token,
                    acceptEULA = device.platformAccount.acceptEULA,
                    password = device.platformAccount.password,
                    id = device.id
                };

                var statusCode = 200;

                // The SSH.NET arguments are terminal type, 80 columns by 60 rows, an 800 by 600
                // pixel size and a 65536-byte buffer. The using block disposes the stream even if
                // the check throws.
                using (var stream = device.tunnelSshClient.CreateShellStream("xterm", 80, 60, 800, 600, 65536))
                {
                    edgeStatus = FindPlatform.CheckSelmeriaEdgeInstall(device,stream);
                    stream.Close();
                }

                // The status code stays at 200 here, so when an error is present it is logged
                // together with 200.
                if (errorMessage.error != null)
                {
                    device.messageDetails = errorMessage.error.message;

                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }

                    Setting._logger.LogEvent(device.ipAddress + " statusCode " + statusCode + " " + errorMessage.error.message, LogLevel.Exception);
                }

                return statusCode;
            }
            catch(NullReferenceException)
            {
                // When device is null the index is -1, so nothing is locked. Otherwise the first
                // entry with the same IP address is locked.
                var devicesIndex = device == null ? -1 : Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == device.ipAddress);

                if (devicesIndex != -1)
                {
                    Setting._tpeAndPlatformList.data.platformDevices[devicesIndex].lockStatus = true;
                }

                errorMessage.error = new Error();
                errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                errorMessage.error.code = 401;
                return 401;
            }
            catch (Exception)
            {
                // Any other failure leaves errorMessage unchanged, sets a fixed key and text on
                // the job row for deviceIndex, and reports 400.
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Protocol] : Unknown Error";
                }

                return 400;
            }
        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }

        public GetMdnsRoot GetMdnsInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            var mdnsRoot = new GetMdnsRoot();

            try
            {
                var responseString = string.Empty;

                var task = new MEMDeviceTask
                {
                    method = "GET",
                    path = string.Format("/api/v1/system/provision", Array.Empty<object>())
                };

                var memDeviceAPI = new MEMDeviceApi(deviceLogin, ipAddress);
                // Execute fills statusCode and responseString through their refs, and both are
                // read below.
                memDeviceAPI.Execute(task, ref statusCode, ref responseString);

                if (statusCode == 200)
                {
                    mdnsRoot = JsonConvert.DeserializeObject<GetMdnsRoot>(responseString);
                }
                else if ((statusCode == 0) || (statusCode == 401))
                {
                    // Unlike the entry point, this match accepts either the tunnel IP or the plain
                    // IP address.
                    var devicesIndex = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.tunnelIP == ipAddress || existingDevice.ipAddress == ipAddress);

                    if (devicesIndex != -1)
                    {
                        Setting._tpeAndPlatformList.data.platformDevices[devicesIndex].lockStatus = true;
                    }

                    errorMessage.error = new Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;
                }
                else if (!string.IsNullOrEmpty(responseString) && responseString.Contains("error"))
                {
                    errorMessage = JsonConvert.DeserializeObject<ErrorData>(responseString);
                }
            }
            catch (Exception ex)
            {
                // On any exception the caller still receives the default GetMdnsRoot, now paired
                // with status 400.
                statusCode = 400;
                Setting._logger.LogEvent("Get MDNS  Exception : {0}", ex);
            }

            return mdnsRoot;
        }
        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {
        }

        public void GetPayloadItem(object payload)
        {
        }
    }
}
