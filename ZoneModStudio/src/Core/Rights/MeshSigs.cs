/*
 * Builds and compares likeness signatures for meshes and textures, and writes them to
 * tab-separated lines that Parse reads back. FromScene groups a scene's primitives by their joined
 * chain key in first-seen order, converts each vertex to UE units and hands each group to Of. Of
 * counts distinct vertices after rounding coordinates to two decimals and keeps the sorted
 * bounding extents rounded to halves. Mesh Same needs equal counts, at least MinTris triangles and
 * every extent within Tolerance. Texture signatures pair a hash with a 256-value gray thumbnail
 * from TextureLikeness, and Find returns the first source key that matches any game signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;

namespace ZoneModStudio.Core.Rights
{
    /// One mesh's signature for the likeness list: triangle and distinct-vertex counts plus the
    /// bounding-box extent rounded to half a centimetre, taken per package.
    public sealed class MeshSig
    {
        public int Tris;
        public int Points;
        /// <summary>
        /// Bounding extents, sorted smallest first and rounded to steps of 0.5.
        /// </summary>
        public double[] Extent = new double[3];
        public string Package;

        public string Line()
        {
            var ci = CultureInfo.InvariantCulture;
            return Tris.ToString(ci) + "\t" + Points.ToString(ci) + "\t" +
                Extent[0].ToString("R", ci) + "\t" + Extent[1].ToString("R", ci) + "\t" + Extent[2].ToString("R", ci) + "\t" + Package;
        }

        public static MeshSig Parse(string line)
        {
            var a = line.Split('\t');
            // Fewer than six fields gives null; any extra fields are ignored.
            if (a.Length < 6) return null;
            var ci = CultureInfo.InvariantCulture;
            return new MeshSig { Tris = int.Parse(a[0], ci), Points = int.Parse(a[1], ci),
                Extent = new[] { double.Parse(a[2], ci), double.Parse(a[3], ci), double.Parse(a[4], ci) }, Package = a[5] };
        }
    }

    public static class MeshSigs
    {
        /// <summary>
        /// Equal to one rounding step, so extents that landed on neighbouring half steps still
        /// match.
        /// </summary>
        public const double Tolerance = 0.5;
        /// <summary>
        /// Below this many triangles a mesh never counts as the same as another, even an identical
        /// one.
        /// </summary>
        public const int MinTris = 12;

        public static MeshSig Of(IEnumerable<double[]> pointsCm, int tris)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            double[] min = null, max = null;
            foreach (var p in pointsCm)
            {
                // The string key merges points that agree after rounding to two decimals, so
                // vertices repeated across triangles count once.
                set.Add(Math.Round(p[0], 2).ToString("R", CultureInfo.InvariantCulture) + "|" +
                    Math.Round(p[1], 2).ToString("R", CultureInfo.InvariantCulture) + "|" +
                    Math.Round(p[2], 2).ToString("R", CultureInfo.InvariantCulture));
                // The first point is cloned so the running min and max never write into the
                // caller's arrays.
                if (min == null) { min = (double[])p.Clone(); max = (double[])p.Clone(); }
                else for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], p[i]); max[i] = Math.Max(max[i], p[i]); }
            }
            var sig = new MeshSig { Tris = tris, Points = set.Count };
            // With no points, Extent stays all zeros and Points is 0.
            if (min != null)
            {
                var e = new[] { max[0] - min[0], max[1] - min[1], max[2] - min[2] };
                Array.Sort(e);   // rotation order must not matter: sort, then round each to half a centimetre
                // Math.Round rounds halves to even: an extent of 10.26 doubles to 20.52 and gives
                // 10.5, while 10.25 doubles to 20.5 and gives 10.0.
                for (int i = 0; i < 3; i++) sig.Extent[i] = Math.Round(e[i] * 2) / 2;
            }
            return sig;
        }

        public static bool Same(MeshSig a, MeshSig b)
        {
            // Triangle counts are already equal here, so checking MinTris on one side covers both.
            if (a == null || b == null || a.Tris != b.Tris || a.Points != b.Points || a.Tris < MinTris) return false;
            // Sorting in Of lets each axis be compared with the same-ranked axis of the other
            // mesh.
            for (int i = 0; i < 3; i++) if (Math.Abs(a.Extent[i] - b.Extent[i]) > Tolerance) return false;
            return true;
        }

        /// Signatures over an already-translated scene: one per package and, when there is more than one
        /// package, one combined over all, converted to UE units from the scene unit.
        public static List<MeshSig> FromScene(Scene s, string unit)
        {
            // An empty or null unit is treated as centimetres.
            double scale = Units.ScaleOf(string.IsNullOrEmpty(unit) ? "cm" : unit);
            var result = new List<MeshSig>();
            var byPkg = new Dictionary<string, List<SrcVert[]>>(StringComparer.Ordinal);
            var order = new List<string>();
            var all = new List<double[]>();
            int allTris = 0;
            foreach (var prim in s.Prims)
            {
                string key = string.Join("/", prim.Chain);
                List<SrcVert[]> list;
                // The order list keeps packages in first-seen order for the results.
                if (!byPkg.TryGetValue(key, out list)) { list = new List<SrcVert[]>(); byPkg[key] = list; order.Add(key); }
                list.AddRange(prim.Tris);
            }
            foreach (var key in order)
            {
                var pts = new List<double[]>();
                // Every triangle corner is added, shared ones included; Of removes the duplicates.
                foreach (var tri in byPkg[key]) foreach (var v in tri) { var p = Units.ToUe(v.P, scale); pts.Add(p); all.Add(p); }
                allTris += byPkg[key].Count;
                var mine = Of(pts, byPkg[key].Count);
                mine.Package = key;
                result.Add(mine);
            }
            // The combined "*" signature is added only when there are two or more packages.
            if (order.Count > 1) { var combined = Of(all, allTris); combined.Package = "*"; result.Add(combined); }
            return result;
        }
    }

    /// One texture's signature for the likeness list: a 64-bit difference hash plus a 256-value
    /// luminance thumbnail, taken per package.
    public sealed class TexSig
    {
        public string Package;
        public ulong Hash;
        public double[] Gray;

        public string Line()
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("T\t");
            sb.Append(Hash.ToString("x16", ci)).Append('\t');
            // Each value is clamped to 0..255 and written as two hex digits, so 256 values give
            // the 512 characters Parse expects; 300.4 becomes "ff".
            foreach (var g in Gray) sb.Append(((int)Math.Max(0d, Math.Min(255d, Math.Round(g)))).ToString("x2", ci));
            return sb.Append('\t').Append(Package).ToString();
        }

        public static TexSig Parse(string line)
        {
            var a = line.Split('\t');
            // Anything other than four fields, the "T" tag and a 512-character thumbnail gives
            // null.
            if (a.Length != 4 || a[0] != "T" || a[2].Length != 512) return null;
            var ci = CultureInfo.InvariantCulture;
            var sig = new TexSig { Hash = ulong.Parse(a[1], NumberStyles.HexNumber, ci), Gray = new double[256], Package = a[3] };
            // Values come back as whole numbers, so any fractions written by Line are lost.
            for (int i = 0; i < 256; i++) sig.Gray[i] = int.Parse(a[2].Substring(2 * i, 2), NumberStyles.HexNumber, ci);
            return sig;
        }

        /// Null for a missing or flat image: nothing to recognise there.
        public static TexSig Of(Rgba8 img, string package)
        {
            if (img == null || TextureLikeness.Flat(img)) return null;
            return new TexSig { Package = package, Hash = TextureLikeness.DHash(img), Gray = TextureLikeness.Gray16(img) };
        }

        public bool Same(TexSig other)
        {
            // Both tests must pass: a hash distance of at most 6 and a thumbnail correlation of at
            // least 0.9.
            return other != null && TextureLikeness.Distance(Hash, other.Hash) <= 6 && TextureLikeness.Correlation(Gray, other.Gray) >= 0.9;
        }

        /// `sources`: package key → image. Each source against the game signatures; returns the key of the
        /// first source that matches, else null.
        public static string Find(IEnumerable<TexSig> game, IEnumerable<KeyValuePair<string, Rgba8>> sources)
        {
            // The order of the sources decides which key is returned when several match.
            foreach (var kv in sources)
            {
                var s = Of(kv.Value, kv.Key);
                // Missing or flat images are skipped, not treated as matches.
                if (s == null) continue;
                foreach (var g in game)
                    if (s.Same(g)) { Log.Info("texture likeness: " + kv.Key + " looks like the game's " + g.Package); return kv.Key; }
            }
            return null;
        }
    }
}
