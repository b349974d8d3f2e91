using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WebSocketState = bralatra.http.websocket.WebSocketState;
using Xunit;
using bralatra.type;
using bralatra.http;
using bralatra.http.api;
using bralatra.http.api.attributes;
using bralatra.http.exceptions;
using bralatra.http.router;
using bralatra.http.websocket;

namespace bralatra.tests
{
    public class HttpApiTests
    {
        class ItemController : WebApiController
        {
            /// <summary>
            /// The content is tag followed by id, so "/items/42?tag=x" gives "x42". The test
            /// expects 400 for a non-numeric id such as "abc", since id is a ushort, and 400 when
            /// tag is missing.
            /// </summary>
            [GET("/items/:id")]
            HttpResponse GetItem(ushort id, string tag) => HttpResponse.OK().Content(tag + id);

            /// <summary>
            /// The int result comes back as JSON. For name "abc" and count 2 it is 3 + 2 = "5".
            /// </summary>
            [POST("/items")]
            public int PostItem(string name, int count) => name.Length + count;

            /// <summary>
            /// The status comes from the route value, so "/fail/409" is expected to answer 409.
            /// </summary>
            [GET("/fail/:code")]
            public int Fail(int code) => throw new HttpException(code, "failed");

            /// <summary>
            /// Returning a WebSocketResponse as the HttpResponse is what lets "/api/socket"
            /// complete the WebSocket handshake in the test.
            /// </summary>
            [GET("/socket")]
            HttpResponse OpenSocket(HttpRequest httpRequest) => new EchoSocket();
        }

        class OtherController : WebApiController
        {
            [GET("/other")]
            public string[] GetOther() => new[] { "a", "b" };
        }

        /// <summary>
        /// These are shared between the server-side socket handler and the test. They are static
        /// because EchoSocket is created inside the controller, not by the test.
        /// </summary>
        static List<WebSocketState> states = new List<WebSocketState>();
        static ManualResetEventSlim closed = new ManualResetEventSlim();

        class EchoSocket : WebSocketResponse
        {
            /// <summary>
            /// Each state change is recorded in order, and CLOSED also releases the test waiting on
            /// closed.
            /// </summary>
            public EchoSocket() => OnWebSocketStateChanged += (sender, newState) =>
            {
                states.Add(newState);
                if (newState == WebSocketState.CLOSED)
                    closed.Set();
            };

            public override void Received(string textMessage)
            {
                base.Received(textMessage);
                // The reply is sent from a new thread, so Received returns without waiting for
                // Send to finish.
                new Thread(() => Send("echo " + textMessage)).Start();
            }
        }

        [Fact]
        public void ControllersAndWebSocketAreServed()
        {
            SimpleRouter router = new SimpleRouter();
            router.AddSimpleRoute("/api/*", new ItemController());
            // Both controllers share one pattern. "/api/other" still reaches OtherController, and
            // a POST to it is expected to give 404 because only GET is declared.
            router.AddSimpleRoute("/api/*", new OtherController());
            HTTPServer server = new HTTPServer(router);
            server.AddEndpoint(new Endpoint(IPv6.Parse("127.0.0.1"), 17345));
            server.Start();
            using (HttpClient client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:17345"), Timeout = TimeSpan.FromSeconds(10) })
            {
                (int, string, string) Send(HttpMethod method, string path, HttpContent content = null)
                {
                    HttpResponseMessage response = client.Send(new HttpRequestMessage(method, path) { Content = content });
                    // ContentType is read with ?. because a response such as a 404 may carry no
                    // content type.
                    return ((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, response.Content.ReadAsStringAsync().Result);
                }

                Assert.Equal((200, "text/plain", "x42"), Send(HttpMethod.Get, "/api/items/42?tag=x"));
                Assert.Equal(400, Send(HttpMethod.Get, "/api/items/abc?tag=x").Item1);
                Assert.Equal(400, Send(HttpMethod.Get, "/api/items/42").Item1);
                Assert.Equal((200, "application/json", "5"), Send(HttpMethod.Post, "/api/items", new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "abc" }, { "count", "2" } })));
                Assert.Equal((200, "application/json", "7"), Send(HttpMethod.Post, "/api/items", new StringContent("{\"name\":\"ab\",\"count\":5}", Encoding.UTF8, "application/json")));
                Assert.Equal(409, Send(HttpMethod.Get, "/api/fail/409").Item1);
                Assert.Equal((200, "application/json", "[\"a\",\"b\"]"), Send(HttpMethod.Get, "/api/other"));
                Assert.Equal(404, Send(HttpMethod.Post, "/api/other").Item1);
            }

            using (ClientWebSocket webSocket = new ClientWebSocket())
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                webSocket.ConnectAsync(new Uri("ws://127.0.0.1:17345/api/socket"), timeout.Token).Wait();
                webSocket.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, timeout.Token).Wait();
                byte[] buffer = new byte[100];
                WebSocketReceiveResult result = webSocket.ReceiveAsync(buffer, timeout.Token).Result;
                Assert.Equal("echo hello", Encoding.UTF8.GetString(buffer, 0, result.Count));
                webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).Wait();
                // States change on server threads, so comparing states before closed is set could
                // see a partial list.
                Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(new[] { WebSocketState.OPEN, WebSocketState.CLOSING, WebSocketState.CLOSED }, states);
            }
        }
    }
}
