using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZoneModStudio.Core.Present
{
    public static class NumFmt
    {
        // U+00A0 separators read as spaces.
        public const char Nbsp = '\u00A0';
        public const char Minus = '\u2212';

        // A number beside its word: "1 000 000 000 купонів" — never "купонi".
        public static string Coupons(double v, string lang)
        {
            // Halves round away from zero (2.5 gives 3, −2.5 gives −3), so the plural rule always
            // sees a whole count.
            var n = (long)Math.Round(v, MidpointRounding.AwayFromZero);
            var word = Core.Text.Strings.Get(lang, "ingame.forms.coupon");
            return Number(n, lang, 0) + Nbsp + Plural.Pick(lang, n, word);
        }

        /// <summary>A number in the reader's grouping and decimal separator, no unit.</summary>
        public static string Number(double v, string lang, int maxDecimals = 6)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                return v.ToString(CultureInfo.InvariantCulture);
            // From 1e15 up, the value is printed round-trip in invariant form, without grouping or
            // a localised separator.
            if (Math.Abs(v) >= 1e15)
                return v.ToString("R", CultureInfo.InvariantCulture);
            // "uk" gets a decimal comma and no-break-space grouping; every other language gets "."
            // and ",". A plain hyphen keeps the "-0" check below working.
            var fi = new NumberFormatInfo
            {
                NumberDecimalSeparator = lang == "uk" ? "," : ".",
                NumberGroupSeparator = lang == "uk" ? Nbsp.ToString() : ",",
                NegativeSign = "-",
            };
            // maxDecimals is clamped to at most 10; '#' placeholders drop trailing zeros, so 2
            // gives "#,0.##": 1.5 shows as "1.5" and 2 shows as "2".
            var fmt = "#,0." + new string('#', Math.Max(0, Math.Min(10, maxDecimals)));
            var s = Math.Round(v, Math.Min(10, maxDecimals), MidpointRounding.AwayFromZero)
                .ToString(fmt, fi);
            if (s.EndsWith(".", StringComparison.Ordinal) || s.EndsWith(",", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1);
            // A tiny negative that rounds away, such as −0.0000001 at 6 decimals, formats as "-0"
            // and is shown as "0".
            return s == "-0" ? "0" : s;
        }

        /// <summary>Typographic minus before a negative figure.</summary>
        public static string Signed(double v, string lang, int maxDecimals = 6)
        {
            var n = Number(Math.Abs(v), lang, maxDecimals);
            return v < 0 ? Minus + n : n;
        }

        /// <summary>A percentage spoken in the reader's language.</summary>
        public static string Percent(double pct, string lang, int maxDecimals = 0)
            => Number(pct, lang, maxDecimals) + (lang == "uk" ? "\u00A0%" : "%");
    }

    public static class Diff
    {
        /// <summary>▲ 25 % — change over the original value; ×8 rather than 700 % when large.</summary>
        public static string Text(double original, double value, string lang)
        {
            if (double.IsNaN(original) || double.IsNaN(value) || original == value) return null;
            // Any change from 0 reads as new, because neither a ratio nor a percentage exists.
            if (original == 0) return lang == "uk" ? "нове" : "new"; // divisor is zero
            // Only when both values are positive and the new one is at least triple: 10 to 35
            // gives ×3.5, and 10 to 250 gives ×25.
            if (original > 0 && value > 0 && value / original >= 3)
            {
                var r = value / original;
                return "×" + NumFmt.Number(r, lang, r >= 10 ? 0 : 1);
            }
            // The change is taken over |original|, so a rise from a negative original still reads
            // as up: −4 to −2 is ▲ 50 %.
            var pct = (value - original) / Math.Abs(original) * 100.0;
            var abs = Math.Abs(pct);
            var dec = abs >= 10 ? 0 : 1;
            // With one decimal, 100 to 100.03 (0.03 %) would round to 0; two decimals show it as
            // 0.03.
            if (Math.Round(abs, dec) == 0) dec = 2;                  // a real but tiny change
            return (pct > 0 ? "▲" : "▼") + NumFmt.Nbsp + NumFmt.Percent(abs, lang, dec);
        }

        public static bool Up(double original, double value) => value > original;
    }

    public static class Stepper
    {
        /// <summary>The step is a digit of the original.</summary>
        public static double Step(double original, double current, string kind)
        {
            if (kind == "int" || kind == "percent") return 1;
            var magnitude = Math.Abs(original);
            // An original of 0 takes its decade from the current value; if both are 0 the step is
            // 0.1.
            if (magnitude == 0) magnitude = Math.Abs(current);          // a 0 original cannot pick a decade
            if (magnitude == 0) return 0.1;
            // The step is one decade below the leading digit: 250 gives 10, 7 gives 0.1, 0.5 gives
            // 0.01.
            var step = Math.Pow(10, Math.Floor(Math.Log10(magnitude)) - 1);
            // The floor is 0.01, so 0.03 steps by 0.01 rather than 0.001.
            return step < 0.01 ? 0.01 : step;
        }

        /// <summary>value ± step × times, snapped to the step and to the class range.</summary>
        public static double Apply(double value, double step, int times, double? min, double? max)
        {
            var v = value + step * times;
            var dec = Decimals(step);
            // Snaps to a whole number of steps, then rounds to the step's decimals to strip float
            // noise: 2.37 + 0.1 is 2.47, which snaps to 2.5 rather than 2.5000000000000004.
            v = Math.Round(Math.Round(v / step) * step, dec, MidpointRounding.AwayFromZero);
            // The bounds are applied after snapping, so a min or max that is not a multiple of the
            // step still wins.
            if (min.HasValue && v < min.Value) v = min.Value;
            if (max.HasValue && v > max.Value) v = max.Value;
            return v;
        }

        public static int Decimals(double step)
        {
            var d = 0; var s = step;
            while (d < 6 && Math.Abs(s - Math.Round(s)) > 1e-9) { s *= 10; d++; }
            return d;
        }
    }

    public static class WrittenAs
    {
        /// <summary>"Text as the player will read it" — shown only when meaningfully different.</summary>
        public static bool Differs(double typed, string written)
        {
            if (string.IsNullOrEmpty(written)) return false;
            var s = written.Trim();
            // One trailing "%" and then one "f" suffix are removed, so "25%" and "1.5f" compare as
            // numbers.
            if (s.EndsWith("%", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            if (s.EndsWith("f", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 1);
            double parsed;
            // Parsed in invariant form; written text that is not a number always counts as
            // different.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out parsed)) return true;
            // An epsilon relative to a tiny value is tighter than a double's quantum.
            var eps = Math.Max(1e-9, Math.Max(Math.Abs(parsed), Math.Abs(typed)) * 1e-9);
            return Math.Abs(parsed - typed) > eps;
        }
    }

    public static class RangeMath
    {
        /// <summary>True when the slider should work on a log scale — max is more than 50 times min.</summary>
        public static bool UseLog(double min, double max) => min > 0 && max / min > 50;

        /// <summary>0..1 position of v on the tab's slider; linear collapses 0.01 at the left edge of a sub-1 range.</summary>
        public static double Position(double min, double max, double v)
        {
            // An empty or inverted range puts every value at the middle.
            if (!(max > min)) return 0.5;
            double f;
            // v is held above min × 1e-6 so zero or negative values never reach Log10; with min 1
            // and max 1000, v = 10 sits at 1/3.
            if (UseLog(min, max))
                f = (Math.Log10(Math.Max(v, min * 1e-6)) - Math.Log10(min)) / (Math.Log10(max) - Math.Log10(min));
            else
                f = (v - min) / (max - min);
            // Values outside the range pin to an edge; Outside tells them apart.
            return f < 0 ? 0 : (f > 1 ? 1 : f);
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static bool Outside(double min, double max, double v) => v < min || v > max;
    }

    public static class Contrast
    {
        /// <summary>A #RRGGBB or #AARRGGBB colour as RGB channels in 0..1.</summary>
        public static double[] Rgb(string hex)
        {
            var s = hex.TrimStart('#');
            if (s.Length == 8) s = s.Substring(2);
            if (s.Length != 6) throw new FormatException("colour " + hex);
            return new double[] { int.Parse(s.Substring(0, 2), NumberStyles.HexNumber) / 255.0,
                                  int.Parse(s.Substring(2, 2), NumberStyles.HexNumber) / 255.0,
                                  int.Parse(s.Substring(4, 2), NumberStyles.HexNumber) / 255.0 };
        }

        public static double Luminance(string hex)
        {
            var c = Rgb(hex);
            for (var i = 0; i < 3; i++)
                c[i] = c[i] <= 0.03928 ? c[i] / 12.92 : Math.Pow((c[i] + 0.055) / 1.055, 2.4);
            return 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
        }

        public static double Ratio(string a, string b)
        {
            var l1 = Luminance(a); var l2 = Luminance(b);
            var hi = Math.Max(l1, l2); var lo = Math.Min(l1, l2);
            return (hi + 0.05) / (lo + 0.05);
        }
    }

    public static class Fuzzy
    {
        /// <summary>Restricted Damerau-Levenshtein distance with an early cut-off at `cap`.</summary>
        public static int Distance(string a, string b, int cap)
        {
            if (a == b) return 0;
            // The length gap alone is a lower bound, so the table is skipped.
            if (Math.Abs(a.Length - b.Length) > cap) return cap + 1;
            var prev2 = new int[b.Length + 1];
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++) prev[j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                var rowMin = cur[0];
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    var d = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                    // An adjacent swap costs 1: "form" to "from" is 1. Only untouched swaps count,
                    // so "ca" to "abc" is 3.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d = Math.Min(d, prev2[j - 2] + 1);            // transposition
                    cur[j] = d;
                    if (d < rowMin) rowMin = d;
                }
                // Row minima never fall in later rows, so once a row exceeds cap the distance will
                // too; cap + 1 means "more than cap".
                if (rowMin > cap) return cap + 1;
                // The oldest row's buffer is reused as the next row; cur[0] and every cur[j] are
                // rewritten before being read.
                var swap = prev2; prev2 = prev; prev = cur; cur = swap;
            }
            // After the last swap, prev holds the final row. An empty a gives b.Length.
            return prev[b.Length];
        }
    }
    public static class Words
    {
        // What counts as a word boundary — machine English in a display language (C2 rationale).
        private static readonly char[] Splitters = {
            ' ', '\u00A0', '\t', '«', '»', '"', '“', '”', '(', ')', '/', ',', ';', ':', '[', ']' };

        /// <summary>A sentence as search tokens, folded the same way a field is.</summary>
        public static List<string> Tokens(string s, Func<string, string> normalize)
        {
            var result = new List<string>();
            // Null or empty input gives an empty list, never null.
            if (string.IsNullOrEmpty(s)) return result;
            foreach (var part in s.Split(Splitters, StringSplitOptions.RemoveEmptyEntries))
            {
                // normalize must not return null; tokens it folds to empty are dropped.
                var n = normalize(part);
                if (n.Length > 0) result.Add(n);
            }
            return result;
        }

        /// <summary>Where the query begins inside a displayed string; the first word when there is no whole match.</summary>
        /// <returns>{start, length} or null when nothing in the string is the query.</returns>
        public static int[] MatchSpan(string display, string query)
        {
            if (string.IsNullOrEmpty(display) || string.IsNullOrWhiteSpace(query)) return null;
            var q = query.Trim();
            // The span is in the display string's indices; the whole query is tried before its
            // first word.
            var i = display.IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
            if (i >= 0) return new[] { i, q.Length };
            // The query is non-blank after Trim, so the split always has a first word.
            var word = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
            i = display.IndexOf(word, StringComparison.CurrentCultureIgnoreCase);
            return i < 0 ? null : new[] { i, word.Length };
        }

        /// <summary>Upper-cases char by char in the given culture.</summary>
        public static string Upper(string s, CultureInfo c)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(char.ToUpper(ch, c));
            return sb.ToString();
        }
    }

    /// <summary>Stock-set generator ids (…_ItemGenerator) read as names.</summary>
    public static class StockNames
    {
        private const string Tail = "_ItemGenerator";

        /// <summary>Strip Trader_, drop the _ItemGenerator tail, underscores to spaces.</summary>
        public static string Set(string sid)
        {
            // The id must have something before the tail; "_ItemGenerator" alone is not a set.
            if (sid == null || !sid.EndsWith(Tail, StringComparison.Ordinal) || sid.Length <= Tail.Length)
                return null;
            var t = sid.Substring(0, sid.Length - Tail.Length);
            // Trader_Ammo_T2_ItemGenerator gives "Ammo T2"; a bare "Trader_" is kept and reads as
            // "Trader".
            if (t.StartsWith("Trader_", StringComparison.Ordinal) && t.Length > 7)
                t = t.Substring(7);
            t = t.Replace('_', ' ').Trim();
            // An id made only of underscores before the tail gives null.
            return t.Length == 0 ? null : t;
        }

        public static bool IsSet(string sid) => Set(sid) != null;

        /// <summary>A stock set read the way a player would say it: each token localised,
        /// tier tokens (T1, T2…) and Experienced after the rest, joined by commas.
        /// Unlike <see cref="Set"/> this localises the words, and returns null as soon as a
        /// token has no translation — a half-translated name is worse than the raw name.</summary>
        public static string Label(string sid, string lang)
        {
            if (!IsSet(sid)) return null;
            var body = sid.Substring(0, sid.Length - Tail.Length);
            if (body.StartsWith("Trader_", StringComparison.Ordinal)) body = body.Substring(7);
            var anchors = new List<string>();
            var quals = new List<string>();
            foreach (var tok in body.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only 'T' plus a single digit is a tier; "T10" goes through the word lookup.
                if (tok.Length == 2 && tok[0] == 'T' && char.IsDigit(tok[1]))
                {
                    quals.Add(string.Format(CultureInfo.InvariantCulture,
                        Core.Text.Strings.Get(lang, "stock.token.tier"), tok[1]));
                    continue;
                }
                var key = "stock.token." + tok.ToLowerInvariant();
                var word = Core.Text.Strings.Get(lang, key);
                // A lookup that comes back as its own key counts as untranslated.
                if (word == key) return null;                       // untranslated shape → raw name
                (tok == "Experienced" ? quals : anchors).Add(word);
            }
            if (anchors.Count == 0) return null;                    // "Experienced_3" alone is not a set
            // Qualifiers follow anchors, each group in token order: Trader_T2_Ammo_Experienced
            // gives the ammo word, then the tier, then the experienced word.
            anchors.AddRange(quals);
            return string.Join(", ", anchors.ToArray());
        }
    }
}
