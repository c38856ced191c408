/*
 * Turns stored history entries into sentences in the requested language, building each one from
 * translated templates and the values kept in the entry's arguments. Label is the main entry
 * point: it switches on the entry's type and uses Value, FieldLabel and NameOf to word the fields,
 * values and targets it mentions. PointLabel and When name saved copies, while Reason and Refusal
 * explain why something was kept or refused. Wherever a lookup comes back equal to its own key,
 * the code treats the translation as missing and falls back to another template or to the raw
 * text.
 */
using System;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    /// <summary>Turns history facts into words, in the language being read in right now. It is a
    /// function of the entry and the culture, so the same file reads in whichever language is asked
    /// for.</summary>
    public static class HistoryText
    {
        /// <summary>
        /// Arguments are formatted in the reader's culture (uk-UA or en-US), so numbers passed
        /// straight into a template, such as the counts in hist.rebase, follow that language's
        /// conventions.
        /// </summary>
        private static string F(string lang, string key, params object[] args)
        {
            return string.Format(lang == "uk" ? new CultureInfo("uk-UA") : new CultureInfo("en-US"),
                Strings.Get(lang, key), args);
        }

        /// <summary>A raw value read straight out of the file, said the way the editor would say it.</summary>
        public static string Value(string raw, string fieldId, string lang)
        {
            // A missing value is shown as a dash rather than as an empty string.
            if (raw == null) return "—";
            // Booleans are shown as the translated yes or no, never as the literal true or false.
            if (ValueLexer.IsBool(raw)) return Strings.Get(lang, raw == "true" ? "ui.yes" : "ui.no");
            FieldDef def = fieldId == null ? null : FieldCatalog.Get(fieldId);
            try
            {
                // Scalar may throw FormatException, and the catch below then returns the raw text
                // unchanged.
                double x = ValueLexer.Scalar(raw);
                // An rpm field is converted to the unit the editor displays it in and rounded to a
                // whole number, with no percent sign.
                if (def != null && def.Converter == "rpm")
                {
                    x = NumberInput.ToDisplay("rpm", x);
                    return NumFmt.Number(Math.Round(x), lang, 6);
                }
                string n = NumFmt.Number(x, lang, 6);
                // A percent sign is added when the raw text already ended with one or when the
                // field is a percent field, with the same non-breaking gap in Ukrainian that Hints
                // uses.
                return raw.EndsWith("%", StringComparison.Ordinal) || (def != null && def.Kind == "percent")
                    ? (lang == "uk" ? n + "\u00A0%" : n + "%") : n;
            }
            catch (FormatException) { return raw; }
        }

        /// <summary>A field, by its label — never by how it is spelled inside the file.</summary>
        public static string FieldLabel(string field, string lang)
        {
            // With no field named, a generic word stands in for it.
            if (string.IsNullOrEmpty(field)) return Strings.Get(lang, "hist.field");
            FieldDef def = FieldCatalog.Get(field);
            return def == null ? field : def.Label(lang);
        }

        /// <summary>What a reference points at, by the name the caller has it under, falling back to
        /// the part of the reference after its last colon.</summary>
        public static string NameOf(string reference, Func<string, string> names)
        {
            if (reference == null) return "";
            // The caller's name wins; otherwise "a:b:Knife" becomes "Knife", and a reference with
            // no colon is shown whole.
            string real = names == null ? null : names(reference);
            if (!string.IsNullOrEmpty(real)) return real;
            int colon = reference.LastIndexOf(':');
            return colon < 0 ? reference : reference.Substring(colon + 1);
        }

        private static string Changes(long n, string lang)
        {
            return NumFmt.Number(n, lang, 6) + " " + Plural.Pick(lang, n, Strings.Get(lang, "ui.forms.change"));
        }

        private static string Targeted(string type, JObject g, long n, string lang, Func<string, string> names)
        {
            string field = g.Str("field"), r = g.Str("ref");
            // A single change to one field on one target names all three; any other case falls
            // through to the per-card wording or to a bare count. For example, the key built for
            // type "off" is "hist.off.one".
            if (field != null && r != null && n <= 1)
            {
                string v = Value(g.Str("value"), field, lang);
                // Only a reset that also recorded the vanilla value passes it as a fourth
                // argument.
                if (type == "reset" && g.Has("vanilla"))
                    return F(lang, "hist.reset.one", FieldLabel(field, lang), NameOf(r, names), v,
                        Value(g.Str("vanilla"), field, lang));
                return F(lang, "hist." + type + ".one", FieldLabel(field, lang), NameOf(r, names), v);
            }
            if (r != null) return F(lang, "hist." + type + ".card", NameOf(r, names), Changes(n, lang));
            return F(lang, "hist." + type, Changes(n, lang));
        }

        /// <summary>Why a change was refused — by a gate, or by a known reason, falling back to the
        /// item being locked.</summary>
        public static string Refusal(string why, string lang)
        {
            // Anything after "gate:" is passed into the template unchanged, so "gate:x" shows "x".
            if (why != null && why.StartsWith("gate:", StringComparison.Ordinal))
                return F(lang, "off.reason.gate", why.Substring(5));
            // An unknown or untranslated reason reads as the item being locked.
            string key = "off.why." + (why ?? "other");
            string text = Strings.Get(lang, key);
            return text == key ? Strings.Get(lang, "off.why.locked") : text;
        }

        public static string Label(HistoryAct a, string lang, Func<string, string> names)
        {
            // A missing argument object is treated as empty. The count prefers the "n" argument
            // and otherwise uses the entry's own Changed.
            JObject g = a.Args ?? new JObject();
            long n = g.Long("n", a.Changed);
            switch (a.Type)
            {
                case "set":
                    // A set that changed many values without recording an old one is described as
                    // a bulk set rather than as an old-to-new change.
                    if (n > 1 && g.Str("old") == null)
                        return F(lang, "hist.setmany", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names),
                            NumFmt.Number(n, lang, 6) + " " + Plural.Pick(lang, n, Strings.Get(lang, "ui.forms.change")));
                    string one = F(lang, "hist.set", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names),
                        Value(g.Str("old"), g.Str("field"), lang), Value(g.Str("new"), g.Str("field"), lang));
                    return g.Str("prepatch") == null ? one : one + " " + F(lang, "hist.prepatch", g.Str("prepatch"));
                case "makelike": return F(lang, "hist.makelike", NameOf(g.Str("ref"), names), NameOf(g.Str("from"), names), n);
                case "off": case "reset": case "on": return Targeted(a.Type, g, n, lang, names);
                case "swap": return F(lang, "hist.swap", FieldLabel(g.Str("field"), lang), NameOf(g.Str("ref"), names));
                case "import": return F(lang, "hist.import", g.Str("source") ?? "?", n);
                case "restore": return F(lang, "hist.restore", PointLabel(g.Str("label"), g.Str("reason"), g.Str("utc"), lang));
                case "rebase": return F(lang, "hist.rebase", n);
                case "magmove":
                    // A single magazine move shows the new value, formatted as the weapon.magazine
                    // field; otherwise only the "moved" count is shown, with n as its default.
                    return g.Str("ref") != null && g.Str("value") != null
                        ? F(lang, "hist.magmove.one", NameOf(g.Str("ref"), names), Value(g.Str("value"), "weapon.magazine", lang))
                        : F(lang, "hist.magmove", g.Long("moved", n));
                case "external": return F(lang, "hist.external", n);
                case "text": return F(lang, "hist.text", Changes(n, lang));
                case "bisect": return F(lang, "hist.bisect", g.Long("round", 0), Changes(n, lang));
                case "table": return TableLabel(g, n, lang);
                case "addwhere": case "addstash": case "addworld": case "addasset": case "retext":
                case "addrecord": case "changerecord": case "removerecord":
                case "changestash": case "removestash": case "changeworld": case "removeworld":
                case "changeasset": case "removeasset":
                    // These entries are named by "name", then by "sid", then by "?".
                    return F(lang, "hist." + a.Type, g.Str("name") ?? g.Str("sid") ?? "?");
                case "freeze": return F(lang, "hist.freeze", n);
                // An unrecognised type still produces a line, showing the type itself and the
                // count.
                default: return F(lang, "hist.other", a.Type ?? "?", n);
            }
        }

        public static string OpText(string op, string operand, string lang)
        {
            double d;
            // The operand is read invariantly. When it is not a number, it is shown as written and
            // d stays 0, so add and pct then show a plus sign.
            string v = double.TryParse(operand ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                ? NumFmt.Number(d, lang, 6) : (operand ?? "");
            switch (op)
            {
                case "mul": return "×" + v;
                // A negative operand gets a true minus sign in front of its absolute value, so
                // "-5" reads "−5".
                case "add": return (d < 0 ? "−" : "+") + (d < 0 ? NumFmt.Number(-d, lang, 6) : v);
                // For example, "10" in English reads "+10%", and in Ukrainian it reads "+10 %"
                // with a non-breaking gap.
                case "pct": return (d < 0 ? "−" + NumFmt.Number(-d, lang, 6) : "+" + v) + (lang == "uk" ? "\u00A0%" : "%");
                case "set": return "=" + v;
                case "round": return "≈" + v;
                default: return op ?? "";
            }
        }

        private static string TableLabel(JObject g, long n, string lang)
        {
            string changes = Changes(n, lang);
            switch (g.Str("source"))
            {
                case "file": return F(lang, "hist.table.file", g.Str("file") ?? "?", changes);
                case "cli": return F(lang, "hist.table.cli", g.Str("file") ?? "?", changes);
                case "paste": return F(lang, "hist.table.paste", changes);
                case "bulk": return F(lang, "hist.table.bulk", OpText(g.Str("op"), g.Str("operand"), lang), changes);
                case "fill": return F(lang, "hist.table.fill", changes);
                case "reset": return F(lang, "hist.table.reset", changes);
                case "take": return F(lang, "hist.table.take", g.Str("from") ?? "?", changes);
                // An unknown or missing source is worded the same way as a paste.
                default: return F(lang, "hist.table.paste", changes);
            }
        }

        public static string When(string utc, string lang)
        {
            DateTime t;
            // The text is read as UTC and shown as local day.month hour:minute; text that cannot
            // be parsed gives an empty string.
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return "";
            return t.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>A copy's own name — or, for one nobody named, its reason and the time it was
        /// kept, translated the way every other reason is.</summary>
        public static string PointLabel(string label, string reason, string utc, string lang)
        {
            // A given label is always used as it stands. An unnamed copy is described by its
            // reason, which defaults to "manual".
            if (!string.IsNullOrEmpty(label)) return label;
            string key = "cp.reason." + (reason ?? "manual");
            string fmt = Strings.Get(lang, key);
            // An untranslated reason is shown raw, or as an empty string when null; a translated
            // one has the kept time filled in.
            return fmt == key ? (reason ?? "") : string.Format(CultureInfo.InvariantCulture, fmt, When(utc, lang));
        }

        public static string PointLabel(HistoryPoint p, string lang)
        {
            return PointLabel(p.Label, p.Reason, p.Utc, lang);
        }

        /// <summary>Why a backup was kept, with the note filled in — for an import or a share, the note
        /// is itself read as a refusal reason where one is known.</summary>
        public static string Reason(string reason, string note, string lang)
        {
            // An unknown reason falls back to the "user" template.
            string key = "off.reason." + (reason ?? "user");
            string fmt = Strings.Get(lang, key);
            if (fmt == key) fmt = Strings.Get(lang, "off.reason.user");
            // The note is only used when the template has a place for it.
            if (fmt.IndexOf("{0}", StringComparison.Ordinal) >= 0)
            {
                string shown = note ?? "?";
                if (reason == "import" || reason == "share")
                {
                    string why = Strings.Get(lang, "off.why." + (note ?? "other"));
                    // A note with no translation, which comes back still starting with "off.why.",
                    // is shown as written.
                    shown = why.StartsWith("off.why.", StringComparison.Ordinal) ? (note ?? "?") : why;
                }
                return string.Format(CultureInfo.InvariantCulture, fmt, shown);
            }
            return fmt;
        }
    }
}
