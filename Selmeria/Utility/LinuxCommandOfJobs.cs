/*
 * Adds a command string or an uploaded command file to the device IP list.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility;

public class LinuxCommandOfJobs : AbstractJobs
{
    public string? linuxCommand { get; set; }
    public IFormFile? linuxCommandFile { get; set; }
}
