/*
 * Builds, caches and queries an index of shape signatures taken from the installed game's mesh
 * packages, then scores an imported scene against it. Walk opens each base container, parses each
 * wanted package once and hands each mesh LOD's positions, indices and sections to a visitor.
 * Build's visitor turns that geometry into whole, section and piece signatures through AddMesh.
 * Cached derives a key from the executable hash and container stamps, then loads the matching
 * cache file or builds and saves a fresh index. Check splits a scene into units, looks up each
 * unit's signature in a lazily built triangle-count table, and sums matched triangles per game
 * package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// The installed game's weapon meshes, for the Check screen. Each static and skeletal
    /// mesh LOD under the wanted roots is stored as shape signatures: whole, per section
    /// and per piece, together with texture signatures. The index is built once per game
    /// version, saved, and read again only when the set of base containers changes.
    /// </summary>
    public sealed class ShapeIndex
    {
        /// <summary>
        /// Written as the first field of the saved header and also mixed into KeyOf's fingerprint,
        /// so changing it both changes the key and makes Load reject files written with the old
        /// value.
        /// </summary>
        public const string Format = "zms-meshsig-4";
        /// <summary>
        /// Prepended to every cache file name; Newest lists only files starting with this prefix,
        /// so other files in the same folder are ignored.
        /// </summary>
        public const string FilePrefix = "v3-";

        /// <summary>
        /// Package path prefixes that Wanted matches without regard to case; Walk reads only
        /// packages under one of them.
        /// </summary>
        public static readonly string[] Roots =
        {
            "/Game/_Stalker_2/weapons/", "/Game/_STALKER2/SkeletalMeshes/weapons/",
            "/Game/_DLC1/Weapons/", "/Game/GameLite/DLCGameData/"
        };

        /// <summary>
        /// The 16-character fingerprint from KeyOf when built through Cached, or the key read back
        /// from the file header by Load.
        /// </summary>
        public string Key;
        /// <summary>
        /// Appended through Add, which also drops the byTris table; Load fills this list directly
        /// on a fresh index, whose table is still unset.
        /// </summary>
        public readonly List<ShapeSig> Entries = new List<ShapeSig>();
        public readonly List<TexSig> Textures = new List<TexSig>();
        /// <summary>
        /// Read counts parsed packages, Skipped counts containers or packages that failed to open
        /// or decode, and Meshes counts mesh LODs with kept triangles; all three are stored in the
        /// saved header.
        /// </summary>
        public int Read, Skipped, Meshes;
        /// <summary>
        /// Set only by Newest, and copied into every LikenessResult by Check.
        /// </summary>
        public bool Saved;

        public static bool Wanted(string package)
        {
            // Null is never wanted; for example "/game/_dlc1/weapons/x" still matches because the
            // comparison ignores case.
            if (package == null) return false;
            foreach (string r in Roots)
                if (package.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// What identifies the installed game version: the executable's hash and, for each
        /// base container, its size and write time. A patch changes one of these, so the
        /// stale index stops applying, and the next Check build reads the game again.
        /// </summary>
        public static string KeyOf(string gameRoot, string exeSha256)
        {
            // The fingerprint starts with the format and the lower-cased executable hash, or
            // "none" when there is no hash, then adds one line per base container.
            StringBuilder fp = new StringBuilder(Format).Append('\n').Append((exeSha256 ?? "none").ToLowerInvariant()).Append('\n');
            foreach (string c in TemplateLocator.BaseContainers(gameRoot ?? ""))
            {
                // The container's parent folder name is included, so equally named containers in
                // different folders give different lines.
                fp.Append(Path.GetFileName(Path.GetDirectoryName(c))).Append('/').Append(Path.GetFileName(c));
                // Both the container and its .ucas sibling add their size and UTC write ticks; a
                // missing file adds "-", so its later appearance changes the key.
                foreach (string p in new[] { c, Path.ChangeExtension(c, ".ucas") })
                {
                    FileInfo f = new FileInfo(p);
                    fp.Append('|').Append(f.Exists ? f.Length.ToString(CultureInfo.InvariantCulture) + "@" + f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) : "-");
                }
                fp.Append('\n');
            }
            // The UTF-8 text without a byte-order mark is hashed, and the first 16 characters of
            // the hex string become the key and part of the cache file name.
            return Hex.Sha256(new UTF8Encoding(false).GetBytes(fp.ToString())).Substring(0, 16);
        }

        public static string CacheFile(string dataRoot, string key)
        {
            // For example, key "abc" under data root "D" gives D/cache/meshsig/v3-abc.bin, inside
            // the folder Newest scans.
            return Path.Combine(dataRoot, "cache", "meshsig", FilePrefix + key + ".bin");
        }

        /// <summary>
        /// Clearing byTris makes ByTris rebuild its table on the next Find, so a signature added
        /// after a lookup is still found.
        /// </summary>
        public void Add(ShapeSig s)
        {
            Entries.Add(s);
            byTris = null;
        }

        /// <summary>
        /// Adds up to three kinds of signature for one LOD: the whole mesh, one per section when
        /// there are at least two sections, and one per connected piece of 64 or more triangles.
        /// Parts are tagged like "lod0", "lod0.sec1" and "lod0.piece3".
        /// </summary>
        public void AddMesh(string package, string tag, ShapeMesh m, IList<KeyValuePair<int, int>> sections)
        {
            // A mesh with no kept triangles adds nothing and is not counted in Meshes.
            if (m.Kept == 0) return;
            Meshes++;
            List<int> all = m.All();
            ShapeSig whole = m.Sig(all);
            whole.Package = package; whole.Part = tag;
            Add(whole);
            if (sections != null && sections.Count > 1)
            {
                for (int si = 0; si < sections.Count; si++)
                {
                    // Sections are (first triangle, triangle count) pairs. The start is clamped at
                    // zero and the count to the triangles left, so first 90 and count 20 in a
                    // 100-triangle mesh covers 10 triangles, and a section starting at 100 is
                    // skipped.
                    int t0 = Math.Max(0, sections[si].Key), tn = Math.Min(sections[si].Value, m.Tris - t0);
                    if (tn <= 0) continue;
                    ShapeSig g = m.Sig(ShapeMesh.Range(t0, tn));
                    g.Package = package; g.Part = tag + ".sec" + si.ToString(CultureInfo.InvariantCulture);
                    Add(g);
                }
            }
            List<List<int>> pieces = m.Pieces(all);
            for (int i = 0; i < pieces.Count; i++)
            {
                // Pieces under 64 triangles are left out of the index, though they keep their
                // number in the piece list.
                if (pieces[i].Count < 64) continue;
                ShapeSig p = m.Sig(pieces[i]);
                p.Package = package;
                p.Part = tag + ".piece" + i.ToString(CultureInfo.InvariantCulture);
                p.Piece = true;
                Add(p);
            }
        }

        /// <summary>
        /// Reads the first three 32-bit floats of each of count rows spaced stride bytes apart into
        /// a flat x,y,z array; with a larger stride, the rest of each row is skipped.
        /// </summary>
        static float[] Floats(byte[] data, int stride, int count)
        {
            float[] p = new float[count * 3];
            for (int i = 0; i < count; i++)
                for (int j = 0; j < 3; j++) p[3 * i + j] = BitConverter.ToSingle(data, stride * i + 4 * j);
            return p;
        }

        /// <summary>
        /// Receives one LOD: positions as flat x,y,z floats, triangle indices, vertex count, and
        /// sections as (first triangle, triangle count) pairs.
        /// </summary>
        public delegate void MeshVisit(string package, string tag, float[] xyz, List<int> indices, int vertexCount, List<KeyValuePair<int, int>> sections);

        static void VisitStatic(ZenPackage z, int ei, SchemaSet s, string pkg, MeshVisit visit)
        {
            int memberSize;
            StaticMeshNative mn = StaticMeshAsset.Read(z, ei, s, out memberSize);
            // A static mesh without render data yields no LODs.
            if (mn.Render == null) return;
            for (int l = 0; l < mn.Render.Lods.Count; l++)
            {
                SmLod lod = mn.Render.Lods[l];
                SmBuffers b = lod.Buffers;
                // A LOD is visited only if its positions are 12-byte rows and the data holds at
                // least 12 bytes per counted vertex; a rejected LOD does not stop later LODs from
                // being tried.
                if (b == null || b.Pos == null || b.Ib == null || b.Pos.Elem != 12 || b.Pos.Data == null || b.Pos.Data.Length < 12L * b.Pos.Count) continue;
                List<KeyValuePair<int, int>> secs = new List<KeyValuePair<int, int>>();
                // Section starts are index offsets, divided by 3 to give triangle numbers; for
                // example, First 300 becomes triangle 100.
                foreach (SmSection sec in lod.Sections) secs.Add(new KeyValuePair<int, int>(sec.First / 3, sec.Tris));
                visit.Invoke(pkg, "lod" + l.ToString(CultureInfo.InvariantCulture), Floats(b.Pos.Data, 12, b.Pos.Count), b.Ib.Indices(), b.Pos.Count, secs);
            }
        }

        static void VisitSkeletal(ZenPackage z, int ei, SchemaSet s, string pkg, MeshVisit visit)
        {
            int memberSize;
            SkeletalMeshNative sk = SkeletalMeshAsset.Read(z, ei, s, out memberSize);
            for (int l = 0; l < sk.Lods.Count; l++)
            {
                SkLod lod = sk.Lods[l];
                SkStreamed d = lod.Data;
                if (d == null || d.Pos == null || d.Indices == null || d.Pos.Data == null || d.Indices.Data == null) continue;
                // Rows narrower than 12 bytes are read as 12, and the vertex count is the number
                // of whole rows the buffer holds.
                int row = d.Pos.Elem >= 12 ? d.Pos.Elem : 12;
                int count = d.Pos.Data.Length / row;
                // The index width comes from the buffer's element size when that is 2 or 4,
                // otherwise from IdxSize; any other width skips the LOD.
                int w = d.Indices.Elem == 2 || d.Indices.Elem == 4 ? d.Indices.Elem : d.IdxSize;
                if (w != 2 && w != 4) continue;
                List<int> idx = new List<int>(d.Indices.Data.Length / w);
                // Only whole indices of w bytes are read, so a trailing partial index is dropped.
                for (int off = 0; off + w <= d.Indices.Data.Length; off += w)
                    idx.Add(w == 4 ? (int)BitConverter.ToUInt32(d.Indices.Data, off) : BitConverter.ToUInt16(d.Indices.Data, off));
                List<KeyValuePair<int, int>> secs = new List<KeyValuePair<int, int>>();
                // BaseIndex is an unsigned index offset divided by 3 into a triangle number, and
                // triangle counts above int.MaxValue are capped before the cast; a null section
                // list adds no sections.
                foreach (SkSection sec in lod.Sections ?? new List<SkSection>()) secs.Add(new KeyValuePair<int, int>((int)(sec.BaseIndex / 3u), (int)Math.Min((uint)int.MaxValue, sec.Tris)));
                visit.Invoke(pkg, "sk" + l.ToString(CultureInfo.InvariantCulture), Floats(d.Pos.Data, row, count), idx, count, secs);
            }
        }

        public static ShapeIndex Build(string gameRoot, DecoderSet decoders, SchemaSet s, string key, CancellationToken ct)
        {
            // Each LOD Walk reports goes through ShapeMesh.Of and AddMesh, while textures and the
            // Read and Skipped counters are added by Walk itself.
            ShapeIndex idx = new ShapeIndex { Key = key };
            Walk(gameRoot, decoders, s, idx, (pkg, tag, xyz, ib, nv, secs) => idx.AddMesh(pkg, tag, ShapeMesh.Of(xyz, ib, nv), secs), ct);
            return idx;
        }

        // Walks each base container's wanted packages once and delivers every mesh LOD's
        // geometry to the visitor; a package without a mesh may add a texture signature.
        public static void Walk(string gameRoot, DecoderSet decoders, SchemaSet s, ShapeIndex idx, MeshVisit visit, CancellationToken ct)
        {
            // Package names already visited, compared without regard to case, so a package found
            // in several containers is read only from the first.
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string c in TemplateLocator.BaseContainers(gameRoot))
            {
                ct.ThrowIfCancellationRequested();
                IoStoreReader reader;
                // A container that fails to open, or whose path table fails to load, counts once
                // in Skipped, and the walk moves on to the next container.
                try { reader = IoStoreReader.Open(c, decoders); }
                catch (ZmsException) { idx.Skipped++; continue; }
                using (reader)
                {
                    // The value is discarded; reading Paths here lets a ZmsException surface
                    // inside this catch before the file loop starts.
                    try { _ = reader.Paths; }
                    catch (ZmsException) { idx.Skipped++; continue; }
                    foreach (KeyValuePair<string, int> f in reader.Files)
                    {
                        // Mount plus file path gives the package name; files outside Roots or
                        // already seen are passed over before any chunk is read.
                        string pkg = MeshSigIndex.PackageOf(reader.Mount + f.Key);
                        if (!Wanted(pkg) || !done.Add(pkg)) continue;
                        ct.ThrowIfCancellationRequested();
                        int chunk;
                        // The chunk id is derived from the hashed package id; a package with no
                        // such chunk is passed over without counting in Skipped.
                        if (!reader.TryFind(ZenHash.ChunkId(ZenHash.PackageId(pkg), 0, 1), out chunk)) continue;
                        try
                        {
                            byte[] data = reader.Read(chunk);
                            ZenPackage z = ZenPackage.Parse(data);
                            idx.Read++;
                            // A static mesh export is taken before a skeletal one; only packages
                            // with neither are offered to TextureOf.
                            int ei = z.FindExportByClass(ClassIds.StaticMesh);
                            // The name parsed from the package is preferred, and the path-derived
                            // name is the fallback when that is null.
                            if (ei >= 0) { VisitStatic(z, ei, s, z.PackageName ?? pkg, visit); continue; }
                            int si = z.FindExportByClass(ClassIds.SkeletalMesh);
                            if (si >= 0) { VisitSkeletal(z, si, s, z.PackageName ?? pkg, visit); continue; }
                            TexSig t = MeshSigIndex.TextureOf(reader, pkg, data);
                            if (t != null) idx.Textures.Add(t);
                        }
                        catch (Exception e) when (e is ZmsException || e is NativeFormatException || e is ArgumentException || e is IndexOutOfRangeException
                            || e is SchemaParseException || e is OverflowException || e is NotSupportedException || e is InvalidDataException)
                        {
                            idx.Skipped++;
                        }
                    }
                }
            }
        }

        static string Num(double v)
        {
            // Uses the round-trip format, so double.Parse in Load restores the same value.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes tab-separated text: a header with format, key, Meshes, Read and Skipped; one P
        /// line per distinct package; one S line per entry; then each texture's own line. The text
        /// is deflated and written to a .tmp file, which then takes the place of the target.
        /// </summary>
        public void Save(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            StringBuilder sb = new StringBuilder();
            sb.Append(Format).Append('\t').Append(Key ?? "").Append('\t').Append(Meshes.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(Read.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(Skipped.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Packages are numbered in order of first use, so each S line stores a number instead
            // of the path; a null package is stored as the empty string.
            Dictionary<string, int> packages = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ShapeSig e in Entries)
            {
                string p = e.Package ?? "";
                if (packages.ContainsKey(p)) continue;
                packages[p] = packages.Count;
                sb.Append("P\t").Append((packages.Count - 1).ToString(CultureInfo.InvariantCulture)).Append('\t').Append(p).Append('\n');
            }
            foreach (ShapeSig e in Entries)
            {
                sb.Append("S\t").Append(e.Tris.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Points.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(Num(e.R2)).Append('\t').Append(Num(e.R3)).Append('\t').Append(Num(e.Size))
                    .Append('\t').Append(packages[e.Package ?? ""].ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Part ?? "")
                    .Append('\t').Append(e.Piece ? "1" : "0").Append('\n');
            }
            foreach (TexSig t in Textures) sb.Append(t.Line()).Append('\n');
            byte[] data = new UTF8Encoding(false).GetBytes(sb.ToString());
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable, and disposing the deflate stream first flushes its
                // last block before ToArray copies the bytes.
                using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(data, 0, data.Length);
                string tmp = file + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
        }

        /// <summary>
        /// Returns null for a missing file, a header of fewer than five fields, a different format,
        /// or, when key is given, a different key; a null key accepts any key, which Newest relies
        /// on.
        /// </summary>
        public static ShapeIndex Load(string file, string key)
        {
            if (!File.Exists(file)) return null;
            try
            {
                string text;
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(ds, Encoding.UTF8))
                    text = sr.ReadToEnd();
                string[] lines = text.Split('\n');
                string[] head = lines[0].Split('\t');
                if (head.Length < 5 || head[0] != Format || (key != null && head[1] != key)) return null;
                ShapeIndex idx = new ShapeIndex
                {
                    Key = head[1],
                    Meshes = int.Parse(head[2], CultureInfo.InvariantCulture),
                    Read = int.Parse(head[3], CultureInfo.InvariantCulture),
                    Skipped = int.Parse(head[4], CultureInfo.InvariantCulture)
                };
                Dictionary<int, string> packages = new Dictionary<int, string>();
                // Lines with an unknown tag or the wrong field count are passed over, but an S
                // line whose package number no earlier P line declared rejects the whole file.
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.Length == 0) continue;
                    string[] f = line.Split('\t');
                    if (f[0] == "P" && f.Length == 3)
                        packages[int.Parse(f[1], CultureInfo.InvariantCulture)] = f[2];
                    else if (f[0] == "S" && f.Length == 9)
                    {
                        string pkg;
                        if (!packages.TryGetValue(int.Parse(f[6], CultureInfo.InvariantCulture), out pkg)) return null;
                        idx.Entries.Add(new ShapeSig
                        {
                            Tris = int.Parse(f[1], CultureInfo.InvariantCulture),
                            Points = int.Parse(f[2], CultureInfo.InvariantCulture),
                            R2 = double.Parse(f[3], CultureInfo.InvariantCulture),
                            R3 = double.Parse(f[4], CultureInfo.InvariantCulture),
                            Size = double.Parse(f[5], CultureInfo.InvariantCulture),
                            Package = pkg,
                            Part = f[7],
                            Piece = f[8] == "1"
                        });
                    }
                    else if (f[0] == "T")
                    {
                        TexSig t = TexSig.Parse(line);
                        if (t != null) idx.Textures.Add(t);
                    }
                }
                return idx;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException || e is OverflowException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static ShapeIndex Newest(string dataRoot)
        {
            // A null data root still gives a path for Combine, but it returns null right after.
            string dir = Path.Combine(dataRoot ?? "", "cache", "meshsig");
            if (dataRoot == null || !Directory.Exists(dir)) return null;
            List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(dir).GetFiles(FilePrefix + "*.bin"));
            // Newest write time first, so the most recently saved index that loads is chosen,
            // whatever its key.
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            foreach (FileInfo f in files)
            {
                ShapeIndex idx = Load(f.FullName, null);
                // A file that loads but holds no entries is passed over like a broken one.
                if (idx != null && idx.Entries.Count > 0)
                {
                    idx.Saved = true;
                    return idx;
                }
            }
            return null;
        }

        public static ShapeIndex Cached(string dataRoot, string gameRoot, string exeSha256, DecoderSet decoders, SchemaSet s, CancellationToken ct)
        {
            // The key ties the cache file to the current executable and containers; an index that
            // loads but holds no entries is logged and rebuilt.
            string key = KeyOf(gameRoot, exeSha256);
            string file = CacheFile(dataRoot, key);
            ShapeIndex idx = Load(file, key);
            if (idx != null && idx.Entries.Count > 0) return idx;
            if (idx != null) Log.Info("game shape index " + key + " holds no meshes; Studio reads the game again");
            Stopwatch sw = Stopwatch.StartNew();
            idx = Build(gameRoot, decoders, s, key, ct);
            Log.Info("game shape index " + key + ": " + idx.Entries.Count.ToString() + " shape(s) of " + idx.Meshes.ToString() + " mesh LOD(s) and "
                + idx.Textures.Count.ToString() + " texture(s) from " + idx.Read.ToString() + " package(s), " + idx.Skipped.ToString() + " skipped, "
                + sw.ElapsedMilliseconds.ToString() + " ms");
            // A freshly built index with no entries is neither saved nor returned, so the caller
            // gets null.
            if (idx.Entries.Count == 0)
            {
                Log.Warn("game shape index " + key + " holds no meshes; it is not saved and not used");
                return null;
            }
            // Only I/O and access failures are caught; after logging them, the built index is
            // still returned unsaved.
            try { idx.Save(file); }
            catch (IOException e) { Log.Warn("game shape index not saved: " + e.Message); }
            catch (UnauthorizedAccessException e) { Log.Warn("game shape index not saved: " + e.Message); }
            return idx;
        }

        /// <summary>
        /// One candidate region of the imported scene: its triangles, its node and, for pieces, its
        /// number in the node's or the whole model's piece list; Sig is filled when the unit is
        /// matched.
        /// </summary>
        sealed class Unit
        {
            public string Kind;          // whole | node | material | piece
            public string Node;
            public List<int> Tris;
            public ShapeSig Sig;
            public int Piece = -1;
        }

        /// <summary>
        /// Tally for one game package: All holds every scene triangle in any matching unit, Strong
        /// only those in strongly matching units, and Best and Game the unit and game signature
        /// reported.
        /// </summary>
        sealed class Agg
        {
            public Unit Best;
            public bool BestStrong;
            public ShapeSig Game;
            public bool Thin;
            public readonly HashSet<int> Strong = new HashSet<int>();
            public readonly HashSet<int> All = new HashSet<int>();
        }

        Dictionary<int, List<ShapeSig>> byTris;
        /// <summary>
        /// Groups entries by triangle count on first use and keeps the table until Add clears it;
        /// entries under 12 triangles are left out, matching Find's cutoff.
        /// </summary>
        Dictionary<int, List<ShapeSig>> ByTris()
        {
            if (byTris != null) return byTris;
            Dictionary<int, List<ShapeSig>> d = new Dictionary<int, List<ShapeSig>>();
            foreach (ShapeSig e in Entries)
            {
                if (e.Tris < 12) continue;
                List<ShapeSig> list; if (!d.TryGetValue(e.Tris, out list)) d[e.Tris] = list = new List<ShapeSig>();
                list.Add(e);
            }
            return byTris = d;
        }

        /// <summary>
        /// Only entries with exactly the same triangle count are compared with ShapeSigs.Same; a
        /// signature under 12 triangles gets an empty list.
        /// </summary>
        public List<ShapeSig> Find(ShapeSig own)
        {
            List<ShapeSig> r = new List<ShapeSig>();
            if (own.Tris < 12) return r;
            List<ShapeSig> list; if (!ByTris().TryGetValue(own.Tris, out list)) return r;
            foreach (ShapeSig c in list) if (ShapeSigs.Same(own, c)) r.Add(c);
            return r;
        }

        // The whole model, each node, each node's material groups and each loose piece are
        // matched against the index; the matched triangles are summed per game package.
        public LikenessResult Check(Scene scene)
        {
            LikenessResult r = new LikenessResult { Check = "v3" };
            r.SavedIndex = Saved;
            List<string> node = new List<string>();
            List<int> mat = new List<int>();
            // node and mat give, for each scene triangle in order, its node path (the chain joined
            // with "/") and its material, and are indexed by the same triangle numbers as m.
            foreach (ScenePrim pr in scene.Prims)
            {
                string full = string.Join("/", pr.Chain ?? new string[0]);
                for (int k = 0; k < pr.Tris.Count; k++) { node.Add(full); mat.Add(pr.Material); }
            }
            ShapeMesh m = ShapeMesh.FromScene(scene);
            List<int> all = m.All();
            // The whole scene's signature key is reported even when no unit matches.
            r.ModelSig = m.Sig(all).Key();

            Dictionary<string, List<int>> byNode = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            List<string> nodes = new List<string>();
            for (int i = 0; i < m.Tris; i++)
            {
                // Triangles for which Counts is false join no node list, so they appear only in
                // the whole-model unit and whole-model pieces.
                if (!m.Counts(i)) continue;
                List<int> list; if (!byNode.TryGetValue(node[i], out list)) { byNode[node[i]] = list = new List<int>(); nodes.Add(node[i]); }
                list.Add(i);
            }
            List<Unit> units = new List<Unit>();
            HashSet<string> parents = new HashSet<string>(StringComparer.Ordinal);
            // The whole model is a unit only when there are two or more nodes; with one node, the
            // node unit already covers it.
            if (nodes.Count > 1) units.Add(new Unit { Kind = "whole", Tris = all });
            foreach (string nd in nodes)
            {
                List<int> sub = byNode[nd];
                units.Add(new Unit { Kind = "node", Node = nd, Tris = sub });
                var mg = new Dictionary<int, List<int>>(); var order = new List<int>();
                foreach (int ti in sub) { List<int> l; if (!mg.TryGetValue(mat[ti], out l)) { mg[mat[ti]] = l = new List<int>(); order.Add(mat[ti]); } l.Add(ti); }
                // Material groups are added only when a node uses at least two materials, in order
                // of first appearance.
                if (order.Count > 1) foreach (int mg2 in order) units.Add(new Unit { Kind = "material", Node = nd, Tris = mg[mg2] });
                List<List<int>> np = m.Pieces(sub);
                // Keyed by first triangle and size, so a piece of the whole model that is
                // already a node's piece is not added a second time.
                foreach (List<int> p in np) parents.Add(p[0].ToString(CultureInfo.InvariantCulture) + ":" + p.Count.ToString(CultureInfo.InvariantCulture));
                // A node's pieces become units only if the node splits; a single piece equal to
                // the node would repeat the node unit. Pieces under 12 triangles are dropped.
                if (np.Count != 1 || np[0].Count != sub.Count)
                {
                    for (int pi = 0; pi < np.Count; pi++) if (np[pi].Count >= 12) units.Add(new Unit { Kind = "piece", Node = nd, Piece = pi, Tris = np[pi] });
                }
            }
            // Pieces of the whole model are added only for multi-node scenes, and only those not
            // already listed as a node's piece.
            if (nodes.Count > 1)
            {
                List<List<int>> wp = m.Pieces(all);
                for (int pi = 0; pi < wp.Count; pi++)
                    if (wp[pi].Count >= 12 && !parents.Contains(wp[pi][0].ToString(CultureInfo.InvariantCulture) + ":" + wp[pi].Count.ToString(CultureInfo.InvariantCulture)))
                        units.Add(new Unit { Kind = "piece", Piece = pi, Tris = wp[pi] });
            }
            r.Units = units.Count;

            Dictionary<string, Agg> agg = new Dictionary<string, Agg>(StringComparer.OrdinalIgnoreCase);
            List<string> packageOrder = new List<string>();
            foreach (Unit u in units)
            {
                // A unit under 12 triangles could never match, since Find returns nothing below
                // that size.
                if (u.Tris.Count < 12) continue;
                u.Sig = m.Sig(u.Tris);
                foreach (ShapeSig k in Find(u.Sig))
                {
                    string pk = k.Package ?? "";
                    Agg a; if (!agg.TryGetValue(pk, out a)) { a = new Agg(); agg[pk] = a; packageOrder.Add(pk); }
                    bool strong = LikenessPolicy.Strong(u.Sig, k);
                    // Triangles go into sets, so a triangle covered by the whole model, its node
                    // and a piece counts once per package.
                    foreach (int t in u.Tris) { a.All.Add(t); if (strong) a.Strong.Add(t); }
                    a.Thin |= LikenessPolicy.Loose(u.Sig, k);
                    // A strong match beats a weak one, then the unit with more triangles wins, and
                    // ties keep the earlier unit; for example, a 40-triangle strong piece replaces
                    // a 500-triangle weak node.
                    if (a.Best == null || (strong && !a.BestStrong) || (strong == a.BestStrong && u.Tris.Count > a.Best.Tris.Count))
                    { a.BestStrong = strong; a.Best = u; a.Game = k; }
                }
            }
            foreach (string pk in packageOrder)
            {
                Agg a = agg[pk];
                // Tier judges the distinct strong and total triangle counts; null means the
                // package is not reported.
                string tier = LikenessPolicy.Tier(a.Strong.Count, a.All.Count);
                if (tier != null)
                    r.Hits.Add(new LikenessHit
                    {
                        Tier = tier,
                        Package = pk,
                        GamePart = a.Game.Part,
                        Kind = a.Best.Kind,
                        Node = a.Best.Node,
                        Piece = a.Best.Piece,
                        Tris = tier == "block" ? a.Strong.Count : a.All.Count,
                        Thin = a.Thin
                    });
            }
            // Block hits come first; within each group, hits are sorted by descending triangle
            // count.
            r.Hits.Sort((x, y) =>
            {
                int c = (x.Tier == "block" ? 0 : 1).CompareTo(y.Tier == "block" ? 0 : 1); if (c != 0) return c;
                return y.Tris.CompareTo(x.Tris);
            });
            return r;
        }
    }
}
