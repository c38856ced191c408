/*
 * Replaces a static mesh template's geometry with new vertices and triangles, drops its colours,
 * extra LODs and extra material slots, and can later swap its material import. Write parses the
 * template, edits LOD0's buffers and section, and writes the native block after the original
 * property bytes. It then finds the emptied Nanite block by a 32-byte pattern, so the
 * separate-file bulk entries tied to it can be zeroed before a round-trip check. RepointMaterial
 * works on a finished AssetOut and carries its info forward. Ints boxes ints as longs for the info
 * maps.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// Write a static mesh from a template export with new geometry. The Nanite data is
    /// emptied and its separate-file bulk entries are zeroed.
    /// </summary>
    public static class StaticMeshAsset
    {
        public static StaticMeshNative Read(ZenPackage z, int exportIndex, SchemaSet s,
            out int props)
        {
            byte[] eb = z.ExportBytes(exportIndex);
            // props is where native data starts, and the parse must end at the export's last byte.
            props = MeshNativeLocator.Start(z, exportIndex, s, "/Script/Engine.StaticMesh");
            var m = StaticMeshNative.TryAt(eb, props, eb.Length);
            if (m == null)
                throw AssetVerify.Unexpected(z.PackageName,
                    "static mesh data does not read to the export end");
            return m;
        }

        public static AssetOut Write(Template tpl, string newPackage,
            IList<MeshVertex> verts, IList<int[]> tris, SchemaSet s)
        { return Write(tpl, newPackage, verts, tris, s, new MeshWriteOptions()); }

        /// <summary>The options' overrides replace the computed bounds and decide how
        /// the separate-file bulk entries are zeroed.</summary>
        public static AssetOut Write(Template tpl, string newPackage,
            IList<MeshVertex> verts, IList<int[]> tris, SchemaSet s,
            MeshWriteOptions opt)
        {
            var src = ZenPackage.Parse(tpl.Export);
            int ei = src.FindExportByClass(ClassIds.StaticMesh);
            if (ei < 0) throw AssetVerify.Unexpected(tpl.PackagePath, "no StaticMesh export");
            byte[] eb = src.ExportBytes(ei);
            int props;
            var tm = Read(src, ei, s, out props);
            // The cluster count is read before the Nanite data is emptied, for the info map only.
            int nodeClusters = tm.Render.Nanite.NumClusters;
            var lod = tm.Render.Lods[0];
            var ssb = lod.Buffers;
            // LOD0 must carry its buffers in the export; null buffers are reported as streamed.
            if (ssb == null) throw AssetVerify.Unexpected(tpl.PackagePath, "streamed LOD0");

            int vertCount = verts.Count;
            var flatIdx = new List<int>();
            foreach (var tr in tris) flatIdx.AddRange(tr);
            int uvNum = (int)ssb.UvNum;

            // Geometry.
            ssb.PosNum = (uint)vertCount;
            ssb.Pos = BulkArray.Of(12, vertCount, MeshMath.Positions(verts));
            ssb.VbNum = (uint)vertCount;
            // Tangents take 16 bytes per vertex with high-precision tangents and 8 otherwise. UVs
            // take 8 bytes per channel as floats or 4 as halves, following the template's flags.
            ssb.Tangents = ssb.HpTangent != 0
                ? BulkArray.Of(16, vertCount, MeshMath.TangentBlob16(verts))
                : BulkArray.Of(8, vertCount, MeshMath.TangentBlob(verts));
            if (ssb.FullUv != 0)
                ssb.Uvs = BulkArray.Of(8, vertCount * uvNum,
                    MeshMath.FloatUvs(verts, uvNum));
            else
                ssb.Uvs = BulkArray.Of(4, vertCount * uvNum,
                    MeshMath.HalfUvs(verts, uvNum));
            ssb.ColNum = 0;
            ssb.Col = null;
            // Four-byte indices are chosen once a vertex index can exceed 65535; for example,
            // 70000 vertices give a wide buffer.
            bool wide = vertCount > 65535;
            ssb.Ib = IndexBuf.Of(flatIdx, wide);
            // Both index buffers get the same triangle list.
            ssb.Dib = IndexBuf.Of(flatIdx, wide);
            // The reversed index buffers that exist are emptied.
            if (ssb.Rib != null) ssb.Rib = IndexBuf.Of(new List<int>(), wide);
            if (ssb.Rdib != null) ssb.Rdib = IndexBuf.Of(new List<int>(), wide);

            // The LOD is one section spanning the whole buffer.
            var sec = lod.Sections[0].Copy();
            sec.Mat = 0; sec.First = 0; sec.Tris = tris.Count;
            // MaxV is the last vertex index.
            sec.MinV = 0; sec.MaxV = (uint)(vertCount - 1);
            lod.Sections = new List<SmSection> { sec };
            ssb.Samplers = new List<MeshSampler> { new MeshSampler() };
            ssb.SamplerAll = new MeshSampler();
            // Any LODs after LOD0 are dropped.
            tm.Render.Lods = new List<SmLod> { lod };

            var bounds = MeshMath.BoundsOf(verts);
            tm.Render.Bounds = opt.BoundsOverride ?? bounds.Bounds;
            // Cards and distance fields become a single null entry each.
            tm.Render.Cards = new List<SmCard> { null };
            tm.Render.Dfs = new List<SmDistanceField> { null };

            // The page bulk size, looked up again in the emptied Nanite block below.
            int naniteBytes = tm.Render.Nanite.PagesBulk;
            tm.Render.Nanite = tm.Render.Nanite.Emptied();

            // Only the first material slot is kept.
            if (tm.Materials.Count > 1)
                tm.Materials = new List<byte[]> { tm.Materials[0] };

            var nativeOut = new byte[props];
            Buffer.BlockCopy(eb, 0, nativeOut, 0, props);
            byte[] body = tm.Write();
            var eNew = new byte[props + body.Length];
            Buffer.BlockCopy(nativeOut, 0, eNew, 0, props);
            Buffer.BlockCopy(body, 0, eNew, props, body.Length);

            // Compares the template export's stored hash with one computed from its path, before
            // the rename changes either.
            bool hashOk = src.Export(ei).PublicExportHash
                == ZenHash.ExportHash(ZenHash.ShortName(tpl.PackagePath));

            ZenEdit.ReplaceExport(src, ei, eNew);
            ZenEdit.Rename(src, newPackage, ei);
            var after = src.ExportBytes(ei);
            // The pattern is 32 bytes, zero except bytes 4 to 7, which hold the page bulk size. It
            // must occur exactly once in the renamed export bytes, and the second search from f+1
            // also catches an overlapping match.
            var pat = new byte[32];
            BitConverter.GetBytes(naniteBytes).CopyTo(pat, 4);
            int f = Archive.Bytes.IndexOf(after, pat, 0, after.Length);
            if (f < 0 || Archive.Bytes.IndexOf(after, pat, f + 1, after.Length) >= 0)
                throw AssetVerify.Unexpected(tpl.PackagePath,
                    "emptied Nanite block not found exactly once");
            // The Nanite offset handed to the bulk zeroing is 8 bytes past the pattern start.
            long nanite = f + 8;
            var zeroed = ZenEdit.ZeroSeparateFileBulk(src, nanite, opt.DuplicateMinusOne);

            byte[] pkg = src.Serialize();
            var back = AssetVerify.RoundTrip(pkg, newPackage);
            byte[] nb = back.ExportBytes(ei);
            if (StaticMeshNative.TryAt(nb, props, nb.Length) == null)
                throw AssetVerify.Unexpected(newPackage,
                    "written static mesh does not read back");

            // The template's store entry is reused, because the import tables are not changed
            // here.
            return new AssetOut
            {
                Package = newPackage, Export = pkg, Bulk = null, Entry = tpl.Entry,
                Info = {
                    ["template"] = tpl.PackagePath,
                    ["templateNaniteClusters"] = (long)nodeClusters,
                    ["verts"] = (long)vertCount, ["tris"] = (long)tris.Count,
                    ["bulkEntriesZeroed"] = Ints(zeroed),
                    ["templateHashFormulaOk"] = hashOk,
                    ["nativeStart"] = (long)props,
                }
            };
        }

        /// <summary>The import a material slot points at, or null when the slot is a
        /// local export or empty.</summary>
        public static string MaterialPackage(ZenPackage z, StaticMeshNative m, int slot)
        {
            // A slot shorter than 4 bytes counts as empty; otherwise its first int is read, and a
            // negative v names import -v-1.
            if (slot >= m.Materials.Count || m.Materials[slot].Length < 4) return null;
            int v = BitConverter.ToInt32(m.Materials[slot], 0);
            if (v >= 0) return null;
            return z.DescribeImport(-v - 1);
        }

        /// <summary>
        /// Re-point a static mesh's material slot at another material instance.
        /// </summary>
        public static AssetOut RepointMaterial(AssetOut o, string newMic, SchemaSet s)
        {
            var z = ZenPackage.Parse(o.Export);
            int ei = z.FindExportByClass(ClassIds.StaticMesh);
            int props;
            // The finished package is read again to learn which import slot 0 uses.
            var m = Read(z, ei, s, out props);
            string old = MaterialPackage(z, m, 0);
            if (old == null) throw AssetVerify.Unexpected(o.Package,
                "material slot 0 is not an import");
            ZenEdit.RepointImport(z, old, newMic, false);
            ZenEdit.SortImportedPackages(z);
            byte[] pkg = z.Serialize();
            AssetVerify.RoundTrip(pkg, o.Package);
            var n = new AssetOut { Package = o.Package, Export = pkg, Bulk = o.Bulk,
                Entry = ZenEdit.StoreEntry(z) };
            // Earlier info entries are copied first, then the material keys are added or replaced.
            foreach (string k in o.Info.Keys) n.Info[k] = o.Info[k];
            n.Info["oldMaterial"] = old; n.Info["material"] = newMic;
            return n;
        }

        internal static List<object> Ints(IEnumerable<int> v)
        {
            var r = new List<object>();
            // Ints become longs, matching the other numbers stored in the info maps.
            foreach (int x in v) r.Add((long)x);
            return r;
        }
    }
}
