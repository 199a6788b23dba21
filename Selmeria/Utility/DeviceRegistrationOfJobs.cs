/*
 * Adds a cloudService string and three uploaded form files to the inherited device IP list.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Selmeria.Utility;

public class DeviceRegistrationOfJobs : AbstractJobs
{
    public string cloudService { get; set; }
    public IFormFile cloudCaCertFile { get; set; }
    public IFormFile cloudCaPkFile { get; set; }
    public IFormFile cloudrootCaCertFile { get; set; }
}
