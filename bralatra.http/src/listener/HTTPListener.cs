/*
 * TCP listeners that produce server connections. HttpListener owns a TcpListener between Open and
 * Close and turns each accepted socket into an HttpConnection. HttpsListener wraps that connection
 * in an HttpsConnection whose handshake picks certificates through its CertContainer. Open must be
 * called before Accept.
 */
using System.Net;
using System.Net.Sockets;
using bralatra.http.listener;
using bralatra.http.connections;
using bralatra.type;

namespace bralatra.http.listener
{
    public class HttpListener : Listener
    {
        protected TcpListener tcpListener = null;

        public HttpListener(int port) : this(IPv6.ANY, port) { }

        public HttpListener(Endpoint endpoint) : this(endpoint.Address, endpoint.Port) { }

        public HttpListener(IPv6 listen, int port) : base(listen, port) { }

        /// <summary>
        /// Blocks until a client connects.
        /// </summary>
        public override Connection Accept() => new HttpConnection(this, tcpListener.AcceptTcpClient());

        /// <summary>
        /// Only Open sets the listener and Close clears it, so this reports false both before Open
        /// and after Close.
        /// </summary>
        public override bool IsOpen => tcpListener != null;

        public override void Open()
        {
            tcpListener = new TcpListener((IPAddress)Listen, Port);
            tcpListener.Start();
        }

        public override void Close()
        {
            if (tcpListener != null)
            {
                tcpListener.Stop();
                // Cleared so IsOpen turns false, which ends Listener.AcceptMany's loop after the
                // current Accept.
                tcpListener = null;
            }
        }

        public override void Dispose()
        {
            if (IsOpen)
                Close();
        }
    }

    public class HttpsListener : HttpListener
    {
        public HttpsListener(int port) : this(IPv6.ANY, port) { }

        /// <summary>
        /// A default container has SearchPath null, so it serves only certificates added with
        /// AddCertificate until SearchPath is set.
        /// </summary>
        public bralatra.http.cert.CertContainer CertContainer { get; set; } = new bralatra.http.cert.CertContainer();

        public HttpsListener(IPv6 listen, int port) : base(listen, port) { }

        /// <summary>
        /// Returns before any TLS traffic; the handshake runs on the connection's first GetStream
        /// call.
        /// </summary>
        public override Connection Accept() => new HttpsConnection(this, base.Accept(), CertContainer.SelectCertificate );
    }

}
