/*
 * Exposes device-level HTTP endpoints for discovery, unlocking, login, disk-space and hostname
 * tasks, plus read access to the discovered devices held in the process-wide `Setting` state.
 * Scans run through a `ScanDeviceUCO` with an `MDNSScanDeviceBehavior`, and each batch of found
 * devices is pushed to WebSocket clients by `wsAddNewDevice` as a BROADCAST_SEARCH event rather
 * than returned in the response. The deviceScan and loadIpList endpoints first replace the shared
 * device and job-status lists with empty ones, so later reads of `Setting._tpeAndPlatformList`
 * reflect only the newest scan. Responses that carry device data pass through `UpdateDeviceList`,
 * which copies each device into a new `DeviceInfo`, leaves out most details of locked devices and
 * clears `platformAccount`. Exceptions are caught and answered as 400 with an `ErrorData` body
 * carrying the exception text.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.ChangePassword;
using Selmeria.Device.Scanning;
using Selmeria.Device.Job;
using Selmeria.Device.GeneralInformation;
using System.Collections;
using Selmeria.Utility;
using Newtonsoft.Json;
using System.Net.WebSockets;
using System.Timers;
using Timer = System.Timers.Timer;
using Setting = Selmeria.Device.Job.Setting;
using Selmeria.Device.Swift;
using System.Threading;
using Selmeria.Device.Hostname;
using Selmeria.Device.Backup;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using ErrorData = Selmeria.Device.Job.ErrorData;

namespace Swift.Controllers
{
    /// <summary>
    /// The `[controller]` token resolves to the class name, so these routes sit under
    /// `api/v1/utility/device`.
    /// </summary>
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class deviceController : ControllerBase
    {
        /// <summary>
        /// Closes the SSH tunnel through `DisConnectUCO` and answers 200 once that call returns.
        /// </summary>
        [HttpPost]
        [Route("revoke")]
        [ProducesResponseType(200)]
        public ObjectResult PostRevoke()
        {
            try
            {
                DisConnectUCO disConnectUCO = new DisConnectUCO();
                // The callback is assigned before `DisConnectSSHTunnel` runs, so any status the
                // disconnect reports can reach WebSocket clients.
                disConnectUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                disConnectUCO.DisConnectSSHTunnel();
            }
            catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Post Revoke: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }

            return StatusCode(200, "");
        }

        /// <summary>
        /// Starts a fresh discovery. Found devices are not in the response body; they reach clients
        /// over WebSocket through `wsAddNewDevice`, which is why the endpoint refuses to start when
        /// no WebSocket connection is recorded.
        /// </summary>
        [HttpPost]
        [Route("deviceScan")]
        [ProducesResponseType(200)]
        public ObjectResult PostBroadcastSearch()
        {
            try{

                // The connection check comes before any reset or cancellation, so shared state is
                // left untouched when the client could not receive results. The same text goes to
                // the log and to the message and exception fields.
                if(!Setting.websocketExist){
                    ErrorData errorData = new ErrorData();
                    errorData.error = new Error();

                    Setting._logger.LogEvent("The WebSocket connection was closed unexpectedly. Try refreshing your browser to reconnect.");
                    errorData.error.message = "The WebSocket connection was closed unexpectedly. Try refreshing your browser to reconnect.";
                    errorData.error.exception = "The WebSocket connection was closed unexpectedly. Try refreshing your browser to reconnect.";
                    errorData.error.code = 400;
                    return StatusCode(errorData.error.code,errorData);
                }

                Setting._logger.LogEvent(Setting._scaning.ToString() + " PostBroadcastSearch ");
                Selmeria.Device.GeneralInformation.Setting.utility_type = UtilityType.Swift;
                GeneralUCO.GetGeneral(Setting._GeneralEligibleDeviceList, UtilityType.Swift.ToString());
                Setting.SetLogPath();
                // Any open SSH tunnel is closed before scanning. Unlike revoke, no status callback
                // is attached to this disconnect.
                DisConnectUCO disConnectUCO = new DisConnectUCO();
                disConnectUCO.DisConnectSSHTunnel();


                // A new scan asks the shared job runner to stop. Each background worker gets
                // `CancelAsync` only while busy, and the runner's cancellation token source is
                // cancelled, so a queued backup or restore job is signalled before the shared
                // lists it may read are replaced.
                if(SwiftGlobalValues.setJobUCO.jobBackgroundWorker.IsBusy) SwiftGlobalValues.setJobUCO.jobBackgroundWorker.CancelAsync();
                if(SwiftGlobalValues.setJobUCO.statusBackgroundWorker.IsBusy) SwiftGlobalValues.setJobUCO.statusBackgroundWorker.CancelAsync();
                SwiftGlobalValues.setJobUCO.jobCts.Cancel();

                // Waits for an earlier scan to clear `_scaning`, checking once a second. After the
                // sixth sleep `waitNum` is 6, which exceeds 5, so the flag is cleared here and the
                // loop ends; the wait is therefore at most about six seconds.
                int waitNum = 0;
                while (Setting._scaning)
                {
                    Thread.Sleep(1000);
                    waitNum ++;
                    if(waitNum > 5) Setting._scaning = false;
                }
                Setting._logger.LogEvent("_scaning");
                // Every job-status and scan collection, including the `_scanLock_*` lists, is
                // replaced with an empty one, so devices from the previous scan don't reappear in
                // `Get` or in the serial-number lookups.
                Setting._jobStatus = new JobStatus();
                Setting._ScanCallBackDeviceList = new List<DeviceInfo>();
                Setting._jobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                Setting._scanLock_LoadIPList = new List<string>();
                Setting._tpeAndPlatformList = new TpeAndPlatformList()
                {
                    data = new TpeAndPlatformListData()
                    {
                        platformDevices = new List<DeviceInfo>()
                    }
                };

                Setting._scanLock_tpeAndPlatformList = new TpeAndPlatformList()
                {
                    data = new TpeAndPlatformListData()
                    {
                        platformDevices = new List<DeviceInfo>()
                    }
                };

                Setting._scanLock_MDNSPlatformList = new TpeAndPlatformList()
                {
                    data = new TpeAndPlatformListData()
                    {
                        platformDevices = new List<DeviceInfo>()
                    }
                };

                // A null parameter object, a null account, `_unlock` false and a null address list
                // make this a plain discovery, unlike the unlock endpoint, which fills these from
                // the request.
                ScanDeviceUCO scanDeviceUCO = new ScanDeviceUCO(null);
                scanDeviceUCO._Platform_Scan = true;

                MDNSScanDeviceBehavior mDNSScanDeviceBehavior = new MDNSScanDeviceBehavior();
                mDNSScanDeviceBehavior.platformAccount = null;
                mDNSScanDeviceBehavior._unlock = false;
                mDNSScanDeviceBehavior._Platform_Scan = scanDeviceUCO._Platform_Scan;
                mDNSScanDeviceBehavior._deviceIpList = null;
                mDNSScanDeviceBehavior._tpp = false;
                // Results reach clients only through this callback. The list filled by reference
                // below stays local and the endpoint answers with an empty body.
                mDNSScanDeviceBehavior._scanCallBack = wsAddNewDevice;
                scanDeviceUCO.scanDeviceBehavior = mDNSScanDeviceBehavior;
                TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
                scanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);
                

            }catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Post Broadcast Search: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
            return StatusCode(200, "");
        }

        /// <summary>
        /// Runs the mDNS scan in unlock mode for the requested addresses with the caller's
        /// credentials and returns the scanned list through `UpdateDeviceList`, so the response
        /// never echoes `platformAccount`. Unlike deviceScan, it neither resets the shared lists
        /// nor waits on `_scaning`.
        /// </summary>
        [HttpPost]
        [Route("unlock")]
        public ObjectResult PostUnlockDevice([FromBody] ParameterForPlatformAndDeviceScanningWithIP parameterForPlatformAndDeviceScanning)
        {
            try
            {
                Selmeria.Device.GeneralInformation.Setting.utility_type = UtilityType.Swift;
                // `name` is filled from `userName` so both fields hold the same login, and
                // `tpeDeviceAccount` gets the same user name, password and new password. A missing
                // `platformAccount` throws here and the caller gets 400.
                parameterForPlatformAndDeviceScanning.platformAccount.name = parameterForPlatformAndDeviceScanning.platformAccount.userName;
                parameterForPlatformAndDeviceScanning.tpeDeviceAccount = new PlatformAccount()
                {
                    name = parameterForPlatformAndDeviceScanning.platformAccount.userName,
                    password = parameterForPlatformAndDeviceScanning.platformAccount.password,
                    newPassword = parameterForPlatformAndDeviceScanning.platformAccount.newPassword
                };
                Setting.SetLogPath();
                ScanDeviceUCO scanDeviceUCO = new ScanDeviceUCO(parameterForPlatformAndDeviceScanning);
                scanDeviceUCO._Platform_Scan = true;

                MDNSScanDeviceBehavior mDNSScanDeviceBehavior = new MDNSScanDeviceBehavior();
                mDNSScanDeviceBehavior.platformAccount = parameterForPlatformAndDeviceScanning.platformAccount;
                mDNSScanDeviceBehavior._unlock = true;
                mDNSScanDeviceBehavior._Platform_Scan = scanDeviceUCO._Platform_Scan;
                mDNSScanDeviceBehavior._deviceIpList = parameterForPlatformAndDeviceScanning.deviceIpList;
                mDNSScanDeviceBehavior._tpp = false;
                mDNSScanDeviceBehavior._scanCallBack = wsAddNewDevice;
                // Unlike the plain scan, this behavior also gets the job-status callback, so
                // status updates can go over WebSocket alongside newly found devices.
                mDNSScanDeviceBehavior._jobStatusCallBack = WebSocketHandler.wsJobStatus;
                scanDeviceUCO.scanDeviceBehavior = mDNSScanDeviceBehavior;
                TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
                ErrorData errorData = scanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);
                // The response is built from the list the scan filled by reference, copied through
                // `UpdateDeviceList`.
                TpeAndPlatformList tempTpeAndPlatformList = UpdateDeviceList(tpeAndPlatformList);
                return StatusCode(200, tempTpeAndPlatformList);
             }catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Post Broadcast Search: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Logs in to the listed devices with the supplied account through `LoginPasswordUCO` and
        /// answers 200 with a copy of the list that call returns. Here `tpeDeviceAccount` gets only
        /// the user name and password, without `newPassword`.
        /// </summary>
        [HttpPost]
        [Route("password")]
        [ProducesResponseType(200)]
        public ObjectResult PostPasswordDevice([FromBody] ParameterForPlatformAndDeviceScanningWithIP parameterForPlatformAndDeviceScanning)
         {
            try
            {
                parameterForPlatformAndDeviceScanning.platformAccount.name = parameterForPlatformAndDeviceScanning.platformAccount.userName;
                parameterForPlatformAndDeviceScanning.tpeDeviceAccount = new PlatformAccount()
                {
                    name = parameterForPlatformAndDeviceScanning.platformAccount.userName,
                    password = parameterForPlatformAndDeviceScanning.platformAccount.password,
                };
                LoginPasswordUCO loginPasswordUCO = new LoginPasswordUCO();
                TpeAndPlatformList tpeAndPlatformList = loginPasswordUCO.ExecuteConfigTask(parameterForPlatformAndDeviceScanning.deviceIpList, parameterForPlatformAndDeviceScanning.platformAccount);
                TpeAndPlatformList tempTpeAndPlatformList = UpdateDeviceList(tpeAndPlatformList);
                ErrorData errorData = loginPasswordUCO.GetErrorData();
                return StatusCode(200, tempTpeAndPlatformList);
            }
                catch (Exception ex)
                {
                    ErrorData errorData = new ErrorData();
                    errorData.error = new Error();
                    errorData.error.message = "Post Change Password: Unknown Error";
                    errorData.error.exception = ex.ToString();
                    errorData.error.code = 400;
                    return StatusCode(errorData.error.code, errorData);
                }
        }

        /// <summary>
        /// Scan callback that turns one batch of found devices into a single JSON message and
        /// broadcasts it to WebSocket clients. A null or empty list still sends a message with
        /// empty device arrays, so clients also learn of status changes such as completion. Every
        /// element must be a `DeviceInfo`, since the cast throws for any other type.
        /// </summary>
        public static void wsAddNewDevice(string action,string status, List<AbstractDeviceInfo> deviceInfoList,int wsidx)
        {
            ArrayList deviceInfoArrayList = new ArrayList();

            if(deviceInfoList != null)
            {
                if(deviceInfoList.Count != 0)
                {

                    List<DeviceInfo> deviceInfoDeviceList = new List<DeviceInfo>();
                    foreach(AbstractDeviceInfo deviceInfo in deviceInfoList)
                    {
                        deviceInfoDeviceList.Add(((DeviceInfo)deviceInfo));
                    }

                    for(int i = 0;i < deviceInfoList.Count;i++)
                    {
                        
                        // Each device becomes a Hashtable whose keys are the JSON property names
                        // clients read. `MIL` carries `softwareVersion` and `swiftAgentVesion`
                        // keeps that spelling, so renaming either key changes the message format.
                        Hashtable status_hashTable = new Hashtable();
                        status_hashTable["modelName"] = deviceInfoDeviceList[i].modelName;
                        status_hashTable["hostName"] = deviceInfoDeviceList[i].hostName;
                        status_hashTable["ipv6Address"] = deviceInfoDeviceList[i].ipv6Address;
                        status_hashTable["ipv4Address"] = deviceInfoDeviceList[i].ipv4Address;
                        status_hashTable["interfaceIndex"] = deviceInfoDeviceList[i].interfaceIndex;
                        status_hashTable["macAddress"] = deviceInfoDeviceList[i].macAddress;
                        status_hashTable["serialNumber"] = deviceInfoDeviceList[i].serialNumber;
                        status_hashTable["swiftAgentVesion"] = deviceInfoDeviceList[i].swiftAgentVesion;
                        status_hashTable["firmwareVersion"] = deviceInfoDeviceList[i].firmwareVersion;
                        status_hashTable["httpsEnable"] = deviceInfoDeviceList[i].httpsEnable;
                        status_hashTable["lockStatus"] = deviceInfoDeviceList[i].lockStatus;
                        status_hashTable["status"] = deviceInfoDeviceList[i].status;
                        status_hashTable["message"] = deviceInfoDeviceList[i].message;
                        status_hashTable["messageDetails"] = deviceInfoDeviceList[i].messageDetails;
                        status_hashTable["biosVersion"] = deviceInfoDeviceList[i].biosVersion;
                        status_hashTable["cpu"] = deviceInfoDeviceList[i].cpu;
                        status_hashTable["memorySize"] = deviceInfoDeviceList[i].memorySize;
                        status_hashTable["mdns"] = deviceInfoDeviceList[i].mdns;
                        status_hashTable["ipv4Mode"] = deviceInfoDeviceList[i].ipv4Mode;
                        status_hashTable["ipv6Mode"] = deviceInfoDeviceList[i].ipv6Mode;
                        status_hashTable["netmask"] = deviceInfoDeviceList[i].netmask;
                        status_hashTable["secureType"] = deviceInfoDeviceList[i].secureType;
                        status_hashTable["MIL"] = deviceInfoDeviceList[i].softwareVersion;
                        status_hashTable["ethernetConnect"] = deviceInfoDeviceList[i].ethernetConnect;
                        status_hashTable["snapshotAvailable"] = deviceInfoDeviceList[i].snapshotAvailable;
                        status_hashTable["snapshotCreateTime"] = deviceInfoDeviceList[i].snapshotCreateTime;
                        status_hashTable["snapshotSize"] = deviceInfoDeviceList[i].snapshotSize;
                        status_hashTable["snapshotAvailableSpace"] = deviceInfoDeviceList[i].snapshotAvailableSpace;
                        status_hashTable["snapshotEstimatedSpaceRequired"] = deviceInfoDeviceList[i].snapshotEstimatedSpaceRequired;
                        status_hashTable["backupEstimatedSpaceRequired"] = deviceInfoDeviceList[i].backupEstimatedSpaceRequired;
                        status_hashTable["backupAvailableSpace"] = deviceInfoDeviceList[i].backupAvailableSpace;
                        status_hashTable["availableSpace"] = deviceInfoDeviceList[i].availableSpace;
                        status_hashTable["backupAvailable"] = deviceInfoDeviceList[i].backupAvailable;
                        status_hashTable["backupCreateTime"] = deviceInfoDeviceList[i].backupCreateTime;
                        status_hashTable["backupSize"] = deviceInfoDeviceList[i].backupSize;
                        status_hashTable["changePassword"] = deviceInfoDeviceList[i].changePassword;
                        status_hashTable["scanType"] = deviceInfoDeviceList[i].scanType;
                        deviceInfoArrayList.Add(status_hashTable);
                        // The main address and identity fields of each device are also written to
                        // the console, one framed block per device.
                        Console.WriteLine("==============================================================");
                        Console.WriteLine("ipv6Address = {0}", deviceInfoDeviceList[i].ipv6Address);
                        Console.WriteLine("ipv4Address = {0}", deviceInfoDeviceList[i].ipv4Address);
                        Console.WriteLine("macAddress = {0}", deviceInfoDeviceList[i].macAddress);
                        Console.WriteLine("serialNumber = {0}", deviceInfoDeviceList[i].serialNumber);
                        Console.WriteLine("modelName = {0}", deviceInfoDeviceList[i].modelName);
                        Console.WriteLine("hostName = {0}", deviceInfoDeviceList[i].hostName);
                        Console.WriteLine("==============================================================");
                    }

                }
            }

            // Only `allJobsCompleted` maps "complete" to "succeed"; any other status passes
            // through unchanged. For example, "complete" is sent with outer status "complete" and
            // allJobsCompleted "succeed".
            string wsStatus = status;
            switch (status)
            {
                case "complete":
                    wsStatus = "succeed";
                    break;
                default:
                    break;
            }


            Hashtable msg_hashTable = new Hashtable();
            // The same array goes under both `deviceList` and `deviceOperationStatusList`, so the
            // two fields carry identical entries.
            msg_hashTable["deviceList"] = deviceInfoArrayList;
            msg_hashTable["deviceOperationStatusList"] = deviceInfoArrayList;
            msg_hashTable["action"] = action;
            msg_hashTable["allJobsCompleted"] = wsStatus;
            // The payload is serialized with Json.NET and sent through `Broadcast` on a new
            // `WebSocketHandler`. Clients tell these messages apart by the BROADCAST_SEARCH event
            // type.
            WebSocketHandler handler = new WebSocketHandler();
            Hashtable progressData = new Hashtable()
            {
                ["eventType"] = "BROADCAST_SEARCH",
                ["status"] = status,
                ["data"] = msg_hashTable
            };

            String jsonString = "";
            jsonString = JsonConvert.SerializeObject(progressData);

            handler.Broadcast(jsonString);

        }     


        /// <summary>
        /// Returns a copy of the devices from the most recent scan. If the shared list or its
        /// `data` is null, `UpdateDeviceList` throws and the caller gets 400.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(TpeAndPlatformList), 200)]
        public ObjectResult Get()
        {
            try
            {
                TpeAndPlatformList TpeAndPlatformList = UpdateDeviceList(Setting._tpeAndPlatformList);
                return StatusCode(200, TpeAndPlatformList);
            }
            catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                Setting._logger.LogEvent("General: Unknown Error : {0}", ex);
                errorData.error.message = "General: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }


        /// <summary>
        /// Builds a new list of new `DeviceInfo` objects, in the source's order and count, so
        /// responses never hand out the shared objects or any `platformAccount`. A null
        /// `platformDevices` yields an empty list, while a null `data` throws.
        /// </summary>
        private static TpeAndPlatformList UpdateDeviceList(TpeAndPlatformList tpeAndPlatformList)
        {
            TpeAndPlatformList TpeAndPlatformList = new TpeAndPlatformList();
            TpeAndPlatformList.data = new TpeAndPlatformListData();
            TpeAndPlatformList.data.platformDevices = new List<DeviceInfo>();
            if (tpeAndPlatformList.data.platformDevices != null)
            {
                for (int i = 0; i < tpeAndPlatformList.data.platformDevices.Count; i++)
                {
                    DeviceInfo deviceInfo = new DeviceInfo();
                    deviceInfo.lockStatus = tpeAndPlatformList.data.platformDevices[i].lockStatus;
                    deviceInfo.ipAddress = tpeAndPlatformList.data.platformDevices[i].ipAddress;
                    deviceInfo.ipv4Address = tpeAndPlatformList.data.platformDevices[i].ipv4Address;
                    deviceInfo.ipv6Address = tpeAndPlatformList.data.platformDevices[i].ipv6Address;
                    deviceInfo.interfaceIndex = tpeAndPlatformList.data.platformDevices[i].interfaceIndex;
                    deviceInfo.changePassword = tpeAndPlatformList.data.platformDevices[i].changePassword;
                    deviceInfo.scanType = tpeAndPlatformList.data.platformDevices[i].scanType;
                    deviceInfo.status = tpeAndPlatformList.data.platformDevices[i].status;
                    deviceInfo.interfaceIndex = tpeAndPlatformList.data.platformDevices[i].interfaceIndex;
                    deviceInfo.modelName = tpeAndPlatformList.data.platformDevices[i].modelName;

                    // A locked device keeps only its address, interface, status, model, lock and
                    // message fields. Serial number, versions, space, snapshot and network-mode
                    // details are copied only when `lockStatus` is false.
                    if (deviceInfo.lockStatus == false)
                    {
                        deviceInfo.macAddress = tpeAndPlatformList.data.platformDevices[i].macAddress;
                        deviceInfo.serialNumber = tpeAndPlatformList.data.platformDevices[i].serialNumber;
                        deviceInfo.swiftAgentVesion = tpeAndPlatformList.data.platformDevices[i].swiftAgentVesion;
                        // `thingsProVersion` is filled from the source's `softwareVersion`, so the
                        // copy holds that value in two fields.
                        deviceInfo.thingsProVersion = tpeAndPlatformList.data.platformDevices[i].softwareVersion;
                        deviceInfo.firmwareVersion = tpeAndPlatformList.data.platformDevices[i].firmwareVersion;


                        deviceInfo.ethernetConnect = tpeAndPlatformList.data.platformDevices[i].ethernetConnect;
                        deviceInfo.biosVersion = tpeAndPlatformList.data.platformDevices[i].biosVersion;
                        deviceInfo.secureType =  tpeAndPlatformList.data.platformDevices[i].secureType;
                        deviceInfo.softwareVersion = tpeAndPlatformList.data.platformDevices[i].softwareVersion;
                        deviceInfo.hostName = tpeAndPlatformList.data.platformDevices[i].hostName;
                        deviceInfo.backupEstimatedSpaceRequired = tpeAndPlatformList.data.platformDevices[i].backupEstimatedSpaceRequired;
                        deviceInfo.backupAvailableSpace = tpeAndPlatformList.data.platformDevices[i].backupAvailableSpace;
                        deviceInfo.availableSpace = tpeAndPlatformList.data.platformDevices[i].availableSpace;
                        deviceInfo.snapshotAvailable = tpeAndPlatformList.data.platformDevices[i].snapshotAvailable;
                        deviceInfo.snapshotCreateTime = tpeAndPlatformList.data.platformDevices[i].snapshotCreateTime;
                        deviceInfo.snapshotSize = tpeAndPlatformList.data.platformDevices[i].snapshotSize;
                        deviceInfo.backupCreateTime = tpeAndPlatformList.data.platformDevices[i].backupCreateTime;
                        deviceInfo.backupSize = tpeAndPlatformList.data.platformDevices[i].backupSize;
                        deviceInfo.backupAvailable = tpeAndPlatformList.data.platformDevices[i].backupAvailable;
                        deviceInfo.snapshotEstimatedSpaceRequired = tpeAndPlatformList.data.platformDevices[i].snapshotEstimatedSpaceRequired;
                        deviceInfo.snapshotAvailableSpace = tpeAndPlatformList.data.platformDevices[i].snapshotAvailableSpace;
                        deviceInfo.netmask = tpeAndPlatformList.data.platformDevices[i].netmask;
                        deviceInfo.ipv6Mode = tpeAndPlatformList.data.platformDevices[i].ipv6Mode;
                        deviceInfo.ipv4Mode = tpeAndPlatformList.data.platformDevices[i].ipv4Mode;
                        deviceInfo.mp_flag = tpeAndPlatformList.data.platformDevices[i].mp_flag;
                        deviceInfo.mm_flags = tpeAndPlatformList.data.platformDevices[i].mm_flags;
                        deviceInfo.mdns = tpeAndPlatformList.data.platformDevices[i].mdns;
                        deviceInfo.ethernetId = tpeAndPlatformList.data.platformDevices[i].ethernetId;
                        deviceInfo.profileId = tpeAndPlatformList.data.platformDevices[i].profileId;
                        deviceInfo.edge = tpeAndPlatformList.data.platformDevices[i].edge;

                    }
                    deviceInfo.message = tpeAndPlatformList.data.platformDevices[i].message;
                    deviceInfo.messageDetails = tpeAndPlatformList.data.platformDevices[i].messageDetails;
                    deviceInfo.platformAccount = null;
                    TpeAndPlatformList.data.platformDevices.Add(deviceInfo);

                }
            }

            return TpeAndPlatformList;
        }

        /// <summary>
        /// Runs the space calculation, then answers with only the requested devices, taken from a
        /// copy of the shared list read after the task returns. Any error the task reports is
        /// answered with 400, whatever code it carried.
        /// </summary>
        [HttpPost]
        [Route("space")]
        [ProducesResponseType(typeof(TpeAndPlatformList), 200)]
        public ObjectResult PostDeviceSpaceAsync(CalculateSpaceOfJobs calculateSpaceOfJobs)
        {
            try
            {
                AbstractJobs abstractJobs = calculateSpaceOfJobs;
                Setting.SetLogPath();
                CalculateSpaceUCO calculateSpaceUCO = new CalculateSpaceUCO();
                calculateSpaceUCO.calculateSpaceOfJobs = calculateSpaceOfJobs;
                // Attaching `wsAddNewDevice` lets the calculation broadcast device data as
                // BROADCAST_SEARCH events while it runs.
                calculateSpaceUCO._scanCallBack = wsAddNewDevice;
                ErrorData errorData = calculateSpaceUCO.ExecuteConfigTask();
                TpeAndPlatformList TpeAndPlatformList = UpdateDeviceList(Setting._tpeAndPlatformList);
                TpeAndPlatformList TpeAndPlatformListWithIp = GetReturnSpaceList(calculateSpaceOfJobs, TpeAndPlatformList);
                // The `?.` also covers a null `ErrorData`, which counts as success.
                if(errorData?.error != null)
                {
                    errorData.error.code = 400;
                    return StatusCode(errorData.error.code, errorData); 
                }
                return StatusCode(200, TpeAndPlatformListWithIp);
            }
            catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Calculate Space: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }

        }

        /// <summary>
        /// Keeps request order: for each requested address it adds the first device whose
        /// `ipAddress` equals it and skips addresses with no match. For example, a request of [b,
        /// x, a] against devices a and b returns [b, a], and a repeated address adds the same
        /// device twice. A device with a null `ipAddress` reached before a match makes `Equals`
        /// throw.
        /// </summary>
        private static TpeAndPlatformList GetReturnSpaceList(CalculateSpaceOfJobs calculateSpaceOfJobs, TpeAndPlatformList tpeAndPlatformList)
        {
            TpeAndPlatformList TpeAndPlatformList = new TpeAndPlatformList()
            {
                data = new TpeAndPlatformListData()
                {
                    platformDevices = new List<DeviceInfo>()
                }
            };
            for (int i = 0; i < calculateSpaceOfJobs.deviceIpList.Count; i++)
            {
                DeviceInfo resultDevice = tpeAndPlatformList.data.platformDevices.FirstOrDefault(platformDevices => platformDevices.ipAddress.Equals(calculateSpaceOfJobs.deviceIpList[i]));
                if (resultDevice != null)
                {
                    TpeAndPlatformList.data.platformDevices.Add(resultDevice);
                }
            }
            return TpeAndPlatformList;

        }

        /// <summary>
        /// Applies the requested hostnames through `HostnameUCO` and returns a copy of the list
        /// that call produced, unless the use case stored an error, in which case its stored code
        /// becomes the HTTP status.
        /// </summary>
        [HttpPost]
        [Route("hostname")]
        [ProducesResponseType(typeof(TpeAndPlatformList), 200)]
        public ObjectResult PostHostnameList(List<HostnameData> hostnameList)
        {
            try
            {
                Setting.SetLogPath();
                HostnameUCO hostnameUCO = new HostnameUCO();
                TpeAndPlatformList TpeAndPlatformList = hostnameUCO.ExecuteConfigTask(hostnameList);
                TpeAndPlatformList TpeAndPlatformListWithIp = UpdateDeviceList(TpeAndPlatformList);
                // A null `errorData` on the use case throws here, and the caller gets 400.
                if (hostnameUCO.errorData.error != null)
                    return StatusCode(hostnameUCO.errorData.error.code, hostnameUCO.errorData);
                return StatusCode(200, TpeAndPlatformListWithIp);
            }
            catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Calculate Space: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }

        }

        /// <summary>
        /// Looks up one device by serial number in a copy of the shared list. Entries without a
        /// serial number are skipped, and the copy of a locked device gets no serial number from
        /// the source. No match still answers 200, with `data` set to null.
        /// </summary>
        [HttpGet]
        [Route("general/{serialNumber}")]
        [ProducesResponseType(typeof(DeviceInfo), 200)]
        public ObjectResult GetDeviceGeneral(string serialNumber)
        {
            try
            {
                PlatformGeneralData platformGeneralData = new PlatformGeneralData();
                platformGeneralData.data = new DeviceInfo();
                TpeAndPlatformList TpeAndPlatformList = UpdateDeviceList(Setting._tpeAndPlatformList);
                if (TpeAndPlatformList.data.platformDevices != null)
                    platformGeneralData.data = TpeAndPlatformList.data.platformDevices.Where(existingDevice => existingDevice.serialNumber != null && existingDevice.serialNumber.Equals(serialNumber)).FirstOrDefault();
                return StatusCode(200, platformGeneralData);
            }
            catch (Exception ex)
            {
                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                Setting._logger.LogEvent("General: Unknown Error : {0}", ex);
                errorData.error.message = "General: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
        }

        /// <summary>
        /// Starts a discovery scan after handing the requested addresses over through
        /// `Setting._scanLock_LoadIPList`, while the behavior's own `_deviceIpList` stays null.
        /// Results arrive over WebSocket as with deviceScan. Unlike deviceScan, this endpoint
        /// neither checks for a WebSocket connection nor cancels running jobs, and it resets only
        /// the job status and `_tpeAndPlatformList`.
        /// </summary>
        [HttpPost]
        [Route("loadIpList")]
        [ProducesResponseType(200)]
        public ObjectResult PostLoadIpListSearch(LoadDeviceIPList LoadDeviceIPList)
        {

            try
            {
                // The list is stored before the wait below, so it is already in place while an
                // earlier scan may still be running.
                Setting._scanLock_LoadIPList = LoadDeviceIPList.deviceIpList;
                Selmeria.Device.GeneralInformation.Setting.utility_type = UtilityType.Swift;
                Setting.SetLogPath();
                // Waits in one-second steps until `_scaning` is cleared elsewhere. Unlike
                // deviceScan, there is no step limit, so the request blocks for as long as the
                // flag stays set.
                while (Setting._scaning)
                {
                    Thread.Sleep(1000);

                }
                Setting._jobStatus = new JobStatus();
                Setting._jobStatus.deviceOperationStatusList = new List<DeviceOperationStatusList>();
                Setting._tpeAndPlatformList = new TpeAndPlatformList()
                {
                    data = new TpeAndPlatformListData()
                    {
                        platformDevices = new List<DeviceInfo>()
                    }
                };
                ScanDeviceUCO scanDeviceUCO = new ScanDeviceUCO(null);
                scanDeviceUCO._Platform_Scan = true;
                MDNSScanDeviceBehavior mDNSScanDeviceBehavior = new MDNSScanDeviceBehavior();
                mDNSScanDeviceBehavior.platformAccount = null;
                mDNSScanDeviceBehavior._unlock = false;
                mDNSScanDeviceBehavior._Platform_Scan = scanDeviceUCO._Platform_Scan;
                mDNSScanDeviceBehavior._deviceIpList = null;
                mDNSScanDeviceBehavior._tpp = false;
                mDNSScanDeviceBehavior._scanCallBack = wsAddNewDevice;
                scanDeviceUCO.scanDeviceBehavior = mDNSScanDeviceBehavior;
                TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
                scanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);
            }
            catch (Exception ex)
            {

                ErrorData errorData = new ErrorData();
                errorData.error = new Error();
                errorData.error.message = "Post LoadIpList Search: Unknown Error";
                errorData.error.exception = ex.ToString();
                errorData.error.code = 400;
                return StatusCode(errorData.error.code, errorData);
            }
            return StatusCode(200, "");
        }
    }
}
