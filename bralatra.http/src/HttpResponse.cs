/*
 * Holds a response as it is built: status, headers, cookies and a body buffered in memory, which
 * is written through a UTF-8 writer without a byte-order mark. Every response starts as 200 with
 * Content-Type text/html. The Content helpers replace the type, append the text and return the
 * same object, so calls can be chained.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using bralatra.json;

namespace bralatra.http
{
    public class HttpResponse
    {
        public HttpRequest HttpRequest { get; set; }
        public int StatusCode { get; set; } = 200;

        string statusMessage;
        /// <summary>
        /// Follows StatusCode until set, e.g. 404 gives "Not Found".
        /// </summary>
        public string StatusMessage
        {
            // The lookbehind and lookahead split the enum name between a lower-case and an
            // upper-case letter, so InternalServerError becomes "Internal Server Error"; a code
            // with no enum member gives just its digits.
            get => statusMessage ?? Regex.Replace(((System.Net.HttpStatusCode)StatusCode).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            set => statusMessage = value;
        }

        public Stream ContentStream { get; } = new MemoryStream();
        public TextWriter ContentWriter { get; }
        public List<HttpCookie> Cookies { get; } = new List<HttpCookie>();

        HttpHeaders headers = new HttpHeaders();

        public HttpResponse(HttpRequest httpRequest) : this()
        {
            HttpRequest = httpRequest;
        }

        protected HttpResponse()
        {
            // AutoFlush sends the written text on to ContentStream at once, so the stream can be
            // read without a flush first.
            ContentWriter = new StreamWriter(ContentStream, new UTF8Encoding(false)) { AutoFlush = true };
            SetHeader("Content-Type", "text/html");
        }

        public void SetHeader(string name, string value) => headers.Set(name, value);
        public string GetHeader(string name) => headers.Contains(name) ? headers[name].Value : null;
        public IEnumerable<string> GetHeaderNames() => headers.Select(header => header.Name).ToArray();

        /// <summary>
        /// These three leave HttpRequest null; HTTPServer.Route sets it after routing.
        /// </summary>
        public static HttpResponse OK() => new HttpResponse();
        public static HttpResponse NoContent() => new HttpResponse() { StatusCode = 204 };
        public static HttpResponse BadRequest() => new HttpResponse() { StatusCode = 400 };

        /// <summary>
        /// The body is appended to, not replaced, so a second call adds to the text already
        /// written.
        /// </summary>
        public HttpResponse Content(string text)
        {
            SetHeader("Content-Type", "text/plain");
            ContentWriter.Write(text);
            return this;
        }

        public HttpResponse Content(JSONValue json)
        {
            SetHeader("Content-Type", "application/json");
            ContentWriter.Write(json.ToString());
            return this;
        }
    }
}
