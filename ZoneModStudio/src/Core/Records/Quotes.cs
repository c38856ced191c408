using System;

namespace ZoneModStudio.Core.Records {
    // A title's outer quotes (Q) and inner ones (Inner), so nested quotes do not match the outer ones.
    public static class Quotes {
        /// <summary>
        /// Ukrainian: « » become „ “. Other languages: all double marks become ‘ ’.
        /// </summary>
        public static string Inner(string s, string lang) {
            return s == null ? null : (lang == "uk" ? s.Replace("«", "„").Replace("»", "“")
                : s.Replace("«", "‘").Replace("»", "’").Replace("“", "‘").Replace("”", "’").Replace("„", "‘"));
        }
        public static string Q(string s, string lang) {
            // A null title shows as "?". E.g. Q("A «B»", "en") gives “A ‘B’”.
            return lang == "uk" ? "«" + (Inner(s, lang) ?? "?") + "»" : "“" + (Inner(s, lang) ?? "?") + "”";
        }
    }
}
