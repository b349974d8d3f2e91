/*
 * A DOTNET pipeline step that runs the dotnet tool with space-separated arguments. It logs the
 * captured output and fails the stage on a nonzero exit code.
 */
using bralatra.build.commands;
using bralatra.build.pipeline;
using bralatra.json;
using bralatra.logging;
using System;
using System.IO;
using System.Text;

namespace bralatra.build.commands
{
    public class DotNetCommand : StageCommand
    {
        public CommandRunner CommandRunner { get; }

        public DotNetCommand(string arguments) : base("DOTNET")
        {
            // Example: "build  -c Release" becomes three arguments, because empty pieces between
            // spaces are dropped.
            CommandRunner = new CommandRunner("dotnet", Array.ConvertAll(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries), a => (CommandRunner.Argument)a))
            {
                Throw = CRThrow.NEVER
            };
        }


        public void Analyze(Stage stage)
        {
        }

        public override void Run(Stage stage)
        {
            MemoryStream memoryStream = new MemoryStream();

            // This overload passes the same stream for stdout and stderr, so the logged text is
            // stdout followed by stderr. The runner never throws, so the check below decides.
            int res = CommandRunner.Run(stage.CommandEnvironment, memoryStream);

            stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "command output:\n{0}", Encoding.UTF8.GetString(memoryStream.ToArray()));

            if (res != 0)
            {
                throw new Exception(string.Format("dotnet exited with code {0}", res));
            }
        }
    }

}
