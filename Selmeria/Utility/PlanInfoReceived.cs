/*
 * Inbound plan data. SmartPlanReceived carries each plan section as a string plus optional
 * uploaded files (ASP.NET Core IFormFile). ApplyPlanData names the device account, the platform
 * account and the target devices for applying a plan.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility
{
    public class SmartPlanReceived
    {
        public string supportModel { get; set; }
        public string tpeInstallation { get; set; }
        public string softwareUpgrade { get; set; }
        public string configuration { get; set; }
        public string cloudService { get; set; }
        public string linuxCommand { get; set; }
        public string security { get; set; }
        public string planProtection { get; set; }
        /// <summary>
        /// Nullable, so any of these seven file uploads may be absent.
        /// </summary>
        public IFormFile? softwareUpgradeFile { get; set; }
        public IFormFile? configurationFile { get; set; }
        public IFormFile? linuxCommandFile { get; set; }

        public IFormFile? tpeLocalFile { get; set; }
        public IFormFile? cloudCaCertFile { get; set; }
        public IFormFile? cloudCaPkFile { get; set; }
        public IFormFile? cloudrootCaCertFile { get; set; }
    }
    public class ApplyPlanData
    {
        public ParameterForDeviceScanning tpeDeviceAccount { get; set; }
        public PlatformAccount platformAccount { get; set; }
        public List<string> provisioningDevices { get; set; }
    }
}
