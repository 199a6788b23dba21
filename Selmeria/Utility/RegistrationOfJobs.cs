/*
 * Adds no members to the IP list; DLM2OfJobs derives from it.
 */
namespace Selmeria.Utility;

public class RegistrationOfJobs : AbstractJobs
{
    
}
