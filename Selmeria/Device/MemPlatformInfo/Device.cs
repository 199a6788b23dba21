/*
 * Reads state from a MEM device's REST API. Each static method builds one GET MEMDeviceTask for a
 * fixed path, sends it through a new MEMDeviceApi made from the caller's login and address, and
 * hands the HTTP status back through the ref statusCode. Only a 200 reply is parsed with Json.NET
 * into the method's root type; any other code leaves the freshly built, empty root as the result,
 * so callers must check statusCode rather than the object. An exception anywhere in a call,
 * including a JSON parse error after a 200, is caught and reported as statusCode 400. Only
 * GetCurrentInfo retries; the others make a single attempt.
 */
using System;
using System.IO;
using System.Threading;

using Selmeria.Utility;
using Newtonsoft.Json;

namespace Selmeria.Device.MemPlatformInfo
{
    public class Device
    {
        //try 3 times if there is any failure
        public static GeneralRoot GetCurrentInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            GeneralRoot deviceInfo = new GeneralRoot();
            int retryCount = 0;

            // Up to three attempts, with no pause between them, and a 200 ends the loop at once. A
            // non-200 reply or an exception uses up one attempt. After three failures the empty
            // GeneralRoot comes back and statusCode holds the last attempt's outcome: for example,
            // replies of 500, then an exception, then 503 leave statusCode at 503.
            while (retryCount < 3)
            {
                try
                {
                    string resultData = string.Empty;
                    MEMDeviceTask deviceTask = new MEMDeviceTask();
                    deviceTask.method = "GET";
                    deviceTask.path = $"/api/v1/device/general"; // MEM api 
                    // Reset on every attempt, so if Execute leaves it untouched the check below
                    // sees 0 rather than a code from an earlier attempt or from the caller.
                    statusCode = 0;
                    MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                    // 30 is passed as Execute's last argument here and in four other methods. The
                    // two estimate reads pass 300, and GetWanInfo and GetSerialPortsInfo omit it.
                    deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 30);

                    if (statusCode == 200)
                    {
                        // If this throws on malformed JSON, the catch below turns the attempt into
                        // a 400 and the loop tries again, so a 200 with a bad body still uses one
                        // of the three attempts.
                        deviceInfo = JsonConvert.DeserializeObject<GeneralRoot>(resultData);
                        break;
                    }
                    else
                    {
                        retryCount++;
                    }
                }
                catch (Exception ex)
                {
                    // 400 stands for any local failure here and in every method below, so a caller
                    // can't tell a thrown exception from a real 400 reply.
                    statusCode = 400;
                    Console.WriteLine("Get Current Firmware Version Exception : {0}", ex);
                    retryCount++;
                }
            }

            return deviceInfo;
        }
        //(Wan information) api/v1/device/network/wan
        public static WanRoot GetWanInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Single attempt. statusCode is not reset here, unlike GetCurrentInfo, so the check
            // below reads whatever value Execute leaves in it.
            WanRoot deviceInfo = new WanRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/device/network/wan"; // MEM api 
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData);
                if (statusCode == 200)
                {
                    deviceInfo = JsonConvert.DeserializeObject<WanRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                // The exception is only written to the console, not to the program's logger, and
                // the caller gets an empty WanRoot with statusCode 400.
                Console.WriteLine("Get Wan Root Exception : {0}", ex);
            }

            return deviceInfo;
        }

        //(overall ethernets getting) api/v1/device/network/overall
        public static OverallEthernetRoot GetEthernetsInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            string resultData = string.Empty;
            OverallEthernetRoot deviceInfo = new OverallEthernetRoot();

            try
            {
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/device/network/overall"; // MEM api 
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                // The two 100 ms sleeps around Execute add about 0.2 s to each call that doesn't
                // throw; if Execute throws, the second sleep is skipped.
                Thread.Sleep(100);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 30);
                Thread.Sleep(100);
                if (statusCode == 200)
                {
                    deviceInfo = JsonConvert.DeserializeObject<OverallEthernetRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Get Ethernets  Exception : {0}", ex);
            }

            return deviceInfo;
        }

        // Get Backup File Space Size
        // api/v1/system/backup
        public static BackupSizeRoot GetBackupSpaceSize(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Reads the space report for backup files. As in the other reads, an empty
            // BackupSizeRoot means no 200 reply was parsed, and statusCode tells why.
            BackupSizeRoot backupSizeRoot = new BackupSizeRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/backup"; // MEM api 
                // Reset first, as in GetCurrentInfo, so a value left over from the caller can't
                // pass for this call's result.
                statusCode = 0;
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 30);

                if (statusCode == 200)
                {
                    backupSizeRoot = JsonConvert.DeserializeObject<BackupSizeRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Get Backup Space Size Exception : {0}", ex);
            }
            return backupSizeRoot;
        }

        // Get Snapshot File Space Size
        // api/v1/system/snapshot
        public static SnapshotSizeRoot GetSnapShotSpaceSize(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Same steps as GetBackupSpaceSize, against the snapshot path and into a
            // SnapshotSizeRoot.
            SnapshotSizeRoot snapshotSizeRoot = new SnapshotSizeRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/snapshot"; // MEM api 
                statusCode = 0;
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 30);

                if (statusCode == 200)
                {
                    snapshotSizeRoot = JsonConvert.DeserializeObject<SnapshotSizeRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Get SnapSho tSpace Size Exception : {0}", ex);
            }

            return snapshotSizeRoot;
        }

        //Get the information of backup process
        // api/v1/system/backup/estimate
        public static EstimateRoot GetBackupInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            EstimateRoot estimateRoot = new EstimateRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/backup/estimate"; // MEM api 
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                // 300 here, ten times the 30 that the size reads pass as Execute's last argument.
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 300);

                if (statusCode == 200)
                {
                    estimateRoot = JsonConvert.DeserializeObject<EstimateRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Get Create Backup Info  Exception : {0}", ex);
            }
            return estimateRoot;
        }

        //Get the information of snapshot process
        // api/v1/system/snapshot/estimate
        public static EstimateRoot GetSnapshotInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            // Same steps as GetBackupInfo, reading the snapshot estimate into the same
            // EstimateRoot type, so the two results can't be told apart by type alone.
            EstimateRoot estimateRoot = new EstimateRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/snapshot/estimate"; // MEM api 

                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 300);

                if (statusCode == 200)
                {
                    estimateRoot = JsonConvert.DeserializeObject<EstimateRoot>(resultData);
                }
            }
            catch (Exception ex)
            {
                statusCode = 400;
                Console.WriteLine("Get Snapshot Info  Exception : {0}", ex);
            }
            return estimateRoot;
        }

        // Get provision status
        //api/v1/system/provision
        public static ProvisionRoot GetProvisionStatus(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            ProvisionRoot provisionRoot = new ProvisionRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/system/provision"; // MEM api 
                statusCode = 0;
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData, 30);

                if (statusCode == 200)
                {
                    provisionRoot = JsonConvert.DeserializeObject<ProvisionRoot>(resultData);
                }
            }
            catch (Exception)
            {
                // This catch, like the one in GetSerialPortsInfo, writes nothing to the console;
                // only the 400 shows that something failed.
                statusCode = 400;
            }
            return provisionRoot;
        }

        // serial setting
        // api/v1/device/serials
        public static SerialPortRoot GetSerialPortsInfo(string ipAddress, ref int statusCode, Login deviceLogin)
        {
            SerialPortRoot serialPortRoot = new SerialPortRoot();

            try
            {
                string resultData = string.Empty;
                MEMDeviceTask deviceTask = new MEMDeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = $"/api/v1/device/serials"; // MEM api 
                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);
                // statusCode is not reset before this call, as in GetWanInfo.
                deviceApi.Execute(deviceTask, ref statusCode, ref resultData);

                if (statusCode == 200)
                {
                    serialPortRoot = JsonConvert.DeserializeObject<SerialPortRoot>(resultData);
                    // count is filled from the list; for example, a reply with two serial entries
                    // gives count 2. If data is missing from the reply, this line throws: the
                    // catch then sets 400, but the parsed root, with count unset, is still
                    // returned.
                    serialPortRoot.count = serialPortRoot.data.Count;
                }
            }
            catch (Exception)
            {
                statusCode = 400;
            }

            return serialPortRoot;
        }
    }
}
