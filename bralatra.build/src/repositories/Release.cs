/*
 * Describes one release of a repository: its tag, draft and pre-release flags, and text.
 * Attachments are listed and uploaded through methods each repository type provides.
 */
using System;

using bralatra.json;

namespace bralatra.build.repositories
{
    public abstract class Release
    {
        public abstract Repository Repository { get; }
        
        /// <summary>
        /// Starts at -1 until a value is assigned.
        /// </summary>
        public int Id { get; set; } = -1;
        public string Name { get; set; }
        public string TagName { get; set; }
        public bool IsDraft { get; set; }
        public bool IsPreRelease { get; set; }
        public string Body { get; set; }

        public abstract Attachement[] GetAttachements();
        public abstract void AddAttachement( string localPath, string remoteFilename );

        protected Release()
        {
         
        }

        public class Attachement
        {
            public Release Release { get; set; }
            public int Id { get; set; } = -1;
            public string Name { get; set; }
            public Guid UUID { get; set; }            
            public string DownloadURL { get; set; }
           
            /// <summary>
            /// Each attachment keeps a reference to the release it belongs to.
            /// </summary>
            public Attachement(Release release)
            {
                this.Release = release;
            }
        }
    }
}
