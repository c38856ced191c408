/*
 * Builds rigid skeletal meshes from a template export, swaps or adds their material import, and
 * answers questions about material slots and skeletons. Read finds where native data starts after
 * the tagged properties and parses it to the export end. WriteRigid uses that to replace the LOD0
 * buffers with new geometry bound one bone per vertex, writes the native block after the unchanged
 * property bytes, then edits the import tables and round-trips the package. When slot 0 is the
 * only slot and is empty, InsertPlan first proves the import, dependency and property layout is
 * exactly one known shape. InsertMaterialImport then adds the material import and shifts the
 * others, so the skeleton reference moves from -5 to -7.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>Re-point and write plans for a rigid armature skeletal mesh.</summary>
    public static class SkeletalMeshAsset
    {
        /// <summary>
        /// Property types that hold object references; InsertPlan counts the non-zero properties of
        /// these types.
        /// </summary>
        readonly static string[] ObjectTypes = { "Object", "Class", "Interface",
            "WeakObject" };

        public static SkeletalMeshNative Read(ZenPackage z, int exportIndex, SchemaSet s,
            out int props)
        {
            byte[] eb = z.ExportBytes(exportIndex);
            // props is the byte offset inside the export where native data begins, and the native
            // parse must end exactly at the export's last byte.
            props = MeshNativeLocator.Start(z, exportIndex, s, "/Script/Engine.SkeletalMesh");
            var m = SkeletalMeshNative.ReadAt(eb, props, eb.Length);
            if (m == null)
                throw AssetVerify.Unexpected(z.PackageName,
                    "skeletal mesh data does not read to the export end");
            return m;
        }

        /// <summary>The package a skeletal material slot imports, or null for a local
        /// export or a missing slot.</summary>
        public static string MaterialPackage(ZenPackage z, SkeletalMeshNative m, int slot)
        {
            if (slot >= m.Materials.Count) return null;
            int v = m.Materials[slot].Mat;
            // Zero or positive means a local export or an empty slot; a negative value v names
            // import -v-1, so -2 means import 1.
            if (v >= 0) return null;
            return z.DescribeImport(-v - 1);
        }

        /// <summary>The skeleton of a skeletal mesh export, or -1 when there is none or
        /// it is a local export.</summary>
        public static int SkeletonImport(ZenPackage z, int exportIndex, SchemaSet s)
        {
            ClassSchema cs = s == null ? null : s.Class("/Script/Engine.SkeletalMesh");
            if (cs == null) return -1;
            try
            {
                PropertyStream ps = PropertyStream.Open(z, exportIndex, cs, s);
                PropValue sk = ps.Find("Skeleton");
                // Only a non-zero long below zero is an import reference, decoded as -v-1; a
                // schema parse failure also gives -1.
                return sk != null && !sk.Zero && sk.Value is long
                    && (long)sk.Value < 0 ? (int)(-(long)sk.Value - 1) : -1;
            }
            catch (SchemaParseException) { return -1; }
        }

        /// <summary>
        /// Why a material import cannot be inserted into the hand's one empty material
        /// slot, or null when it can.
        /// </summary>
        public static string InsertProblem(ZenPackage z, SchemaSet s)
        {
            int ei = z.FindExportByClass(ClassIds.SkeletalMesh);
            if (ei < 0) return "no SkeletalMesh export";
            SkeletalMeshNative m;
            // A read failure is returned as text instead of being thrown.
            try { int props2; m = Read(z, ei, s, out props2); }
            catch (Diag.ZmsException e) { return e.Message; }
            // The skeleton offset from the plan is not needed here.
            return InsertPlan(z, ei, m, s, out _);
        }

        static string InsertPlan(ZenPackage z, int ei, SkeletalMeshNative m,
            SchemaSet s, out int skeletonAt)
        {
            skeletonAt = -1;
            // Each check returns a reason; reaching null at the end means the package has exactly
            // the layout that InsertMaterialImport rewrites.
            if (z.ExportCount != 1 || ei != 0)
                return "the hand mesh has " + z.ExportCount + " exports";
            if (m.Materials.Count != 1 || m.Materials[0].Mat != 0)
                return "material slot 0 is not the only, empty slot";
            var imp = z.Imports;
            // Here the top two bits equal to 1 mark script imports. The order must be script,
            // null, script, script, then a package import of package 0 with hash index 0 for the
            // skeleton.
            if (imp.Count != 5 || (imp[0] >> 62) != 1ul || imp[1] != ulong.MaxValue
                || (imp[2] >> 62) != 1ul || (imp[3] >> 62) != 1ul
                || !z.ImportIsPackage(imp[4], out int skPkg, out int skNum)
                || skPkg != 0 || skNum != 0)
                return "imports are not script, null, script, script, skeleton";
            if (z.ImportedPackageNames.Count != 1 || z.ImportHashes.Count != 1
                || z.ImportedNumbers.Count != 1 || z.ImportedNumbers[0] != 0)
                return "the hand mesh imports more than its skeleton";
            // Only a 20-byte dependency header is read, and the single bundle must list one entry,
            // -5, which is import 4, the skeleton.
            DependencyBundle b = z.DependencyHeaderBytes == 20 ? z.Dependencies(0) : null;
            if (b == null || b.First != 0 || b.Counts[0] != 0 || b.Counts[1] != 0
                || b.Counts[2] != 0 || b.Counts[3] != 1 || z.DependencyEntries.Count != 1
                || b.Slots[3][0] != -5)
                return "dependencies are not the skeleton alone";

            ClassSchema cs = s == null ? null : s.Class("/Script/Engine.SkeletalMesh");
            if (cs == null) return "class /Script/Engine.SkeletalMesh is missing in the schema";
            PropertyStream ps;
            try { ps = PropertyStream.Open(z, ei, cs, s); }
            catch (SchemaParseException e) { return "properties do not read: " + e.Message; }
            var obj = new List<PropValue>();
            foreach (PropValue v in ps.Values)
                if (!v.Zero && v.Node != null && Array.IndexOf(ObjectTypes, v.Node.Type) >= 0)
                    obj.Add(v);
            // The Skeleton value -5 refers to import 4 and must occupy exactly 4 bytes, because
            // WriteRigid overwrites those 4 bytes in place at this offset.
            if (obj.Count != 1 || obj[0].Name != "Skeleton" || !(obj[0].Value is long)
                || (long)obj[0].Value != -5 || obj[0].End - obj[0].Start != 4)
                return "Skeleton is not the only object property";

            byte[] body = z.ExportBytes(ei);
            // Every byte offset, aligned or not, is scanned for an int from -5 to -2, i.e. a
            // reference to imports 1 to 4. Any hit other than the Skeleton value would go stale
            // once those imports move two places, so the plan refuses.
            for (int i = 0; i + 4 <= body.Length; i++)
            {
                int v = BitConverter.ToInt32(body, i);
                if (v <= -2 && v >= -5 && i != obj[0].Start)
                    return "another import reference at export byte " + i;
            }
            // The Skeleton property's start becomes the offset patched after writing.
            skeletonAt = obj[0].Start;
            return null;
        }

        static void InsertMaterialImport(ZenPackage z, string mic)
        {
            var imp = z.Imports;
            // The material's hash goes first, so the skeleton's hash moves from index 0 to 1, and
            // its import number below is raised to match.
            var hashes = new List<ulong> { ZenHash.ExportHash(ZenHash.ShortName(mic)) };
            hashes.AddRange(z.ImportHashes);
            // The new order is old import 0, the material as a package import of the next package
            // index with number 0, a null, then old imports 1 to 4. With the checked layout that
            // gives seven imports: the material at index 1 (reference -2) and the skeleton at
            // index 6 (reference -7).
            var keep = new List<ulong> { imp[0], ZenEdit.PackageImport(z.ImportedPackageNames.Count, 0), ulong.MaxValue };
            for (int i = 1; i < imp.Count; i++)
                keep.Add(z.ImportIsPackage(imp[i], out int p, out int n)
                    ? ZenEdit.PackageImport(p, n + 1) : imp[i]);
            DependencyBundle b = z.Dependencies(0);
            var slots = new List<int> { -2 };
            // -2 is the new material reference, and old import references (-2 or below) shift by
            // two, so the skeleton's -5 becomes -7.
            foreach (int d in z.DependencyEntries) slots.Add(d <= -2 ? d - 2 : d);
            // The bundle keeps its first value and the skeleton count, and gains a count of 1 for
            // the material entry listed first in the slots.
            ZenEdit.ReplaceImportMaps(z, hashes, keep,
                new List<int[]> { new[] { b.First, 0, 0, 1, (int)b.Counts[3] } },
                slots);
            // The import above used the old Count as its package index, so appending here puts the
            // name at exactly that index.
            z.ImportedPackageNames.Add(mic);
            z.ImportedNumbers.Add(0);
        }

        public static AssetOut WriteRigid(Template tpl, string newPackage,
            IList<MeshVertex> verts, IList<int[]> tris, int[] boneParents,
            string micPackage, SchemaSet s)
        { return WriteRigid(tpl, newPackage, verts, tris, boneParents, micPackage, s, new MeshWriteOptions()); }

        /// <summary>The options' overrides replace the computed bounds and duplicate
        /// vertex data; a null <paramref name="micPackage"/> keeps the material.</summary>
        public static AssetOut WriteRigid(Template tpl, string newPackage,
            IList<MeshVertex> verts, IList<int[]> tris, int[] boneParents,
            string micPackage, SchemaSet s, MeshWriteOptions opt)
        {
            var src = ZenPackage.Parse(tpl.Export);
            int ei = src.FindExportByClass(ClassIds.SkeletalMesh);
            if (ei < 0) throw AssetVerify.Unexpected(tpl.PackagePath, "no SkeletalMesh export");
            byte[] eb = src.ExportBytes(ei);
            int props;
            var tm = Read(src, ei, s, out props);
            if (tm.Lods.Count != 1 || tm.FallbackLods.Count != 0)
                throw AssetVerify.Unexpected(tpl.PackagePath,
                    "template must have one LOD and no fallback LODs");
            var lod = tm.Lods[0];
            var d = lod.Data;
            if (d == null || lod.Sections == null || lod.Sections.Count < 1)
                throw AssetVerify.Unexpected(tpl.PackagePath, "template LOD has no buffers");
            if (d.SwVariable != 0 || d.Sw16BitIndex != 0 || d.Sw16BitWeight != 0
                || d.HpTangent != 0 || d.FullUv != 0 || d.HasColors)
                throw AssetVerify.Unexpected(tpl.PackagePath, "unexpected template buffer format");
            string old = MaterialPackage(src, tm, 0);
            // An import is added only when a material is requested and slot 0 is empty; a
            // requested material otherwise replaces the existing import.
            bool insert = micPackage != null && old == null;
            int matOff = -1;
            if (insert)
            {
                string why = InsertPlan(src, ei, tm, s, out matOff);
                if (why != null) throw AssetVerify.Unexpected(tpl.PackagePath,
                    "material slot 0 is not an import: " + why);
                if (src.ImportedPackageNames.Exists(n
                    => string.Equals(n, micPackage, StringComparison.OrdinalIgnoreCase)))
                    throw AssetVerify.Unexpected(tpl.PackagePath,
                        "already imports " + micPackage);
                // -2 refers to import 1, where InsertMaterialImport places the material.
                tm.Materials[0].Mat = -2;
            }
            var used = new SortedSet<int>();
            // The sorted set of used bones becomes the section's local bone list. For vertex bones
            // 7, 3, 7 the list is [3, 7], and boneIndex maps 3 to 0 and 7 to 1.
            foreach (var v in verts) used.Add(v.Bone);
            var boneMap = new List<int>(used);
            var boneIndex = new Dictionary<int, int>();
            for (int i = 0; i < boneMap.Count; i++) boneIndex[boneMap[i]] = i;
            var flat = new List<int>();
            foreach (var tri in tris) flat.AddRange(tri);
            int vertCount = verts.Count;

            // Two-byte indices are kept only while every vertex index fits a ushort; otherwise the
            // buffer becomes four-byte and IdxSize is changed to match.
            if (d.IdxSize == 2 && vertCount < 65536)
            {
                var raw = new byte[2 * flat.Count];
                for (int i = 0; i < flat.Count; i++)
                    BitConverter.GetBytes((ushort)flat[i]).CopyTo(raw, 2 * i);
                d.Indices = BulkArray.Of(2, flat.Count, raw);
            }
            else
            {
                var raw = new byte[4 * flat.Count];
                for (int i = 0; i < flat.Count; i++)
                    BitConverter.GetBytes((uint)flat[i]).CopyTo(raw, 4 * i);
                d.Indices = BulkArray.Of(4, flat.Count, raw);
                d.IdxSize = 4;
            }
            d.PosNum = (uint)vertCount;
            d.Pos = BulkArray.Of(12, vertCount, MeshMath.Positions(verts));
            d.VbNum = (uint)vertCount;
            d.Tangents = BulkArray.Of(8, vertCount, MeshMath.TangentBlob(verts));
            // Four bytes per UV channel per vertex, using the template's channel count.
            d.Uvs = BulkArray.Of(4, vertCount * (int)d.UvNum,
                MeshMath.HalfUvs(verts, (int)d.UvNum));

            int wk = (int)d.SwMaxInf;
            d.SwNumBones = (uint)(vertCount * wk);
            d.SwNumVerts = (uint)vertCount;
            // Each vertex gets wk bone bytes followed by wk weight bytes; only the first of each
            // is set, to the local bone index and 255. With wk = 4, vertex j at offset 8j reads
            // b,0,0,0,255,0,0,0.
            var sw = new byte[vertCount * 2 * wk];
            for (int j = 0; j < vertCount; j++)
            {
                sw[j * 2 * wk] = (byte)boneIndex[verts[j].Bone];
                sw[j * 2 * wk + wk] = 255;
            }
            d.SwData = BulkArray.Of(1, vertCount * 2 * wk, sw);

            // The Active list is the full ancestor closure of the used bones,
            // listed once each in ascending id order.
            var closure = new SortedSet<int>();
            foreach (int bone in boneMap) { int cur = bone; int guard = 0;
                // Each bone walks up its parents until a negative parent, taking at most 4096
                // steps so a cycle cannot loop forever. With parents [-1, 0, 1], bone 2 adds 2, 1
                // and 0.
                for (; cur >= 0 && guard++ < 4096; cur = boneParents[cur]) closure.Add(cur); }
            var act = new byte[2 * closure.Count];
            int ai = 0;
            foreach (int b in closure) BitConverter.GetBytes((ushort)b).CopyTo(act, 2 * ai++);
            lod.Active = act;

            // One section covering the whole buffer, bound to local bone list 0.
            var sec = lod.Sections[0].Copy();
            sec.BaseIndex = 0; sec.Tris = (uint)tris.Count;
            // MaxInf of 1 matches the single weighted bone per vertex.
            sec.BaseVertex = 0; sec.NumVerts = vertCount; sec.MaxInf = 1;
            var bm = new byte[2 * boneMap.Count];
            for (int i = 0; i < boneMap.Count; i++)
                BitConverter.GetBytes((ushort)boneMap[i]).CopyTo(bm, 2 * i);
            sec.BoneMap = bm;
            // Duplicate-vertex data is recomputed only when the template section carries it; an
            // override of -1 or null keeps the computed value.
            if (sec.HasDup)
            {
                int dupn; byte[] dupdata; int dupmn; byte[] dupms;
                MeshMath.DupVertexData(verts, out dupn, out dupdata, out dupmn, out dupms);
                sec.DupDataCount = opt.DupDataCountOverride >= 0
                    ? opt.DupDataCountOverride : dupn;
                sec.DupData = opt.DupDataOverride ?? dupdata;
                sec.DupPairCount = opt.DupPairCountOverride >= 0
                    ? opt.DupPairCountOverride : dupmn;
                sec.DupPairs = opt.DupPairsOverride ?? dupms;
            }
            lod.Sections = new List<SkSection> { sec };

            long core = d.Indices.Data.Length + d.Pos.Data.Length + d.Tangents.Data.Length
                + d.Uvs.Data.Length + d.SwData.Data.Length + d.LkData.Data.Length;
            // The recorded size is the sum of the buffer byte lengths plus a fixed 135.
            lod.BuffersSize = (uint)(core + 135);
            var bounds = MeshMath.BoundsOf(verts);
            tm.Bounds = opt.BoundsOverride ?? bounds.Bounds;

            byte[] body = tm.Write();
            var eNew = new byte[props + body.Length];
            // The template's property bytes are copied unchanged ahead of the new body, so props
            // is still the native start for the read-back check.
            Buffer.BlockCopy(eb, 0, eNew, 0, props);
            Buffer.BlockCopy(body, 0, eNew, props, body.Length);
            // The Skeleton property is overwritten in place with -7, its reference after the
            // insertion.
            if (insert) BitConverter.GetBytes(-7).CopyTo(eNew, matOff);

            // Taken before the rename, from the template export's own hash and its path.
            bool hashOk = src.Export(ei).PublicExportHash
                == ZenHash.ExportHash(ZenHash.ShortName(tpl.PackagePath));
            ZenEdit.ReplaceExport(src, ei, eNew);
            ZenEdit.Rename(src, newPackage, ei);
            // Re-pointing or inserting a material import changes the import tables, so
            // the store entry is rebuilt from them.
            var entry = tpl.Entry;
            // Without a requested material the import tables are left alone and the template's
            // store entry is reused.
            if (micPackage != null)
            {
                if (insert) InsertMaterialImport(src, micPackage);
                else ZenEdit.RepointImport(src, old, micPackage, false);
                ZenEdit.SortImportedPackages(src);
                entry = ZenEdit.StoreEntry(src);
            }
            byte[] pkg = src.Serialize();
            var back = AssetVerify.RoundTrip(pkg, newPackage);
            byte[] nb = back.ExportBytes(ei);
            // The round-tripped export must parse as a skeletal mesh from the same native start to
            // its end.
            if (SkeletalMeshNative.ReadAt(nb, props, nb.Length) == null)
                throw AssetVerify.Unexpected(newPackage,
                    "written skeletal mesh does not read back");

            return new AssetOut
            {
                Package = newPackage, Export = pkg, Bulk = null, Entry = entry,
                Info = {
                    ["template"] = tpl.PackagePath,
                    ["boneMap"] = StaticMeshAsset.Ints(boneMap),
                    ["activeBones"] = StaticMeshAsset.Ints(closure),
                    ["verts"] = (long)vertCount, ["tris"] = (long)tris.Count,
                    ["buffersSize"] = (long)lod.BuffersSize,
                    ["templateHashFormulaOk"] = hashOk,
                    ["oldMaterial"] = old, ["material"] = micPackage ?? old,
                    ["materialInserted"] = insert,
                }
            };
        }

        /// <summary>
        /// Re-point a native skeletal mesh's material import from one material instance
        /// to another.
        /// </summary>
        public static AssetOut Repoint(Template sk, string newMic, string expectedOldMic)
        {
            var z = ZenPackage.Parse(sk.Export);
            // No schema or mesh read is done here; the expected old material name is passed
            // through as given.
            ZenEdit.RepointImport(z, expectedOldMic, newMic, false);
            ZenEdit.SortImportedPackages(z);
            byte[] pkg = z.Serialize();
            AssetVerify.RoundTrip(pkg, z.PackageName);
            return new AssetOut { Package = z.PackageName, Export = pkg,
                Entry = ZenEdit.StoreEntry(z) };
        }
    }
}
