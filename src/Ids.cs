/*
 * Derives a type number from an ID. "navigation:" IDs give NAVIGATION_OBJECT; for others the
 * character at index 4, or index 5 after "temp:", maps A–Z to 0–25, a–z to 26–51 and 0–9 to 52–61.
 */
using System;
using System.Web;

namespace Desktop
{
    public class Ids
    {
        public const int THREAD = 0;
        public const int FOLDER = 14;
        public const int NAVIGATION_OBJECT = 78;

        public static int GetType(string id)
        {
            // IDs shorter than six characters give -1, and this length check keeps index 5 in
            // range.
            if (id.Length < 6) return -1;
            if (id.StartsWith("navigation:")) return NAVIGATION_OBJECT;
            int pos = id.StartsWith("temp:") ? 5 : 4;
            char c = id[pos];
            if (c >= 'A' && c <= 'Z') return c - 'A';
            if (c >= 'a' && c <= 'z') return c - 'a' + 26;
            if (c >= '0' && c <= '9') return c - '0' + 26 + 26;
            throw new Exception("Unknown type for ID: " + id);
        }
    }
}
