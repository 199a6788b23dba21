/*
 * Configures one device's network interface through the device's REST API. The four-argument
 * ExecuteConfigTask loads the device API account. If no software version is recorded, it marks the
 * entry failed and skipped. Otherwise it runs UpdateEthernet, which GETs the ethernets list, picks
 * the interface whose displayName equals the configured networkInterface, derives an address from
 * startAddress plus ipIndex, and PATCHes that interface. Results and error messages are written
 * into the device's entry in the shared JobStatus. The ethernetAIGOfJobs property must be assigned
 * before any call, because the interface name, start address and network settings are all read
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;
using DeviceApi = Selmeria.Utility.DeviceApi;
using DeviceTask = Selmeria.Utility.DeviceTask;
using Setting = Selmeria.Device.Job.Setting;
using JobUCO = Selmeria.Device.Job.JobUCO;
namespace Selmeria.Device.Ethernet
{
    public class EthernetAIGUCO : ISettingEthernetBehavior
    {
        /// <summary>
        /// Read by GetNewIP, GetLanID and UpdateEthernet, so a null value makes those steps throw.
        /// </summary>
        public EthernetAIGOfJobs ethernetAIGOfJobs { get; set; }
        /// <summary>
        /// Returns the device's status code for the PATCH, a non-200 code from the listing step,
        /// 400 on an exception, or 0 when the firmware check fails and nothing is sent; the Login
        /// out value is discarded.
        /// </summary>
        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, int ipIndex, PlatformAccount platformAccount)
        {
            int statusCode = 0;
            JobUCO.SetDeviceApiAccount(deviceIndex, out Login _, out DeviceApi deviceApi, jobStatus);
            if (CheckIfFirmwareInstalled(deviceIndex, jobStatus))
            {
                statusCode = UpdateEthernet(deviceIndex, ipIndex, deviceApi, jobStatus);
            }
            return statusCode;
        }
        public void GetPayloadItem(object payload)
        {
        }

        public void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus)
        {

        }

        /// <summary>
        /// Only a null softwareVersion counts as not installed; any other value, even an empty
        /// string, passes. On failure the entry gets the NO_OPTION_TO_INSTALL_TPE message and
        /// ethernetStatus failed, and is handed to JobUCO.SetJobsSkipped.
        /// </summary>
        private bool CheckIfFirmwareInstalled(int deviceIndex, JobStatus jobStatus)
        {
            bool result = true;
            if (jobStatus.deviceOperationStatusList[deviceIndex].softwareVersion == null)
            {
                result = false;
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "NO_OPTION_TO_INSTALL_TPE";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Network] : Can't proceed the provision plan due to the option of TPE installation is disabled.";
                jobStatus.deviceOperationStatusList[deviceIndex].ethernetStatus = "failed";
                var tmpDeviceOperationStatus = jobStatus.deviceOperationStatusList[deviceIndex];
                JobUCO.SetJobsSkipped(ref tmpDeviceOperationStatus);
            }

            return result;
        }

        /// <summary>
        /// Any exception in the lookup, address derivation or PATCH becomes status 400 with an
        /// UPDATE_NETWORK_EXCEPTION message. This includes no interface matching networkInterface
        /// and a derived last octet above 255.
        /// </summary>
        private int UpdateEthernet(int index, int ipIndex, DeviceApi deviceApi, JobStatus jobStatus)
        {
            int statusCode;
            try
            {
                GetEthernetInterfacesResponse getEthernetInterfacesResponse = GetEthernetInterfaces(deviceApi);
                statusCode = getEthernetInterfacesResponse.statusCode;
                // Only a 200 listing proceeds; any other code, including the 400 that
                // GetEthernetInterfaces sets on its own exception, is recorded and returned
                // unchanged.
                if (statusCode == 200)
                {
                    int id = GetLanID(getEthernetInterfacesResponse);
                    string ip = GetNewIP(ipIndex);
                    statusCode = UpdateEthernetInterfaces(deviceApi, id, ethernetAIGOfJobs.ethernet, ip);
                    // Only records a message for a non-200 PATCH; the code itself is returned so
                    // the caller decides success.
                    CheckUpdateEthernetStatusCode(index, statusCode, jobStatus);
                }
                else
                {
                    jobStatus.deviceOperationStatusList[index].message.key = "GET_ETHERNET_DATA_ERROR";
                    jobStatus.deviceOperationStatusList[index].message.value = "[Set Network] : Get Ethernets Data Error - code:" + statusCode;
                    Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[index].ipAddress + "Get Ethernets Data Error");
                }
            }
            catch (Exception exception)
            {
                statusCode = 400;
                jobStatus.deviceOperationStatusList[index].message.key = "UPDATE_NETWORK_EXCEPTION";
                jobStatus.deviceOperationStatusList[index].message.value = "[Set Network] : Unknown Error - Code: {" + exception + "}";
                Setting._logger.LogEvent("Update Network Exception : {0}", exception);
            }
            return statusCode;
        }
        private void CheckUpdateEthernetStatusCode(int deviceIndex, int statusCode, JobStatus jobStatus)
        {
            if (statusCode != 200)
            {
                jobStatus.deviceOperationStatusList[deviceIndex].message.key = "UPDATE_ETHERNET_DATA_ERROR";
                jobStatus.deviceOperationStatusList[deviceIndex].message.value = "[Set Network] : Update Ethernet Interfaces Error - code:" + statusCode;
                Setting._logger.LogEvent(jobStatus.deviceOperationStatusList[deviceIndex].ipAddress + "Update Ethernet Interfaces Error");
            }
        }
        /// <summary>
        /// Keeps the first three octets of startAddress as text and adds ipIndex to the last one.
        /// Example: x.y.z.10 with ipIndex 5 gives x.y.z.15, while ipIndex 250 gives 260 and throws.
        /// A non-numeric last part makes int.Parse throw FormatException.
        /// </summary>
        private string GetNewIP(int ipIndex)
        {
            string[] ipBuilder = ethernetAIGOfJobs.ethernet.startAddress.Split('.');
            int lastOctet = int.Parse(ipBuilder[ipBuilder.Length - 1]);
            lastOctet += ipIndex;
            if (lastOctet > 255)
            {
                throw new ArgumentOutOfRangeException(nameof(ipIndex), "IP address range exceeds the last octet limit.");
            }
            return ipBuilder[0] + "." + ipBuilder[1] + "." + ipBuilder[2] + "." + lastOctet;
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison, and only the first match is used. When
        /// nothing matches, FirstOrDefault yields null and reading id throws
        /// NullReferenceException, which UpdateEthernet catches.
        /// </summary>
        private int GetLanID(GetEthernetInterfacesResponse getEthernetInterfacesResponse)
        {
            return getEthernetInterfacesResponse.getEthernetsRoot.data.FirstOrDefault(ethernetsData => ethernetsData.displayName.Equals(ethernetAIGOfJobs.ethernet.networkInterface, StringComparison.Ordinal)).id;
        }

        /// <summary>
        /// statusCode and the raw body are stored before JSON parsing. If parsing throws, the catch
        /// replaces the device's code with 400 and getEthernetsRoot stays null.
        /// </summary>
        public GetEthernetInterfacesResponse GetEthernetInterfaces(DeviceApi deviceApi)
        {
            var getEthernetInterfacesResponse = new GetEthernetInterfacesResponse();
            try
            {
                string responseString = string.Empty;
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"api/v1/device/ethernets";
                int statusCode = 0;
                deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
                getEthernetInterfacesResponse.statusCode = statusCode;
                getEthernetInterfacesResponse.responseString = responseString;
                getEthernetInterfacesResponse.getEthernetsRoot = JsonConvert.DeserializeObject<GetEthernetsRoot>(responseString);
            }
            catch (Exception exception)
            {
                Setting._logger.LogEvent("Get Ethernet Interfaces Exception : {0}", exception);
                getEthernetInterfacesResponse.statusCode = 400;
            }
            return getEthernetInterfacesResponse;
        }
        /// <summary>
        /// Always sends enable = true and the derived ip, along with dns, wan, netmask, enableDhcp
        /// and gateway from the job settings. Returns the device's code without reading the
        /// response body. Exceptions are not caught here and reach UpdateEthernet's catch.
        /// </summary>
        public int UpdateEthernetInterfaces(DeviceApi deviceApi, int id, Job.Ethernet newEthernet, string ip)
        {
            int statusCode = 0;
            string responseString = string.Empty;
            DeviceTask deviceTask = new DeviceTask();
            deviceTask.method = "PATCH";
            deviceTask.path = $"api/v1/device/ethernets/{id}";
            TPEethernet tpeethernetItem = new TPEethernet
            {
                enable = true,
                dns = newEthernet.dns,
                wan = newEthernet.wan,
                netmask = newEthernet.netmask,
                enableDhcp = newEthernet.enableDhcp,
                gateway = newEthernet.gateway,
                ip = ip,
            };
            deviceTask.payload = JsonConvert.SerializeObject(tpeethernetItem, Formatting.Indented);
            deviceApi.Execute(deviceTask, ref statusCode, ref responseString);
            return statusCode;
        }

        public int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// PATCH body; Json.NET writes the property names exactly as declared, so their lower-case
    /// spelling is what the device receives.
    /// </summary>
    public class TPEethernet
    {
        public bool enable { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public bool enableDhcp { get; set; }
        public bool wan { get; set; }

    }
    /// <summary>
    /// One entry of the ethernets listing; only id and displayName are read here, and wan, enable
    /// and enableDhcp arrive as strings, unlike the booleans sent in TPEethernet.
    /// </summary>
    public class GetEthernetsData
    {
        public string type { get; set; }
        public int id { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public string wan { get; set; }
        public string enable { get; set; }
        public string status { get; set; }
        public string enableDhcp { get; set; }
        public string ip { get; set; }
        public string netmask { get; set; }
        public string subnet { get; set; }
        public string broadcast { get; set; }
        public string gateway { get; set; }
        public List<string> dns { get; set; }
        public string mac { get; set; }
    }
    public class GetEthernetsRoot
    {
        public List<GetEthernetsData> data { get; set; }
        public int count { get; set; }
    }
    /// <summary>
    /// getEthernetsRoot is null when the request or parsing throws, so callers must check
    /// statusCode first.
    /// </summary>
    public class GetEthernetInterfacesResponse
    {
        public GetEthernetsRoot getEthernetsRoot { get; set; }
        public int statusCode { get; set; }
        public string responseString { get; set; }
    }

}
