using System.Collections.Generic;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    // The pieces of a cooked skeletal mesh as SkeletalMeshNative reads and writes them, field for
    // field in file order (siblings of SmLod and SmBuffers in SkeletonInfo.cs).

    public sealed class SkMaterial
    {
        /// <summary>0 empty, negative import -Mat-1, positive a local export.</summary>
        public int Mat;
        public byte[] Slot;                 // 8
        public uint SerImported;
        public byte[] Imported;             // 8, only when SerImported != 0
        public byte[] Uv;                   // 24
    }

    public sealed class SkBone
    {
        public uint NameIndex, NameNumber;
        public int Parent;
    }

    public sealed class SkRefSkeleton
    {
        public readonly List<SkBone> Bones = new List<SkBone>();
        /// <summary>Ten doubles per bone: rotation (4), translation (3), scale (3).</summary>
        public readonly List<double[]> Pose = new List<double[]>();
        public readonly List<byte[]> NameMap = new List<byte[]>();   // 12-byte records
    }

    public sealed class SkSection
    {
        public byte[] Strip;
        public ushort Mat;
        public uint BaseIndex, Tris;
        public uint Recompute;
        public byte Mask;
        public uint Shadow, Rt;
        public uint BaseVertex;
        public List<int> Cloth = new List<int>();
        public byte[] BoneMap;              // uint16 bone ids
        public int NumVerts;
        public uint MaxInf;
        public byte[] ClothAsset, Clothing; // 2, 20
        public bool HasDup;
        public int DupDataCount, DupPairCount;
        public byte[] DupData, DupPairs;
        public uint Disabled;

        /// <summary>A shallow copy: the byte arrays and the cloth list are shared.</summary>
        public SkSection Copy() { return (SkSection)MemberwiseClone(); }
    }

    /// <summary>The inline buffers of one LOD.</summary>
    public sealed class SkStreamed
    {
        public byte[] Strip;
        public byte IdxSize;
        public BulkArray Indices;
        public uint PosStride, PosNum;
        public BulkArray Pos;
        public byte[] VbStrip;
        public uint UvNum, VbNum, FullUv, HpTangent;
        public BulkArray Tangents, Uvs;
        public byte[] SwStrip;
        public uint SwVariable, SwMaxInf, SwNumBones, SwNumVerts, Sw16BitIndex, Sw16BitWeight;
        public BulkArray SwData;
        public byte[] LkStrip;
        public uint LkNum;
        public BulkArray LkData;
        public bool HasColors;
        public byte[] ColStrip;
        public uint ColStride, ColNum;
        public BulkArray Col;
        /// <summary>The rest of the LOD, kept as read.</summary>
        public byte[] Trailer;
    }

    public sealed class SkLod
    {
        public byte[] Strip;
        public uint CookedOut, Inlined;
        public byte[] Required;             // uint16 bone ids
        /// <summary>Null when the LOD carries no render data.</summary>
        public List<SkSection> Sections;
        public byte[] Active;               // uint16 bone ids
        public uint BuffersSize;
        public SkStreamed Data;
    }

    /// <summary>Test and repair knobs of the mesh writers: a value of -1 or null keeps what the
    /// writer computes.</summary>
    public sealed class MeshWriteOptions
    {
        public double[] BoundsOverride;
        public int DupDataCountOverride = -1, DupPairCountOverride = -1;
        public byte[] DupDataOverride, DupPairsOverride;
        /// <summary>Passed to ZenEdit.ZeroSeparateFileBulk for the duplicate entries.</summary>
        public bool DuplicateMinusOne;
    }

    /// <summary>Where a mesh export's native data begins: after its tagged properties, read
    /// through the exe's schema for the class.</summary>
    public static class MeshNativeLocator
    {
        public static int Start(ZenPackage z, int exportIndex, SchemaSet s, string className)
        {
            ClassSchema cs = s == null ? null : s.Class(className);
            if (cs == null) throw AssetVerify.Unexpected(z.PackageName, "no schema for " + className);
            try { return PropertyStream.Open(z, exportIndex, cs, s).EndOffset; }
            catch (SchemaParseException e) { throw AssetVerify.Unexpected(z.PackageName, "properties: " + e.Message); }
        }
    }

    /// <summary>The kind of an IoStore chunk, byte 11 of its id.</summary>
    public enum ChunkType : byte
    {
        Invalid = 0, ExportBundleData = 1, BulkData = 2, OptionalBulkData = 3, MemoryMappedBulkData = 4,
        ScriptObjects = 5, ContainerHeader = 6, ExternalFile = 7, ShaderCodeLibrary = 8, ShaderCode = 9,
        PackageStoreEntry = 10,
    }
}
