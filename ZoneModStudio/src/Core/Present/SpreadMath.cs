/*
 * Sums a row of item widths with gaps between them and tests the total against an available width.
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
            for (int i = 0; i < widths.Length; i++)
                total += Math.Max(0, widths[i]) + (i > 0 ? gap : 0);
            return total;
        }

        public static bool Fits(double[] widths, double gap, double available)
        {
            if (double.IsInfinity(available) || double.IsNaN(available)) return true;
            return Row(widths, gap) <= available + 0.5;
        }
    }
}
