using System;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    public static class UvLayout
    {
        /// <summary>The model's own UV triangles drawn on a neutral field, in the
        /// size of the texture the exporter wants, so artwork can be laid over them.
        /// <paramref name="material"/> of -1 draws every part.</summary>
        public static Rgba8 Draw(Scene s, int material, int size)
        {
            // Start from an opaque dark grey field.
            Rgba8 img = new Rgba8(size, size);
            // Four bytes per pixel, RGBA. The alpha set here is never touched again.
            for (int i = 0; i < size * size; i++) { img.Px[4 * i] = 24; img.Px[4 * i + 1] = 24; img.Px[4 * i + 2] = 24; img.Px[4 * i + 3] = 255; }
            foreach (ScenePrim p in s.Prims)
            {
                if (material >= 0 && p.Material != material) continue;
                foreach (SrcVert[] t in p.Tris)
                    for (int i = 0; i < 3; i++)
                    {
                        double[] u = t[i].Uv, v = t[(i + 1) % 3].Uv;
                        // Scaled by size-1 so that UV 1.0 lands on the last pixel, e.g. size 1024,
                        // u 0.5 gives x 511.5. V is not flipped. Edges with a missing UV are
                        // skipped.
                        if (u != null && v != null) Line(img, u[0] * (size - 1), u[1] * (size - 1), v[0] * (size - 1), v[1] * (size - 1));
                    }
            }
            return img;
        }
        private static void Line(Rgba8 img, double x0, double y0, double x1, double y1)
        {
            // Coordinates outside the texture wrap, because UVs outside 0..1 are
            // routine and the seam is the part worth seeing.
            int n = (int)Math.Ceiling(Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0))) + 1;
            // The cap stops UVs far outside 0..1 from producing a huge loop. Longer lines are
            // drawn as dots.
            if (n > 16384) n = 16384;
            // Samples n+1 points, e.g. from (0,0) to (10.2,3) gives n 12 and 13 pixels.
            for (int s = 0; s <= n; s++)
            {
                double u = n == 0 ? 0 : (double)s / n;
                double x = x0 + (x1 - x0) * u, y = y0 + (y1 - y0) * u;
                // Wraps into 0..W, e.g. W 512: x -3 gives 509 and x 1030 gives 6.
                x -= Math.Floor(x / img.W) * img.W;
                y -= Math.Floor(y / img.H) * img.H;
                // Floating-point rounding can land a wrapped value exactly on W, so it is clamped.
                int X = Math.Min(img.W - 1, (int)x), Y = Math.Min(img.H - 1, (int)y);
                int o = 4 * (Y * img.W + X);
                img.Px[o] = 230; img.Px[o + 1] = 186; img.Px[o + 2] = 92;
            }
        }

        public static byte[] Png(Scene s, int material, int size)
        {
            return ZoneModStudio.Core.Assets.Png.Write(Draw(s, material, size), false);
        }
    }
}
