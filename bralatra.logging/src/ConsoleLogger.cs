/*
 * Backend that writes each received line to Logger.SysOut, the console writer Logger stored when
 * it was initialized.
 */
namespace bralatra.logging
{
    public class ConsoleLogger : LoggingBackend
    {

        public ConsoleLogger()
        {
        }

        protected override void MessageReceived(LogLevel logLevel, string[] lines)
        {
            foreach (var line in lines)
                Logger.SysOut.WriteLine(line);
        }

    }

}
