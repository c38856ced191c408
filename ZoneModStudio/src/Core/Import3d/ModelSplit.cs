/*
 * Splits chosen scene nodes into separate parts. Triangles of all prims that share a node chain
 * are pooled, broken into connected pieces by PartMapper.SplitComponents, and regrouped into new
 * prims for each piece and material under child chains. Apply builds a new Scene that shares the
 * original's nodes, materials, images and unchanged prims, and Pieces reports how many pieces a
 * node yields.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    public static class ModelSplit
    {
        /// <summary>Split each picked node into its connected pieces, one new part
        /// per piece and material. Prims of other nodes, and nodes that hold a
        /// single piece, stay as they are.</summary>
        public static Scene Apply(Scene s, IEnumerable<string> nodes)
        {
            // A null list counts as empty, and an empty selection returns the same Scene object.
            HashSet<string> picked = new HashSet<string>(nodes ?? new string[0], StringComparer.Ordinal);
            if (picked.Count == 0) return s;
            Scene result = new Scene { Format = s.Format, SourceFile = s.SourceFile, Generator = s.Generator,
                Copyright = s.Copyright, HadRig = s.HadRig, FlipGreenDefault = s.FlipGreenDefault };
            // The lists are copied element by element, so the new Scene refers to the same node,
            // material and image objects.
            result.Nodes.AddRange(s.Nodes);
            result.Materials.AddRange(s.Materials);
            result.Images.AddRange(s.Images);
            result.Notes.AddRange(s.Notes);
            // All prims of a node are split together, so a piece that spans two
            // materials stays one piece.
            Dictionary<string, List<ScenePrim>> bundles = new Dictionary<string, List<ScenePrim>>(StringComparer.Ordinal);
            foreach (ScenePrim p in s.Prims)
            {
                // A node is identified by its chain joined with '/', e.g. Root/Gun.
                string key = string.Join("/", p.Chain);
                if (!picked.Contains(key)) { result.Prims.Add(p); continue; }
                List<SrcVert[]> bundle = new List<SrcVert[]>();
                foreach (ScenePrim q in s.Prims) if (string.Join("/", q.Chain) == key) bundle.AddRange(q.Tris);
                // Only the first prim of a picked node performs the split; later prims of that
                // node are skipped because their triangles are already pooled.
                if (!bundles.ContainsKey(key)) { bundles[key] = new List<ScenePrim>(); }
                else continue;
                List<List<SrcVert[]>> pieces = PartMapper.SplitComponents(bundle);
                // A node that stays one piece keeps all its prims unchanged, added at the position
                // of its first prim.
                if (pieces.Count < 2) { foreach (ScenePrim q in s.Prims) if (string.Join("/", q.Chain) == key) result.Prims.Add(q); continue; }
                // Keyed by array reference, so each triangle finds the material of the prim it
                // came from; any triangle not found falls back to the first prim's material.
                Dictionary<SrcVert[], int> mat = new Dictionary<SrcVert[], int>();
                foreach (ScenePrim q in s.Prims) if (string.Join("/", q.Chain) == key)
                    foreach (SrcVert[] t in q.Tris) mat[t] = q.Material;
                for (int i = 0; i < pieces.Count; i++)
                {
                    // Pieces are named after the node's last chain element and numbered from one,
                    // e.g. Gun.1 and Gun.2, giving chains such as Root/Gun/Gun.1.
                    string nm = p.Chain[p.Chain.Length - 1] + "." + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string[] chain = new string[p.Chain.Length + 1];
                    Array.Copy(p.Chain, chain, p.Chain.Length);
                    chain[p.Chain.Length] = nm;
                    // Within a piece, each material gets its own prim.
                    Dictionary<int, ScenePrim> cut = new Dictionary<int, ScenePrim>();
                    foreach (SrcVert[] t in pieces[i])
                    {
                        int m = mat.ContainsKey(t) ? mat[t] : p.Material;
                        ScenePrim cp;
                        if (!cut.TryGetValue(m, out cp))
                        {
                            // All prims of one piece share one chain array and the first prim's
                            // Node.
                            cp = new ScenePrim { Node = p.Node, Name = nm, Chain = chain, Material = m };
                            cut[m] = cp;
                            result.Prims.Add(cp);
                        }
                        cp.Tris.Add(t);
                    }
                }
            }
            return result;
        }

        public static int Pieces(Scene s, string node)
        {
            List<SrcVert[]> bundle = new List<SrcVert[]>();
            foreach (ScenePrim p in s.Prims) if (string.Join("/", p.Chain) == node) bundle.AddRange(p.Tris);
            // A node with no triangles reports 0 without calling SplitComponents.
            return bundle.Count == 0 ? 0 : PartMapper.SplitComponents(bundle).Count;
        }
    }
}
