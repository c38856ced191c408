using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    // One mip of a platform-data block.  Inlined mips embed their data right
    // after the bulk index; the rest are resolved through their bulk entry.
    public sealed class TexMip
    {
        public int BulkIndex;
        public BulkEntry Bulk;     // null when the index names no bulk entry
        public int X, Y, Z;
        public int InlineAt = -1;  // file offset of the inline data, -1 otherwise
    }

    // One platform-data block, one per texture format the build carries.
    public sealed class TexFormat
    {
        public string PfName;
        public int At;             // start of the PF_* name reference
        public long Skip;          // distance from the skip slot to the block's end
        public int SkipBase;
        public int SizeX, SizeY;
        public uint Packed;
        public string PixelFormat;
        public bool HasOpt;        // bit 30 of Packed gates the two optimal-tile words
        public uint OptExt, OptTail;
        public int FirstMip;
        public int NumMips;

        // A virtual-texture block follows the mips whenever IsVirtual is set.
        public List<TexMip> Mips = new List<TexMip>();
        public uint IsVirtual;
        public int VtAt = -1;      // file offset of the virtual-texture block
        public int End;            // one past the whole block
    }

    public sealed class TextureInfo
    {
        public int PfNameAt, End;
        public List<TexFormat> Formats = new List<TexFormat>();
        public bool ConsumedAll;   // true when the blocks end exactly at the end of the data
    }

    // The address-to-offset runs of one mip of an atlas.
    public sealed class VtTileOffsets
    {
        public uint W, H;
        public uint MaxAddress;
        public uint[] Addresses;   // Morton addresses
        public uint[] Offsets;     // tile offsets; 0xFFFFFFFF for tiles not present
    }

    // One chunk: a 20-byte hash, two sizes and, per layer, a codec entry.
    public sealed class VtChunk
    {
        public int Sha1At;
        public byte[] Sha1;
        public uint Size;
        public uint CodecPayloadSize;
        public List<KeyValuePair<byte, uint>> Codecs = new List<KeyValuePair<byte, uint>>();
        public int BulkIndex;
    }

    // One atlas layer: its pixel format and four fallback values.
    public sealed class VtLayer
    {
        public string PixelFormat;
        public float[] Fallback = new float[4];
    }

    // The virtual-texture data a texture carries.  Mips whose MipBase is
    // 0xFFFFFFFF cannot be addressed here; their tiles are left out.
    public sealed class VtData
    {
        public int At;
        public uint Lead;
        public uint NumLayers, WidthBlocks, HeightBlocks, TileSize, TileBorder;
        public uint[] LayerTileEnds;
        public uint NumMips, Width, Height;
        public uint[] MipChunk;     // per mip, the chunk its data is in
        public uint[] MipBase;      // per mip, or 0xFFFFFFFF when not addressable
        public List<VtTileOffsets> MipAddressRuns = new List<VtTileOffsets>();
        public List<VtLayer> Layers = new List<VtLayer>();
        public uint[] ChunkFirstTile;
        public uint[] MipFirstTile;
        public uint[] TileStarts;
        public List<VtChunk> Chunks = new List<VtChunk>();
        public int End;

        /// <summary>
        /// LayerTileEnds holds cumulative per-layer ends, so its last entry is the byte size of one
        /// tile across all layers.
        /// </summary>
        public uint TileBytes { get { return LayerTileEnds[LayerTileEnds.Length - 1]; } }
    }

    public static class TextureNative
    {
        // Finds the earliest offset at which a reference to one of the name
        // table's PF_* names appears with the 16 bytes after its skip slot zero.
        public static int FindPlatformData(ZenPackage z, byte[] e)
        {
            int at = -1;
            for (int i = 0; i < z.Names.Count; i++)
            {
                if (!z.Names[i].StartsWith("PF_", StringComparison.Ordinal)) continue;
                // The probe is an 8-byte name reference: the name index in the first four bytes
                // and a zero number in the last four, the same pair Parse reads as nm and ex.
                byte[] probe = new byte[8];
                BitConverter.GetBytes(i).CopyTo(probe, 0);
                int c = Bytes.IndexOf(e, probe, 0, e.Length);
                while (c >= 0)
                {
                    // Bytes 16 to 31 after the reference are the two per-LOD skip slots that Parse
                    // steps over; requiring them to be zero rules out chance matches of a small
                    // index elsewhere in the data.
                    bool ok = c + 32 <= e.Length;
                    for (int k = 16; ok && k < 32; k++) if (e[c + k] != 0) ok = false;
                    // Matches come in ascending order, so the first valid one for a name is its
                    // earliest; across names the smallest offset wins.
                    if (ok && c + 32 <= e.Length) { at = at < 0 ? c : Math.Min(at, c); break; }
                    c = Bytes.IndexOf(e, probe, c + 1, e.Length);
                }
            }
            return at;
        }

        /// <summary>
        /// A negative count means UTF-16 text of -n characters (2 bytes each), so n = -3 consumes 6
        /// bytes. A positive count means n single bytes, each widened to a char. Trailing NULs are
        /// trimmed in both cases.
        /// </summary>
        private static string FString(byte[] d, ref int p)
        {
            int n = BitConverter.ToInt32(d, p); p += 4;
            if (n < 0)
            {
                string s = Encoding.Unicode.GetString(d, p, -2 * n).TrimEnd('\0');
                p += -2 * n; return s;
            }
            var b = new StringBuilder(n);
            for (int j = 0; j < n; j++) b.Append((char)d[p + j]);
            p += n; return b.ToString().TrimEnd('\0');
        }

        public static TextureInfo Parse(ZenPackage z, byte[] e)
        {
            int q = FindPlatformData(z, e);
            if (q < 0) return null;
            var bulk = z.Bulk;
            var info = new TextureInfo { PfNameAt = q };
            while (true)
            {
                // A format list ends with an all-zero name reference, and that terminator's 8
                // bytes are consumed.
                uint nm = BitConverter.ToUInt32(e, q), ex = BitConverter.ToUInt32(e, q + 4);
                if (nm == 0 && ex == 0) { q += 8; break; }
                var ft = new TexFormat { PfName = z.FName(nm, ex), At = q };
                q += 8;
                // SkipBase is taken before advancing because Skip is measured from the slot's own
                // position.
                ft.Skip = BitConverter.ToInt64(e, q); ft.SkipBase = q; q += 8;
                q += 16;                          // two empty per-LOD skip slots
                ft.SizeX = BitConverter.ToInt32(e, q);
                ft.SizeY = BitConverter.ToInt32(e, q + 4);
                ft.Packed = BitConverter.ToUInt32(e, q + 8);
                q += 12;
                ft.HasOpt = (ft.Packed & (1u << 30)) != 0;
                ft.PixelFormat = FString(e, ref q);
                if (ft.HasOpt) { ft.OptExt = BitConverter.ToUInt32(e, q); ft.OptTail = BitConverter.ToUInt32(e, q + 4); q += 8; }

                ft.FirstMip = BitConverter.ToInt32(e, q);
                ft.NumMips = BitConverter.ToInt32(e, q + 4);
                q += 8;
                // The mip count is bounded before it drives the loop, so a misread word fails here
                // and does not walk the rest of the data.
                if (ft.NumMips < 0 || ft.NumMips > 32) throw new NativeFormatException("mip count " + ft.NumMips);
                for (int k = 0; k < ft.NumMips; k++)
                {
                    int bi = BitConverter.ToInt32(e, q); q += 4;
                    // An index outside the bulk table leaves Bulk null, which also means no inline
                    // data is assumed.
                    var m = new TexMip { BulkIndex = bi, Bulk = bi >= 0 && bi < bulk.Count ? bulk[bi] : null };
                    // Flag 0x40 marks inline data. Its Size bytes sit between the index and the
                    // three dimension words and must be stepped over to reach them.
                    if (m.Bulk != null && (m.Bulk.Flags & 0x40u) != 0)
                    { m.InlineAt = q; q += (int)m.Bulk.Size; }     // data sits inline, right after the index
                    m.X = BitConverter.ToInt32(e, q); m.Y = BitConverter.ToInt32(e, q + 4); m.Z = BitConverter.ToInt32(e, q + 8);
                    q += 12;
                    ft.Mips.Add(m);
                }
                ft.IsVirtual = BitConverter.ToUInt32(e, q); q += 4;
                if (ft.IsVirtual != 0)
                {
                    ft.VtAt = q;
                    // The skip slot, measured from its own position, points past
                    // the virtual-texture block.
                    q = (int)(ft.SkipBase + ft.Skip);
                }
                // For a non-virtual format the block ends right after the flag word. For a virtual
                // one it ends at the skip target, so VtAt to End spans the virtual-texture block.
                // For example, SkipBase 200 and Skip 100 give End 300.
                ft.End = q;
                info.Formats.Add(ft);
            }
            info.End = q;
            // ConsumedAll is false both when bytes follow the blocks and when the walk ran past
            // the data's end.
            info.ConsumedAll = q == e.Length;
            return info;
        }

        // ---- Virtual-texture data ------------------------------------------------

        private static uint[] U32s(byte[] d, ref int q)
        {
            // Arrays are a 4-byte count followed by that many 32-bit words, so a count of 3
            // consumes 16 bytes. The cap is checked before allocating.
            int n = BitConverter.ToInt32(d, q);
            if (n < 0 || n > (1 << 24)) throw new NativeFormatException("vt array " + n);
            var a = new uint[n];
            for (int i = 0; i < n; i++) a[i] = BitConverter.ToUInt32(d, q + 4 + 4 * i);
            q += 4 + 4 * n;
            return a;
        }

        // Parses the virtual-texture block that starts at q.  Every array
        // carries its element count, so the block's length is discovered
        // rather than assumed.
        public static VtData ParseVt(byte[] d, int q)
        {
            var vt = new VtData { At = q, Lead = BitConverter.ToUInt32(d, q) }; q += 4;
            vt.NumLayers = BitConverter.ToUInt32(d, q);
            vt.WidthBlocks = BitConverter.ToUInt32(d, q + 4);
            vt.HeightBlocks = BitConverter.ToUInt32(d, q + 8);
            vt.TileSize = BitConverter.ToUInt32(d, q + 12);
            vt.TileBorder = BitConverter.ToUInt32(d, q + 16);
            q += 20;
            // These bounds reject data that is not a virtual-texture block before any
            // count-prefixed array is trusted.
            if (vt.NumLayers < 1 || vt.NumLayers > 8 || vt.TileSize == 0 || vt.TileSize > 4096)
                throw new NativeFormatException("vt header");
            vt.LayerTileEnds = U32s(d, ref q);
            vt.NumMips = BitConverter.ToUInt32(d, q);
            vt.Width = BitConverter.ToUInt32(d, q + 4);
            vt.Height = BitConverter.ToUInt32(d, q + 8);
            q += 12;
            vt.MipChunk = U32s(d, ref q);
            vt.MipBase = U32s(d, ref q);
            int na = BitConverter.ToInt32(d, q); q += 4;
            // The run count is read as signed and capped before any run is read.
            if (na < 0 || na > 64) throw new NativeFormatException("vt tile offset data " + na);
            for (int i = 0; i < na; i++)
            {
                var t = new VtTileOffsets { W = BitConverter.ToUInt32(d, q), H = BitConverter.ToUInt32(d, q + 4), MaxAddress = BitConverter.ToUInt32(d, q + 8) };
                q += 12;
                t.Addresses = U32s(d, ref q);
                t.Offsets = U32s(d, ref q);
                vt.MipAddressRuns.Add(t);
            }
            vt.ChunkFirstTile = U32s(d, ref q);
            vt.MipFirstTile = U32s(d, ref q);
            vt.TileStarts = U32s(d, ref q);
            // Layers are read NumLayers times here and again per chunk below, so both must agree
            // with the header's layer count.
            for (int l = 0; l < vt.NumLayers; l++)
            {
                var fl = new VtLayer { PixelFormat = FString(d, ref q) };
                for (int i = 0; i < 4; i++) fl.Fallback[i] = BitConverter.ToSingle(d, q + 4 * i);
                q += 16;
                vt.Layers.Add(fl);
            }
            int nc = BitConverter.ToInt32(d, q); q += 4;
            if (nc < 0 || nc > 4096) throw new NativeFormatException("vt chunks " + nc);
            for (int c = 0; c < nc; c++)
            {
                var ck = new VtChunk { Sha1At = q, Sha1 = Bytes.Slice(d, q, 20) };
                q += 20;
                ck.Size = BitConverter.ToUInt32(d, q);
                ck.CodecPayloadSize = BitConverter.ToUInt32(d, q + 4);
                q += 8;
                // Each codec entry is 5 bytes: a one-byte codec followed by a 32-bit value.
                for (int l = 0; l < vt.NumLayers; l++) { ck.Codecs.Add(new KeyValuePair<byte, uint>(d[q], BitConverter.ToUInt32(d, q + 1))); q += 5; }
                ck.BulkIndex = BitConverter.ToInt32(d, q); q += 4;
                vt.Chunks.Add(ck);
            }
            vt.End = q;
            return vt;
        }

        // ---- Tile addressing ------------------------------------------------------

        // Interleaves the low 16 bits of x and y, x taking the even bits and y
        // the odd ones.
        public static uint Morton(int x, int y)
        {
            uint r = 0;
            for (int i = 0; i < 16; i++)
            {
                r |= (uint)((x >> i & 1) << (2 * i));
                r |= (uint)((y >> i & 1) << (2 * i + 1));
            }
            return r;
        }

        // Locates a tile of a mip: the last address of the mip's run that is not
        // above the tile's Morton address gives a base tile index, to which the
        // distance from that address is added; the byte offset is then
        // MipBase[mip] + index * TileBytes, plus the preceding layers' share.
        // Returns false when the tile has no offset or the mip is not addressable.
        public static bool TileLocation(VtData vt, int mip, int tx, int ty, int layer, out int chunk, out long offset)
        {
            // chunk and offset are meaningful only when true is returned.
            chunk = -1; offset = -1;
            var run = vt.MipAddressRuns[mip];
            uint addr = Morton(tx, ty);
            int pick = 0;
            // If no address is at or below addr, pick stays 0 and the run's first entry is used.
            for (int i = 0; i < run.Addresses.Length; i++) if (run.Addresses[i] <= addr) pick = i;
            uint rel = run.Offsets[pick];
            if (rel == 0xFFFFFFFF) return false;                        // not in this run
            // Example: Offsets[pick] 10, Addresses[pick] 4 and addr 7 give tile index 13.
            long index = (long)rel + (addr - run.Addresses[pick]);      // tile index within the mip
            chunk = (int)vt.MipChunk[mip];
            // Layer l starts where layer l-1 ends inside a tile. With LayerTileEnds {100, 250},
            // MipBase 1000 and index 2, layer 1 lies at 1000 + 2 * 250 + 100 = 1600.
            long layerSkip = layer > 0 ? vt.LayerTileEnds[layer - 1] : 0;
            uint baseOffset = vt.MipBase[mip];
            if (baseOffset == 0xFFFFFFFF) return false;
            offset = baseOffset + index * (long)vt.TileBytes + layerSkip;
            return true;
        }

        public sealed class VtTile { public int Mip, Tx, Ty, Chunk; public long Offset; }

        // Every addressable tile of the atlas with its location, in mip-major order.
        public static IEnumerable<VtTile> Tiles(VtData vt)
        {
            for (int mip = 0; mip < vt.NumMips; mip++)
            {
                if (vt.MipBase[mip] == 0xFFFFFFFF) continue;
                // Each mip halves the size, floored at 1, and tile counts round up. Width 1000 and
                // TileSize 128 give mip 1 a width of 500, which needs 4 tiles across.
                int mw = (int)Math.Max(1, vt.Width >> mip), mh = (int)Math.Max(1, vt.Height >> mip);
                int tile = (int)vt.TileSize;
                int nx = Math.Max(1, (mw + tile - 1) / tile), ny = Math.Max(1, (mh + tile - 1) / tile);
                for (int ty = 0; ty < ny; ty++)
                    for (int tx = 0; tx < nx; tx++)
                        if (TileLocation(vt, mip, tx, ty, 0, out int chunk, out long offset))
                            yield return new VtTile { Mip = mip, Tx = tx, Ty = ty, Chunk = chunk, Offset = offset };
            }
        }
    }
}
