/*
 * Declares a device registration contract: take a task and two APIs, register asynchronously
 * returning a Message, and expose a worker API.
 */
using Selmeria.Utility;
using System.Threading.Tasks;

namespace Selmeria.Device.Registration
{
    public interface IRegistrationBehavior
    {
        void InitInfo(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker);
        Task<Message> RegisterDevice();
        DeviceApi GetApiWorker();
    }
}
