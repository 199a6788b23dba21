/*
 * Adds a softwareUpgrade string and an uploaded file to the inherited IP list.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility;

public class SoftwareUpgradeOfJobs : AbstractJobs
{
    public string? softwareUpgrade { get; set; }
    public IFormFile? softwareUpgradeFile { get; set; }
}
