using System.Threading.Tasks;
using Selmeria.Utility;

namespace Selmeria.Device.Registration {
    /// <summary>
    /// Cloud Server for DLM
    /// </summary>
    public class DLM : AbstractCloudServer {
        /// <summary>
        /// DLM Constructor
        /// </summary>
        /// <param name="deviceTask">device task information</param>
        /// <param name="deviceApi">device host</param>
        /// <param name="worker">api worker</param>
        public DLM(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker) : base(deviceTask, deviceApi, worker) { }

        /// <summary>
        /// register device to cloud server
        /// </summary>
        /// <returns>service status code</returns>
        public override async Task<Message> RegisterDevice() {
            Init();
            Message message = await registerDevice.RegisterDevice();
            return message;
        }
    }
}
