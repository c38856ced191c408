using System.Text;

namespace ZoneModStudio.Core.Text {
    /// <summary>
    /// Ukrainian to Latin by the national table of 2010: "Аптечка «Лікар»" gives
    /// "Aptechka «Likar»". Other characters stay as they are.
    /// </summary>
    public static class Translit {
        const string Cyr = "абвгґдеєжзиіїйклмнопрстуфхцчшщьюя";
        // Word-initial forms of є, ї, й, ю, я; elsewhere the second table applies.
        static readonly string[] Lat = { "a", "b", "v", "h", "g", "d", "e", "ie", "zh", "z", "y", "i", "i", "i", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "iu", "ia" };
        static readonly string[] First = { "a", "b", "v", "h", "g", "d", "e", "ye", "zh", "z", "y", "i", "yi", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "yu", "ya" };

        public static string ToLatin(string s) {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length + 8);
            bool inWord = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i], lo = char.ToLowerInvariant(c);
                int k = Cyr.IndexOf(lo);
                bool prevCyr = i > 0 && Cyr.IndexOf(char.ToLowerInvariant(s[i - 1])) >= 0;
                // The apostrophe inside a word is dropped: "м'ята" gives "miata".
                if ((c == '\'' || c == '’' || c == 'ʼ') && prevCyr && i + 1 < s.Length && Cyr.IndexOf(char.ToLowerInvariant(s[i + 1])) >= 0) continue;
                bool wordStart = !inWord;
                inWord = char.IsLetter(c);
                if (k < 0) { sb.Append(c); continue; }
                string t = wordStart ? First[k] : Lat[k];
                // "зг" is written "zgh", to keep it apart from "ж".
                if (lo == 'г' && i > 0 && char.ToLowerInvariant(s[i - 1]) == 'з') t = "gh";
                if (c != lo && t.Length > 0) {
                    // All capitals stay all capitals ("ЖУК" gives "ZHUK"); else only the first letter.
                    bool word = (i + 1 < s.Length && char.IsUpper(s[i + 1])) || (i > 0 && char.IsUpper(s[i - 1]));
                    t = word ? t.ToUpperInvariant() : char.ToUpperInvariant(t[0]) + t.Substring(1);
                }
                sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A mod name from any text: Latin letters, digits and underscores, words joined with
        /// capitals ("Моя зброя" gives "MoiaZbroia"), at most 32 characters, "MyMod" when nothing is left.
        /// </summary>
        public static string SuggestModName(string s) {
            string t = ToLatin(s ?? "");
            var sb = new StringBuilder();
            bool cap = true;
            foreach (char c in t) {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok) { cap = true; continue; }
                sb.Append(cap ? char.ToUpperInvariant(c) : c);
                cap = false;
            }
            string n = sb.ToString().Trim('_');
            if (n.Length > 32) n = n.Substring(0, 32).TrimEnd('_');
            // A name ending in "_P" would read as the pak suffix.
            while (n.EndsWith("_P", System.StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 2).TrimEnd('_');
            return n.Length == 0 ? "MyMod" : n;
        }
    }
}
