/*
 * Version provider for .NET project files. It reads and writes the text of the first
 * Project/PropertyGroup/Version element, parsing and formatting it through SemVersion, and saves
 * the whole document back to the same path.
 */
using System;
using System.Xml;
using bralatra.build.support.dotnet;

namespace bralatra.build.semver.provider
{
    public class DotNetProvider : Provider
    {
        public DotNetProvider() : base("dotnet")
        {
        }

        public override SemVersion GetVersion(string source)
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(source);
            // A project file without that element fails with NullReferenceException before any
            // parsing happens.
            return SemVersion.Parse(csprojDocument.SelectSingleNode("Project/PropertyGroup/Version").InnerText);
        }

        public override void SetVersion(string source, SemVersion version)
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(source);
            csprojDocument.SelectSingleNode("Project/PropertyGroup/Version").InnerText = version.ToString();
            csprojDocument.Save(source);
        }
    }
}
