/*
 * Writes and reads PNG byte arrays for the RGBA images held in Rgba8. Write builds the raw
 * scanlines with filter 0, wraps them in a zlib stream (DeflateStream plus header and Adler-32
 * trailer), and emits IHDR, IDAT and IEND chunks, each with a CRC-32 from the shared table. Read
 * walks the chunks, checking each one's length and CRC, and collects the header, palette,
 * transparency and image data. It then inflates the joined IDAT data, undoes each line's filter
 * using two swapped line buffers, and expands every pixel to four bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// PNG: writes 8-bit RGB or RGBA without interlace, and reads the non-interlaced files of
    /// every colour type and bit depth into RGBA (16-bit samples keep their high byte).
    /// </summary>
    public static class Png
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        /// <summary>
        /// Built once, when the class is first used; every chunk CRC, written or read, uses it.
        /// </summary>
        static readonly uint[] CrcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Builds the standard CRC-32 table that PNG chunks use.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        /// <summary>
        /// Runs the CRC onward from c. Callers finish it by XOR with all ones, and apply it to type
        /// plus data, not the length.
        /// </summary>
        static uint Crc(byte[] b, int at, int n, uint c = 0xFFFFFFFFu)
        {
            for (int i = at; i < at + n; i++) c = CrcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c;
        }

        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        /// <summary>
        /// Big-endian, like every integer in PNG.
        /// </summary>
        static uint Be(byte[] b, int at) { return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            // Type and data are joined into one array because the chunk CRC covers both.
            var td = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, td, 0);
            Buffer.BlockCopy(data, 0, td, 4, data.Length);
            Be(s, (uint)data.Length);
            s.Write(td, 0, td.Length);
            Be(s, Crc(td, 0, td.Length) ^ 0xFFFFFFFFu);
        }

        /// <summary>alpha false drops the alpha channel (an RGB file).</summary>
        public static byte[] Write(Rgba8 img, bool alpha)
        {
            int bpp = alpha ? 4 : 3;
            // Each line gets one leading filter byte, so a 2x2 RGB image needs (2*3+1)*2 = 14
            // bytes.
            var raw = new byte[(img.W * bpp + 1) * img.H];
            for (int y = 0, o = 0; y < img.H; y++)
            {
                raw[o++] = 0;   // filter: none
                for (int x = 0; x < img.W; x++)
                    for (int c = 0; c < bpp; c++) raw[o++] = img.Px[4 * (y * img.W + x) + c];
            }
            var s = new MemoryStream();
            s.Write(Signature, 0, 8);
            var hdr = new MemoryStream();
            Be(hdr, (uint)img.W); Be(hdr, (uint)img.H);
            // Bit depth 8 and colour type 6 or 2, followed by compression, filter and interlace
            // all set to 0.
            hdr.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(s, "IHDR", hdr.ToArray());
            Chunk(s, "IDAT", Zlib(raw));
            Chunk(s, "IEND", new byte[0]);
            return s.ToArray();
        }

        static byte[] Zlib(byte[] raw)
        {
            var z = new MemoryStream();
            // The two-byte zlib header, which DeflateStream does not write itself.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen keeps z usable after the deflate stream is disposed, and disposing it
            // flushes the compressed data.
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            // The Adler-32 of the uncompressed bytes, stored big-endian as the zlib trailer.
            foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            Be(z, b << 16 | a);
            return z.ToArray();
        }

        public static bool IsPng(byte[] d)
        {
            // Checks only the signature, not the rest of the file.
            if (d == null || d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
            return true;
        }

        /// <summary>Null when the file is an interlaced PNG; InvalidDataException when it is damaged,
        /// E61 when a side is over maxSide (checked before the pixels are unpacked).</summary>
        public static Rgba8 Read(byte[] d, int maxSide)
        {
            // type -1 marks that no IHDR has been seen yet.
            int pos = 8, w = 0, h = 0, depth = 0, type = -1;
            bool interlaced = false;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            // Every chunk needs at least 12 bytes: length, type and CRC.
            while (pos + 12 <= d.Length)
            {
                int len = (int)Be(d, pos);
                string ct = Encoding.ASCII.GetString(d, pos + 4, 4);
                // A length of 2^31 or more becomes negative as an int and is caught here; the long
                // sum keeps the end test from overflowing.
                if (len < 0 || pos + 12L + len > d.Length) throw new InvalidDataException("png chunk " + ct);
                if ((Crc(d, pos + 4, len + 4) ^ 0xFFFFFFFFu) != Be(d, pos + 8 + len)) throw new InvalidDataException("png crc " + ct);
                int at = pos + 8;
                // An IHDR shorter than 13 bytes is skipped like an unknown chunk.
                if (ct == "IHDR" && len >= 13)
                {
                    w = (int)Be(d, at); h = (int)Be(d, at + 4); depth = d[at + 8]; type = d[at + 9]; interlaced = d[at + 12] != 0;
                    if (w <= 0 || h <= 0) throw new InvalidDataException("png size");
                    // The size is checked as soon as the header is read, before anything is
                    // inflated.
                    if (w > maxSide || h > maxSide) throw Import3d.SceneLimits.TooBig("wmodel.why.bigimage", Math.Max(w, h), maxSide);
                }
                else if (ct == "PLTE") { palette = new byte[len]; Buffer.BlockCopy(d, at, palette, 0, len); }
                else if (ct == "tRNS") { trns = new byte[len]; Buffer.BlockCopy(d, at, trns, 0, len); }
                else if (ct == "IDAT") idat.Write(d, at, len);
                else if (ct == "IEND") break;
                pos += 12 + len;
            }
            if (type < 0 || idat.Length < 2) throw new InvalidDataException("png without image data");
            // An interlaced file is walked through and checked, but not decoded, and gives null.
            if (interlaced) return null;
            // Samples per pixel by colour type: grey 1, RGB 3, palette 1 index, grey+alpha 2, RGBA
            // 4.
            int chans = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (chans == 0 || (depth != 1 && depth != 2 && depth != 4 && depth != 8 && depth != 16)) throw new InvalidDataException("png type " + type + "/" + depth);
            // bpp is the byte distance the filters use, at least 1 for sub-byte depths. 10 pixels
            // of 2-bit palette data take 20 bits, so stride 3 and bpp 1; RGBA at 16 bits gives bpp
            // 8.
            int bitsPx = chans * depth, stride = (w * bitsPx + 7) / 8, bpp = Math.Max(1, bitsPx / 8);
            var raw = new byte[(long)(stride + 1) * h];
            // Skips the two zlib header bytes, so DeflateStream sees raw deflate data.
            idat.Position = 2;   // the zlib header
            using (var inf = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = inf.Read(raw, got, raw.Length - got)) > 0) got += n;
                // Read may return fewer bytes than asked for, hence the loop. Ending short of the
                // full size of all lines means the data was cut off.
                if (got < raw.Length) throw new InvalidDataException("png data cut");
            }
            var img = new Rgba8(w, h);
            // prev starts as zeros, which is what the filters assume above the first line.
            var prev = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Buffer.BlockCopy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    // a is the byte bpp to the left, b the byte above, c the byte above-left, each
                    // 0 outside the image. The additions below wrap modulo 256.
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    switch (f)
                    {
                        case 0: break;
                        case 1: line[i] += (byte)a; break;
                        case 2: line[i] += (byte)b; break;
                        case 3: line[i] += (byte)((a + b) / 2); break;
                        case 4:
                            // Paeth: predict a+b-c and take whichever neighbour is nearest to it,
                            // breaking ties in the order a, b, c.
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            line[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c); break;
                        default: throw new InvalidDataException("png filter " + f);
                    }
                }
                for (int x = 0; x < w; x++)
                {
                    int o = 4 * (y * w + x);
                    if (depth < 8)
                    {
                        // Sub-byte samples are packed from the high bit: at depth 2, x 5 is bit
                        // 10, in byte 1, shifted right by 8-2-2 = 4.
                        int bit = x * depth, v = (line[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                        // Indexed pixels go through the palette; grey is scaled, so a depth-2
                        // value of 2 becomes 170.
                        if (type == 3) Entry(img.Px, o, palette, trns, v);
                        else { byte g = (byte)(v * 255 / ((1 << depth) - 1)); img.Px[o] = img.Px[o + 1] = img.Px[o + 2] = g; img.Px[o + 3] = 255; }
                        continue;
                    }
                    // step is the size of one sample; for 16-bit data only the first, high byte of
                    // each sample is used.
                    int s = x * bpp, step = depth / 8;
                    switch (type)
                    {
                        case 0: img.Px[o] = img.Px[o + 1] = img.Px[o + 2] = line[s]; img.Px[o + 3] = 255; break;
                        case 3: Entry(img.Px, o, palette, trns, line[s]); break;
                        case 4: img.Px[o] = img.Px[o + 1] = img.Px[o + 2] = line[s]; img.Px[o + 3] = line[s + step]; break;
                        default:
                            for (int c = 0; c < 3; c++) img.Px[o + c] = line[s + c * step];
                            // Types 2 and 6 arrive here; type 2 gets opaque alpha.
                            img.Px[o + 3] = type == 6 ? line[s + 3 * step] : (byte)255; break;
                    }
                }
                // The decoded line becomes prev for the next line's filters, and the old buffer is
                // reused.
                var t = prev; prev = line; line = t;
            }
            return img;
        }

        static void Entry(byte[] px, int o, byte[] palette, byte[] trns, int i)
        {
            // A missing PLTE, or an index past the end of the palette, marks the file as damaged.
            if (palette == null || 3 * i + 2 >= palette.Length) throw new InvalidDataException("png palette");
            px[o] = palette[3 * i]; px[o + 1] = palette[3 * i + 1]; px[o + 2] = palette[3 * i + 2];
            // tRNS gives alpha for the entries it covers; entries beyond it are opaque.
            px[o + 3] = trns != null && i < trns.Length ? trns[i] : (byte)255;
        }
    }
}
