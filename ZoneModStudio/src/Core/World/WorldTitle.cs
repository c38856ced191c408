/*
 * Reads, writes and checks a record's bilingual title object, with uk and en entries, under a
 * chosen field that defaults to title.
 */
using System;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    // Titles. A record may carry title.uk and/or title.en.
    public static class WorldTitle
    {
        public const int Max = 48;

        // The title to show: the asked language, else the other one, else the
        // kind's own name.
        public static string Of(JObject rec, string field, string lang)
        {
            JObject t = rec == null ? null : rec.Obj(field ?? "title");
            string s = t == null ? null : t.Str(lang);
            // Only uk and en alternate: any asked language other than uk falls back to uk.
            if (string.IsNullOrEmpty(s) && t != null) s = t.Str(lang == "uk" ? "en" : "uk");
            if (!string.IsNullOrEmpty(s)) return s;
            // With neither language set, the kind's localized name is shown; a null record gives
            // an empty string.
            return rec != null ? Strings.Get(lang, WorldOps.KindKey(rec.Str("kind"))) : "";
        }

        public static void Set(JObject rec, string field, string uk, string en)
        {
            JObject t = rec.Ensure(field ?? "title");
            t["uk"] = uk ?? "";
            t["en"] = en ?? "";
        }

        // The title as currently typed - never leaks the other language.
        public static string Raw(JObject rec, string field, string lang)
        {
            JObject t = rec == null ? null : rec.Obj(field ?? "title");
            return t == null ? "" : t.Str(lang) ?? "";
        }

        // When required, at least one language must be present.
        public static string Problem(JObject rec, string field, bool required)
        {
            string uk = Raw(rec, field, "uk"), en = Raw(rec, field, "en");
            // Returns a message key rather than text; blank after trimming in both languages fails
            // only when a title is required.
            if (required && uk.Trim().Length == 0 && en.Trim().Length == 0) return "world.name.empty";
            foreach (string v in new string[] { uk, en })
            {
                // uk is checked before en and the first failing value decides; length is measured
                // untrimmed, so 49 characters including spaces is too long.
                if (v.Length > Max || (v.Length > 0 && OwnText.Problem(v, true) != null))
                    return v.Length > Max ? "own.text.long" : "own.text.bad";
            }
            return null;
        }
    }
}
