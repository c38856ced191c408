using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    /// <summary>Write-time hints, given as facts (the class, the game's range) and sentences built
    /// from them, so a translation states them in its own way.</summary>
    public static class Hints
    {
        /// <summary>
        /// Fields with the "rpm" converter always count as whole numbers. Every kind other than
        /// "int" is treated as float, "percent" included; the percent sign is added separately by
        /// Pct.
        /// </summary>
        public static string KindFor(FieldDef def, string kind)
        {
            return kind == "int" || def != null && def.Converter == "rpm" ? "int" : "float";
        }

        /// <summary>
        /// Whole numbers round half away from zero, so 2.5 shows as 3 and -2.5 as -3. Non-zero
        /// magnitudes under 0.1 get three decimals so that 0.045 does not collapse to 0.05. Zero
        /// and everything else get two.
        /// </summary>
        public static string Num(double v, string lang, string kind)
        {
            if (kind == "int") return NumFmt.Number(Math.Round(v, 0, MidpointRounding.AwayFromZero), lang, 0);
            return NumFmt.Number(v, lang, Math.Abs(v) > 0 && Math.Abs(v) < 0.1 ? 3 : 2);
        }

        /// <summary>English writes '50%' with no gap, Ukrainian writes '50 %' — and that gap is a
        /// non-breaking space, so the number cannot be torn from its sign across lines.</summary>
        private static string Pct(string n, string lang, bool percent)
        {
            if (!percent) return n;
            return lang == "uk" ? n + "\u00A0%" : n + "%";
        }

        // The system's nouns, in whichever language the sentence is being written in.
        public static string ClassIn(string cls, string lang)
        {
            return Strings.Get(lang, "class." + cls + ".in");
        }

        public static string ClassAny(string cls, string lang)
        {
            return Strings.Get(lang, "class." + cls + ".any");
        }

        /// <summary>
        /// Only the first character is raised, using the reader's culture; the rest is kept as is.
        /// Null or empty comes back unchanged.
        /// </summary>
        private static string Cap(string s, string lang)
        {
            if (string.IsNullOrEmpty(s)) return s;
            CultureInfo culture = new CultureInfo(lang == "uk" ? "uk-UA" : "en-US");
            return char.ToUpper(s[0], culture) + s.Substring(1);
        }

        /// <summary>What the typical item of this class has in this field — the middle of the spread
        /// when there are enough records, the range when there are some, the values when there are few,
        /// the value when they all agree.</summary>
        public static string ClassLine(ClassRange r, string cls, string lang, string kind, bool percent)
        {
            // A single record is no class to compare against, so there is no line at all.
            if (r == null || cls == null || r.N <= 1) return null;
            string noun = ClassIn(cls, lang);
            // Every record agrees, so Min is that one shared value.
            if (r.Distinct.Count == 1)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.all"), Cap(noun, lang), Pct(Num(r.Min, lang, kind), lang, percent));
            // From eight records on, P10–P90 is quoted instead of Min–Max, so a few outliers
            // cannot stretch the typical range. A spread that collapses to one value is quoted as
            // the median.
            if (r.N >= 8)
            {
                if (r.P10 == r.P90)
                    return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.typical.one"), Pct(Num(r.P50, lang, kind), lang, percent), noun);
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.typical"), Num(r.P10, lang, kind), Pct(Num(r.P90, lang, kind), lang, percent), noun);
            }
            // Four to seven records: the full Min–Max.
            if (r.N >= 4)
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.range"), Cap(noun, lang), Num(r.Min, lang, kind), Pct(Num(r.Max, lang, kind), lang, percent));
            // Two or three records: each distinct value, with the last joined by the translated
            // "and". For 1, 2 and 3 that reads "1, 2" + and + "3".
            List<string> vals = new List<string>();
            foreach (double d in r.Distinct) vals.Add(Pct(Num(d, lang, kind), lang, percent));
            string joined = vals.Count == 1 ? vals[0]
                : string.Join(", ", vals.GetRange(0, vals.Count - 1).ToArray()) + Strings.Get(lang, "hint.and") + vals[vals.Count - 1];
            return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.values"), Cap(noun, lang), joined);
        }

        /// <summary>Where the value lies outside the class — the second hint, said only when it is
        /// out, and only about classes large enough to mean something.</summary>
        public static string OutsideLine(ClassRange r, string cls, double value, string lang, string kind, bool percent)
        {
            // The test is against Min and Max, not the percentiles. A value between P90 and Max
            // raises nothing here.
            if (r == null || cls == null || r.N < 4) return null;
            if (value > r.Max) return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.above"), ClassAny(cls, lang), Pct(Num(r.Max, lang, kind), lang, percent));
            if (value < r.Min) return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.below"), ClassAny(cls, lang), Pct(Num(r.Min, lang, kind), lang, percent));
            return null;
        }

        /// <summary>The tooltip is where the class is spelled out in full. The game's own limits lead,
        /// because they are the harder fact against which the rest reads.</summary>
        public static string RangeTip(ClassRange r, string cls, string lang, string kind, bool percent,
            double? gameMin, double? gameMax)
        {
            List<string> lines = new List<string>();
            // The game's range is only quoted when both ends are known.
            if (gameMin != null && gameMax != null)
                lines.Add(string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.game"),
                    Pct(Num(gameMin.Value, lang, kind), lang, percent), Pct(Num(gameMax.Value, lang, kind), lang, percent)));
            string line = ClassLine(r, cls, lang, kind, percent);
            // For eight or more records the line gives percentiles, so the tooltip adds the record
            // count and the full Min–Max. Smaller classes already name their whole range or
            // values.
            if (line != null && r.N >= 8)
            {
                lines.Add(line + " " + string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.n"),
                    NumFmt.Number(r.N, lang, 6) + " " + Plural.Pick(lang, r.N, Strings.Get(lang, "ui.forms.record"))) + ".");
                lines.Add(string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "hint.tip.minmax"),
                    Pct(Num(r.Min, lang, kind), lang, percent), Pct(Num(r.Max, lang, kind), lang, percent)));
            }
            else if (line != null) lines.Add(line + ".");
            // Null when there is neither a game range nor a class line.
            return lines.Count == 0 ? null : string.Join(" ", lines.ToArray());
        }

        /// <summary>
        /// The factor is always given as one or more, at two significant figures. 12.34 reads as
        /// 12, and 0.05 reads as 20 under the "down" wording. Callers only pass k ≥ 10 or 0 &lt; k
        /// ≤ 0.1.
        /// </summary>
        public static string Ratio(double k, string lang)
        {
            if (k >= 1) return NumFmt.Number((double)Relative.RoundSignificant((decimal)k, 2), lang, 6);
            return NumFmt.Number((double)Relative.RoundSignificant((decimal)(1d / k), 2), lang, 6);
        }

        /// <summary>Everything worth saying about what the value would become, before it is written:
        /// a deliberate zero, a change of order of magnitude, a nudge too small to notice, and a
        /// value outside the game's range. All of them only ever asked about — none of them stops
        /// the write.</summary>
        public static List<Caution> Cautions(FieldDef def, string kind, double? original, double value,
            double? gameMin, double? gameMax, string lang)
        {
            // The rules are independent, so one write can raise several cautions, for example a
            // tenfold jump that also leaves the game's range.
            List<Caution> list = new List<Caution>();
            bool percent = kind == "percent";
            // Only said when the field defines its own zero text. A zero that was already zero is
            // not flagged.
            if (original != null && value == 0 && original.Value != 0)
                if (def != null && def.Zero(lang) != null) list.Add(new Caution { Rule = "zero", Text = def.Zero(lang) });
            // Both values must be non-zero. A sign change gives a negative ratio, which raises
            // neither magnitude caution.
            if (original != null && original.Value != 0 && value != 0)
            {
                double k = value / original.Value;
                // Exactly tenfold counts: 5 → 50 gives k = 10.
                if (k >= 10)
                    list.Add(new Caution { Rule = "x10", Text = string.Format(CultureInfo.InvariantCulture,
                        Strings.Get(lang, "hint.ratio.up"), Ratio(k, lang),
                        Pct(Num(original.Value, lang, kind), lang, percent), Pct(Num(value, lang, kind), lang, percent)) });
                else if (k <= 0.1 && k > 0)
                    list.Add(new Caution { Rule = "x10", Text = string.Format(CultureInfo.InvariantCulture,
                        Strings.Get(lang, "hint.ratio.down"), Ratio(k, lang),
                        Pct(Num(original.Value, lang, kind), lang, percent), Pct(Num(value, lang, kind), lang, percent)) });
            }
            // Cost only, within ±10 % exclusive. 1000 → 1050 is flagged as possibly too small to
            // notice; 1000 → 1100 is not.
            if (def != null && def.Id == "item.cost" && original != null && original.Value > 0 && value > 0
                && value != original.Value && value / original.Value > 0.9 && value / original.Value < 1.1)
                list.Add(new Caution { Rule = "subtle", Text = Strings.Get(lang, "hint.subtle.cost") });
            // Both bounds are inclusive, and both must be known.
            if (gameMin != null && gameMax != null && (value < gameMin.Value || value > gameMax.Value))
                list.Add(new Caution { Rule = "range", Text = string.Format(CultureInfo.InvariantCulture,
                    Strings.Get(lang, "ui.field.unusual"), Pct(Num(gameMin.Value, lang, kind), lang, percent), Pct(Num(gameMax.Value, lang, kind), lang, percent)) });
            return list;
        }
    }
}
