/*
 * Holds translation tables keyed by language name, ignoring case; getLanguage returns a language's
 * table, or null when the name is blank or not loaded.
 */
using System;
using System.Collections.Generic;
using LitJson;

namespace ZalraRio
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return null;
            Dictionary<string, string> result;
            return translations.TryGetValue(language, out result) ? result : null;
        }
    }
}
