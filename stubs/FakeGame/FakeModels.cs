// STAND-IN: the model side of the fake game (see FakeGame.cs). The game's own class schemas and
// containers cannot be had, so the fake install carries a schema for its own exe only
// (zms-forge-schema.json in its root, the file the test hook SchemaSet.RegisterForTests is fed
// from) and an IoStore container, written with the project's own writers, holding one weapon mesh
// under one of the roots the shape index reads (ShapeIndex.Roots). Nothing here describes the
// real game.
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Stubs
{
    public static class FakeModels
    {
        public const string SchemaFile = "zms-forge-schema.json";
        public const string Container = "pakchunk0-Windows";
        public const string MeshPackage = "/Game/GameLite/DLCGameData/Fake/SM_FakeRifle";

        /// <summary>The schema (for the exe at exePath) and the container, into the install at root.</summary>
        public static void Write(string root, string exePath, string paksDir)
        {
            string sha = Hex.Sha256(File.ReadAllBytes(exePath));
            var classes = new JObject();
            foreach (string c in new[] { "StaticMesh", "SkeletalMesh", "Texture2D", "MaterialInstanceConstant", "StaticMeshSocket", "SkeletalMeshSocket" })
                classes["/Script/Engine." + c] = new JObject { ["props"] = new List<object>() };
            var schema = new JObject { ["exe"] = sha, ["engine"] = "fake", ["classes"] = classes, ["structs"] = new JObject() };
            File.WriteAllBytes(Path.Combine(root, SchemaFile), Json.WriteBytes(schema));

            var set = new PackageSet("Fake", "Fake");
            set.Add(new AssetOut { Package = MeshPackage, Export = Package(MeshPackage, "/Script/Engine.StaticMesh", StaticMesh(RifleTris())) });
            IoStoreWriter.Write(set.Layout(0x00FA4E0000000001UL, null), paksDir, Container);
        }

        /// <summary>The fake rifle, in cm: a 64-sided barrel along X and a box receiver, 264
        /// triangles, so a copy of it is more than a likeness check lets pass.</summary>
        public static List<SrcVert[]> RifleTris()
        {
            var t = new List<SrcVert[]>();
            Func<double, double, double, SrcVert> v = (x, y, z) => new SrcVert { P = new[] { x, y, z }, Uv = new[] { x / 100, z / 20 } };
            const int n = 64;
            for (int i = 0; i < n; i++)
            {
                double a0 = 2 * Math.PI * i / n, a1 = 2 * Math.PI * (i + 1) / n;
                SrcVert p0 = v(20, Math.Cos(a0), 5 + Math.Sin(a0)), p1 = v(20, Math.Cos(a1), 5 + Math.Sin(a1));
                SrcVert q0 = v(90, Math.Cos(a0), 5 + Math.Sin(a0)), q1 = v(90, Math.Cos(a1), 5 + Math.Sin(a1));
                t.Add(new[] { p0, q0, q1 }); t.Add(new[] { p0, q1, p1 });
                t.Add(new[] { v(20, 0, 5), p0, p1 }); t.Add(new[] { v(90, 0, 5), q1, q0 });
            }
            double[][] c = { new double[] { -30, -3, -4 }, new double[] { 20, 3, 8 } };
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
            Func<int, SrcVert> corner = k => v(c[(k >> 2) & 1][0], c[(k >> 1) & 1][1], c[k & 1][2]);
            foreach (var f in faces) { t.Add(new[] { corner(f[0]), corner(f[1]), corner(f[2]) }); t.Add(new[] { corner(f[0]), corner(f[2]), corner(f[3]) }); }
            return t;
        }

        /// <summary>A cooked static mesh body: one LOD, one section, inline buffers, no Nanite,
        /// cards or distance fields, after an empty unversioned property header.</summary>
        static byte[] StaticMesh(List<SrcVert[]> tris)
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
            var r = new SmRender { InlinedLods = 1, Nanite = new NaniteBlock { Strip = new byte[] { 2, 0 } },
                CardStrip = new byte[] { 2, 0 }, DfStrip = new byte[] { 2, 0 }, TailStrip = new byte[2], Bounds = MeshMath.BoundsOf(verts).Bounds };
            r.Lods.Add(lod);
            for (int i = 0; i < 14; i++) r.Screen.Add(new KeyValuePair<uint, float>(0, 0));
            var m = new StaticMeshNative { Strip = new byte[2], Cooked = 1, LightingGuid = new byte[16], Render = r, Tail = new byte[0] };
            byte[] native = m.Write();
            var o = new byte[2 + native.Length];
            o[1] = 1;   // the property header: one last run, nothing encoded
            Buffer.BlockCopy(native, 0, o, 2, native.Length);
            return o;
        }

        /// <summary>An unversioned zen package with one public export of a script class, no
        /// imports and no bulk data, ending with the package tag.</summary>
        static byte[] Package(string path, string classPath, byte[] export)
        {
            var z = new ZenPackage();
            z.Names.Add(path);
            z.Names.Add(ZenHash.ShortName(path));
            var mid = new MemoryStream();
            var w = new BinaryWriter(mid);
            w.Write(0L);                                   // bulk data map: empty
            w.Write(0UL); w.Write((ulong)export.Length);   // the export entry
            w.Write(1); w.Write(0);
            w.Write(ulong.MaxValue); w.Write(1UL << 62 | ClassIds.Id(classPath)); w.Write(ulong.MaxValue); w.Write(ulong.MaxValue);
            w.Write(ZenHash.ExportHash(ZenHash.ShortName(path)));
            w.Write(9u); w.Write(new byte[4]);
            w.Write(0); w.Write(0); w.Write(0); w.Write(1); // export bundle: create, serialize
            w.Write(new byte[20]);                         // dependency bundle header, no entries
            z.Mid = mid.ToArray();
            int[] at = { 8, 8, 8, 80, 96, 116, 116 };
            Array.Copy(at, z.OffsRel, 7);
            var body = new byte[export.Length + 4];
            Buffer.BlockCopy(export, 0, body, 0, export.Length);
            BitConverter.GetBytes(ZenPackage.PackageTag).CopyTo(body, export.Length);
            z.Body = body;
            return z.Serialize();
        }
    }
}
