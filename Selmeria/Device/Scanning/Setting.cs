/*
 * Holds a process-wide scan flag and a default port of 59000.
 */
using Selmeria.Device.GeneralInformation;
using Selmeria.Utility;

namespace Selmeria.Device.Scanning
{
    public class Setting
    {
        public static bool scanTPEdevice;
        public Setting()
        {
        }

        public static uint _port = 59000;
    }
}
