/*
 * Matches the remaining path of a routing context against regular expressions built from simple
 * patterns, and passes a narrowed context to the first handler that answers. Routes may be added
 * while requests are being routed, because the list is locked and copied before each routing pass.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace bralatra.http.router
{
    /// <summary>
    /// Tries its routes in the order they were added; a route whose target returns null lets the
    /// next one try. In a pattern ":name" captures one segment, and a trailing "/*" passes the rest
    /// of the path on; otherwise the whole path must match.
    /// </summary>
    public class SimpleRouter : IHttpRouter
    {
        List<SimpleRoute> routes = new List<SimpleRoute>();

        public void AddSimpleRoute(string pattern, IHttpRouter target) => AddSimpleRoute(pattern, target.Route);

        public void AddSimpleRoute(string pattern, Func<HttpRoutingContext, HttpRequest, HttpResponse> handler)
        {
            lock (routes)
                routes.Add(new SimpleRoute(pattern, handler));
        }

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            SimpleRoute[] currentRoutes;
            lock (routes)
                currentRoutes = routes.ToArray();

            foreach (SimpleRoute route in currentRoutes)
            {
                Match match = route.Regex.Match(routingContext.Path);
                if (!match.Success)
                    continue;

                // Copying keeps values captured by outer routes and leaves the caller's dictionary
                // unchanged when this handler declines. A name captured again overwrites the
                // earlier value.
                Dictionary<string, string> routeValues = new Dictionary<string, string>(routingContext.RouteValues);
                foreach (Group group in match.Groups)
                    if (group.Success && !group.Name.Equals("_rest") && !char.IsDigit(group.Name[0]))
                        routeValues[group.Name] = group.Value;

                HttpResponse httpResponse = route.Handler(new HttpRoutingContext(match.Groups["_rest"].Value, routeValues), httpRequest);
                if (httpResponse != null)
                    return httpResponse;
            }
            return null;
        }

        class SimpleRoute
        {
            public Regex Regex { get; }
            public Func<HttpRoutingContext, HttpRequest, HttpResponse> Handler { get; }

            public SimpleRoute(string pattern, Func<HttpRoutingContext, HttpRequest, HttpResponse> handler)
            {
                bool passesRest = pattern.EndsWith("/*");
                string regex = Regex.Replace(Regex.Escape(passesRest ? pattern.Substring(0, pattern.Length - 2) : pattern), ":([A-Za-z_][A-Za-z0-9_]*)", "(?<$1>[^/]+)");
                Regex = new Regex("^" + regex + (passesRest ? "(?<_rest>/.*)?$" : "$"));
                Handler = handler;
            }
        }
    }
}
