/*
 * Static tests that classify URLs for navigation decisions, mostly by substring or prefix match on
 * the raw string. The embedded resource test instead compares a parsed Uri against a list built
 * once from Localization.GetHtmlPath.
 */
using System;
using System.Linq;
using Desktop.WebViewHandlers;

namespace Desktop
{
    internal class Urls
    {
        public static bool IsLoginCompleteUrl(string url)
        {
            return url.Contains("/account/desktop-login/complete");
        }

        public static bool IsIllegalUrl(string url)
        {
            return url.Contains("slack.com/messages");
        }

        public static bool IsEmbeddedResourceUrl(string url)
        {
            // The Uri constructor throws on a null or malformed string instead of this method
            // returning false.
            return IsEmbeddedResourceUrl(new Uri(url));
        }

        public static bool IsEmbeddedResourceUrl(Uri uri)
        {
            return EmbeddedResourceUris.Any(resourceUri => uri.Equals(resourceUri));
        }

        public static bool IsDeveloperToolsUrl(string url)
        {
            // A null URL yields false.
            return url?.StartsWith("devtools://") ?? false; 
        }

        private static readonly Uri[] EmbeddedResourceUris = 
        {
            new Uri(Localization.GetHtmlPath()),
        };
    }
}
