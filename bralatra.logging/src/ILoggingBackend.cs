/*
 * Contract for log sinks: an accepted level range plus delivery of one message as lines.
 */
using System;

namespace bralatra.logging
{
    public interface ILoggingBackend
    {
        LogLevel MinLogLevel { get; set; }
        LogLevel MaxLogLevel { get; set; }
        void Message(LogLevel logLevel, String[] lines);
    }
}
