/*
 * Holds the task and API objects given at construction and hands them to a pluggable
 * IRegistrationBehavior. Subclasses call Init and then delegate registration to that behavior.
 */
using System.Threading.Tasks;
using Selmeria.Device.Registration;
using Selmeria.Utility;

namespace Selmeria.Device.Registration
{
    public abstract class AbstractCloudServer
    {
        /// <summary>
        /// Not set by the constructor, so callers must assign it before Init runs.
        /// </summary>
        public IRegistrationBehavior? registerDevice { get; set; }

        public string? payload { get; set; }
        public DeviceTask? deviceTask { get; set; }
        public DeviceApi? deviceApi { get; set; }
        public DeviceApi? worker { get; set; }

        public AbstractCloudServer(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker)
        {
            this.deviceTask = deviceTask;
            this.deviceApi = deviceApi;
            this.worker = worker;
        }

        public void Init()
        {
            registerDevice!.InitInfo(deviceTask!, deviceApi!, worker!);
        }

        public virtual async Task<Message?> RegisterDevice()
        {
            // This base version returns null with no awaited work.
            return null;
        }
    }
}
