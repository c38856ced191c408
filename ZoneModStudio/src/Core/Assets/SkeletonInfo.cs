/*
 * Builds a skeleton from a package's SkeletalMesh export: bone names, parent indices and local
 * poses, with component-space rotation and translation accumulated down the hierarchy, plus the
 * Skeleton property when the schema parses. FromHandMesh leaves SocketList empty; ReadSocketList
 * gathers sockets from socket-class exports, and SocketComponent turns a socket's bone-relative
 * location into component space using the accumulated transforms. The remaining types hold static
 * mesh render data and its pieces; MeshSampler, IndexBuf and NaniteBlock carry Read and Write
 * pairs that mirror each other's field order.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    public sealed class SkeletonInfo
    {
        /// <summary>
        /// Bones, Parents, Pose, ComponentQ and ComponentT are parallel lists indexed by bone
        /// index; a parent of -1 or less marks a root.
        /// </summary>
        public readonly List<string> Bones = new List<string>();
        public readonly List<int> Parents = new List<int>();
        // per bone: local/component pose and component-space transform
        public readonly List<double[]> Pose = new List<double[]>();
        /// <summary>
        /// Four-element quaternions here, three-element translations in ComponentT.
        /// </summary>
        public readonly List<double[]> ComponentQ = new List<double[]>();
        public readonly List<double[]> ComponentT = new List<double[]>();
        public readonly List<SocketInfo> SocketList = new List<SocketInfo>();

        /// <summary>Owning skeleton package ref, when the SkeletalMesh
        /// property block was available.</summary>
        public string SkeletonPackage;

        /// <summary>Streamed LOD counts, for diagnostics.</summary>
        public int LodCount, FallbackLodCount;

        /// <summary>Material package of the first slot.</summary>
        public string Material;

        public int BoneIndex(string name)
        {
            // Linear search; with duplicate names the first wins, and a missing name gives -1.
            return Bones.IndexOf(name);
        }

        public int[] ParentArray()
        {
            return Parents.ToArray();
        }

        /// <summary>Full hand skeleton parse: bone array + local pose +
        /// accumulated component transforms.</summary>
        public static SkeletonInfo FromHandMesh(ZenPackage z, SchemaSet s)
        {
            int exp = z.FindExportByClass(ClassIds.SkeletalMesh);
            // A negative index means the package has no SkeletalMesh export.
            if (exp < 0)
                throw AssetVerify.Unexpected(z.PackageName,
                    "no SkeletalMesh export");
            int start;
            var mesh = SkeletalMeshAsset.Read(z, exp, s, out start);
            var info = new SkeletonInfo
            {
                LodCount = mesh.Lods.Count,
                FallbackLodCount = mesh.FallbackLods.Count,
                Material = SkeletalMeshAsset.MaterialPackage(
                    z, mesh, 0),
            };
            for (int i = 0; i < mesh.Skeleton.Bones.Count; i++)
            {
                var b = mesh.Skeleton.Bones[i];
                // Names are resolved through the package's name table from the index and number
                // pair.
                info.Bones.Add(z.FName(b.NameIndex, b.NameNumber));
                info.Parents.Add(b.Parent);
                var q = mesh.Skeleton.Pose[i];
                info.Pose.Add(q);
                // Only pose elements 0 to 6 are used; 7 to 9 are kept in Pose but ignored here.
                var Qi = new double[] { q[0], q[1], q[2], q[3] };
                var Ti = new double[] { q[4], q[5], q[6] };
                if (b.Parent >= 0)
                {
                    // parents always precede their children
                    var Qp = info.ComponentQ[b.Parent];
                    var Tp = info.ComponentT[b.Parent];
                    // The child's local translation is rotated by the parent's component rotation
                    // and added to the parent's translation; the child's rotation is the parent's
                    // rotation times its own.
                    var rot = MeshMath.QRot(Qp, Ti);
                    info.ComponentT.Add(new double[] {
                        Tp[0] + rot[0], Tp[1] + rot[1], Tp[2] + rot[2] });
                    info.ComponentQ.Add(MeshMath.QMul(Qp, Qi));
                }
                else
                {
                    // A root's local transform is already its component transform.
                    info.ComponentT.Add(Ti);
                    info.ComponentQ.Add(Qi);
                }
            }
            // the skeleton package ref is a property, not in the stream
            var cs = s.Class("/Script/Engine.SkeletalMesh");
            try
            {
                var ps = PropertyStream.Open(z, exp, cs, s);
                var sk = ps.Find("Skeleton");
                // A negative object reference points into the import table: -1 is import 0, -3 is
                // import 2.
                if (sk != null && sk.Value is long v && v < 0)
                    info.SkeletonPackage = z.DescribeImport(
                        (int)(-v - 1));
            }
            catch (SchemaParseException) { }
            return info;
        }

        /// <summary>Collects SocketInfo from a package's exports of the
        /// given socket class.</summary>
        public static List<SocketInfo> ReadSocketList(ZenPackage z,
            SchemaSet s, ulong socketClass, string className)
        {
            var list = new List<SocketInfo>();
            var cs = s.Class(className);
            // A class the schema set does not know gives an empty list, not an error.
            if (cs == null) return list;
            foreach (var e in z.Exports)
            {
                if (e.ClassId != socketClass) continue;
                PropertyStream ps;
                try
                {
                    ps = PropertyStream.Open(z, e.Index, cs, s);
                }
                catch (SchemaParseException x)
                {
                    // Unlike FromHandMesh, a property parse failure here aborts the whole package.
                    throw AssetVerify.Unexpected(z.PackageName,
                        "socket " + e.ObjectName + ": " + x.Message);
                }
                var si = new SocketInfo { Owner = e.ObjectName };
                foreach (var p in ps.Values)
                {
                    // Zero-valued properties are skipped, so the field keeps its default.
                    if (p.Zero) continue;
                    switch (p.Name)
                    {
                        case "SocketName":
                            si.Name = p.Value as string;
                            break;
                        case "BoneName":
                            si.Bone = p.Value as string;
                            break;
                        case "RelativeLocation":
                            // A value of another type keeps the default array.
                            si.Location = p.Value as double[] ?? si.Location;
                            break;
                        case "RelativeRotation":
                            si.Rotation = p.Value as double[] ?? si.Rotation;
                            break;
                        case "RelativeScale":
                            si.Scale = p.Value as double[] ?? si.Scale;
                            break;
                    }
                }
                // Sockets without a name are dropped.
                if (si.Name != null) list.Add(si);
            }
            return list;
        }

        /// <summary>Bone component transform by bone name; null when the
        /// name is not in the skeleton.</summary>
        public double[] JointT(string joint)
        {
            int i = BoneIndex(joint);
            // Returns the stored array itself, so changes by the caller alter the skeleton.
            return i >= 0 ? ComponentT[i] : null;
        }

        public double[] JointQ(string joint)
        {
            int i = BoneIndex(joint);
            return i >= 0 ? ComponentQ[i] : null;
        }

        /// <summary>Component-space socket location; the bone-relative
        /// location when its bone is unknown; null when the socket is
        /// unknown.</summary>
        public double[] SocketComponent(string socket)
        {
            // The first socket with a matching name is used.
            foreach (var si in SocketList)
            {
                if (si.Name != socket) continue;
                // A socket with no bone looks up the empty name and so takes the bone-relative
                // path.
                int bi = BoneIndex(si.Bone ?? "");
                if (bi < 0) return si.Location;
                // The same composition as the bone accumulation in FromHandMesh.
                var rot = MeshMath.QRot(ComponentQ[bi], si.Location);
                return new double[] {
                    ComponentT[bi][0] + rot[0],
                    ComponentT[bi][1] + rot[1],
                    ComponentT[bi][2] + rot[2] };
            }
            return null;
        }
    }

    /// <summary>UV texel sampler: probability and alias tables plus the
    /// total weight.</summary>
    public sealed class MeshSampler
    {
        public byte[] Prob = new byte[0];
        public byte[] Alias = new byte[0];
        public float Total;

        public static MeshSampler Read(Rd r)
        {
            // Probability and alias items are kept as raw 4-byte elements behind their counts.
            int pn = r.Count();
            var p = r.Take(4 * pn);
            int an = r.Count();
            var a = r.Take(4 * an);
            float total = r.F32();
            return new MeshSampler { Prob = p, Alias = a, Total = total };
        }
        public void Write(Wr w)
        {
            // Counts are rebuilt as byte length divided by four.
            w.I32(Prob.Length / 4); w.Raw(Prob);
            w.I32(Alias.Length / 4); w.Raw(Alias);
            w.F32(Total);
        }
    }
    /// <summary>Buffer-internal index buffer.</summary>
    public sealed class IndexBuf
    {
        /// <summary>
        /// Nonzero means 32-bit indices, zero means 16-bit.
        /// </summary>
        public uint B32;
        public BulkArray Data;
        public uint Expand;

        public static IndexBuf Read(Rd r)
        {
            return new IndexBuf { B32 = r.B32(),
                Data = BulkArray.Read(r), Expand = r.B32() };
        }
        public void Write(Wr w)
        {
            w.U32(B32); Data.Write(w); w.U32(Expand);
        }
        /// <summary>
        /// In the 16-bit case the ushort cast keeps only the low 16 bits, so 70000 is stored as
        /// 4464.
        /// </summary>
        public static IndexBuf Of(IList<int> indices, bool b32)
        {
            byte[] data;
            if (b32)
            {
                data = new byte[indices.Count * 4];
                for (int i = 0; i < indices.Count; i++)
                    BitConverter.GetBytes((uint)indices[i]).CopyTo(data, 4 * i);
            }
            else
            {
                data = new byte[indices.Count * 2];
                for (int i = 0; i < indices.Count; i++)
                    BitConverter.GetBytes((ushort)indices[i]).CopyTo(data, 2 * i);
            }
            return new IndexBuf { B32 = (uint)(b32 ? 1 : 0),
                Data = BulkArray.Of(1, data.Length, data), Expand = 0 };
        }
        public List<int> Indices()
        {
            var r = new List<int>();
            var d = Data.Data;
            // A trailing partial element is ignored; values are decoded in the host's byte order
            // via BitConverter.
            if (B32 != 0)
                for (int i = 0; i + 4 <= d.Length; i += 4)
                    r.Add((int)BitConverter.ToUInt32(d, i));
            else
                for (int i = 0; i + 2 <= d.Length; i += 2)
                    r.Add((int)BitConverter.ToUInt16(d, i));
            return r;
        }
    }
    public sealed class SmBox
    {
        public byte Valid;
        public double[] V = new double[6];
    }
    public sealed class SmSection
    {
        public int Mat;
        public int First;
        public int Tris;
        public uint MinV, MaxV;
        /// <summary>
        /// Copy clones Flags so the copy and the original do not share the array.
        /// </summary>
        public uint[] Flags = new uint[5];
        public SmSection Copy()
        {
            return new SmSection
            {
                Mat = Mat,
                First = First,
                Tris = Tris,
                MinV = MinV,
                MaxV = MaxV,
                Flags = (uint[])Flags.Clone()
            };
        }
    }
    /// <summary>The optional exterior buffers.</summary>
    public sealed class SmBuffers
    {
        public byte[] Strip;
        public uint PosStride, PosNum;
        public BulkArray Pos;
        public byte[] VbStrip;
        public uint UvNum, VbNum, FullUv, HpTangent;
        public BulkArray Tangents, Uvs;
        public byte[] ColStrip;
        public uint ColStride, ColNum;
        public BulkArray Col;
        public IndexBuf Ib, Rib, Dib, Rdib;
        public BulkArray Rt;
        public MeshSampler SamplerAll;
        public List<MeshSampler> Samplers = new List<MeshSampler>();
    }
    public sealed class SmLod
    {
        public byte[] Strip;
        public float MaxDev;
        public uint CookedOut, Inlined;
        public uint? HasRt;
        public SmBuffers Buffers;
        public int? BulkIndex;            // when not inlined
        public byte[] StreamedMeta;
        public byte[] SizesTail;
        public List<SmSection> Sections = new List<SmSection>();
    }
    public sealed class NaniteBlock
    {
        public byte[] Strip;
        public bool Present;
        public uint Flags;
        public int PagesBulk;
        public byte[] Root = new byte[0];
        public int PageStatesN, HierN, HierRootsN, PageDepsN, ImposterN;
        public byte[] PageStates = new byte[0], Hier = new byte[0],
            HierRoots = new byte[0], PageDeps = new byte[0],
            Imposter = new byte[0];
        /// <summary>
        /// Defaults to 28 zero bytes so NumClusters and Write work on a block that was never read.
        /// </summary>
        public byte[] Tail = new byte[28];

        public static NaniteBlock Read(Rd r)
        {
            var n = new NaniteBlock { Strip = r.Take(2) };
            // With bit 1 of the first strip byte set, only the strip is stored and Present stays
            // false.
            if ((n.Strip[0] & 2) != 0) return n;    // audio-visual data stripped
            n.Present = true;
            n.Flags = r.U32();
            n.PagesBulk = r.I32();
            int len = r.Count();
            n.Root = r.Take(len);
            n.PageStatesN = r.Count();
            // Fixed element sizes: 20 bytes per page state, 208 per hierarchy node, 4 per root and
            // dependency, 2 per imposter item.
            n.PageStates = r.Take(n.PageStatesN * 20);
            n.HierN = r.Count();
            n.Hier = r.Take(n.HierN * 208);
            n.HierRootsN = r.Count();
            n.HierRoots = r.Take(n.HierRootsN * 4);
            n.PageDepsN = r.Count();
            n.PageDeps = r.Take(n.PageDepsN * 4);
            n.ImposterN = r.Count();
            n.Imposter = r.Take(n.ImposterN * 2);
            n.Tail = r.Take(28);
            return n;
        }
        public void Write(Wr w)
        {
            w.Raw(Strip);
            // Write tests the strip, not Present, so the two must agree.
            if ((Strip[0] & 2) != 0) return;
            w.U32(Flags);
            w.I32(PagesBulk);
            w.I32(Root.Length); w.Raw(Root);
            w.I32(PageStatesN); w.Raw(PageStates);
            w.I32(HierN); w.Raw(Hier);
            w.I32(HierRootsN); w.Raw(HierRoots);
            w.I32(PageDepsN); w.Raw(PageDeps);
            w.I32(ImposterN); w.Raw(Imposter);
            w.Raw(Tail);
        }

        /// <summary>0 when the block is absent.</summary>
        public int NumClusters
        {
            get
            {
                // Reads the last four bytes of the 28-byte tail (offset 24).
                return Present && Tail.Length >= 28
                    ? (int)BitConverter.ToUInt32(Tail, 24)
                    : 0;
            }
        }

        /// <summary>Zero the build flags and drop the page data and the
        /// tail; strip, presence and the bulk index ride through.</summary>
        public NaniteBlock Emptied()
        {
            // Root and the page arrays fall back to their empty defaults and the tail is zeroed,
            // so NumClusters reads 0; the strip array is shared, not copied.
            return new NaniteBlock
            {
                Strip = Strip,
                Present = Present,
                Flags = 0,
                PagesBulk = PagesBulk,
                Tail = new byte[28],
            };
        }
    }
    public sealed class SmCard
    {
        public SmBox Box;
        public uint TwoSided;
        public int N;
        public byte[] Cards;
    }
    public sealed class SmDistanceField
    {
        public byte BoxValid;
        public float[] Box = new float[6];
        public uint TwoSided;
        public byte[] Mips;
        public byte[] Always;
        public int StreamableBulk;
    }
    public sealed class SmRender
    {
        public List<SmLod> Lods = new List<SmLod>();
        public List<SmCard> Cards = new List<SmCard>();
        public byte[] CardStrip;
        public List<SmDistanceField> Dfs = new List<SmDistanceField>();
        public byte[] DfStrip;
        public uint ShareLighting;
        public double[] Bounds = new double[7];
        public List<KeyValuePair<uint, float>> Screen =
            new List<KeyValuePair<uint, float>>();
        public byte InlinedLods;
        public NaniteBlock Nanite;
        public uint RtProxy;
        public byte[] TailStrip;

        public bool CardsPresent
        {
            // Present only when bit 1 is clear in both strip bytes.
            get { return (CardStrip[0] & 2) == 0 && (CardStrip[1] & 2) == 0; }
        }
        public bool DfsPresent
        {
            get
            {
                // Unlike cards, the second strip byte is tested on bit 0.
                return (DfStrip[0] & 2) == 0 && (DfStrip[1] & 1) == 0;
            }
        }
    }
}
