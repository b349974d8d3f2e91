using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using bralatra.build.commands;
using bralatra.logging;

namespace bralatra.build.pipeline
{
    public class ShellCommand : StageCommand
    {
        public CommandRunner CommandRunner { get; }

        public ShellCommand(string filename, params CommandRunner.Argument[] arguments) : base("SH")
        {
            CommandRunner = new CommandRunner("/bin/bash", "-c")
            {
                Throw = CRThrow.NEVER
            };

            CommandRunner.AddArguments(arguments);

        }

        public ShellCommand(string cmdline) : base("SH")
        {
            // The arguments are joined into one string that is split again by the C runtime's rules,
            // so quotes and the backslashes before them are escaped inside the outer quotes.
            CommandRunner = new CommandRunner("/bin/bash", "-c", string.Format("\"{0}\"", Regex.Replace(cmdline, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Value.Replace("\"", "\\\"")))) 
            {
                Throw = CRThrow.NEVER
            };
            
        }


        public event CommandExitedDelegate OnCommandExited;

        public override void Run(Stage stage)
        {
            MemoryStream memoryStream = new MemoryStream();

            int res = CommandRunner.Run(stage.CommandEnvironment, memoryStream);
            
            stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "command output:\n{0}", Encoding.UTF8.GetString(memoryStream.ToArray()));
            stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "command exit code: {0}", res);

            if (res != 0)
            {
                throw new Exception(string.Format("command exited with code {0} [0x{0:x}]", res));
            }
        }
    }
}
