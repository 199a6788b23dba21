/*
 * Stands apart from AbstractJobs: holds an IP list, an operation type string and an untyped
 * payload.
 */
namespace Selmeria.Utility;

public class ParametersOfJobs
{
    public IList<string> deviceIpList { get; set; }
    public string? operationType { get; set; }
    public object payload { get; set; }
}
