/*
 * Accepts connections on the endpoints it was given, reads requests from each connection one after
 * another, routes each request and writes back the response. All connection threads share one
 * router and call it without a lock. A connection ends in four cases: no further request arrives,
 * the response is a WebSocket, a send fails with an IOException, or the client asked to close.
 * Start binds only the endpoints added before it is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using bralatra.type;
using bralatra.logging;
using bralatra.http.connections;
using bralatra.http.exceptions;
using bralatra.http.listener;
using bralatra.http.router;
using bralatra.http.websocket;

namespace bralatra.http
{
    public class HTTPServer
    {
        /// <summary>
        /// Called from every connection thread at once, with no lock around it.
        /// </summary>
        IHttpRouter router;

        /// <summary>
        /// Filled by AddEndpoint and read once by Start, so an endpoint added after Start is not
        /// bound by that call.
        /// </summary>
        List<Endpoint> endpoints = new List<Endpoint>();

        public HTTPServer(IHttpRouter router)
        {
            this.router = router;
        }

        /// <summary>
        /// Only records the endpoint; Start binds it.
        /// </summary>
        public void AddEndpoint(Endpoint endpoint) => endpoints.Add(endpoint);

        /// <summary>
        /// Binds every endpoint and returns; each listener accepts on its own thread, and each
        /// connection is served on its own thread.
        /// </summary>
        public void Start()
        {
            foreach (Endpoint endpoint in endpoints)
            {
                Listener listener = new HttpListener(endpoint);
                listener.Open();
                // The listener is a new local on each pass, so each lambda captures its own
                // listener.
                new Thread(() => Accept(listener)).Start();
            }
        }

        /// <summary>
        /// A failure is logged and stops accepting on this listener only; the other listeners keep
        /// their own threads.
        /// </summary>
        void Accept(Listener listener)
        {
            try
            {
                listener.AcceptMany((connection) => new Thread(() => Serve(connection)).Start());
            }
            catch (Exception e)
            {
                Logging.Log(e);
            }
        }

        void Serve(Connection connection)
        {
            using (connection)
            {
                HttpRequest httpRequest;
                // A null from ReadRequest ends the loop, and the using block then disposes the
                // connection.
                while ((httpRequest = connection.ReadRequest(this)) != null)
                {
                    HttpResponse httpResponse = Route(httpRequest);
                    // The WebSocket response writes its own handshake and then keeps the stream,
                    // so returning here stops the loop from reading frames as requests.
                    if (httpResponse is WebSocketResponse webSocketResponse)
                    {
                        webSocketResponse.Run(connection.GetStream());
                        return;
                    }
                    try
                    {
                        // A client that left during the send ends the connection without logging;
                        // other exception types are not caught here.
                        connection.SendResponse(httpResponse);
                    }
                    catch (System.IO.IOException)
                    {
                        return;
                    }
                    // Keeps the connection open for more requests unless the client sent
                    // Connection: close, compared without regard to case.
                    if ("close".Equals(httpRequest.GetRequestHeader("Connection"), StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }
        }

        /// <summary>
        /// No router's answer gives 404, an HttpException its own status, any other exception 500.
        /// </summary>
        HttpResponse Route(HttpRequest httpRequest)
        {
            HttpResponse httpResponse;
            try
            {
                // Routing always starts from the full request path with no route values.
                httpResponse = router.Route(new HttpRoutingContext(httpRequest.Path), httpRequest) ?? new HttpResponse(httpRequest) { StatusCode = 404 };
            }
            catch (HttpException e)
            {
                httpResponse = new HttpResponse(httpRequest) { StatusCode = e.StatusCode }.Content(e.Message);
            }
            catch (Exception e)
            {
                Logging.Log(e);
                httpResponse = new HttpResponse(httpRequest) { StatusCode = 500 };
            }
            // Responses built by helpers such as OK() carry no request, so the request is attached
            // here.
            if (httpResponse.HttpRequest == null)
                httpResponse.HttpRequest = httpRequest;
            return httpResponse;
        }
    }
}
