/*
 * Adds a tpeInstallation string and an uploaded local file to the IP list.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility;

public class TPEInstallationOfJobs : AbstractJobs
{
    public string? tpeInstallation { get; set; }
    public IFormFile? tpeLocalFile { get; set; }
    
}
