/*
 * Provides the deploy and release stage commands, and Deploy only logs that it is unimplemented.
 * Release reads RELEASE_VERSION, REPO_REF and RELEASE_ARTEFACTS from the stage's command
 * environment. It creates a release on the job's repository at that reference unless a release
 * with the same version name exists, then uploads each artefact file as an attachment.
 */
using System;
using System.IO;
using bralatra.build.commands;
using bralatra.build.repositories;
using bralatra.build.support.dotnet;

namespace bralatra.build.pipeline
{
    public static class DeployCommand
    {

        public static void Deploy(Stage stage, params string[] arguments)
        {
            stage.CommandEnvironment.Logger.Log(StageJobLogLevel.DEBUGLOG,"stage command: deploy not yet implemented");
        }

        


        /// <summary>
        /// create a releaase for target repository
        /// </summary>
        public static void Release(Stage stage, params string[] arguments)
        {
            

            Repository repo = stage.CommandEnvironment.CIJob.Repository;
            
            if (repo != null)
            {

                // The explicit string cast yields null when the variable is unset, so a missing
                // version falls through the IsRelease check below without throwing.
                var releaseVersion = (semver.SemVersion) stage.CommandEnvironment.Get("RELEASE_VERSION");

                // Only plain releases go on from here; a prerelease such as 1.2.0-rc1, or no
                // version at all, does nothing and logs nothing.
                if (releaseVersion?.IsRelease == true)
                {
                    var giteaRelease = repo.GetRelease(releaseVersion.ToString());

                    // An existing release with the same version name ends the command, so
                    // rerunning a job neither creates a duplicate nor uploads the artefacts again.
                    if (giteaRelease != null)
                    {
                        stage.CommandEnvironment.Logger.Log(StageJobLogLevel.DEBUGLOG,$"source repository already has release {releaseVersion}");
                        return;
                    }

                    string body = "automatic release by ln.build.server";
                    
                    // create release
                    string refSha = stage.CommandEnvironment.Get("REPO_REF");

                    if (refSha == null)
                    {
                        stage.CommandEnvironment.Logger.Log(StageJobLogLevel.DEBUGLOG, "release: no source repository reference found. can't create release!");
                        return;
                    }
                    
                    
                    giteaRelease = repo.CreateRelease(releaseVersion, $"CI Release {releaseVersion.ToString()}", body, refSha);
                    
                    // create attachment
                    
                    var releaseArtefacts = stage.CommandEnvironment.Get("RELEASE_ARTEFACTS","");
                    
                    // Artefacts are a colon-separated list; empty entries are dropped.
                    foreach (var artefact in releaseArtefacts.Split(':', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each attachment is named by the file name alone, so "out/app.zip"
                        // uploads as "app.zip".
                        giteaRelease.CreateOrReplaceAttachment(artefact, Path.GetFileName(artefact));
                    }
                }

            }
            else
            {
                stage.CommandEnvironment.Logger.Log(StageJobLogLevel.DEBUGLOG, "release: no repository interface attached to CIJob");
            }
        }
    }
}
