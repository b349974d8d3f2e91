/*
 * Server-side connections. Connection is the transport-neutral base that parses a request from its
 * stream and writes responses back to it. HttpConnection wraps an accepted TcpClient, and
 * HttpsConnection layers TLS over another Connection. A listener creates one connection per
 * accepted client. When ReadRequest returns null, the connection produced no request, either
 * because the peer went away or because parsing failed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;

using System.Security.Cryptography.X509Certificates;

using bralatra.logging;
using bralatra.type;
using bralatra.http;
using bralatra.http.exceptions;
using bralatra.http.listener;

namespace bralatra.http.connections
{
    public abstract class Connection : IDisposable
    {
        public Listener Listener { get; private set; }

        public Connection(Listener listener)
        {
            this.Listener = listener;
        }

        public virtual HttpRequest ReadRequest(HTTPServer httpServer)
        {
            try
            {
                // Parsing happens in the HttpRequest constructor directly on the connection
                // stream, with the listener's endpoint as the local address.
                return new HttpRequest( httpServer, GetStream(), Listener.LocalEndpoint, new Endpoint( RemoteHost , RemotePort ) );
            }
            catch (IOException)
            {
                // I/O errors and ConnectionClosedException return null without logging. Any other
                // failure is logged first and then also returns null.
                return null;
            }
            catch (ConnectionClosedException)
            {
                return null;
            }
            catch (Exception e)
            {
                Logging.Log(e);
                return null;
            }
        }

        public abstract IPv6 RemoteHost { get; }
        public abstract int RemotePort { get; }
        public abstract Stream GetStream();
        public abstract void Close();

        public virtual void Dispose()
        {
            Close();
            // Cleared after Close, so a disposed connection no longer references its listener.
            this.Listener = null;
        }

        public virtual void SendResponse(HttpResponse response) => SendResponse(GetStream(), response);

        public static void SendResponse(Stream stream, HttpResponse response)
        {
            // The request is finished before any header is written. Content-Length is then set
            // from the body's full length; for example, a 1024-byte ContentStream gives
            // "Content-Length: 1024".
            response.HttpRequest.FinishRequest();
            response.SetHeader("Content-Length", response.ContentStream.Length.ToString());

            // Not disposed, because disposing a StreamWriter would close the underlying stream,
            // which here is the connection itself.
            var sw = new StreamWriter(stream);
            // HTTP requires CRLF line endings whatever the platform default is.
            sw.NewLine = "\r\n";

            // write response line
            sw.WriteLine( "{0} {1} {2}" , response.HttpRequest.Protocol, response.StatusCode, response.StatusMessage );

            foreach (var key in response.GetHeaderNames())
                sw.WriteLine( "{0}: {1}", key, response.GetHeader(key) );        

            // One Set-Cookie line per cookie, because cookies cannot be folded into a single
            // header.
            foreach (var cookie in response.Cookies)
                sw.WriteLine("Set-Cookie: {0}", cookie.ToString());

            sw.WriteLine(); // close header with empty line

            // The writer buffers, so it must be flushed before the body is copied to the raw
            // stream; otherwise body bytes could land ahead of the headers.
            sw.Flush();
            // CopyTo starts at the current position, so rewinding sends the whole body even if
            // writing left the stream at its end.
            response.ContentStream.Position = 0;
            response.ContentStream.CopyTo(stream);
            response.ContentStream.Close();
            response.ContentStream.Dispose();
            stream.Flush();
        }
    }

    public class HttpConnection : Connection
    {
        public TcpClient TcpClient { get; }
        public Endpoint RemoteEndpoint { get; }

        public HttpConnection(Listener listener, TcpClient tcpClient) : base(listener)
        {
            TcpClient = tcpClient;
            // Captured once at construction, so the remote address stays available after the
            // socket closes.
            RemoteEndpoint = new Endpoint(TcpClient.Client.RemoteEndPoint);
        }

        public override IPv6 RemoteHost => RemoteEndpoint.Address;

        public override int RemotePort => RemoteEndpoint.Port;

        public override Stream GetStream() => TcpClient.GetStream();

        public override void Close() => TcpClient.Close();
    }

    public class HttpsConnection : Connection
    {
        /// <summary>
        /// The inner connection is kept for its remote address; sslStream now reads and writes its
        /// stream.
        /// </summary>
        Connection Connection { get; }
        SslStream sslStream { get; }
        LocalCertificateSelectionCallback localCertificateSelectionCallback;

        public override IPv6 RemoteHost => Connection.RemoteHost;
        public override int RemotePort => Connection.RemotePort;


        public HttpsConnection(Listener listener, Connection connection, LocalCertificateSelectionCallback localCertificateSelectionCallback) : base (listener)
        {
            this.Connection = connection;
            // With leaveInnerStreamOpen set to false, closing the SslStream also closes the inner
            // network stream.
            this.sslStream = new SslStream( connection.GetStream() , false);
            this.localCertificateSelectionCallback = localCertificateSelectionCallback;
        }

        /// <summary>
        /// The server's side of the handshake runs on first use, on the connection's own thread; the
        /// callback picks the certificate for the host name the client asked for.
        /// </summary>
        public override Stream GetStream()
        {
            // The selection callback receives only the sender and the host name; the local
            // certificates, remote certificate and acceptable issuers are always passed as null.
            if (!sslStream.IsAuthenticated)
                sslStream.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificateSelectionCallback = (sender, hostName) => localCertificateSelectionCallback(sender, hostName, null, null, null) });
            return sslStream;
        }

        public override void Close() => sslStream.Close();
    }
}
