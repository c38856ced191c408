using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    public sealed class RelativeInput
    {
        public bool Relative;
        public string Op;            // mul | div | pct
        public decimal Operand;
        public bool OperandPercent;
        public bool Negative;        // pct: +15% raises, -15% lowers, as written
        public decimal Factor;       // the computed factor
        public string Error;         // parse/command error, shown in the command
        public string Suggest;       // exact normalised text offered on a suggest-failure
        public bool PercentAbsolute; // Percent field: "+3%" / "-12%" are absolute percentage points
        public decimal PercentValue; // signed, points: -12 for "-12%"
        // Latin and Cyrillic x count as multiplication as well as the star and the times sign.
        private const string MulSigns = "*×xXхХ";
        private const string DivSigns = "/÷";
        /// <summary>
        /// Catches "2x" or "1,5×" written with the sign after the number, so the parser can offer
        /// the leading form.
        /// </summary>
        private static readonly Regex NumberThenX = new Regex(@"^([0-9]+([.,][0-9]+)?)[xXхХ×*]$", RegexOptions.CultureInvariant);

        // Spaces of every width vanish.
        public static string Clean(string text)
        {
            if (text == null) return "";
            StringBuilder b = new StringBuilder();
            string t = text.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == ' ' || c == '\u00A0' || c == '\u202F' || c == '\u2009') continue;
                // A typographic minus is read as its ASCII spelling.
                b.Append(c == '\u2212' ? '-' : c);
            }
            return b.ToString();
        }

        public static RelativeInput Parse(string text, string kind)
        {
            return Parse(text, kind, Strings.Lang);
        }

        public static RelativeInput Parse(string text, string kind, string lang)
        {
            string s = Clean(text);
            if (s.Length == 0) return null;
            char lead = s[0];
            bool mul = MulSigns.IndexOf(lead) >= 0;
            bool div = DivSigns.IndexOf(lead) >= 0;
            if (mul || div)
            {
                RelativeInput r = new RelativeInput { Relative = true, Op = mul ? "mul" : "div" };
                if (kind == "bool") { r.Error = "bool"; return r; }
                string body = s.Substring(1);
                // Only one operator is allowed; "*2/3" is an error, not a chained operation.
                if (body.IndexOfAny("*×xXхХ/÷".ToCharArray()) >= 0) { r.Error = "two"; return r; }
                if (body.StartsWith("-", StringComparison.Ordinal)) { r.Error = "neg"; return r; }
                if (body.StartsWith("+", StringComparison.Ordinal)) body = body.Substring(1);
                if (body.EndsWith("%", StringComparison.Ordinal))
                {
                    r.OperandPercent = true;
                    body = body.Substring(0, body.Length - 1);
                }
                decimal op;
                if (!Number(body, lang, out op)) { r.Error = "number"; return r; }
                r.Operand = op;
                // "/5%" is ÷(5/100)=×20, not ÷5.
                decimal operandFactor = r.OperandPercent ? op / 100m : op;
                // The zero check uses the factor after the percent is applied, so "/0%" is also
                // caught.
                if (div && operandFactor == 0m) { r.Error = "div0"; return r; }
                r.Factor = div ? 1m / operandFactor : operandFactor;
                return r;
            }
            // A sign is only a command opener where a number and a percent sign follow it.
            if (lead == '+' || lead == '-')
            {
                // Length over 2 means at least one character between the sign and "%"; "+%" is not
                // a command.
                if (s.Length > 2 && s.EndsWith("%", StringComparison.Ordinal))
                {
                    decimal p;
                    if (!Number(s.Substring(1, s.Length - 2), lang, out p)) return null;
                    // On a percent field "+3%" sets 3 points rather than scaling, so no factor is
                    // computed.
                    if (kind == "percent") return new RelativeInput { PercentAbsolute = true, PercentValue = lead == '-' ? -p : p };
                    RelativeInput r = new RelativeInput { Relative = true, Op = "pct", Operand = p, Negative = lead == '-' };
                    if (kind == "bool") { r.Error = "bool"; return r; }
                    // For example, -15% gives 0.85 and +15% gives 1.15; going past -100% would
                    // make the factor negative, which is refused.
                    decimal f = lead == '-' ? 1m - p / 100m : 1m + p / 100m;
                    if (f < 0m) { r.Error = "below100"; return r; }
                    r.Factor = f;
                    return r;
                }
            }
            Match m = NumberThenX.Match(s);
            // Not applied: this only returns the normalised text as a suggestion.
            if (m.Success) return new RelativeInput { Relative = true, Op = "mul", Error = "suggest", Suggest = "×" + m.Groups[1].Value };
            return null;
        }

        // The shape is checked by NumberInput; in English a comma-grouped number drops its
        // grouping, otherwise a comma is the decimal point.
        private static bool Number(string s, string lang, out decimal value)
        {
            value = 0m;
            // A sign is handled by the caller, so a signed body here is not a number.
            if (string.IsNullOrEmpty(s) || s.StartsWith("-", StringComparison.Ordinal) || s.StartsWith("+", StringComparison.Ordinal)) return false;
            double d; string code;
            if (!NumberInput.TryParse(s, "float", lang, out d, out code)) return false;
            string body = s;
            // For example, "1,234.5" becomes 1234.5 in English, while "1,5" in any language
            // becomes 1.5.
            if (lang == "en" && System.Text.RegularExpressions.Regex.IsMatch(s, @"^[1-9][0-9]{0,2}(,[0-9]{3})+(\.[0-9]+)?$"))
                body = s.Replace(",", "");
            body = body.Replace(',', '.');
            return decimal.TryParse(body, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        public string OpText(string lang)
        {
            string num = NumFmt.Number((double)Operand, lang, 6);
            if (OperandPercent) num += lang == "uk" ? "\u00A0%" : "%";
            switch (Op)
            {
                case "mul": return "×" + num;
                case "div": return "÷" + num;
                // Percent commands show the sign from Negative, with a typographic minus.
                default: return (Negative ? "−" : "+") + NumFmt.Number((double)Operand, lang, 6) + (lang == "uk" ? "\u00A0%" : "%");
            }
        }
    }

    public sealed class RelativeResult
    {
        public decimal Base;         // the live value on screen at apply time (UX)
        public decimal Exact;
        public double Display;       // 6 significant digits for a number, integers stay integers
        public double Stored;        // for rpm: the RPM derived from Display
        public bool Rounded;
        public string Error;         // min | max
        public double Limit;         // the displayed limit
        public bool Clamped;         // a value past a limit was set to the limit
    }

    public static class Relative
    {
        // The number the relative operation multiplies, read back into the unit the box
        // works in. $35.99, not $35.98999786376953: the stored float's printed replica
        // is an artefact, and operating on it would mint the value no author wrote.
        public static decimal BaseOf(string literal, string converter)
        {
            double stored = ValueLexer.Scalar(literal ?? "0");
            // For an rpm field the box works in the display unit, so the stored value is converted
            // rather than read literally.
            if (converter == "rpm") return (decimal)NumberInput.ToDisplay("rpm", stored);
            string body = (literal ?? "0").Trim().TrimEnd('%').TrimEnd('f');
            // An exponent form is not parsed here and falls back to the double.
            if (body.Length > 0 && !body.Contains("e") && !body.Contains("E"))
            {
                decimal exact;
                if (decimal.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out exact)) return exact;
            }
            return (decimal)stored;
        }

        // Rounds to the given number of significant digits, halves away from zero.
        public static decimal RoundSignificant(decimal v, int digits)
        {
            if (v == 0m) return 0m;
            // mag is the power of ten of the leading digit; for example, 123456.7 gives 5, so 6
            // digits gives 0 decimals.
            int mag = (int)Math.Floor(Math.Log10((double)Math.Abs(v)));
            int icDigits = digits - 1 - mag;
            if (icDigits < 0)
            {
                decimal f = 1m;
                for (int i = 0; i < -icDigits; i++) f *= 10m;
                // A negative decimal count means rounding to tens or above; for example, 1234567
                // to 6 digits becomes 1234570.
                return Math.Round(v / f, 0, MidpointRounding.AwayFromZero) * f;
            }
            // decimal allows at most 28 decimal places.
            return Math.Round(v, Math.Min(28, icDigits), MidpointRounding.AwayFromZero);
        }

        // Limit direction is carried on the value, not left to the call site: rpm is inverse
        // (smaller seconds raise the limit), every other rule is forward.
        public static RelativeResult Apply(RelativeInput r, decimal baseDisplay, string kind, string converter, double? minStored, double? maxStored)
        {
            RelativeResult res = new RelativeResult { Base = baseDisplay };
            decimal exact;
            if (r.Op == "div")
            {
                decimal d = r.OperandPercent ? r.Operand / 100m : r.Operand;
                // Division uses the operand directly rather than the reciprocal factor, so "/3"
                // has no rounded 1/3 in the way.
                exact = baseDisplay / d;
            }
            else exact = baseDisplay * r.Factor;
            res.Exact = exact;
            // Plain integers round to whole numbers; everything else keeps 6 significant digits.
            decimal shown = kind == "int" && converter == null ? Math.Round(exact, 0, MidpointRounding.AwayFromZero) : RoundSignificant(exact, 6);
            res.Rounded = kind == "int" && converter == null && shown != exact;
            res.Display = (double)shown;
            if (converter == "rpm")
            {
                if (res.Display <= 0) { res.Error = "min"; res.Limit = 1; return res; }
                res.Stored = NumberInput.FromDisplay("rpm", res.Display);
                // Stored rpm grows as the display shrinks, so going below the stored minimum hits
                // the display maximum, and the reverse.
                if (res.Stored <= 0 || (minStored.HasValue && minStored.Value > 0 && res.Stored < minStored.Value))
                { res.Error = "max"; res.Limit = MaxRpmFor(minStored); return res; }
                if (maxStored.HasValue && res.Stored > maxStored.Value)
                { res.Error = "min"; res.Limit = Math.Ceiling(60.0 / maxStored.Value); return res; }
                return res;
            }
            res.Stored = res.Display;
            if (minStored.HasValue && res.Stored < minStored.Value) { res.Error = "min"; res.Limit = minStored.Value; }
            else if (maxStored.HasValue && res.Stored > maxStored.Value) { res.Error = "max"; res.Limit = maxStored.Value; }
            return res;
        }

        /// <summary>
        /// One bulk operation on a value in the unit the box works in: mul, add, pct (per cent
        /// up or down), set, or round (to the nearest step). With clamp a value past a limit
        /// becomes the limit instead of an error.
        /// </summary>
        public static RelativeResult ApplyOp(string op, decimal operand, decimal step, decimal baseDisplay, string kind,
            string converter, double? minStored, double? maxStored, bool clamp)
        {
            decimal exact;
            switch (op)
            {
                case "mul": exact = baseDisplay * operand; break;
                case "add": exact = baseDisplay + operand; break;
                case "pct": exact = baseDisplay * (1m + operand / 100m); break;
                case "set": exact = operand; break;
                case "round": exact = Math.Round(baseDisplay / step, 0, MidpointRounding.AwayFromZero) * step; break;
                default: throw new ArgumentException("unknown operation " + op);
            }
            // A factor of one leaves the value as worked out, with the usual rounding and limits.
            RelativeInput same = new RelativeInput { Relative = true, Op = "mul", Factor = 1m };
            RelativeResult res = Apply(same, exact, kind, converter, minStored, maxStored);
            if (res.Error == null || !clamp) return res;
            RelativeResult at = Apply(same, (decimal)res.Limit, kind, converter, minStored, maxStored);
            at.Base = baseDisplay;
            at.Clamped = true;
            return at;
        }

        // The limit shown for an RPM field that cannot be reached.
        public static readonly double MaxRpm = Math.Floor(60e6);

        // The highest rate an RPM field can show when its stored seconds per shot may not go below
        // minStored; MaxRpm when there is no such minimum.
        public static double MaxRpmFor(double? minStored)
        {
            return minStored.HasValue && minStored.Value > 0 ? Math.Floor(60.0 / minStored.Value) : MaxRpm;
        }
    }
}
