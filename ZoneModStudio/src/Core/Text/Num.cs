using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZoneModStudio.Core.Text {
    /// <summary>
    /// Numbers as the game's config text writes them: "12", "-0.5", "1e3", "1.5f", "50%".
    /// A trailing "f" and "%" are part of the literal and not of the value.
    /// </summary>
    public static class Num {
        static readonly Regex Shape = new Regex(@"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?f?%?$", RegexOptions.CultureInvariant);

        /// <summary>The value of a number literal; null for null, empty or anything else.</summary>
        public static double? Value(string s) {
            if (s == null) return null;
            string t = s.Trim();
            if (!Shape.IsMatch(t)) return null;
            t = t.TrimEnd('%').TrimEnd('f');
            double d;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsInfinity(d)) return null;
            return d;
        }

        /// <summary>Two numbers by value ("1.0" and "1"), anything else as the same text.</summary>
        public static bool Same(string a, string b) {
            double? x = Value(a), y = Value(b);
            if (x != null && y != null) return x.Value == y.Value;
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>One spelling per value, so literals Same calls equal give the same text.</summary>
        public static string Norm(string v) {
            double? x = Value(v);
            return x == null ? v : (x.Value + 0d).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Same, allowing the rounding a float32 round trip brings (a millionth of the value).</summary>
        public static bool Close(string a, string b) {
            double? x = Value(a), y = Value(b);
            if (x == null || y == null) return Same(a, b);
            return Math.Abs(x.Value - y.Value) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(x.Value), Math.Abs(y.Value)));
        }
    }
}
