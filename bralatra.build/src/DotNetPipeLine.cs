/*
 * Pipeline for .NET projects that runs dotnet restore, clean, build, test and pack, then pushes
 * packages. It applies when the working directory holds a .sln or .csproj file at its top level.
 * The logs of the build and pack steps are scanned for created package paths, which are added to
 * DOTNET_PACKAGES. The push step then reads that variable and pushes each package.
 */
using System;
using bralatra.type;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using bralatra.logging;
using bralatra.build.commands;

namespace bralatra.build
{
    public class DotNetPipeLine : PipeLine
    {
        /// <summary>
        /// Steps run in the order added, and PipeLine.Run stops at the first nonzero exit, so a
        /// failed build skips test, pack and push.
        /// </summary>
        public DotNetPipeLine()
        {
            AddStep(new RestoreStep());
            AddStep(new CleanStep());
            var buildStep = new BuildStep();
            buildStep.OnCommandExited += FilterPackageFilenames;
            AddStep(buildStep);
            AddStep(new TestStep());
            
            var packStep = new PackStep();
            packStep.OnCommandExited += FilterPackageFilenames;

            AddStep(packStep);
            AddStep(new PublishStep());            
        }

        public override bool DetectValidity(CIJob job)
        {
            // Only the top level is searched, so a .csproj that exists only in a subfolder does
            // not match.
            if (Directory.GetFileSystemEntries(job.WorkingDirectory, "*.sln").Length > 0)
                return true;

            if (Directory.GetFileSystemEntries(job.WorkingDirectory, "*.csproj").Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Matches per line, since . excludes newlines. Group 2 is the text between the quotes,
        /// e.g. "Successfully created package '/o/Foo.1.0.0.nupkg'." yields /o/Foo.1.0.0.nupkg.
        /// </summary>
        static Regex regexPackages = new Regex(@".*(Successfully created package '(.*)').*");        

        private void FilterPackageFilenames(CommandStep commandStep, CIJob job, int exitCode)
        {
            Stream logStream = job.GetLogStream(commandStep.DefaultLogFileName);
            // Rewound so the whole step log is read from its first byte.
            logStream.Position = 0;

            job.Logger.Log(LogLevel.NOTICE, "filterPackageFilenames(): started");
            
            string logContent = Encoding.UTF8.GetString(logStream.ReadToEnd());
            MatchCollection packageMatches = regexPackages.Matches(logContent);

            foreach (Match packageMatch in packageMatches)
            {
                Logging.Log(LogLevel.NOTICE, "filterPackageFilenames(): {0}", packageMatch.Groups[2].Value);
                // Each match extends DOTNET_PACKAGES, and PublishStep later splits that variable
                // on ':'.
                job.Environment.Extend("DOTNET_PACKAGES", packageMatch.Groups[2].Value);
            }
        }

        class RestoreStep : CommandStep
        {
            public RestoreStep()
                : base("restore", "dotnet", "restore")
            {
            }
        }

        class CleanStep : CommandStep
        {
            public CleanStep()
                : base("clean", "dotnet", "clean")
            {
            }
        }

        class TestStep : CommandStep
        {
            public TestStep()
                : base("test", "dotnet", "test")
            {
            }
        }

        class BuildStep : CommandStep
        {            
            public BuildStep()
                : base("build", "dotnet", "build")
            {
            }
        }

        class PackStep : CommandStep
        {            
            public PackStep()
                : base("pack", "dotnet", "pack")
            {               
            }
        }

        class PublishStep : CommandStep
        {
            CommandRunner.Argument FileName { get; } = new CommandRunner.Argument(null);
            /// <summary>
            /// The key and source values come from the NUGET_APIKEY and NUGET_SOURCE variables,
            /// read through the environment passed to each lambda.
            /// </summary>
            CommandRunner.Option NugetApiKey { get; } = new CommandRunner.Option("-k", (e) => e.Get("NUGET_APIKEY"), true);
            CommandRunner.Option NugetSource { get; } = new CommandRunner.Option("-s", (e) => e.Get("NUGET_SOURCE"));

            public PublishStep()
                : base("push", "dotnet", "nuget", "push")
            {
                CommandRunner.AddArguments(FileName, NugetApiKey, NugetSource);
            }

            /// <summary>
            /// Pushes every package even after one fails, and returns -1 if any push failed. With
            /// no packages it pushes nothing and returns 0. E.g. a:b:c with b failing pushes all
            /// three and returns -1.
            /// </summary>
            public override int Run(CIJob job)
            {
                bool success = true;

                foreach (string fileName in job.GetVariable("DOTNET_PACKAGES", "").Split(':', StringSplitOptions.RemoveEmptyEntries))
                {                    
                    // The shared argument is overwritten on each pass, so each push command uses
                    // the current file name.
                    FileName.SetValue(fileName);
                    if (base.Run(job) != 0)
                    {
                        success = false;
                    }
                }

                if (!success)
                    return -1;

                return 0;
            }
        }
    }
}
