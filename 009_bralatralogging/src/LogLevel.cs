namespace bralatra.logging
{
    public enum LogLevel
    {
        /// <summary>
        /// Lower values are more severe; backends filter by numeric range.
        /// </summary>
        FATAL = 0,
        ERROR = 5,
        WARNING = 10,
        INFO = 15,
        DEBUG = 30,
        DEBUGDETAIL = 40,
        DEBUGFULL = 80,
        MAX = 128
    }
}
