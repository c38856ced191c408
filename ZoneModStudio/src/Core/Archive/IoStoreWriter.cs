/*
 * builds a utoc/ucas pair from chunks whose bytes and ids are already final, plus one extra chunk
 * carrying the serialized container header. Write checks the ids and the caller's lookup table and
 * reorders chunks by the table's slots. It then streams the chunk data into the ucas, assembles
 * the utoc in memory with a DirectoryIndex built from chunks that have a Path, and reopens the
 * result with IoStoreReader before returning a report. DeterministicContainerId and HeaderChunkId
 * supply the id values that Write and the caller put into the layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Zen;
namespace ZoneModStudio.Core.Archive
{
    // builds a standalone utoc+ucas out of chunks that are already final. this
    // layer never decides what goes in the content, it only does utoc framing
    // and the placement math
    public static class IoStoreWriter
    {
        /// <summary>
        /// block granularity for both ucas splitting and the offset rounding in Write; it also fits
        /// the 3-byte per-block size fields written into the utoc
        /// </summary>
        public const int BlockSize = 0x40000;
        /// <summary>
        /// length prefix is a 32-bit count that includes the trailing zero byte, so "ab" goes out
        /// as 3, 'a', 'b', 0; non-ASCII characters turn into '?' through Encoding.ASCII
        /// </summary>
        static void FStr(BinaryWriter w, string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            w.Write(b.Length + 1);
            w.Write(b);
            w.Write((byte)0);
        }
        /// <summary>
        /// each key is a '/'-separated path and each value is stored as that file's user data; dir
        /// entries are {name, first child, next sibling, first file} and file entries are {name,
        /// next file, value}, with uint.MaxValue ending a chain
        /// </summary>
        public static byte[] DirectoryIndex(string mount, IList<KeyValuePair<string, int>> files)
        {
            List<string> strings = new List<string>();
            Dictionary<string, int> sidx = new Dictionary<string, int>(StringComparer.Ordinal);
            // interns names so a repeated segment is stored once and every entry points at the
            // same string index
            Func<string, int> S = delegate (string s)
            {
                int i;
                if (!sidx.TryGetValue(s, out i))
                {
                    i = strings.Count;
                    sidx[s] = i;
                    strings.Add(s);
                }
                return i;
            };
            List<uint[]> dirs = new List<uint[]>();
            List<Dictionary<string, int>> dmap = new List<Dictionary<string, int>>();
            // index 0 is the root with no name; a path without '/' lands its file directly here
            dirs.Add(new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue });
            dmap.Add(new Dictionary<string, int>(StringComparer.Ordinal));
            List<uint[]> files2 = new List<uint[]>();
            foreach (KeyValuePair<string, int> f in files)
            {
                string[] p = f.Key.Split('/');
                int d = 0;
                for (int i = 0; i < p.Length - 1; i++)
                {
                    int n;
                    if (!dmap[d].TryGetValue(p[i], out n))
                    {
                        n = dirs.Count;
                        // new dirs go to the front of the parent's child chain by taking over the
                        // parent's old first child as their sibling, so "a/x" then "b/y" leaves
                        // the root's child chain as b then a
                        dirs.Add(new uint[] { (uint)S(p[i]), uint.MaxValue, dirs[d][1], uint.MaxValue });
                        dmap.Add(new Dictionary<string, int>(StringComparer.Ordinal));
                        dirs[d][1] = (uint)n;
                        dmap[d][p[i]] = n;
                    }
                    d = n;
                }
                int fi = files2.Count;
                // files are prepended the same way: for "a/b" then "a/c", dir a points at c, c's
                // next is b, b's next is MaxValue
                files2.Add(new uint[] { (uint)S(p[p.Length - 1]), dirs[d][3], (uint)f.Value });
                dirs[d][3] = (uint)fi;
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // sections go out in the order mount, dirs, files, strings, each with a 32-bit count
            FStr(w, mount);
            w.Write(dirs.Count);
            foreach (uint[] e in dirs)
                foreach (uint x in e)
                    w.Write(x);
            w.Write(files2.Count);
            foreach (uint[] e in files2)
                foreach (uint x in e)
                    w.Write(x);
            w.Write(strings.Count);
            foreach (string s in strings)
                FStr(w, s);
            w.Flush();
            return ms.ToArray();
        }
        /// <summary>
        /// same project, hash and taken set always give the same id; the nonce only walks forward
        /// past ids that are rejected
        /// </summary>
        public static ulong DeterministicContainerId(string projectId, string assetsHash, ISet<ulong> taken)
        {
            using (SHA256 s = SHA256.Create())
                for (int nonce = 0; nonce < 4096; nonce++)
                {
                    // first 8 digest bytes read in machine byte order
                    ulong id = BitConverter.ToUInt64(s.ComputeHash(Encoding.UTF8.GetBytes("zms-container\n" + projectId + "\n"
                                                                                           + assetsHash + "\n" + nonce.ToString(CultureInfo.InvariantCulture))), 0);
                    // 0 and ulong.MaxValue are never handed out
                    if (id == 0 || id == ulong.MaxValue)
                        continue;
                    if (taken != null && taken.Contains(id))
                        continue;
                    return id;
                }
            // reached only after 4096 nonces were all rejected
            throw new Diag.ZmsException("E21", "no free container id", null);
        }
        /// <summary>
        /// first 8 bytes carry containerId's BitConverter bytes, bytes 8 to 10 stay zero and the
        /// last byte is the fixed 6
        /// </summary>
        public static byte[] HeaderChunkId(ulong containerId)
        {
            byte[] id = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(containerId), 0, id, 0, 8);
            id[11] = 6;
            return id;
        }
        /// <summary>
        /// same as the full overload but with the default TocLookupBuilder
        /// </summary>
        public static IoStoreReport Write(IoStoreLayout layout, string outDir, string stem)
        {
            return Write(layout, outDir, stem, new TocLookupBuilder());
        }
        // the lookup table is decided by the caller's builder, never by the
        // shape of the archive. before anything touches the disk, the table
        // is checked against the inputs: right size, every chunk placed
        // exactly once, and the strict lookup lining up on every chunk.
        // a table that does not fit never gets written, so a build that
        // would come out unreadable fails here, loudly
        public static IoStoreReport Write(IoStoreLayout layout, string outDir, string stem, ITocLookupBuilder builder)
        {
            if (builder == null) throw new ArgumentNullException("builder");
            // a layout without a header still gets an empty ContainerHeader, stamped with the
            // layout's id
            ContainerHeader hdr = layout.Header ?? new ContainerHeader();
            hdr.ContainerId = layout.ContainerId;
            byte[] hdrBytes = hdr.Write();
            List<OutChunk> all = new List<OutChunk>(layout.Chunks);
            // the header chunk always comes last in the input list and has no Path, so it never
            // shows up in the directory index
            all.Add(new OutChunk
            {
                ChunkId = HeaderChunkId(layout.ContainerId),
                Data = hdrBytes,
                Path = null
            });
            List<byte[]> ids = new List<byte[]>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (OutChunk c in all)
            {
                if (c.ChunkId == null || c.ChunkId.Length != 12) throw new Diag.ZmsException("E21", "chunk id must be 12 bytes", null);
                // uniqueness goes through the uppercase hex form, so two distinct arrays with the
                // same bytes count as duplicates
                if (!seen.Add(Hex.Upper(c.ChunkId))) throw new Diag.ZmsException("E21", "duplicate chunk id " + Hex.Upper(c.ChunkId), null);
                ids.Add(c.ChunkId);
            }
            TocLookupTable look = builder.Build(ids);
            // the lookup belongs to the builder now, not the caller: whatever
            // it returns has to pass the writer's own checks against this
            // exact set of chunks before a byte goes out
            if (look == null || look.Seeds == null || look.Slots == null || look.Strays == null
                || look.Seeds.Length < 1 || look.Seeds.Length > 2 * all.Count + 1
                || look.Slots.Length != all.Count)
                throw new Diag.ZmsException("E21", "lookup table has the wrong shape", null);
            // Slots must be a permutation of 0..n-1; with 3 chunks, {2,0,1} passes while {0,0,1}
            // or {0,1,3} throws
            bool[] slotUsed = new bool[all.Count];
            foreach (int s in look.Slots)
            {
                if (s < 0 || s >= all.Count || slotUsed[s])
                    throw new Diag.ZmsException("E21", "lookup table does not place every chunk exactly once", null);
                slotUsed[s] = true;
            }
            // strays only need to be in range and unique; the list may be empty or shorter than n
            bool[] strayUsed = new bool[all.Count];
            foreach (int s in look.Strays)
            {
                if (s < 0 || s >= all.Count || strayUsed[s])
                    throw new Diag.ZmsException("E21", "lookup table has a stray slot out of range or listed twice", null);
                strayUsed[s] = true;
            }
            // a null result means the rules found nothing wrong; anything else is the reason text
            string fault = TocLookupRules.Problem(ids, look);
            if (fault != null)
                throw new Diag.ZmsException("E21", "lookup table breaks the TOC rules: " + fault, null);
            // lay the chunks out along the table's own slot order, so the
            // chunk at slot i is the one the divisor puts there
            List<OutChunk> ordered = new List<OutChunk>();
            List<byte[]> orderedIds = new List<byte[]>();
            // ordered[i] is the input chunk named by Slots[i], and index i is what the utoc,
            // directory index and report use from here on
            foreach (int s in look.Slots)
            {
                ordered.Add(all[s]);
                orderedIds.Add(all[s].ChunkId);
            }
            List<int> overflow = new List<int>(look.Strays);
            List<int> seeds = new List<int>(look.Seeds);
            // every chunk has to land on the slot the reader will try first
            for (int i = 0; i < orderedIds.Count; i++)
                if (IoStoreReader.StrictFind(orderedIds, seeds, overflow, orderedIds[i]) != i)
                    throw new Diag.ZmsException("E21",
                        "lookup table leaves chunk " + Hex.Upper(orderedIds[i]) + " unreachable by the strict lookup", null);
            // no file is created before all checks above have passed
            Directory.CreateDirectory(outDir);
            string ucasPath = Path.Combine(outDir, stem + ".ucas");
            string utocPath = Path.Combine(outDir, stem + ".utoc");
            List<TocBlock> blocks = new List<TocBlock>();
            List<long> offs = new List<long>(), csizes = new List<long>();
            List<byte[]> bhash = new List<byte[]>();
            long pos = 0, noff = 0;
            using (FileStream ucas = new FileStream(ucasPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                byte[] pad = new byte[16];
                foreach (OutChunk c in ordered)
                {
                    // rounds pos up to the next BlockSize multiple, e.g. pos 0x40010 gives 0x80000
                    // and pos 0 stays 0; this value feeds the utoc offset table, while noff tracks
                    // actual bytes written
                    long poff = ((pos + BlockSize - 1) / BlockSize) * BlockSize;
                    offs.Add(poff);
                    csizes.Add(c.Data.Length);
                    for (int o = 0; o < c.Data.Length; o += BlockSize)
                    {
                        int bs = Math.Min(BlockSize, c.Data.Length - o);
                        ucas.Write(c.Data, o, bs);
                        // each block is padded to 16 bytes: a 0x40005-byte chunk writes a 0x40000
                        // block with no pad and then a 5-byte block plus 11 zero bytes, moving
                        // noff by 0x40000 and then 16
                        int p = (16 - bs % 16) % 16;
                        if (p > 0) ucas.Write(pad, 0, p);
                        blocks.Add(new TocBlock { Offset = noff, Packed = bs, Plain = bs, Method = 0 });
                        // per block the stored size is the real one; the
                        // padding only moves the next block's offset
                        noff += bs + p;
                    }
                    // pos is the unpadded end of this chunk at its rounded offset; the next chunk
                    // rounds up from here
                    pos = poff + c.Data.Length;
                    // 20-byte Blake3 digest stored in a 24-byte slot whose last 4 bytes stay zero
                    byte[] h = new byte[24];
                    Buffer.BlockCopy(Blake3.Hash(c.Data, 0, c.Data.Length, 20), 0, h, 0, 20);
                    bhash.Add(h);
                }
            }
            // value i is the chunk's position in ordered, so the directory points into the same
            // order as the id table
            List<KeyValuePair<string, int>> named = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < ordered.Count; i++)
                if (ordered[i].Path != null)
                    named.Add(new KeyValuePair<string, int>(ordered[i].Path, i));
            byte[] dir = DirectoryIndex(layout.Mount, named);
            MemoryStream toc = new MemoryStream();
            BinaryWriter w = new BinaryWriter(toc);
            // fixed 144-byte header that starts with the literal marker string; the first value
            // written at 0x14 is that same 144
            byte[] hdrB = new byte[144];
            Encoding.ASCII.GetBytes("-==--==--==--==-").CopyTo(hdrB, 0);
            hdrB[0x10] = 8;
            // the nine values go out as little-endian uint32s at 0x14, 0x18 and onward up to 0x34
            uint[] v = { 144, (uint)ordered.Count, (uint)blocks.Count, 12, 0, 32, (uint)BlockSize, (uint)dir.Length, 1 };
            for (int i = 0; i < 9; i++) BitConverter.GetBytes(v[i]).CopyTo(hdrB, 0x14 + 4 * i);
            BitConverter.GetBytes(layout.ContainerId).CopyTo(hdrB, 0x38);
            hdrB[0x50] = layout.TocFlags;
            // the seed count and stray count written here must match the seed and stray arrays
            // that follow the offset table
            BitConverter.GetBytes((uint)look.Seeds.Length).CopyTo(hdrB, 0x54);
            BitConverter.GetBytes(ulong.MaxValue).CopyTo(hdrB, 0x58);
            BitConverter.GetBytes((uint)overflow.Count).CopyTo(hdrB, 0x60);
            w.Write(hdrB);
            // after the header come the 12-byte ids in slot order, then one 10-byte offset/length
            // pair per chunk
            foreach (OutChunk c in ordered) w.Write(c.ChunkId);
            for (int i = 0; i < offs.Count; i++)
            {
                // fs offset and size are big endian on disk
                for (int k = 4; k >= 0; k--) w.Write((byte)(offs[i] >> (8 * k)));
                for (int k = 4; k >= 0; k--) w.Write((byte)(csizes[i] >> (8 * k)));
            }
            // seeds and strays are written as raw 32-bit ints, in the table's own order
            foreach (int s in look.Seeds) w.Write(s);
            foreach (int s in overflow) w.Write(s);
            // blocks are little endian with 5 offset bytes, so only the low 40 bits of noff are
            // kept, and 3 bytes each for the packed and plain sizes
            foreach (TocBlock b in blocks)
            {
                for (int k = 0; k < 5; k++) w.Write((byte)(b.Offset >> (8 * k)));
                for (int k = 0; k < 3; k++) w.Write((byte)(b.Packed >> (8 * k)));
                for (int k = 0; k < 3; k++) w.Write((byte)(b.Plain >> (8 * k)));
                w.Write(b.Method);
            }
            w.Write(dir);
            // the directory index is followed by one 24-byte hash per chunk in slot order
            foreach (byte[] h in bhash) w.Write(h);
            w.Flush();
            // the whole utoc is built in memory and written in one go after the ucas is closed
            File.WriteAllBytes(utocPath, toc.ToArray());
            // round trip through our own reader before reporting success
            using (IoStoreReader back = IoStoreReader.Open(utocPath, null))
                for (int i = 0; i < back.Ids.Count; i++)
                {
                    int slot;
                    // the reopened file must resolve every id to its own index, the same rule
                    // StrictFind already checked before writing
                    if (!back.TryFind(back.Ids[i], out slot) || slot != i)
                    {
                        // the reader is closed before the delete so both output files can be
                        // removed before the exception goes out
                        back.Dispose();
                        File.Delete(utocPath);
                        File.Delete(ucasPath);
                        throw new Diag.ZmsException("E21",
                            "written utoc leaves chunk " + Hex.Upper(back.Ids[i]) + " unreachable", null);
                    }
                }
            // UcasBytes is noff, which includes the 16-byte block padding, and Seeds is the
            // builder's own array
            IoStoreReport rep = new IoStoreReport
            {
                ContainerId = layout.ContainerId,
                Chunks = ordered.Count,
                Blocks = blocks.Count,
                Overflow = overflow.Count,
                UcasBytes = noff,
                UtocBytes = toc.Length,
                HeaderBytes = hdrBytes.Length,
                Seeds = look.Seeds,
                UtocPath = utocPath,
                UcasPath = ucasPath
            };
            // Strays keeps the table's stray order and Order lists the hex ids in slot order
            rep.Strays.AddRange(overflow);
            foreach (OutChunk o in ordered) rep.Order.Add(Hex.Upper(o.ChunkId));
            return rep;
        }
    }
}
