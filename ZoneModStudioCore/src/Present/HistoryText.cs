/*
 * Produces one-line readable labels for change-history acts, checkpoints and the reasons a change
 * was refused or switched off. Label branches on the act's type, reads its arguments from a
 * JObject, and builds the line from Value, FieldLabel and NameOf. Record names come from a lookup
 * the caller passes in. Where a Strings lookup gives back its own key, Refusal, PointLabel and
 * Reason treat the template as missing and fall back.
 */
using System;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // Readable labels for the change history.
    public static class HistoryText
    {
        /// <summary>
        /// Unlike the other formatting here, this fills templates with the language's culture, so
        /// raw numeric arguments such as n are formatted for that language.
        /// </summary>
        private static string F(string lang, string key, params object[] args)
        {
            return string.Format(new System.Globalization.CultureInfo(lang == "uk" ? "uk-UA" : "en-US"), Strings.Get(lang, key), args);
        }

        /// <summary>
        /// Booleans give yes or no, and non-numeric raw text comes back unchanged. An rpm field is
        /// converted and rounded with Math.Round's default, which rounds halves to even, so 2.5
        /// becomes 2. A percent sign is added when the raw text ends with one or the field's kind
        /// is percent.
        /// </summary>
        public static string Value(string raw, string fieldId, string lang)
        {
            if (raw == null) return "—";
            if (ValueLexer.IsBool(raw)) return Strings.Get(lang, raw == "true" ? "ui.yes" : "ui.no");
            var def = fieldId == null ? null : FieldCatalog.Get(fieldId);
            double v;
            try { v = ValueLexer.Scalar(raw); }
            catch (FormatException) { return raw; }
            if (def != null && def.Converter == "rpm")
            {
                v = NumberInput.ToDisplay("rpm", v);
                return NumFmt.Number(Math.Round(v), lang, 6);
            }
            return NumFmt.Number(v, lang, 6) + (raw.EndsWith("%", StringComparison.Ordinal) || (def != null && def.Kind == "percent") ? (lang == "uk" ? "\u00A0%" : "%") : "");
        }

        public static string FieldLabel(string field, string lang)
        {
            // An empty field id gets the generic field label; an id FieldCatalog does not know is
            // shown as it is.
            if (string.IsNullOrEmpty(field)) return Strings.Get(lang, "hist.field");
            var def = FieldCatalog.Get(field);
            return def == null ? field : def.Label(lang);
        }

        // A reference without a known name falls back to its last segment.
        public static string NameOf(string reference, Func<string, string> names)
        {
            if (reference == null) return "";
            var n = names == null ? null : names(reference);
            if (!string.IsNullOrEmpty(n)) return n;
            var colon = reference.LastIndexOf(':');
            return colon < 0 ? reference : reference.Substring(colon + 1);
        }

        private static string Changes(long n, string lang)
        {
            // A count followed by the plural form of "change" that fits it.
            return NumFmt.Number(n, lang, 6) + " " + Plural.Pick(lang, n, Strings.Get(lang, "ui.forms.change"));
        }

        // One field on one record says what it did, more than one says how many changes it made.
        private static string Targeted(string type, JObject g, long n, string lang, Func<string, string> names)
        {
            var field = g.Str("field");
            var r = g.Str("ref");
            if (field != null && r != null && n <= 1)
            {
                var v = Value(g.Str("value"), field, lang);
                if (type == "reset" && g.Has("vanilla"))
                    return F(lang, "hist.reset.one", FieldLabel(field, lang), NameOf(r, names), v, Value(g.Str("vanilla"), field, lang));
                return F(lang, "hist." + type + ".one", FieldLabel(field, lang), NameOf(r, names), v);
            }
            if (r != null) return F(lang, "hist." + type + ".card", NameOf(r, names), Changes(n, lang));
            return F(lang, "hist." + type, Changes(n, lang));
        }

        public static string Refusal(string why, string lang)
        {
            // "gate:" followed by a name fills that name into the gate template.
            if (why != null && why.StartsWith("gate:", StringComparison.Ordinal)) return F(lang, "off.reason.gate", why.Substring(5));
            var key = "off.why." + (why ?? "other");
            var t = Strings.Get(lang, key);
            // An unknown reason falls back to the locked wording.
            return t == key ? Strings.Get(lang, "off.why.locked") : t;
        }

        public static string Label(HistoryAct a, string lang, Func<string, string> names)
        {
            // A missing argument object is replaced by an empty one, so the lookups below run
            // against an object rather than null.
            var g = a.Args ?? new JObject();
            // The "n" argument wins over the act's own Changed count.
            var n = g.Long("n", a.Changed);
            switch (a.Type)
            {
                case "set":
                {
                    // A generated set's rows carry no values, so they say what they did and to how many.
                    if (n > 1 && g.Str("old") == null)
                        return F(lang, "hist.setmany", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names), NumFmt.Number(n, lang, 6) + " " + Plural.Pick(lang, n, Strings.Get(lang, "ui.forms.change")));
                    // A single edit shows the old and the new value.
                    return F(lang, "hist.set", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names), Value(g.Str("old"), g.Str("field"), lang), Value(g.Str("new"), g.Str("field"), lang));
                }
                case "makelike":
                    return F(lang, "hist.makelike", NameOf(g.Str("ref"), names), NameOf(g.Str("from"), names), n);
                case "off":
                case "reset":
                case "on":
                    return Targeted(a.Type, g, n, lang, names);
                case "swap":
                    return F(lang, "hist.swap", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names));
                case "import":
                    return F(lang, "hist.import", g.Str("source") ?? "?", n);
                case "restore":
                    return F(lang, "hist.restore", PointLabel(g.Str("label"), g.Str("reason"), g.Str("utc"), lang));
                case "rebase":
                    return F(lang, "hist.rebase", n);
                case "magmove":
                    // One weapon's own magazine, by name and with the value it now holds.
                    if (g.Str("ref") != null && g.Str("value") != null)
                        return F(lang, "hist.magmove.one", NameOf(g.Str("ref"), names), Value(g.Str("value"), "weapon.magazine", lang));
                    // The "moved" argument wins over n.
                    return F(lang, "hist.magmove", g.Long("moved", n));
                case "external":
                    return F(lang, "hist.external", n);
                case "text":
                    return F(lang, "hist.text", Changes(n, lang));
                case "bisect":
                    return F(lang, "hist.bisect", g.Long("round", 0), Changes(n, lang));
            }
            // An unknown type still gets a line that shows the type text, or "?" without one.
            return F(lang, "hist.other", a.Type ?? "?", n);
        }

        public static string When(string utc, string lang)
        {
            DateTime t;
            // The text is read as UTC. Text that does not parse, including null, gives an empty
            // string.
            if (!DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t)) return "";
            // Shown in local time as day.month hours:minutes.
            return t.ToLocalTime().ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A remembered name wins, then a machine reason the existing key set already words, then the reason as it is.
        public static string PointLabel(string label, string reason, string utc, string lang)
        {
            if (!string.IsNullOrEmpty(label)) return label;
            // A missing reason is treated as "manual", and the wording found is filled with the
            // time from When.
            var key = "cp.reason." + (reason ?? "manual");
            var t = Strings.Get(lang, key);
            // A reason with no wording is shown raw, or as empty when it is null.
            return t == key ? (reason ?? "") : string.Format(System.Globalization.CultureInfo.InvariantCulture, t, When(utc, lang));
        }

        public static string PointLabel(HistoryPoint p, string lang)
        {
            return PointLabel(p.Label, p.Reason, p.Utc, lang);
        }

        public static string Reason(string reason, string note, string lang)
        {
            var key = "off.reason." + (reason ?? "user");
            var t = Strings.Get(lang, key);
            if (t == key) t = Strings.Get(lang, "off.reason.user");
            // A wording without a placeholder needs no argument and is returned as is.
            if (t.IndexOf("{0}", StringComparison.Ordinal) < 0) return t;
            var arg = note ?? "?";
            // For import and share, the note is worded through the off.why templates when one
            // exists; otherwise the raw note is used, or "?" when there is none.
            if (reason == "import" || reason == "share")
            {
                var why = Strings.Get(lang, "off.why." + (note ?? "other"));
                if (!why.StartsWith("off.why.", StringComparison.Ordinal)) arg = why;
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, t, arg);
        }
    }
}
