/*
 * Logs each visited cookie's name and domain. It returns true to keep visiting and never sets
 * deleteCookie.
 */
using CefSharp;
using System;

namespace Desktop
{
    class LogCookieVisitor : ICookieVisitor
    {
        bool ICookieVisitor.Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            Logging.Info("Cookie: " + cookie.Name + " | " + cookie.Domain);
            return true;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
