/*
 * Polls a MEM device's /api/_/welcome endpoint with the caller's login in a bounded loop and
 * returns an HTTP-style code for the outcome. Both methods first sleep for waitTime milliseconds,
 * then call Execute repeatedly and parse each 200 reply into WelcomeRoot. Any exception, including
 * one from a reply without state or stateInternal, makes the result 400.
 */
using Selmeria.Utility;
using Newtonsoft.Json;
using System;

namespace Selmeria.Device.MemPlatformInfo
{
    public class WelcomeUCO
    {
        /// <summary>
        /// Fields mirror the data object of the welcome reply; only state and stateInternal are
        /// read in this class.
        /// </summary>
        public class WelcomeData
        {
            public string modelName { get; set; }
            public string state { get; set; }
            public string stateInternal { get; set; }
            public string message { get; set; }
            public string eulaAccepted { get; set; }
            public string systemUseNotification { get; set; }
            public string systemUseText { get; set; }
        }
        public class WelcomeRoot
        {
            public WelcomeData data { get; set; }
        }

        public static int GetWelcome(string ipAddress, Login deviceLogin, int waitTime)
        {
            int response = 400;
            try
            {
                string jsonbody = string.Empty;

                MEMDeviceTask setNetworkTask = new MEMDeviceTask();
                setNetworkTask.method = "GET";
                setNetworkTask.path = string.Format("/api/_/welcome");
                setNetworkTask.payload = string.Empty;


                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);

                int count = 0;
                System.Threading.Thread.Sleep(waitTime);

                // At most ten polls, 5 s apart. A 200 with state "normal" and stateInternal
                // "ready" stops with 200, any 4xx stops with that code, and anything else counts
                // as a poll. With waitTime 10000 the worst case is about 10 s plus 10 × 5 s, 60 s
                // in all, before request time.
                do
                {
                    deviceApi.Execute(setNetworkTask, ref response, ref jsonbody);

                    if (response == 200)
                    {
                        var welcomeRoot = JsonConvert.DeserializeObject<WelcomeRoot>(jsonbody);

                        if (welcomeRoot.data.state.Equals("normal") && welcomeRoot.data.stateInternal.Equals("ready"))
                        {
                            break;
                        }
                    }
                    else if (response >= 400 && response < 500)
                    {
                        break;
                    }
                    count++;
                    System.Threading.Thread.Sleep(5000);
                }
                while (count < 10);

                // Reached with count 10 only after ten polls without success. If the last reply
                // was not a 200, for example a 502, that code is returned as it is.
                if (count >= 10 && response == 200)
                {
                    // not a 4xx: LoginAndGetDeviceInfo maps 4xx to "Incorrect username or password"
                    response = 503;
                }


            }
            catch (Exception ex)
            {
                response = 400;
            }
            return response;
        }

        public static int CheckWelcomeStatus(string ipAddress, Login deviceLogin, int waitTime, string status)
        {
            int response = 400;
            try
            {
                string jsonbody = string.Empty;

                MEMDeviceTask setNetworkTask = new MEMDeviceTask();
                setNetworkTask.method = "GET";
                setNetworkTask.path = string.Format("/api/_/welcome");
                setNetworkTask.payload = string.Empty;


                MEMDeviceApi deviceApi = new MEMDeviceApi(deviceLogin, ipAddress);

                int count = 0;
                System.Threading.Thread.Sleep(waitTime);

                // Each 200 reply costs a 30 s sleep and one poll, up to 20, so this can wait
                // waitTime plus ten minutes. The first non-200 reply ends the loop at once and is
                // returned as it is.
                do
                {
                    deviceApi.Execute(setNetworkTask, ref response, ref jsonbody);

                    if (response == 200)
                    {
                        var welcomeRoot = JsonConvert.DeserializeObject<WelcomeRoot>(jsonbody);
                        if (welcomeRoot.data.state.Equals(status) && welcomeRoot.data.stateInternal.Equals("ready"))
                        {
                        }
                        System.Threading.Thread.Sleep(30000);
                    }
                    else break;
                    count++;
                }
                while (count < 20);

                // Twenty 200 replies in a row end here as 400.
                if (count >= 20)
                {
                    response = 400;
                }


            }
            catch (Exception ex)
            {
                response = 400;
            }
            return response;
        }
    }
}
