/*
 * Shapes for background task JSON. MemTaskRoot holds a count and a list of MemTaskData, and each
 * pairs a TaskData record with a message. TaskData keeps its state and its create, start, end and
 * expire times as raw strings. Metadata holds error and log text, and TaskConfig holds the minute
 * limits.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Metadata
    {
        public string error { get; set; }
        public string log { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class TaskConfig
    {
        /// <summary>
        /// All three limits are whole minutes as int, so a span such as 90 seconds can't be given,
        /// and an absent key leaves 0.
        /// </summary>
        public int pendingTTLMinutes { get; set; }
        public int retentionTTLMinutes { get; set; }
        public int timeoutMinutes { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class TaskData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string triggeredBy { get; set; }
        public string description { get; set; }
        public string state { get; set; }
        /// <summary>
        /// The four times are kept as strings and never parsed, so ordering them needs a parse
        /// first.
        /// </summary>
        public string createTime { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
        public string expireTime { get; set; }
        public Metadata metadata { get; set; }
        public TaskConfig taskConfig { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class MemTaskData
    {
        public TaskData data { get; set; }
        /// <summary>
        /// message sits beside data, not inside TaskData, so it can be read even when data is null.
        /// </summary>
        public string message { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class MemTaskRoot
    {
        public List<MemTaskData> data { get; set; }
        public int count { get; set; }
    }
}
