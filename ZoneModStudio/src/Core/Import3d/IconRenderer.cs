/*
 * Produces the weapon's icon images. Layout reads a template texture to get the icon size and the
 * box of its non-transparent pixels. OrthoSide rasterises the mesh into one RGBA image per layer
 * plus a combined one, and FitPng scales an image into a fixed frame. Rendering draws each
 * triangle into a supersampled buffer with a depth test on Y and shades each covered sample from
 * the texture and a fixed light. Each ss x ss block is then averaged into one output pixel, whose
 * alpha is the fraction of samples covered. The caller picks the scale and the anchor that map
 * centimetres to pixels.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// The weapon's icons: an orthographic side view (X to the right, Z up, seen from -Y) drawn
    /// with the baked base colour and a soft light, supersampled for clean edges.
    /// </summary>
    public static class IconRenderer
    {
        /// <summary>The template icon's size and the box its own picture covers (alpha above 0,
        /// inclusive corners x0, y0, x1, y1). Without a template, or when its pixels cannot be read
        /// or have no transparency, the given size and the whole image.</summary>
        public static IconLayout Layout(Template t, int w, int h)
        {
            // Starts from the given size. Any path that cannot read the template keeps these
            // values, and the box is filled in at the end.
            var l = new IconLayout { W = w, H = h };
            // A ZmsException while reading the template is swallowed, so an unreadable template
            // still yields a layout. Other exception types propagate.
            try
            {
                if (t != null)
                {
                    // Only the first export, its first format and that format's first mip are
                    // used.
                    var z = ZenPackage.Parse(t.Export);
                    byte[] e = z.ExportBytes(0);
                    TextureInfo ti = TextureNative.Parse(z, e);
                    if (ti != null && ti.Formats.Count > 0 && ti.Formats[0].SizeX > 0 && ti.Formats[0].SizeY > 0)
                    {
                        TexFormat f = ti.Formats[0];
                        l.W = f.SizeX; l.H = f.SizeY;
                        TexMip m = f.Mips.Count > 0 ? f.Mips[0] : null;
                        // The mip must start inside the export bytes and end within them at the
                        // size Bc.BlockBytes gives. The format must either have a nonzero
                        // Bc.BytesPerBlock or be PF_B8G8R8A8. The long cast keeps the end offset
                        // from overflowing int.
                        if (m != null && m.InlineAt >= 0 && m.InlineAt + (long)Bc.BlockBytes(f.PixelFormat, l.W, l.H) <= e.Length
                            && (Bc.BytesPerBlock(f.PixelFormat) > 0 || f.PixelFormat == "PF_B8G8R8A8"))
                            l.AlphaBox = AlphaBox(Bc.DecodeAny(f.PixelFormat, e, m.InlineAt, l.W, l.H), l.W, l.H);
                    }
                }
            }
            catch (ZmsException) { }
            // The fallback box covers the whole image, with inclusive corners.
            if (l.AlphaBox == null) l.AlphaBox = new[] { 0, 0, l.W - 1, l.H - 1 };
            return l;
        }

        static int[] AlphaBox(byte[] rgba, int w, int h)
        {
            // x0 and y0 start past the far edge and x1 and y1 before the near one, so the first
            // counted pixel sets all four corners.
            int x0 = w, y0 = h, x1 = -1, y1 = -1, opaque = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Alpha is the fourth byte of each RGBA pixel.
                    byte a = rgba[4 * (y * w + x) + 3];
                    if (a == 255) opaque++;
                    if (a == 0) continue;
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
            // Returns null when no pixel has alpha, or when every pixel is fully opaque, so that
            // Layout falls back to the whole image. Partly transparent pixels count towards the
            // box.
            return x1 < 0 || opaque == w * h ? null : new[] { x0, y0, x1, y1 };
        }

        /// <summary>One image per layer, plus "all" with every layer. The point (cx, cz) lands on
        /// pixel (ox, oy); ss is the supersampling factor per side.</summary>
        public static Dictionary<string, Rgba8> OrthoSide(List<RenderTri> tris, Rgb8 tex, int w, int h, int ss,
            double pxPerCm, double cx, double cz, double ox, double oy, string[] layers)
        {
            var o = new Dictionary<string, Rgba8>(StringComparer.Ordinal);
            // The layer filter picks the triangles, so a layer name with no triangles gets a fully
            // transparent image. A layer literally named "all" is overwritten by the combined
            // image on the next line.
            foreach (string layer in layers) o[layer] = Render(tris, layer, tex, w, h, ss, pxPerCm, cx, cz, ox, oy);
            o["all"] = Render(tris, null, tex, w, h, ss, pxPerCm, cx, cz, ox, oy);
            return o;
        }

        /// <summary>
        /// The light direction is normalised once. Shading uses the absolute dot product, so front
        /// and back faces are lit alike.
        /// </summary>
        static readonly double[] LightDir = V.Norm(new[] { 0.3, -1, 0.6 });

        static Rgba8 Render(List<RenderTri> tris, string layer, Rgb8 tex, int w, int h, int ss,
            double k, double cx, double cz, double ox, double oy)
        {
            // The work buffers are ss times larger per side. Depth starts at MaxValue so the first
            // sample to reach a pixel always wins.
            int W = w * ss, H = h * ss;
            var depth = new double[W * H];
            var col = new byte[W * H * 3];
            var hit = new bool[W * H];
            for (int i = 0; i < depth.Length; i++) depth[i] = double.MaxValue;
            foreach (var t in tris)
            {
                if (layer != null && t.Layer != layer) continue;
                var sx = new double[3]; var sy = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    // X runs to the right, and Z is flipped because image rows grow downward. With
                    // k=10, ox=64, cx=0 and ss=2, a vertex at X=3 lands at (64+30)*2 = 188 in the
                    // supersampled buffer.
                    sx[i] = (ox + (t.V[i].P[0] - cx) * k) * ss;
                    sy[i] = (oy - (t.V[i].P[2] - cz) * k) * ss;
                }
                // This is twice the signed screen area. A triangle with near-zero area is seen
                // edge-on and skipped. Either winding works, because the barycentric weights are
                // divided by this signed value.
                double area = (sx[1] - sx[0]) * (sy[2] - sy[0]) - (sx[2] - sx[0]) * (sy[1] - sy[0]);
                if (Math.Abs(area) < 1e-12) continue;
                // The triangle's bounding box, clipped to the buffer.
                int xa = Math.Max(0, (int)Math.Floor(Math.Min(sx[0], Math.Min(sx[1], sx[2])))), xb = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(sx[0], Math.Max(sx[1], sx[2]))));
                int ya = Math.Max(0, (int)Math.Floor(Math.Min(sy[0], Math.Min(sy[1], sy[2])))), yb = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(sy[0], Math.Max(sy[1], sy[2]))));
                for (int y = ya; y <= yb; y++)
                    for (int x = xa; x <= xb; x++)
                    {
                        double px = x + 0.5, py = y + 0.5;
                        // Barycentric weights at the sample's centre. If all three are
                        // non-negative, the sample lies inside the triangle or on an edge.
                        double b0 = ((sx[1] - px) * (sy[2] - py) - (sx[2] - px) * (sy[1] - py)) / area;
                        double b1 = ((sx[2] - px) * (sy[0] - py) - (sx[0] - px) * (sy[2] - py)) / area;
                        double b2 = 1 - b0 - b1;
                        if (b0 < 0 || b1 < 0 || b2 < 0) continue;
                        // Depth is the interpolated Y. The view looks from -Y, so a smaller Y is
                        // nearer.
                        double d = b0 * t.V[0].P[1] + b1 * t.V[1].P[1] + b2 * t.V[2].P[1];
                        int at = y * W + x;
                        // At equal depth the triangle drawn first is kept.
                        if (d >= depth[at]) continue;
                        depth[at] = d; hit[at] = true;
                        Shade(t, b0, b1, b2, tex, col, 3 * at);
                    }
            }
            var img = new Rgba8(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Only covered samples are averaged, so edge colours are not darkened by the
                    // background; coverage goes into alpha instead.
                    int n = 0; int[] sum = new int[3];
                    for (int j = 0; j < ss; j++)
                        for (int i = 0; i < ss; i++)
                        {
                            int at = (y * ss + j) * W + x * ss + i;
                            if (!hit[at]) continue;
                            n++; for (int c = 0; c < 3; c++) sum[c] += col[3 * at + c];
                        }
                    int o = 4 * (y * w + x);
                    // A pixel with no covered sample stays zero, which is fully transparent black.
                    if (n == 0) continue;
                    for (int c = 0; c < 3; c++) img.Px[o + c] = (byte)(sum[c] / n);
                    // With ss=4 and 12 of 16 samples covered, alpha = 255*12/16 = 191.
                    img.Px[o + 3] = (byte)(255 * n / (ss * ss));
                }
            return img;
        }

        static void Shade(RenderTri t, double b0, double b1, double b2, Rgb8 tex, byte[] col, int at)
        {
            var n = new double[3];
            for (int c = 0; c < 3; c++) n[c] = b0 * t.V[0].N[c] + b1 * t.V[1].N[c] + b2 * t.V[2].N[c];
            // An ambient floor of 0.35 plus up to 0.65 from the light, so the factor ranges from
            // 0.35 to 1.
            double light = 0.35 + 0.65 * Math.Abs(V.Dot(V.Norm(n), LightDir));
            // Mid grey is used when no texture is given.
            byte[] rgb = { 180, 180, 180 };
            if (tex != null)
            {
                double u = b0 * t.V[0].Uv[0] + b1 * t.V[1].Uv[0] + b2 * t.V[2].Uv[0];
                double v = b0 * t.V[0].Uv[1] + b1 * t.V[1].Uv[1] + b2 * t.V[2].Uv[1];
                // Nearest-neighbour lookup with wrapping UVs: only the fractional part is used, so
                // u = 1.25 samples like 0.25. The modulo keeps the index inside the texture if the
                // product rounds up to the full width or height.
                int tx = (int)((u - Math.Floor(u)) * tex.W) % tex.W, ty = (int)((v - Math.Floor(v)) * tex.H) % tex.H;
                Buffer.BlockCopy(tex.Px, 3 * (ty * tex.W + tx), rgb, 0, 3);
            }
            // The texel colour is scaled by the light factor, capped at 255.
            for (int c = 0; c < 3; c++) col[at + c] = (byte)Math.Min(255, rgb[c] * light);
        }

        /// <summary>The image scaled (bilinear) to fit inside w x h, aspect kept, centred on a
        /// transparent field.</summary>
        public static Rgba8 FitPng(Rgba8 img, int w, int h)
        {
            var o = new Rgba8(w, h);
            // The smaller ratio wins so the whole image fits. For example, 200x100 into 64x64
            // gives s = 0.32: the image is drawn at 64x32 with y0 = 16.
            double s = Math.Min((double)w / img.W, (double)h / img.H);
            int dw = Math.Max(1, (int)Math.Round(img.W * s)), dh = Math.Max(1, (int)Math.Round(img.H * s));
            int x0 = (w - dw) / 2, y0 = (h - dh) / 2;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    // Maps the output pixel's centre back into the source, clamped at 0 along the
                    // top and left edges.
                    double fx = Math.Max(0, (x + 0.5) / s - 0.5), fy = Math.Max(0, (y + 0.5) / s - 0.5);
                    int ix = Math.Min(img.W - 1, (int)fx), iy = Math.Min(img.H - 1, (int)fy);
                    // The second neighbour is clamped at the last row and column.
                    int jx = Math.Min(img.W - 1, ix + 1), jy = Math.Min(img.H - 1, iy + 1);
                    double ax = fx - ix, ay = fy - iy;
                    for (int c = 0; c < 4; c++)
                    {
                        // All four channels, alpha included, are blended with the same bilinear
                        // weights.
                        double v = (1 - ay) * ((1 - ax) * img.Px[4 * (iy * img.W + ix) + c] + ax * img.Px[4 * (iy * img.W + jx) + c])
                                 + ay * ((1 - ax) * img.Px[4 * (jy * img.W + ix) + c] + ax * img.Px[4 * (jy * img.W + jx) + c]);
                        o.Px[4 * ((y0 + y) * w + x0 + x) + c] = (byte)Math.Round(v);
                    }
                }
            return o;
        }
    }
}
