/*
 * The status values of a job and of each of its areas.
 */
namespace Selmeria.Device.Job
{
    /// <summary>
    /// Values are lower-case strings compared by exact text. LinuxCommandUCO writes the same
    /// literals, such as "pending" and "failed", directly rather than through these fields.
    /// </summary>
    public static class Constant
    {
        public const string status_none = "none";
        public const string status_pending = "pending";
        public const string status_running = "running";
        public const string status_succeed = "succeed";
        public const string status_failed = "failed";
        public const string status_skipped = "skipped";
        public const string status_canceling = "canceling";
    }

    /// <summary>
    /// Each key string equals its own field name.
    /// </summary>
    public static class JobStatusMsgType
    {
        public const string UNKNOW_ERROR = "UNKNOW_ERROR";
        public const string DOWNLOADING_PACK = "DOWNLOADING_PACK";
    }
}
