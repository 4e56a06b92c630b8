using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Desktop
{
    /// <summary>
    /// String helpers for URLs and for the base64 text that the native core hands over.
    /// </summary>
    static class Strings
    {
        /// <summary>
        /// Appends the arguments to the path as an escaped query string, after "&" when the path
        /// already has a query. Null or no arguments leave the path as it is. Example:
        /// ("a?s=1", {x: "b c"}) gives "a?s=1&x=b%20c".
        /// </summary>
        public static string AddQueryString(string path, Dictionary<string, string> arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                return path;
            }
            var query = string.Join("&", arguments.Select(
                a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value ?? "")));
            return path + (path.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>
        /// Decodes base64 into bytes and reads them as UTF-8 text.
        /// </summary>
        public static string FromBase64Utf8(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
