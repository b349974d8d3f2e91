/*
 * Base for named version providers that read and write a version at a source path; CreateProvider
 * maps a name to an implementation.
 */
using System;
using System.IO;

namespace bralatra.build.semver.provider
{
    public abstract class Provider
    {
        public string Name { get; }
        
        public Provider(string providerName)
        {
            Name = providerName;
        }

        public abstract SemVersion GetVersion(string source);
        public abstract void SetVersion(string source, SemVersion version);

        public static Provider CreateProvider(string providerName)
        {
            if ("dotnet".Equals(providerName))
            {
                return new DotNetProvider();
            }

            // Only "dotnet" is recognized, compared case-sensitively, and any other name,
            // including null, throws.
            throw new FileNotFoundException();
        }
        
    }
}
