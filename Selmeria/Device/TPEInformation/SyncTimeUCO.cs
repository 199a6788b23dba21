/*
 * Sets a device's clock to this machine's local time through three calls to the device's REST API.
 * SyncTime reads the current time settings, reads the zone list and picks the zone for the local
 * region. It then sends the edited time object back with PATCH on the same path. The first reply's
 * data object is reused as the PATCH body, so that read must come first, and fields it returned,
 * such as type and the NTP server, go back unchanged. statusCode and responseString hold the
 * result of whichever call ran last.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Selmeria.Utility;

namespace Selmeria.Device.TPEInformation
{
    public class SyncTimeUCO
    {
        public class TimeConfiguration
        {
            public string time { get; set; }
        }
        public class Ntp
        {
            public bool enable { get; set; }
            public string source { get; set; }
            public string server { get; set; }
            public bool gpsLongJump { get; set; }
            public int interval { get; set; }
        }

        public class TimeData
        {
            public string type { get; set; }
            public string lastUpdateTime { get; set; }
            public string time { get; set; }
            public string timezone { get; set; }
            public Ntp ntp { get; set; }
        }

        public class TimeRoot
        {
            public TimeData data { get; set; }
        }

        public static void SyncTime(string ipAddress, ref int statusCode, ref string responseString, Login deviceLogin)
        {
            try
            {
                DeviceApi tpeDevice = new DeviceApi(deviceLogin, ipAddress);

                DeviceTask task = new DeviceTask();
                task.path = "/api/v1/device/time";
                task.method = "GET";
                tpeDevice.Execute(task, ref statusCode, ref responseString);

                TimeRoot timeRoot = JsonConvert.DeserializeObject<TimeRoot>(responseString);

                DeviceTask taskTimezone = new DeviceTask();
                taskTimezone.path = "/api/v1/device/zoneinfo";
                taskTimezone.method = "GET";
                tpeDevice.Execute(taskTimezone, ref statusCode, ref responseString);
                Timezone timezoneData = JsonConvert.DeserializeObject<Timezone>(responseString);
                // Takes the first zone whose cca2 equals the current region's name, such as US;
                // when a region lists several zones, the earliest one in the reply wins. With no
                // match, or a match without a name, the device's existing timezone is kept.
                string timezone = timezoneData.data.zone.FirstOrDefault(zone => zone.cca2.Equals(System.Globalization.RegionInfo.CurrentRegion.Name))?.name ?? timeRoot.data.timezone;

                //Create Culture
                System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

                // The O format on a local DateTime yields the round-trip pattern
                // yyyy-MM-ddTHH:mm:ss.fffffffzzz, with seven fraction digits and the local offset.
                string localTime = DateTime.Now.ToString("O", customCulture);
                TimeData timeData = timeRoot.data;
                timeData.time = localTime;
                timeData.ntp.enable = true;
                timeData.timezone = timezone;
                string timeString = JsonConvert.SerializeObject(timeData, Formatting.Indented);
                task.payload = timeString;
                task.method = "PATCH";
                tpeDevice.Execute(task, ref statusCode, ref responseString);
            }
            catch (Exception)
            {
                // Any exception ends here, including a null data object from an unexpected reply.
                // statusCode becomes 400, while responseString keeps whatever the last call wrote.
                statusCode = 400;
            }
        }
    }
}
