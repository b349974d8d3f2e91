/*
 * Implements IHttpRouter and holds the CRUDObjectContainer passed to its constructor behind a
 * read-only property.
 */
using System;
using bralatra.http.router;

namespace bralatra.http.rest
{
    public class RestAPIAdapter : IHttpRouter
    {

        public CRUDObjectContainer ObjectContainer { get; }

        public RestAPIAdapter(CRUDObjectContainer objectContainer)
        {
            ObjectContainer = objectContainer;
        }

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            throw new NotImplementedException();
        }
    }
}
