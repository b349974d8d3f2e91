/*
 * Maps the remaining request path to a file under a root folder. It answers with the file's bytes
 * and a Content-Type chosen from the file's extension, and it copies the whole file into memory
 * before answering.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace bralatra.http.router
{
    /// <summary>
    /// Serves the files below its root folder, and a folder's index file where one was added; gives
    /// null for anything else, and never a file outside the root.
    /// </summary>
    public class StaticRouter : IHttpRouter
    {
        string rootDirectory;

        List<string> indexNames = new List<string>();

        static Dictionary<string, string> contentTypes = new Dictionary<string, string>()
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "text/javascript" },
            { ".json", "application/json" }, { ".txt", "text/plain" }, { ".log", "text/plain" }, { ".xml", "application/xml" },
            { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".ico", "image/x-icon" },
        };

        public StaticRouter(string rootDirectory)
        {
            // The root is made absolute and has no trailing separator, so the prefix check in
            // Route compares paths in the same form.
            this.rootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        }

        public void AddIndex(string fileName) => indexNames.Add(fileName);

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            string filePath = Path.GetFullPath(Path.Combine(rootDirectory, routingContext.Path.TrimStart('/')));
            // Adding the separator keeps a sibling such as "/srv/www2" from passing as inside
            // "/srv/www"; GetFullPath has already resolved any ".." segments.
            if (!filePath.StartsWith(rootDirectory + Path.DirectorySeparatorChar) && !filePath.Equals(rootDirectory))
                return null;
            if (Directory.Exists(filePath))
                filePath = indexNames.Select(indexName => Path.Combine(filePath, indexName)).FirstOrDefault(File.Exists);
            if (filePath == null || !File.Exists(filePath))
                return null;

            HttpResponse httpResponse = new HttpResponse(httpRequest);
            // The extension is lower-cased, so ".PNG" maps like ".png"; an unknown extension gets
            // application/octet-stream.
            httpResponse.SetHeader("Content-Type", contentTypes.GetValueOrDefault(Path.GetExtension(filePath).ToLower(), "application/octet-stream"));
            using (FileStream fileStream = File.OpenRead(filePath))
                fileStream.CopyTo(httpResponse.ContentStream);
            return httpResponse;
        }
    }
}
