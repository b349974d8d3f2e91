/*
 * Holds client cookies, keeping at most one cookie per name and domain pair: adding a cookie first
 * removes any cookie with the same name and domain.
 */
namespace bralatra.http.client
{
    using System.Collections.Generic;
    using System;
    using System.Collections;
    using System.Linq;

    public class CookieContainer : IEnumerable<HttpCookie>
    {
        public HttpCookie[] Cookies => cookies.ToArray();

        List<HttpCookie> cookies = new List<HttpCookie>();

        public CookieContainer() { }

        public void Add(HttpCookie httpCookie)
        {
            // verify, that cookie with name+domain doesn't exist already
            foreach (var cookie in Get(httpCookie.Domain))
                if (cookie.Name.Equals(httpCookie.Name))
                    Remove(cookie);

            cookies.Add(httpCookie);
        }

        public void Remove(HttpCookie httpCookie) => cookies.Remove(httpCookie);

        /// <summary>
        /// Filters the ToArray copy, which lets Add remove entries while iterating this result.
        /// Domains are compared exactly and case-sensitively.
        /// </summary>
        public IEnumerable<HttpCookie> Get(string domain) => Cookies.Where(c => string.Equals(c.Domain, domain));

        public IEnumerator<HttpCookie> GetEnumerator() => cookies.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => cookies.GetEnumerator();
    }
}
