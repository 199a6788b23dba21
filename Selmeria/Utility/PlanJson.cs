/*
 * Holds an ordered list of Job entries under one jobList property.
 */
namespace Selmeria.Utility
{
    public class PlanJson
    {
        public IList<Job> jobList { get; set; }

    }
}
