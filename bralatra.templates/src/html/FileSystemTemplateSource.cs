/*
 * Serves template documents from files below a base directory, caching each parsed document under
 * the path string it was requested with. A cached document is parsed again when the file's last
 * write time no longer matches the version stored with it, and dropped when the file is gone.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace bralatra.templates.html {
	public class FileSystemTemplateSource : ITemplateSource {
	
		public string BasePath { get; }
		/// <summary>
		/// Default for the one-argument lookup; false unless set by the two-argument constructor.
		/// </summary>
		public bool Throws { get; }
		
		public FileSystemTemplateSource(string path, bool throws) : this(path) {
			Throws = throws;
		}
		
		public FileSystemTemplateSource(string path) {
			if (!Directory.Exists(path))
				throw new FileNotFoundException();
				
			BasePath = path;
		}
		
		private Dictionary<string, TemplateDocument> templateDocuments = new Dictionary<string, TemplateDocument>();
		
		public TemplateDocument GetTemplateByPath(string path) => GetTemplateByPath(path, Throws);
		/// <summary>
		/// A missing file, or a path resolving outside the base directory, removes any cached entry
		/// and then throws FileNotFoundException when _throw is set or returns null. The key is the
		/// path as given, so "a.html" and "./a.html" are cached separately.
		/// </summary>
		public TemplateDocument GetTemplateByPath(string path, bool _throw) {
			var fullFileName = ResolvePath(path);
			if (fullFileName == null || !File.Exists(fullFileName)) {
				
				if (templateDocuments.ContainsKey(path))
					templateDocuments.Remove(path);
				
				if (_throw)
					throw new FileNotFoundException();
				return null;
			}
			
			
			TemplateDocument templateDocument;
			
			if (!templateDocuments.TryGetValue(path, out templateDocument)) {
				templateDocument = ReadTemplateDocument(path);
				// Set it to index object
				templateDocuments[path] = templateDocument;
			} else {
				// Compared for inequality rather than order, so a file whose time moves backwards
				// is also reloaded.
				if (File.GetLastWriteTime(fullFileName).Ticks != templateDocument.TemplateVersion) {
					templateDocument = ReadTemplateDocument(path);
					// Set it to index object
					templateDocuments[path] = templateDocument;
				}
			}
			
			return templateDocument;
		}
		
		/// <summary>
		/// Returns the full path only if it lies under the base directory, which first gets a
		/// trailing separator so that "/t" does not accept "/tx/a"; e.g. base "/t" with "../x"
		/// gives "/x", which does not start with "/t/", so null.
		/// </summary>
		private string ResolvePath(string path) {
			var baseFull = Path.GetFullPath(BasePath);
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				baseFull += Path.DirectorySeparatorChar;
			var fullFileName = Path.GetFullPath(Path.Combine(baseFull, path));
			return fullFileName.StartsWith(baseFull, StringComparison.Ordinal) ? fullFileName : null;
		}
		
		private TemplateDocument ReadTemplateDocument(string path) {
			var fullFileName = ResolvePath(path);
			if (fullFileName == null)
				throw new FileNotFoundException();
			
			var reader = new TemplateReader();
			using (var streamReader = new StreamReader(fullFileName)) {
				reader.Read(streamReader);
			}
			
			// The local last write time in ticks becomes the version compared on later lookups.
			reader.TemplateDocument.TemplateVersion = File.GetLastWriteTime(fullFileName).Ticks;
			
			return reader.TemplateDocument;
		}

	}
}
