using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// One model file as the readers leave it: nodes, triangle lists per node and material,
    /// materials and the images they point at, in the file's own units and axes.
    /// </summary>
    public sealed class Scene
    {
        public string Format;
        public string SourceFile;
        public string Generator;
        public string Copyright;
        /// <summary>The file had skins or animations, which are not read.</summary>
        public bool HadRig;
        /// <summary>Whether a normal map of this format is taken as green-down.</summary>
        public bool FlipGreenDefault;
        public readonly List<SceneNode> Nodes = new List<SceneNode>();
        public readonly List<ScenePrim> Prims = new List<ScenePrim>();
        public readonly List<SceneMaterial> Materials = new List<SceneMaterial>();
        public readonly List<SceneImage> Images = new List<SceneImage>();
        public readonly List<string> Notes = new List<string>();

        public int TriangleCount
        {
            get { int n = 0; foreach (var p in Prims) n += p.Tris.Count; return n; }
        }

        public int TextureCount { get { return Images.Count; } }

        /// <summary>The nodes that hold triangles, each as its chain joined with "/", in prim order.</summary>
        public List<string> PartNames()
        {
            var o = new List<string>();
            foreach (var p in Prims)
            {
                string n = string.Join("/", p.Chain);
                if (!o.Contains(n)) o.Add(n);
            }
            return o;
        }

        /// <summary>The longest side of the box around every triangle corner; 0 without triangles.</summary>
        public double MaxExtent()
        {
            double[] lo = null, hi = null;
            foreach (var p in Prims)
                foreach (var t in p.Tris)
                    foreach (var v in t)
                    {
                        if (lo == null) { lo = (double[])v.P.Clone(); hi = (double[])v.P.Clone(); continue; }
                        for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], v.P[i]); hi[i] = Math.Max(hi[i], v.P[i]); }
                    }
            if (lo == null) return 0;
            return Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
        }
    }

    public sealed class SceneNode
    {
        /// <summary>Position in Scene.Nodes.</summary>
        public int Index;
        public string Name;
        public int Parent = -1;
        public string[] Chain;
    }

    /// <summary>The triangles of one node with one material (-1: none).</summary>
    public sealed class ScenePrim
    {
        public int Node;
        public string Name;
        public string[] Chain;
        public int Material = -1;
        public readonly List<SrcVert[]> Tris = new List<SrcVert[]>();
    }

    /// <summary>An image index (-1: none), the channel it is read from and a factor.</summary>
    public sealed class TexSlot
    {
        public int Image = -1;
        public int Channel;
        public double Factor = 1;
        public bool FactorGiven;
    }

    public sealed class SceneMaterial
    {
        public string Name;
        /// <summary>RGBA, 0..1.</summary>
        public double[] BaseFactor = { 1.0, 1, 1, 1 };
        public int BaseImage = -1;
        public int NormalImage = -1;
        public double NormalScale = 1;
        public TexSlot Rough = new TexSlot();
        public TexSlot Metal = new TexSlot();
        public TexSlot Ao = new TexSlot();
    }

    public sealed class SceneImage
    {
        public string Name;
        /// <summary>The file reference as written in the model; null for embedded data.</summary>
        public string File;
        public string Mime;
        public byte[] Data;
        Rgba8 decoded;

        /// <summary>The pixels, decoded on first use; throws when the data is no readable image.</summary>
        public Rgba8 Decoded { get { return decoded ?? (decoded = ImageIo.Decode(Data, Name)); } }
    }

    /// <summary>
    /// One triangle corner as read: position, normal (null when the file has none), uv and bone.
    /// Unlike Core.Assets.MeshVertex it has no tangent yet and a missing normal stays null.
    /// </summary>
    public sealed class SrcVert
    {
        public double[] P;
        public double[] N;
        public double[] Uv;
        public int Bone;

        /// <summary>A copy with another position and normal.</summary>
        public SrcVert With(double[] p, double[] n) { return new SrcVert { P = p, N = n, Uv = Uv, Bone = Bone }; }
    }

    /// <summary>Where a part goes: a joint, the magazine, its rounds, the muzzle device, or nowhere.</summary>
    public enum TargetKind { Joint, Magazine, Rounds, Muzzle, Skip }

    /// <summary>The traffic light of a fit residual.</summary>
    public enum Light { Green, Yellow, Red }
}
