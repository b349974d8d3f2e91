/*
 * Formats each message and sends it to a set of backends. The first line gets the local time, the
 * process id and the level name padded to ten characters, and later lines are indented four
 * spaces. Static members hold a default logger over the console backend and the initial console
 * writers, and CaptureConsole redirects Console output and error into a logger. Exceptions become
 * an ERROR message listing their stack frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace bralatra.logging
{
    public class Logger
    {

        public static ConsoleLogger ConsoleLogger { get; } = new ConsoleLogger();
        public static Logger Default { get; set; } = new Logger(ConsoleLogger);


        /// <summary>
        /// These are read from Console at type initialization. ConsoleLogger prints through SysOut
        /// rather than Console.Out, which CaptureConsole replaces.
        /// </summary>
        public static TextWriter SysOut = Console.Out;
        public static TextWriter SysError = Console.Error;

        // Console Capture initialization
        public static void CaptureConsole(Logger logger)
        {
            Console.SetOut(new LoggingWriter(logger));
            Console.SetError(new LoggingWriter(logger, LogLevel.ERROR));
        }

   
        /// <summary>
        /// Backends is a set, so adding the same backend instance twice has no effect.
        /// </summary>
        public HashSet<ILoggingBackend> Backends { get; } = new HashSet<ILoggingBackend>();

        public Logger(ILoggingBackend backend)
        {
            Backends.Add(backend);
        }

        public Logger(Stream logStream)
        {
            Backends.Add(new FileLogger(logStream));
        }

        public void Log(LogLevel level,String message, params object[] args)
        {
            Log(level, String.Format(message, args));
        }


        public void Log(String message, params object[] args)
        {
            Log(LogLevel.INFO, String.Format(message, args));
        }

        public void Log(String message)
        {
            Log(LogLevel.INFO, message);
        }

        public void Log(LogLevel level, String message)
        {
            var lines = message.Split(new Char[] { '\n' });
            // E.g. WARNING with "disk\nfull" gives "<time> [pid] [ WARNING    ] disk" and "
            // full".
            lines[0] = String.Format("{0} [{1}] [ {3,-10} ] {2}", DateTime.Now.ToLocalTime(), Process.GetCurrentProcess().Id, lines[0], level.ToString());

            for (int lineCount = 1; lineCount < lines.Length; lineCount++)
            {
                lines[lineCount] = "    " + lines[lineCount];
            }

            Send(level, lines);
        }

        private void Send(LogLevel logLevel, string[] lines)
        {
            // An exception from one backend, such as a disposed FileLogger, stops delivery to the
            // rest.
            foreach(var backend in Backends)
                backend.Message(logLevel, lines);
        }

        public void Log(Exception exception)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Exception {0} [{1}]\n", exception.GetType().Name, exception.Message);
            foreach (var stackFrame in new StackTrace(exception, true).GetFrames())
            {
                var mb = stackFrame.GetMethod();
                var mBody = mb.GetMethodBody();
                // The file name and line come from debug symbols; without them the file is null
                // and the line is 0.
                sb.AppendFormat("    {0} in {1}:{2}\n", mb.Name, stackFrame.GetFileName(), stackFrame.GetFileLineNumber());
            }
            Log(LogLevel.ERROR, sb.ToString());
        }

    }
}
