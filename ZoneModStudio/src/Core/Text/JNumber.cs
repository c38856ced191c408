/*
 * Keeps a number's source text as given and parses it on each call with the invariant culture, so
 * '.' is always the decimal mark whatever the machine's locale.
 */
using System;

namespace ZoneModStudio.Core.Text {
    public sealed class JNumber {
        public readonly string Raw;
        public JNumber(string raw) { Raw = raw; }
        public double AsDouble() { return double.Parse(Raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture); }
        public long AsLong() { return long.Parse(Raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
        public bool TryLong(out long value) {
            if (long.TryParse(Raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
            double d;
            // Second try for whole values that long.TryParse rejects, such as "5.0" or "1e3"
            // (giving 5 and 1000). "5.5" fails the floor test. The ±9e18 bounds keep the cast
            // inside long's range.
            if (double.TryParse(Raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d) && d == Math.Floor(d) && d >= -9e18 && d <= 9e18) { value = (long)d; return true; }
            value = 0;
            return false;
        }
        public override string ToString() { return Raw; }
    }
}
