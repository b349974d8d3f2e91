using System.Collections.Generic;

namespace bralatra.http.router
{
    public class HttpRoutingContext
    {
        /// <summary>
        /// What is left of the request path after the part a route matched: starts with "/" or is
        /// empty.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// The values captured by the :name segments of the routes matched so far.
        /// </summary>
        public Dictionary<string, string> RouteValues { get; }

        public HttpRoutingContext(string path) : this(path, new Dictionary<string, string>()) { }

        public HttpRoutingContext(string path, Dictionary<string, string> routeValues)
        {
            Path = path;
            RouteValues = routeValues;
        }
    }
}
