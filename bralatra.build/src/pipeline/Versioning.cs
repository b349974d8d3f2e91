/*
 * Reads and writes a project's semantic version through a named provider, resolving each source
 * path against the job's working directory. The JSON form supplies the provider name and an
 * optional source list. GetCurrentVersion reads only the first source, while SetVersion writes the
 * same version to every source.
 */
using System.IO;
using System.Linq;
using bralatra.json;

namespace bralatra.build.pipeline
{
    public class Versioning
    {
        public string ProviderName { get; set; }

        public string[] Sources { get; set; }

        public semver.provider.Provider Provider { get;  }

        /// <summary>
        /// Leaves Provider null, because only the other constructors can set it.
        /// </summary>
        public Versioning()
        {
            
        }
        
        public Versioning(JSONObject jsonVersioning)
        {
            ProviderName = jsonVersioning["provider"].ToNative().ToString();
            if (jsonVersioning.ContainsKey("sources"))
            {
                Sources = jsonVersioning["sources"].Children.Select(s => s.ToNative().ToString()).ToArray();
            }
            
            Provider = semver.provider.Provider.CreateProvider(ProviderName);
        }

        public Versioning(string providerName)
        {
            this.ProviderName = providerName;
            this.Provider = semver.provider.Provider.CreateProvider(ProviderName);
        }

        /// <summary>
        /// Requires Sources to be set and non-empty; it stays null when the JSON has no "sources"
        /// key.
        /// </summary>
        public semver.SemVersion  GetCurrentVersion(CIJob job)
        {
            return GetVersion(job,Sources[0]);
        }

        public semver.SemVersion GetVersion(CIJob job,string source)
        {
            // With no job the source is used as given, and an absolute source replaces the working
            // directory, as Path.Combine does.
            var path = Path.Combine(job?.WorkingDirectory ?? "",source);
            return Provider.GetVersion(path);
        }

        public void SetVersion(CIJob job, semver.SemVersion version)
        {
            foreach (var source in Sources)
            {
                SetVersion(job, source, version);
            }
        }

        public void SetVersion(CIJob job,string source, semver.SemVersion version)
        {
            var path = Path.Combine(job?.WorkingDirectory ?? "",source);
            Provider.SetVersion(path, version);
        }
    }
}
