// STAND-IN: the model side of the fake game (see FakeGame.cs). The game's own class schemas and
// containers cannot be had, so the fake install carries a schema for its own exe only
// (zms-forge-schema.json in its root; the library embeds the same bytes, stubs/Schemas, so the
// model verbs know the fake exe) and an IoStore container, written with the project's own writers,
// holding a weapon mesh under one of the roots the shape index reads (ShapeIndex.Roots) and the
// packages a donor weapon lends a model build: its hand skeleton, a body part and world mesh, their
// material instance and its three virtual textures. The fake rifle's records point at them
// (RifleMeshes, SetupPart, Donor). Nothing here describes the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Stubs
{
    public static class FakeModels
    {
        public const string SchemaFile = "zms-forge-schema.json";
        public const string Container = "pakchunk0-Windows";
        public const string MeshPackage = "/Game/GameLite/DLCGameData/Fake/SM_FakeRifle";
        const string Dir = "/Game/Fake/Weapons/";
        public const string Hand = Dir + "SK_FakeRifle", Body = Dir + "SM_FakeRifle_Body", World = Dir + "SM_FakeRifle_World", Mic = Dir + "MI_FakeRifle";
        static readonly string[] Slots = { "Diffuse", "Normal", "RMA" };
        static readonly string[] Bones = { "jnt_offset", "jnt_trigger", "jnt_magazine" };

        /// <summary>The schema (for the exe at exePath) and the container, into the install at root.</summary>
        public static void Write(string root, string exePath, string paksDir)
        {
            string sha = Hex.Sha256File(exePath);
            var classes = new JObject();
            foreach (string c in new[] { "StaticMesh", "SkeletalMesh", "Texture2D", "StaticMeshSocket", "SkeletalMeshSocket" })
                classes["/Script/Engine." + c] = new JObject { ["props"] = new List<object>() };
            classes["/Script/Engine.MaterialInstanceConstant"] = new JObject { ["props"] = new List<object> {
                new JObject { ["n"] = "TextureParameterValues", ["t"] = "Array", ["i"] = new JObject { ["t"] = "Struct", ["s"] = "/Script/Engine.TextureParameterValue" } } } };
            var structs = new JObject
            {
                ["/Script/Engine.TextureParameterValue"] = new JObject { ["props"] = new List<object> {
                    new JObject { ["n"] = "ParameterInfo", ["t"] = "Struct", ["s"] = "/Script/Engine.MaterialParameterInfo" },
                    new JObject { ["n"] = "ParameterValue", ["t"] = "Object" } } },
                ["/Script/Engine.MaterialParameterInfo"] = new JObject { ["props"] = new List<object> { new JObject { ["n"] = "Name", ["t"] = "Name" } } },
            };
            var schema = new JObject { ["exe"] = sha, ["engine"] = "fake", ["classes"] = classes, ["structs"] = structs };
            File.WriteAllBytes(Path.Combine(root, SchemaFile), Json.WriteBytes(schema));

            var set = new PackageSet("Fake", "Fake");
            Add(set, MeshPackage, "/Script/Engine.StaticMesh", StaticMesh(RifleTris(), false), null, null, null);
            var box = Box(-30, -3, -4, 60, 3, 8);
            Add(set, Body, "/Script/Engine.StaticMesh", StaticMesh(box, true), null, new[] { Mic }, null);
            Add(set, World, "/Script/Engine.StaticMesh", StaticMesh(box, true), null, new[] { Mic }, null);
            Add(set, Hand, "/Script/Engine.SkeletalMesh", HandMesh(), Bones, null, null);
            var textures = Slots.Select(s => Dir + "T_FakeRifle_" + s).ToArray();
            for (int i = 0; i < 3; i++)
            {
                string pf = i == 1 ? "PF_BC5" : "PF_DXT1";
                byte[] bulk;
                byte[] export = VirtualTexture(pf, out bulk);
                Add(set, textures[i], "/Script/Engine.Texture2D", export, new[] { pf }, null, bulk);
            }
            Add(set, Mic, "/Script/Engine.MaterialInstanceConstant", MicExport(), Slots, textures, null);
            IoStoreWriter.Write(set.Layout(0x00FA4E0000000001UL, null), paksDir, Container);
        }

        /// <summary>What makes the fake rifle a whole weapon and a donor of the packages above, on
        /// the records FakeGame and FakeFlowData write: the rifle's hand and world mesh prototypes
        /// (RifleMeshes), its setup's projectile and body part on jnt_offset (SetupPart) and, by
        /// Donor into the base pak's files, the MeshPrototypes rows they name.</summary>
        public const string RifleMeshes = "|MeshPrototypeSID=FakeRifleHand|MeshInWorldPrototypeSID=FakeRifleWorld";
        public static readonly string SetupPart = "|AmmoTypeProjectiles/[0]/AmmoType=EAmmoType::Default|AmmoTypeProjectiles/[0]/ProjectilePrototypeSID=FakeBullet"
            + "|WeaponStaticMeshParts/[0]/SocketName=jnt_offset|WeaponStaticMeshParts/[0]/MeshPath=" + PackageSet.ObjectPath("StaticMesh", Body);
        public static void Donor(Dictionary<string, byte[]> files)
        {
            files[Packs.BinPath("BaseGame", "MeshPrototypes")] = FakeGame.CfgBinBytes(new List<CfgNode> {
                FakeGame.Root("MeshPrototypes", "FakeRifleHand", null, "SID=FakeRifleHand|MeshPath=" + PackageSet.ObjectPath("SkeletalMesh", Hand)),
                FakeGame.Root("MeshPrototypes", "FakeRifleWorld", null, "SID=FakeRifleWorld|MeshPath=" + PackageSet.ObjectPath("StaticMesh", World)) });
        }

        /// <summary>The fake rifle, in cm: a 64-sided barrel along X and a box receiver, 264
        /// triangles, so a copy of it is more than a likeness check lets pass.</summary>
        public static List<SrcVert[]> RifleTris()
        {
            var t = new List<SrcVert[]>();
            const int n = 64;
            for (int i = 0; i < n; i++)
            {
                double a0 = 2 * Math.PI * i / n, a1 = 2 * Math.PI * (i + 1) / n;
                SrcVert p0 = V(20, Math.Cos(a0), 5 + Math.Sin(a0)), p1 = V(20, Math.Cos(a1), 5 + Math.Sin(a1));
                SrcVert q0 = V(90, Math.Cos(a0), 5 + Math.Sin(a0)), q1 = V(90, Math.Cos(a1), 5 + Math.Sin(a1));
                t.Add(new[] { p0, q0, q1 }); t.Add(new[] { p0, q1, p1 });
                t.Add(new[] { V(20, 0, 5), p0, p1 }); t.Add(new[] { V(90, 0, 5), q1, q0 });
            }
            t.AddRange(Box(-30, -3, -4, 20, 3, 8));
            return t;
        }

        static SrcVert V(double x, double y, double z) { return new SrcVert { P = new[] { x, y, z }, Uv = new[] { x / 100, z / 20 } }; }

        static List<SrcVert[]> Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            double[][] c = { new[] { x0, y0, z0 }, new[] { x1, y1, z1 } };
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
            Func<int, SrcVert> corner = k => V(c[(k >> 2) & 1][0], c[(k >> 1) & 1][1], c[k & 1][2]);
            var t = new List<SrcVert[]>();
            foreach (var f in faces) { t.Add(new[] { corner(f[0]), corner(f[1]), corner(f[2]) }); t.Add(new[] { corner(f[0]), corner(f[2]), corner(f[3]) }); }
            return t;
        }

        /// <summary>The empty unversioned property header (one last run, nothing encoded), then the native part.</summary>
        static byte[] NoProps(byte[] native)
        {
            var o = new byte[2 + native.Length];
            o[1] = 1;
            Buffer.BlockCopy(native, 0, o, 2, native.Length);
            return o;
        }

        /// <summary>A cooked static mesh: one LOD, one section, inline buffers, no cards or
        /// distance fields. A template carries an emptied Nanite block and its
        /// material slot on import 0; the rifle has neither.</summary>
        static byte[] StaticMesh(List<SrcVert[]> tris, bool template)
        {
            List<MeshVertex> verts; List<int[]> idx;
            Geometry.BuildVertices(tris, out verts, out idx);
            var flat = new List<int>();
            foreach (var i in idx) flat.AddRange(i);
            var b = new SmBuffers
            {
                Strip = new byte[] { 0, 12 }, PosStride = 12, PosNum = (uint)verts.Count,
                Pos = BulkArray.Of(12, verts.Count, MeshMath.Positions(verts)), VbStrip = new byte[2],
                UvNum = 1, VbNum = (uint)verts.Count, Tangents = BulkArray.Of(8, verts.Count, MeshMath.TangentBlob(verts)),
                Uvs = BulkArray.Of(4, verts.Count, MeshMath.HalfUvs(verts, 1)), ColStrip = new byte[2],
                Ib = IndexBuf.Of(flat, false), Dib = IndexBuf.Of(flat, false), SamplerAll = new MeshSampler(),
            };
            b.Samplers.Add(new MeshSampler());
            var lod = new SmLod { Strip = new byte[2], Inlined = 1, HasRt = 0, Buffers = b, SizesTail = new byte[12] };
            lod.Sections.Add(new SmSection { Tris = idx.Count, MaxV = (uint)verts.Count - 1 });
            var nanite = template ? new NaniteBlock { Strip = new byte[2], PagesBulk = 0x5A17 } : new NaniteBlock { Strip = new byte[] { 2, 0 } };
            var r = new SmRender { InlinedLods = 1, Nanite = nanite, CardStrip = new byte[] { 2, 0 }, DfStrip = new byte[] { 2, 0 },
                TailStrip = new byte[2], Bounds = MeshMath.BoundsOf(verts).Bounds };
            r.Lods.Add(lod);
            for (int i = 0; i < 14; i++) r.Screen.Add(new KeyValuePair<uint, float>(0, 0));
            var m = new StaticMeshNative { Strip = new byte[2], Cooked = 1, LightingGuid = new byte[16], Render = r, Tail = new byte[0] };
            if (template) { var slot = new byte[36]; BitConverter.GetBytes(-1).CopyTo(slot, 0); m.Materials.Add(slot); }
            return NoProps(m.Write());
        }

        /// <summary>The hand mesh: a three-bone skeleton (names 2-4 of the package's name batch),
        /// one empty material slot and one LOD without render data.</summary>
        static byte[] HandMesh()
        {
            var sk = new SkRefSkeleton();
            double[][] at = { new double[] { 0, 0, 0 }, new double[] { 5, 0, -4 }, new double[] { 10, 0, -2 } };
            for (int i = 0; i < Bones.Length; i++)
            {
                sk.Bones.Add(new SkBone { NameIndex = (uint)(2 + i), Parent = i == 0 ? -1 : 0 });
                sk.Pose.Add(new double[] { 0, 0, 0, 1, at[i][0], at[i][1], at[i][2], 1, 1, 1 });
            }
            var m = new SkeletalMeshNative { Strip = new byte[2], Bounds = new double[] { 15, 0, 2, 45, 3, 6, 46 }, Skeleton = sk, Cooked = 1,
                Nanite = new NaniteBlock { Strip = new byte[] { 2, 0 } }, Tail = new byte[0] };
            m.Materials.Add(new SkMaterial { Slot = new byte[8], Uv = new byte[24] });
            m.Lods.Add(new SkLod { Strip = new byte[] { 2, 0 }, Required = new byte[0] });
            return NoProps(m.Write());
        }

        /// <summary>A material instance whose TextureParameterValues bind names 2-4 of the name
        /// batch to imports 0-2 (the textures, in Slots order).</summary>
        static byte[] MicExport()
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write((ushort)0x300);                    // one run: property 0, last
            w.Write(Slots.Length);
            for (int i = 0; i < Slots.Length; i++)
            {
                w.Write((ushort)0x500);                // ParameterInfo, ParameterValue
                w.Write((ushort)0x300); w.Write(2 + i); w.Write(0);
                w.Write(-(i + 1));
            }
            return s.ToArray();
        }

        /// <summary>A 64x64 virtual texture of one layer: 32-pixel tiles with a 4-pixel border,
        /// two mips (four tiles and one) in one chunk of the .ubulk, filled with a flat colour.</summary>
        static byte[] VirtualTexture(string pf, out byte[] bulk)
        {
            const int tile = 32, border = 4, phys = tile + 2 * border;
            var px = new byte[phys * phys * 3];
            for (int i = 0; i < phys * phys; i++) { px[3 * i] = 128; px[3 * i + 1] = 128; px[3 * i + 2] = 255; }
            byte[] one = Bc.Encode(pf, px, phys, phys);
            bulk = new byte[5 * one.Length];
            for (int k = 0; k < 5; k++) Buffer.BlockCopy(one, 0, bulk, k * one.Length, one.Length);
            var vt = new MemoryStream();
            var v = new BinaryWriter(vt);
            v.Write(0); v.Write(1); v.Write(2); v.Write(2); v.Write(tile); v.Write(border);
            Action<int[]> arr = a => { v.Write(a.Length); foreach (int x in a) v.Write(x); };
            arr(new[] { one.Length });
            v.Write(2); v.Write(64); v.Write(64);
            arr(new[] { 0, 0 });
            arr(new[] { 0, 4 * one.Length });
            v.Write(2);
            v.Write(2); v.Write(2); v.Write(4); arr(new[] { 0 }); arr(new[] { 0 });
            v.Write(1); v.Write(1); v.Write(1); arr(new[] { 0 }); arr(new[] { 0 });
            arr(new[] { 0 }); arr(new[] { 0, 4 }); arr(new int[0]);
            LegacyLocresWriter.FString(v, pf); v.Write(new byte[16]);
            v.Write(1);
            using (var h = SHA1.Create()) v.Write(h.ComputeHash(bulk));
            v.Write(bulk.Length); v.Write(0); v.Write((byte)0); v.Write(0); v.Write(0);
            byte[] block = vt.ToArray();

            var e = new MemoryStream();
            var w = new BinaryWriter(e);
            w.Write((ushort)0x100);
            w.Write(2); w.Write(0);                        // the pixel format name: name 2 of the batch
            long skipBase = e.Length;
            w.Write(0L); w.Write(new byte[16]);
            w.Write(64); w.Write(64); w.Write(0);
            LegacyLocresWriter.FString(w, pf);
            w.Write(0); w.Write(0);                        // no inline mips
            w.Write(1);                                    // virtual
            w.Write(block);
            long end = e.Length;
            w.Write(0L);                                   // the format list ends
            byte[] o = e.ToArray();
            BitConverter.GetBytes(end - skipBase).CopyTo(o, (int)skipBase);
            return o;
        }

        static void Add(PackageSet set, string path, string classPath, byte[] export, IList<string> names, IList<string> imports, byte[] bulk)
        {
            var z = Package(path, classPath, export, names, imports, bulk == null ? 0 : bulk.Length);
            set.Add(new AssetOut { Package = path, Export = z.Serialize(), Bulk = bulk, Entry = ZenEdit.StoreEntry(z) });
        }

        /// <summary>An unversioned zen package with one public export of a script class: names
        /// are the path, its short name, then the given ones; imports are the given packages
        /// (import k of package k, hashed by its object name); one separate-file bulk entry when
        /// bulkSize is above 0; the data ends with the package tag.</summary>
        static ZenPackage Package(string path, string classPath, byte[] export, IList<string> names, IList<string> imports, long bulkSize)
        {
            var z = new ZenPackage();
            z.Names.Add(path);
            z.Names.Add(ZenHash.ShortName(path));
            if (names != null) z.Names.AddRange(names);
            var imp = imports ?? new string[0];
            z.ImportedPackageNames.AddRange(imp.OrderBy(ZenHash.PackageId));
            foreach (string s in imp) z.ImportedNumbers.Add(0);
            var mid = new MemoryStream();
            var w = new BinaryWriter(mid);
            w.Write(bulkSize > 0 ? 32L : 0L);
            if (bulkSize > 0) { w.Write(0L); w.Write(-1L); w.Write(bulkSize); w.Write(BulkEntry.SeparateFile); w.Write(0); }
            int hashesAt = (int)mid.Length;
            foreach (string s in imp) w.Write(ZenHash.ExportHash(ZenHash.ShortName(s)));
            for (int k = 0; k < imp.Count; k++) w.Write(ZenEdit.PackageImport(z.ImportedPackageNames.IndexOf(imp[k]), k));
            int exportAt = (int)mid.Length;
            w.Write(0UL); w.Write((ulong)export.Length);
            w.Write(1); w.Write(0);
            w.Write(ulong.MaxValue); w.Write(1UL << 62 | ClassIds.Id(classPath)); w.Write(ulong.MaxValue); w.Write(ulong.MaxValue);
            w.Write(ZenHash.ExportHash(ZenHash.ShortName(path)));
            w.Write(9u); w.Write(new byte[4]);
            w.Write(0); w.Write(0); w.Write(0); w.Write(1); // export bundle: create, serialize
            w.Write(new byte[20]);                         // dependency bundle header, no entries
            z.Mid = mid.ToArray();
            int[] at = { hashesAt, hashesAt + 8 * imp.Count, exportAt, exportAt + 72, exportAt + 88, exportAt + 108, exportAt + 108 };
            Array.Copy(at, z.OffsRel, 7);
            var body = new byte[export.Length + 4];
            Buffer.BlockCopy(export, 0, body, 0, export.Length);
            BitConverter.GetBytes(ZenPackage.PackageTag).CopyTo(body, export.Length);
            z.Body = body;
            return z;
        }
    }
}
