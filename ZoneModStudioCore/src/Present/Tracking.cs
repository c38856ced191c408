/*
 * Lays out glyph advances with letter spacing of tracking times size, giving each glyph's start
 * offset, the total width, and how many glyphs fit before an ellipsis.
 */
namespace ZoneModStudio.Core.Present
{
    public static class Tracking
    {
        // the start offset of each glyph with letter spacing of tracking * size
        public static double[] Offsets(double[] advances, double tracking, double size)
        {
            double[] output = new double[advances.Length];
            double x = 0;
            for (int i = 0; i < advances.Length; i++)
            {
                output[i] = x;
                x += advances[i] + tracking * size;
            }
            return output;
        }

        public static double Width(double[] advances, double tracking, double size)
        {
            if (advances.Length == 0) return 0;
            double sum = 0;
            foreach (double a in advances) sum += a;
            // Spacing falls only between glyphs, so there are n - 1 gaps. For example, three
            // advances of 10 with tracking 0.1 and size 20 give 30 + 2 * 2 = 34.
            return sum + tracking * size * (advances.Length - 1);
        }

        // how many glyphs fit, leaving room for the ellipsis when not all do
        public static int Fit(double[] advances, double tracking, double size, double ellipsis, double available)
        {
            // A half-unit tolerance lets text that overflows by less than 0.5 still fit whole,
            // without an ellipsis.
            if (Width(advances, tracking, size) <= available + 0.5) return advances.Length;
            double x = 0;
            int count = 0;
            for (int i = 0; i < advances.Length; i++)
            {
                double end = x + advances[i];
                // Each kept glyph also needs room for the gap after it and for the ellipsis, so
                // the count stops at the first glyph that would push the ellipsis past the
                // available width.
                if (end + tracking * size + ellipsis > available + 0.5) break;
                x = end + tracking * size;
                count++;
            }
            return count;
        }
    }
}
