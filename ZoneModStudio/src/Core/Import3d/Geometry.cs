/*
 * Moves triangle soups (arrays of three source vertices) between frames and welds them into an
 * indexed mesh. ToLocal and Offset transform single vertices, Map applies such a function to every
 * triangle, and WithBone pins all vertices to one bone. BuildVertices derives a tangent frame per
 * triangle from its UV deltas, keys each vertex on rounded attributes, and reuses the index of the
 * first vertex with an equal key. Centroid and Points read positions back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Zen;
using static ZoneModStudio.Core.Zen.PyNum;

namespace ZoneModStudio.Core.Import3d;

/// <summary>
/// Pure triangle transforms and the dedup that turns a triangle soup into an indexed mesh —
/// by position to 1 µm, normal to 0.001, uv to 1e-5, tangent sign and bone.
/// </summary>
public static class Geometry
{
    public static SrcVert ToLocal(SrcVert v, double[] q, double[] t)
    {
        // Undoing the pose subtracts t before rotating by the conjugate of q, because rotation and
        // translation do not commute; normals are only rotated.
        var qi = V.QConj(q);
        return v.With(V.QRot(qi, V.Sub(v.P, t)), v.N is null ? null : V.QRot(qi, v.N));
    }

    /// <summary>
    /// A pure translation leaves directions unchanged, so the normal is passed through.
    /// </summary>
    public static SrcVert Offset(SrcVert v, double[] o) => v.With(V.Sub(v.P, o), v.N);

    /// <summary>
    /// A triangle under a per-vertex function, with the winding untouched — a mirroring is a
    /// reflection, not a flip, and handedness is per triangle against the dedup key, not something
    /// a strip-fed swap could keep valid.
    /// </summary>
    public static List<SrcVert[]> Map(IEnumerable<SrcVert[]> tris, Func<SrcVert, SrcVert> f)
    {
        var res = new List<SrcVert[]>();
        foreach (var t in tris)
        {
            res.Add([f(t[0]), f(t[1]), f(t[2])]);
        }
        return res;
    }

    /// <summary>Every vertex pinned to one bone — an assembled part is a single rigid body.</summary>
    public static List<SrcVert[]> WithBone(IEnumerable<SrcVert[]> tris, int bone) =>
        Map(tris, v => new SrcVert { P = v.P, N = v.N, Uv = v.Uv, Bone = bone });

    /// <summary>
    /// Two vertices share an index only if every rounded component matches; the tangent sign is
    /// part of the key, so vertices whose UV handedness differs stay split.
    /// </summary>
    static string Key(SrcVert v, double[] n, int sign)
    {
        var sb = new StringBuilder(160);
        for (int i = 0; i < 3; i++) sb.Append(MeshMath.Key(Round(v.P[i], 4))).Append('|');
        for (int i = 0; i < 3; i++) sb.Append(MeshMath.Key(Round(n[i], 3))).Append('|');
        for (int i = 0; i < 2; i++) sb.Append(MeshMath.Key(Round(v.Uv[i], 5))).Append('|');
        sb.Append(sign).Append('|').Append(v.Bone);
        return sb.ToString();
    }

    public static void BuildVertices(IList<SrcVert[]> tris, out List<MeshVertex> verts, out List<int[]> outTris)
    {
        verts = [];
        outTris = [];
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var t in tris)
        {
            var a = t[0]; var b = t[1]; var c = t[2];
            var e1 = V.Sub(b.P, a.P); var e2 = V.Sub(c.P, a.P);
            double du1 = b.Uv[0] - a.Uv[0], dv1 = b.Uv[1] - a.Uv[1];
            double du2 = c.Uv[0] - a.Uv[0], dv2 = c.Uv[1] - a.Uv[1];
            // den is the 2×2 UV determinant; solving it gives the edge combinations along which u
            // and v grow. Example: uv a(0,0), b(1,0), c(0,1) gives den 1, uDir = e1, vDir = e2.
            double den = du1 * dv2 - du2 * dv1;
            double[] uDir, vDir;
            // With degenerate UVs (|den| ≤ 1e-12), the first edge and the face normal stand in.
            if (Math.Abs(den) > 1e-12)
            {
                uDir = new double[3]; vDir = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    uDir[i] = (e1[i] * dv2 - e2[i] * dv1) / den;
                    vDir[i] = (e2[i] * du1 - e1[i] * du2) / den;
                }
            }
            else { uDir = e1; vDir = V.Cross(e1, e2); }
            var geo = V.Norm(V.Cross(e1, e2));
            int[] idx = new int[3];
            for (int i = 0; i < 3; i++)
            {
                var v = t[i];
                // A vertex without a normal takes the face normal.
                var n = v.N is not null ? V.Norm(v.N) : geo;
                // The part of uDir along n is removed, so the tangent is perpendicular to the
                // normal.
                var tan = V.Norm(V.Sub(uDir, V.Mul(n, V.Dot(uDir, n))));
                // +1 when n × tan points along vDir, otherwise -1.
                int sign = V.Dot(V.Cross(n, tan), vDir) >= 0 ? 1 : -1;
                var key = Key(v, n, sign);
                if (!map.TryGetValue(key, out int idx0))
                {
                    idx0 = verts.Count;
                    map[key] = idx0;
                    verts.Add(new MeshVertex { P = v.P, N = n, T = tan, Sign = sign, Uv = v.Uv, Bone = v.Bone });
                }
                idx[i] = idx0;
            }
            var p0 = verts[idx[0]].P; var p1 = verts[idx[1]].P; var p2 = verts[idx[2]].P;
            // When the welded face normal points the same way as the first vertex normal, the last
            // two indices are swapped.
            if (V.Dot(V.Cross(V.Sub(p1, p0), V.Sub(p2, p0)), verts[idx[0]].N) > 0)
                idx = [idx[0], idx[2], idx[1]];
            outTris.Add(idx);
        }
    }

    public static double[]? Centroid(IEnumerable<SrcVert[]> tris)
    {
        double sx = 0, sy = 0, sz = 0; int n = 0;
        foreach (var t in tris) foreach (var v in t) { sx += v.P[0]; sy += v.P[1]; sz += v.P[2]; n++; }
        // No vertices gives null instead of a division by zero.
        return n == 0 ? null : new[] { sx / n, sy / n, sz / n };
    }

    public static List<double[]> Points(IEnumerable<SrcVert[]> tris)
    {
        var pts = new List<double[]>();
        foreach (var t in tris) foreach (var v in t) pts.Add(v.P);
        return pts;
    }
}
