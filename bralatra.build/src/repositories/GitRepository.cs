/*
 * Clones a Git repository into the job's working directory with git clone, optionally checks out
 * REPO_REF, and throws if either command exits nonzero.
 */
using System;
using System.IO;

using bralatra.logging;
using bralatra.build.commands;

namespace bralatra.build.repositories
{
    public abstract class GitRepository : Repository
    {
        public string CloneURL { get; }

        public GitRepository(string cloneUrl)
        {
            CloneURL = cloneUrl;
        }

        public override void CloneSources(CIJob job)
        {
            job.Logger.Log("{0}: cloning repository to {1}", GetType().Name, job.WorkingDirectory);

            // git clone creates the target folder itself, so it runs from the temp folder, which
            // already exists.
            job.Environment.WorkingDirectory = Path.GetTempPath();

            bool cloneResult = new CommandRunner("git",
                "clone",
                CloneURL,
                job.WorkingDirectory)
            .Run(job.Environment) == 0;

            // From here on, commands run inside the clone, including the checkout below.
            job.Environment.WorkingDirectory = job.WorkingDirectory;

            // A checkout is attempted only after a successful clone and only when a REPO_REF is
            // set.
            if (cloneResult && job.ContainsVariable("REPO_REF"))
            {
                cloneResult = new CommandRunner("git",
                    "checkout",
                    job.GetVariable("REPO_REF"))
                .Run(job.Environment) == 0;
            }

            if (cloneResult == false)
            {
                throw new Exception("clone failed");
            }
        }
    }
}
