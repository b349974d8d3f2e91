/*
 * Builds client-side HTTP requests. HttpClient creates an HttpClientRequest for an http or https
 * URI, and the caller sets Method and headers and may write a body into a buffered content stream.
 * GetResponse executes the request once and caches the HttpClientResponse. Execution opens a TCP
 * connection, wraps it in TLS for https, and disposes the content stream and the connection before
 * returning, after which the request takes no more content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;

namespace bralatra.http.client
{
    public class HttpClient
    {
        CookieContainer Cookies {get;set;} = new CookieContainer();

        public HttpClient() {}

        public HttpClientRequest CreateRequest( bralatra.type.URI uri ) => new HttpClientRequest( this, uri );        
    }


    public class HttpClientRequest
    {
        public HttpClient HttpClient { get; }

        private bralatra.type.URI uri;

        public bralatra.type.URI URI {
            get => uri;
            set
            {
                // Any scheme other than exactly lowercase "http" or "https" is rejected. Because
                // the constructor assigns through this setter, the check also applies at creation.
                if (!value.Scheme.Equals("http") && !value.Scheme.Equals("https"))
                    throw new ArgumentOutOfRangeException( nameof(value), string.Format("unsupported url scheme: {0}", value.Scheme) );
                uri = value;
            }
        }

        public string Method { get; set; }

        public HttpHeaders Headers { get; } = new HttpHeaders();

        private MemoryStream contentStream = null;

        public HttpClientRequest( HttpClient httpClient, bralatra.type.URI uri ) 
        {
            this.HttpClient = httpClient;
            this.URI = uri;
            // Every request starts with this user-agent header; callers can add more headers
            // before GetResponse.
            Headers.Add("user-agent", "bralatra.http.client");
        }

        public Stream GetContentStream()
        {
            // After execution the buffer has been disposed, so handing it out again is refused.
            if (clientResponse != null)
                throw new NotSupportedException("Request has already been executed, content stream has been disposed");
            // Created lazily, so a request without body content never allocates a buffer and gets
            // no content-length header.
            if (contentStream == null)
                contentStream = new MemoryStream();
            return contentStream;
        }

        private HttpClientResponse clientResponse = null;

        public HttpClientResponse GetResponse()
        {
            // Executes at most once; later calls return the same response object.
            if (clientResponse == null)
                executeRequest();
            return clientResponse;
        }

        private Stream OpenConnection()
        {
            TcpClient client = null;
            SslStream ssl = null;
            try
            {
                client = new TcpClient();
                client.ExclusiveAddressUse = false;
                client.Connect( URI.Host, URI.Port.Equals(string.Empty) ? (uri.Scheme.Equals("https") ? 443 : 80) : int.Parse( URI.Port ) );
                if (!client.Connected)
                    throw new IOException(string.Format("could not connect to host {0}", uri.Host));

                if (uri.Scheme.Equals("https"))
                {
                    ssl = new SslStream(client.GetStream());
                    // SslStream uses this host name for SNI and to validate the server
                    // certificate.
                    ssl.AuthenticateAsClient(uri.Host);
                    return ssl;
                }
                else
                    return client.GetStream();
            }
            catch (Exception)
            {
                // On any failure, including a failed TLS handshake, both layers are disposed
                // before the exception propagates, so the socket does not stay open.
                if (ssl != null) ssl.Dispose();
                if (client != null) client.Dispose();
                throw;
            }
        }

        void executeRequest()
        {
            // content-length comes from the buffered bytes; for example, 42 bytes written give
            // "content-length: 42". An empty buffer adds no header.
            if (contentStream != null && contentStream.Length > 0)
            {
                var contentBytes = contentStream.ToArray();
                Headers.Add("content-length", contentBytes.Length.ToString());
            }
            
            var stream = OpenConnection();
            
            clientResponse = new HttpClientResponse(this);
            contentStream?.Dispose();
            stream.Dispose();
        }
    }

    public class HttpClientResponse
    {
        public HttpClientRequest ClientRequest { get; }

        public HttpClientResponse(HttpClientRequest clientRequest)
        {
            ClientRequest = clientRequest;
        }
    }
}
