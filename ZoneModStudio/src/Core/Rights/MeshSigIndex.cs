using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Rights {
    // The structural signature index of the game's weapon meshes, built on read from the mounted game and held as a sidecar
    // under the data root, keyed by the fingerprint of the game build so an update invalidates it. Every archive is read once:
    // the export that decides whether a package is a mesh is the same export the signature is taken from.
    public sealed class MeshSigIndex {
        public const string Format = "zms-meshsig-2";
        public string Key;
        public int Read;       // packages opened
        public int Skipped;    // packages discarded: unreadable or not decodable

        public readonly List<MeshSig> Items = new List<MeshSig>();
        public readonly List<TexSig> Textures = new List<TexSig>();

        // The directories the weapon meshes live under.
        public static readonly string[] Roots = {
            "/Game/_Stalker_2/weapons/",
            "/Game/_STALKER2/SkeletalMeshes/weapons/"
        };

        // The package an asset lives in, in the form the container names them (a leading slash, '/' for every separator).
        public static string PackageOf(string containerPath) {
            // "X/Content/_Stalker_2/weapons/ak/SM_ak.uasset" gives
            // "/Game/_Stalker_2/weapons/ak/SM_ak". Entries that are not .uasset give null.
            string c = containerPath.Replace('\\', '/');
            if (!c.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase)) return null;
            c = "/" + c.Substring(0, c.Length - ".uasset".Length).TrimStart('/');
            // The first "/Content/" decides; a path with no content folder, or with "/Engine/"
            // ahead of it, is not a game package.
            int i = c.IndexOf("/Content/", StringComparison.OrdinalIgnoreCase);
            if (i < 0 || (c.IndexOf("/Engine/", StringComparison.OrdinalIgnoreCase) >= 0
                          && c.IndexOf("/Engine/", StringComparison.OrdinalIgnoreCase) < i)) return null;
            return "/Game" + c.Substring(i + "/Content".Length);
        }

        /// <summary>
        /// Case-insensitive prefix test; the null that PackageOf returns for a non-package is
        /// simply not wanted.
        /// </summary>
        public static bool Wanted(string package) {
            if (package == null) return false;
            foreach (string r in Roots) if (package.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The signature of a zen package whose export is a UStaticMesh with the geometry in the embedded render resource.
        // Null when the export is not a mesh at all, or holds none.
        public static MeshSig OfStaticMesh(byte[] export, SchemaSet s) {
            ZenPackage p = ZenPackage.Parse(export);
            int i = p.FindExportByClass(ClassIds.StaticMesh);
            if (i < 0) return null;
            int partial;
            StaticMeshNative sm = StaticMeshAsset.Read(p, i, s, out partial);
            // The signature needs LOD 0 with both a position and an index buffer; without them the
            // result is null, not an empty signature.
            if (sm.Render == null || sm.Render.Lods.Count == 0 || sm.Render.Lods[0].Buffers == null
                || sm.Render.Lods[0].Buffers.Pos == null || sm.Render.Lods[0].Buffers.Ib == null) return null;
            List<double[]> v = new List<double[]>();
            foreach (float[] q in sm.Positions()) v.Add(new[] { (double)q[0], q[1], q[2] });
            // Triangle count is LOD 0's index count over three: 3600 indices give 1200 triangles.
            int tris = sm.Render.Lods[0].Buffers.Ib.Indices().Count / 3;
            MeshSig sig = MeshSigs.Of(v, tris);
            sig.Package = p.PackageName;
            return sig;
        }

        // A container or package that cannot be read is counted as skipped and the scan goes on with the next one.
        public static MeshSigIndex Build(string gameRoot, DecoderSet decoders, SchemaSet s, string key, CancellationToken ct) {
            MeshSigIndex ix = new MeshSigIndex { Key = key };
            // Names are compared case-insensitively and taken once across all containers, so the
            // first container that lists a package decides it.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string para in TemplateLocator.BaseContainers(gameRoot)) {
                ct.ThrowIfCancellationRequested();
                IoStoreReader r;
                try { r = IoStoreReader.Open(para, decoders); } catch (ZmsException) { ix.Skipped++; continue; }
                using (r) {
                    // Reading Paths forces the directory to load; a container whose directory
                    // fails is skipped whole, and continue inside the using still disposes the
                    // reader.
                    try { var _p = r.Paths; } catch (ZmsException) { ix.Skipped++; continue; }
                    foreach (KeyValuePair<string, int> kv in r.Files) {
                        string pkg = PackageOf(r.Mount + kv.Key);
                        if (Wanted(pkg) == false || seen.Add(pkg) == false) continue;
                        ct.ThrowIfCancellationRequested();
                        int chunk;
                        if (r.TryFind(ZenHash.ChunkId(ZenHash.PackageId(pkg), 0, 1), out chunk) == false) continue;
                        // Only the exception types in the filter below count as skipped; any
                        // other, cancellation included, ends the whole build.
                        try {
                            byte[] export = r.Read(chunk);
                            MeshSig m = OfStaticMesh(export, s);
                            // Read is counted only after the mesh decoder returned, so a package
                            // that then fails in TextureOf counts as both read and skipped.
                            ix.Read++;
                            // Textures are tried only on packages that are not static meshes.
                            if (m != null) { ix.Items.Add(m); continue; }
                            TexSig t = TextureOf(r, pkg, export);
                            if (t != null) ix.Textures.Add(t);
                        } catch (Exception e) when (e is ZmsException || e is NativeFormatException
                                                    || e is ArgumentException || e is IndexOutOfRangeException
                                                    || e is SchemaParseException || e is OverflowException
                                                    || e is NotSupportedException) {
                            // One package the decoder cannot finish is not the whole answer.
                            ix.Skipped++;
                        }
                    }
                }
            }
            return ix;
        }

        // A vt texture's own mip is in its .ubulk; an inline one's is in the export.
        public static TexSig TextureOf(IoStoreReader r, string pkg, byte[] export) {
            // Null for anything without a Texture2D export.
            if (ZenPackage.Parse(export).FindExportByClass(ClassIds.Texture2D) < 0) return null;
            int ubulk;
            bool has = r.TryFind(ZenHash.ChunkId(ZenHash.PackageId(pkg), 0, 2), out ubulk);
            // The bulk reader answers null for a missing .ubulk or a range past its end, which
            // makes Thumb return null instead of throwing. Exceptions other than
            // NotSupportedException go up to Build's filter.
            Func<long, long, byte[]> bulk = (at, n) =>
                (has == false || at < 0 || n < 0 || at + n > r.ChunkLength(ubulk)) ? null : r.ReadRange(ubulk, at, n);
            try { return TexSig.Of(TextureLikeness.Thumb(export, bulk), pkg); }
            // A VT layout the decoder refuses is no evidence either way.
            catch (NotSupportedException) { return null; }
        }

        public string MatchTexture(IEnumerable<KeyValuePair<string, Rgba8>> sources) {
            return TexSig.Find(Textures, sources);
        }

        // ---- parts --------------------------------------------------------------------------------------------------------

        // The one the cache is read from.
        public static string CacheFile(string dataRoot, string key) {
            // The file name is the key; Newest reads it back as the key, and Load rejects a
            // sidecar whose header key differs.
            return Path.Combine(dataRoot, "cache", "meshsig", key + ".bin");
        }

        public void Save(string file) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            StringBuilder sb = new StringBuilder();
            sb.Append(Format).Append('\t').Append(Key ?? "").Append('\n');
            foreach (MeshSig m in Items) sb.Append(m.Line()).Append('\n');
            foreach (TexSig t in Textures) sb.Append(t.Line()).Append('\n');
            // No BOM, so the first line starts directly with the format tag. Lines are split on
            // '\n', so no Line() may contain one.
            byte[] raw = new UTF8Encoding(false).GetBytes(sb.ToString());
            using (MemoryStream ms = new MemoryStream()) {
                // The deflate stream is disposed before ToArray so its final block is in the
                // buffer; leaveOpen keeps ms usable for that.
                using (DeflateStream d = new DeflateStream(ms, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
                // Written to a side file, then moved over it. File.Move on this framework fails on
                // an existing target, hence the delete. If the process stops between delete and
                // move, the cache is missing and the next run rebuilds it.
                string tmp = file + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
        }

        public static MeshSigIndex Load(string file, string key) {
            if (File.Exists(file) == false) return null;
            try {
                string all;
                using (DeflateStream d = new DeflateStream(new MemoryStream(File.ReadAllBytes(file)), CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(d, Encoding.UTF8)) all = r.ReadToEnd();
                string[] ls = all.Split('\n');
                string[] head = ls[0].Split('\t');
                // Null on a format tag or key that differs, compared ordinally; Cached lowercases
                // its key, so other callers must pass it the same way.
                if (head.Length < 2 || head[0] != Format || head[1] != key) return null;
                MeshSigIndex ix = new MeshSigIndex { Key = key };
                // Read on the same terms as it was written: texture lines start with "T\t", all others are meshes.
                for (int i = 1; i < ls.Length; i++) {
                    // The trailing newline leaves an empty last entry.
                    if (ls[i].Length == 0) continue;
                    if (ls[i].StartsWith("T\t", StringComparison.Ordinal)) {
                        TexSig t = TexSig.Parse(ls[i]);
                        // A line its parser returns null for is dropped; the rest of the index
                        // still loads.
                        if (t != null) ix.Textures.Add(t);
                    }
                    else {
                        MeshSig m = MeshSig.Parse(ls[i]);
                        if (m != null) ix.Items.Add(m);
                    }
                }
                return ix;
            }
            // A corrupt sidecar is no index at all rather than an empty one.
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException || e is OverflowException) { return null; }
        }

        // The newest of the sidecars that loads under its own name as key and holds meshes.
        public static MeshSigIndex Newest(string dataRoot) {
            // Path.Combine throws on null, hence the empty string before the null check.
            string dir = Path.Combine(dataRoot ?? "", "cache", "meshsig");
            if (dataRoot == null || Directory.Exists(dir) == false) return null;
            List<FileInfo> fs = new List<FileInfo>(new DirectoryInfo(dir).GetFiles("*.bin"));
            // Newest write time first.
            fs.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            foreach (FileInfo fi in fs) {
                MeshSigIndex ix = Load(fi.FullName, Path.GetFileNameWithoutExtension(fi.Name));
                if (ix != null && ix.Items.Count > 0) return ix; // an index of no meshes is one that did not finish
            }
            return null;
        }

        /// <summary>
        /// The one build-or-read every caller shares. An index without meshes is neither saved nor returned.
        /// </summary>
        public static MeshSigIndex Cached(string dataRoot, string gameRoot, string exeSha256, DecoderSet decoders,
                                          SchemaSet s, CancellationToken ct) {
            // The key is the first 16 characters of the hash, lower-cased: "ABCDEF0123456789…"
            // gives "abcdef0123456789". A null hash gives "none", and a shorter one is kept whole.
            string key = (exeSha256 ?? "none").Substring(0, Math.Min(16, (exeSha256 ?? "none").Length)).ToLowerInvariant();
            string f = CacheFile(dataRoot, key);
            MeshSigIndex cached = Load(f, key);
            // A sidecar with no meshes counts as a miss and is rebuilt.
            if (cached != null && cached.Items.Count > 0) return cached;
            MeshSigIndex got = Build(gameRoot, decoders, s, key, ct);
            Log.Info("mesh signatures of the game's weapon meshes: " + got.Items.Count + " meshes and " + got.Textures.Count
                     + " textures from " + got.Read + " package(s), " + got.Skipped + " skipped");
            if (got.Items.Count == 0) { Log.Warn("mesh signature index " + key + " holds no meshes; it is not saved and not used"); return null; }
            try { got.Save(f); }
            // A disk full must not turn a verdict into a crash; the next run builds it again and writes it then.
            catch (IOException e) { Log.Warn("mesh signature cache not saved: " + e.Message); }
            return got;
        }

        // ---- matching -----------------------------------------------------------------------------------------------------

        public string Match(Scene scene, string unit) {
            string own;
            return MatchPart(scene, unit, out own);
        }

        // Every candidate of the offered unit is signed rather than only the first. On a match the offered mesh's own package
        // comes back through own and the game's package is returned.
        public string MatchPart(Scene scene, string unit, out string own) {
            own = null;
            foreach (MeshSig s in MeshSigs.FromScene(scene, unit)) {
                // The first hit wins, in the scene's order and then the index's.
                foreach (MeshSig x in Items) if (MeshSigs.Same(s, x)) { own = s.Package; return x.Package; }
            }
            return null;
        }
    }

    public static class TextureLikeness {
        public const double Threshold = 0.92;        // luminance correlation over the thumb
        public const int HashDistance = 6;           // of 64 bits
        public const int Side = 64;

        /// <summary>
        /// Box-averages the image into a side by side grid of luminance on 0–255 with Rec. 601
        /// weights. Px is read as four bytes per texel, row-major, alpha last.
        /// </summary>
        public static double[] Gray(Rgba8 img, int side) {
            double[] g = new double[side * side];
            for (int y = 0; y < side; y++) {
                // Every cell covers at least one source row and column, so an image smaller than
                // the grid repeats texels: 32 px wide into 64 cells gives cells 0 and 1 both texel
                // 0.
                int sy = y * img.H / side, ey = Math.Max(sy + 1, (y + 1) * img.H / side);
                for (int x = 0; x < side; x++) {
                    int sx = x * img.W / side, ex = Math.Max(sx + 1, (x + 1) * img.W / side);
                    double s = 0;
                    int n = 0;
                    for (int yy = sy; yy < ey && yy < img.H; yy++)
                        for (int xx = sx; xx < ex && xx < img.W; xx++) {
                            int o = 4 * (yy * img.W + xx);
                            double a = img.Px[o + 3] / 255.0;
                            s += a * (0.299 * img.Px[o] + 0.587 * img.Px[o + 1] + 0.114 * img.Px[o + 2])
                                 + (1 - a) * 128.0;    // a transparent texel is what it is over, so a cut-out does not read as black
                            n++;
                        }
                    // An image with no texels leaves every cell 0.
                    g[y * side + x] = n == 0 ? 0 : s / n;
                }
            }
            return g;
        }

        /// <summary>
        /// Pearson correlation of the two 64 by 64 grids, from -1 to 1.
        /// </summary>
        public static double Correlation(Rgba8 a, Rgba8 b) {
            double[] ga = Gray(a, Side), gb = Gray(b, Side);
            double ma = 0, mb = 0;
            for (int i = 0; i < ga.Length; i++) { ma += ga[i]; mb += gb[i]; }
            ma /= ga.Length; mb /= gb.Length;
            double num = 0, da = 0, db = 0;
            for (int i = 0; i < ga.Length; i++) {
                num += (ga[i] - ma) * (gb[i] - mb);
                da += (ga[i] - ma) * (ga[i] - ma);
                db += (gb[i] - mb) * (gb[i] - mb);
            }
            if (da < 1e-6 || db < 1e-6) return 0;    // one of them is flat, which is not similar to anything
            return num / Math.Sqrt(da * db);
        }

        /// <summary>
        /// Difference hash on a 9 by 9 grid: each of rows 0–7 compares a cell with its right
        /// neighbour, and bit y*8+x is set when the left one is brighter.
        /// </summary>
        public static ulong DHash(Rgba8 img) {
            double[] g = Gray(img, 9);
            ulong h = 0;
            int bit = 0;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++) {
                    if (g[y * 9 + x] > g[y * 9 + x + 1]) h |= 1UL << bit;
                    bit++;
                }
            return h;
        }

        /// <summary>
        /// Hamming distance. The loop clears the lowest set bit each time, so it runs once per
        /// differing bit, 0 to 64 times.
        /// </summary>
        public static int Distance(ulong a, ulong b) {
            ulong x = a ^ b;
            int n = 0;
            while (x != 0) { x &= x - 1; n++; }
            return n;
        }

        /// <summary>
        /// Flat when the 16 by 16 grey grid spans less than 4 of 255 levels.
        /// </summary>
        public static bool Flat(Rgba8 img) {
            double[] g = Gray(img, 16);
            double lo = g[0], hi = g[0];
            foreach (double v in g) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            return hi - lo < 4;
        }

        /// <summary>
        /// Either test alone is enough: correlation of at least 0.92, or hashes within 6 bits. A
        /// null thumb never matches.
        /// </summary>
        public static bool Same(Rgba8 a, Rgba8 b) {
            if (a == null || b == null) return false;
            // No gradient is a statement about nothing: a flat grey matches every other flat grey, so counting it would wave
            // through one where there is no pattern to have been copied. The hash goes with it, because a nearly flat thumb and
            // its nearly flat neighbour are within six bits for reasons that have nothing to do with authorship.
            if (Flat(a) || Flat(b)) return false;
            return Correlation(a, b) >= Threshold || Distance(DHash(a), DHash(b)) <= HashDistance;
        }

        // ---- texture packs ------------------------------------------------------------------------------------------------

        // The thumb of a template's texture, read from its export and its bulk.
        public static Rgba8 SmallestVtMip(Template t) {
            return Thumb(t.Export, Range(t.Bulk));
        }

        /// <summary>
        /// Out-of-range or negative requests get null instead of an exception, and Thumb treats
        /// null as no thumb. Within range, at and n fit in an int because they are bounded by the
        /// array length.
        /// </summary>
        public static Func<long, long, byte[]> Range(byte[] bulk) {
            return (at, n) => (bulk == null || at < 0 || n < 0 || at + n > bulk.Length) ? null : Slice(bulk, at, n);
        }

        static byte[] Slice(byte[] bulk, long at, long n) {
            byte[] o = new byte[n];
            Buffer.BlockCopy(bulk, (int)at, o, 0, (int)n);
            return o;
        }

        public static Rgba8 Thumb(byte[] export, Func<long, long, byte[]> bulk) {
            ZenPackage z = ZenPackage.Parse(export);
            int e = z.FindExportByClass(ClassIds.Texture2D);
            // With no Texture2D export, the first export is tried instead.
            if (e < 0) e = 0;
            byte[] bytes = z.ExportBytes(e);
            VtData vt = TextureAsset.Vt(z, bytes, out TexFormat _);
            // A virtual texture takes the tiled path; only a texture without VT data reads its
            // formats array.
            if (vt != null) return VtThumb(z, vt, bulk);
            TextureInfo ti = TextureNative.Parse(z, bytes);
            if (ti == null || ti.Formats.Count == 0) return null;
            TexFormat tf = ti.Formats[0];
            // Only the first format is used, and only if it is block-compressed or PF_B8G8R8A8;
            // anything else yields no thumb.
            if (tf.Mips.Count == 0 || (Bc.BytesPerBlock(tf.PixelFormat) == 0 && tf.PixelFormat != "PF_B8G8R8A8")) return null;
            int best = tf.Mips.Count - 1;
            // The first mip in list order with both sides at most 256 is taken; if none fits, the
            // last one is.
            for (int i = 0; i < tf.Mips.Count; i++) if (tf.Mips[i].X <= 256 && tf.Mips[i].Y <= 256) { best = i; break; }
            TexMip m = tf.Mips[best];
            int w = Math.Max(1, m.X), h = Math.Max(1, m.Y);
            int dataLen = Bc.BlockBytes(tf.PixelFormat, w, h);
            byte[] src; int at;
            // An inline mip is read out of the export at InlineAt; any other must come from the
            // bulk reader, which answers null when the range is out of bounds.
            if (m.InlineAt >= 0) { src = bytes; at = m.InlineAt; }
            else if (m.Bulk != null) { src = bulk(m.Bulk.Offset, dataLen); at = 0; }
            else return null;
            // Returns null rather than decoding past the source or above 4096 a side.
            if (src == null || at + dataLen > src.Length || w > 4096 || h > 4096) return null;
            Rgba8 o = new Rgba8(w, h);
            Buffer.BlockCopy(Bc.DecodeAny(tf.PixelFormat, src, at, w, h), 0, o.Px, 0, w * h * 4);
            return o;
        }

        // The smallest mip above 128px, tile by tile, the gutters cropped. A chunk the run-compressed codec (5 or 6) took apart
        // is refused: its words are not the body the mip offsets were laid out for.
        static Rgba8 VtThumb(ZenPackage z, VtData vt, Func<long, long, byte[]> bulk) {
            if (vt.NumMips == 0) return null;
            int level = 0;
            while (level + 1 < vt.NumMips && vt.Width >> level > 128 && vt.MipBase[level + 1] != uint.MaxValue) level++;
            foreach (VtChunk c in vt.Chunks) if (c.Codecs.Count > 0 && (c.Codecs[0].Key == 5
                                                                       || c.Codecs[0].Key == 6)) return null;
            string fmt = vt.Layers[0].PixelFormat;
            // Each stored tile carries a border on every side, so a tile of 128 with a border of 4
            // is decoded as a 136 by 136 block and only its inner 128 by 128 is copied.
            int tile = (int)vt.TileSize, border = (int)vt.TileBorder, blockSide = tile + 2 * border;
            int w = (int)Math.Max(1, vt.Width >> level), h = (int)Math.Max(1, vt.Height >> level);
            if (w > 4096 || h > 4096 || blockSide <= 0 || blockSide > 4096) return null;
            int perTile = Bc.BlockBytes(fmt, blockSide, blockSide);
            Rgba8 o = new Rgba8(w, h);
            var chunks = z.Bulk;
            for (int ty = 0; ty < Math.Max(1, (h + tile - 1) / tile); ty++)
                for (int tx = 0; tx < Math.Max(1, (w + tile - 1) / tile); tx++) {
                    int chunk; long at;
                    // One tile that cannot be located or read makes the whole thumb null rather
                    // than a thumb with blank tiles.
                    if (TextureNative.TileLocation(vt, level, tx, ty, 0, out chunk, out at) == false) return null;
                    long coff = chunks[vt.Chunks[chunk].BulkIndex].Offset + at;
                    byte[] src = bulk(coff, perTile);
                    if (src == null) return null;
                    byte[] px = Bc.DecodeAny(fmt, src, 0, blockSide, blockSide);
                    for (int y = 0; y < tile && ty * tile + y < h; y++)
                        for (int x = 0; x < tile && tx * tile + x < w; x++) {
                            int s = 4 * ((y + border) * blockSide + x + border), d = 4 * ((ty * tile + y) * w + tx * tile + x);
                            o.Px[d] = px[s]; o.Px[d + 1] = px[s + 1];
                            // BC5 stores only two channels, so the third is set to 0 rather than
                            // taken from the decoder.
                            o.Px[d + 2] = fmt == "PF_BC5" ? (byte)0 : px[s + 2];
                            // Alpha is forced opaque, so the grey blend in Gray never applies to a
                            // virtual texture's thumb.
                            o.Px[d + 3] = 255;
                        }
                }
            return o;
        }

        // What a donor's own textures compare against: the virtual textures by slot and the icons, each template once.
        public static List<KeyValuePair<string, Rgba8>> DonorThumbs(TemplateSet t) {
            List<KeyValuePair<string, Rgba8>> donor = new List<KeyValuePair<string, Rgba8>>();
            // A null set gives an empty list, so nothing is matched rather than an error.
            if (t == null) return donor;
            List<Template> span = new List<Template>(t.VtBySlot.Values);
            // Icons already among the VT slots are not added twice.
            foreach (Template x in new[] { t.Icon, t.IconMag, t.IconMuz, t.Pda }) if (x != null && span.Contains(x) == false) span.Add(x);
            foreach (Template x in span) {
                try {
                    Rgba8 th = Thumb(x.Export, Range(x.Bulk));
                    if (th != null) donor.Add(new KeyValuePair<string, Rgba8>(x.PackagePath, th));
                }
                // Read, not decodable: a formats array no pixel decoder knows, or a virtual texture the reader could not reach,
                // both leave this one undecided rather than wrong.
                catch (Exception e) when (e is ZmsException || e is NativeFormatException
                                           || e is ArgumentException || e is IndexOutOfRangeException
                                           || e is NotSupportedException) {
                    Log.Info("texture likeness: " + x.PackagePath + " not decoded: " + e.Message);
                }
            }
            return donor;
        }

        public static double[] Gray16(Rgba8 img) {
            return Gray(img, 16);
        }

        /// <summary>
        /// Same Pearson formula on grids already made; y must be at least as long as x, as two
        /// Gray16 results are.
        /// </summary>
        public static double Correlation(double[] x, double[] y) {
            double ma = 0, mb = 0;
            for (int i = 0; i < x.Length; i++) { ma += x[i]; mb += y[i]; }
            ma /= x.Length; mb /= y.Length;
            double num = 0, da = 0, db = 0;
            for (int i = 0; i < x.Length; i++) {
                num += (x[i] - ma) * (y[i] - mb);
                da += (x[i] - ma) * (x[i] - ma);
                db += (y[i] - mb) * (y[i] - mb);
            }
            if (da < 1e-6 || db < 1e-6) return 0;
            return num / Math.Sqrt(da * db);
        }

        /// <summary>
        /// Returns the key of the first offered source that matches any donor thumb, so the answer
        /// follows the order of sources; the donor's key is never returned.
        /// </summary>
        public static string Match(IEnumerable<KeyValuePair<string, Rgba8>> sources, List<KeyValuePair<string, Rgba8>> donor) {
            foreach (KeyValuePair<string, Rgba8> s in sources)
                foreach (KeyValuePair<string, Rgba8> d in donor)
                    if (Same(s.Value, d.Value)) return s.Key;
            return null;
        }
    }
}
