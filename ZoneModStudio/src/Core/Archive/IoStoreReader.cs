using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>Reads one I/O store: a utoc index and the ucas file it addresses.</summary>
    public sealed class IoStoreReader : IDisposable
    {
        /// <summary>
        /// Compared as ASCII against the first 16 bytes; a file shorter than HeaderSize or with any
        /// other prefix is rejected as not a utoc.
        /// </summary>
        public const string Magic = "-==--==--==--==-";
        public const int HeaderSize = 144;
        public const byte FlagCompressed = 1, FlagEncrypted = 2, FlagSigned = 4, FlagIndexed = 8;

        private FileStream ucas;
        private ContainerHeader store;
        private List<string> paths;
        private bool dirRead;

        public readonly List<byte[]> Ids = new List<byte[]>();
        public readonly List<long> Offsets = new List<long>();
        public readonly List<long> Lengths = new List<long>();
        public readonly List<int> Seeds = new List<int>();
        public readonly List<int> Strays = new List<int>();
        public readonly List<TocBlock> Blocks = new List<TocBlock>();
        public readonly List<string> Methods = new List<string>();
        public readonly List<byte[]> Metas = new List<byte[]>();
        public readonly List<KeyValuePair<string, int>> Files = new List<KeyValuePair<string, int>>();
        public string UtocPath { get; private set; }
        public string UcasPath { get; private set; }
        public byte[] Raw { get; private set; }
        public byte Version { get; private set; }
        public ulong ContainerId { get; private set; }
        public byte Flags { get; private set; }
        public int EntryCount { get; private set; }
        public int BlockSize { get; private set; }
        public int PartitionCount { get; private set; }
        public int DirSize { get; private set; }
        public int MethodLength { get; private set; }
        public int DirAt { get; private set; }
        public string Mount { get; private set; }

        private readonly DecoderSet decoders;
        private IoStoreReader(DecoderSet d) { decoders = d; }

        /// <summary>
        /// Reads the whole utoc into memory, so any later parsing error is E02 and only file access
        /// errors are E04. The ucas path swaps the extension, so "x/pak.utoc" pairs with
        /// "x/pak.ucas".
        /// </summary>
        public static IoStoreReader Open(string utocPath, DecoderSet decoders)
        {
            byte[] raw;
            try { raw = ReadShared(utocPath); }
            catch (IOException e) { throw new ZmsException("E04", Path.GetFileName(utocPath) + ": " + e.Message, e); }
            catch (UnauthorizedAccessException e) { throw new ZmsException("E04", Path.GetFileName(utocPath) + ": " + e.Message, e); }
            var r = new IoStoreReader(decoders) { UtocPath = utocPath, UcasPath = Path.ChangeExtension(utocPath, ".ucas") };
            r.Parse(raw);
            return r;
        }

        public static IoStoreReader FromBytes(byte[] utoc, string ucasPath, DecoderSet decoders)
        {
            // With no utoc path, error messages carry the tag "utoc" instead of a file name.
            var r = new IoStoreReader(decoders) { UtocPath = null, UcasPath = ucasPath };
            r.Parse(utoc);
            return r;
        }

        /// <summary>The telescoped game keeps these open for writing — read them shared.</summary>
        public static byte[] ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                // The buffer is sized from the length seen at open. Read may return fewer bytes
                // than asked, so it loops; a zero return before the buffer is full means the file
                // shrank, and that fails rather than returning trailing zeros.
                var buf = new byte[fs.Length];
                int got = 0;
                while (got < buf.Length)
                {
                    int n = fs.Read(buf, got, buf.Length - got);
                    if (n <= 0) throw new IOException("short read");
                    got += n;
                }
                return buf;
            }
        }

        public static ulong PeekContainerId(string utocPath)
        {
            using (var fs = new FileStream(utocPath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                var h = new byte[HeaderSize];
                if (fs.Read(h, 0, HeaderSize) != HeaderSize ||
                    Encoding.ASCII.GetString(h, 0, 16) != Magic)
                    throw new ZmsException("E02", Path.GetFileName(utocPath) + ": not a utoc");
                // Same offset ParseInner reads ContainerId from; the version and flags are not
                // checked here.
                return BitConverter.ToUInt64(h, 56);
            }
        }

        private void Parse(byte[] b)
        {
            // Every length in here is a 32-bit count that the file itself supplies, and
            // every size below is then multiplied into a byte count or copy. Validate the
            // header against the real file length before any of that arithmetic, and turn
            // the ArgumentException/IndexOutOfRangeException a bad index throws into one
            // ZmsException so a corrupt container never escapes as a raw exception.
            string tag = UtocPath == null ? "utoc" : Path.GetFileName(UtocPath);
            try { ParseInner(b, tag); }
            catch (ArgumentException e) { throw new ZmsException("E02", tag + ": utoc cut short", e); }
            catch (IndexOutOfRangeException e) { throw new ZmsException("E02", tag + ": utoc cut short", e); }
            catch (OverflowException e) { throw new ZmsException("E02", tag + ": utoc header", e); }
        }

        private void ParseInner(byte[] b, string tag)
        {
            if (b.Length < HeaderSize || Encoding.ASCII.GetString(b, 0, 16) != Magic)
                throw new ZmsException("E02", tag + ": not a utoc");
            Raw = b;
            Version = b[16];
            int tocBytes = BitConverter.ToInt32(b, 20), entries = BitConverter.ToInt32(b, 24);
            int blocks = BitConverter.ToInt32(b, 28), blockEntrySize = BitConverter.ToInt32(b, 32);
            int methods = BitConverter.ToInt32(b, 36);
            MethodLength = BitConverter.ToInt32(b, 40);
            BlockSize = BitConverter.ToInt32(b, 44);
            DirSize = BitConverter.ToInt32(b, 48);
            PartitionCount = BitConverter.ToInt32(b, 52);
            ContainerId = BitConverter.ToUInt64(b, 56);
            Flags = b[80];
            int seeds = BitConverter.ToInt32(b, 84), strays = BitConverter.ToInt32(b, 96);
            if (Version < 5 || Version > 8) throw new ZmsException("E02", tag + ": utoc version " + Version);
            if ((Flags & FlagEncrypted) != 0) throw new ZmsException("E02", tag + ": encrypted container");
            if (tocBytes != HeaderSize || blockEntrySize != 12 || entries < 0 || blocks < 0 || seeds < 0 ||
                strays < 0 || methods < 0 || BlockSize <= 0) throw new ZmsException("E02", tag + ": utoc header");
            // The block size must be a power of two of at most 16 MiB: 65536 passes, but 65537
            // fails because 65537 & 65536 is non-zero.
            if (BlockSize > 1 << 24 || (BlockSize & (BlockSize - 1)) != 0 || MethodLength < 0 || MethodLength > 1024 || DirSize < 0)
                throw new ZmsException("E02", tag + ": utoc header");
            // Lower bound on the table bytes: 22 per entry is a 12-byte id plus 10 bytes of offset
            // and length. Example: 100 entries, 10 blocks and one 32-byte method need 2200 + 120 +
            // 32 = 2352 bytes. Reads that still run past the end throw, and Parse maps that to
            // E02.
            long sizes = (long)entries * 22 + seeds * 4L + strays * 4L + blocks * 12L
                         + (long)methods * MethodLength + DirSize;
            if (sizes > b.Length) throw new ZmsException("E02", tag + ": utoc cut short");
            EntryCount = entries;
            int at = HeaderSize;
            for (int i = 0; i < entries; at += 12, i++) { var id = new byte[12]; Buffer.BlockCopy(b, at, id, 0, 12); Ids.Add(id); }
            // offsets: 5-byte big-endian, then 5-byte lengths
            for (int i = 0; i < entries; i++)
            {
                long off = 0, len = 0;
                // Example: bytes 00 00 01 00 00 give offset 65536; five bytes cap both values at
                // 2^40 - 1.
                for (int k = 0; k < 5; k++) { off = (off << 8) | b[at + i * 10 + k]; }
                for (int k = 5; k < 10; k++) { len = (len << 8) | b[at + i * 10 + k]; }
                Offsets.Add(off); Lengths.Add(len);
            }
            at += 10 * entries;
            for (int i = 0; i < seeds; i++, at += 4) Seeds.Add(BitConverter.ToInt32(b, at));
            for (int i = 0; i < strays; i++, at += 4) Strays.Add(BitConverter.ToInt32(b, at));
            for (int i = 0; i < blocks; i++, at += 12)
            {
                uint w = BitConverter.ToUInt32(b, at + 8);
                TocBlock blk = default(TocBlock);
                // Each 12-byte block entry holds a 40-bit offset in bytes 0-4, the packed size in
                // bytes 5-7, the plain size in bytes 8-10 and the method in byte 11. Method 0
                // means stored; any other value n names Methods[n - 1].
                blk.Offset = (long)BitConverter.ToUInt64(b, at) & 0xFFFFFFFFFFL;
                blk.Packed = (int)(BitConverter.ToUInt32(b, at + 4) >> 8) & 0xFFFFFF;
                blk.Plain = (int)w & 0xFFFFFF;
                blk.Method = (byte)(w >> 24);
                Blocks.Add(blk);
            }
            for (int i = 0; i < methods; i++, at += MethodLength)
                Methods.Add(Encoding.ASCII.GetString(b, at, MethodLength).TrimEnd('\0'));
            if ((Flags & FlagSigned) != 0)
            {
                int hashes = BitConverter.ToInt32(b, at);
                // The signature section is skipped, not read, so that DirAt lands on the directory
                // index.
                at += 4 + hashes * 2 + blocks * 20;
            }
            DirAt = at;
            at += DirSize;
            // Stops at the end of the buffer, so Metas can hold fewer than EntryCount records.
            for (int i = 0; i < entries && at + 24 <= b.Length; at += 24, i++)
            {
                var meta = new byte[24];
                Buffer.BlockCopy(b, at, meta, 0, 24);
                Metas.Add(meta);
            }
        }

        /// <summary>
        /// The directory is parsed on first access only.
        /// </summary>
        public IReadOnlyList<string> Paths { get { ReadDir(); return paths; } }

        private static string FStr(byte[] b, ref int p)
        {
            int n = BitConverter.ToInt32(b, p); p += 4;
            // A count of zero reads no bytes. A negative count -n reads UTF-16, so -3 takes 6
            // bytes. The position always advances by the full stored count, even when trailing
            // NULs are trimmed.
            if (n == 0) return "";
            if (n < 0)
            {
                // A negative count is a UTF-16 string of -n code units. Negating int.MinValue
                // and doubling it then wraps negative, throwing an OverflowException from
                // GetString; bound n first and reject it as a bad directory instead.
                if (n < -((b.Length - p) / 2)) throw new ZmsException("E02", "utoc directory string");
                string u = Encoding.Unicode.GetString(b, p, -n * 2).TrimEnd('\0');
                p += -n * 2;
                return u;
            }
            // A step past the end must fail as a bad utoc: half-preview content can
            // carry any count, and a raw ArgumentException would escape the planner.
            if (n > b.Length - p) throw new ZmsException("E02", "utoc directory string");
            string s = Encoding.ASCII.GetString(b, p, n).TrimEnd('\0');
            p += n;
            return s;
        }

        private void ReadDir()
        {
            // FIoDirectoryIndexResource: the tree takes the mount point for granted, yet
            // .zenpak and .utoc/.ucas pairs from tools other than retoc do not carry one, and
            // reading it there walks off the buffer. Validate the stored counts against
            // the bytes left before sizing any array, and turn every index the reader can now
            // overrun into a bad utoc instead of an exception the planner turns into a crash.
            if (dirRead) return;
            // Set before parsing, so a directory that throws is not read again: later calls return
            // whatever paths were gathered before the error.
            dirRead = true;
            paths = new List<string>();
            if (DirSize <= 0) return;
            var b = Raw;
            int p = DirAt;
            try
            {
                Mount = FStr(b, ref p);
                int dirs = BitConverter.ToInt32(b, p); p += 4;
                // Each directory row is four 32-bit words, each file row three, and each string at
                // least its 4-byte count. That is how these bounds are derived.
                if (dirs < 0 || 16L * dirs > b.Length - p) throw new ZmsException("E02", "utoc directory count");
                var dir = new uint[dirs, 4];
                for (int i = 0; i < dirs; i++) for (int k = 0; k < 4; k++) { dir[i, k] = BitConverter.ToUInt32(b, p); p += 4; }
                int files = BitConverter.ToInt32(b, p); p += 4;
                if (files < 0 || 12L * files > b.Length - p) throw new ZmsException("E02", "utoc file count");
                var fil = new uint[files, 3];
                for (int i = 0; i < files; i++) for (int k = 0; k < 3; k++) { fil[i, k] = BitConverter.ToUInt32(b, p); p += 4; }
                int strings = BitConverter.ToInt32(b, p); p += 4;
                if (strings < 0 || 4L * strings > b.Length - p) throw new ZmsException("E02", "utoc string count");
                var str = new string[strings];
                for (int i = 0; i < strings; i++) str[i] = FStr(b, ref p);

                var stack = new Stack<KeyValuePair<uint, string>>();
                var dirSeen = new bool[dirs];   // each directory and file reached once, so a cyclic
                var filSeen = new bool[files];  // index terminates instead of looping forever
                // Row 0 is the root. Its own name is never used, so paths start at its children:
                // root, then "Game", then file "a.uasset" gives "Game/a.uasset", with no mount
                // point prepended.
                if (dirs > 0) { stack.Push(new KeyValuePair<uint, string>(0, "")); dirSeen[0] = true; }
                while (stack.Count > 0)
                {
                    var cur = stack.Pop();
                    // Word 3 is the first file, word 1 the first child directory, word 2 the next
                    // sibling and word 0 the name. For files, word 1 is the next file and word 2
                    // is the value stored in Files.
                    uint f = dir[cur.Key, 3];
                    while (f != uint.MaxValue)                       // UINT_MAX ends a chain, retoc.py verbatim
                    {
                        if ((long)f >= files || filSeen[f]) throw new ZmsException("E02", "utoc directory index loops");
                        filSeen[f] = true;
                        // String indexes are not bounded here; an out-of-range one throws
                        // IndexOutOfRange, which becomes E02 below.
                        Files.Add(new KeyValuePair<string, int>(cur.Value + str[fil[f, 0]], (int)fil[f, 2]));
                        paths.Add(cur.Value + str[fil[f, 0]]);
                        f = fil[f, 1];
                    }
                    uint d = dir[cur.Key, 1];
                    while (d != uint.MaxValue)                       // FDirectoryIndexDirectoryReader::Traverse
                    {
                        if ((long)d >= dirs || dirSeen[d]) throw new ZmsException("E02", "utoc directory index loops");
                        dirSeen[d] = true;
                        stack.Push(new KeyValuePair<uint, string>(d, cur.Value + str[dir[d, 0]] + "/"));
                        d = dir[d, 2];
                    }
                }
            }
            catch (ArgumentException e) { throw new ZmsException("E02", "utoc directory index cut short", e); }
            catch (IndexOutOfRangeException e) { throw new ZmsException("E02", "utoc directory index cut short", e); }
            catch (OverflowException e) { throw new ZmsException("E02", "utoc directory index", e); }
            catch (OutOfMemoryException e) { throw new ZmsException("E02", "utoc directory index", e); }
        }

        /// <summary>FIoStoreTocReader::Find verbatim — including going where Find does not:
        /// a non-zero seed whose index names a missing entry ends the search.</summary>
        public static int StrictFind(IList<byte[]> ids, IList<int> seeds, IList<int> strays, byte[] id)
        {
            int n = ids.Count;
            if (n == 0) return -1;
            // Without seeds, the lookup falls back to a linear scan over every id.
            if (seeds.Count == 0)
            {
                for (int i = 0; i < n; i++) if (Bytes.Equal(ids[i], id)) return i;
                return -1;
            }
            int seed = seeds[(int)(ZenHash.TocSeed(0, id) % (ulong)seeds.Count)];
            // A zero seed means no entry hashes to this slot.
            if (seed == 0) return -1;
            long idx;
            // A negative seed stores its index directly: -5 gives index 4. An index at or past the
            // entry count sends the search to the stray list.
            if (seed < 0) { idx = ~(long)seed; if (idx >= n) { foreach (int st in strays) if (st >= 0 && st < n && Bytes.Equal(ids[st], id)) return st; return -1; } }
            else idx = (long)(ZenHash.TocSeed(seed, id) % (ulong)n);
            // Every hash path still compares the full id, because a slot can hold a different id.
            return Bytes.Equal(ids[(int)idx], id) ? (int)idx : -1;
        }

        public bool TryFind(byte[] chunkId, out int index) { index = StrictFind(Ids, Seeds, Strays, chunkId); return index >= 0; }

        public string HowFound(byte[] chunkId)
        {
            // Mirrors StrictFind's branches without comparing ids, so it reports the route taken,
            // not whether the id was found.
            if (Seeds.Count == 0) return "imperfect";
            int seed = Seeds[(int)(ZenHash.TocSeed(0, chunkId) % (ulong)Seeds.Count)];
            if (seed == 0) return "seed0";
            if (seed > 0) return "seed";
            return ~(long)seed < EntryCount ? "direct" : "overflow";
        }

        // ---- ucas: blocks may be compressed ----

        private FileStream Ucas()
        {
            // Opened once and reused, so all reads share one stream position and must not run
            // concurrently on one reader. After Dispose, the next read opens the file again.
            if (ucas == null)
            {
                try { ucas = new FileStream(UcasPath, FileMode.Open, FileAccess.Read,
                          FileShare.ReadWrite | FileShare.Delete, 1 << 16); }
                catch (IOException e) { throw new ZmsException("E04", Path.GetFileName(UcasPath) + ": " + e.Message, e); }
                catch (UnauthorizedAccessException e) { throw new ZmsException("E04", Path.GetFileName(UcasPath) + ": " + e.Message, e); }
            }
            return ucas;
        }

        /// <summary>Every ucas read shares this bounds check — the block a chunk names must lie
        /// inside the data file it names, whether the utoc came from disk or from zenpak bytes.</summary>
        private void ReadAt(long at, byte[] into, int count)
        {
            var u = Ucas();
            if (at < 0 || at + count > u.Length) throw new ZmsException("E04", Path.GetFileName(UcasPath) + ": block past the end of the file");
            u.Seek(at, SeekOrigin.Begin);
            int got = 0;
            while (got < count) { int n = u.Read(into, got, count - got); if (n <= 0) throw new ZmsException("E04", Path.GetFileName(UcasPath) + ": short read"); got += n; }
        }

        public byte[] Read(int index)
        {
            if (index < 0 || index >= EntryCount) throw new ZmsException("E04", "chunk index " + index);
            return ReadRange(index, 0, Lengths[index]);
        }

        /// <summary>Chunk length from the toc, no bytes read — -1 for an index out of range.</summary>
        public long ChunkLength(int index)
        {
            return index >= 0 && index < EntryCount ? Lengths[index] : -1;
        }

        /// <summary>A byte range of a chunk. Blocks decode independently, so a range
        /// inflates only the blocks it crosses — which is what keeps per-draw mesh reads
        /// off a multi-gigabyte container constant-cost.</summary>
        public byte[] ReadRange(int index, long start, long count)
        {
            if (index < 0 || index >= EntryCount) throw new ZmsException("E04", "chunk index " + index);
            if (start < 0 || count < 0 || start + count > Lengths[index])
                throw new ZmsException("E04", "range outside the chunk");
            long at = Offsets[index] + start;
            long count64 = count;
            // count is a chunk length that the toc supplies in 40 bits; the arrays are
            // CLR-sized, so refuse anything they could not hold rather than let the planner
            // die with an OutOfMemoryException. block_count past the lengths table is
            // the same disease: a crafted offset could wrap the block walk negative and feed a
            // negative count to the decoder, which fails with an ArgumentException instead —
            // so it is checked before the walk, as an E04 the planner ships over.
            if (count64 > int.MaxValue - 64 || at < 0 || count64 < 0)
                throw new ZmsException("E04", "chunk too large");
            // The number of blocks the range could touch. The +1 allows a range that starts
            // partway into a block to straddle one more block than its length alone needs.
            if (count64 > 0 && at / BlockSize + (count64 + BlockSize - 1) / BlockSize > Blocks.Count + 1L)
                throw new ZmsException("E04", "chunk block past the block table");
            // Limits the output to 64 times the ucas size plus 1 MiB before the result array is
            // allocated.
            if (count64 > Ucas().Length * 64L + (1 << 20))
                throw new ZmsException("E04", "chunk larger than its container");
            var result = new byte[count];
            if (count == 0) return result;
            // Example with BlockSize 65536, at 70000 and count 100000: first 1, last (170000 - 1)
            // / 65536 = 2, within 4464.
            long first = at / BlockSize, last = (at + count64 - 1) / BlockSize;
            long within = at - first * BlockSize;
            int produced = 0;
            // One block buffer for the whole range, grown to the first block and reused: a
            // multi-hundred-megabyte read makes well over a thousand block reads, and a fresh
            // ~1 MB buffer each is the large-object-heap garbage that dominated the reader.
            byte[] scratch = null;
            for (long bi = first; bi <= last; bi++)
            {
                if (bi >= Blocks.Count) throw new ZmsException("E04", "chunk block past the block table");
                var blk = Blocks[(int)bi];
                byte[] decoded;
                if (blk.Method == 0)
                {
                    if (blk.Packed < blk.Plain)
                        throw new ZmsException("E04", "stored block shorter than its plain size");
                    var buf = scratch != null && scratch.Length >= blk.Plain ? scratch
                        : (scratch = new byte[Math.Max(blk.Plain, BlockSize)]);
                    decoded = buf;
                    ReadAt(blk.Offset, decoded, blk.Plain);
                }
                else
                {
                    if (blk.Method - 1 >= Methods.Count) throw new ZmsException("E03", "compression method index " + blk.Method);
                    string method = Methods[blk.Method - 1];
                    var dec = decoders == null ? null : decoders.For(method);
                    // Only this one method name is accepted, even if the decoder set has a decoder
                    // for another name.
                    if (dec == null || !string.Equals(method, "Oodle", StringComparison.OrdinalIgnoreCase))
                        throw new ZmsException("E03", "compression method " + method);
                    var comp = new byte[blk.Packed];
                    ReadAt(blk.Offset, comp, blk.Packed);
                    var buf = scratch != null && scratch.Length >= blk.Plain ? scratch
                        : (scratch = new byte[Math.Max(blk.Plain, BlockSize)]);
                    decoded = buf;
                    // Decoders that support decompressing into a buffer write straight into
                    // scratch; others return an array whose first Plain bytes are copied.
                    var into = dec as IDecompressInto;
                    if (into != null)
                        into.DecompressInto(comp, 0, comp.Length, decoded, 0, blk.Plain, null);
                    else
                        Buffer.BlockCopy(dec.Decompress(comp, blk.Plain), 0, decoded, 0, blk.Plain);
                }
                int take = (int)Math.Min(blk.Plain - within, count - produced);
                // Negative when the start offset lies beyond this block's plain size.
                if (take < 0) throw new ZmsException("E04", "chunk offset outside its block");
                Buffer.BlockCopy(decoded, (int)within, result, produced, take);
                produced += take;
                within = 0;
            }
            // Reached when the plain sizes of the blocks crossed add up to less than the count.
            if (produced != count) throw new ZmsException("E04", "chunk short");
            return result;
        }

        public byte[] Read(byte[] chunkId)
        {
            int i; return TryFind(chunkId, out i) ? Read(i) : null;
        }

        public int HeaderIndex()
        {
            // Returns the first match only.
            for (int i = 0; i < Ids.Count; i++) if (Ids[i][11] == 6) return i;
            return -1;
        }

        public byte[] ReadRawHeaderChunk()
        {
            int i = HeaderIndex();
            if (i < 0) return null;
            long at = Offsets[i], len = Lengths[i];
            long bi = at / BlockSize;
            if (at < 0 || bi >= Blocks.Count) throw new ZmsException("E04", "chunk block past the block table");
            var blk = Blocks[(int)bi];
            // The container header is stored block-packed, padded to 16, uncompressed.
            if (len < 0 || len > int.MaxValue - 64) throw new ZmsException("E04", "chunk too large");
            // Read from the start of the block without decoding. Example: len 100 reads 112 bytes
            // and returns the first 100.
            long padded = (len + 15) & ~15L;
            if (padded > Ucas().Length - blk.Offset)
                throw new ZmsException("E04", Path.GetFileName(UcasPath) + ": block past the end of the file");
            var raw = new byte[padded];
            ReadAt(blk.Offset, raw, (int)padded);
            return Bytes.Slice(raw, 0, len);
        }

        public ContainerHeader StoreHeader
        {
            // Caches only a found header; when there is none, every call scans the ids again.
            get { if (store == null) { int i = HeaderIndex(); if (i < 0) return null; store = ContainerHeader.Parse(Read(i)); } return store; }
        }

        public void Dispose()
        {
            if (ucas != null) { ucas.Dispose(); ucas = null; }
        }
    }
}
