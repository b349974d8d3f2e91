/*
 * Wraps another router and writes one INFO line per request once the inner router has answered.
 */
using bralatra.logging;

namespace bralatra.http.router
{
    /// <summary>
    /// Passes each request on and logs method, path, remote end and status.
    /// </summary>
    public class LoggingRouter : IHttpRouter
    {
        IHttpRouter next;
        Logger logger;

        public LoggingRouter(IHttpRouter next) : this(next, Logger.Default) { }

        public LoggingRouter(IHttpRouter next, Logger logger)
        {
            this.next = next;
            this.logger = logger;
        }

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            HttpResponse httpResponse = next.Route(routingContext, httpRequest);
            // Logs after routing so the status is known. "-" means the inner router gave null,
            // which HTTPServer.Route answers with 404. An exception from the inner router skips
            // the line.
            logger.Log(LogLevel.INFO, "{0} {1} {2}:{3} {4}", httpRequest.Method, httpRequest.Path, httpRequest.RemoteEndpoint.Address, httpRequest.RemoteEndpoint.Port, httpResponse?.StatusCode.ToString() ?? "-");
            return httpResponse;
        }
    }
}
