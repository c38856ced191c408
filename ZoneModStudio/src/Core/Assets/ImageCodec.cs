/*
 * Holds raw 8-bit pixel buffers and converts an RGBA buffer into other channel layouts.
 */
using System.IO.Compression;
using System.Windows;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Assets
{
    public sealed class Rgba8
    {
        public int W, H;
        public byte[] Px;
        public Rgba8(int w, int h) { W = w; H = h; Px = new byte[w * h * 4]; }

        /// <summary>
        /// Drops alpha: W*H*4 bytes become W*H*3.
        /// </summary>
        public byte[] Rgb()
        {
            byte[] o = new byte[W * H * 3];
            for (int i = 0; i < W * H; i++) { o[3 * i] = Px[4 * i]; o[3 * i + 1] = Px[4 * i + 1]; o[3 * i + 2] = Px[4 * i + 2]; }
            return o;
        }

        /// <summary>
        /// Swaps the first and third byte of each pixel, so (10,20,30,255) becomes (30,20,10,255).
        /// </summary>
        public byte[] Bgra()
        {
            byte[] o = new byte[W * H * 4];
            for (int i = 0; i < W * H; i++)
            {
                o[4 * i] = Px[4 * i + 2]; o[4 * i + 1] = Px[4 * i + 1]; o[4 * i + 2] = Px[4 * i]; o[4 * i + 3] = Px[4 * i + 3];
            }
            return o;
        }
    }

    public sealed class Rgb8
    {
        public int W, H;
        public byte[] Px;
        public Rgb8(int w, int h, byte[] px) { W = w; H = h; Px = px; }
    }
}
