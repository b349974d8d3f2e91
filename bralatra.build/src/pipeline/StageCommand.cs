/*
 * Base class for pipeline commands, with a static registry that maps a keyword to a factory.
 * Create splits a command line into its keyword and the remaining text, then hands that text to
 * the matching factory. Subclasses implement Run against the stage that owns them.
 */
using System;
using System.Collections.Generic;

using bralatra.build.commands;
using bralatra.json;

namespace bralatra.build.pipeline
{
    public abstract class StageCommand
    {
        static Dictionary<string, Func<string, StageCommand>> commandFactories = new Dictionary<string, Func<string, StageCommand>>();
        static StageCommand()
        {
            commandFactories.Add("SH", (string args) => new ShellCommand(args));
            commandFactories.Add("DOTNET", (string args) => new DotNetCommand(args));
            // GITEA is registered with the same factory as DOTNET and produces a DotNetCommand.
            commandFactories.Add("GITEA", (string args) => new DotNetCommand(args));
            commandFactories.Add("RELEASE", (string args) => new ReleaseCommand(args));
        }

        public abstract void Run(Stage stage);
        public string Name { get; }
        
        public StageCommand(string name)
        {
            Name = name;
        }

        public static StageCommand Create(string cmdline)
        {
            // The line is split at the first space or tab. Example: "SH echo hi" gives keyword
            // "SH" and text "echo hi". The keyword match is case-sensitive. A known keyword with
            // no text after it makes cmdseq[1] throw IndexOutOfRangeException.
            string[] cmdseq = cmdline.Split(new char[] {' ', '\t'}, 2);

            if (commandFactories.TryGetValue(cmdseq[0], out Func<string, StageCommand> func))
                return func.Invoke(cmdseq[1]);
            throw new Exception(string.Format("can't find factory for command keyword '{0}'", cmdseq[0]));
        }


    }
}
