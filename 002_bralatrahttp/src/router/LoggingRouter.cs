using bralatra.logging;

namespace bralatra.http.router
{
    /// <summary>
    /// Passes each request on and logs method, path, remote end and status.
    /// </summary>
    public class LoggingRouter : IHttpRouter
    {
        public IHttpRouter Next { get; }
        public Logger Logger { get; }

        public LoggingRouter(IHttpRouter next) : this(next, Logger.Default) { }

        public LoggingRouter(IHttpRouter next, Logger logger)
        {
            Next = next;
            Logger = logger;
        }

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            HttpResponse httpResponse = Next.Route(routingContext, httpRequest);
            Logger.Log(LogLevel.INFO, "{0} {1} {2}:{3} {4}", httpRequest.Method, httpRequest.Path, httpRequest.RemoteEndpoint.Address, httpRequest.RemoteEndpoint.Port, httpResponse?.StatusCode.ToString() ?? "-");
            return httpResponse;
        }
    }
}
