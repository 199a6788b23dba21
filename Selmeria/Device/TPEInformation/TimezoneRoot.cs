/*
 * Shapes of the device's zone-info reply: a data object with ISO 3166 country entries and time
 * zone entries, each tagged with a two-letter cca2 code. SyncTime matches that code to the local
 * region.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmeria.Device.TPEInformation
{
    public class Iso3166Item
    {
        public string cca2 { get; set; }
        public string name { get; set; }
    }

    public class ZoneItem
    {
        public string cca2 { get; set; }
        public string name { get; set; }
        public string offset { get; set; }
    }

    public class TimezoneData
    {
        public List<Iso3166Item> iso3166 { get; set; }
        public List<ZoneItem> zone { get; set; }
    }

    public class Timezone
    {
        public TimezoneData data { get; set; }
    }
}
