/*
 * One request step: target, description, relative path, HTTP method name, optional payload and a
 * folder path.
 */
namespace Selmeria.Device.MemPlatformInfo
{
    public class MEMDeviceTask
    {
        public string target { get; set; }

        public string description { get; set; }

        public string path { get; set; }

        public string method { get; set; }

        public dynamic payload { get; set; }
        public string folderpath { get; set; }
    }
}
