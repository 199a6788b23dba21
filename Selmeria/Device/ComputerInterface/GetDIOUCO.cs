/*
 * Fetches one platform device's digital input states and wraps them in a DioRoot whose output list
 * is empty. ExecuteConfigTask resolves the device from serialNumber in the shared platform device
 * list and builds login details from its platform account. It then calls GetDIOInfo, which sends
 * one GET request to the input endpoint and sets dioRoot and errorMessage. Statuses 0 and 401
 * cause one locked-device "stop" notice through _StatusCallBack, after which the callback is
 * disabled. Any resulting error is copied to the device record, to the job row and to the log.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selmeria.Device.Job;
using Selmeria.Utility;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Device.TPEInformation;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.ComputerInterface
{
    public class GetDIOUCO : ISettingComputerInterfaceBehavior
    {
        private string folderName = string.Empty;
        public delegate void StatusCallBack(string status, JobStatus jobStatus);
        /// <summary>
        /// Gets a single "stop" call with one locked row when the session has expired.
        /// </summary>
        public StatusCallBack _StatusCallBack { get; set; }
        public DioRoot dioRoot { get; set; }

        /// <summary>
        /// Must be set before ExecuteConfigTask runs, because the device is found by this value.
        /// </summary>
        public string serialNumber { get; set; }
        /// <summary>
        /// Reset on each ExecuteConfigTask run, then filled by GetDIOInfo or by the session check.
        /// Its error field stays null when the run succeeds.
        /// </summary>
        public ErrorData errorMessage { get; set; }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex,int ipIndex, DeviceLogin newdeviceLogin)
        {
            try{
                errorMessage = new ErrorData();
                // If the device record or its account is null, the dereferences below throw into
                // the NullReferenceException catch, which returns 401.
                DeviceInfo device = TPEInformation.Device.SearchIpBySerialNumber(this.serialNumber, Setting._tpeAndPlatformList.data.platformDevices);

                DeviceLogin deviceLogin = new DeviceLogin();
                deviceLogin.name = device.platformAccount.name;
                deviceLogin.token = device.platformAccount.token;
                deviceLogin.acceptEULA = device.platformAccount.acceptEULA;
                deviceLogin.password = device.platformAccount.password;
                deviceLogin.id = device.id;
                
                int statusCode = 0;
                this.dioRoot = GetDIOInfo(device.tunnelIP, ref statusCode, deviceLogin);
                // Status 0 means no usable reply came back. It is handled like a 401 and overrides
                // any message parsed from the reply.
                if (statusCode == 0 || statusCode == 401)
                {
                    errorMessage = new ErrorData();
                    errorMessage.error = new Selmeria.Device.Job.Error();
                    errorMessage.error.message = "Your session has expired. Please unlock the device to continue";
                    errorMessage.error.code = 401;
                    int index = Setting._tpeAndPlatformList.data.platformDevices.FindIndex(existingDevice => existingDevice.ipAddress == device.ipAddress);

                    JobStatus lockedStatus = new JobStatus();
                    lockedStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();

                    DeviceOperationStatusList newJobStatus = new DeviceOperationStatusList();
                    newJobStatus.modelName = device.modelName;
                    newJobStatus.ipAddress = device.ipAddress;
                    newJobStatus.ipv4Address = device.ipv4Address;
                    newJobStatus.ipv6Address = device.ipv6Address;
                    newJobStatus.interfaceIndex = device.interfaceIndex;
                    newJobStatus.serialNumber = device.serialNumber;
                    newJobStatus.lockStatus = true;
                    newJobStatus.overallStatus = "disconnected";
                    newJobStatus.message = new Message();
                    newJobStatus.message.value = "Locked";
                    lockedStatus.deviceOperationStatusList.Add(newJobStatus);

                    lockedStatus.provisioningAction = "computerInterface";

                    _StatusCallBack?.Invoke("stop", lockedStatus);

                    // Disables further updates from this instance until the caller assigns a new
                    // callback.
                    _StatusCallBack = (string status, JobStatus jobStatus) =>
                    {
                        return;
                    };
                }
                // Error text goes to the shared device record and, when given, to the job row at
                // deviceIndex, then to the log.
                if (errorMessage.error != null)
                {
                    device.messageDetails = errorMessage.error.message;
                    if(jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }            
                    Setting._logger.LogEvent(device.ipAddress + " statusCode " + statusCode.ToString() + " " + errorMessage.error.message);
                }
                return statusCode;
            }
            catch(NullReferenceException)
            {
                // A null dereference anywhere in the try yields 401 with the text "expired". There
                // is no lock notice, row update or log on this path.
                errorMessage.error = new Selmeria.Device.Job.Error();
                errorMessage.error.message = "expired";
                errorMessage.error.code = 401;
                return 401;
            }
            catch (Exception)
            {
                // This path needs a non-null jobStatus, a valid deviceIndex and a message on that
                // row.
                if(jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Network] : Unknown Error"; 
                }

                return 400;
            }
        }

        public ErrorData GetErrorData()
        {
            return errorMessage;
        }

        /// <summary>
        /// Only digital inputs are requested. On status 200 the DiRoot payload becomes the di list.
        /// Otherwise the result is an empty DioRoot with a null data field. errorMessage must
        /// already exist, because this method writes into it.
        /// </summary>
        public DioRoot GetDIOInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            DioRoot dioDataByIp = new DioRoot();
            try
            {
                var data = string.Empty;
                MEMDeviceTask memDeviceTask = new MEMDeviceTask();

                memDeviceTask.method = "GET";
                memDeviceTask.path = string.Format("/api/v1/device/io/di");

                MEMDeviceApi memDeviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                memDeviceApi.Execute(memDeviceTask, ref statusCode, ref data);
                if (statusCode == 200)
                {
                    DiRoot diRoot = new DiRoot();
                    diRoot = JsonConvert.DeserializeObject<DiRoot>(data);
                    dioDataByIp.data = new DioData();
                    dioDataByIp.data.di = diRoot.data;
                    // An empty list lets consumers iterate outputs without a null check.
                    dioDataByIp.data.@do = new List<DoItem>();    // do is the key word
                }
                if (data != null)
                {
                    // Any reply body containing "error" also replaces errorMessage with the parsed
                    // ErrorData, whatever the status.
                    if (data.Contains("error"))
                    {
                        errorMessage = JsonConvert.DeserializeObject<ErrorData>(data);
                    }
                }else
                {
                    // A null body with status 0 is marked as expired. The caller then reports the
                    // device as locked.
                    if(statusCode == 0 &&  data == null)
                    {
                        errorMessage.error = new Selmeria.Device.Job.Error();
                        errorMessage.error.message = "expired";
                        errorMessage.error.code = 401;
                    }     
                }
            }
            catch (Exception ex)
            {
                // Setting 400 keeps the caller out of the lock branch, which only 0 and 401 enter.
                statusCode = 400;
                Setting._logger.LogEvent("Get DIO Info  Exception : {0}", ex);
            }
            return dioDataByIp;
        }
        public void PrepareTask(List<int> deviceIndexList , JobStatus jobStatus)
        {

        }
        public void GetPayloadItem(object payload)
        {

        }

    }
}
