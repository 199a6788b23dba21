/*
 * Holds process-wide static settings: file paths built from the application base directory, and
 * the Logger shared across the device code.
 */
using System;
using System.IO;
using Selmeria.Utility;

namespace Selmeria.Device.GeneralInformation
{
    public class Setting
    {
        public Setting()
        {
        }

        /// <summary>
        /// Static initializers run in textual order, so BaseDirectoryPath is set before the path
        /// fields below that combine it with a file name.
        /// </summary>
        public static string BaseDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// One Logger instance shared by all callers, including CheckEligibleDeviceUCO.
        /// </summary>
        public static Logger logger = new Logger();

        public static string TPEEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPE_EULA.txt"));

        public static string TPPEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_TPP_EULA.txt"));

        public static string AIGQNEULApath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Final_SELMERIA_AIG_QuickON_EULA.txt"));

        public static string TPPJsonpath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "ThingsProProxy.json"));

        public static string AIGQuickONJsonpath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "AIGQuickON.json"));

        public static string SwiftJsonpath = Path.GetFullPath(Path.Combine(BaseDirectoryPath, "Swift.json"));

        public static UtilityType utility_type = UtilityType.AIG;
    }
}
