/*
 * Converts between raw pixel arrays and the 4x4 block formats named by their PF_ strings. Decode
 * walks the blocks left to right and top to bottom, and expands each into a 16-pixel RGBA scratch
 * block. It does this through Color (two 565 endpoints and 2-bit indices) and Single (two 8-bit
 * endpoints and 3-bit indices), then copies only the pixels that lie inside the image. Encode
 * walks the blocks in the same order, gathers each block with the edge pixels repeated, and writes
 * endpoints and indices through EncodeColor or EncodeSingle. Palette and Levels serve both
 * directions, so the encoder picks indices against exactly the values the decoder will produce.
 */
using System;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// Block compression of the texture formats the weapon textures use: DXT1 and BC5 are encoded
    /// (from RGB), DXT1/DXT3/DXT5/BC4/BC5 decoded, to RGBA (BC4 as grey, BC5 as red and green).
    /// </summary>
    public static class Bc
    {
        /// <summary>Bytes per 4x4 block; 0 for a format this class does not decode.</summary>
        public static int BytesPerBlock(string pf)
        {
            switch (pf)
            {
                // DXT1 and BC4 blocks are 8 bytes. DXT3 and DXT5 are 16 because an 8-byte alpha
                // part comes before the colour part, and BC5 is 16 because it holds two
                // single-channel parts.
                case "PF_DXT1": case "PF_BC4": return 8;
                case "PF_DXT3": case "PF_DXT5": case "PF_BC5": return 16;
                default: return 0;
            }
        }

        /// <summary>The bytes of a w x h image: whole blocks, or 4 per pixel for PF_B8G8R8A8.</summary>
        public static int BlockBytes(string pf, int w, int h)
        {
            if (pf == "PF_B8G8R8A8") return w * h * 4;
            // Partial blocks round up: a 10x6 DXT1 image is 3x2 blocks, which is 48 bytes.
            return ((w + 3) / 4) * ((h + 3) / 4) * BytesPerBlock(pf);
        }

        /// <summary>The block-compressed formats, as RGBA.</summary>
        public static byte[] Decode(string pf, byte[] src, int at, int w, int h)
        {
            int bpb = BytesPerBlock(pf);
            // Unknown formats are rejected here, including PF_B8G8R8A8, which DecodeAny handles
            // instead.
            if (bpb == 0) throw new ZmsException("E18", "pixel format " + pf, null);
            var o = new byte[w * h * 4];
            // Scratch RGBA for one 4x4 block, reused for every block. Each case below writes all
            // four channels of all 16 pixels.
            var block = new byte[64];
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < (w + 3) / 4; bx++, at += bpb)
                {
                    switch (pf)
                    {
                        case "PF_DXT1": Color(src, at, block, true); break;
                        case "PF_DXT3":
                            // The colour data follows the 8 bytes of explicit alpha. In this part,
                            // c0 <= c1 does not switch the palette to three colours.
                            Color(src, at + 8, block, false);
                            // Pixel i's 4-bit alpha sits in byte i/2, in the low nibble for even
                            // i. Multiplying by 17 spreads 0..15 over 0..255, so 10 becomes 170.
                            for (int i = 0; i < 16; i++) block[4 * i + 3] = (byte)(((src[at + i / 2] >> (4 * (i & 1))) & 15) * 17);
                            break;
                        // Interpolated alpha from the first 8 bytes goes into channel 3.
                        case "PF_DXT5": Color(src, at + 8, block, false); Single(src, at, block, 3); break;
                        case "PF_BC4":
                            Single(src, at, block, 0);
                            // The single channel is copied to green and blue to give grey, with
                            // opaque alpha.
                            for (int i = 0; i < 16; i++) { block[4 * i + 1] = block[4 * i + 2] = block[4 * i]; block[4 * i + 3] = 255; }
                            break;
                        // Only PF_BC5 reaches this case: red from the first half, green from the
                        // second, blue 0.
                        default:
                            Single(src, at, block, 0); Single(src, at + 8, block, 1);
                            for (int i = 0; i < 16; i++) { block[4 * i + 2] = 0; block[4 * i + 3] = 255; }
                            break;
                    }
                    // Edge blocks are clipped: for a width of 10, the last column of blocks copies
                    // only x 0 and 1.
                    for (int y = 0; y < 4 && by * 4 + y < h; y++)
                        for (int x = 0; x < 4 && bx * 4 + x < w; x++)
                            Buffer.BlockCopy(block, 4 * (4 * y + x), o, 4 * ((by * 4 + y) * w + bx * 4 + x), 4);
                }
            return o;
        }

        /// <summary>Decode, plus uncompressed PF_B8G8R8A8 (turned into RGBA).</summary>
        public static byte[] DecodeAny(string pf, byte[] src, int at, int w, int h)
        {
            if (pf != "PF_B8G8R8A8") return Decode(pf, src, at, w, h);
            var o = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                // Swaps the first and third bytes of each pixel, turning B,G,R,A into R,G,B,A.
                o[4 * i] = src[at + 4 * i + 2]; o[4 * i + 1] = src[at + 4 * i + 1];
                o[4 * i + 2] = src[at + 4 * i]; o[4 * i + 3] = src[at + 4 * i + 3];
            }
            return o;
        }

        /// <summary>
        /// Scales the 5- and 6-bit fields to 0..255, so 31 and 63 both become 255, and writes R, G
        /// and B at k.
        /// </summary>
        static void Rgb565(int c, int[] o, int k) { o[k] = (c >> 11 & 31) * 255 / 31; o[k + 1] = (c >> 5 & 63) * 255 / 63; o[k + 2] = (c & 31) * 255 / 31; }

        /// <summary>
        /// Builds four RGBA entries of 4 ints each. In four-colour mode, entries 2 and 3 lie a
        /// third and two thirds of the way from c0 to c1: red endpoints 255 and 0 give 170 and 85.
        /// When threeAllowed is set and c0 &lt;= c1, entry 2 is the midpoint and entry 3 is black
        /// with alpha 0.
        /// </summary>
        static int[] Palette(int c0, int c1, bool threeAllowed)
        {
            var p = new int[16];
            Rgb565(c0, p, 0); Rgb565(c1, p, 4);
            bool four = !threeAllowed || c0 > c1;
            for (int i = 0; i < 3; i++)
            {
                p[8 + i] = four ? (2 * p[i] + p[4 + i]) / 3 : (p[i] + p[4 + i]) / 2;
                p[12 + i] = four ? (p[i] + 2 * p[4 + i]) / 3 : 0;
            }
            p[3] = p[7] = p[11] = 255;
            p[15] = four ? 255 : 0;
            return p;
        }

        static void Color(byte[] s, int at, byte[] block, bool dxt1)
        {
            // The endpoints are the first four bytes, as little-endian 16-bit 565 values.
            var p = Palette(s[at] | s[at + 1] << 8, s[at + 2] | s[at + 3] << 8, dxt1);
            uint bits = BitConverter.ToUInt32(s, at + 4);
            for (int i = 0; i < 16; i++)
            {
                // Pixel i's index is in bits 2i and 2i+1; multiplying by 4 gives the offset of its
                // palette entry.
                int k = (int)(bits >> (2 * i) & 3) * 4;
                for (int c = 0; c < 4; c++) block[4 * i + c] = (byte)p[k + c];
            }
        }

        /// <summary>
        /// Builds eight levels. When a0 &gt; a1, six are interpolated in sevenths: 255 and 0 give
        /// 218, 182, 145, 109, 72, 36. Otherwise four are interpolated in fifths, and the last two
        /// are 0 and 255.
        /// </summary>
        static int[] Levels(int a0, int a1)
        {
            var v = new int[8];
            v[0] = a0; v[1] = a1;
            if (a0 > a1) for (int i = 1; i < 7; i++) v[i + 1] = ((7 - i) * a0 + i * a1) / 7;
            else { for (int i = 1; i < 5; i++) v[i + 1] = ((5 - i) * a0 + i * a1) / 5; v[6] = 0; v[7] = 255; }
            return v;
        }

        static void Single(byte[] s, int at, byte[] block, int channel)
        {
            var v = Levels(s[at], s[at + 1]);
            ulong bits = 0;
            // The 48 bits of 3-bit indices are read little-endian from bytes 2 to 7.
            for (int i = 0; i < 6; i++) bits |= (ulong)s[at + 2 + i] << (8 * i);
            for (int i = 0; i < 16; i++) block[4 * i + channel] = (byte)v[(int)(bits >> (3 * i) & 7)];
        }

        /// <summary>PF_DXT1 or PF_BC5 (from red and green) out of 3-byte RGB pixels.</summary>
        public static byte[] Encode(string pf, byte[] rgb, int w, int h)
        {
            // Any format other than these two is refused.
            if (pf != "PF_DXT1" && pf != "PF_BC5") throw new ZmsException("E18", "encode " + pf, null);
            int bpb = BytesPerBlock(pf), n = 0;
            var o = new byte[BlockBytes(pf, w, h)];
            // Holds the 16 RGB pixels of the current block, 3 ints per pixel.
            var px = new int[48];
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < (w + 3) / 4; bx++, n += bpb)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // Coordinates past the right or bottom edge repeat the last column or row,
                        // so a partial block is filled with real colours.
                        int x = Math.Min(w - 1, bx * 4 + i % 4), y = Math.Min(h - 1, by * 4 + i / 4);
                        for (int c = 0; c < 3; c++) px[3 * i + c] = rgb[3 * (y * w + x) + c];
                    }
                    if (pf == "PF_DXT1") EncodeColor(px, o, n);
                    else { EncodeSingle(px, 0, o, n); EncodeSingle(px, 1, o, n + 8); }
                }
            return o;
        }

        static void EncodeSingle(int[] px, int channel, byte[] o, int at)
        {
            int lo = 255, hi = 0;
            for (int i = 0; i < 16; i++) { lo = Math.Min(lo, px[3 * i + channel]); hi = Math.Max(hi, px[3 * i + channel]); }
            // hi is written first, so when the block varies, Levels takes its eight-level branch.
            // A flat block (hi == lo) keeps every index at 0, which decodes to that value.
            o[at] = (byte)hi; o[at + 1] = (byte)lo;
            var v = Levels(hi, lo);
            ulong bits = 0;
            for (int i = 0; i < 16 && hi > lo; i++)
                bits |= (ulong)Nearest(v, px[3 * i + channel]) << (3 * i);
            for (int i = 0; i < 6; i++) o[at + 2 + i] = (byte)(bits >> (8 * i));
        }

        static int Nearest(int[] v, int x)
        {
            int best = 0;
            // On a tie, the lower index wins.
            for (int k = 1; k < v.Length; k++) if (Math.Abs(v[k] - x) < Math.Abs(v[best] - x)) best = k;
            return best;
        }

        static int To565(double r, double g, double b)
        {
            // Each channel is clamped to 0..255 before it is rounded to 5, 6 or 5 bits, because
            // the ends of the axis can fall outside the pixel range.
            int R = (int)Math.Round(Math.Max(0, Math.Min(255, r)) * 31 / 255), G = (int)Math.Round(Math.Max(0, Math.Min(255, g)) * 63 / 255), B = (int)Math.Round(Math.Max(0, Math.Min(255, b)) * 31 / 255);
            return R << 11 | G << 5 | B;
        }

        /// <summary>Endpoints at the extremes along the block's main colour axis (power iteration on
        /// the covariance), four-colour mode, each pixel on its nearest palette entry.</summary>
        static void EncodeColor(int[] px, byte[] o, int at)
        {
            var mean = new double[3];
            for (int i = 0; i < 16; i++) for (int c = 0; c < 3; c++) mean[c] += px[3 * i + c] / 16.0;
            var cov = new double[9];
            for (int i = 0; i < 16; i++)
                for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++) cov[3 * a + b] += (px[3 * i + a] - mean[a]) * (px[3 * i + b] - mean[b]);
            // Power iteration starts from grey, and eight rounds turn it towards the dominant
            // direction. A block of a single colour has zero covariance, so the loop stops at once
            // and keeps the start.
            double[] axis = { 1, 1, 1 };
            for (int it = 0; it < 8; it++)
            {
                var n = new double[3];
                for (int a = 0; a < 3; a++) for (int b = 0; b < 3; b++) n[a] += cov[3 * a + b] * axis[b];
                double len = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                if (len < 1e-9) break;
                for (int a = 0; a < 3; a++) axis[a] = n[a] / len;
            }
            // The projections of the outermost pixels onto the axis, measured from the mean; their
            // ends become the endpoints.
            double tlo = double.MaxValue, thi = double.MinValue;
            for (int i = 0; i < 16; i++)
            {
                double t = 0;
                for (int c = 0; c < 3; c++) t += (px[3 * i + c] - mean[c]) * axis[c];
                tlo = Math.Min(tlo, t); thi = Math.Max(thi, t);
            }
            int c0 = To565(mean[0] + axis[0] * thi, mean[1] + axis[1] * thi, mean[2] + axis[2] * thi);
            int c1 = To565(mean[0] + axis[0] * tlo, mean[1] + axis[1] * tlo, mean[2] + axis[2] * tlo);
            // Keeping c0 > c1 makes the block decode in four-colour mode.
            if (c0 < c1) { int t = c0; c0 = c1; c1 = t; }
            o[at] = (byte)c0; o[at + 1] = (byte)(c0 >> 8); o[at + 2] = (byte)c1; o[at + 3] = (byte)(c1 >> 8);
            uint bits = 0;
            // Equal endpoints leave every index at 0, that is, c0.
            if (c0 != c1)
            {
                var p = Palette(c0, c1, true);
                for (int i = 0; i < 16; i++)
                {
                    int best = 0, bestD = int.MaxValue;
                    for (int k = 0; k < 4; k++)
                    {
                        int d = 0;
                        for (int c = 0; c < 3; c++) { int e = p[4 * k + c] - px[3 * i + c]; d += e * e; }
                        if (d < bestD) { bestD = d; best = k; }
                    }
                    // Uses squared RGB distance; on a tie, the lower index wins.
                    bits |= (uint)best << (2 * i);
                }
            }
            // Written with BitConverter, matching how Color reads the indices back.
            BitConverter.GetBytes(bits).CopyTo(o, at + 4);
        }
    }
}
