/*
 * Turns stored raw values into display text and builds the hint and warning sentences the field
 * editor shows. ValueText.Of formats one raw value from its kind, converter and unit. Hints grades
 * a ClassRange by its count, distinct values and percentiles into a sentence, flags a value
 * outside the class's minimum and maximum, joins game bounds and class behaviour into a tooltip,
 * and collects Caution items before saving. Numbers are formatted for the language first, then
 * placed into Strings templates with invariant-culture string.Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // The editor's word for a stored value and the reasons it is asked to stop and think.
    public sealed class Caution
    {
        // Rule is the engine's vocabulary (zero, x10, range, subtle), the editor picks its own words for it.
        public string Rule;
        /// <summary>
        /// The finished sentence in the requested language.
        /// </summary>
        public string Text;
    }

    public static class ValueText
    {
        /// <summary>
        /// Checks run in order: null gives a dash, booleans give yes or no, and non-numeric or
        /// unparsable text comes back as raw. Only numbers get converted, get a percent sign or get
        /// a unit.
        /// </summary>
        public static string Of(FieldDef def, string kind, string raw, string lang, bool withUnit)
        {
            if (raw == null) return "—";
            if (kind == "bool" || ValueLexer.IsBool(raw))
                return Strings.Get(lang, raw == "true" ? "ui.yes" : "ui.no");
            var vk = ValueLexer.KindOf(raw);
            if (vk != "int" && vk != "float" && vk != "percent") return raw;
            double v;
            try { v = ValueLexer.Scalar(raw); }
            catch (FormatException) { return raw; }
            string num;
            if (def != null && def.Converter == "rpm")
            {
                // A zero or negative rpm value shows a dash instead of a converted number.
                if (v <= 0) return "—";
                num = NumFmt.Number(Math.Round(NumberInput.ToDisplay("rpm", v), MidpointRounding.AwayFromZero), lang, 0);
            }
            else
            {
                var pct = vk == "percent" || kind == "percent";
                // Ukrainian puts a non-breaking space before the percent sign.
                num = NumFmt.Number(v, lang, 6) + (pct ? (lang == "uk" ? "\u00A0%" : "%") : "");
            }
            // The unit is added only on request and when a field definition is present; an empty
            // unit leaves the number alone.
            var unit = withUnit && def != null ? def.Unit(lang) : null;
            return string.IsNullOrEmpty(unit) ? num : num + " " + unit;
        }
    }

    public static class Hints
    {
        // Decides both the label and the formatting.
        public static string KindFor(FieldDef def, string kind)
        {
            // An rpm field counts as int whatever its stored kind; everything else, percent
            // included, counts as float.
            if (kind == "int" || (def != null && def.Converter == "rpm")) return "int";
            return "float";
        }

        public static string Num(double v, string lang, string kind)
        {
            // An int is rounded half away from zero. A float passes 3 instead of 2 to
            // NumFmt.Number when its magnitude is above zero and below 0.1: 0.05 takes 3, while
            // 0.1 and 0 take 2.
            return kind == "int"
                ? NumFmt.Number(Math.Round(v, 0, MidpointRounding.AwayFromZero), lang, 0)
                : NumFmt.Number(v, lang, Math.Abs(v) > 0 && Math.Abs(v) < 0.1 ? 3 : 2);
        }

        private static string Pct(string n, string lang, bool percent)
        {
            if (!percent) return n;
            return lang == "uk" ? n + "\u00A0%" : n + "%";
        }

        public static string ClassIn(string cls, string lang)
        {
            return Strings.Get(lang, "class." + cls + ".in");
        }

        public static string ClassAny(string cls, string lang)
        {
            return Strings.Get(lang, "class." + cls + ".any");
        }

        // A card wears this, so it begins a sentence.
        private static string Cap(string s, string lang)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Upper-cases only the first character, using the language's culture.
            return char.ToUpper(s[0], new CultureInfo(lang == "uk" ? "uk-UA" : "en-US")) + s.Substring(1);
        }

        public static string ClassLine(ClassRange r, string cls, string lang, string kind, bool percent)
        {
            // A single record, or none, says nothing about its class.
            if (r == null || cls == null || r.N <= 1) return null;
            var who = ClassIn(cls, lang);
            // When every record holds the same value, one "all" line reports it.
            if (r.Distinct.Count == 1)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.all"), Cap(who, lang), Pct(Num(r.Min, lang, kind), lang, percent));
            // Eight records or more are summarised by the 10th to 90th percentile, or by the
            // median alone when those two coincide.
            if (r.N >= 8)
            {
                if (r.P10 == r.P90)
                    return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.typical.one"),
                        Pct(Num(r.P50, lang, kind), lang, percent), who);
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.typical"),
                    Num(r.P10, lang, kind), Pct(Num(r.P90, lang, kind), lang, percent), who);
            }
            // Four to seven records show the plain minimum and maximum.
            if (r.N >= 4)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.range"),
                    Cap(who, lang), Num(r.Min, lang, kind), Pct(Num(r.Max, lang, kind), lang, percent));
            // Two or three different values is an enumeration, a range line would be a lie about the gaps in it.
            var parts = new List<string>();
            foreach (var d in r.Distinct) parts.Add(Pct(Num(d, lang, kind), lang, percent));
            // Example: distinct values 1, 2 and 5 become "1, 2" + the hint.and text + "5".
            var list = parts.Count == 1 ? parts[0]
                : string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + Strings.Get(lang, "hint.and") + parts[parts.Count - 1];
            return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.values"), Cap(who, lang), list);
        }

        // Only when the stored value sits outside what the class's own records use.
        public static string OutsideLine(ClassRange r, string cls, double value, string lang, string kind, bool percent)
        {
            // Fewer than four records are too few to call a value unusual. A value equal to Max or
            // Min is not outside.
            if (r == null || cls == null || r.N < 4) return null;
            if (value > r.Max)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.above"),
                    ClassAny(cls, lang), Pct(Num(r.Max, lang, kind), lang, percent));
            if (value < r.Min)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.below"),
                    ClassAny(cls, lang), Pct(Num(r.Min, lang, kind), lang, percent));
            return null;
        }

        // The game's own bounds first, then how this class's records behave.
        public static string RangeTip(ClassRange r, string cls, string lang, string kind, bool percent,
            double? gameMin = null, double? gameMax = null)
        {
            var parts = new List<string>();
            // Game bounds appear only when both are given.
            if (gameMin != null && gameMax != null)
                parts.Add(string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.game"),
                    Pct(Num(gameMin.Value, lang, kind), lang, percent), Pct(Num(gameMax.Value, lang, kind), lang, percent)));
            var graded = ClassLine(r, cls, lang, kind, percent);
            // graded being non-null guarantees r is not null. For eight or more records the
            // percentile line gains the record count and the full minimum and maximum, since the
            // percentiles hide the extremes.
            if (graded != null && r.N >= 8)
            {
                parts.Add(graded + " " + string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.n"),
                    NumFmt.Number(r.N, lang, 6) + " " + Plural.Pick(lang, r.N, Strings.Get(lang, "ui.forms.record"))) + ".");
                parts.Add(string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.minmax"),
                    Pct(Num(r.Min, lang, kind), lang, percent), Pct(Num(r.Max, lang, kind), lang, percent)));
            }
            else if (graded != null)
            {
                parts.Add(graded + ".");
            }
            // Parts are joined with single spaces; with no parts there is no tooltip.
            return parts.Count == 0 ? null : string.Join(" ", parts.ToArray());
        }

        public static string Ratio(double k, string lang)
        {
            // Always states a factor of 1 or more, so k = 0.05 is shown as 1/k = 20, passed
            // through Relative.RoundSignificant with 2. A k below 1 must not be zero.
            return k >= 1
                ? NumFmt.Number((double)Relative.RoundSignificant((decimal)k, 2), lang, 6)
                : NumFmt.Number((double)Relative.RoundSignificant((decimal)(1 / k), 2), lang, 6);
        }

        // Shown to the user before they save: zero where the field gives it a meaning, an order of magnitude, a subtle repricing, and values outside the game's bounds.
        public static List<Caution> Cautions(FieldDef def, string kind, double? original, double value, double? gameMin, double? gameMax, string lang)
        {
            var list = new List<Caution>();
            // Percent is taken from kind alone here.
            var pct = kind == "percent";
            // The field's own wording for zero, when it has one.
            if (original != null && value == 0 && original.Value != 0 && def != null && def.Zero(lang) != null)
                list.Add(new Caution { Rule = "zero", Text = def.Zero(lang) });
            // A change by a factor of ten or more either way.
            if (original != null && original.Value != 0 && value != 0)
            {
                // Example: 50 to 600 gives k = 12 and a "ratio up" line; 200 to 10 gives k = 0.05
                // and a "ratio down" line stating 20. A change of sign gives a negative k and
                // neither line.
                var k = value / original.Value;
                if (k >= 10)
                    list.Add(new Caution { Rule = "x10", Text = string.Format(CultureInfo.InvariantCulture,
                        Strings.Get(lang, "hint.ratio.up"), Ratio(k, lang), Pct(Num(original.Value, lang, kind), lang, pct), Pct(Num(value, lang, kind), lang, pct)) });
                else if (k <= 0.1 && k > 0)
                    list.Add(new Caution { Rule = "x10", Text = string.Format(CultureInfo.InvariantCulture,
                        Strings.Get(lang, "hint.ratio.down"), Ratio(k, lang), Pct(Num(original.Value, lang, kind), lang, pct), Pct(Num(value, lang, kind), lang, pct)) });
            }
            // A price moved by less than a tenth.
            if (def != null && def.Id == "item.cost" && original != null && original.Value > 0 && value > 0
                && value != original.Value && value / original.Value > 0.9 && value / original.Value < 1.1)
                list.Add(new Caution { Rule = "subtle", Text = Strings.Get(lang, "hint.subtle.cost") });
            // A value outside the game's own bounds.
            if (gameMin != null && gameMax != null && (value < gameMin.Value || value > gameMax.Value))
                list.Add(new Caution { Rule = "range", Text = string.Format(CultureInfo.InvariantCulture,
                    Strings.Get(lang, "ui.field.unusual"), Pct(Num(gameMin.Value, lang, kind), lang, pct), Pct(Num(gameMax.Value, lang, kind), lang, pct)) });
            // A new value of zero can only raise the zero rule or the range rule, since the ratio
            // rules need both values non-zero. The subtle rule applies only to item.cost with both
            // values positive: 100 to 105 triggers it, while 100 to 110 does not because the
            // bounds are strict.
            return list;
        }
    }
}
