/*
 * Exposes HTTP endpoints that start device scans (broadcast, a single IP, or an IP range), stop a
 * scan, unlock devices with account credentials, and lock out all devices. Each scan endpoint
 * validates the request body, copies the accepted fields into a DsScanDeviceBehavior, and hands it
 * to a DsScanDeviceUCO. The static callbacks wsAddNewDevice and wsDefaultPassword are passed into
 * those behaviours; they turn device or operation lists into Hashtable JSON payloads of eventType,
 * status and data and broadcast them through WebSocketHandler. The scan endpoints return 200 with
 * an empty body, so their results reach clients through these broadcasts. A scan endpoint answers
 * 502 when checkNetwork finds no non-loopback host address.
 */
using System.Net.WebSockets;
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.SwaggerGen;
using Selmeria.Device.TPEInformation;
using Selmeria.Device.Configuration;
using Selmeria.Device.Scanning;
using Selmeria.Device.Control;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Selmeria.Utility;

namespace DeviceSearchUtility.Controllers
{
    /// <summary>
    /// [Route] with [controller] resolves to api/v1/utility/device, so the actions below live under
    /// that prefix or the sub-routes they add.
    /// </summary>
    [ApiController]
    [Route("api/v1/utility/[controller]")]
    public class DeviceController : ControllerBase
    {
        /// <summary>
        /// Body of the 502 reply, which serializes as data.message.
        /// </summary>
        public class ResponseDevice
        {
            public ResponseDeviceData data { get; set; }
        }
        public class ResponseDeviceData
        {
            public string message { get; set; }
        }

        /// <summary>
        /// Broadcast search
        /// </summary>
        [HttpPost]
        [ProducesResponseType(200)]
        public ObjectResult PostBroadcastSearch([FromBody] ParameterForIDDDeviceScanning request)
        {
            // A fresh request object is filled only with the fields that pass validation, so
            // nothing else from the client body reaches the scan.
            ParameterForIDDDeviceScanning sendRequest = new ParameterForIDDDeviceScanning();
            sendRequest.iddAccount = new ParameterForDeviceScanning();
            sendRequest.deviceAddressList = null;
            sendRequest.searchIpRange = null;
            sendRequest.searchIpList = new List<string>();
            //timeout
            if (request.iddAccount != null)
            {
                // No range check is made on the broadcast timeout, unlike the searchIp and
                // searchIpRange endpoints, which accept only 10 to 30.
                sendRequest.iddAccount.timeout = request.iddAccount.timeout;
            }
            else
            {
                return StatusCode(400, "iddAccount is null.");
            }

            //searchIp
            if (request.searchIpList != null)
            {
                // A broadcast needs the list to be present but empty: null and non-empty lists
                // both get a 400, and an empty list is passed on as the search list.
                if (request.searchIpList.Count != 0)
                {
                    return StatusCode(400, "searchIpList is not empty.");
                }
                sendRequest.searchIpList = request.searchIpList;
            }
            else
            {
                return StatusCode(400, "searchIpList is null.");
            }

            List<IDDDeviceInfo> deviceInfoList = new List<IDDDeviceInfo>();
            TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
            DsScanDeviceUCO objDsScanDeviceUCO = new DsScanDeviceUCO();
            DsScanDeviceBehavior objDsScanDeviceBehavior = new DsScanDeviceBehavior();
            // Each scan endpoint sets its own action value: 0 here, 1 for searchIp and 2 for
            // searchIpRange.
            objDsScanDeviceBehavior.action = 0;
            objDsScanDeviceBehavior._timeout = sendRequest.iddAccount.timeout;
            objDsScanDeviceBehavior._searchIPList = sendRequest.searchIpList;
            // The static method group is bound to the delegate type of _scanCallBackIdx, which
            // selects the wsAddNewDevice overload matching that type, so progress is pushed to
            // WebSocket clients.
            objDsScanDeviceBehavior._scanCallBackIdx = wsAddNewDevice;
            objDsScanDeviceUCO.scanDeviceBehavior = objDsScanDeviceBehavior;

            deviceInfoList = objDsScanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);

            // The network check runs after GetScanDevices returns. With no non-loopback address
            // the reply is 502 with a ResponseDevice body; otherwise it is 200 with an empty
            // string.
            bool checkNet = checkNetwork();
            if (!checkNet)
            {
                DeviceController.ResponseDevice response1 = new ResponseDevice();
                response1.data = new ResponseDeviceData();
                response1.data.message = "The network component is not ready!";
                return StatusCode(502, response1);
            }
            else
                return StatusCode(200, "");
        }

        /// <summary>
        /// By Ip search
        /// </summary>
        [HttpPost]
        [Route("searchIp")]
        [ProducesResponseType(200)]
        public ObjectResult PostSearchByIp([FromBody] ParameterForIDDDeviceScanning request)
        {
            ParameterForIDDDeviceScanning sendRequest = new ParameterForIDDDeviceScanning();
            sendRequest.iddAccount = new ParameterForDeviceScanning();
            sendRequest.deviceAddressList = null;
            sendRequest.searchIpRange = null;
            sendRequest.searchIpList = new List<string>();
            //timeout
            if (request.iddAccount != null)
            {
                sendRequest.iddAccount.timeout = request.iddAccount.timeout;
                // The timeout is copied before it is checked, but an out-of-range value returns
                // first. The bounds are inclusive: 10 and 30 pass, while 9 or 31 get a 400.
                if ((request.iddAccount.timeout < 10) || (request.iddAccount.timeout > 30))
                    return StatusCode(400, "timeout value is out range.");
            }
            else
            {
                return StatusCode(400, "iddAccount is null.");
            }


            //searchIp
            if (request.searchIpList != null)
            {
                // Exactly one address is required. An empty list or a list of two both give 400,
                // which sets this endpoint apart from broadcast (empty) and range search.
                if (request.searchIpList.Count != 1)
                {
                    return StatusCode(400, "the amount of searchIpList's item error.");
                }
                sendRequest.searchIpList = request.searchIpList;
            }
            else
            {
                return StatusCode(400, "searchIpList is null.");
            }

            List<IDDDeviceInfo> deviceInfoList = new List<IDDDeviceInfo>();
            TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
            DsScanDeviceUCO objDsScanDeviceUCO = new DsScanDeviceUCO();
            DsScanDeviceBehavior objDsScanDeviceBehavior = new DsScanDeviceBehavior();
            objDsScanDeviceBehavior.action = 1;
            objDsScanDeviceBehavior._timeout = sendRequest.iddAccount.timeout;
            objDsScanDeviceBehavior._searchIPList = sendRequest.searchIpList;
            objDsScanDeviceBehavior._scanCallBackIdx = wsAddNewDevice;
            objDsScanDeviceUCO.scanDeviceBehavior = objDsScanDeviceBehavior;

            deviceInfoList = objDsScanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);


            bool checkNet = checkNetwork();
            if (!checkNet)
            {
                DeviceController.ResponseDevice response1 = new ResponseDevice();
                response1.data = new ResponseDeviceData();
                response1.data.message = "The network component is not ready!";
                return StatusCode(502, response1);
            }
            else
                return StatusCode(200, "");
        }

        /// <summary>
        /// By Ip Range search
        /// </summary>
        [HttpPost]
        [Route("searchIpRange")]
        [ProducesResponseType(200)]
        public ObjectResult PostSearchByIpRange([FromBody] ParameterForIDDDeviceScanning request)
        {
            ParameterForIDDDeviceScanning sendRequest = new ParameterForIDDDeviceScanning();
            sendRequest.iddAccount = new ParameterForDeviceScanning();
            sendRequest.deviceAddressList = null;
            // For a range search, searchIpRange is allocated here and searchIpList is left null,
            // the reverse of the two list-based endpoints.
            sendRequest.searchIpRange = new IDDScanIpRange();
            sendRequest.searchIpList = null;
            //timeout
            if (request.iddAccount != null)
            {
                sendRequest.iddAccount.timeout = request.iddAccount.timeout;
                if ((request.iddAccount.timeout < 10) || (request.iddAccount.timeout > 30))
                    return StatusCode(400, "timeout value is out range.");
            }
            else
            {
                return StatusCode(400, "iddAccount is null.");
            }


            //searchIp
            if (request.searchIpRange != null)
            {
                // Both ends of the range must be present. The addresses themselves are not parsed
                // or ordered here.
                if (
                    request.searchIpRange.startIpAddress == null ||
                    request.searchIpRange.endIpAddress == null)
                {
                    return StatusCode(400, "startIpAddress or endIpAddress is null");
                }
                sendRequest.searchIpRange.startIpAddress = request.searchIpRange.startIpAddress;
                sendRequest.searchIpRange.endIpAddress = request.searchIpRange.endIpAddress;
            }
            else
            {
                return StatusCode(400, "searchIpList is null.");
            }


            List<IDDDeviceInfo> deviceInfoList = new List<IDDDeviceInfo>();
            TpeAndPlatformList tpeAndPlatformList = new TpeAndPlatformList();
            DsScanDeviceUCO objDsScanDeviceUCO = new DsScanDeviceUCO();
            DsScanDeviceBehavior objDsScanDeviceBehavior = new DsScanDeviceBehavior();
            objDsScanDeviceBehavior.action = 2;
            objDsScanDeviceBehavior._timeout = request.iddAccount.timeout;
            // The behaviour takes the timeout and range object straight from the request body.
            // Both were validated above, so they hold the same values as the sendRequest copy.
            objDsScanDeviceBehavior._searchIpRange = request.searchIpRange;
            objDsScanDeviceBehavior._scanCallBackIdx = wsAddNewDevice;
            objDsScanDeviceUCO.scanDeviceBehavior = objDsScanDeviceBehavior;

            deviceInfoList = objDsScanDeviceUCO.GetScanDevices(ref tpeAndPlatformList);


            bool checkNet = checkNetwork();
            if (!checkNet)
            {
                DeviceController.ResponseDevice response1 = new ResponseDevice();
                response1.data = new ResponseDeviceData();
                response1.data.message = "The network component is not ready!";
                return StatusCode(502, response1);
            }
            else
                return StatusCode(200, "");
        }

        /// <summary>
        /// Stop searching
        /// </summary>
        [HttpPost]
        [Route("stop")]
        [ProducesResponseType(200)]
        public ObjectResult PostStopSearch()
        {
            // A new behaviour object is created only to issue the stop. Any scan state it reaches
            // must be shared outside this instance, because nothing from the earlier scan request
            // is passed in.
            DsScanDeviceBehavior dsu = new DsScanDeviceBehavior();

            // This sets _scanCallBack, a different field from the _scanCallBackIdx used by the
            // scan endpoints. The compiler picks whichever wsAddNewDevice overload fits that
            // field's delegate type.
            dsu._scanCallBack = wsAddNewDevice;

            // Stop scanning.
            dsu.StopScanDevice();

            return StatusCode(200, "");
        }

        /// <summary>
        /// Unlock device
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("unlock")]
        [ProducesResponseType(typeof(IDDUnlockResponse), 200)]
        public ObjectResult UnlockDevice([FromBody] ParameterForIDDDeviceScanning request)
        {
            IDDUnlockResponse respos;

            DsScanDeviceBehavior duc = new DsScanDeviceBehavior();

            // Without an account there are no credentials, so the request is rejected before any
            // behaviour fields are set.
            if (request.iddAccount == null)
            {
                return StatusCode(400, "iddAccount is null.");
            }
            duc.username = request.iddAccount.userName;
            duc.password = request.iddAccount.password;
            duc.timeZoneId = request.iddAccount.timeZoneId;
            duc._deviceIpList = request.deviceAddressList;
            // Unlock progress is reported through wsDefaultPassword, which broadcasts per-device
            // status while LoginIDDDevice runs.
            duc._unlockCallBack = wsDefaultPassword;

            respos = duc.LoginIDDDevice();

            // One negative result code fails the whole call with 401, even if other devices
            // unlocked. For codes {0, -1, 0} the loop stops at the second entry.
            for (int i = 0; i < respos.data.result.Count; i++)
            {
                if (respos.data.result[i].code < 0)
                {
                    // Clearing the password before echoing the request keeps the submitted secret
                    // out of the 401 body.
                    request.iddAccount.password = null;
                    return StatusCode(401, request);//unlock error
                }
            }
           
            return StatusCode(200, respos);
        }


        /// <summary>
        /// Lockout device
        /// </summary>
        [HttpPost]
        [Route("lockout")]
        public ObjectResult AutoLockout()
        {
            // This takes no input and unconditionally returns 200. Which devices are locked is
            // decided entirely inside LockoutAllDevice.
            DsScanDeviceBehavior dsScanDeviceBehavior = new DsScanDeviceBehavior();
            dsScanDeviceBehavior.LockoutAllDevice();
            return StatusCode(200, "");
        }

        /// <summary>
        /// Add new device info to web socket background
        /// </summary>
        /// <param name="deviceInfoList">Current device list</param>
        /// <param name="eventType">Event Type</param>
        /// <param name="status">Web socket status</param>
        public static void wsAddNewDevice(string eventType, string status, List<IDDDeviceInfo> deviceInfoList)
        {
            // The broadcast payload is {"eventType", "status", "data": {"deviceList": []}}. The
            // list built here is never filled, so deviceList is always empty whatever
            // deviceInfoList holds.
            ArrayList deviceArray = new ArrayList();
            Hashtable deviceInfo = new Hashtable();
            deviceInfo["deviceList"] = deviceArray;
            WebSocketHandler wshandler = new WebSocketHandler();
            Hashtable responseData = new Hashtable();
            responseData["eventType"] = eventType;
            responseData["status"] = status;
            responseData["data"] = deviceInfo;
            string msg = "";
            msg = JsonConvert.SerializeObject(responseData);
            wshandler.Broadcast(msg);
        }

        public static void wsAddNewDevice(string eventType, string status, List<IDDDeviceInfo> deviceInfoList, int wsidx)
        {
            ArrayList deviceArray = new ArrayList();
            // On "start" the device list is skipped and an empty deviceList is broadcast. For any
            // other status, deviceInfoList must be non-null, or the Count read throws.
            if (status != "start")
            {
                for (int i = 0; i < deviceInfoList.Count; i++)
                {
                    Hashtable devicedata = new Hashtable();

                    devicedata["modelName"] = deviceInfoList[i].modelName;
                    devicedata["serverName"] = deviceInfoList[i].serverName;
                    devicedata["ipv4Address1"] = deviceInfoList[i].ipv4Address1;
                    devicedata["ipv4Address2"] = deviceInfoList[i].ipv4Address2;
                    devicedata["ipv6Address1"] = deviceInfoList[i].ipv6Address1;
                    devicedata["ipv6Address2"] = deviceInfoList[i].ipv6Address2;
                    devicedata["macAddress1"] = deviceInfoList[i].macAddress1;
                    devicedata["macAddress2"] = deviceInfoList[i].macAddress2;
                    devicedata["serialNo"] = deviceInfoList[i].serialNo;
                    devicedata["firmwareVersion"] = deviceInfoList[i].firmwareVersion;
                    devicedata["loginPermission"] = deviceInfoList[i].loginPermission;
                    devicedata["lockStatus"] = deviceInfoList[i].lockStatus;
                    devicedata["fromLAN"] = deviceInfoList[i].fromLAN;

                    // Every device must have non-null support and sub-objects (console, assignIp,
                    // allowList, configuration, certificate, locate, dsciType). Otherwise these
                    // reads throw and the broadcast for the whole batch is lost.
                    Hashtable supportConsoleList = new Hashtable();
                    supportConsoleList["http"] = deviceInfoList[i].support.console.http;
                    supportConsoleList["https"] = deviceInfoList[i].support.console.https;
                    supportConsoleList["https_ipv6"] = deviceInfoList[i].support.console.https_ipv6;
                    supportConsoleList["ssh"] = deviceInfoList[i].support.console.ssh;
                    supportConsoleList["ssh_ipv6"] = deviceInfoList[i].support.console.ssh_ipv6;
                    supportConsoleList["telnet"] = deviceInfoList[i].support.console.telnet;

                    Hashtable assignIpList = new Hashtable();
                    assignIpList["ipv6Support"] = deviceInfoList[i].support.assignIp.ipv6Support;
                    assignIpList["ipv6SupportOption"] = deviceInfoList[i].support.assignIp.ipv6SupportOption;

                    Hashtable allowList = new Hashtable();
                    allowList["allowListSupport"] = deviceInfoList[i].support.allowList.allowListSupport;
                    allowList["maxRulesNumber"] = deviceInfoList[i].support.allowList.maxRulesNumber;

                    Hashtable configuration = new Hashtable();
                    configuration["configurationSupport"] = deviceInfoList[i].support.configuration.configurationSupport;
                    configuration["gsdFileSupport"] = deviceInfoList[i].support.configuration.gsdFileSupport;

                    Hashtable certificate = new Hashtable();
                    certificate["certificateSupport"] = deviceInfoList[i].support.certificate.certificateSupport;

                    Hashtable locate = new Hashtable();
                    locate["ipv4Support"] = deviceInfoList[i].support.locate.ipv4Support;
                    locate["ipv6Support"] = deviceInfoList[i].support.locate.ipv6Support;

                    Hashtable dsci = new Hashtable();
                    dsci["dsciTypeSupport"] = deviceInfoList[i].support.dsciType.dsciTypeSupport;


                    Hashtable supportList = new Hashtable();
                    supportList["console"] = supportConsoleList;
                    supportList["assignIp"] = assignIpList;
                    supportList["allowList"] = allowList;
                    supportList["configuration"] = configuration;
                    supportList["certificate"] = certificate;
                    supportList["locate"] = locate;
                    supportList["dsciType"] = dsci;

                    devicedata["support"] = supportList;

                    // A device is sent only if serverName or firmwareVersion is not the empty
                    // string. A device with both equal to "" is dropped from the broadcast but
                    // still logged to the console below.
                    if (deviceInfoList[i].serverName != "" || deviceInfoList[i].firmwareVersion != "")
                        deviceArray.Add(devicedata);

                    Console.WriteLine("==============================================================");
                    Console.WriteLine("ip = {0}", deviceInfoList[i].ipv4Address1);
                    // The text " - " marks an absent second address. Such values are left out of
                    // the console log, but the JSON payload above still carries them.
                    if (deviceInfoList[i].ipv4Address2 != " - ") Console.WriteLine("ip = {0}", deviceInfoList[i].ipv4Address2);
                    Console.WriteLine("macAddress = {0}", deviceInfoList[i].macAddress1);
                    if (deviceInfoList[i].macAddress2 != " - ") Console.WriteLine("macAddress = {0}", deviceInfoList[i].macAddress2);
                    Console.WriteLine("modelName = {0}", deviceInfoList[i].modelName);
                    Console.WriteLine("serverName = {0}", deviceInfoList[i].serverName);
                    if (deviceInfoList[i].ipv6Address1 != " - ") Console.WriteLine("ipv6Address1 = {0}", deviceInfoList[i].ipv6Address1);
                    Console.WriteLine("==============================================================");
                }
            }
            // The payload wraps the collected devices as data.deviceList next to eventType and
            // status. It is serialized with Newtonsoft and sent to all WebSocket clients.
            Hashtable deviceInfo = new Hashtable();
            deviceInfo["deviceList"] = deviceArray;
            WebSocketHandler wshandler = new WebSocketHandler();
            Hashtable responseData = new Hashtable();
            responseData["eventType"] = eventType;
            responseData["status"] = status;
            responseData["data"] = deviceInfo;
            string msg = "";
            msg = JsonConvert.SerializeObject(responseData);
            wshandler.Broadcast(msg);
        }

        public static void wsDefaultPassword(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList)
        {
            ArrayList deviceArray = new ArrayList();
            // As with device scans, a "start" status sends an empty deviceOperationStatusList.
            // Other statuses need a non-null list, and every entry needs a non-null message.
            if (status != "start")
            {
                for (int i = 0; i < operationStatusList.Count; i++)
                {
                    Hashtable devicedata = new Hashtable();
                    Hashtable msgData = new Hashtable();
                    devicedata["ipAddress"] = operationStatusList[i].ipAddress;
                    devicedata["macAddress"] = operationStatusList[i].macAddress;
                    devicedata["modelName"] = operationStatusList[i].modelName;
                    devicedata["serverName"] = operationStatusList[i].serverName;
                    devicedata["status"] = operationStatusList[i].status;
                    // The timestamp is taken when the broadcast is built, not when the device
                    // changed. It is UTC in the round-trip "o" format.
                    devicedata["lastUpdatedTime"] = DateTime.UtcNow.ToString("o");
                    msgData["key"] = operationStatusList[i].message.key;
                    msgData["value"] = operationStatusList[i].message.value;
                    devicedata["message"] = msgData;

                    deviceArray.Add(devicedata);
                }
            }
            Hashtable deviceInfo = new Hashtable();
            // The fixed action value "unlock" lets clients tell these messages apart from scan
            // broadcasts that share the socket.
            deviceInfo["action"] = "unlock";

            // allJobsCompleted is "complete" only if no entry has status "running". For statuses
            // {"done", "running"} the result is "running". An empty list also counts as "running",
            // because no job has been seen to finish.
            if (operationStatusList.Count != 0)
            {
                deviceInfo["allJobsCompleted"] = "complete";
                for (int i = 0; i < operationStatusList.Count; i++)
                {
                    if (operationStatusList[i].status == "running")
                    {
                        deviceInfo["allJobsCompleted"] = "running";
                    }
                }
            }
            else
            { //no any device run unlock
                deviceInfo["allJobsCompleted"] = "running";
            }

            deviceInfo["deviceOperationStatusList"] = deviceArray;
            WebSocketHandler wshandler = new WebSocketHandler();
            Hashtable responseData = new Hashtable();
            responseData["eventType"] = eventType;
            responseData["status"] = status;
            responseData["data"] = deviceInfo;
            string msg = "";
            msg = JsonConvert.SerializeObject(responseData);
            wshandler.Broadcast(msg);
        }

         private bool checkNetwork()
         {
                string strDNSHost = Dns.GetHostName();
                IPHostEntry ipEntry = Dns.GetHostByName(strDNSHost);
                int n=0;
                foreach (IPAddress ipAddress in ((IPHostEntry)ipEntry).AddressList)
                {
                    // The comparison is on the string form, so only these two exact loopback texts
                    // are skipped. Other loopback forms would count as usable.
                    if (ipAddress.ToString() != "127.0.0.1" && ipAddress.ToString() != "::1")
                        n++;
                }
                
                if (n != 0) 
                      return true;
                else
                      return false;
         }
    }

}
