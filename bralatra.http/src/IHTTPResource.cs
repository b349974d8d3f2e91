/*
 * Contract for anything that turns one parsed HttpRequest into an HttpResponse.
 */
namespace bralatra.http
{
    public interface IHTTPResource
    {
        HttpResponse GetResponse(HttpRequest httpRequest);
    }
}
