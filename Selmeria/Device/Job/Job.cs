/*
 * A job pairs an operation type with an untyped payload; a plan holds a list of jobs.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{

    public class Job
    {
        public string operationType { get; set; }
        public object payload { get; set; }
    }

    public class PlanJson
    {
        public IList<Job> jobList { get; set; }
    }

}
