/*
 * Pairs a name with an uploaded form file for a digital I/O job.
 */
using Microsoft.AspNetCore.Http;

namespace Selmeria.Device.Job
{
    public class DIOOfJobs
    {
        public string name { get; set; }
        public IFormFile file { get; set; }
    }
}
