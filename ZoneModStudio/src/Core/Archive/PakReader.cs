using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Diag;
namespace ZoneModStudio.Core.Archive
{
    // one pak entry
    public sealed class PakEntry
    {
        public string RawName;
        public string Name;
        public string GamePath;
        public long Offset;
        public long Size;
        public long USize;
        public int MethodIndex;
        public bool Encrypted;
        public uint BlockSize;
        public int BlockCount;
        public byte[] Sha1;
        // compressed blocks: start and end pairs, counted from Offset
        public long[] Blocks;
        public override string ToString() { return GamePath; }
    }
    public sealed class PakFooter
    {
        public int Version, FooterSize;
        public bool EncryptedIndex;
        public byte[] EncryptionGuid;
        public long IndexOffset, IndexSize;
        public byte[] IndexSha1;
        public string[] Methods;
        public bool MethodByte;
        public string IndexSha1Hex { get { return Hex.Lower(IndexSha1); } }
    }
    /// <summary>
    /// Reads a pak: the footer, the index (v8 and v9 name every entry in the index; v10 and v11
    /// keep them in the full directory index) and the entries, stored or compressed.
    /// </summary>
    public sealed class PakFile : IDisposable
    {
        public const uint Magic = 0x5A6F12E1;

        private FileStream fs;
        private readonly string name;
        public readonly PakFooter Footer;
        public string Mount;
        public readonly List<PakEntry> Entries = new List<PakEntry>();
        public bool IndexSha1Ok, FdiSha1Ok = true;
        public int Version { get { return Footer.Version; } }

        private PakFile(string path, FileStream s)
        {
            name = Path.GetFileName(path);
            fs = s;
            Footer = ReadFooter(s, name);
        }

        public static bool Same(byte[] a, byte[] b) { return Bytes.Equal(a, b); }

        private static FileStream OpenShared(string path)
        {
            try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16); }
            catch (IOException e) { throw new ZmsException("E04", Path.GetFileName(path) + ": " + e.Message, e); }
            catch (UnauthorizedAccessException e) { throw new ZmsException("E04", Path.GetFileName(path) + ": " + e.Message, e); }
        }

        public static PakFooter ReadFooter(string path)
        {
            using (FileStream s = OpenShared(path))
                return ReadFooter(s, Path.GetFileName(path));
        }

        // The footer sizes by layout: 221 bytes with five method names (v8, v10, v11), 222 with
        // the frozen-index byte (v9), 189 with four names and one-byte method indexes (early v8).
        private static PakFooter ReadFooter(FileStream s, string name)
        {
            foreach (int size in new[] { 221, 222, 189 })
            {
                if (s.Length < size) continue;
                byte[] b = new byte[size];
                s.Seek(-size, SeekOrigin.End);
                ReadFully(s, b);
                int version = BitConverter.ToInt32(b, 21);
                bool layout = size == 222 ? version == 9 : size == 189 ? version == 8 : version != 9;
                if (BitConverter.ToUInt32(b, 17) != Magic || !layout) continue;
                if (version < 8 || version > 11) throw new ZmsException("E02", name + ": pak version " + version);
                PakFooter f = new PakFooter { Version = version, FooterSize = size, MethodByte = size == 189 };
                f.EncryptionGuid = Bytes.Slice(b, 0, 16);
                f.EncryptedIndex = b[16] != 0;
                f.IndexOffset = BitConverter.ToInt64(b, 25);
                f.IndexSize = BitConverter.ToInt64(b, 33);
                f.IndexSha1 = Bytes.Slice(b, 41, 20);
                int at = size == 222 ? 62 : 61;
                f.Methods = new string[(size - at) / 32];
                for (int i = 0; i < f.Methods.Length; i++)
                    f.Methods[i] = Encoding.ASCII.GetString(b, at + 32 * i, 32).TrimEnd('\0');
                if (f.IndexOffset < 0 || f.IndexSize <= 0 || f.IndexSize > int.MaxValue || f.IndexOffset + f.IndexSize > s.Length - size)
                    throw new ZmsException("E02", name + ": pak index outside the file");
                return f;
            }
            throw new ZmsException("E02", name + ": not a pak v8-v11 (no footer)");
        }

        public static PakFile Open(string path)
        {
            FileStream s = OpenShared(path);
            try
            {
                PakFile p = new PakFile(path, s);
                p.ReadIndex();
                return p;
            }
            catch
            {
                s.Dispose();
                throw;
            }
        }

        private void ReadIndex()
        {
            if (Footer.EncryptedIndex) throw new ZmsException("E02", name + ": encrypted pak index");
            byte[] index = ReadAt(Footer.IndexOffset, (int)Footer.IndexSize);
            IndexSha1Ok = Same(Sha1(index), Footer.IndexSha1);
            Cursor c = new Cursor(index, name);
            Mount = c.Text();
            int count = c.Count(1);
            if (Version < 10)
            {
                for (int i = 0; i < count; i++)
                {
                    string raw = c.Text();
                    Add(ReadEntry(c), raw);
                }
                return;
            }
            c.Skip(8);                                      // path hash seed
            if (c.I32() != 0) c.Skip(36);                   // path hash index: offset, size, SHA-1
            if (c.I32() == 0) throw new ZmsException("E02", name + ": pak has no full directory index");
            long fdiOffset = c.I64(), fdiSize = c.I64();
            byte[] fdiSha1 = c.Bytes(20);
            byte[] encoded = c.Bytes(c.Count(1));
            PakEntry[] listed = new PakEntry[c.Count(53)];
            for (int i = 0; i < listed.Length; i++) listed[i] = ReadEntry(c);
            if (fdiOffset < 0 || fdiSize <= 0 || fdiSize > int.MaxValue || fdiOffset + fdiSize > fs.Length)
                throw new ZmsException("E02", name + ": directory index outside the file");
            byte[] fdi = ReadAt(fdiOffset, (int)fdiSize);
            FdiSha1Ok = Same(Sha1(fdi), fdiSha1);
            Cursor d = new Cursor(fdi, name);
            for (int dirs = d.Count(8); dirs > 0; dirs--)
            {
                string dir = d.Text();
                dir = dir == "/" ? "" : dir.TrimStart('/');
                for (int files = d.Count(8); files > 0; files--)
                {
                    string file = d.Text();
                    int loc = d.I32();
                    // Zero and up: an offset into the encoded entries; below: -1 - index into the
                    // listed entries; int.MinValue: no entry.
                    if (loc == int.MinValue) continue;
                    if (loc >= 0) Add(Decode(new Cursor(encoded, name) { At = loc }), dir + file);
                    else if (-(long)loc - 1 < listed.Length) Add(listed[-loc - 1], dir + file);
                    else throw new ZmsException("E02", name + ": directory index names entry " + loc);
                }
            }
        }

        private void Add(PakEntry e, string raw)
        {
            e.RawName = raw;
            e.Name = raw.Replace('\\', '/');
            // The mount point is relative to the exe folder: "../../../" is the game root, so a
            // name under that mount is already the game path.
            string full = (Mount + e.Name).Replace('\\', '/');
            while (full.StartsWith("../", StringComparison.Ordinal)) full = full.Substring(3);
            e.GamePath = full.TrimStart('/');
            Entries.Add(e);
        }

        // The record the index holds for an entry, and that precedes its bytes in the file.
        private PakEntry ReadEntry(Cursor c)
        {
            PakEntry e = new PakEntry { Offset = c.I64(), Size = c.I64(), USize = c.I64() };
            e.MethodIndex = Footer.MethodByte ? c.Bytes(1)[0] : c.I32();
            e.Sha1 = c.Bytes(20);
            if (e.MethodIndex != 0)
            {
                e.BlockCount = c.Count(16);
                e.Blocks = new long[2 * e.BlockCount];
                for (int i = 0; i < e.Blocks.Length; i++) e.Blocks[i] = c.I64();
            }
            e.Encrypted = (c.Bytes(1)[0] & 1) != 0;
            e.BlockSize = (uint)c.I32();
            return e;
        }

        // An entry of the v10+ encoded list: one flag word, then only the sizes it needs.
        private PakEntry Decode(Cursor c)
        {
            uint v = (uint)c.I32();
            PakEntry e = new PakEntry();
            e.BlockSize = (v & 0x3F) == 0x3F ? (uint)c.I32() : (v & 0x3F) << 11;
            e.MethodIndex = (int)((v >> 23) & 0x3F);
            e.Offset = (v & 1u << 31) != 0 ? (uint)c.I32() : c.I64();
            e.USize = (v & 1u << 30) != 0 ? (uint)c.I32() : c.I64();
            e.Size = e.MethodIndex == 0 ? e.USize : (v & 1u << 29) != 0 ? (uint)c.I32() : c.I64();
            e.Encrypted = (v & 1u << 22) != 0;
            e.BlockCount = (int)((v >> 6) & 0xFFFF);
            e.Sha1 = new byte[20];
            if (e.MethodIndex == 0) return e;
            e.Blocks = new long[2 * e.BlockCount];
            long at = HeaderSize(e);
            for (int i = 0; i < e.BlockCount; i++)
            {
                // A single unencrypted block fills the whole entry and stores no size.
                long size = e.BlockCount == 1 && !e.Encrypted ? e.Size : (uint)c.I32();
                e.Blocks[2 * i] = at;
                e.Blocks[2 * i + 1] = at + size;
                at += e.Encrypted ? (size + 15) & ~15L : size;
            }
            return e;
        }

        private long HeaderSize(PakEntry e)
        {
            return 8 * 3 + (Footer.MethodByte ? 1 : 4) + 20 + (e.MethodIndex != 0 ? 4 + 16L * e.BlockCount : 0) + 1 + 4;
        }

        public string MethodName(PakEntry e)
        {
            if (e.MethodIndex == 0) return "None";
            return e.MethodIndex <= Footer.Methods.Length ? Footer.Methods[e.MethodIndex - 1] : "#" + e.MethodIndex;
        }

        /// <summary>
        /// The entry's plain bytes. Compressed blocks go through the decoder the set holds for the
        /// entry's method; verify checks the bytes on disk against the entry's SHA-1 when it has
        /// one (v10+ encoded entries carry none).
        /// </summary>
        public byte[] Read(PakEntry e, DecoderSet decoders, bool verify)
        {
            byte[] disk = Stored(e);
            if (verify && Array.Exists(e.Sha1, x => x != 0) && !Same(Sha1(disk), e.Sha1))
                throw new ZmsException("E04", "SHA-1 mismatch: " + e.GamePath);
            if (e.MethodIndex == 0) return disk;
            string method = MethodName(e);
            IDecompressor dec = decoders == null ? null : decoders.For(method);
            if (dec == null) throw new ZmsException("E03", "compression method " + method + ": " + e.GamePath);
            byte[] plain = new byte[e.USize];
            long head = HeaderSize(e), done = 0;
            for (int i = 0; i < e.BlockCount; i++)
            {
                int n = BlockPlain(e, done);
                long start = e.Blocks[2 * i] - head, end = e.Blocks[2 * i + 1] - head;
                if (start < 0 || end < start || end > disk.Length || n <= 0)
                    throw new ZmsException("E04", "compressed block " + i + " outside the entry: " + e.GamePath);
                IDecompressInto into = dec as IDecompressInto;
                if (into != null) into.DecompressInto(disk, (int)start, (int)(end - start), plain, (int)done, n, e.GamePath);
                else Buffer.BlockCopy(dec.Decompress(Bytes.Slice(disk, start, end - start), n), 0, plain, (int)done, n);
                done += n;
            }
            if (done != e.USize) throw new ZmsException("E04", "compressed blocks do not cover the entry: " + e.GamePath);
            return plain;
        }

        /// <summary>The packed bytes of the entry's first block, and its plain size.</summary>
        public byte[] ReadFirstCompressedBlock(PakEntry e, out int plain)
        {
            if (e.MethodIndex == 0 || e.BlockCount == 0) throw new ZmsException("E04", "not compressed: " + e.GamePath);
            plain = BlockPlain(e, 0);
            long size = e.Blocks[1] - e.Blocks[0];
            if (size < 0 || size > int.MaxValue) throw new ZmsException("E04", "compressed block outside the entry: " + e.GamePath);
            return ReadAt(e.Offset + e.Blocks[0], (int)size);
        }

        // A block holds BlockSize plain bytes, the last one the rest; a block size of 0 means one
        // block for the whole entry.
        private static int BlockPlain(PakEntry e, long done)
        {
            return (int)Math.Min(e.BlockSize == 0 ? long.MaxValue : e.BlockSize, e.USize - done);
        }

        // The bytes after the entry's record: the payload, or the compressed blocks.
        private byte[] Stored(PakEntry e)
        {
            if (e.Encrypted) throw new ZmsException("E02", "encrypted entry: " + e.GamePath);
            if (e.Size < 0 || e.USize < 0 || e.Size > int.MaxValue - 64 || e.USize > int.MaxValue - 64)
                throw new ZmsException("E04", "entry too large: " + e.GamePath);
            return ReadAt(e.Offset + HeaderSize(e), (int)e.Size);
        }

        private byte[] ReadAt(long at, int count)
        {
            if (fs == null) throw new ObjectDisposedException(name);
            if (at < 0 || count < 0 || at > fs.Length - count)
                throw new ZmsException("E04", name + ": read past the end of the file");
            byte[] b = new byte[count];
            fs.Seek(at, SeekOrigin.Begin);
            ReadFully(fs, b);
            return b;
        }

        private static void ReadFully(Stream s, byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = s.Read(b, got, b.Length - got);
                if (n <= 0) throw new ZmsException("E04", "short read");
                got += n;
            }
        }

        private static byte[] Sha1(byte[] data)
        {
            using (SHA1 h = SHA1.Create())
                return h.ComputeHash(data);
        }

        public void Dispose()
        {
            if (fs != null) { fs.Dispose(); fs = null; }
        }

        // Bounds-checked little-endian reads over an index; running off the end is a bad pak.
        private sealed class Cursor
        {
            private readonly byte[] b;
            private readonly string name;
            public int At;
            public Cursor(byte[] bytes, string pak) { b = bytes; name = pak; }

            private void Need(long n)
            {
                if (n < 0 || At < 0 || At > b.Length - n) throw new ZmsException("E02", name + ": pak index cut short");
            }
            public void Skip(int n) { Need(n); At += n; }
            public int I32() { Need(4); At += 4; return BitConverter.ToInt32(b, At - 4); }
            public long I64() { Need(8); At += 8; return BitConverter.ToInt64(b, At - 8); }
            public byte[] Bytes(int n) { Need(n); At += n; return Archive.Bytes.Slice(b, At - n, n); }
            // A count whose items, each at least minBytes long, could not fit is a bad pak.
            public int Count(int minBytes) { int n = I32(); Need((long)n * minBytes); return n; }

            // Length-prefixed: positive is 8-bit text and negative UTF-16, both counting the NUL.
            public string Text()
            {
                int n = I32();
                if (n == 0) return "";
                byte[] s = Bytes(n > 0 ? n : (int)Math.Min(-2L * n, int.MaxValue));
                return (n > 0 ? Encoding.UTF8.GetString(s) : Encoding.Unicode.GetString(s)).TrimEnd('\0');
            }
        }
    }
    public static class Hex
    {
        /// <summary>
        /// two lowercase hex digits per byte, in input order. a null array throws
        /// </summary>
        public static string Lower(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
        public static string Upper(byte[] b)
        {
            // used as the chunk id key and in error text, so the same bytes always give the same
            // string
            return Lower(b).ToUpperInvariant();
        }
        public static string Sha256(byte[] data)
        {
            using (SHA256 h = SHA256.Create())
                return Lower(h.ComputeHash(data));
        }
        /// <summary>
        /// hashes the whole stream from the start, 1 MiB at a time, without loading the file into
        /// memory
        /// </summary>
        public static string Sha256File(string path)
        {
            // read only, and tolerate a file some other process
            // still has open
            using (SHA256 h = SHA256.Create())
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                return Lower(h.ComputeHash(s));
        }
        public static string Sha1(byte[] data)
        {
            using (SHA1 h = SHA1.Create())
                return Lower(h.ComputeHash(data));
        }
    }
}
