/*
 * Base backend that passes messages to MessageReceived only when their level is within the
 * inclusive MinLogLevel–MaxLogLevel range.
 */
using System;

namespace bralatra.logging
{
    public abstract class LoggingBackend : ILoggingBackend
    {
        /// <summary>
        /// The defaults are FATAL (0) and MAX (128), so every defined level passes.
        /// </summary>
        public LogLevel MinLogLevel { get; set; }
        public LogLevel MaxLogLevel { get; set; } = LogLevel.MAX;

        public LoggingBackend()
        {
        }

        protected abstract void MessageReceived(LogLevel logLevel, String[] lines);

        public void Message(LogLevel logLevel, String[] lines)
        {
            if ((logLevel >= MinLogLevel) && (logLevel <= MaxLogLevel))
                MessageReceived(logLevel, lines);
        }


        public void Log(LogLevel logLevel, String message, params object[] p)
        {
            // Splitting on both '\n' and '\r' turns "a\r\nb" into "a", "" and "b", and no
            // timestamp header is added.
            Message(logLevel, String.Format(message, p).Split(new char[] { '\n', '\r' }));
        }

    }
}
