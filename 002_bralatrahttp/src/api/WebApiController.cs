using bralatra.http.router;

namespace bralatra.http.api
{
    // SKELETON (to be implemented): finds its [GET]/[POST] methods and binds their parameters.
    public abstract class WebApiController : IHttpRouter
    {
        public virtual HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest) => null;
    }
}
