/*
 * Sums a row of widths plus the gaps between them, and tests whether that row fits an available
 * width.
 */
using System;

namespace ZoneModStudio.Core.Present
{
    public static class SpreadMath
    {
        public static double Row(double[] widths, double gap)
        {
            double total = 0;
            if (widths == null) return total;
            for (var i = 0; i < widths.Length; i++)
                total += Math.Max(0, widths[i]) + (i > 0 ? gap : 0);
            return total;
        }

        public static bool Fits(double[] widths, double gap, double available)
        {
            // An infinite or NaN available width always fits.
            if (double.IsInfinity(available) || double.IsNaN(available)) return true;
            // The 0.5 slack lets a row exceed the available width by up to half a unit.
            return Row(widths, gap) <= available + 0.5;
        }
    }
}
