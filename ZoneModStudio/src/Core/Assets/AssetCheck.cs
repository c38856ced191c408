/*
 * Validates a set of generated game packages, and the IoStore container they were written to,
 * against numbered rules AC01–AC22, recording each pass, failure or warning in an
 * AssetCheckReport. Packages sends every AssetOut through CheckOne. CheckOne parses the package
 * data, checks the path, the name and import hashes, and whether each import resolves, then
 * dispatches on the main export's class to the mesh, texture or material-instance checks. Mesh
 * checks add their triangle counts into a running total that Packages judges once at the end.
 * Model compares mesh vertices with expected source points, Container re-reads a written .utoc,
 * and Collisions compares ids with a scan of existing content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// Stateless: every check takes its inputs as arguments and writes only to the report it is
    /// given, so calls can be made in any order.
    /// </summary>
    public static class AssetCheck
    {
        /// <summary>
        /// Requires the "/Game/" prefix and at least two more characters, with no trailing slash,
        /// so "/Game/A" and "/Game/Foo/" fail while "/Game/AB" passes; doubled slashes still match
        /// here and are rejected separately in CheckOne.
        /// </summary>
        private static readonly Regex PathRule = new Regex(
            "^/Game/[A-Za-z0-9_][A-Za-z0-9_/]*[A-Za-z0-9_]$");

        /// <summary>
        /// The triangle total is threaded by ref through every CheckOne call. The limit gives a
        /// pass or fail, and the warning fires only between the two thresholds. For example, with
        /// warn 10000 and limit 15000, a total of 12000 passes with a warning, and 16000 simply
        /// fails.
        /// </summary>
        public static AssetCheckReport Packages(PackageSet set, CheckContext ctx)
        {
            AssetCheckReport rep = new AssetCheckReport();
            int fpTris = 0;
            foreach (AssetOut o in set.Packages) CheckOne(set, o, ctx, rep, ref fpTris);
            rep.Add("AC22", fpTris <= ctx.TriangleLimit, null, "first-person triangles " + fpTris + " (limit " + ctx.TriangleLimit + ")");
            if (fpTris > ctx.TriangleWarn && fpTris <= ctx.TriangleLimit)
                rep.Warn("AC22", null, "first-person triangles above " + ctx.TriangleWarn);
            return rep;
        }

        /// <summary>
        /// Returns a label for the main export's class and hands the export index back through
        /// main; "unknown" means no main export, and "other" means a class none of the later checks
        /// handle.
        /// </summary>
        private static string Kind(ZenPackage z, out int main)
        {
            main = z.MainExport();
            if (main < 0) return "unknown";
            ulong cls = z.Export(main).ClassId;
            if (cls == ClassIds.StaticMesh) return "static";
            if (cls == ClassIds.SkeletalMesh) return "skeletal";
            if (cls == ClassIds.Mic) return "mic";
            if (cls == ClassIds.Texture2D) return "texture";
            return "other";
        }

        /// <summary>
        /// A parse failure is recorded as a single AC06 failure and ends this package's checks,
        /// since everything after this needs the parsed package.
        /// </summary>
        private static void CheckOne(PackageSet set, AssetOut o, CheckContext ctx, AssetCheckReport rep, ref int fpTris)
        {
            string pkg = o.Package;
            ZenPackage z;
            try { z = ZenPackage.Parse(o.Export); }
            catch (ZmsException ex) { rep.Add("AC06", false, pkg, "package does not parse: " + ex.Message); return; }

            // The path must be at most 120 characters, ASCII only, match PathRule, and contain no
            // "//".
            rep.Add("AC22", pkg.Length <= 120 && ZenHash.IsAscii(pkg) && PathRule.IsMatch(pkg) && pkg.IndexOf("//", StringComparison.Ordinal) < 0,
                pkg, "package path rules");
            rep.Add("AC06", z.PackageName == pkg, pkg, "package name " + z.PackageName);
            rep.Add("AC06", z.NameHashesOk(), pkg, "name batch hashes");
            rep.Add("AC07", z.ImportedHashesOk(), pkg, "imported package name hashes");
            List<ulong> ids = z.ImportedPackageIds;
            bool sorted = true;
            // Non-decreasing order is enough, so repeated ids do not fail this check.
            for (int i = 1; i < ids.Count; i++) if (ids[i] < ids[i - 1]) sorted = false;
            rep.Add("AC07", sorted, pkg, "imported packages sorted by id");
            // Both lists are sorted copies, so only their contents are compared, duplicates
            // included; a package with no store entry is compared against an empty list.
            List<ulong> storeImports = new List<ulong>(ids); storeImports.Sort();
            List<ulong> entryImports = new List<ulong>(o.Entry == null ? new List<ulong>() : o.Entry.Imports);
            entryImports.Sort();
            rep.Add("AC07", SameList(storeImports, entryImports), pkg, "store entry imports == package imports");

            List<ulong> imports = z.Imports, hashes = z.ImportHashes;
            List<string> unresolved = new List<string>();
            // Entries equal to ulong.MaxValue are skipped. Package imports resolve if the set
            // contains the target or the context's game lookup reports that it exists. Ids whose
            // top two bits are 01 are checked against the global indices only when a global table
            // is supplied, and any other id is not checked.
            foreach (ulong eid in imports)
            {
                if (eid == ulong.MaxValue) continue;
                int pi, ei;
                if (z.ImportIsPackage(eid, out pi, out ei))
                {
                    // Indices outside the package-name or hash lists are reported by the id in hex
                    // instead of throwing.
                    if (pi >= z.ImportedPackageNames.Count || ei >= hashes.Count) { unresolved.Add("bad import " + eid.ToString("X16")); continue; }
                    string want = z.ImportedPackageNames[pi];
                    if (!(set.Contains(want) || (ctx.GamePackageExists != null && ctx.GamePackageExists(want)))) unresolved.Add(want);
                }
                else if ((eid >> 62) == 1 && ctx.Global != null && !ctx.Global.GlobalIndices.Contains(eid))
                    unresolved.Add("script " + eid.ToString("X16"));
            }
            rep.Add("AC08", unresolved.Count == 0, pkg, unresolved.Count == 0 ? "every import resolves" : "unresolved: " + string.Join(", ", unresolved));

            int main;
            string kind = Kind(z, out main);
            string leaf = ZenHash.ShortName(pkg);
            // The main export must exist, and its public export hash must equal ExportHash of the
            // package's short name.
            rep.Add("AC09", main >= 0, pkg, "main export named like the package");
            if (main >= 0)
                rep.Add("AC09", z.Export(main).PublicExportHash == ZenHash.ExportHash(leaf), pkg, "public export hash");
            rep.Add("AC11", z.EndsWithTag(), pkg, "package data ends with C1832A9E");

            bool hasSeparate = false;
            // Marks the package as having separate-file bulk when any entry has flag bit 0x100 set
            // and a non-zero size.
            foreach (BulkEntry b in z.Bulk) if ((b.Flags & 0x100u) != 0 && b.Size > 0) hasSeparate = true;

            // Every type-specific check needs the main export; the "other" kind gets no further
            // checks.
            if (main < 0) return;
            if (kind == "static" || kind == "skeletal")
            {
                // meshes carry no separate-file bulk
                rep.Add("AC10", !hasSeparate && o.Bulk == null, pkg, "no separate-file bulk and no .ubulk for meshes");
                if (kind == "static") CheckStatic(z, main, pkg, ctx, rep, set, ref fpTris);
                else CheckSkeletal(z, main, pkg, ctx, rep, set, ref fpTris);
            }
            else if (kind == "texture")
                CheckTexture(z, main, o, ctx, rep);
            else if (kind == "mic")
                CheckMic(z, pkg, ctx, rep, set);
        }

        /// <summary>
        /// Element-wise equality; callers sort both lists first.
        /// </summary>
        private static bool SameList(List<ulong> a, List<ulong> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Reads Count triples of 32-bit floats, 12 bytes per element, at offsets 12i, 12i+4 and
        /// 12i+8, and widens them to double.
        /// </summary>
        private static List<double[]> Floats3(BulkArray a)
        {
            List<double[]> v = new List<double[]>();
            for (int i = 0; i < a.Count; i++)
                v.Add(new double[] { BitConverter.ToSingle(a.Data, 12 * i), BitConverter.ToSingle(a.Data, 12 * i + 4), BitConverter.ToSingle(a.Data, 12 * i + 8) });
            return v;
        }

        /// <summary>
        /// Index range is checked first, and the method returns on failure, because the winding and
        /// bounds steps index pos with these values.
        /// </summary>
        private static void Geometry(string pkg, List<double[]> pos, List<int> idx, BulkArray tangents, double[] bounds, AssetCheckReport rep)
        {
            bool inRange = true;
            foreach (int x in idx) if (x < 0 || x >= pos.Count) inRange = false;
            rep.Add("AC12", inRange, pkg, "indices < vertex count");
            if (!inRange) return;
            int cw = 0;
            // For each complete triangle, g = (B−A)×(C−A) is compared with the stored normal of
            // its first vertex, and a negative dot product counts as clockwise; one or two
            // trailing indices are ignored. For example, A=(0,0,0), B=(1,0,0), C=(0,1,0) gives
            // g=(0,0,1), so a stored normal of (0,0,−1) counts that triangle.
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                double[] A = pos[idx[i]], B = pos[idx[i + 1]], C = pos[idx[i + 2]];
                double uX = B[0] - A[0], uY = B[1] - A[1], uZ = B[2] - A[2];
                double vX = C[0] - A[0], vY = C[1] - A[1], vZ = C[2] - A[2];
                double gX = uY * vZ - uZ * vY, gY = uZ * vX - uX * vZ, gZ = uX * vY - uY * vX;
                double[] n = MeshMath.StoredNormal(tangents.Data, tangents.Elem, idx[i]);
                if (gX * n[0] + gY * n[1] + gZ * n[2] < 0) cw++;
            }
            // Passes only if every triangle counted, since idx.Count / 3 is the number of complete
            // triangles.
            rep.Add("AC14", cw == idx.Count / 3, pkg, "winding clockwise against the stored normal " + cw + "/" + (idx.Count / 3));
            // Reads bounds[0..2] as the centre and bounds[3..5] as the per-axis extent, with a
            // 0.01 slack: with centre 0 and extent 5, x = 5.005 passes and x = 5.02 fails. The
            // negated comparison also fails NaN coordinates.
            bool inside = true;
            foreach (double[] q in pos)
                for (int a = 0; a < 3; a++)
                    if (!(Math.Abs(q[a] - bounds[a]) <= bounds[3 + a] + 0.01)) inside = false;
            rep.Add("AC14", inside, pkg, "all vertices inside stored bounds");
        }

        /// <summary>
        /// Checks a static mesh's single LOD, section totals, vertex limit and geometry, and adds
        /// its triangles to the running total unless the package path marks it as a world mesh.
        /// </summary>
        private static void CheckStatic(ZenPackage z, int main, string pkg, CheckContext ctx, AssetCheckReport rep, PackageSet set, ref int fpTris)
        {
            StaticMeshNative sm;
            try { int end; sm = StaticMeshAsset.Read(z, main, ctx.Schema, out end); }
            catch (ZmsException ex) { rep.Add("AC12", false, pkg, "static mesh parsed to the export end: " + ex.Message); return; }
            // A non-empty Tail means bytes were left over after parsing the export.
            rep.Add("AC12", sm.Tail.Length == 0, pkg, "static mesh parsed to the exact export end");
            rep.Add("AC12", sm.Render.Nanite.NumClusters == 0, pkg, "Nanite 0 clusters");
            rep.Add("AC12", sm.Render.Lods.Count == 1, pkg, "one LOD");
            SmBuffers L0 = sm.Lod0;
            // Without inline LOD0 buffers there is no geometry to check, so the method stops after
            // one failure.
            if (L0 == null) { rep.Add("AC12", false, pkg, "LOD0 inline buffers"); return; }
            List<int> idx = L0.Ib.Indices();
            int secTris = 0;
            uint maxSecV = 0;
            // Sums the triangles of every section and keeps the largest section MaxV; these must
            // match the index count and stay below the vertex count.
            foreach (SmSection se in sm.Render.Lods[0].Sections) { secTris += se.Tris; maxSecV = Math.Max(maxSecV, se.MaxV); }
            rep.Add("AC12", secTris * 3 == idx.Count, pkg, "section tris == indices/3");
            rep.Add("AC12", maxSecV < L0.Pos.Count, pkg, "section max vertex < vertex count");
            rep.Add("AC22", L0.Pos.Count <= ctx.VertexLimit, pkg, "vertices " + L0.Pos.Count);
            // Packages ending in "_World" or containing "_World_" are left out of the triangle
            // total.
            if (!pkg.EndsWith("_World", StringComparison.Ordinal) && pkg.IndexOf("_World_", StringComparison.Ordinal) < 0)
                fpTris += idx.Count / 3;
            Geometry(pkg, Floats3(L0.Pos), idx, L0.Tangents, sm.Render.Bounds, rep);
        }

        /// <summary>
        /// Checks a skeletal mesh: its layout, the one-bone skin weights, the skeleton against the
        /// donor, geometry, the material slot, the skeleton import and the dependency bundles.
        /// </summary>
        private static void CheckSkeletal(ZenPackage z, int main, string pkg, CheckContext ctx, AssetCheckReport rep, PackageSet set, ref int fpTris)
        {
            SkeletalMeshNative sk;
            try { int end; sk = SkeletalMeshAsset.Read(z, main, ctx.Schema, out end); }
            catch (ZmsException ex) { rep.Add("AC13", false, pkg, "skeletal mesh parsed to the export end: " + ex.Message); return; }
            rep.Add("AC13", sk.Tail.Length == 0, pkg, "skeletal mesh parsed to the exact export end");
            rep.Add("AC13", sk.Lods.Count == 1 && sk.FallbackLods.Count == 0, pkg, "1 LOD, 0 fallback LODs");
            SkLod lod = sk.Lods[0];
            SkStreamed d = lod.Data;
            if (d == null || lod.Sections == null || lod.Sections.Count != 1) { rep.Add("AC13", false, pkg, "one inline section"); return; }
            SkSection sec = lod.Sections[0];
            List<int> secMap = new List<int>();
            for (int i = 0; i + 1 < sec.BoneMap.Length; i += 2) secMap.Add(BitConverter.ToUInt16(sec.BoneMap, i));
            int inf = (int)d.SwMaxInf;
            int bad = 0;
            // Each vertex takes 2 × inf bytes, inf bone indices followed by inf weights. A vertex
            // is good only when its weights sum to 255 and the largest is 255, so with inf = 4,
            // [255,0,0,0] passes while [128,127,0,0] sums to 255 but fails.
            for (int v = 0; v < d.SwNumVerts; v++)
            {
                int at = v * 2 * inf; int sum = 0, mx = -1;
                for (int k = 0; k < inf; k++) { int w = d.SwData.Data[at + inf + k]; sum += w; mx = Math.Max(mx, w); }
                if (sum != 255 || mx != 255) bad++;
            }
            rep.Add("AC13", bad == 0, pkg, "every influence one bone at 255 (" + bad + " bad)");
            // Runs only when a donor skeleton is supplied. Bone count, each bone's name and
            // parent, and all 10 pose values per bone must equal the donor's exactly, and the loop
            // stops at the first mismatch.
            if (ctx.Templates != null && ctx.Templates.Skeleton != null)
            {
                SkeletonInfo sk0 = ctx.Templates.Skeleton;
                bool same = sk.Skeleton.Bones.Count == sk0.Bones.Count;
                for (int b = 0; same && b < sk0.Bones.Count; b++)
                {
                    SkBone bn = sk.Skeleton.Bones[b];
                    if (z.FName(bn.NameIndex, bn.NameNumber) != sk0.Bones[b] || bn.Parent != sk0.Parents[b]) same = false;
                    for (int c = 0; same && c < 10; c++) if (sk.Skeleton.Pose[b][c] != sk0.Pose[b][c]) same = false;
                }
                rep.Add("AC13", same, pkg, "bone names, parents and reference pose == donor");
            }
            List<int> idx = new List<int>();
            // Elem decides the index width: 2 reads 16-bit indices, and any other value reads
            // 32-bit ones.
            for (int i = 0; i < d.Indices.Count; i++) idx.Add(d.Indices.Elem == 2 ? (int)BitConverter.ToUInt16(d.Indices.Data, 2 * i) : (int)BitConverter.ToUInt32(d.Indices.Data, 4 * i));
            // Unlike static meshes, every skeletal mesh adds to the triangle total whatever its
            // name.
            fpTris += idx.Count / 3;
            rep.Add("AC22", d.Pos.Count <= ctx.VertexLimit, pkg, "vertices " + d.Pos.Count);
            Geometry(pkg, Floats3(d.Pos), idx, d.Tangents, sk.Bounds, rep);

            // The slot-0 material counts as the package's own only when the set contains its
            // package, and the check passes only if that package is also a material instance.
            string matPkg = SkeletalMeshAsset.MaterialPackage(z, sk, 0);
            AssetOut matOut = matPkg == null ? null : set.Get(matPkg);
            bool ownMic = matOut != null;
            rep.Add("AC20", ownMic && KindOfOut(matOut) == "mic", pkg, ownMic ? "material slot 0 imports the own material instance " + ZenHash.ShortName(matPkg)
                : "material slot 0 imports no own material instance: " + (matPkg == null ? "not an import" : matPkg));
            // A negative Mat encodes an import index as −Mat−1, so −3 selects import 2; anything
            // else gives −1.
            int matSlot = sk.Materials.Count > 0 && sk.Materials[0].Mat < 0 ? -sk.Materials[0].Mat - 1 : -1;
            int skelImport = SkeletalMeshAsset.SkeletonImport(z, main, ctx.Schema);
            string skelPkg = skelImport < 0 ? null : z.DescribeImport(skelImport);
            string donorSkel = ctx.Templates != null && ctx.Templates.Skeleton != null ? ctx.Templates.Skeleton.SkeletonPackage : null;
            int ignored1, ignored2;
            // The skeleton import must exist, be a package import and not be produced by this set,
            // and, when a donor skeleton path is known, match it case-insensitively.
            bool skelIsDonor = skelPkg != null && z.ImportIsPackage(z.Imports[skelImport], out ignored1, out ignored2)
                && !set.Contains(skelPkg) && (donorSkel == null || string.Equals(skelPkg, donorSkel, StringComparison.OrdinalIgnoreCase));
            rep.Add("AC13", skelIsDonor, pkg, "Skeleton property points at the donor skeleton: " + (skelPkg ?? "none"));

            // −1 is passed when the material is not the package's own or the skeleton is not the
            // donor's, so the matching dependency checks fail with the "no … import" message.
            CheckDependencies(z, main, ownMic ? matSlot : -1, skelIsDonor ? skelImport : -1, ctx, rep, pkg);

            if (ownMic)
            {
                // Fails if the donor's own material path is still among the imported package
                // names.
                bool takenMat = ctx.Templates != null && ctx.Templates.Skeleton != null && ctx.Templates.Skeleton.Material != null
                    && z.ImportedPackageNames.Exists(delegate(string n) { return string.Equals(n, ctx.Templates.Skeleton.Material, StringComparison.OrdinalIgnoreCase); });
                rep.Add("AC20", !takenMat, pkg, "no donor MIC import");
                rep.Add("AC20", sk.Materials.Count == 1, pkg, "one material slot");
                AssetOut own = set.Get(pkg);
                // The own store entry's import list must contain the package id of the material
                // package.
                ulong micId = ZenHash.PackageId(matPkg);
                rep.Add("AC20", own != null && own.Entry != null && own.Entry.Imports.Contains(micId), pkg, "store entry imports the MIC package");
                List<ulong> hs = z.ImportHashes;
                int pi, ei2;
                // The import at the material slot must be a package import whose hash equals
                // ExportHash of the material package's short name.
                bool hashOk = z.ImportIsPackage(z.Imports[matSlot], out pi, out ei2) && ei2 < hs.Count
                    && hs[ei2] == ZenHash.ExportHash(ZenHash.ShortName(matPkg));
                rep.Add("AC20", hashOk, pkg, "material import hash == CityHash64(object name)");
                if (ctx.Templates != null && ctx.Templates.HandSkeletal != null && ctx.Templates.Skeleton != null && ctx.Templates.Skeleton.SkeletonPackage != null)
                {
                    // Compares the skeleton import hash here with the one in the hand template;
                    // SkeletonHashOf returns 0 when the import is absent, so two absent imports
                    // compare equal.
                    ulong want = SkeletonHashOf(z, ctx.Templates.Skeleton.SkeletonPackage);
                    ulong got = SkeletonHashOf(ZenPackage.Parse(ctx.Templates.HandSkeletal.Export), ctx.Templates.Skeleton.SkeletonPackage);
                    rep.Add("AC20", want == got, pkg, "skeleton import hash unchanged");
                }
            }
        }

        /// <summary>
        /// Parses another package of the set only to learn its kind, and reports "unknown" when it
        /// does not parse.
        /// </summary>
        private static string KindOfOut(AssetOut o)
        {
            int main;
            try { return Kind(ZenPackage.Parse(o.Export), out main); }
            catch (ZmsException) { return "unknown"; }
        }

        /// <summary>
        /// Parses the hand template on each call; any dependency header bytes or entries count as
        /// having dependencies.
        /// </summary>
        private static bool TemplateHasDependencies(CheckContext ctx)
        {
            if (ctx.Templates == null || ctx.Templates.HandSkeletal == null) return false;
            ZenPackage h = ZenPackage.Parse(ctx.Templates.HandSkeletal.Export);
            return h.DependencyHeaderBytes > 0 || h.DependencyEntries.Count > 0;
        }

        private static void CheckDependencies(ZenPackage z, int main, int micImport, int skelImport, CheckContext ctx, AssetCheckReport rep, string pkg)
        {
            List<int> entries = z.DependencyEntries;
            // When neither this package nor the template has dependency data, a single pass is
            // recorded and nothing else is checked.
            if (z.DependencyHeaderBytes == 0 && entries.Count == 0 && !TemplateHasDependencies(ctx))
            {
                rep.Add("AC20", true, pkg, "no dependency bundles, as in the template");
                return;
            }
            // The header reads as structured only at 20 bytes per export; the four counts of every
            // export's bundle are then summed, and any bundle that fails to read makes it
            // unstructured.
            bool structured = z.DependencyHeaderBytes == 20 * z.ExportCount;
            long headerTotal = 0;
            for (int i = 0; structured && i < z.ExportCount; i++)
            {
                DependencyBundle d = z.Dependencies(i);
                if (d == null) { structured = false; break; }
                for (int s = 0; s < 4; s++) headerTotal += d.Counts[s];
            }
            DependencyBundle mine = structured ? z.Dependencies(main) : null;
            List<ulong> imports = z.Imports;
            List<int> unknown = new List<int>();
            if (mine != null)
                foreach (List<int> slot in mine.Slots)
                    foreach (int e in slot)
                    {
                        int pi, ei;
                        // A non-negative entry is an export index that must be below ExportCount.
                        // A negative entry is import −e−1, so −1 means import 0, and it must be a
                        // package import with a valid package-name index.
                        bool ok = e >= 0 ? e < z.ExportCount
                            : -e - 1 < imports.Count && z.ImportIsPackage(imports[-e - 1], out pi, out ei) && pi < z.ImportedPackageNames.Count;
                        if (!ok) unknown.Add(e);
                    }
            rep.Add("AC20", mine != null && headerTotal == entries.Count && unknown.Count == 0, pkg,
                mine != null ? "dependency bundle: " + entries.Count + " entries" + (headerTotal == entries.Count ? "" : ", headers count " + headerTotal)
                    + (unknown.Count == 0 ? ", every entry resolves" : ", unresolved " + string.Join(",", unknown))
                : "dependency bundles do not read: " + z.DependencyHeaderBytes + " header bytes for " + z.ExportCount + " exports");
            // Slot 2 must hold the material import in the same negative encoding, so import 2
            // appears as −3; slot 3 must hold the skeleton import.
            rep.Add("AC20", mine != null && micImport >= 0 && mine.Slots[2].Contains(-micImport - 1), pkg,
                micImport < 0 ? "no own material import to depend on" : "the own material is a create-before-serialize dependency");
            rep.Add("AC20", mine != null && skelImport >= 0 && mine.Slots[3].Contains(-skelImport - 1), pkg,
                skelImport < 0 ? "no skeleton import to depend on" : "the skeleton is a serialize-before-serialize dependency");
        }

        /// <summary>
        /// Returns the import hash of the first package import whose package name matches, ignoring
        /// case, or 0 when there is none.
        /// </summary>
        private static ulong SkeletonHashOf(ZenPackage z, string skeletonPackage)
        {
            List<ulong> hs = z.ImportHashes;
            foreach (ulong id in z.Imports)
            {
                int pi, ei;
                if (z.ImportIsPackage(id, out pi, out ei) && pi < z.ImportedPackageNames.Count
                    && string.Equals(z.ImportedPackageNames[pi], skeletonPackage, StringComparison.OrdinalIgnoreCase)) return hs[ei];
            }
            return 0;
        }

        // AC17: VT table. AC19: small inline icon compared pixel by pixel with the rendered image.
        private static void CheckTexture(ZenPackage z, int main, AssetOut o, CheckContext ctx, AssetCheckReport rep)
        {
            string pkg = o.Package;
            byte[] exp = z.ExportBytes(main);
            TextureInfo ti = TextureNative.Parse(z, exp);
            // Only the first platform format is checked; an unparsed texture gets one AC17 failure
            // and stops.
            if (ti == null || ti.Formats.Count < 1) { rep.Add("AC17", false, pkg, "texture platform data parsed"); return; }
            TexFormat f = ti.Formats[0];
            // A virtual-texture offset selects the VT checks, and otherwise the texture is held to
            // the inline-icon rules.
            if (f.VtAt >= 0)
            {
                VtData vt;
                try { vt = TextureNative.ParseVt(exp, f.VtAt); }
                catch (NativeFormatException ex) { rep.Add("AC17", false, pkg, "VT parsed: " + ex.Message); return; }
                rep.Add("AC10", o.Bulk != null, pkg, "VT .ubulk present");
                // The chunk hashes and mip comparison read from the .ubulk, so they are skipped
                // without it.
                if (o.Bulk == null) return;
                string fmt = vt.Layers[0].PixelFormat;
                string donor = null;
                // A template matches when its VT has the same width, height and first-layer pixel
                // format; the check passes automatically when there are no templates.
                if (ctx.Templates != null)
                    foreach (Template t in ctx.Templates.VtBySlot.Values)
                    {
                        ZenPackage dz = ZenPackage.Parse(t.Export);
                        TexFormat donorFormat;
                        VtData dv = TextureAsset.Vt(dz, dz.ExportBytes(0), out donorFormat);
                        if (dv != null && dv.Width == vt.Width && dv.Height == vt.Height && donor == null && dv.Layers[0].PixelFormat == fmt)
                            donor = fmt;
                    }
                rep.Add("AC17", ctx.Templates == null || donor != null, pkg, "layer format " + fmt + " == template");
                bool hashOk = true;
                List<BulkEntry> bulks = z.Bulk;
                // Each chunk's SHA-1 is taken over bulk bytes [Offset, Offset+Size) of its bulk
                // entry. A range past the end fails the chunk without hashing, so Offset 100 with
                // Size 50 in a 120-byte bulk fails.
                using (SHA1 sha = SHA1.Create())
                    foreach (VtChunk ch in vt.Chunks)
                    {
                        BulkEntry b = bulks[ch.BulkIndex];
                        if (b.Offset + b.Size > o.Bulk.Length || !Bytes.Equal(sha.ComputeHash(o.Bulk, (int)b.Offset, (int)b.Size), ch.Sha1)) hashOk = false;
                    }
                rep.Add("AC17", hashOk, pkg, "chunk SHA-1 == SHA-1 of the stored chunk (" + vt.Chunks.Count + " chunks)");
                Rgb8 src;
                // The decode error is measured only when a source image was registered for this
                // package.
                if (ctx.VtSources.TryGetValue(pkg, out src))
                {
                    double err = VtMip0Error(z, vt, o.Bulk, src);
                    rep.Add("AC17", err < ctx.VtErrorBudget, pkg, "mip 0 decoded by own BC: mean abs err " + err.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // An icon must be fully consumed, BGRA8, one mip stored inline, with exactly width
                // × height × 4 bytes, so 64×64 needs 16384.
                TexMip mip = f.Mips.Count == 1 ? f.Mips[0] : null;
                bool icon = ti.ConsumedAll && f.PixelFormat == "PF_B8G8R8A8" && f.NumMips == 1 && mip != null && mip.InlineAt >= 0 && mip.Bulk != null
                    && mip.Bulk.Size == (long)f.SizeX * f.SizeY * 4;
                rep.Add("AC19", icon, pkg, "icon BGRA8 inline, one mip, " + f.SizeX + "x" + f.SizeY);
                Rgba8 src;
                // Stored bytes are B,G,R,A and source pixels R,G,B,A, hence the crossed indices; a
                // size mismatch sets diff to −1, which fails.
                if (icon && ctx.IconSources.TryGetValue(pkg, out src))
                {
                    int diff = 0;
                    if (src.W != f.SizeX || src.H != f.SizeY) diff = -1;
                    else for (int p = 0; p < src.W * src.H; p++)
                    {
                        int at = mip.InlineAt + 4 * p;
                        if (exp[at] != src.Px[4 * p + 2] || exp[at + 1] != src.Px[4 * p + 1] || exp[at + 2] != src.Px[4 * p] || exp[at + 3] != src.Px[4 * p + 3]) diff++;
                    }
                    rep.Add("AC19", diff == 0, pkg, "pixels == the rendered image (" + diff + " differ)");
                }
            }
        }

        /// <summary>
        /// Walks the mip-0 tile grid, rounding the tile counts up. For each tile it decodes a pitch
        /// × pitch block that includes the border, then compares the inner pixels, clipped at the
        /// image edge, with the RGB source. BC5 compares only two channels. The result is the mean
        /// absolute difference per channel sample, or double.MaxValue if any tile cannot be
        /// located. For example, width 300 with tile 128 gives 3 columns, and the last covers 44
        /// pixels.
        /// </summary>
        public static double VtMip0Error(ZenPackage z, VtData vt, byte[] bulk, Rgb8 src)
        {
            string f = vt.Layers[0].PixelFormat;
            int tile = (int)vt.TileSize, border = (int)vt.TileBorder;
            int pitch = tile + 2 * border;
            int bpb = Bc.BytesPerBlock(f);
            List<BulkEntry> bulks = z.Bulk;
            double err = 0;
            long count = 0;
            int chans = f == "PF_BC5" ? 2 : 3;
            int width = (int)vt.Width, height = (int)vt.Height;
            for (int ty = 0; ty < (height + tile - 1) / tile; ty++)
                for (int tx = 0; tx < (width + tile - 1) / tile; tx++)
                {
                    int ci; long at;
                    if (!TextureNative.TileLocation(vt, 0, tx, ty, 0, out ci, out at)) return double.MaxValue;
                    long bo = bulks[vt.Chunks[ci].BulkIndex].Offset + at;
                    byte[] px = Bc.Decode(f, bulk, (int)bo, pitch, pitch);
                    for (int py = 0; py < tile && ty * tile + py < height; py++)
                        for (int x = 0; x < tile && tx * tile + x < width; x++)
                        {
                            int gy = ty * tile + py, gx = tx * tile + x;
                            for (int ch = 0; ch < chans; ch++)
                            {
                                // Decoded pixels are 4 bytes wide inside the bordered pitch, while
                                // source pixels are 3 bytes wide across the full image width.
                                err += Math.Abs(px[4 * ((py + border) * pitch + x + border) + ch] - src.Px[3 * (gy * width + gx) + ch]);
                                count++;
                            }
                        }
                }
            // An empty image gives count 0, and Math.Max makes the result 0 instead of dividing by
            // zero.
            return err / Math.Max(count, 1);
        }

        private static void CheckMic(ZenPackage z, string pkg, CheckContext ctx, AssetCheckReport rep, PackageSet set)
        {
            // An imported package counts as an own texture when the set contains it and it has a
            // .ubulk.
            List<string> ownTextures = new List<string>();
            foreach (string n in z.ImportedPackageNames)
            {
                AssetOut o = set.Get(n);
                if (o != null && o.Bulk != null) ownTextures.Add(n);
            }
            rep.Add("AC18", ownTextures.Count >= 1, pkg, "imports own textures: " + ownTextures.Count);
            if (ctx.Templates != null)
            {
                bool takesDonor = false;
                foreach (Template t in ctx.Templates.VtBySlot.Values)
                    if (z.ImportedPackageNames.Exists(delegate(string n) { return string.Equals(n, t.PackagePath, StringComparison.OrdinalIgnoreCase); })) takesDonor = true;
                rep.Add("AC18", !takesDonor, pkg, "no donor texture imported");
                if (ctx.Templates.MicParent != null)
                    rep.Add("AC18", z.ImportedPackageNames.Exists(delegate(string n) { return string.Equals(n, ctx.Templates.MicParent, StringComparison.OrdinalIgnoreCase); }), pkg, "parent == the template's parent");
            }
            bool nameHash = true;
            List<ulong> hs = z.ImportHashes;
            // Only imports of own textures are hash-checked, each against ExportHash of its short
            // name.
            foreach (ulong id in z.Imports)
            {
                int pi, ei;
                if (z.ImportIsPackage(id, out pi, out ei) && pi < z.ImportedPackageNames.Count)
                {
                    string n = z.ImportedPackageNames[pi];
                    if (ownTextures.Contains(n) && hs[ei] != ZenHash.ExportHash(ZenHash.ShortName(n))) nameHash = false;
                }
            }
            rep.Add("AC18", nameHash, pkg, "texture import hashes == CityHash64(object name)");
        }

        // AC15/AC16: every vertex, placed by the expected transform, is a point of the fitted
        // source (max error, topology ignored).
        public static AssetCheckReport Model(PackageSet set, ModelGeometry expected, SchemaSet s, SkeletonInfo skeleton)
        {
            AssetCheckReport rep = new AssetCheckReport();
            foreach (ExpectedPackage ep in expected.Packages.Values)
            {
                AssetOut o = set.Get(ep.Package);
                // A missing package fails AC15 and moves on to the next expected package.
                if (o == null) { rep.Add("AC15", false, ep.Package, "package missing"); continue; }
                ZenPackage z = ZenPackage.Parse(o.Export);
                int main = z.MainExport();
                List<double[]> pos;
                List<int> vertBone = null;
                if (z.Export(main).ClassId == ClassIds.SkeletalMesh)
                {
                    SkeletalMeshNative sk = SkeletalMeshAsset.Read(z, main, s, out _);
                    SkStreamed d = sk.Lods[0].Data;
                    SkSection se = sk.Lods[0].Sections[0];
                    List<int> secMap = new List<int>();
                    for (int i = 0; i + 1 < se.BoneMap.Length; i += 2) secMap.Add(BitConverter.ToUInt16(se.BoneMap, i));
                    pos = Floats3(d.Pos);
                    vertBone = new List<int>();
                    int inf = (int)d.SwMaxInf;
                    // Each vertex's bone is taken from the highest weight, keeping the first on
                    // ties, then mapped through the section's 16-bit bone map; an index past the
                    // map gives −1.
                    for (int v = 0; v < pos.Count; v++)
                    {
                        int at = v * 2 * inf; int best = -1, w0 = -1;
                        for (int k = 0; k < inf; k++) { int w = d.SwData.Data[at + inf + k]; if (w > w0) { w0 = w; best = d.SwData.Data[at + k]; } }
                        vertBone.Add(best >= 0 && best < secMap.Count ? secMap[best] : -1);
                    }
                }
                else pos = Floats3(StaticMeshAsset.Read(z, main, s, out _).Lod0.Pos);

                double maxErr = 0;
                int boneBad = 0;
                bool[] fitted = new bool[ep.Points.Count];
                for (int v = 0; v < pos.Count; v++)
                {
                    // The expected transform rotates by Q and then translates by T.
                    double[] q = MeshMath.QRot(ep.Q, pos[v]);
                    double[] p = new double[] { q[0] + ep.T[0], q[1] + ep.T[1], q[2] + ep.T[2] };
                    double best = 1e9;
                    HashSet<string> boneHits = new HashSet<string>();
                    for (int i = 0; i < ep.Points.Count; i++)
                    {
                        double[] e = ep.Points[i];
                        // Distance is the largest per-axis difference. Source points within 0.002
                        // of the placed vertex are marked as fitted, and their joints are
                        // collected for the skin check.
                        double d = Math.Max(Math.Abs(p[0] - e[0]), Math.Max(Math.Abs(p[1] - e[1]), Math.Abs(p[2] - e[2])));
                        if (d < best) best = d;
                        if (d < 0.002) { fitted[i] = true; if (i < ep.PointJoints.Count) boneHits.Add(ep.PointJoints[i]); }
                    }
                    maxErr = Math.Max(maxErr, best);
                    // A vertex is counted bad when its bone is invalid or its name is not among
                    // the joints of the nearby points.
                    if (vertBone != null && skeleton != null && (vertBone[v] < 0 || vertBone[v] >= skeleton.Bones.Count || !boneHits.Contains(skeleton.Bones[vertBone[v]]))) boneBad++;
                }
                // The worst nearest-point distance must be within tolerance, and every source
                // point must have been reached by some vertex.
                rep.Add("AC15", maxErr <= expected.Tolerance, ep.Package, "every vertex is a point of the fitted source (max err " + maxErr.ToString("0.######", CultureInfo.InvariantCulture) + " cm)");
                rep.Add("AC15", Array.TrueForAll(fitted, delegate(bool x) { return x; }), ep.Package, "every source point present");
                if (vertBone != null)
                    rep.Add("AC16", boneBad == 0, ep.Package, "every vertex skinned to the bone of its own part (" + boneBad + " bad)");
            }
            return rep;
        }

        /// <summary>
        /// Opens the written .utoc and checks compression, the header chunk, package ids, the
        /// lookup table and, when a set is given, every chunk's content against it.
        /// </summary>
        public static AssetCheckReport Container(string utocPath, PackageSet set, DecoderSet d)
        {
            AssetCheckReport rep = new AssetCheckReport();
            using (IoStoreReader r = IoStoreReader.Open(utocPath, d))
            {
                rep.Add("AC01", r.Methods.Count == 0 && r.Flags == 0x9, null, "uncompressed, flags 0x" + r.Flags.ToString("X2") + ", methods " + r.Methods.Count);
                bool allStored = true;
                foreach (TocBlock b in r.Blocks) if (b.Method != 0) allStored = false;
                rep.Add("AC01", allStored, null, "every block stored");
                int hdr = r.HeaderIndex();
                rep.Add("AC02", hdr >= 0, null, "header chunk present");
                if (hdr >= 0)
                {
                    byte[] raw = r.ReadRawHeaderChunk();
                    // The header must start with the fixed magic and carry, at byte 8, the same
                    // container id as the TOC.
                    bool magicOk = raw.Length >= 16 && BitConverter.ToUInt32(raw, 0) == 0x496F436E && BitConverter.ToUInt64(raw, 8) == r.ContainerId;
                    rep.Add("AC02", magicOk, null, "header magic and id == the TOC's container id");
                    ContainerHeader h = ContainerHeader.Parse(raw);
                    bool sorted = true;
                    for (int i = 1; i < h.PackageIds.Count; i++) if (h.PackageIds[i] < h.PackageIds[i - 1]) sorted = false;
                    rep.Add("AC03", sorted, null, "store package ids sorted");
                    if (set != null)
                    {
                        // The store must list exactly as many ids as the set has packages, and
                        // include each package's id.
                        bool all = h.PackageIds.Count == set.Packages.Count;
                        foreach (AssetOut o in set.Packages) if (!h.PackageIds.Contains(ZenHash.PackageId(o.Package))) all = false;
                        rep.Add("AC03", all, null, "every package of the set is listed (" + h.PackageIds.Count + ")");
                    }
                }

                List<string> missing = new List<string>();
                for (int i = 0; i < r.Ids.Count; i++)
                {
                    int si;
                    // Each id must be found by the strict lookup at its own index; a hit at
                    // another index counts as not found.
                    if (!r.TryFind(r.Ids[i], out si) || si != i) missing.Add(Hex.Upper(r.Ids[i]));
                }
                rep.Add("AC04", missing.Count == 0, null, missing.Count == 0 ? "every chunk found by the strict lookup (" + r.Ids.Count + ")" : "not found: " + string.Join(",", missing));
                // Rule breaches fail AC04 when a set is given, and otherwise only warn.
                string lookupProblem = TocLookupRules.WrittenProblem(r.Ids, r.Seeds, r.Strays);
                if (set != null)
                    rep.Add("AC04", lookupProblem == null, null, lookupProblem == null ? "lookup table meets the TOC rules T1-T10" : "lookup table: " + lookupProblem);
                else if (lookupProblem != null)
                    rep.Warn("AC04", null, "lookup table outside Studio's own rules: " + lookupProblem);

                if (set != null)
                {
                    List<string> diff = new List<string>();
                    foreach (AssetOut o in set.Packages)
                    {
                        ulong pid = ZenHash.PackageId(o.Package);
                        // The type-1 chunk for each package id is compared with Export, and the
                        // type-2 chunk with Bulk.
                        if (!Bytes.Equal(r.Read(ZenHash.ChunkId(pid, 0, 1)), o.Export)) diff.Add(o.Package);
                        if (!Bytes.Equal(r.Read(ZenHash.ChunkId(pid, 0, 2)), o.Bulk)) diff.Add(o.Package + ".ubulk");
                    }
                    rep.Add("AC05", diff.Count == 0, null, diff.Count == 0 ? "every chunk reads back equal" : "differ: " + string.Join(",", diff));
                }
            }
            return rep;
        }

        /// <summary>
        /// Fails when the container id or any package id already appears in the scan, naming the
        /// current owner of a taken package id.
        /// </summary>
        public static AssetCheckReport Collisions(PackageSet set, ulong containerId, CollisionScan scan)
        {
            AssetCheckReport rep = new AssetCheckReport();
            rep.Add("AC21", !scan.ContainerIds.Contains(containerId), null, "container id " + containerId.ToString("X16") + " is free");
            foreach (AssetOut o in set.Packages)
            {
                ulong pid = ZenHash.PackageId(o.Package);
                string owner; bool free = !scan.PackageOwners.TryGetValue(pid, out owner);
                rep.Add("AC21", free, o.Package, free ? "package id is free" : "package id taken by " + owner);
            }
            return rep;
        }
    }
}
