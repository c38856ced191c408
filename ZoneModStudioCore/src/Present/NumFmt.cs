using System;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // One place that turns an engine value into a line on screen. The rows show the engine's own
    // number in this one's form; what was typed is kept apart when they would not be the same, and
    // shown against it.
    public static class NumFmt
    {
        /// <summary>
        /// Nbsp is the Ukrainian grouping mark and sits between a number and its percent sign
        /// there, so a line break never splits a figure.
        /// </summary>
        public const char Nbsp = '\u00A0';      // in EN the comma is the grouping mark
        public const char Minus = '−';

        // Rounded to at most maxDecimals decimals, trailing zeros dropped.
        public static string Number(double v, string lang, int maxDecimals = 6)
        {
            // NaN and infinities skip the pattern and come back in invariant form, with no local
            // separators.
            if (double.IsNaN(v) || double.IsInfinity(v))
                return v.ToString(CultureInfo.InvariantCulture);
            // At 1e15 and beyond the round-trip form is used instead of the grouped pattern.
            if (Math.Abs(v) >= 1e15)
                return v.ToString("R", CultureInfo.InvariantCulture);
            var dict = new NumberFormatInfo
            {
                NumberDecimalSeparator = lang == "uk" ? "," : ".",
                NumberGroupSeparator = lang == "uk" ? Nbsp.ToString() : ",",
                NegativeSign = "-",
            };
            // Decimals are capped at 10 for both the pattern and the rounding, and a negative
            // request gives none, so "#,0." is left with a bare point.
            string pattern = "#,0." + new string('#', Math.Max(0, Math.Min(10, maxDecimals)));
            string s = Math.Round(v, Math.Min(10, maxDecimals), MidpointRounding.AwayFromZero).ToString(pattern, dict);
            // With nothing after the point the pattern can leave a trailing separator, which is
            // cut here.
            if (s.EndsWith(".", StringComparison.Ordinal) || s.EndsWith(",", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1);
            // A small negative value that rounds to nothing prints as "-0", which is shown as "0".
            return s == "-0" ? "0" : s;
        }

        // The typographic minus in front of a negative value.
        public static string Signed(double v, string lang, int maxDecimals = 6)
        {
            // The magnitude is formatted first and the minus added after, so Number's "-0"
            // handling applies and a value that rounds to zero still gets the typographic minus.
            string s = Number(Math.Abs(v), lang, maxDecimals);
            return v < 0 ? Minus + s : s;
        }

        public static string Percent(double pct, string lang, int maxDecimals = 0)
        {
            string s = Number(pct, lang, maxDecimals);
            return lang == "uk" ? s + Nbsp + "%" : s + "%";
        }
    }

    // Difference from the shipped value, with ONE magnitude figure whatever the sign.
    public static class Diff
    {
        // The change against what the game shipped. Null when there is none or the two differ by
        // nothing. A multiple of 3 or more reads as "×<n>" with no sign; anything smaller keeps
        // the sign as a percentage.
        public static string Text(double original, double value, string lang)
        {
            // NaN on either side, or no change at all, gives no line rather than "0%".
            if (double.IsNaN(original) || double.IsNaN(value) || original == value) return null;
            // A shipped zero is a divisor; "+200%" is nonsense. A value added where the game has
            // none reads as new.
            if (original == 0) return lang == "uk" ? "нове" : "new";
            // The ratio form applies only when both values are positive; a sign flip always falls
            // through to the percentage.
            if (original > 0 && value > 0 && value / original >= 3)
            {
                // 10 and above drop the decimal, so 4.5 reads "×4.5" and 25 reads "×25".
                double x = value / original;
                return "×" + NumFmt.Number(x, lang, x < 10 ? 1 : 0);
            }
            // Dividing by the magnitude keeps the arrow tied to the direction of the change for
            // negative originals too: -10 to -5 is ▲ 50%.
            double pct = (value - original) / Math.Abs(original) * 100.0;
            double a = Math.Abs(pct);
            int dec = a < 10 ? 1 : 0;
            // For example 0.004% would round to 0.0 at one decimal; two decimals keep it visible.
            if (Math.Round(a, dec) == 0) dec = 2;     // a real change not to be shown as a flat 0
            return (pct > 0 ? "▲" : "▼") + NumFmt.Nbsp + NumFmt.Percent(a, lang, dec);
        }

        // One sense of every increase, so the bar, the band and the figure can never disagree.
        public static bool Up(double original, double value) { return value > original; }
    }

    // The keyboard line and the on-screen press are ONE calculation, so the arrow matches the click.
    public static class Stepper
    {
        /// <summary>
        /// One tenth of the original's order of magnitude, never below 0.01: 250 steps by 10, 3.5
        /// by 0.1. A zero original falls back to the current value, then to 0.1.
        /// </summary>
        public static double Step(double original, double current, string kind)
        {
            // Whole-number and percent kinds always step by 1 whatever the size.
            if (kind == "int" || kind == "percent") return 1;
            double baseV = Math.Abs(original);
            if (baseV == 0) baseV = Math.Abs(current);
            if (baseV == 0) return 0.1;
            double step = Math.Pow(10, Math.Floor(Math.Log10(baseV)) - 1);
            return step < 0.01 ? 0.01 : step;
        }
        /// <summary>
        /// times may be negative for stepping down; the result is clamped only when a bound is
        /// given.
        /// </summary>
        public static double Apply(double value, double step, int times, double? min, double? max)
        {
            double v = value + step * times;
            int dec = Decimals(step);
            // Snapping to a multiple of step and rounding to its decimals removes drift, so 0.1 +
            // 0.2 gives 0.3.
            v = Math.Round(Math.Round(v / step) * step, dec, MidpointRounding.AwayFromZero);
            // The bounds are applied after snapping, so a bound that is not a multiple of step is
            // still returned exactly.
            if (min.HasValue && v < min.Value) v = min.Value;
            if (max.HasValue && v > max.Value) v = max.Value;
            return v;
        }
        /// <summary>
        /// The number of decimals in step, at most 6: 0.01 gives 2, 10 gives 0.
        /// </summary>
        public static int Decimals(double step)
        {
            int d = 0;
            for (double s = step; d < 6 && Math.Abs(s - Math.Round(s)) > 1e-9; s *= 10, d++) { }
            return d;
        }
    }

    // Has the value been re-worded on the way out?
    public static class WrittenAs
    {
        public static bool Differs(double typed, string written)
        {
            // Nothing written counts as unchanged.
            if (string.IsNullOrEmpty(written)) return false;
            string t = written.Trim();
            // A trailing % and a float "f" suffix are removed before parsing; text that still does
            // not parse always counts as different.
            if (t.EndsWith("%", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1);
            if (t.EndsWith("f", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 1);
            double back;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out back)) return true;
            // a relative tolerance, so floating-point noise does not count as a change
            double tol = Math.Max(1e-9, Math.Max(Math.Abs(back), Math.Abs(typed)) * 1e-9);
            return Math.Abs(back - typed) > tol;
        }
    }

    // Relative, never pixel-absolute; log where the range is wide. Zero or negative where the band
    // reaches it forces linear, else the log is infinite and the mark sits off the end.
    public static class RangeMath
    {
        /// <summary>
        /// Log only for a positive minimum and a span over 50 times, so 1 to 100 is log and 1 to 50
        /// is linear.
        /// </summary>
        public static bool UseLog(double min, double max) { return min > 0 && max / min > 50; }
        public static double Position(double min, double max, double v)
        {
            // An empty or inverted range, or a NaN bound, puts the mark in the middle.
            if (!(max > min)) return 0.5;
            bool log = UseLog(min, max);
            double p = log
                ? (Math.Log10(Math.Max(v, min * 1e-6)) - Math.Log10(min)) / (Math.Log10(max) - Math.Log10(min))
                : (v - min) / (max - min);
            return p < 0 ? 0 : (p > 1 ? 1 : p);
        }
        public static bool Outside(double min, double max, double v) { return v < min || v > max; }
    }

    // WCAG 2 relative luminance and contrast ratio, to audit a swatch rather than eyeball it.
    public static class Contrast
    {
        public static double[] Rgb(string hex)
        {
            string h = hex.TrimStart('#');
            // An eight-digit form is read as alpha first, so the first two digits are dropped.
            if (h.Length == 8) h = h.Substring(2); // drop alpha
            // Anything but six hex digits after that throws, and Luminance and Ratio throw with
            // it.
            if (h.Length != 6) throw new FormatException("colour " + hex);
            return new[]
            {
                int.Parse(h.Substring(0, 2), NumberStyles.HexNumber) / 255.0,
                int.Parse(h.Substring(2, 2), NumberStyles.HexNumber) / 255.0,
                int.Parse(h.Substring(4, 2), NumberStyles.HexNumber) / 255.0,
            };
        }

        // sRGB to linear per channel, then Rec. 709 weighting
        public static double Luminance(string hex)
        {
            var c = Rgb(hex);
            for (int i = 0; i < 3; i++)
                c[i] = c[i] <= 0.03928 ? c[i] / 12.92 : Math.Pow((c[i] + 0.055) / 1.055, 2.4);
            return 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
        }

        public static double Ratio(string a, string b)
        {
            double la = Luminance(a), lb = Luminance(b);
            double hi = Math.Max(la, lb), lo = Math.Min(la, lb);
            // The 0.05 offsets keep black finite: black on white gives 21.
            return (hi + 0.05) / (lo + 0.05);
        }
    }

    // Damerau-Levenshtein, with early exit for names so far apart that the distance cannot be small.
    public static class Fuzzy
    {
        public static int Distance(string a, string b, int cap)
        {
            if (a == b) return 0;
            // A length gap over cap already puts the distance over cap, so it returns cap + 1
            // without the table.
            if (Math.Abs(a.Length - b.Length) > cap) return cap + 1;
            int n = a.Length, m = b.Length;
            // Three rolling rows; the one two back is needed for the transposition case.
            var prev2 = new int[m + 1]; var prev = new int[m + 1]; var cur = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                int rowMin = cur[0];
                for (int j = 1; j <= m; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    int d = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d = Math.Min(d, prev2[j - 2] + 1);
                    cur[j] = d;
                    rowMin = Math.Min(rowMin, d);
                }
                // Once every cell in a row is over cap the final distance cannot come back under
                // it; the result is then cap + 1, not the true distance.
                if (rowMin > cap) return cap + 1;
                // The rows rotate, so after the loop prev holds the last row computed.
                var t = prev2; prev2 = prev; prev = cur; cur = t;
            }
            return prev[m];
        }
    }

    // Unicode-aware word work for Cyrillic.
    public static class Words
    {
        static readonly char[] Splitters = " \u00A0\t«»\"\u201c\u201d()/,;:[]".ToCharArray();

        public static System.Collections.Generic.List<string> Tokens(string s, Func<string, string> normalize)
        {
            var o = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(s)) return o;
            // Empty pieces are dropped, and so is any token the normalizer empties.
            foreach (var raw in s.Split(Splitters, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = normalize(raw);
                if (t.Length > 0) o.Add(t);
            }
            return o;
        }

        /// <summary>
        /// Returns start and length for highlighting, trying the whole query first, then its first
        /// word only; null when neither is found.
        /// </summary>
        public static int[] MatchSpan(string display, string query)
        {
            if (string.IsNullOrEmpty(display) || string.IsNullOrWhiteSpace(query)) return null;
            string q = query.Trim();
            int i = display.IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
            if (i >= 0) return new[] { i, q.Length };
            // The first word is a fallback only; the span then covers that word alone.
            var first = q.Split(' ')[0];
            i = display.IndexOf(first, StringComparison.CurrentCultureIgnoreCase);
            return i < 0 ? null : new[] { i, first.Length };
        }

        // Upper case one character at a time in the given culture.
        public static string Upper(string s, CultureInfo c)
        {
            if (s == null) return null;
            var sb = new System.Text.StringBuilder(s.Length);
            // Per-character casing keeps the length the same as the input, so spans found on the
            // original still line up.
            foreach (char ch in s) sb.Append(char.ToUpper(ch, c));
            return sb.ToString();
        }
    }

    // A stock set's name from its item generator SID, and a worded label when every token is known.
    public static class StockNames
    {
        private const string Tail = "_ItemGenerator";

        public static string Set(string sid)
        {
            // The tail alone, with no name before it, is not a set.
            if (sid == null || !sid.EndsWith(Tail, StringComparison.Ordinal) || sid.Length <= Tail.Length) return null;
            string s = sid.Substring(0, sid.Length - Tail.Length);
            // The prefix is removed only when something follows it, so "Trader_" by itself still
            // names a set.
            if (s.StartsWith("Trader_", StringComparison.Ordinal) && s.Length > 7) s = s.Substring(7);
            s = s.Replace('_', ' ').Trim();
            return s.Length == 0 ? null : s;
        }

        public static bool IsSet(string sid) { return Set(sid) != null; }

        // Tier and experience tokens go last; one unknown token and there is no label.
        public static string Label(string sid, string lang)
        {
            if (!IsSet(sid)) return null;
            string s = sid.Substring(0, sid.Length - Tail.Length);
            if (s.StartsWith("Trader_", StringComparison.Ordinal)) s = s.Substring(7);
            var main = new System.Collections.Generic.List<string>();
            var extra = new System.Collections.Generic.List<string>();
            foreach (var token in s.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A T with a single digit is a tier; the digit goes into the localized tier text.
                if (token.Length == 2 && token[0] == 'T' && char.IsDigit(token[1]))
                {
                    extra.Add(string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "stock.token.tier"), token[1]));
                    continue;
                }
                string key = "stock.token." + token.ToLowerInvariant();
                string word = Strings.Get(lang, key);
                // Strings.Get returns the key itself for an unknown token, and one such token
                // cancels the whole label.
                if (word == key) return null;
                if (token == "Experienced") extra.Add(word);
                else main.Add(word);
            }
            // Tokens that are all tier or experience give no label.
            if (main.Count == 0) return null;
            main.AddRange(extra);
            return string.Join(", ", main.ToArray());
        }
    }

    public sealed class PreviewRow
    {
        public string Key, Owner, Role, FieldId, Original, Now, WillBe, Class, Gate;
        public readonly System.Collections.Generic.List<string> Notes = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Only the "change" class counts as changing.
        /// </summary>
        public bool Changes { get { return Class == "change"; } }
    }
}
