/*
 * A job names its operation type and carries an untyped payload.
 */
namespace Selmeria.Utility
{
    public class Job
    {
        public string operationType { get; set; }
        public object payload { get; set; }
    }

}
