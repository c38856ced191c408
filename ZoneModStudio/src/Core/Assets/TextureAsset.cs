/*
 * Rewrites cooked texture packages taken from a template. WriteInlineBgra8 replaces the single
 * inline mip of a one-export texture with BGRA pixels, then patches the export bytes, serial size
 * and the one bulk entry before renaming and reading the result back. WriteVt builds a full mip
 * chain, cuts each mip into bordered tiles, and encodes those tiles in parallel into a copy of the
 * donor bulk. It then renames the package and recomputes each chunk's SHA1 over the new bulk. The
 * donor's tile layout, chunk offsets and sizes are kept; only tile bytes and hashes change.
 */
using System;
using VtTile = ZoneModStudio.Core.Assets.TextureNative.VtTile;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    // Parses and writes cooked textures: a single inline mip rewritten as a
    // PF_B8G8R8A8 weapon icon, and virtual textures in PF_DXT1 and PF_BC5.
    public static class TextureAsset
    {
        // ----- generic parse --------------------------------------------

        public static TextureInfo Info(ZenPackage z, int exportIndex)
        {
            return TextureNative.Parse(z, z.ExportBytes(exportIndex));
        }

        // ----- inline BGRA8 icon ----------------------------------------

        public static AssetOut WriteInlineBgra8(Template tpl, string newPackage, Rgba8 image, SchemaSet s)
        {
            ZenPackage z = ZenPackage.Parse(tpl.Export);
            // The body rewrite below places the new export at the body start and copies the old
            // body from SerialSize on, which holds only when export 0 starts at offset 0.
            if (z.ExportCount != 1 || z.Export(0).SerialOffset != 0)
                throw AssetVerify.Unexpected(tpl.PackagePath, "an icon template must have one export at the start");
            byte[] e = z.ExportBytes(0);
            TextureInfo info = TextureNative.Parse(z, e);
            if (info == null || !info.ConsumedAll || info.Formats.Count != 1 || info.Formats[0].NumMips != 1)
                throw AssetVerify.Unexpected(tpl.PackagePath, "template must be a one-format, one-mip inline texture");
            TexFormat fmt = info.Formats[0];
            string pf = fmt.PixelFormat;
            int nameIndex = z.Names.IndexOf(pf);
            if (nameIndex < 0) throw AssetVerify.Unexpected(tpl.PackagePath, "pixel format name missing");
            if (pf != "PF_B8G8R8A8")
            {
                // A template in another pixel format has its name renamed in
                // place, so the name table keeps its size.
                if (z.Names.Contains("PF_B8G8R8A8")) throw AssetVerify.Unexpected(tpl.PackagePath, "pixel format name present twice");
                z.Names[nameIndex] = "PF_B8G8R8A8";
            }
            byte[] bgra = image.Bgra();
            var b = new MemoryStream();
            var bw = new BinaryWriter(b);
            // The format block is rebuilt from scratch at the format's offset, starting with the
            // pixel format's name index and a zero.
            bw.Write(nameIndex); bw.Write(0);
            // Positions are kept as export offsets, fmt.At plus bytes written so far, so they can
            // be patched or stored in the bulk entry later.
            int formatBulkMetaPos = fmt.At + (int)b.Length;
            // The long is a placeholder, filled once the block is complete with the byte count
            // from here to its end.
            bw.Write((long)0); bw.Write(new byte[16]);
            bw.Write(image.W); bw.Write(image.H); bw.Write((uint)1);
            byte[] name = System.Text.Encoding.ASCII.GetBytes("PF_B8G8R8A8\0");
            bw.Write(name.Length); bw.Write(name);
            bw.Write(0); bw.Write(1); bw.Write(0);
            // The pixel bytes start here; this offset becomes the bulk entry's offset.
            int bulkOffsetField = fmt.At + (int)b.Length;
            // A 64x64 icon writes 64 * 64 * 4 = 16384 bytes.
            bw.Write(bgra);
            bw.Write(image.W); bw.Write(image.H); bw.Write(1);
            bw.Write((uint)0);
            int end = fmt.At + (int)b.Length;
            bw.Flush();
            byte[] inline = b.ToArray();
            BitConverter.GetBytes((long)(end - formatBulkMetaPos)).CopyTo(inline, formatBulkMetaPos - fmt.At);
            var outExp = new MemoryStream();
            // The new export is the template up to the format, the new block, eight zero bytes,
            // then the template from info.End on.
            outExp.Write(e, 0, fmt.At);
            outExp.Write(inline, 0, inline.Length);
            outExp.Write(new byte[8], 0, 8);
            outExp.Write(e, info.End, e.Length - info.End);
            byte[] newE = outExp.ToArray();
            ZenExport ex = z.Export(0);
            var newBody = new MemoryStream();
            newBody.Write(newE, 0, newE.Length);
            // The rest of the body follows the new export unchanged, and the serial size is set to
            // the new export length.
            newBody.Write(z.Body, (int)ex.SerialSize, z.Body.Length - (int)ex.SerialSize);
            z.Body = newBody.ToArray();
            z.SetExportSerial(0, ex.SerialOffset, (ulong)newE.Length);
            // Exactly one bulk entry is required; it is pointed at the inline pixels, with the
            // BGRA byte count as its size.
            var bulk = z.Bulk; if (bulk.Count != 1) throw AssetVerify.Unexpected(tpl.PackagePath, "expected one bulk entry");
            BulkEntry be = bulk[0]; be.Offset = bulkOffsetField; be.Size = bgra.Length;
            z.SetBulk(be);
            ZenEdit.Rename(z, newPackage, 0);
            byte[] outPkg = z.Serialize();
            ZenPackage chk = AssetVerify.RoundTrip(outPkg, newPackage);
            TextureInfo gi = TextureNative.Parse(chk, chk.ExportBytes(0));
            // The renamed package is parsed again and must still show a fully read BGRA format
            // with an inline mip 0.
            if (gi == null || !gi.ConsumedAll || gi.Formats[0].PixelFormat != "PF_B8G8R8A8" || gi.Formats[0].Mips[0].InlineAt < 0)
                throw AssetVerify.Unexpected(newPackage, "icon does not read back");
            return new AssetOut { Package = newPackage, Export = outPkg, Bulk = null, Entry = tpl.Entry,
                Info = { ["template"] = tpl.PackagePath, ["templatePf"] = pf, ["size"] = new List<object> { (long)image.W, (long)image.H } } };
        }

        // ----- virtual texture rewrite (DXT1/BC5)

        // The whole mip chain, each level box-filtered from the one above it
        // in floats and turned into bytes at the end.
        public static List<byte[]> MipChain(Rgb8 img, int n)
        {
            // Levels stay as floats so each box step works on unrounded values; bytes are produced
            // once per level at the end, and n of 1 gives only the source.
            var levels = new List<float[]>();
            var dims = new List<int[]>();
            var src = new float[img.Px.Length];
            for (int i = 0; i < src.Length; i++) src[i] = img.Px[i];
            levels.Add(src);
            dims.Add(new[] { img.W, img.H });
            for (int m = 1; m < n; m++)
            {
                int dw, dh;
                levels.Add(Resample.BoxDown(levels[m - 1], dims[m - 1][0], dims[m - 1][1], 3, out dw, out dh));
                dims.Add(new[] { dw, dh });
            }
            var bytes = new List<byte[]>();
            foreach (var l in levels) bytes.Add(Resample.ToBytes(l));
            return bytes;
        }

        // The bordered tile at (tx,ty) cut from one mip, wrapping at the
        // level edge.
        public static byte[] TileFromMip(byte[] mip, int w, int h, int ts, int border, int tx, int ty)
        {
            // With a tile size of 128 and a border of 4, tiles are 136 pixels square, three bytes
            // per pixel; tile (0,0) reads its first column from x = -4, wrapped to w - 4.
            int phys = ts + 2 * border;
            var o = new byte[phys * phys * 3];
            for (int py = 0; py < phys; py++)
            {
                int sy = Mod(ty * ts - border + py, h);
                for (int px = 0; px < phys; px++)
                {
                    int sx = Mod(tx * ts - border + px, w);
                    int s = 3 * (sy * w + sx), d = 3 * (py * phys + px);
                    o[d] = mip[s]; o[d + 1] = mip[s + 1]; o[d + 2] = mip[s + 2];
                }
            }
            return o;
        }

        static int Mod(int a, int m)
        {
            // C# % keeps the dividend's sign, so negatives are shifted into [0, m): -4 with m 256
            // gives 252.
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        public static VtData Vt(ZenPackage z, byte[] e, out TexFormat format)
        {
            TextureInfo info = TextureNative.Parse(z, e);
            // Only the first format is considered; a failed parse, no formats or a format without
            // a virtual texture gives null and a null format.
            if (info == null || info.Formats.Count < 1 || info.Formats[0].VtAt < 0)
            {
                format = null;
                return null;
            }
            format = info.Formats[0];
            return TextureNative.ParseVt(e, format.VtAt);
        }

        // Every mip of every tile is encoded and written into a copy of the
        // donor bulk.  Mip 0 is the exact image, every other mip is a box
        // resample down the same chain.
        public static byte[] BuildVtBulk(ZenPackage z, byte[] e, byte[] bulk, Rgb8 img,
                                         CancellationToken cancel, out int written, out VtData vt, out string pf)
        {
            TexFormat fmt;
            vt = Vt(z, e, out fmt);
            if (vt == null) throw AssetVerify.Unexpected(z.PackageName, "not a virtual texture");
            pf = vt.Layers.Count == 1 ? vt.Layers[0].PixelFormat : null;
            if (vt.Layers.Count != 1 || (pf != "PF_DXT1" && pf != "PF_BC5"))
                throw AssetVerify.Unexpected(z.PackageName, "virtual texture layers " + vt.Layers.Count + " " + pf);
            // The image must already match the donor size; nothing is resized here.
            if (img.W != vt.Width || img.H != vt.Height)
                throw AssetVerify.Unexpected(z.PackageName, "image must match the donor size " + vt.Width + "x" + vt.Height);
            var mips = MipChain(img, (int)vt.NumMips);
            // The template bulk is cloned so it stays untouched.
            var outBulk = (byte[])bulk.Clone();
            var bulkInfo = z.Bulk;
            var starts = new long[vt.Chunks.Count];
            // Each chunk's start is the offset of its bulk entry; a tile lands at its chunk start
            // plus its own offset.
            for (int i = 0; i < vt.Chunks.Count; i++) starts[i] = bulkInfo[vt.Chunks[i].BulkIndex].Offset;
            int tileBytes = (int)vt.TileBytes, ts = (int)vt.TileSize, border = (int)vt.TileBorder, phys = ts + 2 * border;
            var tiles = new List<VtTile>(TextureNative.Tiles(vt));
            string format = pf;
            // Out parameters cannot be used inside a lambda, so pf and vt are copied to locals for
            // the loop body.
            VtData local = vt;
            var par = new ParallelOptions { CancellationToken = cancel,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            System.Threading.Tasks.Parallel.For(0, tiles.Count, par, (i) =>
            {
                VtTile tl = tiles[i];
                // A level's size is the full size shifted by the mip, clamped to 1: a width of
                // 1000 gives 125 at mip 3.
                int w = (int)Math.Max(1u, local.Width >> tl.Mip), h = (int)Math.Max(1u, local.Height >> tl.Mip);
                byte[] tile = TileFromMip(mips[tl.Mip], w, h, ts, border, tl.Tx, tl.Ty);
                byte[] cooked = Bc.Encode(format, tile, phys, phys);
                // Every encoded tile must fill exactly the donor's tile slot, or the copy would
                // spill into neighbouring tiles.
                if (cooked.Length != tileBytes) throw new InvalidOperationException("tile size " + cooked.Length + " vs " + tileBytes);
                Buffer.BlockCopy(cooked, 0, outBulk, (int)(starts[tl.Chunk] + tl.Offset), tileBytes);
            });
            written = tiles.Count;
            return outBulk;
        }

        // Each chunk's SHA1 in the export is recomputed over its bytes in the
        // new bulk; the old and the new hash are listed per chunk.
        public static byte[] ChunkRehash(byte[] package, byte[] bulk, out List<string[]> changes)
        {
            ZenPackage z0 = ZenPackage.Parse(package);
            byte[] e0 = z0.ExportBytes(0);
            TexFormat fmt2;
            VtData vt = Vt(z0, e0, out fmt2);
            // Export 0's data position in the package plus a chunk's Sha1At gives where its
            // 20-byte hash sits.
            long exportAt = z0.DataAt(0);
            var outPkg = (byte[])package.Clone();
            changes = new List<string[]>();
            var bulkInfo = z0.Bulk;
            using (SHA1 sha = SHA1.Create())
            {
                foreach (VtChunk ch in vt.Chunks)
                {
                    BulkEntry bi = bulkInfo[ch.BulkIndex];
                    // The hash covers the bulk entry's range in the new bulk; the package's bulk
                    // table offsets are used as they are.
                    byte[] hash = sha.ComputeHash(bulk, (int)bi.Offset, (int)bi.Size);
                    long at = exportAt + ch.Sha1At;
                    byte[] before = Bytes.Slice(outPkg, at, 20);
                    Buffer.BlockCopy(hash, 0, outPkg, (int)at, 20);
                    // Each change lists the bulk index, the old hash and the new hash in
                    // upper-case hex.
                    changes.Add(new[] { ch.BulkIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), Hex.Upper(before), Hex.Upper(hash) });
                }
            }
            return outPkg;
        }

        public static AssetOut WriteVt(Template tpl, string newPackage, Rgb8 imageAtDonorSize, SchemaSet s)
        {
            return WriteVt(tpl, newPackage, imageAtDonorSize, s, CancellationToken.None);
        }

        public static AssetOut WriteVt(Template tpl, string newPackage, Rgb8 imageAtDonorSize,
                                       SchemaSet s, CancellationToken cancel)
        {
            // A virtual texture template must carry its .ubulk, since tiles are written into a
            // copy of it.
            if (tpl.Bulk == null) throw AssetVerify.Unexpected(tpl.PackagePath, "virtual texture without .ubulk");
            ZenPackage ztpl = ZenPackage.Parse(tpl.Export);
            if (ztpl.ExportCount != 1) throw AssetVerify.Unexpected(tpl.PackagePath, "a texture template must have one export");
            byte[] e = ztpl.ExportBytes(0);
            int written;
            VtData vt;
            string pf;
            byte[] newBulk = BuildVtBulk(ztpl, e, tpl.Bulk, imageAtDonorSize, cancel, out written, out vt, out pf);
            // A fresh parse is renamed and serialized; ChunkRehash reads hash positions from this
            // renamed package, so they match its final layout.
            ZenPackage z = ZenPackage.Parse(tpl.Export);
            ZenEdit.Rename(z, newPackage, 0);
            List<string[]> ch;
            byte[] outPkg = ChunkRehash(z.Serialize(), newBulk, out ch);
            // The round trip only checks that the result reads back; its parse is not used
            // further.
            AssetVerify.RoundTrip(outPkg, newPackage);
            return new AssetOut { Package = newPackage, Export = outPkg, Bulk = newBulk,
                Entry = tpl.Entry, Info = {
                    ["template"] = tpl.PackagePath, ["pf"] = pf,
                    ["size"] = new List<object> { (long)vt.Width, (long)vt.Height }, ["mips"] = (long)vt.NumMips,
                    ["tilesWritten"] = (long)written, ["chunks"] = (long)vt.Chunks.Count } };
        }
    }
}
