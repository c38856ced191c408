using System;
using System.Text;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Stats
{
    // One beat: seven keys, nothing else. What is shown and what travels are
    // the same object serialized.
    public sealed class StatsBeat
    {
        public string Id,               // the install's random ID
                      App, Game, Lang,  // app version, game key, UI language
                      Win;              // "10" | "11"
        public int Build,               // builds since the last accepted report
                   Install;             // installs since the last accepted report

        public JObject ToJson()
        {
            // "ev" is always present, even when both counts are zero.
            JObject j = new JObject { ["v"] = 1L, ["id"] = Id, ["app"] = App, ["game"] = Game, ["lang"] = Lang, ["win"] = Win };
            JObject ev = new JObject();
            ev["build"] = (long)Build;
            ev["install"] = (long)Install;
            j["ev"] = ev;
            return j;
        }

        public string Json() { return Core.Text.Json.Compact(ToJson()); }

        // Returns null when the beat is sound, else the field that makes it
        // unsendable.
        public string Problem()
        {
            // The first failing field in this order is returned. Id is not lowercased here, so an
            // uppercase ID is refused.
            if (Id == null || !StatsInfo.Guid4.IsMatch(Id)) return "id";
            if (App == null || !StatsInfo.AppVersion.IsMatch(App)) return "app";
            if (Game == null || !StatsInfo.GameKey.IsMatch(Game)) return "game";
            if (Lang != "uk" && Lang != "en") return "lang";
            if (Win != "10" && Win != "11") return "win";
            if (Build < 0 || Build > StatsInfo.EventCap) return "ev";
            if (Install < 0 || Install > StatsInfo.EventCap) return "ev";
            // Size is checked last, over the exact text that would be sent.
            if (Encoding.UTF8.GetByteCount(Json()) > StatsInfo.MaxBody) return "size";
            return null;
        }

        // For display: a line break after each top-level comma. The text sent
        // stays on one line.
        public static string Pretty(string json)
        {
            // Null gives "", and empty stays empty.
            if (string.IsNullOrEmpty(json)) return json ?? "";
            StringBuilder o = new StringBuilder(json.Length + 16);
            int depth = 0;
            bool str = false, esc = false;
            foreach (char ch in json)
            {
                o.Append(ch);
                if (str)
                {
                    // An escaped quote does not end the string, so commas inside values never get
                    // a break.
                    if (esc) esc = false; else if (ch == '\\') esc = true; else if (ch == '"') str = false;
                    continue;
                }
                if (ch == '"') { str = true; continue; }
                if (ch == '{' || ch == '[') { depth++; continue; }
                if (ch == '}' || ch == ']') { depth--; continue; }
                // Only top-level commas break: in {"v":1,"ev":{"build":0,"install":0}} the break
                // follows "v":1 and none goes inside "ev".
                if (ch == ',' && depth == 1) o.Append("\n ");
            }
            return o.ToString();
        }

        // The same text with the display-only line breaks taken out.
        public static string Flat(string shown) { return (shown ?? "").Replace("\n ", ""); }

        // What the delete button sends. It has to be the JSON writer and not String
        // .Format: a format string is read for '{' and '}'.
        public static string ForgetJson(string id)
        {
            return Core.Text.Json.Compact(new JObject { ["v"] = 1L, ["id"] = id });
        }
    }
}
