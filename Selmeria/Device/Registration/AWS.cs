/*
 * Runs Init to pass the stored task and APIs to registerDevice, then returns that behavior's
 * RegisterDevice result unchanged.
 */
using System.Threading.Tasks;
using Selmeria.Utility;

namespace Selmeria.Device.Registration
{
    public class AWS : AbstractCloudServer
    {
        public AWS(DeviceTask deviceTask, DeviceApi deviceApi, DeviceApi worker) : base(deviceTask, deviceApi, worker)
        {

        }

        public async override Task<Message?> RegisterDevice()
        {
            // Needs registerDevice assigned beforehand, otherwise this call throws.
            Init();

            Message? result = await registerDevice!.RegisterDevice();

            return result;
        }
    }
}
