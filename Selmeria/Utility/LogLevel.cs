/*
 * Severity tags that LogEvent(message, level) writes by name, for example [WARN].
 */
namespace Selmeria.Utility
{
    public enum LogLevel
    {
        INFO = 0,
        WARN,
        ERROR,
        DEBUG,
        Exception
    }
}
