using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using bralatra.logging;
using Xunit;

namespace bralatra.tests
{
    public class LoggingTests
    {
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bralatra-log-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static bool Has(MemoryLogger memory, LogLevel level, string end) => memory.GetLogEntries().Any(e => e.LogLevel == level && e.Lines.EndsWith(end));

        [Fact]
        public void LoggingJob()
        {
            string dir = TempDir(), file = Path.Combine(dir, "app.log");
            MemoryLogger memory = new MemoryLogger();
            FileLogger fileLogger = new FileLogger(file);
            Logger logger = new Logger(memory);
            logger.Backends.Add(fileLogger);
            logger.Backends.Add(Logger.ConsoleLogger);
            TextWriter sysOut = Logger.SysOut, outWas = Console.Out, errWas = Console.Error;
            Logger defaultWas = Logger.Default;
            StringWriter console = new StringWriter();
            try
            {
                Logger.SysOut = TextWriter.Synchronized(console);
                logger.Log(LogLevel.WARNING, "disk {0}%\nnext", 91);
                Logger.Default = logger;
                Logging.Log("facade {0}", 1);
                Logging.Log(new InvalidOperationException("boom"));
                Logger.CaptureConsole(logger);
                Console.Write("part ");
                Console.WriteLine("captured");
                Console.Error.WriteLine("oops");
            }
            finally
            {
                Console.SetOut(outWas);
                Console.SetError(errWas);
                Logger.Default = defaultWas;
                Logger.SysOut = sysOut;
                fileLogger.Dispose();
            }
            Assert.True(Has(memory, LogLevel.WARNING, "[ WARNING    ] disk 91%\n    next"));
            Assert.True(Has(memory, LogLevel.INFO, "[ INFO       ] facade 1"));
            Assert.True(Has(memory, LogLevel.ERROR, "[ ERROR      ] Exception: InvalidOperationException / boom\n    "));
            Assert.True(Has(memory, LogLevel.INFO, "] part captured"));
            Assert.True(Has(memory, LogLevel.ERROR, "] oops"));
            foreach (string text in new[] { File.ReadAllText(file), console.ToString() })
            {
                Assert.Contains($"[{Environment.ProcessId}] [ WARNING    ] disk 91%\n    next\n", text);
                Assert.Contains("] part captured\n", text);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BackendsFilterAndKeep()
        {
            MemoryStream stream = new MemoryStream();
            Logger logger = new Logger(stream);
            FileLogger backend = (FileLogger)logger.Backends.Single();
            backend.MinLogLevel = LogLevel.ERROR;
            backend.MaxLogLevel = LogLevel.INFO;
            foreach (LogLevel level in new[] { LogLevel.FATAL, LogLevel.ERROR, LogLevel.WARNING, LogLevel.INFO, LogLevel.DEBUG })
                logger.Log(level, "{x}");
            backend.Log(LogLevel.ERROR, "a{0}\r\nb", 1);
            string text = Encoding.UTF8.GetString(stream.ToArray());
            Assert.Equal(new[] { "ERROR", "WARNING", "INFO" }, Regex.Matches(text, @"\[ (\w+) +\] \{x\}\n").Select(m => m.Groups[1].Value));
            Assert.EndsWith("\na1\n\nb\n", text);

            MemoryLogger memory = new MemoryLogger(3);
            foreach (LogLevel level in new[] { LogLevel.DEBUG, LogLevel.ERROR, LogLevel.INFO, LogLevel.WARNING })
                memory.Message(level, new[] { level.ToString(), "x" });
            Assert.Equal(new[] { "WARNING\nx", "INFO\nx", "ERROR\nx" }, memory.GetLogEntries().Select(e => e.Lines));
            Assert.Equal(new[] { LogLevel.WARNING, LogLevel.ERROR }, memory.GetLogEntries(LogLevel.WARNING).Select(e => e.LogLevel));

            Logger exceptions = new Logger(memory = new MemoryLogger());
            try { throw new InvalidOperationException("boom"); }
            catch (Exception e) { exceptions.Log(e); }
            MemoryLogger.LogEntry entry = memory.GetLogEntries().Single();
            Assert.Equal(LogLevel.ERROR, entry.LogLevel);
            Assert.Contains("] Exception InvalidOperationException [boom]\n        BackendsFilterAndKeep in ", entry.Lines);
        }

        [Fact]
        public void FileLoggerKeepsOneOldLog()
        {
            string dir = TempDir(), file = Path.Combine(dir, "x.log");
            File.WriteAllText(file, "previous");
            File.WriteAllText(file + ".old", "older");
            FileLogger fileLogger = new FileLogger(file);
            Assert.Equal(("previous", ""), (File.ReadAllText(file + ".old"), File.ReadAllText(file)));
            fileLogger.Dispose();
            Assert.Throws<ObjectDisposedException>(() => fileLogger.Message(LogLevel.INFO, new[] { "late" }));
            Directory.Delete(dir, true);
        }
    }
}
