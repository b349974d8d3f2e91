using System;
using System.Linq;
using System.Reflection;
using bralatra.type;
using bralatra.json;
using bralatra.json.mapping;
using bralatra.http.api.attributes;
using bralatra.http.exceptions;
using bralatra.http.router;

namespace bralatra.http.api
{
    /// <summary>
    /// Routes the path left after its mount point to its own [GET]/[POST] methods (public or not),
    /// matched like SimpleRouter patterns and with the request's verb; null when none matches.
    /// </summary>
    public abstract class WebApiController : IHttpRouter
    {
        SimpleRouter router = new SimpleRouter();

        protected WebApiController()
        {
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (RouteAttribute routeAttribute in method.GetCustomAttributes<RouteAttribute>())
                    router.AddSimpleRoute(routeAttribute.Pattern, (routingContext, httpRequest) => routeAttribute.Method.Equals(httpRequest.Method) ? Invoke(method, routingContext, httpRequest) : null);
        }

        public virtual HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest) => router.Route(routingContext, httpRequest);

        /// <summary>
        /// Binds an HttpRequest parameter to the request, the others by name to a route value, a
        /// query value, or a value of a form-urlencoded or JSON object body (400 when missing or
        /// not convertible); a result other than an HttpResponse goes out as JSON.
        /// </summary>
        HttpResponse Invoke(MethodInfo method, HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            object[] arguments;
            try
            {
                string contentType = httpRequest.GetRequestHeader("Content-Type") ?? "";
                string body = httpRequest.ContentReader.ReadToEnd();
                QueryStringParameters form = new QueryStringParameters(contentType.StartsWith("application/x-www-form-urlencoded") ? body : "");
                JSONObject json = contentType.StartsWith("application/json") ? JSONParser.Parse(body) as JSONObject : null;
                arguments = method.GetParameters().Select(parameter =>
                {
                    if (parameter.ParameterType == typeof(HttpRequest))
                        return httpRequest;
                    object value = routingContext.RouteValues.TryGetValue(parameter.Name, out string text) || httpRequest.Query.TryGetValue(parameter.Name, out text) || form.TryGetValue(parameter.Name, out text)
                        ? text : json != null && json.ContainsKey(parameter.Name) ? json[parameter.Name].ToNative() : null;
                    return Cast.To(value ?? throw new HttpException(400, "missing parameter " + parameter.Name), parameter.ParameterType);
                }).ToArray();
            }
            catch (Exception e) when (!(e is HttpException))
            {
                throw new HttpException(400, e.Message, e);
            }

            object result = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            if (result is HttpResponse httpResponse)
                return httpResponse;
            JSONMapper.DefaultMapper.Serialize(result, out JSONValue jsonResult);
            return new HttpResponse(httpRequest).Content(jsonResult);
        }
    }
}
