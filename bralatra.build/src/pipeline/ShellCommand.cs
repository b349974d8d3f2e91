/*
 * An SH pipeline step that runs a command through /bin/bash, either as a script file with
 * arguments or as a command line passed with -c. The output is logged and a nonzero exit code
 * fails the stage.
 */
using System;
using System.IO;
using System.Text;

using bralatra.build.commands;
using bralatra.logging;

namespace bralatra.build.pipeline
{
    public class ShellCommand : StageCommand
    {
        public CommandRunner CommandRunner { get; }

        public ShellCommand(string filename, params CommandRunner.Argument[] arguments) : base("SH")
        {
            CommandRunner = new CommandRunner("/bin/bash", filename)
            {
                Throw = CRThrow.NEVER
            };

            CommandRunner.AddArguments(arguments);

        }

        public ShellCommand(string cmdline) : base("SH")
        {
            // The whole remainder of the pipeline line is a single -c argument, so bash handles
            // quoting, pipes and variable expansion.
            CommandRunner = new CommandRunner("/bin/bash", "-c", cmdline) 
            {
                Throw = CRThrow.NEVER
            };
            
        }


        public event CommandExitedDelegate OnCommandExited;

        public override void Run(Stage stage)
        {
            MemoryStream memoryStream = new MemoryStream();

            // The same stream receives stdout and then stderr.
            int res = CommandRunner.Run(stage.CommandEnvironment, memoryStream);
            
            stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "command output:\n{0}", Encoding.UTF8.GetString(memoryStream.ToArray()));
            stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "command exit code: {0}", res);

            if (res != 0)
            {
                // Example: exit code 127 gives "command exited with code 127 [0x7f]".
                throw new Exception(string.Format("command exited with code {0} [0x{0:x}]", res));
            }
        }
    }
}
