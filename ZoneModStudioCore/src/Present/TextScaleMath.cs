using System;
using System.Globalization;

namespace ZoneModStudio.Core.Present
{
    // The effective scale is what the reader picked here, or else the system's own text size,
    // kept between 1 and Max.
    public static class TextScaleMath
    {
        public const double Max = 2.00;
        public static readonly int[] Steps = { 100, 125, 150, 175, 200 };

        public static double FromRegistry(object value)
        {
            // A missing value means 100%.
            if (value == null) return 1.0;
            // anything other than an int is read back through its invariant text
            int n;
            if (value is int) n = (int)value;
            else if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                                   NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 1.0;
            // Anything under 100 reads as 1.0, and anything over 200 is capped at Max.
            if (n < 100) return 1.0;
            return Math.Min(Max, n / 100.0);
        }

        public static double Effective(string setting, double windows)
        {
            // A setting that does not parse falls back to the system scale, as "auto" does.
            if (string.IsNullOrEmpty(setting) || setting == "auto") return Clamp(windows);
            int pct;
            return int.TryParse(setting, NumberStyles.Integer, CultureInfo.InvariantCulture, out pct)
                ? Clamp(pct / 100.0) : Clamp(windows);
        }

        public static double Clamp(double scale)
        {
            // NaN falls to 1.0.
            if (double.IsNaN(scale) || scale < 1.0) return 1.0;
            return scale < Max ? scale : Max;
        }

        // what one base size becomes, to the nearest half point
        public static double Size(double baseSize, double scale)
        { return Math.Round(baseSize * Clamp(scale) * 2, MidpointRounding.AwayFromZero) / 2; }

        // a layout CAP grows by the root's sqrt, not one-for-one, so the page does not overflow
        public static double Damped(double width, double scale) { return width / Math.Sqrt(Clamp(scale)); }

        public static int Percent(double scale) { return (int)Math.Round(Clamp(scale) * 100); }
    }
}
