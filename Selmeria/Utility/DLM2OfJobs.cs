/*
 * Registration request extended with a non-null projectName string.
 */
namespace Selmeria.Utility;

public class DLM2OfJobs : RegistrationOfJobs
{
    public string projectName { get; set; } = null!;
}
