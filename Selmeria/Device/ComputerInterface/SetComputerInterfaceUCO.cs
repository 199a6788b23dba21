/*
 * Applies one job's computer-interface settings to a device through its REST API by sending
 * serial-port, digital-IO and button settings as three separate JSON requests. ExecuteConfigTask
 * builds a login from the device's platform account and calls SetSerialPortsInfo, SetDIOInfo and
 * SetButtonsInfo in that order. Each later request is sent only if the previous one left the
 * shared status code at 200. Every step takes its payload from computerInterfaceOfJobs, which must
 * be assigned before a run, and records device error bodies in the shared errorMessage.
 * ExecuteConfigTask then copies any error into the device info and job status.
 */
using System.Collections.Generic;

namespace Selmeria.Device.ComputerInterface
{
    public class SetComputerInterfaceUCO
    {
        private string folderName = string.Empty;
        public Job.ComputerInterfaceOfJobs computerInterfaceOfJobs { get; set; }
        public string serialNumber { get; set; }

        /// <summary>
        /// Shared error state for one ExecuteConfigTask run; it is reset at the start of a run and
        /// replaced by any step whose response body contains "error".
        /// </summary>
        public Job.ErrorData errorMessage { get; set; }

        /// <summary>
        /// Excute the ComputerInterface task
        /// </summary>
        /// <param name="jobStatus">job state variable</param>
        /// <param name="deviceIndex">device index number</param>
        /// <param name="deviceInfo">device information</param>
        /// <returns>status code </returns>
        public int ExecuteConfigTask(Job.JobStatus jobStatus, int deviceIndex, Utility.DeviceInfo deviceInfo)
        {
            try
            {
                // The error is reset before the steps run so that an error left by an earlier
                // device does not carry over into this device's result.
                errorMessage = new Job.ErrorData();
                Utility.DeviceLogin newdeviceLogin = new Utility.DeviceLogin();
                newdeviceLogin.name = deviceInfo.platformAccount.name;
                newdeviceLogin.token = deviceInfo.platformAccount.token;
                newdeviceLogin.acceptEULA = deviceInfo.platformAccount.acceptEULA;
                newdeviceLogin.password = deviceInfo.platformAccount.password;
                newdeviceLogin.id = deviceInfo.id;

                // A single status code runs through all three steps by reference, so the value
                // returned is the status of the last step that was attempted.
                int statusCode1 = 0;
                deviceInfo.messageDetails = string.Empty;
                SetSerialPortsInfo(deviceInfo.tunnelIP, ref statusCode1, newdeviceLogin);


                // The chain stops at the first non-200 result; for example, if the serial request
                // returns 400, neither the DIO nor the button request is sent and 400 is returned.
                if (statusCode1 == 200) SetDIOInfo(deviceInfo.tunnelIP, ref statusCode1, newdeviceLogin);
                if (statusCode1 == 200) SetButtonsInfo(deviceInfo.tunnelIP, ref statusCode1, newdeviceLogin);


                jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = string.Empty;

                // A message is copied only when a failing step also produced an error object; a
                // non-200 status without an error body leaves messageDetails empty.
                if (errorMessage.error != null && statusCode1 != 200)
                {
                    deviceInfo.messageDetails = errorMessage.error.message;
                    if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                    {
                        jobStatus.deviceOperationStatusList[deviceIndex].messageDetails = errorMessage.error.message;
                    }
                    Job.Setting._logger.LogEvent(deviceInfo.ipAddress + " statusCode " + statusCode1 + " " + errorMessage.error.message);
                }
                return statusCode1;
            }
            catch (System.Exception)
            {
                if (jobStatus != null && jobStatus.deviceOperationStatusList != null)
                {
                    jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UNKNOW_ERROR";
                    jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set ComputerInterface] : Unknown Error";
                }

                // Any exception escaping the steps is reported to the job as an unknown error with
                // status 400, whatever the device answered.
                return 400;
            }
        }

        public string SetSerialPortsInfo(string ipAddress, ref int statusCode, Selmeria.Utility.Login deviceLogin)
        {
            string returnPayload = string.Empty;
            try
            {
                MemPlatformInfo.MEMDeviceTask deviceTask = new MemPlatformInfo.MEMDeviceTask();

                deviceTask.method = "PATCH";
                string relativeUrl = string.Format("/api/v1/device/serials");
                deviceTask.path = relativeUrl;

                // The serial port list from the job is sent unchanged as the PATCH body.
                List<Job.SetSerialPortDataItem> serialPorts = computerInterfaceOfJobs.computerInterfaceItem.serialPort;

                deviceTask.payload = Newtonsoft.Json.JsonConvert.SerializeObject(serialPorts, Newtonsoft.Json.Formatting.Indented);

                MemPlatformInfo.MEMDeviceApi deviceApi = new MemPlatformInfo.MEMDeviceApi(deviceLogin, ipAddress);

                deviceApi.Execute(deviceTask, ref statusCode, ref returnPayload);

                Job.Setting._logger.LogEvent(" {0} statusCode {1} Set serialPort  Exception : {2}", ipAddress, statusCode, deviceTask.payload);

                // A non-null reply is searched only for the text "error"; a successful reply
                // without that text leaves errorMessage as it was.
                if (returnPayload != null)
                {
                    if (returnPayload.Contains("error"))
                    {
                        errorMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<Job.ErrorData>(returnPayload);

                    }
                }
                else if (statusCode == 0 && returnPayload == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }

            }
            catch (System.Exception ex)
            {
                // Exceptions are turned into status 400 so the caller's chain stops without
                // rethrowing.
                statusCode = 400;
                Job.Setting._logger.LogEvent("Set serialPort  Exception : {0}", ex);
            }
            return returnPayload;
        }
        public void SetDIOInfo(string ipAddress, ref int statusCode, Selmeria.Utility.Login deviceLogin)
        {

            try
            {
                string returnPayload = string.Empty;
                MemPlatformInfo.MEMDeviceTask deviceTask = new MemPlatformInfo.MEMDeviceTask();

                deviceTask.method = "PUT";
                string relativeUrl = string.Format("/api/v1/device/io");
                deviceTask.path = relativeUrl;

                Job.SetDioData setDio = new Job.SetDioData();
                setDio.di = computerInterfaceOfJobs.computerInterfaceItem.dio.di;

                // Inputs whose edge is "none" have their hook file name and content blanked before
                // sending; an entry with a null edge makes Equals throw, which ends in status 400.
                for (int i = 0; i < setDio.di.Count; i++)
                {
                    if (setDio.di[i].edge.Equals("none"))
                    {
                        setDio.di[i].hookFileName = string.Empty;
                        setDio.di[i].hookFileContent = string.Empty;
                    }
                }

                deviceTask.payload = Newtonsoft.Json.JsonConvert.SerializeObject(setDio, Newtonsoft.Json.Formatting.Indented);

                MemPlatformInfo.MEMDeviceApi deviceApi = new MemPlatformInfo.MEMDeviceApi(deviceLogin, ipAddress);

                deviceApi.Execute(deviceTask, ref statusCode, ref returnPayload);

                if (returnPayload != null)
                {
                    if (returnPayload.Contains("error"))
                    {
                        errorMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<Job.ErrorData>(returnPayload);
                    }
                }
                else if (statusCode == 0 && returnPayload == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }

            }
            catch (System.Exception ex)
            {
                statusCode = 400;
                System.Console.WriteLine("Set DIO  Exception : {0}", ex);
                Job.Setting._logger.LogEvent("Set DIO  Exception : {0}", ex);
            }
        }
        public string SetButtonsInfo(string ipAddress, ref int statusCode, Selmeria.Utility.Login deviceLogin)
        {
            string returnPayload = string.Empty;
            try
            {
                GetButtonsUCO getButtals = new GetButtonsUCO();
                // The button name is read from the device first, which also sets statusCode; the
                // PATCH below then overwrites that status with its own result.
                Job.ButtonsRoot getButtonsInfo = getButtals.GetButtonsInfo(ipAddress, ref statusCode, deviceLogin);
                MemPlatformInfo.MEMDeviceTask deviceTask = new MemPlatformInfo.MEMDeviceTask();
                deviceTask.method = "PATCH";
                // Only the first button the device reports is updated; an empty list makes this
                // index throw, and the catch turns that into status 400.
                string relativeUrl = string.Format("/api/v1/device/buttons/{0}", getButtonsInfo.data[0].name);
                deviceTask.path = relativeUrl;
                Job.ButtonsDataItem buttontasks = computerInterfaceOfJobs.computerInterfaceItem.buttons;
                // For the "snapshotRevert" action the custom script file name is fixed to
                // "customScript.sh" before the settings are serialized.
                if (buttontasks.action == "snapshotRevert")
                {
                    buttontasks.customScriptFileName = "customScript.sh";
                }
                deviceTask.payload = Newtonsoft.Json.JsonConvert.SerializeObject(buttontasks, Newtonsoft.Json.Formatting.Indented);
                MemPlatformInfo.MEMDeviceApi deviceApi = new MemPlatformInfo.MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref returnPayload);
                if (returnPayload != null)
                {
                    if (returnPayload.Contains("error"))
                    {
                        errorMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<Job.ErrorData>(returnPayload);
                    }
                }
                else if (statusCode == 0 && returnPayload == null)
                {
                    errorMessage.error = new Job.Error();
                    errorMessage.error.message = "expired";
                    errorMessage.error.code = 401;
                }
            }
            catch (System.Exception ex)
            {
                statusCode = 400;
                Job.Setting._logger.LogEvent("Set Button Exception : {0}", ex);
            }
            return returnPayload;
        }
        public void PrepareTask(List<int> deviceIndexList, Job.JobStatus jobStatus)
        {

        }
        public void GetPayloadItem(object payload)
        {
        }
    }
}
