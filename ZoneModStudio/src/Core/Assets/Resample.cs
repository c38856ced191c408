/*
 * Shrinks float images one mip level at a time by averaging 2x2 blocks, turns float samples back
 * into bytes, and resizes RGB byte images to any size with a separable bicubic filter. BicubicRgb
 * runs the filter twice. The first pass works along rows, giving the new width at the old height.
 * The second works along columns, giving the new height. Floats are carried between the passes and
 * rounded to bytes only at the end. Pixels are interleaved and row-major, with three channels in
 * the bicubic path and any channel count in the box path.
 */
using System;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>Image scaling: the 2x2 box step of a mip chain, and bicubic to any size.</summary>
    public static class Resample
    {
        /// <summary>Half size (at least 1), each output pixel the mean of the up to 2x2 pixels under it.</summary>
        public static float[] BoxDown(float[] src, int w, int h, int channels, out int dw, out int dh)
        {
            // Odd sizes drop the last row or column: w=5 gives dw=2, so source column 4 is never
            // read. A side of length 1 stays 1.
            dw = Math.Max(1, w / 2); dh = Math.Max(1, h / 2);
            var o = new float[dw * dh * channels];
            // On a side of length 1 the step is 1 instead of 2. A 1x8 image therefore averages
            // pairs vertically only and never reads past its single column.
            int fx = w > 1 ? 2 : 1, fy = h > 1 ? 2 : 1;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    for (int c = 0; c < channels; c++)
                    {
                        float s = 0;
                        for (int j = 0; j < fy; j++)
                            for (int i = 0; i < fx; i++) s += src[((y * fy + j) * w + x * fx + i) * channels + c];
                        // The divisor is the number of pixels actually summed, which is 4, 2 or 1.
                        o[(y * dw + x) * channels + c] = s / (fx * fy);
                    }
            return o;
        }

        /// <summary>Rounded and clamped to 0..255.</summary>
        public static byte[] ToBytes(float[] v)
        {
            var o = new byte[v.Length];
            // Rounding is half away from zero, so 127.5 becomes 128. Values below 0 or above 255
            // saturate instead of wrapping.
            for (int i = 0; i < v.Length; i++) o[i] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v[i], MidpointRounding.AwayFromZero)));
            return o;
        }

        /// <summary>Catmull-Rom bicubic, edges clamped; when shrinking, the kernel widens with the
        /// scale so every source pixel counts.</summary>
        public static Rgb8 BicubicRgb(Rgb8 img, int w, int h)
        {
            // The horizontal pass comes first: its output is w wide and still img.H tall, and that
            // is the source size given to the second call.
            var tmp = Pass(img.Px, img.W, img.H, w, true);
            return new Rgb8(w, h, ToBytes(Pass(tmp, w, img.H, h, false)));
        }

        static float[] Pass(byte[] src, int sw, int sh, int n, bool horizontal)
        {
            // Widens the bytes to floats so that the one float pass serves both steps.
            var f = new float[src.Length];
            for (int i = 0; i < f.Length; i++) f[i] = src[i];
            return Pass(f, sw, sh, n, horizontal);
        }

        static float[] Pass(float[] src, int sw, int sh, int n, bool horizontal)
        {
            int len = horizontal ? sw : sh, other = horizontal ? sh : sw;
            int ow = horizontal ? n : sw, oh = horizontal ? sh : n;
            var o = new float[ow * oh * 3];
            // scale is source pixels per output pixel. support stays 1 when enlarging and grows to
            // scale when shrinking, which stretches the kernel. For example, 400 to 100 gives
            // scale 4, so each output pixel takes taps across about 16 source pixels.
            double scale = (double)len / n, support = Math.Max(1, scale);
            for (int k = 0; k < n; k++)
            {
                // Maps the centre of output pixel k back into source coordinates, where source
                // pixel centres sit at whole numbers.
                double centre = (k + 0.5) * scale - 0.5;
                // Taps lie strictly inside centre ± 2*support, where the kernel can be nonzero.
                // For centre 1.5 and support 1: lo = floor(-0.5)+1 = 0 and hi = floor(3.5) = 3,
                // giving four taps.
                int lo = (int)Math.Floor(centre - 2 * support) + 1, hi = (int)Math.Floor(centre + 2 * support);
                var wts = new double[hi - lo + 1];
                double sum = 0;
                // The weights are divided by their sum later, so they always add up to 1, even
                // when the stretched kernel's samples do not.
                for (int t = lo; t <= hi; t++) sum += wts[t - lo] = Kernel((t - centre) / support);
                for (int m = 0; m < other; m++)
                    for (int c = 0; c < 3; c++)
                    {
                        double acc = 0;
                        for (int t = lo; t <= hi; t++)
                        {
                            // Taps that fall outside the image repeat the nearest edge pixel.
                            int s = Math.Max(0, Math.Min(len - 1, t));
                            // The row pass walks pixel s of row m, and the column pass walks row s
                            // of column m. The stride is sw in both cases, because the vertical
                            // pass's source width equals its output width.
                            acc += wts[t - lo] * src[(horizontal ? m * sw + s : s * sw + m) * 3 + c];
                        }
                        // The kernel's negative lobes can push results outside 0..255; ToBytes
                        // clamps them later.
                        o[(horizontal ? m * ow + k : k * ow + m) * 3 + c] = (float)(acc / sum);
                    }
            }
            return o;
        }

        static double Kernel(double x)
        {
            // Catmull-Rom shape: 1 at 0, 0 at distances 1 and 2, and symmetric about 0.
            x = Math.Abs(x);
            if (x < 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
            if (x < 2) return -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2;
            return 0;
        }
    }
}
