/*
 * Reads and edits properties of the one project file named by FileName. Each method loads the file
 * fresh, so it sees changes made by other code, and SetVersion saves the whole document back.
 * Missing properties fall back to defaults, except Version.
 */
using System;
using System.IO;
using System.Xml;
using bralatra.build.semver;

namespace bralatra.build.support.dotnet
{
    public class CSProjHelper
    {

        public string FileName { get; set; }

        public CSProjHelper(string filename)
        {
            this.FileName = filename;
        }

        public string GetName()
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(FileName);

            // The unprefixed XPath matches only elements in no XML namespace and returns the first
            // match in document order across PropertyGroups. With no AssemblyName,
            // "src/App.csproj" yields "App".
            return csprojDocument.SelectSingleNode("Project/PropertyGroup/AssemblyName")?.InnerText
                   ?? Path.GetFileNameWithoutExtension(FileName);
        }

        public SemVersion GetVersion()
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(FileName);
            return SemVersion.Parse(csprojDocument.SelectSingleNode("Project/PropertyGroup/Version").InnerText);
        }

        public void SetVersion(SemVersion version)
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(FileName);
            csprojDocument.SelectSingleNode("Project/PropertyGroup/Version").InnerText = version.ToString();
            csprojDocument.Save(FileName);
        }
        
        
        public bool IsPackable()
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(FileName);
            
            // A missing IsPackable counts as packable. bool.Parse accepts only true or false, in
            // any letter case, and throws on any other text.
            return bool.Parse(csprojDocument.SelectSingleNode("Project/PropertyGroup/IsPackable")?.InnerText ?? "true");
        }
        
        public string GetOutputType()
        {
            XmlDocument csprojDocument = new XmlDocument();
            csprojDocument.Load(FileName);
            
            return csprojDocument.SelectSingleNode("Project/PropertyGroup/OutputType")?.InnerText ?? "Library";
        }
    }
}
