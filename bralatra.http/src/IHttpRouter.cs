/*
 * Contract for dispatching a request to a response within a given routing context.
 */
namespace bralatra.http
{
    using bralatra.http.router;

    public interface IHttpRouter
    {
        HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest);
    }
}
