using System;
using System.Globalization;

namespace ZoneModStudio.Core.Present
{
    // The app's text-size setting: 1.0 = 100 %, up to 2.0 = 200 %.
    public static class TextScaleMath
    {
        public const double Max = 2.0;
        public static readonly int[] Steps = { 100, 125, 150, 175, 200 };

        // A registry percentage value as a scale: below 100 is read as 100 %, and
        // anything unlike an integer as no setting at all.
        public static double FromRegistry(object value)
        {
            // A boxed int is used as is; any other value goes through its invariant string, so
            // "150" and 150L give 1.5, 250 gives 2.0 and 90 gives 1.0.
            if (value == null) return 1.0;
            int p;
            if (value is int) p = (int)value;
            else if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out p)) return 1.0;
            if (p < 100) return 1.0;
            return Math.Min(Max, p / 100.0);
        }

        // What a stored setting resolves to: "auto", or an integer percentage. A setting
        // that makes no sense falls back to auto.
        public static double Effective(string setting, double windows)
        {
            // Only lower-case "auto" is auto; "Auto" fails to parse and lands on the same
            // fallback. Percentages clamp: "50" -> 1.0, "300" -> 2.0.
            if (string.IsNullOrEmpty(setting) || setting == "auto") return Clamp(windows);
            int pct;
            if (int.TryParse(setting, NumberStyles.Integer, CultureInfo.InvariantCulture, out pct))
                return Clamp(pct / 100.0);
            return Clamp(windows);
        }

        public static double Clamp(double scale)
        {
            if (double.IsNaN(scale) || scale < 1.0) return 1.0;
            return scale > Max ? Max : scale;
        }

        // A scaled size in half steps, midpoints rounded away from zero.
        public static double Size(double baseSize, double scale)
        {
            // Base 13 at 1.25: 16.25 x 2 = 32.5 -> 33 -> 16.5.
            return Math.Round(baseSize * Clamp(scale) * 2, MidpointRounding.AwayFromZero) / 2.0;
        }

        // A width damped by the square root of the scale.
        public static double Damped(double width, double scale)
        {
            // At scale 2 a width of 400 becomes about 283.
            return width / Math.Sqrt(Clamp(scale));
        }

        /// <summary>
        /// Math.Round here sends a .5 to the even neighbour: 1.125 gives 112.
        /// </summary>
        public static int Percent(double scale) { return (int)Math.Round(Clamp(scale) * 100.0); }
    }
}
