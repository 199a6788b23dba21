/*
 * Base class that gives derived request types a list of device IP strings.
 */
namespace Selmeria.Utility;

public abstract class AbstractJobs
{
    public List<string> deviceIpList { get; set; } = null!;
}
