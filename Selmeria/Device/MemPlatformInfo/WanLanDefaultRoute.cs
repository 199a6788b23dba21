/*
 * Shapes for default route JSON. DefaultRoute gives one route entry by name, device type and int
 * priority. RouteRoot and RouteDataRoot both carry a routeList of strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp.Serializers;
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class DefaultRoute
    {
        public string name { get; set; }
        public string deviceType { get; set; }
        public int priority { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class RouteData
    {
        public List<string> routeList { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
/// <summary>
/// Use RouteRoot when the body nests routeList under data. RouteDataRoot fits a body where
/// routeList sits at the top level.
/// </summary>
public class RouteRoot
    {
        public RouteData data { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class RouteDataRoot
    {
        public List<string> routeList { get; set; }
    }
}
