using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// Whether a part's own shape looks like a game part, and how much of a model has to have that look to
    /// count as one. A large amount of matching geometry is a block on its own; a smaller overlap is asked
    /// instead, since small weapon and attachment parts really do share their geometry. A thin part that
    /// only loosely matches, and a small part against a piece of a game part, never count as strong.
    /// </summary>
    public static class LikenessPolicy
    {
        /// <summary>At or above this, matching triangles never pass on their own.</summary>
        public const int BlockTris = 200;
        /// <summary>The floor for an ask at all: below this, a match is silence.</summary>
        public const int AskTris = 64;
        /// <summary>The floor for a piece of a game part to be judged on its own.</summary>
        public const int PieceTris = 64;

        /// <summary>
        /// Shortest radius against the largest, under which the part is a slab, a rail or a hoop,
        /// whatever fitting sphere it spans.
        /// </summary>
        public const double ThinRatio = 0.10;

        /// <summary>Below this share of the larger radius, two radii are the same.</summary>
        public const double TightRel = 0.002;
        /// <summary>Share of a set's root mean square corner distance under which two corners are one.</summary>
        public const double FlatRatio = 0.0001;

        /// <summary>
        /// These tier strings are what hits and results compare against by value.
        /// </summary>
        public const string Block = "block";
        public const string Ask = "ask";

        /// <summary>A slab: thin against its own size, whatever fitting sphere it spans.</summary>
        public static bool Thin(ShapeSig own, ShapeSig game)
            { return Math.Min(own.R3, game.R3) < ThinRatio; }
        /// <summary>Thin, and the two shapes' radii not tightly the same.</summary>
        public static bool Loose(ShapeSig own, ShapeSig game)
            { return Thin(own, game) && !ShapeSigs.Tight(own, game); }
        /// <summary>
        /// A match that counts on its own: not loose by the test above, and, against a piece of a game
        /// part, not under the block floor.
        /// </summary>
        public static bool Strong(ShapeSig own, ShapeSig game)
            { return !Loose(own, game) && !(game.Piece && own.Tris < BlockTris); }
        /// <summary>The tier an amount of strong matches and of all matches gets, if any.</summary>
        public static string Tier(int strongTris, int allTris)
        {
            // For example, 250 strong triangles block, 150 strong out of 300 in all is an ask, and
            // 40 in all is nothing. A model can block only through strong matches.
            if (strongTris >= BlockTris) return Block;
            return allTris < AskTris ? null : Ask;
        }
    }

    /// <summary>
    /// What a part's shape looks like, for comparing models: the triangle count, the corner count, and the
    /// covariance of the corners with its eigenvalues divided by the largest. The ratios do not say where
    /// in the model a part sits and do not change when the model is built bigger or smaller. The square
    /// roots of the two next eigenvalues over the largest are the radii: a sphere has both near one, a
    /// plane has the last near zero.
    /// </summary>
    public sealed class ShapeSig
    {
        public int Tris;
        public int Points;
        public double R2, R3;
        public double Size;     // Spread along the main axis: the square root of the largest eigenvalue.
        public string Package;  // An outside package, when the signature was taken from one.
        public string Part;     // The node in that package.

        public bool Piece;      // A piece of a game part rather than a whole one.

        public string Key()
        {
            // The round-trip format and invariant culture make the key reproduce the exact doubles
            // under any locale. Size, Package, Part and Piece are left out, so a shape gives the
            // same key whatever its source or scale.
            return "v3|" + Tris.ToString(CultureInfo.InvariantCulture) + "|" + Points.ToString(CultureInfo.InvariantCulture) + "|"
                + R2.ToString("R", CultureInfo.InvariantCulture) + "|" + R3.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>How two signatures compare, as opposed to what one says of itself.</summary>
    public static class ShapeSigs
    {
        /// <summary>Below this, a shape is too small to compare at all.</summary>
        public const int MinTris = 12;
        /// <summary>How far two radius ratios may differ and still be the same shape.</summary>
        public const double RatioTol = 0.002;
        public const double PointTol = 0.002;
        /// <summary>The absolute floor under which two radii are the same, whatever their size.</summary>
        public const double SamePoint = 0.0001;

        /// <summary>Whether two signatures are the same shape.</summary>
        public static bool Same(ShapeSig a, ShapeSig b)
        {
            if (a == null || b == null) return false;
            // Triangle counts must match exactly, and shapes under MinTris never match, even
            // themselves. Corner allowance: 1000 against 1002 passes (allowance 2), while 100
            // against 102 fails (allowance 1).
            if (a.Tris != b.Tris || a.Tris < MinTris) return false;
            // The corner counts may differ by one, or by the point tolerance's share.
            if (Math.Abs(a.Points - b.Points) > Math.Max(1, PointTol * Math.Max(a.Points, b.Points))) return false;
            return Math.Abs(a.R2 - b.R2) <= RatioTol && Math.Abs(a.R3 - b.R3) <= RatioTol;
        }

        /// <summary>Whether both radii of two shapes agree within the relative tolerance or the absolute floor.</summary>
        public static bool Tight(ShapeSig a, ShapeSig b)
        {
            return Close(a.R2, b.R2) && Close(a.R3, b.R3);
        }

        private static bool Close(double x, double y)
        {
            // The tolerance is relative, with SamePoint as a floor near zero. 0.5 against 0.5009
            // is close (allowance 0.001), and 0.00005 against 0.00012 is close only through the
            // floor.
            return Math.Abs(x - y) <= Math.Max(RatioTol * Math.Max(x, y), SamePoint);
        }

        /// <summary>The three eigenvalues, largest first, of a symmetric matrix, the corners' own covariance.</summary>
        public static double[] Eigen3(double[,] m)
        {
            // Cyclic Jacobi rotations run on a copy, so the caller's matrix is left as it was.
            // Each rotation zeroes one off-diagonal pair, and at most 60 sweeps run.
            double[,] a = (double[,])m.Clone();
            for (int iter = 0; iter < 60; iter++)
            {
                // Off-diagonal mass against the diagonal's: stop once it is negligible.
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                double dia = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
                if (off == 0 || off <= 1e-28 * dia) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double th = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // This is the smaller root of t² + 2θt − 1 = 0, which keeps the rotation
                        // at most 45 degrees. Equal diagonals take exactly 45.
                        double t = th == 0 ? 1 : Math.Sign(th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double jp = a[k, p], jq = a[k, q];
                            a[k, p] = c * jp - s * jq;
                            a[k, q] = s * jp + c * jq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double jp = a[p, k], jq = a[q, k];
                            a[p, k] = c * jp - s * jq;
                            a[q, k] = s * jp + c * jq;
                        }
                    }
            }
            // After the sweeps the diagonal holds the eigenvalues, and sorting then reversing puts
            // the largest first.
            double[] ev = { a[0, 0], a[1, 1], a[2, 2] };
            Array.Sort(ev);
            Array.Reverse(ev);
            return ev;
        }
    }

    /// <summary>
    /// A model's triangles with their corners shared where their coordinates are exactly equal: the
    /// per-primitive tables a model is read into carry every position once per triangle, so the parts a
    /// model is built of are found by reachability along shared corners. Degenerate and duplicate
    /// triangles count as nothing.
    /// </summary>
    public sealed class ShapeMesh
    {
        private readonly double[] pts;                          // Corner coordinates by id.
        private readonly int[] corner;                          // Three corner ids per triangle, in source order.
        private readonly bool[] skip;                           // Degenerate and exact-duplicate triangles, which count as nothing.
        private readonly int[] mark, parent, rep;               // Scratch, stamped so one pass costs only the corners it touches.
        private int stamp;                                      // The current pass's stamp.
        public readonly int Tris, Kept, Points;                 // Triangles read, triangles kept, distinct corners.

        public ShapeMesh(double[] corners)
        {
            // Integer division drops values past the last whole triangle, so 20 values give two
            // triangles.
            Tris = corners.Length / 9;
            corner = new int[Tris * 3];
            skip = new bool[Tris];
            Dictionary<PointKey, int> ids = new Dictionary<PointKey, int>(Tris * 2 + 1);
            List<double> p = new List<double>(Tris * 3);
            for (int i = 0; i < Tris * 3; i++)
            {
                // Signed zero is one position: corners that only differ by sign of zero are the same shape.
                PointKey k = new PointKey { X = corners[3 * i] + 0.0, Y = corners[3 * i + 1] + 0.0, Z = corners[3 * i + 2] + 0.0 };
                int id;
                // Ids are handed out in first-seen order, so pts holds each distinct position
                // once. A NaN coordinate never equals itself, so every such corner gets its own
                // id.
                if (!ids.TryGetValue(k, out id)) { id = ids.Count; ids[k] = id; p.Add(k.X); p.Add(k.Y); p.Add(k.Z); }
                corner[i] = id;
            }
            HashSet<TriKey> seen = new HashSet<TriKey>();
            for (int t = 0; t < Tris; t++)
            {
                int a = corner[3 * t], b = corner[3 * t + 1], c = corner[3 * t + 2];
                // A triangle with a repeated corner is degenerate. It is skipped and never enters
                // seen, so Kept counts only triangles that are neither degenerate nor repeats.
                if (a == b || b == c || a == c) { skip[t] = true; continue; }
                // The three ids are sorted: (7, 2, 5) gives lo 2, hi 7 and middle 14 − 2 − 7 = 5.
                // Opposite windings of one face are therefore one triangle.
                int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
                // A triangle whose corners were already seen together, in any order, is a duplicate.
                skip[t] = !seen.Add(new TriKey { A = lo, B = a + b + c - lo - hi, C = hi });
            }
            Kept = seen.Count;
            pts = p.ToArray();
            Points = ids.Count;
            // These arrays are sized by distinct corners and reused across passes. Each pass
            // raises stamp instead of clearing them.
            mark = new int[Points]; parent = new int[Points]; rep = new int[Points];
        }

        /// <param name="xyz">Three coordinates per corner.</param>
        public static ShapeMesh Of(float[] xyz, IList<int> indices, int vertexCount)
        {
            int n = indices.Count / 3;
            List<int> triIx = new List<int>(n);
            for (int t = 0; t < n; t++)
            {
                int a = indices[3 * t], b = indices[3 * t + 1], c = indices[3 * t + 2];
                // A triangle with any index outside [0, vertexCount) is dropped whole, and indices
                // past the last full triple are ignored. xyz must hold three values for every
                // vertex below vertexCount.
                if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount) continue;
                triIx.Add(t);
            }
            double[] corners = new double[triIx.Count * 9];
            for (int t = 0; t < triIx.Count; t++)
                for (int v = 0; v < 3; v++)
                {
                    int ix = indices[3 * triIx[t] + v];
                    corners[9 * t + 3 * v] = xyz[3 * ix];
                    corners[9 * t + 3 * v + 1] = xyz[3 * ix + 1];
                    corners[9 * t + 3 * v + 2] = xyz[3 * ix + 2];
                }
            return new ShapeMesh(corners);
        }

        public static ShapeMesh FromScene(Scene scene)
        {
            List<double> all = new List<double>();
            // The flat layout assumes every tri has exactly three corners. Triangle ids then
            // follow primitive order, then triangle order within each primitive.
            foreach (ScenePrim prim in scene.Prims)
                foreach (SrcVert[] tri in prim.Tris)
                    foreach (SrcVert v in tri) { all.Add(v.P[0]); all.Add(v.P[1]); all.Add(v.P[2]); }
            return new ShapeMesh(all.ToArray());
        }

        public static List<int> Range(int from, int count)
        {
            // A zero or negative count gives an empty list.
            List<int> r = new List<int>(Math.Max(0, count));
            for (int i = 0; i < count; i++) r.Add(from + i);
            return r;
        }

        public bool Counts(int t) { return !skip[t]; }
        public List<int> All()
        {
            List<int> r = new List<int>(Kept);
            for (int t = 0; t < Tris; t++) if (!skip[t]) r.Add(t);
            return r;
        }

        /// <summary>
        /// The shape of one set of triangles. Corners that land within a relative tolerance of each other
        /// are one corner, and the triangles are then counted again over those merged corners.
        ///
        /// The mean and the spread are taken over the corners that were actually used: the corners of
        /// skipped triangles have nothing to do with its shape and must not move its centre, or a set
        /// becomes a new shape by having duplicate triangles appended.
        /// </summary>
        public ShapeSig Sig(IList<int> tris)
        {
            // A new stamp marks every corner unvisited for this pass without clearing mark.
            stamp++;
            List<int> list = new List<int>();
            int n = 0;
            double mx = 0, my = 0, mz = 0;
            foreach (int t in tris)
            {
                if (skip[t]) continue;
                n++;
                for (int v = 0; v < 3; v++)
                {
                    int id = corner[3 * t + v];
                    if (mark[id] == stamp) continue;
                    mark[id] = stamp; list.Add(id);
                    mx += pts[3 * id]; my += pts[3 * id + 1]; mz += pts[3 * id + 2];
                }
            }
            ShapeSig sig = new ShapeSig { Tris = n, Points = list.Count };
            int k = list.Count;
            // With fewer than three distinct corners there is no spread to measure, so Size, R2
            // and R3 stay 0.
            if (k < 3) return sig;
            double cx = mx / k, cy = my / k, cz = mz / k;
            double ms = 0;
            foreach (int id in list)
            {
                double x = pts[3 * id] - cx, y = pts[3 * id + 1] - cy, z = pts[3 * id + 2] - cz;
                ms += x * x + y * y + z * z;
            }
            // The merge distance scales with the set: a root mean square spread of 50 gives 0.005,
            // so the signature does not change with model scale.
            double tol = LikenessPolicy.FlatRatio * Math.Sqrt(ms / k);
            // tol fails this test only when every corner sits on the centre or a coordinate is
            // NaN. In that case no corners are merged.
            if (tol > 0)
            {
                list = Cluster(list, cx, cy, cz, tol);
                // Merging can make triangles collapse or coincide, so the count is redone over the
                // representatives. This reads rep, which Cluster has just filled for exactly these
                // corners.
                if (list.Count < k) sig.Tris = Distinct(tris);
                k = list.Count;
                sig.Points = k;
                // The centre is recomputed over the representatives.
                mx = 0; my = 0; mz = 0;
                foreach (int id in list)
                {
                    mx += pts[3 * id];
                    my += pts[3 * id + 1];
                    mz += pts[3 * id + 2];
                }
                cx = mx / k; cy = my / k; cz = mz / k;
            }
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (int id in list)
            {
                double x = pts[3 * id] - cx, y = pts[3 * id + 1] - cy, z = pts[3 * id + 2] - cz;
                xx += x * x; xy += x * y; xz += x * z;
                yy += y * y; yz += y * z; zz += z * z;
            }
            double[] ev = ShapeSigs.Eigen3(new[,] { { xx / k, xy / k, xz / k }, { xy / k, yy / k, yz / k }, { xz / k, yz / k, zz / k } });
            // Rounding can leave an eigenvalue slightly below zero, and clamping keeps the square
            // roots real. For example, corners spread like a flat square give eigenvalues near (1,
            // 1, 0), so R2 is about 1 and R3 about 0.
            for (int i = 0; i < 3; i++) ev[i] = Math.Max(0.0, ev[i]);
            sig.Size = Math.Sqrt(ev[0]);
            sig.R2 = ev[0] > 0 ? Math.Sqrt(ev[1] / ev[0]) : 0;
            sig.R3 = ev[0] > 0 ? Math.Sqrt(ev[2] / ev[0]) : 0;
            return sig;
        }

        private int Distinct(IList<int> tris)
        {
            HashSet<TriKey> keys = new HashSet<TriKey>();
            foreach (int t in tris)
            {
                if (skip[t]) continue;
                // Triangles whose merged corners repeat are dropped, and the rest are compared as
                // sorted triples, as in the constructor.
                int a = rep[corner[3 * t]], b = rep[corner[3 * t + 1]], c = rep[corner[3 * t + 2]];
                if (a == b || b == c || a == c) continue;
                int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
                keys.Add(new TriKey { A = lo, B = a + b + c - lo - hi, C = hi });
            }
            return keys.Count;
        }

        /// <summary>The grid cell a coordinate falls in, clamped so that any coordinate still fits a long.</summary>
        private static long Cell(double v, double tol)
        {
            double q = Math.Floor(v / tol);
            // Clamping keeps the cast to long defined for coordinates far beyond the tolerance.
            return (long)Math.Max(-1e15, Math.Min(1e15, q));
        }

        /// <summary>
        /// The corners the set keeps, each one that was not within the tolerance of one kept before it.
        /// Representatives are found through a grid of the tolerance's own size rather than by comparing
        /// every pair.
        /// </summary>
        private List<int> Cluster(List<int> ids, double mx, double my, double mz, double tol)
        {
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>(ids.Count);
            List<int> kept = new List<int>(ids.Count);
            double t2 = tol * tol;
            foreach (int s in ids)
            {
                // Coordinates are measured from the centre to keep cell indices small.
                double x = pts[3 * s] - mx, y = pts[3 * s + 1] - my, z = pts[3 * s + 2] - mz;
                long i = Cell(x, tol), j = Cell(y, tol), k = Cell(z, tol);
                int hit = -1;
                // Cells are one tolerance wide, so any kept corner within tol lies in one of the
                // 27 cells around this one.
                for (long di = -1; di <= 1 && hit < 0; di++)
                    for (long dj = -1; dj <= 1 && hit < 0; dj++)
                        for (long dk = -1; dk <= 1 && hit < 0; dk++)
                        {
                            List<int> bucket;
                            // The three primes fold a cell into one key, so different cells can
                            // share a bucket. The distance test below still decides, so a
                            // collision only costs time.
                            if (!grid.TryGetValue((i + di) * 73856093L ^ (j + dj) * 19349663L ^ (k + dk) * 83492791L, out bucket))
                                continue;
                            foreach (int id in bucket)
                            {
                                double dx = pts[3 * id] - mx - x, dy = pts[3 * id + 1] - my - y, dz = pts[3 * id + 2] - mz - z;
                                if (dx * dx + dy * dy + dz * dz <= t2) { hit = id; break; }
                            }
                        }
                // Clustering is greedy and depends on order: a corner joins the first kept corner
                // found within tol. A representative is always a kept corner that maps to itself,
                // so rep is one step deep.
                if (hit >= 0) { rep[s] = hit; continue; }
                rep[s] = s;
                kept.Add(s);
                long key = i * 73856093L ^ j * 19349663L ^ k * 83492791L;
                List<int> b2;
                if (!grid.TryGetValue(key, out b2)) { b2 = new List<int>(1); grid[key] = b2; }
                b2.Add(s);
            }
            return kept;
        }

        private int Find(int x)
        {
            // Path halving: each step points a node at its grandparent.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        private void Touch(int id)
        {
            // parent is reset lazily, only for the corners this pass touches.
            if (mark[id] != stamp) { mark[id] = stamp; parent[id] = id; }
        }

        /// <summary>
        /// The triangles split into the parts they reach along shared corners, in first-triangle order.
        /// Identical input gives identical output.
        /// </summary>
        public List<List<int>> Pieces(IList<int> tris)
        {
            stamp++;
            foreach (int t in tris)
            {
                if (skip[t]) continue;
                int a = corner[3 * t], b = corner[3 * t + 1], c = corner[3 * t + 2];
                Touch(a); Touch(b); Touch(c);
                // Only corners with exactly equal coordinates connect. Corners that Sig merges by
                // tolerance do not join pieces here.
                int ra = Find(a), rb = Find(b);
                if (ra != rb) parent[rb] = ra;
                int rc = Find(c);
                ra = Find(a);
                if (rc != ra) parent[rc] = ra;
            }
            // Pieces come in order of their first triangle in tris, and triangles keep their input
            // order inside each piece. Skipped triangles are in no piece.
            Dictionary<int, List<int>> byRoot = new Dictionary<int, List<int>>();
            List<List<int>> order = new List<List<int>>();
            foreach (int t in tris)
            {
                if (skip[t]) continue;
                int r = Find(corner[3 * t]);
                List<int> g;
                if (!byRoot.TryGetValue(r, out g)) { g = new List<int>(); byRoot[r] = g; order.Add(g); }
                g.Add(t);
            }
            return order;
        }

        private struct PointKey : IEquatable<PointKey>
        {
            public double X, Y, Z;
            public bool Equals(PointKey o) { return X == o.X && Y == o.Y && Z == o.Z; }
            public override bool Equals(object o) { return o is PointKey && Equals((PointKey)o); }
            public override int GetHashCode() { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
        }

        private struct TriKey : IEquatable<TriKey>
        {
            public int A, B, C;
            public bool Equals(TriKey o) { return A == o.A && B == o.B && C == o.C; }
            public override bool Equals(object o) { return o is TriKey && Equals((TriKey)o); }
            public override int GetHashCode() { return (A * 397 ^ B) * 397 ^ C; }
        }
    }

    public sealed class LikenessHit
    {
        public string Tier;         // Block or ask.
        public string Package;      // The game package the shape matches.
        public string GamePart;     // The part of that package.
        public string Kind;         // What matched: the whole model, or one of its parts or pieces.
        public string Node;         // Its source node.
        public bool Thin;
        /// <summary>
        /// Piece stays -1 unless the hit names a piece.
        /// </summary>
        public int Piece = -1;
        public int Tris;
    }

    public sealed class LikenessResult
    {
        public string Check;        // The check that ran, carried so the report shows it.
        public bool SavedIndex;
        public string ModelSig;
        public int Units;           // How many parts and pieces were compared.
        /// <summary>
        /// A block outranks asks, so a blocked result never asks.
        /// </summary>
        public bool Asks { get { return !Blocked && Hits.Exists(delegate(LikenessHit h) { return h.Tier == LikenessPolicy.Ask; }); } }
        public List<LikenessHit> Of(string tier)
            { return Hits.FindAll(delegate(LikenessHit h) { return h.Tier == tier; }); }
        public bool Blocked
            { get { return Hits.Exists(delegate(LikenessHit h) { return h.Tier == LikenessPolicy.Block; }); } }
        public readonly List<LikenessHit> Hits = new List<LikenessHit>();    // What matched.

        public static LikenessResult BlockOn(string package, string check)
        {
            LikenessResult r = new LikenessResult { Check = check };
            // This is a single whole-model block with no node, no piece and no triangle count.
            r.Hits.Add(new LikenessHit { Tier = LikenessPolicy.Block, Package = package, Kind = "whole" });
            return r;
        }
    }

    /// <summary>
    /// The stored confirmation for likeness findings: it does not say the model is the project's to give,
    /// only that this exact model's look-alikes are things the user has seen. Keyed by the model's own
    /// shape, and listing the parts it covers.
    /// </summary>
    public static class LikenessConfirm
    {
        public const string Key = "likeness";

        /// <summary>Whether an entry is a confirmation for this exact model.</summary>
        public static bool Valid(JObject rights, string modelSig)
        {
            JObject c = rights == null ? null : rights.Obj(Key);
            // The entry is valid only when it says own and its model matches this signature
            // exactly. A null signature never validates, and any change to the model's signature
            // drops the confirmation.
            return c != null && modelSig != null && c.Bool("own", false) && c.Str("model") == modelSig;
        }

        /// <summary>The record a confirmation of the asks leaves, listing the parts it covers.</summary>
        public static JObject Make(IEnumerable<LikenessHit> asks, string modelSig, string check)
        {
            JObject c = new JObject();
            // own is always written true, and Valid requires it.
            c["own"] = true;
            c["model"] = modelSig;
            c["check"] = check;
            List<object> parts = new List<object>();
            foreach (LikenessHit h in asks)
            {
                JObject part = new JObject();
                part["kind"] = h.Kind;
                part["node"] = h.Node;
                part["piece"] = h.Piece;
                part["game"] = h.Package;
                part["tris"] = h.Tris;
                parts.Add(part);
            }
            c["parts"] = parts;
            // The time is UTC in the invariant culture, so the stamp reads the same under any
            // locale.
            c["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return c;
        }
    }
}
