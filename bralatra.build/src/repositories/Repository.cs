/*
 * Contract each source host implements: clone a job's sources, report its build state, and look up
 * releases by tag or ID.
 */
using bralatra.logging;

namespace bralatra.build.repositories
{
    public abstract class Repository
    {
        public abstract void CloneSources(CIJob job);
        public abstract void UpdateBuildState(CIJob job);

        public abstract Release[] GetReleases();
        public abstract Release GetRelease(string tagName);
        public abstract Release GetRelease(int id);
    }
}
