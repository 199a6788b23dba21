/*
 * Shapes for storage partition JSON. PartitionsRoot holds a count and a list of PartitionDataItem,
 * each with a Usage and its allowed mount settings. SetPartitionsData is the body that carries a
 * partition's wanted mounted state.
 */
using System.Collections.Generic;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Serializers.Json;
namespace  Selmeria.Device.MemPlatformInfo
{
public class PartitionsCapabilities
    {
        public List<string> mountSettings { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class PartitionDataItem
    {
        public string name { get; set; }
        public string device { get; set; }
        /// <summary>
        /// isMounted is a string here, while SetPartitionsData.mounted is a bool, so one value
        /// can't be copied to the other without converting it.
        /// </summary>
        public string isMounted { get; set; }
        public string mountSetting { get; set; }
        public string fsType { get; set; }
        public string mountpoint { get; set; }
        public Usage usage { get; set; }
        public PartitionsCapabilities capabilities { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class PartitionsRoot
    {
        /// <summary>
        /// count is read as the body sends it and is kept apart from data.Count.
        /// </summary>
        public int count { get; set; }
        public List<PartitionDataItem> data { get; set; }
    }
}
namespace  Selmeria.Device.MemPlatformInfo
{
public class SetPartitionsData
    {
        public bool mounted { get; set; }
    }
}
