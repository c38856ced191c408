using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>Displayed values and the Ukrainian action words. A text is written for
    /// <b>one</b> value \u2014 another action with the same word is worse than none.</summary>
    public static class CheckTexts
    {
        public static double? Display(FieldDef def, string literal)
        {
            if (literal == null) return null;
            try
            {
                var n = ValueLexer.Scalar(literal);
                // For an rpm field a non-positive value has no display number and gives null.
                return def != null && def.Converter == "rpm"
                    ? (n > 0 ? (double?)NumberInput.ToDisplay("rpm", n) : null) : (double?)n;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>How a value reads where the player meets it \u2014 the same number the
        /// config editor shows, unit included. The raw file word is never the answer.</summary>
        public static string Shown(FieldDef def, string literal, string lang)
        {
            var n = Display(def, literal);
            if (!n.HasValue) return literal ?? "";
            var kind = def != null ? def.Kind : ValueLexer.KindOf(literal);
            var text = Hints.Num(n.Value, lang, kind == "int" && (def == null || def.Converter == null) ? "int" : "float");
            // The percent sign is added when the field is a percent kind or the literal itself
            // ends in '%'; Ukrainian puts a no-break space before it.
            if ((def != null && def.Kind == "percent") || literal.EndsWith("%", StringComparison.Ordinal))
                text += lang == "uk" ? "\u00A0%" : "%";
            return text;
        }

        /// <summary>The value the game echoed (<c>fct: setmoveforwardivelocitymultiplier: 1</c>),
        /// read off the log and turned into the display number the player types. Shown back so a
        /// wrong number is caught before it costs a relaunch \u2014 nothing is judged from it.</summary>
        /// <returns>the invariant number text, or null when it is not a number <b>at all</b> \u2014
        /// zero and negative both pass: typing 0 is an answer ("it no longer matches"), never
        /// "could not be read"</returns>
        public static string ParseSeen(string text, string lang)
        {
            double n;
            string err;
            var t = (text ?? "").Trim();
            // A trailing '%' is stripped so "25 %" and "25" read the same.
            if (t.EndsWith("%", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1).Trim();
            return t.Length > 0 && NumberInput.TryParse(t, "float", lang, out n, out err)
                ? n.ToString("R", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>The echoed value as the input wants it (a percentage is shown ×100), so the
        /// dialog can offer it pre-filled instead of making the player convert by hand.</summary>
        public static string SeenInput(FieldDef def, string seen, string lang)
        {
            double n;
            if (seen == null || !double.TryParse(seen, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return "";
            var text = Hints.Num(n, lang, def != null && def.Kind == "int" && def.Converter == null ? "int" : "float");
            return def != null && def.Kind == "percent" ? text + (lang == "uk" ? "\u00A0%" : "%") : text;
        }

        /// <summary>The rule key authored for this field; else the one for when the setting is
        /// applied; null when neither has a text.</summary>
        public static string RuleKey(CheckRow r, string lang)
        {
            if (r.Def != null)
            {
                var k = "check.rule." + r.Def.Id;
                // A string lookup returns its own key when no text exists, so equality with the
                // key means no text.
                if (Strings.Get(lang, k) != k) return k;
            }
            var w = "check.rule." + (r.VisibleWhen ?? "unknown");
            return Strings.Get(lang, w) != w ? w : null;
        }

        public static string RatioText(double ratio, string lang)
        {
            // A ratio within 0.02 of 0.25 uses the quarter word; any other prints as ×ratio at two
            // significant figures, e.g. 0.5 gives ×0.5.
            return Math.Abs(ratio - 0.25) < 0.02 ? Strings.Get(lang, "check.ratio.quarter")
                : "\u00D7" + NumFmt.Number((double)Relative.RoundSignificant((decimal)ratio, 2), lang, 6);
        }

        // the item's name IS its proper name \u2014 text pasted into a file is read as material,
        // and the two proper-name systems are not interchangeable: «…» is Ukrainian, “…” is English
        public static string QuoteName(string name, string lang)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            // Inner quotes of the same system are swapped for the nested pair so the outer pair
            // stays unambiguous.
            return lang == "uk"
                ? "«" + name.Replace('«', '„').Replace('»', '“') + "»"
                : "“" + name.Replace('“', '‘').Replace('”', '’') + "”";
        }

        static string QuoteItem(string text, string item, string lang)
        {
            return text.Replace("«{item}»", QuoteName(item, lang)).Replace("“{item}”", QuoteName(item, lang));
        }

        /// <summary>The instruction reads what IS on the line. The <i>size</i> of a change is the
        /// line's business, so a field may name its own rewriting rule at that size (a base cost at
        /// exactly four times is a tier pricing pattern, not an edit of this item) \u2014 but a
        /// direction is one fact, read once: the field's per-direction prose, else the universal
        /// pair. No authored field may say "increase" while the line writes "\u0437\u043D\u0438\u0436\u0435\u043D\u043D\u044F".</summary>
        public static string Instruction(CheckRow r, string lang, string item, string trader, string min, string max)
        {
            var d = r.Def;
            if (d == null || d.CheckHow(lang) == null)
                return Strings.Get(lang, "check.how.generic");
            var vanilla = Shown(d, r.Main.Vanilla, lang);
            var now = Shown(d, r.Main.Value, lang);
            var before0 = Display(d, r.Main.Vanilla);
            var now0 = Display(d, r.Main.Value);
            // No ratio is given when either value is unreadable or the old value is zero.
            var ratio = before0.HasValue && now0.HasValue && before0.Value != 0
                ? RatioText(now0.Value / before0.Value, lang) : "";
            // an EXACT quarter already prints the word ("у чотири рази дешевшим");
            // the digit is only for a ratio with no word of its own
            if (d.Id == "item.cost" && before0.HasValue && now0.HasValue && before0.Value != 0
                && Math.Abs(now0.Value / before0.Value - 0.25) < 0.02)
                return QuoteItem(Strings.Get(lang, "check.how.trade.quarter"), item, lang)
                    .Replace("{item}", item ?? "");
            // The direction is down only when both values are read and the new one is smaller;
            // equal or unreadable counts as up.
            var dirKey = "check.dir." + d.Id + "." + (now0.HasValue && before0.HasValue && now0.Value < before0.Value ? "down" : "up");
            var dirWord = Strings.Get(lang, dirKey);
            if (dirWord == dirKey) dirWord = Strings.Get(lang, now0.HasValue && before0.HasValue && now0.Value < before0.Value ? "check.dir.down" : "check.dir.up");
            // Fire mode overrides the field's text; after the placeholders are filled, doubled
            // spaces and " )" left by empty ones are tidied.
            return QuoteItem(r.SemiAuto ? Strings.Get(lang, "check.how.rpm.semiauto")
                : r.SingleShot ? Strings.Get(lang, "check.how.rpm.ready") : d.CheckHow(lang), item, lang)
                .Replace("{item}", item ?? "").Replace("{trader}", trader ?? "")
                .Replace("{old}", vanilla).Replace("{new}", now).Replace("{unit}", d.Unit(lang) ?? "")
                .Replace("{ratio}", ratio).Replace("{direction}", dirWord)
                .Replace("{label}", d.Label(lang))
                .Replace("{min}", min ?? now).Replace("{max}", max ?? now).Replace("  ", " ").Replace(" )", ")");
        }
    }

    /// <summary>One line of the diagnosis: a verdict plus the ways out. Evidence arguing
    /// <b>against</b> the verdict is part of the same object \u2014 it never lives elsewhere.</summary>
    public sealed class DiagnosisLine
    {
        public string Pattern;
        public string Tone;     // ok | srv | client | later | wait
        public string Key;      // text key
        public string[] Args = new string[0];
        public CheckRow Row;
        public string Family;
        public string Section;

        public readonly List<string> Reasons = new List<string>();
        public readonly List<string> Actions = new List<string>();
    }
}
