// Stand-in for CefSharp (embedded Chromium): cookies, a cookie store that keeps them, and its visitor.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Domain { get; set; }

        public DateTime? Expires { get; set; }

        public bool Secure { get; set; }
    }

    public interface ICookieVisitor : IDisposable
    {
        /// <summary>
        /// Called once per cookie; count is the cookie's position, total the number visited.
        /// Setting deleteCookie removes the cookie; returning false stops the visit.
        /// </summary>
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        void SetCookie(string url, Cookie cookie);

        void VisitAllCookies(ICookieVisitor visitor);
    }

    /// <summary>
    /// Keeps cookies in the order they were first set.
    /// </summary>
    internal class CookieManager : ICookieManager
    {
        private readonly List<Cookie> _cookies = new List<Cookie>();

        /// <summary>
        /// A cookie without a domain takes the URL's host. A cookie with the same name and domain
        /// as a kept one replaces it in place.
        /// </summary>
        public void SetCookie(string url, Cookie cookie)
        {
            if (cookie.Domain == null)
            {
                cookie.Domain = new Uri(url).Host;
            }

            lock (_cookies)
            {
                var index = _cookies.FindIndex(c => c.Name == cookie.Name && c.Domain == cookie.Domain);
                if (index >= 0)
                {
                    _cookies[index] = cookie;
                }
                else
                {
                    _cookies.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Visits the cookies kept when the visit starts, deleting those the visitor marks, and
        /// disposes the visitor at the end.
        /// </summary>
        public void VisitAllCookies(ICookieVisitor visitor)
        {
            List<Cookie> cookies;
            lock (_cookies)
            {
                cookies = new List<Cookie>(_cookies);
            }

            for (var i = 0; i < cookies.Count; i++)
            {
                var deleteCookie = false;
                var keepGoing = visitor.Visit(cookies[i], i, cookies.Count, ref deleteCookie);
                if (deleteCookie)
                {
                    lock (_cookies)
                    {
                        _cookies.Remove(cookies[i]);
                    }
                }
                if (!keepGoing)
                {
                    break;
                }
            }

            visitor.Dispose();
        }
    }
}
