/*
 * Marks a method with a verb and a path pattern. GET and POST each fix the verb, and a method may
 * carry several of these attributes.
 */
using System;

namespace bralatra.http.api.attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public abstract class RouteAttribute : Attribute
    {
        public string Method { get; }
        public string Pattern { get; }

        protected RouteAttribute(string method, string pattern)
        {
            Method = method;
            Pattern = pattern;
        }
    }

    public class GET : RouteAttribute
    {
        public GET(string pattern) : base("GET", pattern) { }
    }

    public class POST : RouteAttribute
    {
        public POST(string pattern) : base("POST", pattern) { }
    }
}
