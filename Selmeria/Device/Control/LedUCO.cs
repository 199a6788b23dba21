/*
 * Drives a device's LEDs through its HTTP API. GetLed reads the LED state with a GET, and SetLed
 * sends one combined JSON body with a PUT, retrying on some failures. SetLedStatus first lets
 * JobUCO settle a device's overall status, then picks the LED pattern from that status. Led_DoWork
 * is a BackgroundWorker handler that syncs the device clock, waits, writes the LEDs and marks the
 * shared job entry failed when the write does not return OK. Led_RunWorkerCompleted counts
 * finished workers in the static ledfinish.
 */
using Selmeria.Utility;
using Selmeria.Device.TPEInformation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;

using System.Diagnostics;
using System.Threading;
using DeviceApi = Selmeria.Utility.DeviceApi;
using DeviceTask = Selmeria.Utility.DeviceTask;

namespace Selmeria.Device.Control
{
    public class LedUCO
    {
        /// <summary>
        /// Process-wide count of finished LED background workers; only Led_RunWorkerCompleted
        /// changes it.
        /// </summary>
        public static int ledfinish = 0;

        /// <summary>
        /// Returns the raw response body of the LED query, or an empty string if Execute writes
        /// nothing; the HTTP result reaches the caller through statusCode.
        /// </summary>
        public static string GetLed(string ipAddress, ref int statusCode, Selmeria.Utility.Login deviceLogin)
        {
            string result = string.Empty;
            var deviceTask = new DeviceTask();
            deviceTask.method = "GET";
            deviceTask.path = "/api/v1/device/leds";
            var api = new DeviceApi(deviceLogin, ipAddress);
            api.Execute(deviceTask, ref statusCode, ref result, true);
            return result;
        }

        /// <summary>
        /// Returns the status code of the last PUT attempt. A null model name, or one not
        /// containing "AIG-301", returns OK without contacting the device.
        /// </summary>
        public static int SetLed(string ipAddress, string result, Selmeria.Utility.Login deviceLogin, string? modelName)
        {
            if(modelName == null)
            {
                return (int)CommandResponse.OK;
            }
            else if (!modelName.Contains("AIG-301"))
            {
                return (int)CommandResponse.OK;
            }

            int statusCode = 0;
            string responseString = string.Empty;
            var deviceTask = new DeviceTask();
            deviceTask.method = "PUT";
            deviceTask.path = "/api/v1/device/leds";

            // prepare api body
            string ledState = string.Empty;
            string signalLed_succeed = string.Empty;
            string signalLed_failed = string.Empty;

            // The signal JSON loses its final "}" and the programmable JSON loses its leading "{",
            // so joining them with a comma yields one object holding the six SIGNAL keys plus
            // PROGRAMMABLE1-2. For example, "succeed" sends all signals "off" and the programmable
            // LED "on".
            switch (result)
            {
                case "succeed":
                    signalLed_succeed = SetAllSignalLed("off");
                    signalLed_succeed = signalLed_succeed.Substring(0, signalLed_succeed.Length - 1);
                    signalLed_failed = SetProgrammableLed("on");
                    ledState = signalLed_succeed + "," + signalLed_failed.Substring(1, signalLed_failed.Length - 1);
                    break;

                case "failed":
                    signalLed_succeed = SetAllSignalLed("on");
                    signalLed_succeed = signalLed_succeed.Substring(0, signalLed_succeed.Length - 1);
                    signalLed_failed = SetProgrammableLed("off");
                    ledState = signalLed_succeed + "," + signalLed_failed.Substring(1, signalLed_failed.Length - 1);
                    break;

                case "running":
                    signalLed_succeed = SetAllSignalLed("off");
                    signalLed_succeed = signalLed_succeed.Substring(0, signalLed_succeed.Length - 1);
                    signalLed_failed = SetProgrammableLed("blink");
                    ledState = signalLed_succeed + "," + signalLed_failed.Substring(1, signalLed_failed.Length - 1);
                    break;

                // Only the programmable LED is sent here, so the signal LEDs keep their state; any
                // result not listed leaves the payload empty.
                case "off":
                    ledState = SetProgrammableLed("off");
                    break;
            }

            deviceTask.payload = ledState;

            // Try 3 times
            int loop = 0;

            // Up to three attempts. It stops early on OK, or on any code other than 500, 502 or 0.
            // For example, 500, 500, 500 gives three tries and returns 500, while a first 404
            // returns after one try.
            do
            {
                // A new DeviceApi is built for each attempt and its loginStatus is checked before
                // anything is sent.
                var api = new DeviceApi(deviceLogin, ipAddress);
                // On 401 nothing is sent, so statusCode keeps the previous attempt's value, or 0
                // on the first attempt.
                if(api.loginStatus == 401)
                    break;
                api.Execute(deviceTask, ref statusCode, ref responseString, true);
                Debug.WriteLine("{0} {1} Led statusCode : {2}", ipAddress, result, statusCode);
                GlobalSettings._logger.LogEvent(ipAddress + " " + result + " Led statusCode :  " + statusCode.ToString());

                if (statusCode == (int)CommandResponse.OK)
                    break;

                loop++;
                // Codes 500, 502 and 0 are the only ones that count as retryable.
                if (statusCode != 500 && statusCode != 502 && statusCode != 0)
                    break;
            }
            while (loop < 3);

            return statusCode;
        }

        /* JSON Format
        {
           "SIGNAL1-1" :
                {
                    "mode": "on",
                    "timer": 1,
                    "timeoutMode": "on"
                },
            ......
        }
        SIGNAL1-1 ~SIGNAL1-3
        => SIGNAL1 / SIGNAL2
        */
        public class SIGNAL
        {
            /// <summary>
            /// SetAllSignalLed and SetProgrammableLed give timeoutMode the same value as mode.
            /// </summary>
            public string mode { get; set; }
            public int timer { get; set; }
            public string timeoutMode { get; set; }

        }

        /* JSON Format
        {
           "PROGRAMMABLE1-2" :
                {
                    "mode": "on",
                    "timer": 3,
                    "timeoutMode": "on"
                }
        }
        
        */
        public class PROGRAMMABLE1
        {
            public string mode { get; set; }
            public int timer { get; set; }
            public string timeoutMode { get; set; }
        }

        public class ProgrammableLedData
        {
            /// <summary>
            /// Serialized as "PROGRAMMABLE1" and renamed to "PROGRAMMABLE1-2" after serialization,
            /// because a hyphen can't appear in a C# property name.
            /// </summary>
            public PROGRAMMABLE1 PROGRAMMABLE1 { get; set; }
        }

        public class SignalLedData
        {
            /// <summary>
            /// SIGNAL11 to SIGNAL23 become SIGNAL1-1 to SIGNAL2-3 through the string replace in
            /// SetAllSignalLed.
            /// </summary>
            public SIGNAL SIGNAL11 { get; set; }
            public SIGNAL SIGNAL12 { get; set; }
            public SIGNAL SIGNAL13 { get; set; }
            public SIGNAL SIGNAL21 { get; set; }
            public SIGNAL SIGNAL22 { get; set; }
            public SIGNAL SIGNAL23 { get; set; }
        }

        /// <summary>
        /// 2022/08/19 : SetProgrammableLed only care about PROGRAMMABLE1 in AIG-301
        /// </summary>
        /// <param name="mode"> status : on/blink/off</param>
        /// <returns>led status json string</returns>
        private static string SetProgrammableLed(string mode)
        {
            string body;

            var data = new ProgrammableLedData();
            var PROGRAMMABLE1 = new PROGRAMMABLE1();
            PROGRAMMABLE1.mode = mode;
            // Every programmable LED write uses a timer of 3.
            PROGRAMMABLE1.timer = 3;
            PROGRAMMABLE1.timeoutMode = mode;

            data.PROGRAMMABLE1 = PROGRAMMABLE1;

            body = JsonConvert.SerializeObject(data, Formatting.Indented);
            // Renames the serialized key to match the hyphenated format in the comment above
            // ProgrammableLedData.
            body = body.Replace("PROGRAMMABLE1", "PROGRAMMABLE1-2");
            return body;
        }
        private static string SetAllSignalLed(string mode)
        {
            var data = new SignalLedData();

            // One SIGNAL instance is assigned to all six properties, so all six serialize with
            // identical values.
            var SIGNAL = new SIGNAL();
            SIGNAL.mode = mode;
            SIGNAL.timer = 3;
            SIGNAL.timeoutMode = mode;

            data.SIGNAL11 = SIGNAL;
            data.SIGNAL12 = SIGNAL;
            data.SIGNAL13 = SIGNAL;
            data.SIGNAL21 = SIGNAL;
            data.SIGNAL22 = SIGNAL;
            data.SIGNAL23 = SIGNAL;

            string body = JsonConvert.SerializeObject(data, Formatting.Indented);
            // "SIGNAL11" becomes "SIGNAL1-1" and "SIGNAL21" becomes "SIGNAL2-1". "SIGNAL21" does
            // not contain "SIGNAL1", so each key is rewritten once.
            body = body.Replace("SIGNAL1", "SIGNAL1-").Replace("SIGNAL2", "SIGNAL2-");

            return body;
        }

        /// <summary>
        /// A status that is already "failed" skips JobUCO.GetStatus; otherwise GetStatus may change
        /// overallStatus before the LED pattern is chosen. Statuses other than failed, succeed or
        /// running send no LED request.
        /// </summary>
        public static void SetLedStatus(ref OperationStatus.DeviceOperationStatusList deviceOperationStatus, Login NewDeviceLogin)
        {
            //Check jobStatus since it can have unresolved conflicts
            OperationStatus.DeviceOperationStatusList _deviceOperationStatus = deviceOperationStatus;
            bool _conflicted = false;
            if (_deviceOperationStatus.overallStatus.Equals("failed"))
            {
                _conflicted = true;
            }
            else
            {
                // GetStatus gets the global job status and the local copy by reference, so
                // overallStatus must be re-read below rather than reused from the check above.
                JobUCO.GetStatus(ref GlobalSettings._jobStatus, ref _deviceOperationStatus, ref _conflicted);
            }

            // The updated copy goes back to the caller before any LED call, so the caller sees the
            // new status whatever the LED result.
            deviceOperationStatus = _deviceOperationStatus;

            int statusCode = 0;
            if (_deviceOperationStatus.overallStatus.Equals("failed"))
            {
                statusCode = LedUCO.SetLed(_deviceOperationStatus.ipAddress, "failed", NewDeviceLogin,_deviceOperationStatus.modelName);
            }
            else if (_deviceOperationStatus.overallStatus.Equals("succeed"))
            {
                statusCode = LedUCO.SetLed(_deviceOperationStatus.ipAddress, "succeed", NewDeviceLogin,_deviceOperationStatus.modelName);
                // Only the succeed branch logs a failed LED write.
                if (statusCode != (int)CommandResponse.OK)
                    GlobalSettings._logger.LogEvent("Set LED on the target device failed statusCode :", statusCode);

                Debug.WriteLine("[Info]:overallStatus of " + _deviceOperationStatus.ipAddress + " is succeed \n");
                GlobalSettings._logger.LogEvent("[Info]:overallStatus of " + _deviceOperationStatus.ipAddress + " is succeed \n");
                // The completion message is set even when the LED write failed.
                _deviceOperationStatus.message.value = "Tasks are completed !";
            }
            else if (_deviceOperationStatus.overallStatus.Equals("running"))
            {
                statusCode = LedUCO.SetLed(_deviceOperationStatus.ipAddress, "running", NewDeviceLogin,_deviceOperationStatus.modelName);
            }
        }
		
        /// <summary>
        /// test : set led to specific status 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void Led_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker argument must be a List<object> holding the IP address at index 0 and the
            // LED result string at index 1.
            var parameters = e.Argument as List<object>;
            var ipAddress = (string)parameters[0];
            var status = (string)parameters[1];

            // A device with no job entry is left untouched and nothing is recorded.
            int jobStatusIndex = GlobalSettings._jobStatus.deviceOperationStatusList.FindIndex(existingDevice => existingDevice.ipAddress.Equals(ipAddress));
            if (jobStatusIndex < 0)
                return;

            int statusCode = 0;
            string message = string.Empty;
            // The device is matched by its ipv6Address against the given address, and its scanning
            // parameters supply the login.
            DeviceInfo? device = GlobalSettings._tpeAndPlatformList.data.tpeDevices.FirstOrDefault(existingDevice => existingDevice.ipv6Address.Equals(ipAddress));
            ParameterForDeviceScanning? parameterForDeviceScanning = device.parameterForDeviceScanning;

            // The credentials and the stored token from the scanning parameters make up the login
            // used for both the time sync and the LED write.
            var deviceLogin = new DeviceLogin { acceptEULA = true, name = parameterForDeviceScanning.userName, password = parameterForDeviceScanning.password };
            ((Selmeria.Utility.Login)deviceLogin).token = parameterForDeviceScanning.token;

            Selmeria.Utility.Login NewDeviceLogin = deviceLogin;
            var api = new DeviceApi(NewDeviceLogin, ipAddress);

            //SyncTime
            SyncTimeUCO.SyncTime(ipAddress, ref statusCode, ref message, NewDeviceLogin);

            // Blocks this worker thread for five seconds after the time sync and before the LED
            // write.
            Thread.Sleep(5000);

            // The model name comes from the job entry, so a model other than AIG-301 returns OK
            // and never reaches the failure branch.
            statusCode = LedUCO.SetLed(ipAddress, status, NewDeviceLogin, GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex].modelName);

            // Any non-OK code lands here and is recorded as a wrong password. This includes 0,
            // which SetLed returns when the first login check reports 401.
            if (statusCode != (int)CommandResponse.OK)
            {
                GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex].overallStatus = "failed";
                GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex].message.key = "DEVICE_PASSWORD_ERROR";
                GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex].message.value = "[Device] : Wrong password for the target device.";
                // Round-trip ("o") UTC timestamp.
                GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex].latestUpdatedTime = DateTime.UtcNow.ToString("o");

                // The CSV row is written with the failed status before the device's remaining jobs
                // are marked skipped.
                GlobalSettings._exportCSV.WriteToCSV(GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex]);
                OperationStatus.DeviceOperationStatusList? dos = GlobalSettings._jobStatus.deviceOperationStatusList[jobStatusIndex];
                JobUCO.SetJobsSkipped(ref dos);

                GlobalSettings._logger.LogEvent(ipAddress + " Set LED on the target device failed. " + statusCode.ToString());
            }
        }
        public static void Led_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs once per completed LED worker.
            ledfinish++;
        }
    }
}
