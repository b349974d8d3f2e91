/*
 * Blocking JSON client for a REST API under a base URL. Each call joins path segments onto the
 * base, waits on HttpClient for the response, parses the body as JSON only on the expected success
 * status, and returns the status code. GET expects 200 OK and both POST methods expect 201
 * Created. Any other status yields a null response, and the POST methods also log the URL and
 * response as warnings.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Text;

using bralatra.logging;
using bralatra.json;

namespace bralatra.build
{
    public class JsonApiClient : IDisposable
    {
        public string BaseURL { get; }
        public HttpClient HttpClient { get; }

        public JsonApiClient(string baseUrl)
        {
            HttpClient = new HttpClient();
            BaseURL = baseUrl;
        }


        public HttpStatusCode GetJson(out JSONValue response, params string[] path)
        {
            // Segments are joined with '/' as given, without escaping, e.g. base B and segments
            // repos, x give B/repos/x. .Result blocks the calling thread until the response
            // arrives.
            HttpResponseMessage httpResponse = HttpClient.GetAsync($"{BaseURL}/{String.Join('/', path)}").Result;

            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                response = JSONParser.Parse(httpResponse.Content.ReadAsStringAsync().Result);
            }
            else
            {
                response = null;
            }

            return httpResponse.StatusCode;            
        }

        public HttpStatusCode PostJson( JSONValue content, out JSONValue response, params string[] path)
        {
            StringContent httpContent = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage httpResponse = HttpClient.PostAsync($"{BaseURL}/{String.Join('/', path)}", httpContent).Result;
            
            // A 200 OK is treated like any other non-201 status here: the body is not parsed and
            // the response is null.
            if (httpResponse.StatusCode == HttpStatusCode.Created)
            {
                response = JSONParser.Parse(httpResponse.Content.ReadAsStringAsync().Result);                
            }
            else
            {
                response = null;
                Logging.Log(LogLevel.WARNING, "failed URL: {0}", httpResponse.RequestMessage.RequestUri);
                Logging.Log(LogLevel.WARNING, "httpResponse; {0}", httpResponse);
            }

            return httpResponse.StatusCode;
        }

        public HttpStatusCode PostContent(HttpContent content, out JSONValue response, params string[] path)
        {
            HttpResponseMessage httpResponse = HttpClient.PostAsync($"{BaseURL}/{String.Join('/', path)}", content).Result;

            if (httpResponse.StatusCode == HttpStatusCode.Created)
            {
                response = JSONParser.Parse(httpResponse.Content.ReadAsStringAsync().Result);
            }
            else
            {
                response = null;
                Logging.Log(LogLevel.WARNING, "failed URL: {0}", httpResponse.RequestMessage.RequestUri);
                Logging.Log(LogLevel.WARNING, "httpResponse; {0}", httpResponse);
            }

            return httpResponse.StatusCode;
        }

        public void Dispose()
        {
            HttpClient?.Dispose();
        }

        static JsonApiClient()
        {
            // Runs once, before the type is first used, and turns off Expect: 100-continue in
            // ServicePointManager for the whole process.
            ServicePointManager.Expect100Continue = false;
        }

    }
}
