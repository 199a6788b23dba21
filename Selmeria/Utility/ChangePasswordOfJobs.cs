/*
 * Adds one optional security string to the inherited device IP list.
 */
using Newtonsoft.Json;

namespace Selmeria.Utility;

public class ChangePasswordOfJobs : AbstractJobs
{
    public string? security { get; set; }
}
