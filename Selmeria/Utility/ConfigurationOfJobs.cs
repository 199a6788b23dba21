/*
 * Request shapes that carry configuration as text or as an uploaded form file. ImportConfigOfJobs
 * redeclares both base properties and so hides them. ExportConfigOfJobs adds password and serial
 * number strings.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility;

public class ImportConfigOfJobs : ConfigurationOfJobs
{
    public string? configuration { get; set; }
    public IFormFile? configurationFile { get; set; }
}

public class ExportConfigOfJobs : ConfigurationOfJobs
{
    public string? password { get; set; }
    public string? serialNumber { get; set; }
}

public class ExportConfigData
{
    public string? password { get; set; }
}

public class ConfigurationOfJobs : AbstractJobs
{
    public string? configuration { get; set; }
    public IFormFile? configurationFile { get; set; }
}
