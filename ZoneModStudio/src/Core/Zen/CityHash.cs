using System;

namespace ZoneModStudio.Core.Zen
{
    /// <summary>
    /// CityHash64, reproduced bit for bit.
    /// </summary>
    public static class CityHash
    {
        private const ulong K0 = 0xC3A5C85C97CB3127UL;
        private const ulong K1 = 0xB492B66FBE98F273UL;
        private const ulong K2 = 0x9AE16A3B2F90404FUL;

        /// <summary>
        /// BitConverter reads in host byte order, which matches CityHash's little-endian fetch only
        /// on a little-endian machine.
        /// </summary>
        private static ulong F64(byte[] s, int i) { return BitConverter.ToUInt64(s, i); }
        private static ulong F32(byte[] s, int i) { return BitConverter.ToUInt32(s, i); }
        private static ulong Rot(ulong v, int n) { return n == 0 ? v : ((v >> n) | (v << (64 - n))); }
        private static ulong Smix(ulong v) { return v ^ (v >> 47); }

        /// <summary>
        /// Reverses the eight bytes: 0x0102030405060708 becomes 0x0807060504030201.
        /// </summary>
        private static ulong Bswap(ulong v)
        {
            return ((v & 0xFF) << 56) | ((v & 0xFF00) << 40) | ((v & 0xFF0000) << 24) | ((v & 0xFF000000) << 8)
                 | ((v >> 8) & 0xFF000000) | ((v >> 24) & 0xFF0000) | ((v >> 40) & 0xFF00) | ((v >> 56) & 0xFF);
        }

        private static ulong H16(ulong u, ulong v, ulong mul)
        {
            ulong a = (u ^ v) * mul; a ^= a >> 47;
            ulong b = (v ^ a) * mul; return (b ^ (b >> 47)) * mul;
        }

        private static ulong H16(ulong u, ulong v) { return H16(u, v, 0x9DDFEA08EB382D69UL); }

        private static ulong Len0To16(byte[] s)
        {
            int n = s.Length;
            // Two 8-byte reads that overlap for n from 9 to 15; n = 8 reads the same word twice.
            if (n >= 8)
            {
                ulong mul = K2 + (ulong)n * 2, a = F64(s, 0) + K2, b = F64(s, n - 8);
                ulong c = Rot(b, 37) * mul + a, d = (Rot(a, 25) + b) * mul;
                return H16(c, d, mul);
            }
            // The same overlapping scheme with 4-byte reads, for n from 4 to 7.
            if (n >= 4)
            {
                ulong mul = K2 + (ulong)n * 2, a = F32(s, 0);
                return H16((ulong)n + (a << 3), F32(s, n - 4), mul);
            }
            if (n > 0)
            {
                // Takes the first, middle and last byte; for n = 1 all three are s[0].
                ulong a = s[0], b = s[n >> 1], c = s[n - 1];
                ulong y = a + (b << 8), z = (ulong)n + (c << 2);
                return Smix(y * K2 ^ z * K0) * K2;
            }
            // Empty input hashes to K2 itself.
            return K2;
        }

        private static ulong Len17To32(byte[] s)
        {
            int n = s.Length;
            // For n from 17 to 32 this reads the first 16 and last 16 bytes, which overlap below
            // 32.
            ulong mul = K2 + (ulong)n * 2, a = F64(s, 0) * K1, b = F64(s, 8);
            ulong c = F64(s, n - 8) * mul, d = F64(s, n - 16) * K2;
            return H16(Rot(a + b, 43) + Rot(c, 30) + d, a + Rot(b + K2, 18) + c, mul);
        }

        private static ulong Len33To64(byte[] s)
        {
            int n = s.Length;
            ulong mul = K2 + (ulong)n * 2, a = F64(s, 0) * K2, b = F64(s, 8);
            ulong c = F64(s, n - 24), d = F64(s, n - 32), e = F64(s, 16) * K2, f = F64(s, 24) * 9;
            ulong g = F64(s, n - 8), h = F64(s, n - 16) * mul;
            ulong u = Rot(a + g, 43) + (Rot(b, 30) + c) * 9, v = ((a + g) ^ d) + f + 1;
            ulong w = Bswap((u + v) * mul) + h, x = Rot(e + f, 42) + c;
            ulong y = (Bswap((v + w) * mul) + g) * mul, z = e + f + c;
            a = Bswap((x + z) * mul + y) + b;
            b = Smix((z + a) * mul + d + h) * mul;
            return b + x;
        }

        private static void Weak(byte[] s, int i, ulong a, ulong b, out ulong ra, out ulong rb)
        {
            ulong w = F64(s, i), x = F64(s, i + 8), y = F64(s, i + 16), z = F64(s, i + 24);
            a += w; b = Rot(b + a + z, 21);
            ulong c = a; a += x; a += y; b += Rot(a, 44);
            ra = a + z; rb = b + c;
        }

        /// <summary>
        /// The unseeded CityHash64 of all the bytes.
        /// </summary>
        public static ulong Hash64(byte[] s)
        {
            int n = s.Length;
            // Dispatch by length: 0..16, 17..32, 33..64, longer. All the ulong products rely on
            // wrapping, which holds unless the build turns on checked arithmetic.
            if (n <= 32) return n <= 16 ? Len0To16(s) : Len17To32(s);
            if (n <= 64) return Len33To64(s);

            // The state is seeded from the last 64 bytes before the loop walks the input from the
            // start.
            ulong x = F64(s, n - 40), y = F64(s, n - 16) + F64(s, n - 56);
            ulong z = H16(F64(s, n - 48) + (ulong)n, F64(s, n - 24));
            Weak(s, n - 64, (ulong)n, z, out ulong v1, out ulong v2);
            Weak(s, n - 32, y + K1, x, out ulong w1, out ulong w2);
            x = x * K1 + F64(s, 0);

            // end is n - 1 rounded down to a multiple of 64, so the loop runs (n - 1) / 64 times:
            // once for n = 65 and n = 128, twice for n = 129. Bytes past the last full round are
            // read only by the seeding above.
            int end = ((n - 1) / 64) * 64, off = 0;
            do
            {
                x = Rot(x + y + v1 + F64(s, off + 8), 37) * K1;
                y = Rot(y + v2 + F64(s, off + 48), 42) * K1;
                x ^= w2; y += v1 + F64(s, off + 40);
                z = Rot(z + w1, 33) * K1;
                Weak(s, off, v2 * K1, x + w1, out v1, out v2);
                Weak(s, off + 32, z + w2, y + F64(s, off + 16), out w1, out w2);
                // x and z trade places at the end of every 64-byte round.
                ulong t = z; z = x; x = t;
                off += 64; end -= 64;
            } while (end != 0);

            return H16(H16(v1, w1) + Smix(y) * K1 + z, H16(v2, w2) + x);
        }
    }

    /// <summary>The hashes and ids of the Zen package and IoStore formats.</summary>
    public static class ZenHash
    {
        /// <summary>Index.Null -- the package file and the toc have none of each.</summary>
        public const ulong NullIndex = ulong.MaxValue;

        /// <summary>CityHash64 of exactly these bytes.</summary>
        public static ulong City64(byte[] data) { return CityHash.Hash64(data); }

        /// <summary>FPackageId: CityHash64 over the lowered path's UTF-16 bytes.</summary>
        public static ulong PackageId(string packagePath)
        {
            // Encoding.Unicode is little-endian UTF-16 with no byte-order mark, so "a" hashes the
            // bytes 61 00.
            return CityHash.Hash64(System.Text.Encoding.Unicode.GetBytes(Lower(packagePath)));
        }

        /// <summary>FPublicExportKey: CityHash64 over exactly the lowered object name's UTF-16 bytes.</summary>
        public static ulong ExportHash(string objectName)
        {
            return CityHash.Hash64(System.Text.Encoding.Unicode.GetBytes(Lower(objectName)));
        }

        /// <summary>
        /// FMappedName::GetHash -- CityHash64 over the lowered name, in UTF-16 when the
        /// name is not pure ASCII (FNameEntrySerialized::IsWideString).
        /// </summary>
        public static ulong NameHash(string name)
        {
            // An all-ASCII lowered name hashes one byte per char, so NameHash("ab") and
            // PackageId("ab") differ.
            string s = Lower(name);
            return CityHash.Hash64(IsAscii(s) ? System.Text.Encoding.ASCII.GetBytes(s)
                                              : System.Text.Encoding.Unicode.GetBytes(s));
        }

        /// <summary>FPackageObjectIndex::CreateScriptObjectId for a class path.</summary>
        /// <remarks>
        /// Lowered, <c>Package.Class</c> and <c>Package:Class</c> become
        /// <c>Package/Class</c>; the CityHash64 of its UTF-16 bytes keeps its low 62 bits
        /// and the top two bits carry the script-import type.
        /// </remarks>
        public static ulong ScriptObjectId(string path)
        {
            // Both separators map to '/', so "Engine.Actor" and "Engine:Actor" give the same id.
            string s = Lower(path).Replace('.', '/').Replace(':', '/');
            ulong bits = CityHash.Hash64(System.Text.Encoding.Unicode.GetBytes(s));
            const ulong ScriptImportTag = 0x4000000000000000UL;
            // The top two bits are forced to 01 whatever the hash held there.
            return (bits & ~ScriptTypeMask) | ScriptImportTag;
        }

        private const ulong ScriptTypeMask = 0xC000000000000000UL;

        /// <summary>
        /// The 12-byte FIoChunkId: the u64 package id, a u16 index, a pad byte, and the
        /// type.
        /// </summary>
        public static byte[] ChunkId(ulong packageId, ushort index, byte type)
        {
            var id = new byte[12];
            for (int i = 0; i < 8; i++) id[i] = (byte)(packageId >> (8 * i));
            // The index is written high byte first, unlike the package id; byte 10 stays 0.
            id[8] = (byte)(index >> 8); id[9] = (byte)index;
            id[11] = type;
            return id;
        }

        /// <summary>
        /// FNV-1 (64-bit) over the chunk id's bytes, started at the seed's u32 value, or
        /// at the FNV offset basis when the seed is 0.
        /// </summary>
        public static ulong TocSeed(int seed, byte[] chunkId)
        {
            const ulong FnvOffsetBasis = 14695981039346656037UL;
            const ulong FnvPrime = 1099511628211UL;
            // Uses the seed's 32-bit pattern, so -1 starts at 4294967295. Multiplying before the
            // XOR makes this FNV-1, not FNV-1a.
            ulong s = seed != 0 ? (uint)seed : FnvOffsetBasis;
            foreach (byte b in chunkId) s = unchecked(s * FnvPrime) ^ b;
            return s;
        }

        /// <summary>The first 20 bytes of BLAKE3 over the given range.</summary>
        public static byte[] Blake3_160(byte[] data, int offset, int length) { return Blake3.Hash(data, offset, length, 20); }

        /// <summary>True when every char is below 128.</summary>
        public static bool IsAscii(string s) { for (int i = 0; i < s.Length; i++) if (s[i] >= 128) return false; return true; }

        /// <summary>Lowercases A..Z directly and anything else by the invariant culture.</summary>
        public static string Lower(string s)
        {
            var b = new System.Text.StringBuilder(s.Length);
            foreach (char c in s) b.Append(c >= 'A' && c <= 'Z' ? (char)(c + 32) : char.ToLowerInvariant(c));
            return b.ToString();
        }

        /// <summary>The last path component.</summary>
        public static string ShortName(string packagePath)
        {
            int i = packagePath.LastIndexOf('/');
            // A path with no '/' is returned whole; a trailing '/' gives an empty name.
            return i < 0 ? packagePath : packagePath.Substring(i + 1);
        }

        /// <summary>Hex text of a 64-bit value, zero padded to 16 digits.</summary>
        public static string Hex16(ulong v) { return v.ToString("X16"); }
    }

    /// <summary>
    /// A name batch: a count, the names' byte total, the hash version, then the hashes,
    /// the two-byte name lengths and the names.
    /// </summary>
    public sealed class NameBatch
    {
        public const ulong DefaultHashVersion = (ulong)3244556288;
        public readonly System.Collections.Generic.List<string> Names = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<ulong> Hashes = new System.Collections.Generic.List<ulong>();
        public int StoredByteCount;
        public ulong HashVersion = DefaultHashVersion;
        public int End;

        public static NameBatch Read(byte[] d, int p)
        {
            var b = new NameBatch();
            try
            {
                int count = BitConverter.ToInt32(d, p);
                // Counts outside 0..16 777 216 are rejected before anything is sized by them.
                if (count < 0 || count > 16 * 1024 * 1024)
                    throw new Diag.ZmsException("E02", "name batch count " + count, null);
                // An empty batch is the count alone, so HashVersion keeps its default and
                // StoredByteCount stays 0.
                if (count == 0) { b.End = p + 4; return b; }
                b.StoredByteCount = BitConverter.ToInt32(d, p + 4);
                b.HashVersion = BitConverter.ToUInt64(d, p + 8);
                int q = p + 16;
                for (int i = 0; i < count; i++) { b.Hashes.Add(BitConverter.ToUInt64(d, q)); q += 8; }
                var wide = new bool[count]; var len = new int[count];
                for (int i = 0; i < count; i++)
                {
                    byte h = d[q], l = d[q + 1]; q += 2;
                    // The high bit of the big-endian length marks a UTF-16 name; the other 15 bits
                    // count chars, not bytes.
                    wide[i] = (h & 0x80) != 0;
                    len[i] = (h & 0x7F) << 8 | l;
                }
                for (int i = 0; i < count; i++)
                {
                    if (wide[i])
                    {
                        // UTF-16 names start on an even offset within the whole array, not
                        // relative to p.
                        if ((q & 1) != 0) q++;
                        b.Names.Add(System.Text.Encoding.Unicode.GetString(d, q, len[i] * 2));
                        q += len[i] * 2;
                    }
                    else
                    {
                        var sb = new System.Text.StringBuilder(len[i]);
                        // Each byte maps straight to a char, so bytes 128..255 become
                        // U+0080..U+00FF.
                        for (int j = 0; j < len[i]; j++) sb.Append((char)d[q + j]);
                        b.Names.Add(sb.ToString());
                        q += len[i];
                    }
                }
                b.End = q;
                return b;
            }
            catch (ArgumentException e) { throw new Diag.ZmsException("E02", "name batch cut short", e); }
            catch (IndexOutOfRangeException e) { throw new Diag.ZmsException("E02", "name batch cut short", e); }
        }

        /// <summary>
        /// Writes a name batch of ASCII names.
        /// </summary>
        /// <remarks>
        /// The count, the names' byte total, the hash version, the hashes, the
        /// two-bytes-per-name lengths and the name bytes, in this order. A count of zero
        /// writes the count alone.
        /// </remarks>
        public static byte[] Write(System.Collections.Generic.IList<string> names, ulong hashVersion)
        {
            var ms = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(ms);
            w.Write(names.Count);
            if (names.Count == 0) { w.Flush(); return ms.ToArray(); }

            var mb = new System.Collections.Generic.List<byte[]>();
            int total = 0;
            foreach (var n in names)
            {
                if (!ZenHash.IsAscii(n)) throw new Diag.ZmsException("E21", "non-ASCII name is not written: " + n, null);
                var b = System.Text.Encoding.ASCII.GetBytes(n);
                // The limit is 0x7FFF because the length field's top bit is the wide flag.
                if (b.Length > 0x7FFF) throw new Diag.ZmsException("E21", "name too long", null);
                mb.Add(b); total += b.Length;
            }
            w.Write(total);
            w.Write(hashVersion);
            foreach (var n in names) w.Write(ZenHash.NameHash(n));
            // Lengths are written high byte first with the wide bit clear. No padding is written,
            // since every name is one byte per char.
            foreach (var b in mb) { w.Write((byte)((b.Length >> 8) & 0x7F)); w.Write((byte)b.Length); }
            foreach (var b in mb) w.Write(b);
            w.Flush();
            return ms.ToArray();
        }

        public bool HashesOk()
        {
            if (Names.Count != Hashes.Count) return false;
            // Recomputes every hash from the stored name; a count mismatch fails first.
            for (int i = 0; i < Names.Count; i++) if (ZenHash.NameHash(Names[i]) != Hashes[i]) return false;
            return true;
        }
    }
}
