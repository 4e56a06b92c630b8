/*
 * Translates UI strings using a per-language JSON resource and fills named placeholders in
 * translated text. Lazily loads one dictionary for the current culture's language the first time a
 * string is translated. Falls back to the source text without its bracketed suffix when no
 * translation exists. Also picks a language-specific embedded HTML page, falling back to a default
 * one.
 */
using Desktop.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Desktop
{
    class Localization
    {
        /// <summary>
        /// Built only once, on first access, so the culture at that moment fixes the language for
        /// the process; holds null when no resource exists for that language.
        /// </summary>
        internal static readonly Lazy<Dictionary<string, string>> Translations = new Lazy<Dictionary<string, string>>(LoadTranslations);

        public static string _(string message)
        {
            var translations = Translations.Value;
            string translatedSnippet;
            if (translations == null || !translations.TryGetValue(message, out translatedSnippet))
            {
                // no translation provided - return the original message without suffix code argument:
                var suffixPosition = message.LastIndexOf("[", StringComparison.InvariantCulture) - 1;
                // No bracket gives -2 and a bracket at index 0 gives -1; both keep the whole
                // message.
                suffixPosition = suffixPosition >= 0 ? suffixPosition : message.Length;
                translatedSnippet = message.Substring(0, suffixPosition);
            }

            return translatedSnippet;
        }

        /// <summary>
        /// Replaces each "%(name)s" with the matching property of fields, e.g. "Hi %(who)s" with
        /// new { who = "Ann" } gives "Hi Ann"; null values become empty and unmatched placeholders
        /// stay.
        /// </summary>
        public static string Format(string message, object fields)
        {
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(fields))
            {
                string name = descriptor.Name;
                object value = descriptor.GetValue(fields);
                message = message.Replace("%(" + name + ")s", value == null ? "" : value.ToString());
            }
            return message;
        }

        public static string GetHtmlPath()
        {
            // Try embedded localized resource in a form of Host.EmbeddedWebDir/desktop.[LANG].html
            string fallbackHtmlPath = Path.Combine(Host.EmbeddedWebDir, "desktop.html");
            // For French this looks for desktop.fr.html in the embedded web folder.
            string candidateHtmlPath = Path.Combine(Host.EmbeddedWebDir, string.Format("desktop.{0}.html", Language()));
            if (!File.Exists(candidateHtmlPath))
            {
                return fallbackHtmlPath;
            }
            return candidateHtmlPath;
        }

        private static Dictionary<string, string> LoadTranslations()
        {
            // The resource is expected to be UTF-8 bytes of a flat JSON object mapping source text
            // to translated text.
            object translationsData = Resources.ResourceManager.GetObject(string.Format("Strings_{0}", Language()));
            if (translationsData == null)
            {
                return null;
            }
            var jsonTranslations = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(Encoding.UTF8.GetString((byte[])translationsData));
            var translations = new Dictionary<string, string>();
            foreach (var item in jsonTranslations.Properties())
            {
                // Later duplicate keys overwrite earlier ones rather than throwing.
                translations[item.Name] = (string)item.Value;
            }
            return translations;
        }

        public static string Language()
        {
            var lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            if (lang == "zh")
            {
                // make sure this always returns zh_CN instead of zh
                return "zh_CN";
            }
            return lang;
        }
    }
}
