/*
 * Request and response shapes for configuration transfer. Import carries an uploaded file, a
 * keepNetworkSetting flag and address strings. Export carries IDDDeviceAddress objects and an
 * includeGSDFile flag, and is answered with a list of IDDResultSchema results plus a URL string.
 * RequestConfig groups one request of each kind.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Configuration
{
    public class RequestImportConfigurationFile
    {
        public bool keepNetworkSetting { get; set; }

        public List<string> deviceAddressList { get; set; }

        public IFormFile configurationFile { get; set; }

    }


    public class RequestExportConfiguration
    {
        public List<IDDDeviceAddress> deviceAddressList { get; set; }
        /// <summary>
        /// Nullable, so an omitted value stays null instead of becoming false.
        /// </summary>
        public bool? includeGSDFile { get; set; }
    }

    public class ResponseExportConfiguration
    {
        public ResponseExportConfigurationData data { get; set; }

    }

    public class ResponseExportConfigurationData
    {
        public List<IDDResultSchema> result { get; set; }
        public string exportConfigurationUrl { get; set; }
    }


    public class RequestConfig
    {
        public RequestExportConfiguration requestExportConfiguration { get; set; }
        public RequestImportConfigurationFile requestImportConfigurationFile { get; set; }
    }
}
