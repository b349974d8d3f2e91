/*
 * Severity scale in which lower values are more severe, and some names alias one value. Backends
 * accept a level when it lies inside their min–max range.
 */
namespace bralatra.logging
{
    public enum LogLevel
    {
        FATAL = 0,
        CONSOLE = 1,
        ERROR = 5,
        Error = ERROR,
        WARNING = 10,
        WARN = WARNING,
        Warning = WARNING,
        NOTICE = 12,
        INFO = 15,
        INFORMATION = INFO,
        DEBUG = 30,
        Debug = DEBUG,
        DEBUGDETAIL = 40,
        DEBUGFULL = 80,
        MAX = 128
    }
}
