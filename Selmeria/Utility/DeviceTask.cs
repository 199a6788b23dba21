/*
 * One REST call for DeviceApi.Execute: target and description name it, path and method address it,
 * payload is the JSON body (or null) and folderpath is where files of the call are kept.
 */
namespace Selmeria.Utility
{
    public class DeviceTask
    {
        public string target { get; set; }
        public string description { get; set; }
        public string path { get; set; }
        public string method { get; set; }
        public string payload { get; set; }
        public string folderpath { get; set; }
    }
}
