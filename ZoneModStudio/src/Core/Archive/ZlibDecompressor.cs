using System.IO;
using System.IO.Compression;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>Decodes zlib-wrapped deflate blocks of an exactly known length.</summary>
    public sealed class ZlibDecompressor : IDecompressor
    {
        public string Method { get { return "Zlib"; } }

        /// <summary>
        /// For example, the common header 78 9C passes: its low nibble is 8, and 0x789C = 30876 =
        /// 31 × 996.
        /// </summary>
        public byte[] Decompress(byte[] packed, int plainLength)
        {
            // A zlib stream starts with a 2-byte header whose method must be
            // deflate and whose two bytes, read big-endian, are a multiple of 31.
            // The header is checked and skipped; the rest is inflated as raw
            // deflate, which would otherwise accept data that is no zlib stream.
            if (packed.Length < 2 || (packed[0] & 0x0F) != 8 || ((packed[0] << 8) | packed[1]) % 31 != 0)
                throw new ZmsException("E04", "bad zlib header");
            // The result is sized to the declared length, and anything else fails below.
            var result = new byte[plainLength];
            try
            {
                using (var ms = new MemoryStream(packed, 2, packed.Length - 2))
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    int got = 0;
                    // Read may return fewer bytes than asked, so it is repeated until the length
                    // is met or data runs out.
                    while (got < plainLength)
                    {
                        int n = ds.Read(result, got, plainLength - got);
                        // A zero read means the deflate data ended early; the size check below
                        // turns that into an error.
                        if (n <= 0) break;
                        got += n;
                    }
                    // A block that decodes to more than its declared length is
                    // exactly as wrong as one that decodes to less, so the decoder
                    // is probed for a byte past the end.
                    if (got != plainLength || ds.ReadByte() >= 0)
                        throw new ZmsException("E04", "zlib size mismatch");
                }
            }
            catch (InvalidDataException e) { throw new ZmsException("E04", "zlib: " + e.Message, e); }
            return result;
        }

        public void Dispose() { }
    }
}
