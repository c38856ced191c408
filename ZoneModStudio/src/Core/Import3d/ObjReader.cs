using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// .obj reader for a stated subset: v/vt/vn/f/g/o/usemtl/mtllib. Faces need 3 or more corners; polygons are ear-clipped.
    /// Other statements (smoothing groups, curves, surfaces, line and point elements) are ignored.
    ///
    /// The text is split on '\n' and every line is trimmed, so CRLF and LF endings read the same.
    /// Numbers are parsed culture-independently, so a comma decimal separator on the machine does not change a vertex.
    /// </summary>
    public static class ObjReader
    {
        public static Scene Read(string path)
        {
            if (!File.Exists(path)) throw new ZoneModStudio.Core.Diag.ZmsException("E64", path) { Args = new[] { Path.GetFileName(path) } };
            var fi = new FileInfo(path);
            // The .obj itself is capped at 64 MiB before any text is read.
            if (fi.Length > 67108864L)
                throw SceneLimits.TooBig("wmodel.why.bigfile", fi.Length >> 20, 64L);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // the files the model points at (.mtl and textures) share one budget of size and file count
            long budget = 0; int files = 0;
            var s = Parse(File.ReadAllText(path, Encoding.UTF8), dir,
                f => { var n = new FileInfo(f).Length;
                    // A single referenced file over 256 MiB fails on its own. The size is reported
                    // in MiB, for example 300 MiB is 314572800 >> 20 = 300.
                    if (n > 268435456L) throw SceneLimits.TooBig("wmodel.why.bigfile", n >> 20, 256L);
                    // The count goes up before the size check. A 33rd file fails even if it is
                    // small, and the total across files stays at or under 256 MiB.
                    if (++files > 32 || budget + n > 268435456L) throw SceneLimits.TooBigData("outside files");
                    budget += n; return File.ReadAllBytes(f); });
            s.SourceFile = path;
            return s;
        }

        static double D(string s)
        {
            try { return SceneLimits.Coord(V.ParseExact(s), s); }
            catch (FormatException) { throw SceneLimits.Unreadable("wmodel.why.cut", s); }
            catch (OverflowException) { throw SceneLimits.Unreadable("wmodel.why.cut", s); }
        }
        static int I(string s, int line)
        {
            // Only an optional sign and digits are accepted, with invariant culture. A decimal
            // point or a space makes the index unreadable.
            if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i))
                throw SceneLimits.Unreadable("wmodel.why.cut", "line " + line);
            return i;
        }
        /// <summary>A reference in the scene must point at a file inside the scene's folder. A reference that leaves the folder
        /// is rejected, so the reader never loads an arbitrary file from the computer into the project. Null when there is no
        /// folder or no reference.</summary>
        static string Inside(string dir, string rel)
        {
            if (dir == null || string.IsNullOrWhiteSpace(rel)) return null;
            // Forward slashes are converted so references written the Unix way resolve on Windows.
            var p = rel.Trim().Replace('/', Path.DirectorySeparatorChar);
            // a volume spelling, drive letter or leading separator, rooted as it stands — whatever the base folder is, it does not point next to the scene
            if (p.Contains(":") || p.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                throw SceneLimits.Unsupported("wmodel.why.outside", rel);
            // GetFullPath resolves "..", so "../x.png" ends up outside the folder and fails the
            // prefix test below.
            var full = Path.GetFullPath(Path.Combine(dir, p));
            var folder = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // the same folder compares as itself — without the separator a sibling folder named the same way would count as inside
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                throw SceneLimits.Unsupported("wmodel.why.outside", rel);
            return full;
        }
        /// <summary>Skips leading options (a dash flag and its value) of a map statement and joins the rest,
        /// so a file name with spaces stays whole.</summary>
        static string MapArg(string[] p)
        {
            int i = 1;
            while (i < p.Length - 1 && p[i].StartsWith("-", StringComparison.Ordinal)) i += 2;
            // This is null when only options remain, and image() then returns -1.
            return i < p.Length ? string.Join(" ", p, i, p.Length - i) : null;
        }

        /// <summary>
        /// The materials come from the .mtl files the model names; image references inside them become scene images, each file loaded once.
        /// A .mtl that does not resolve is noted in the scene and does not stop the read.
        /// </summary>
        public static Scene Parse(string text, string dir, Func<string, byte[]> load)
        {
            var s = new Scene { Format = "obj", FlipGreenDefault = false };
            var verts = new List<double[]>(); var uvs = new List<double[]>(); var normals = new List<double[]>();
            var mats = new Dictionary<string, int>(StringComparer.Ordinal);
            // images are keyed by their full path, so two references to one file share one image
            var images = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int image(string rel)
            {
                var full = Inside(dir, rel);
                if (full == null) return -1;
                if (images.TryGetValue(full, out var e)) return e;
                // Unlike a missing .mtl, a missing image stops the read.
                if (!File.Exists(full)) throw new ZoneModStudio.Core.Diag.ZmsException("E64", rel) { Args = new[] { rel } };
                s.Images.Add(new SceneImage { Name = Path.GetFileName(full), File = rel, Data = load(full) });
                return images[full] = s.Images.Count - 1;
            }
            // the .mtl goes through the same path rule as every other reference; a missing one is noted, and each file is read once
            var libs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void mtllib(string rel)
            {
                var full = Inside(dir, rel);
                // Only a blank or absent file is noted here. A reference leaving the folder throws
                // from Inside and stops the read.
                if (full == null || !File.Exists(full)) { s.Notes.Add("mtl missing: " + rel); return; }
                // The existence check comes first, then the set. A second mtllib of the same file
                // is neither read again nor charged against the budget again.
                if (!libs.Add(full)) return;
                SceneMaterial cur = null;
                foreach (var raw in Encoding.UTF8.GetString(load(full)).Split('\n'))
                {
                    var line = raw.Trim(); if (line.Length == 0 || line[0] == '#') continue;
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Mtl keywords are matched in any case, while .obj statements below are
                    // matched exactly.
                    switch (p[0].ToLowerInvariant())
                    {
                        case "newmtl":
                            var name = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : "mat" + s.Materials.Count;
                            cur = new SceneMaterial { Name = name, Rough = new TexSlot(), Metal = new TexSlot(), Ao = new TexSlot() };
                            // A repeated name reuses the existing material, so later statements
                            // change that one. This includes a material already created by a
                            // usemtl that came before its mtllib.
                            if (!mats.ContainsKey(name)) { if (s.Materials.Count >= 64) throw SceneLimits.TooBig("wmodel.why.bigmats", s.Materials.Count + 1, 64L); s.Materials.Add(cur); mats[name] = s.Materials.Count - 1; } else cur = s.Materials[mats[name]];
                            break;
                        case "kd": if (cur != null && p.Length >= 4) cur.BaseFactor = new[] { D(p[1]), D(p[2]), D(p[3]), 1 }; break;
                        case "pr": if (cur != null && p.Length >= 2) { cur.Rough.Factor = D(p[1]); cur.Rough.FactorGiven = true; } break;
                        case "pm": if (cur != null && p.Length >= 2) { cur.Metal.Factor = D(p[1]); cur.Metal.FactorGiven = true; } break;
                        case "map_kd": if (cur != null) cur.BaseImage = image(MapArg(p)); break;
                        // A new slot replaces the old one, so a Pr given before map_Pr is lost,
                        // while one given after it is kept.
                        case "map_pr": if (cur != null) cur.Rough = new TexSlot { Image = image(MapArg(p)) }; break;
                        case "map_pm": if (cur != null) cur.Metal = new TexSlot { Image = image(MapArg(p)) }; break;
                        case "map_ao": if (cur != null) cur.Ao = new TexSlot { Image = image(MapArg(p)) }; break;
                        case "map_bump": case "map_norm": case "bump": case "norm": if (cur != null) cur.NormalImage = image(MapArg(p)); break;
                    }
                }
            }
            string cur_obj = null, cur_grp = null, cur_mtl = null;
            var prims = new Dictionary<string, ScenePrim>(StringComparer.Ordinal);   // one primitive per object and material
            long tris = 0;
            var lineNo = 0;   // where a malformed line sits in the file — the report points at the line, not at a token in it
            Func<int, List<double[]>, int> idx = (i, list) =>
            {
                // OBJ indices start at 1 and a negative one counts back from the end. With 10
                // entries, 3 maps to 2 and -1 maps to 9. Zero, or anything past either end, is
                // reported against the current line.
                int ci = i > 0 ? i - 1 : list.Count + i;
                if (ci < 0 || ci >= list.Count) throw SceneLimits.Unreadable("wmodel.why.cut", "line " + lineNo);
                return ci;
            };
            // split on '\n' and trim each line, so a trailing CR is dropped and empty lines are skipped
            foreach (var raw in text.Split('\n'))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "v":
                        if (p.Length < 4) throw SceneLimits.Unreadable("wmodel.why.cut", "line " + lineNo);
                        verts.Add(new[] { D(p[1]), D(p[2]), D(p[3]) }); break;
                    // Missing u or v values read as 0.
                    case "vt": uvs.Add(new[] { p.Length > 1 ? D(p[1]) : 0, p.Length > 2 ? D(p[2]) : 0 }); break;
                    case "vn":
                        if (p.Length < 4) throw SceneLimits.Unreadable("wmodel.why.cut", "line " + lineNo);
                        normals.Add(new[] { D(p[1]), D(p[2]), D(p[3]) }); break;
                    // A new object clears the group, so a group from the previous object does not
                    // carry over.
                    case "o": cur_obj = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : null; cur_grp = null; break;
                    case "g": cur_grp = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : null; break;
                    case "usemtl": cur_mtl = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : null; break;
                    case "mtllib":
                        if (p.Length <= 1) break;
                        mtllib(string.Join(" ", p, 1, p.Length - 1)); break;
                    case "f":
                        // Fewer than three corners describes a line or a point, not a face.
                        if (p.Length < 4) throw SceneLimits.Unsupported("wmodel.why.lines", "line " + lineNo);
                        // the corner count is checked before any corner is read
                        if (p.Length - 1 > 64) throw SceneLimits.Unsupported("wmodel.why.face", (p.Length - 1).ToString(CultureInfo.InvariantCulture) + "|" + 64.ToString(CultureInfo.InvariantCulture));
                        // A face with k corners yields k-2 triangles, and k is p.Length-1, so
                        // p.Length-3 is added. "f 1 2 3 4" adds 2. This runs before any corner is
                        // read.
                        if (tris + (p.Length - 3) > 2000000L) throw SceneLimits.TooBig("wmodel.why.bigtris", tris + (p.Length - 3), 2000000L);
                        // each corner indexes v/vt/vn on its own; negative indices count from the end
                        var src = new List<SrcVert>();
                        for (int i = 1; i < p.Length; i++)
                        {
                            var comp = p[i].Split('/');
                            // Each corner gets its own copy of the position, so a change to one
                            // corner's P does not reach other faces that share the same v.
                            var v = new SrcVert { P = (double[])verts[idx(I(comp[0], lineNo), verts)].Clone(), Uv = new double[2] };
                            // The V coordinate is flipped because OBJ puts v=0 at the bottom of
                            // the image. For example, 0.25 becomes 0.75.
                            if (comp.Length > 1 && comp[1].Length > 0) { var t = uvs[idx(I(comp[1], lineNo), uvs)]; v.Uv = new[] { t[0], 1 - t[1] }; }
                            if (comp.Length > 2 && comp[2].Length > 0) v.N = V.Norm(normals[idx(I(comp[2], lineNo), normals)]);
                            src.Add(v);
                        }
                        // a group inside an object nests under it; a face without "o"/"g" goes to a node called Model
                        var chain = cur_obj != null && cur_grp != null && cur_grp != cur_obj ? new[] { cur_obj, cur_grp }
                                  : new[] { cur_grp ?? cur_obj ?? "Model" };
                        // The material is part of the key, so one node with two materials gets two
                        // primitives under the same node.
                        var key = string.Join("/", chain) + "|" + cur_mtl;
                        if (!prims.TryGetValue(key, out var prim))
                        {
                            int node = -1;
                            // When several nodes share a chain, the last match wins.
                            foreach (var n in s.Nodes) if (string.Join("/", n.Chain) == string.Join("/", chain)) node = n.Index;
                            if (node < 0)
                            {
                                int par = -1;
                                // A group under an object needs the object's node as its parent,
                                // and that node is created if it does not exist yet.
                                if (chain.Length == 2) { foreach (var n in s.Nodes) if (n.Chain.Length == 1 && n.Chain[0] == chain[0]) par = n.Index; if (par < 0) { s.Nodes.Add(new SceneNode { Index = s.Nodes.Count, Name = chain[0], Chain = new[] { chain[0] } }); par = s.Nodes.Count - 1; } }
                                s.Nodes.Add(new SceneNode { Index = s.Nodes.Count, Name = chain[chain.Length - 1], Parent = par, Chain = chain });
                                node = s.Nodes.Count - 1;
                                if (s.Nodes.Count > 4096) throw SceneLimits.TooBig("wmodel.why.bignodes", s.Nodes.Count, 4096);
                            }
                            int mi = -1;
                            // A usemtl naming a material that no .mtl defined creates a plain
                            // material with that name. Without any usemtl, the material is -1.
                            if (cur_mtl != null && !mats.TryGetValue(cur_mtl, out mi)) { if (s.Materials.Count >= 64) throw SceneLimits.TooBig("wmodel.why.bigmats", s.Materials.Count + 1, 64L); s.Materials.Add(new SceneMaterial { Name = cur_mtl, Rough = new TexSlot(), Metal = new TexSlot(), Ao = new TexSlot() }); mi = s.Materials.Count - 1; mats[cur_mtl] = mi; }
                            prim = new ScenePrim { Node = node, Name = chain[chain.Length - 1], Chain = chain, Material = mi };
                            prims[key] = prim; s.Prims.Add(prim);
                        }
                        foreach (var tri in EarClip.Triangulate(src))
                        {
                            prim.Tris.Add(tri);
                            if (++tris > 2000000L) throw SceneLimits.TooBig("wmodel.why.bigtris", tris, 2000000L);
                        }
                        break;
                }
            }
            // A file with vertices but no faces is rejected.
            if (s.TriangleCount == 0) throw SceneLimits.Unsupported("wmodel.why.notris", null);
            if (s.TriangleCount > 2000000) throw SceneLimits.TooBig("wmodel.why.bigtris", s.TriangleCount, 2000000L);
            return s;
        }
    }

    /// <summary>
    /// Ear-clip triangulation of a planar polygon in 3D. The plane is taken from the polygon's own area vector so it works on any plane;
    /// the ear test runs in the 2D projection of that plane. Winding of the output matches the input (it indexes src, never swaps).
    /// Hard cap on loop iterations so a degenerate polygon cannot hang the loader — leftover vertices are fan-triangulated instead.
    /// </summary>
    public static class EarClip
    {
        public static List<SrcVert[]> Triangulate(List<SrcVert> poly)
        {
            var res = new List<SrcVert[]>();
            if (poly.Count == 3) { res.Add(new[] { poly[0], poly[1], poly[2] }); return res; }
            var n = new double[3];
            // The area vector is summed edge by edge (Newell's method), so it stays usable on
            // non-convex and slightly non-planar polygons.
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i].P; var b = poly[(i + 1) % poly.Count].P;
                n[0] += (a[1] - b[1]) * (a[2] + b[2]);
                n[1] += (a[2] - b[2]) * (a[0] + b[0]);
                n[2] += (a[0] - b[0]) * (a[1] + b[1]);
            }
            // This drops the axis with the largest normal component, so the 2D projection keeps
            // the most area. A face in the XY plane has n=(0,0,A), so Z is dropped and u=0, w=1.
            int drop = Math.Abs(n[0]) >= Math.Abs(n[1]) && Math.Abs(n[0]) >= Math.Abs(n[2]) ? 0 : (Math.Abs(n[1]) >= Math.Abs(n[2]) ? 1 : 2);
            int u = (drop + 1) % 3, w = (drop + 2) % 3;
            // Multiplying by this sign makes a convex corner positive whether the polygon winds
            // clockwise or counter-clockwise in the projection.
            double sign = n[drop] >= 0 ? 1 : -1;
            var idx = new List<int>(); for (int i = 0; i < poly.Count; i++) idx.Add(i);
            Func<int, double[]> pt = i => new[] { poly[i].P[u], poly[i].P[w] };
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int ip = idx[(k + idx.Count - 1) % idx.Count], ic = idx[k], ins = idx[(k + 1) % idx.Count];
                    var pa = pt(ip); var pb = pt(ic); var pc = pt(ins);
                    double cross = (pb[0] - pa[0]) * (pc[1] - pa[1]) - (pb[1] - pa[1]) * (pc[0] - pa[0]);
                    if (cross * sign <= 0) continue;            // reflex corner
                    bool inside = false;
                    foreach (var j in idx)
                    {
                        if (j == ip || j == ic || j == ins) continue;
                        // The test includes the edges, so a vertex lying on the ear's boundary
                        // also blocks that ear.
                        if (InTri(pt(j), pa, pb, pc, sign)) { inside = true; break; }
                    }
                    if (inside) continue;
                    res.Add(new[] { poly[ip], poly[ic], poly[ins] });
                    idx.RemoveAt(k); cut = true; break;
                }
                // If no ear is found in a full pass, the loop stops and the fan below takes
                // whatever is left.
                if (!cut) break;
            }
            // This fans the remaining vertices from the first one. Together with the clipped ears,
            // a k-corner polygon always gives k-2 triangles.
            for (int k = 1; k + 1 < idx.Count; k++) res.Add(new[] { poly[idx[0]], poly[idx[k]], poly[idx[k + 1]] });
            return res;
        }
        static bool InTri(double[] p, double[] a, double[] b, double[] c, double sign)
        {
            double d1 = ((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0])) * sign;
            double d2 = ((c[0] - b[0]) * (p[1] - b[1]) - (c[1] - b[1]) * (p[0] - b[0])) * sign;
            double d3 = ((a[0] - c[0]) * (p[1] - c[1]) - (a[1] - c[1]) * (p[0] - c[0])) * sign;
            return d1 >= 0 && d2 >= 0 && d3 >= 0;
        }
    }

    /// <summary>
    /// One part's destination: a joint code, the magazine, its rounds, the muzzle device, or skipped.
    /// </summary>
    public sealed class PartTarget
    {
        public string Node;            // the scene node this row refers to
        public TargetKind Kind;
        /// <summary>Kind == Joint: the joint code</summary>
        public string Joint;
        public string ByNode;
        public string Word;
        public bool Guessed;

        /// <summary>
        /// Reading this through FromCode gives back the same Kind.
        /// </summary>
        public string Code
        {
            get
            {
                switch (Kind)
                {
                    case TargetKind.Joint: return Joint;
                    case TargetKind.Magazine: return "magazine";
                    case TargetKind.Rounds: return "magazine_rounds";
                    case TargetKind.Muzzle: return "muzzle_device";
                    default: return "skip";
                }
            }
        }

        /// <summary>
        /// The short forms "rounds" and "muzzle" are accepted as well. Code always writes the long
        /// forms, and null means skip. Any other code is taken as a joint code.
        /// </summary>
        public static PartTarget FromCode(string node, string code)
        {
            var t = new PartTarget { Node = node };
            switch (code)
            {
                case "magazine": t.Kind = TargetKind.Magazine; break;
                case "magazine_rounds": case "rounds": t.Kind = TargetKind.Rounds; break;
                case "muzzle_device": case "muzzle": t.Kind = TargetKind.Muzzle; break;
                case "skip": case null: t.Kind = TargetKind.Skip; break;
                default: t.Kind = TargetKind.Joint; t.Joint = code; break;
            }
            return t;
        }
    }
}
