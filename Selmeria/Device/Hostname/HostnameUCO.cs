/*
 * Sends a hostname change to each listed device that matches a platform device by IP, each on its
 * own BackgroundWorker, then polls until every started worker has counted in or about 30 seconds
 * pass. Each worker calls SetHostname, which logs in with the device's platform account, sends a
 * PATCH through the device's tunnel IP and, only on status 200, copies the returned hostname onto
 * the shared DeviceInfo. The returned result wraps that same shared device list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selmeria.Device.Job;
using Selmeria.Device.MemPlatformInfo;
using Selmeria.Utility;
using Newtonsoft.Json;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;

namespace Selmeria.Device.Hostname
{
    public class HostnameUCO
    {
        /// <summary>
        /// Incremented only on the calling thread, once per worker started; the wait loop compares
        /// it with _deviceFinishCount.
        /// </summary>
        public int _deviceCount { get; set; }
        public int _deviceFinishCount { get; set; }
        public ErrorData errorData { get; set; }
        /// <summary>
        /// Serializes the finish-count increments coming from several worker threads at once.
        /// </summary>
        private readonly object _finishCountLock = new object();

        public TpeAndPlatformList ExecuteConfigTask(List<HostnameData> hostnameList)
        {
            errorData = new ErrorData();
            for (int i = 0; i < hostnameList.Count; i++)
            {
                //find deviceInfo
                DeviceInfo findDevice = Setting._tpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.ipAddress == hostnameList[i].deviceIp).FirstOrDefault();
                // An IP with no matching device starts no worker and is not counted, so the wait
                // loop does not wait for it.
                if (findDevice == null)
                {
                    continue;
                }
                findDevice.messageDetails = string.Empty;
                
                System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(BGW_ChangeHostname);

                // Order matters: BGW_ChangeHostname reads the device at index 0 and the hostname
                // at index 1.
                List<object> input = new List<object>();
                input.Add(findDevice);
                input.Add(hostnameList[i].hostname);
                bw.RunWorkerAsync(input);
                _deviceCount++;

            }

            // Polls once per second, at most 30 times; for example, if two of three workers finish
            // quickly and one hangs, this returns after about 30 seconds with that device not yet
            // updated.
            int time = 0;
            while (_deviceFinishCount != _deviceCount && time < 30)
            {
                time++;
                Thread.Sleep(1000);
            }

            TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
            tpeAndPlatformList.data = new TpeAndPlatformListData();
            // Assigns the same list object rather than a copy, so a worker that finishes after the
            // wait can still change a device in the returned result.
            tpeAndPlatformList.data.platformDevices = Setting._tpeAndPlatformList.data.platformDevices;
            return tpeAndPlatformList;
        }

        /// <summary>
        /// The finish count is raised whether or not the change succeeded, because SetHostname
        /// catches its own exceptions.
        /// </summary>
        public void BGW_ChangeHostname(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            List<object> input = e.Argument as List<object>;
            DeviceInfo deviceInfo = (DeviceInfo)input[0];
            string hostname = (string)input[1];

            int statusCode = 0;
            GeneralRoot SetHostnameResponse = SetHostname(deviceInfo, ref statusCode, hostname);
            // A status other than 200, including the 400 set on an exception, leaves the device's
            // hostname unchanged.
            if (statusCode == 200)
            {
                deviceInfo.hostName = SetHostnameResponse.data.hostName;
            }
            lock (_finishCountLock)
            {
                _deviceFinishCount++;
            }
        }

        /// <summary>
        /// set hostname to terminal , url = PATCH /api/v1/device/general
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="statusCode"></param>
        /// <param name="hostname"></param>
        /// <returns>hostname</returns>
        public GeneralRoot SetHostname(DeviceInfo deviceInfo, ref int statusCode, string hostname)
        {
            // Stays an empty object if the call throws before deserialization, so the caller must
            // check statusCode first.
            GeneralRoot hostnameResponse = new GeneralRoot();
            try
            {
                // new token
                DeviceLogin login = new DeviceLogin
                {
                    name = deviceInfo.platformAccount.name,
                    token = deviceInfo.platformAccount.token,
                    acceptEULA = deviceInfo.platformAccount.acceptEULA,
                    password = deviceInfo.platformAccount.password,
                    id = deviceInfo.id
                };

                string statusData = string.Empty;
                MEMDeviceTask sendingTask = new MEMDeviceTask
                {
                    method = "PATCH",
                    path = string.Format("/api/v1/device/general")
                };

                HostnameRoot input = new HostnameRoot();
                input.hostName = hostname;
                // The request body is a JSON object with a single hostName property.
                sendingTask.payload = JsonConvert.SerializeObject(input, Formatting.Indented);

                //change hostname
                MEMDeviceApi launcher = new MEMDeviceApi(login, deviceInfo.tunnelIP);
                launcher.Execute(sendingTask, ref statusCode, ref statusData);

                hostnameResponse = JsonConvert.DeserializeObject<GeneralRoot>(statusData);

                if (statusCode != 200)
                {
                    // Stored on the instance, so concurrent workers overwrite one another's error
                    // details.
                    errorData = JsonConvert.DeserializeObject<ErrorData>(statusData);

                }
            }
            catch (Exception e)
            {
                // Any failure, including a login, transport or JSON error, is reported to the
                // caller as status 400.
                statusCode = 400;
                Console.WriteLine("Set Hostname Exception : {0}", e);
            }

            return hostnameResponse;
        }

        public class HostnameRoot
        {
            public string hostName { get; set; }
        }
    }
}
