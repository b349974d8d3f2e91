using System;
using System.IO;
using bralatra.type;
using bralatra.http.exceptions;
using bralatra.http.io;
using bralatra.http.message;
using bralatra.http.message.parser;

namespace bralatra.http
{
    public class HttpRequest
    {
        public Endpoint RemoteEndpoint { get; }

        public string Method { get; }
        public string Protocol { get; }
        public string Path { get; }
        public QueryStringParameters Query { get; }
        public HeaderContainer Headers { get; }
        public byte[] Content { get; }

        /// <summary>
        /// Reads the request line and headers byte by byte, so nothing beyond the body (by
        /// Content-Length) is taken from the stream; a WebSocket keeps its frames there.
        /// </summary>
        public HttpRequest(HTTPServer server, Stream stream, Endpoint localEndpoint, Endpoint remoteEndpoint)
        {
            RemoteEndpoint = remoteEndpoint;

            UnbufferedStreamReader reader = new UnbufferedStreamReader(stream);
            string requestLine = reader.ReadLine();
            if (requestLine == null)
                throw new ConnectionClosedException();

            string[] tokens = requestLine.Split(' ');
            if (tokens.Length != 3)
                throw new BadRequestException();
            Method = tokens[0].ToUpper();
            Protocol = tokens[2];

            int queryIndex = tokens[1].IndexOf('?');
            Path = Uri.UnescapeDataString(queryIndex < 0 ? tokens[1] : tokens[1].Substring(0, queryIndex));
            Query = new QueryStringParameters(queryIndex < 0 ? "" : tokens[1].Substring(queryIndex));
            Headers = HTTP.ReadHeader(reader);

            Content = new byte[Headers.Contains("Content-Length") ? int.Parse(Headers.Get("Content-Length")) : 0];
            for (int offset = 0, n; offset < Content.Length; offset += n)
                if ((n = stream.Read(Content, offset, Content.Length - offset)) <= 0)
                    throw new ConnectionClosedException();
        }

        public string GetRequestHeader(string name) => Headers.Contains(name) ? Headers.Get(name) : null;

        public TextReader ContentReader => new StreamReader(new MemoryStream(Content));

        /// <summary>
        /// The body is read together with the header, so nothing is left to discard.
        /// </summary>
        public void FinishRequest() { }
    }
}
