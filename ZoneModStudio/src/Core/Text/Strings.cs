// Embedded resources: "ZoneModStudio.strings.<lang>.json" (flat object key→text) and "ZoneModStudio.<name>" for ResourceText(name).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZoneModStudio.Core.Text {
    /// <summary>
    /// The interface texts in Ukrainian and English, read from the library's embedded string
    /// tables. A key missing from the table (or a table missing altogether) gives the key itself.
    /// </summary>
    public static class Strings {
        const string Prefix = "ZoneModStudio.";
        static readonly object Gate = new object();
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        static string lang;

        /// <summary>The language Get(key) and Format use; until set, the system's.</summary>
        public static string Lang {
            get { return lang ?? DefaultLang(); }
            set { lang = value; }
        }

        /// <summary>"uk" on a Ukrainian system, else "en".</summary>
        public static string DefaultLang() {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "uk" ? "uk" : "en";
        }

        public static string Get(string key) { return Get(Lang, key); }

        public static string Get(string lang, string key) {
            string v;
            return key != null && Table(lang).TryGetValue(key, out v) ? v : key;
        }

        public static string Format(string key, params object[] args) {
            return string.Format(CultureInfo.InvariantCulture, Get(key), args);
        }

        /// <summary>An embedded resource's text; throws FileNotFoundException when it is not embedded.</summary>
        public static string ResourceText(string name) {
            using (Stream s = typeof(Strings).Assembly.GetManifestResourceStream(Prefix + name)) {
                if (s == null) throw new FileNotFoundException("embedded resource not found: " + Prefix + name);
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        static Dictionary<string, string> Table(string lang) {
            lock (Gate) {
                Dictionary<string, string> t;
                if (tables.TryGetValue(lang ?? "", out t)) return t;
                t = new Dictionary<string, string>();
                string name = "strings." + lang + ".json";
                if (typeof(Strings).Assembly.GetManifestResourceInfo(Prefix + name) != null) {
                    JObject o = Json.ParseObject(ResourceText(name));
                    foreach (string k in o.Keys) { string v = o.Str(k); if (v != null) t[k] = v; }
                }
                tables[lang ?? ""] = t;
                return t;
            }
        }
    }
}
