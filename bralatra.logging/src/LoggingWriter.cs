/*
 * TextWriter that turns written text into log calls at a fixed level, one call per
 * newline-terminated line.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace bralatra.logging
{
    class LoggingWriter : TextWriter
    {
        Logger logger;
        LogLevel level;

        List<char> linebuffer = new List<char>();

        public LoggingWriter(Logger logger, LogLevel level = LogLevel.INFO)
        {
            this.logger = logger;
            this.level = level;
        }

        public override void Write(char value)
        {
            // Text after the last '\n' waits for the next one, and a '\r' before it stays in the
            // logged line.
            if (value != '\n')
            {
                linebuffer.Add(value);
                return;
            }
            logger.Log(level, new string(linebuffer.ToArray())); 
            linebuffer.Clear();
        }


        public override void WriteLine(string format, params object[] args)
        {
             // This goes straight to the logger and leaves any buffered text pending.
             logger.Log(level, format, args);
        }

        public override Encoding Encoding { get { return Encoding.UTF8; } }
    }
}
