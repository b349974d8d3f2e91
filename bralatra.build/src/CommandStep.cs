/*
 * Pipeline step that runs one external command with the job's environment and writes its output to
 * the step's log stream. It raises OnCommandExited with the exit code, then returns that code.
 */
using System;
using bralatra.build.commands;

namespace bralatra.build
{
    public class CommandStep : PipeLine.Step
    {        
        public CommandRunner CommandRunner { get; }

        public event CommandExitedDelegate OnCommandExited;

        public CommandStep(string stepName, string filename, params CommandRunner.Argument[] arguments)
            : base(stepName)
        {
            CommandRunner = new CommandRunner(filename, arguments);
        }

        public override int Run(CIJob job)
        {
            int exitCode = CommandRunner.Run(job.Environment, job.GetLogStream(DefaultLogFileName));
            OnCommandExited?.Invoke(this, job, exitCode);
            return exitCode;
        }
    }
}
