// Stand-in for CefSharp (embedded Chromium): the static Cef entry points and the start-up settings.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager GlobalCookieManager = new CookieManager();

        /// <summary>
        /// No browser process is started; the settings are accepted as given.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }

        /// <summary>
        /// There is no crash reporter to hand the value to.
        /// </summary>
        public static void SetCrashKeyValue(string key, string value)
        {
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return GlobalCookieManager;
        }
    }

    public static class CefSharpSettings
    {
        public static TimeSpan WcfTimeout { get; set; }

        public static bool FocusedNodeChangedEnabled { get; set; }
    }

    public enum LogSeverity
    {
        Error,
    }

    public class CefSettings
    {
        public LogSeverity LogSeverity { get; set; }

        public string LogFile { get; set; }

        public string RootCachePath { get; set; }

        public string CachePath { get; set; }

        public string Locale { get; set; }

        public bool MultiThreadedMessageLoop { get; set; }

        public string LocalesDirPath { get; set; }

        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class RequestContextSettings
    {
        public bool PersistSessionCookies { get; set; }
    }

    /// <summary>
    /// A browser given a request context keeps its cookies here, apart from the global ones.
    /// </summary>
    public class RequestContext
    {
        internal readonly CookieManager CookieManager = new CookieManager();

        /// <summary>
        /// Nothing is written to disk here, so whether session cookies persist changes nothing.
        /// </summary>
        public RequestContext(RequestContextSettings settings)
        {
        }
    }
}
