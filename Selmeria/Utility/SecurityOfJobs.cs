/*
 * Extends the device IP list with a single optional security string.
 */
using Newtonsoft.Json;

namespace Selmeria.Utility;

public class SecurityOfJobs : AbstractJobs
{
    public string? security { get; set; }
}
