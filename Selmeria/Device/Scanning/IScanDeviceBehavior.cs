/*
 * Contract for a strategy that scans and returns TPE and platform devices.
 */
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    public interface IScanDeviceBehavior
    {
        TpeAndPlatformList ScanTpeAndPlatformDevice();
    }
}
