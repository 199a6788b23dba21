/*
 * Pairs a name with an uploaded form file for a button job.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Device.Job
{
    public class ButtonOfJobs
    {
        public string name { get; set; }
        public IFormFile file { get; set; }
    }
}
