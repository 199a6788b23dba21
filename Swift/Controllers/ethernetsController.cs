/*
 * Exposes device Ethernet settings over HTTP. The GET reads one device's current configuration
 * right away: it runs a GetMEMEthernetConfigUCO through its ISettingEthernetBehavior interface,
 * PrepareTask before ExecuteConfigTask, and checks its ErrorData before returning memEthernetRoot.
 * PATCH and POST turn a JSON body into a job and pass its device IP list through
 * DeviceApi.ResetDeviceIpList. They then register WebSocketHandler.wsJobStatus and hand the job to
 * the shared setJobUCO, which comes in through the static import of SwiftGlobalValues. Every
 * handler turns any exception into a 400 carrying ErrorData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Ethernet;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;
using Selmeria.Utility;
using Newtonsoft.Json;

using static Selmeria.Device.Swift.SwiftGlobalValues;
using AbstractJobs = Selmeria.Device.Job.AbstractJobs;
using DeviceApi = Selmeria.Utility.DeviceApi;
using ErrorData = Selmeria.Device.Job.ErrorData;
using Setting = Selmeria.Device.Job.Setting;
namespace Swift.Controllers;



[Route("api/v1/utility/[controller]")]
[ApiController]
public class ethernetsController : ControllerBase
{
    // GET api/v1/utility/ethernets/{serialNumber}
    [HttpGet("{serialNumber}")]
    public ObjectResult GetLANConfig(string serialNumber)
    {
        try
        {

           
            string taskfolder = Setting._TaskFolder;
            Directory.CreateDirectory(taskfolder);

            GetMEMEthernetConfigUCO _memConfigUCO = new GetMEMEthernetConfigUCO();
            _memConfigUCO.serialNumber = serialNumber;

            ISettingEthernetBehavior ethernetBehavior = _memConfigUCO;

            ///設定ethernetBehavior參數
            ethernetBehavior.PrepareTask(null,null);
            // Only serialNumber is set on the object; both calls receive null and 0, and
            // PrepareTask must run before ExecuteConfigTask.
            ethernetBehavior.ExecuteConfigTask(null, 0, null);



            ErrorData error = _memConfigUCO.GetErrorData();

            // A recorded error wins over any result, and its own code becomes the HTTP status, so
            // a device error can return something other than 400.
            if (error.error != null)
            {
                return StatusCode(error.error.code, error);
            }

            return StatusCode(200, _memConfigUCO.memEthernetRoot);

        }
        catch (Exception e)
        {

            ErrorData dataError = new ErrorData();
            dataError.error = new Error();


            // Only this GET handler logs the exception before answering; the two write handlers
            // just return it.
            Setting._logger.LogEvent("Get LAN Config: Unknown Error : {0}",e);

            dataError.error.message = "Get LAN Config: Unknown Error";
            dataError.error.exception = e.ToString();
            dataError.error.code = 400;

            return StatusCode(400, dataError);
        }
    }

    // PATCH api/v1/utility/ethernets
    [HttpPatch]

    
    public ObjectResult PatchAssigIPAsync(dynamic dynamicdata)
    {
        try
        {

            // The dynamic body is turned to text twice, first into a generic JSON value and then
            // into List<AssignIPRoot>, so the body must be a JSON array; an object or malformed
            // JSON throws and ends in the 400 branch.
            dynamic data = JsonConvert.DeserializeObject(dynamicdata.ToString());
            List<AssignIPRoot> deserializedAssignIpItem = JsonConvert.DeserializeObject<List<AssignIPRoot>>(data.ToString());
       






            AssignIPOfJobs assignIPOfJobs = new AssignIPOfJobs();
            assignIPOfJobs.assignIPItem = new AssignIPItem();

                
                assignIPOfJobs.assignIPItem.ethernets = deserializedAssignIpItem;
                
                // One IPv6 address is taken per entry, in order, e.g. entries for two devices give
                // a two-item list; an entry without ipv6Address adds null.
                List<string> tempIpList = new List<string>();
                for (int i = 0; i < deserializedAssignIpItem.Count; i++)
               
                    tempIpList.Add(deserializedAssignIpItem[i].ipv6Address);
                
                





            

            // The list is reset before it is stored on the job, and the same instance is assigned,
            // so the job carries the list as this call leaves it.
            DeviceApi.ResetDeviceIpList(tempIpList);

            assignIPOfJobs.deviceIpList = tempIpList;
            AbstractJobs job = assignIPOfJobs;

           Setting.SetLogPath();
           string taskfolder = Setting._TaskFolder;

            Directory.CreateDirectory(taskfolder);
            // The callback is set on the shared job object on every request, right before SetJob,
            // so job status reaches WebSocketHandler.wsJobStatus.
            setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            setJobUCO.SetJob(job);
            
   

            return StatusCode(200, "");
        }
        catch (Exception e)
        {

            ErrorData dataError = new ErrorData();
            dataError.error = new Error();

            dataError.error.message = "Assig IP : Unknown Error";
            dataError.error.exception = e.ToString();
            dataError.error.code = 400;
            

            return StatusCode(400, dataError);
        }
    }



    // POST api/v1/utility/ethernets
    [HttpPost]
    public ObjectResult PostEthernetsAsync(dynamic dynamicdata)
    {



        try
        {
            
            dynamic data = JsonConvert.DeserializeObject(dynamicdata.ToString());
            // The body must be a JSON object shaped like AgentEthernetConfigOfJobs; the instance
            // built on the next line is replaced at once by this one.
            AgentEthernetConfigOfJobs deserializedAgentEthernetConfigOfJobs = JsonConvert.DeserializeObject<AgentEthernetConfigOfJobs>(data.ToString());

            AgentEthernetConfigOfJobs ethernetsItem = new AgentEthernetConfigOfJobs();
            ethernetsItem = deserializedAgentEthernetConfigOfJobs;

         

            List<string> tempIpList = new List<string>();

            // The addresses are copied into a new list; when deviceIpList is absent from the body,
            // Count throws and the request gets the 400 answer.
            for (int i = 0; i < ethernetsItem.deviceIpList.Count; i++)
                tempIpList.Add(ethernetsItem.deviceIpList[i]);

            DeviceApi.ResetDeviceIpList(tempIpList);

            ethernetsItem.deviceIpList = tempIpList;
            AbstractJobs job = ethernetsItem;

            Setting.SetLogPath();
            string taskfolder = Setting._TaskFolder;

            Directory.CreateDirectory(taskfolder);
            setJobUCO._jobStatusCallBack = WebSocketHandler.wsJobStatus;
            setJobUCO.SetJob(job);

            return StatusCode(200, "");
        }
        catch (Exception e)
        {

            ErrorData dataError = new ErrorData();
            dataError.error = new Error();

            dataError.error.message = "Ethernets Setting: Unknown Error";
            dataError.error.exception = e.ToString();
            dataError.error.code = 400;

            return StatusCode(400, dataError);
        }
    }

}
