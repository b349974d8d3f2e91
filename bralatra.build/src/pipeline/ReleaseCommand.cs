/*
 * A RELEASE pipeline step that uploads files as attachments to a repository release. It acts only
 * when the job was triggered by a release event, and other events are logged and skipped. The
 * release is found by the RELEASE_ID variable on the job's repository. Each file path is resolved
 * against the stage's working directory.
 */
using System;
using System.IO;
using bralatra.build.commands;
using bralatra.build.repositories;
using bralatra.logging;

namespace bralatra.build.pipeline
{
    public class ReleaseCommand : StageCommand
    {
        public string[] Arguments { get; }

        public ReleaseCommand(string args) : base("RELEASE")
        {
            // Split() with no arguments splits on whitespace. Each item is either "path" or
            // "path=attachmentName".
            Arguments = args.Split();
        }

        public override void Run(Stage stage)
        {
            // REPO_EVENT and RELEASE_ID come from the job variables set by the webhook handler.
            if (stage.CommandEnvironment.Get("REPO_EVENT","").Equals("release"))
            {

                Repository repo = stage.CommandEnvironment.CIJob?.Repository;
                if (repo != default)
                {
                    // int.Parse throws if RELEASE_ID is missing or not numeric.
                    Release release = repo.GetRelease(int.Parse(stage.CommandEnvironment.Get("RELEASE_ID")));
                    foreach (string argument in Arguments)
                    {
                        string filename;
                        string attachmentName;

                        // The item is split at the first '='. Example: "bin/app.zip=app-linux.zip"
                        // uploads <workdir>/bin/app.zip as "app-linux.zip". Plain "bin/app.zip" is
                        // uploaded as "app.zip".
                        int p = argument.IndexOf('=');

                        if (p == -1)
                        {
                            filename = Path.Combine(stage.CommandEnvironment.WorkingDirectory, argument);
                            attachmentName = Path.GetFileName(argument);
                        }
                        else
                        {
                            filename = Path.Combine(stage.CommandEnvironment.WorkingDirectory, argument.Substring(0, p));
                            attachmentName = argument.Substring(p + 1);
                        }

                        stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "Adding {0} to release as {1}", filename, attachmentName);
                        release.AddAttachement(filename, attachmentName);
                    }
                }
                else
                {
                    stage.CommandEnvironment.Logger.Log(LogLevel.ERROR, "RELEASE: no repository interface found!");
                    throw new Exception("Respository needed!");
                }
            }
            else
            {
                stage.CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "RELEASE: build is no release build. Ignoring.");
                
            }
            
        }
    }
}
