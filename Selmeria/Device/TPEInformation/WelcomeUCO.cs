/*
 * Waits for a gateway to come back by polling /api/_/welcome after an initial delay until
 * data.state is "normal" and data.stateInternal is "ready". The result is 200 when ready, 503 when
 * it answered but never became ready, another HTTP status after 30 failed requests, or 400 on any
 * exception.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using RestSharp;
using Selmeria.Utility;

namespace Selmeria.Device.TPEInformation
{
    public class WelcomeUCO
    {
        public class WelcomeData
        {
            public String modelName { get; set; }
            public String state { get; set; }
            public String stateInternal { get; set; }
            public String message { get; set; }
            public Boolean eulaAccepted { get; set; }
        }

        public class WelcomeRoot
        {
            public WelcomeData data { get; set; }
        }

        public static int GetWelcome(string ipAddress, Login deviceLogin, int waitTime)
        {
            // This stays 400 if an exception happens before the first request.
            int statusCode = 400;
            try
            {
                string responseString = string.Empty;
                DeviceTask deviceTask = new DeviceTask();
                deviceTask.method = "GET";
                deviceTask.path = string.Format("/api/_/welcome");
                deviceTask.payload = string.Empty;
                // One DeviceApi is reused for every poll, so the token is fixed for the whole
                // wait.
                DeviceApi tpeDevice = new DeviceApi(deviceLogin, ipAddress);

                int tryCount = 0;
                int notReadyCount = 0;
                bool ready = false;
                // waitTime is in milliseconds and is always spent before the first poll.
                System.Threading.Thread.Sleep(waitTime);
                do
                {
                    tpeDevice.Execute(deviceTask, ref statusCode, ref responseString);
                    if (statusCode == (int)System.Net.HttpStatusCode.OK)
                    {
                        var welcomeRoot = JsonConvert.DeserializeObject<WelcomeRoot>(responseString);
                        // A missing data, state or stateInternal field throws
                        // NullReferenceException, which ends the wait with 400.
                        if (welcomeRoot.data.state.Equals("normal") && welcomeRoot.data.stateInternal.Equals("ready")) { ready = true; break; }
                        notReadyCount++;
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        tryCount++;
                        System.Threading.Thread.Sleep(1000);
                    }
                } while (tryCount < 30 && notReadyCount < 600);
                // callers (SoftwareUpgrade AutoUpdate, ManualUpdate) take 200 as "device back and ready"
                if (statusCode == (int)System.Net.HttpStatusCode.OK && !ready)
                {
                    // Without this, a 200 after 600 not-ready answers would look like success.
                    statusCode = 503;
                }
            }
            catch (Exception)
            {
                statusCode = 400;
            }
            return statusCode;
        }
    }
}
