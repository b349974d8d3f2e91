/*
 * Runs a stage's arguments as one bash script in the stage's command environment. It logs the
 * captured output and the exit code to the job log, then fails the stage with an exception on any
 * nonzero exit.
 */
using System;
using System.IO;
using System.Text;
using bralatra.build.commands;

namespace bralatra.build.pipeline
{
    public static class CoreCommands
    {
        
        public static void ShellCommand(Stage stage,params string[] arguments)
        {
            // Arguments are joined with spaces into one bash -c script.
            var shellCMD = new CommandRunner(@"/bin/bash", "-c", String.Join(' ', arguments));
            shellCMD.Throw = CRThrow.NEVER;
            
            var msOutput = new MemoryStream();
            var exitCode = shellCMD.Run(stage.CommandEnvironment, msOutput);

            stage.CommandEnvironment.Logger.Log(StageJobLogLevel.JOBLOG, "command output:\n{0}", Encoding.UTF8.GetString(msOutput.ToArray()));
            stage.CommandEnvironment.Logger.Log(StageJobLogLevel.JOBLOG, "command exit code: {0}", exitCode);
            
            
            if (exitCode != 0)
            {
                // The exit code is shown in both decimal and hex, so 127 gives "code 127 [0x7f]".
                throw new Exception($"command exited with code {exitCode} [0x{exitCode:x}]");
            }
        }
        
    }
}
