/*
 * Tests the bralatra HTTP stack end to end. HttpServerFixture starts one HTTPServer on a fixed
 * port over a shared SimpleRouter and a temporary root folder. Each test adds its own routes to
 * that router, so routes from earlier tests stay registered and every test uses distinct paths.
 * Other tests drive HttpsListener, the bralatra HTTP client, CookieContainer, Message parsing and
 * AuthorizationMask directly, without the shared server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using bralatra.http;
using bralatra.http.connections;
using bralatra.http.exceptions;
using bralatra.http.listener;
using bralatra.http.message;
using bralatra.http.router;
using bralatra.templates.html;
using bralatra.templates.http;
using bralatra.type;

namespace bralatra.tests
{
    /// <summary>One server for the class; it stays up until the test run ends.</summary>
    public class HttpServerFixture : IDisposable
    {
        public const int Port = 17601;
        /// <summary>
        /// This is a fresh temporary folder that tests write files into. Dispose deletes it
        /// recursively.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("bralatra-http").FullName;
        public readonly SimpleRouter Router = new SimpleRouter();
        public readonly HttpClient Client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + Port) };

        public HttpServerFixture()
        {
            // LoggingRouter wraps Router, so routes added to Router after Start are still served.
            HTTPServer server = new HTTPServer(new LoggingRouter(Router));
            server.AddEndpoint(new Endpoint(IPv6.Parse("127.0.0.1"), Port));
            server.Start();
        }

        public void Dispose()
        {
            Client.Dispose();
            Directory.Delete(Root, true);
        }
    }

    public class HttpTests : IClassFixture<HttpServerFixture>
    {
        const int Port = HttpServerFixture.Port;
        readonly string root;
        readonly SimpleRouter router;
        readonly HttpClient client;

        /// <summary>
        /// The fixture's members are copied into fields through tuple deconstruction.
        /// </summary>
        public HttpTests(HttpServerFixture fixture) => (root, router, client) = (fixture.Root, fixture.Router, fixture.Client);

        /// <summary>
        /// This blocks on the async calls, returns the body as text, and hands back the status code
        /// through the out parameter.
        /// </summary>
        string Get(string path, out int status)
        {
            HttpResponseMessage response = client.GetAsync(path).Result;
            status = (int)response.StatusCode;
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void StaticRouterServesFilesAndIndexesInsideItsRoot()
        {
            Directory.CreateDirectory(Path.Combine(root, "www", "sub"));
            File.WriteAllText(Path.Combine(root, "www", "style.css"), "body{}");
            File.WriteAllText(Path.Combine(root, "www", "sub", "spa.html"), "<p>spa</p>");
            File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");
            // The router's root is "www", so "secret.txt" lies one level above it.
            StaticRouter staticRouter = new StaticRouter(Path.Combine(root, "www"));
            // With this index name, "/sub/" is expected to serve "sub/spa.html".
            staticRouter.AddIndex("spa.html");
            router.AddSimpleRoute("/*", staticRouter);

            HttpResponseMessage css = client.GetAsync("/style.css").Result;
            Assert.Equal("body{}", css.Content.ReadAsStringAsync().Result);
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            Assert.Equal("<p>spa</p>", Get("/sub/", out int status));
            Get("/missing.css", out status);
            Assert.Equal(404, status);
            // Route is called directly with a path that climbs out of the root. Null means no
            // response was produced.
            Assert.Null(staticRouter.Route(new HttpRoutingContext("/../secret.txt"), null));
            // "www" itself has no "spa.html", so "/" yields no index either.
            Assert.Null(staticRouter.Route(new HttpRoutingContext("/"), null));
        }

        [Fact]
        public void RoutesCaptureValuesAndFallThroughToTheNextRoute()
        {
            // Returning null lets the next route try. context.Path is what "*" matched, for
            // example "/42/build.json".
            router.AddSimpleRoute("/builds/*", (context, request) => context.Path.EndsWith(".json") ? new HttpResponse(request).Content("file " + context.Path) : null);
            // ":buildid" captures one segment without the query, so "/builds/42?x=1" gives "build
            // 42". "/builds/42/other" matches neither route and ends as 404.
            router.AddSimpleRoute("/builds/:buildid", (context, request) => new HttpResponse(request).Content("build " + context.RouteValues["buildid"]));
            // An HTTP exception maps to its own status, 405 here, while any other exception below
            // is expected to become 500.
            router.AddSimpleRoute("/fail/http", (context, request) => throw new MethodNotAllowedException());
            router.AddSimpleRoute("/fail/other", (context, request) => throw new InvalidOperationException());

            Assert.Equal("file /42/build.json", Get("/builds/42/build.json", out int status));
            Assert.Equal("build 42", Get("/builds/42?x=1", out status));
            Get("/builds/42/other", out status);
            Assert.Equal(404, status);
            Get("/fail/http", out status);
            Assert.Equal(405, status);
            Get("/fail/other", out status);
            Assert.Equal(500, status);
        }

        [Fact]
        public void KeepAliveServesTwoRequestsAndReadsThePostBody()
        {
            router.AddSimpleRoute("/echo", (context, request) => new HttpResponse(request).Content(request.Method + ":" + request.ContentReader.ReadToEnd()));

            using TcpClient tcpClient = new TcpClient("127.0.0.1", Port);
            NetworkStream stream = tcpClient.GetStream();
            // Two pipelined requests go out in one write. Content-Length 5 makes the POST body
            // exactly "hello", so the GET must be parsed from the bytes right after it.
            byte[] requests = Encoding.ASCII.GetBytes("POST /echo HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\n\r\nhelloGET /echo HTTP/1.1\r\nHost: x\r\n\r\n");
            stream.Write(requests);
            // With this timeout a server that never answers fails the read instead of hanging the
            // test.
            stream.ReadTimeout = 10000;
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[4096];
            // The GET has an empty body, so its response ends with "GET:", which marks that both
            // responses arrived on this one connection.
            while (!received.ToString().EndsWith("GET:"))
                received.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)));

            Assert.Contains("HTTP/1.1 200 OK", received.ToString());
            Assert.Contains("POST:hello", received.ToString());
        }

        [Fact]
        public void TemplateRouterRendersItsPageAndFallsBackToTheDefault()
        {
            // The template writes request.Path, which the test expects to be the full path
            // "/pages/unknown", not just the part after "/pages".
            File.WriteAllText(Path.Combine(root, "index.html"), "<html><body><h1>{{ request.Path }}</h1></body></html>");
            File.WriteAllText(Path.Combine(root, "other.html"), "<html><body><p v-if=\"1 + 1 == 2\">other</p></body></html>");
            TemplateRouter templateRouter = new TemplateRouter(new FileSystemTemplateSource(root, false));
            // This template is used when no file matches the request path.
            templateRouter.DefaultTemplatePath = "index.html";
            router.AddSimpleRoute("/pages/*", templateRouter);

            // The v-if condition is true, so the element is kept and its attribute dropped.
            Assert.Contains("<p>other</p>", Get("/pages/other.html", out int status));
            Assert.Contains("<h1>/pages/unknown</h1>", Get("/pages/unknown", out status));
            Assert.Equal(200, status);
        }

        [Fact]
        public void HttpsConnectionShakesHandsAndServesTheRequest()
        {
            // The self-signed certificate is valid from one day ago to one day ahead, so it is
            // current whatever the local clock says.
            X509Certificate2 certificate = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Binding port 0 and releasing it gives a free port for the listener.
            TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using HttpsListener listener = new HttpsListener(IPv6.Parse("127.0.0.1"), port);
            listener.CertContainer.AddCertificate("localhost", certificate);
            listener.Open();
            // The client runs on another task because Accept and the TLS handshake block until
            // both sides take part.
            Task<string> client = Task.Run(() =>
            {
                using TcpClient tcpClient = new TcpClient("127.0.0.1", port);
                using SslStream ssl = new SslStream(tcpClient.GetStream(), false, (sender, cert, chain, errors) => cert.GetCertHashString() == certificate.GetCertHashString());
                ssl.AuthenticateAsClient("localhost");
                ssl.Write(Encoding.ASCII.GetBytes("GET /secure HTTP/1.1\r\nHost: localhost\r\n\r\n"));
                // Only the status line is read, which is enough to show the response came back
                // over TLS.
                return new StreamReader(ssl).ReadLine();
            });
            using (Connection connection = listener.Accept())
            {
                HttpRequest request = connection.ReadRequest(null);
                // ?. turns a null request into a failed assertion rather than an exception.
                Assert.Equal("/secure", request?.Path);
                connection.SendResponse(new HttpResponse(request).Content("secure"));
            }
            Assert.Equal("HTTP/1.1 200 OK", client.Result);
        }

        [Fact]
        public void HttpClientClosesItsConnectionAndShakesHandsForHttps()
        {
            // A plain TcpListener plays the server, so the test sees exactly what the client
            // sends.
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            bralatra.http.client.HttpClient httpClient = new bralatra.http.client.HttpClient();

            httpClient.CreateRequest(new URI("http://127.0.0.1:" + port + "/")).GetResponse();
            using (TcpClient accepted = listener.AcceptTcpClient())
            {
                accepted.ReceiveTimeout = 10000;
                // Read returning 0 means end of stream, so the client closed the connection before
                // sending anything this read could see.
                Assert.Equal(0, accepted.GetStream().Read(new byte[1]));
            }

            // This runs on a task because the handshake waits for a server reply that never comes.
            Task https = Task.Run(() => httpClient.CreateRequest(new URI("https://127.0.0.1:" + port + "/")).GetResponse());
            using (TcpClient accepted = listener.AcceptTcpClient())
            {
                accepted.ReceiveTimeout = 10000;
                Assert.Equal(0x16, accepted.GetStream().ReadByte());  // a TLS handshake record
            }
            // Disposing the accepted socket ends the handshake. The failure surfaces from Wait
            // wrapped in an AggregateException.
            Assert.Throws<AggregateException>(() => https.Wait());
            listener.Stop();
        }

        [Fact]
        public void CookieContainerReplacesACookieOfTheSameNameWithoutADomain()
        {
            bralatra.http.client.CookieContainer cookies = new bralatra.http.client.CookieContainer();
            cookies.Add(new HttpCookie("a", "1"));
            cookies.Add(new HttpCookie("b", "2"));
            // The second "a" replaces the first and moves to the end, so the order becomes "b=2",
            // "a=3".
            cookies.Add(new HttpCookie("a", "3"));
            Assert.Equal(new[] { "b=2", "a=3" }, cookies.Cookies.Select(cookie => cookie.ToString()));
        }

        [Fact]
        public void MessageReadsHeadersToTheEndAndPartsWithoutTheirBoundaries()
        {
            // Boundary "b" gives two parts: "hello" with a header, and one with no headers and an
            // empty body. The CRLF before each boundary line is not part of a body.
            Message multipart = new Message(new MemoryStream(Encoding.ASCII.GetBytes(
                "Content-Type: multipart/form-data; boundary=b\r\n\r\n--b\r\nContent-Disposition: form-data; name=\"x\"\r\n\r\nhello\r\n--b\r\n\r\n\r\n--b--\r\n")));
            Assert.Equal(new[] { "hello", "" }, multipart.Parts.Select(part => new StreamReader(part.OpenBodyStream()).ReadToEnd()));
            // A message/rfc822 body is expected to yield no parts even though it contains headers.
            Assert.Empty(new Message(new MemoryStream(Encoding.ASCII.GetBytes("Content-Type: message/rfc822\r\n\r\nSubject: hi\r\n\r\nbody"))).Parts);
            // A header block with no terminating blank line is still read to its end.
            Assert.Equal("text/plain", new Message(new MemoryStream(Encoding.ASCII.GetBytes("Content-Type: text/plain\r\n"))).GetHeader("Content-Type").Value);
        }

        [Fact]
        public void AUserWithOnlyTheAccessRightMayNotReadWriteOrExecute()
        {
            // A_ACCESS must share no bit with the read, write or exec flags, so the AND is 0.
            Assert.Equal(0, AuthorizationMask.A_ACCESS & (AuthorizationMask.A_READ | AuthorizationMask.A_WRITE | AuthorizationMask.A_EXEC));
        }
    }
}
