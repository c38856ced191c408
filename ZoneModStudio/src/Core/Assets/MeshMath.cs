/*
 * Turns vertex lists into packed byte buffers: tangent and normal pairs quantized to 8 or 16 bits,
 * float positions, UVs repeated per channel, and tables linking vertices that share a position. It
 * also computes a box-and-sphere bound and supplies quaternion helpers. Each buffer is laid out
 * vertex by vertex at a fixed stride, which StoredNormal relies on to read a normal back.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using System.Windows.Media.Media3D;
using System.Xml.Schema;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    public sealed class MeshVertex
    {
        public double[] P = new double[3];
        public double[] N = new double[3];
        public double[] T = new double[3];
        /// <summary>
        /// Multiplies the normal's fourth component in TangentBlob and TangentBlob16; 1 or -1
        /// stores 127/-127 or 32767/-32767 there.
        /// </summary>
        public int Sign = 1;
        public double[] Uv = new double[2];
        public int Bone;
    }

    public sealed class MeshBounds
    {
        /// <summary>
        /// Entries 0-2 hold the box center, 3-5 the half extents, and 6 the largest distance from
        /// that center to any vertex.
        /// </summary>
        public double[] Bounds = new double[7];
        public double[] Lo = new double[3];
        public double[] Hi = new double[3];
    }

    public static class MeshMath
    {
        /// <summary>
        /// Each component is scaled by 127, rounded half to even, clamped to -127..127 and stored
        /// as a two's-complement byte; w is truncated to a byte. Example: 0.5 gives 63.5, which
        /// rounds to 64 (0x40); -1.0 gives -127 (0x81).
        /// </summary>
        public static byte[] PackNormal(double[] v, int w)
        {
            byte[] b = new byte[4];
            for (int i = 0; i < 3; i++)
            {
                int x = (int)Math.Round(v[i] * 127.0, MidpointRounding.ToEven);
                if (x > 127) { x = 127; }
                if (x < -127) { x = -127; }
                b[i] = unchecked((byte)(sbyte)x);
            }
            b[3] = unchecked((byte)(sbyte)w);
            return b;
        }

        /// <summary>
        /// 8 bytes per vertex: the tangent with w 127 at 8i, then the normal with w 127*Sign at
        /// 8i+4.
        /// </summary>
        public static byte[] TangentBlob(IList<MeshVertex> verts)
        {
            byte[] blob = new byte[verts.Count * 8];
            for (int i = 0; i < verts.Count; i++)
            {
                PackNormal(verts[i].T, 127).CopyTo(blob, 8 * i);
                PackNormal(verts[i].N, 127 * verts[i].Sign).CopyTo(blob, 8 * i + 4);
            }
            return blob;
        }

        /// <summary>
        /// Same quantization as PackNormal with scale 32767, each component written as 16 bits in
        /// BitConverter byte order, w truncated to 16 bits at bytes 6-7.
        /// </summary>
        public static byte[] PackNormal16(double[] v, int w)
        {
            byte[] b = new byte[8];
            for (int i = 0; i < 3; i++)
            {
                double scaled = Math.Round(v[i] * 32767.0, MidpointRounding.ToEven);
                short q = (short)(scaled > 32767 ? 32767 : scaled < -32767 ? -32767 : (int)scaled);
                BitConverter.GetBytes(q).CopyTo(b, 2 * i);
            }
            BitConverter.GetBytes((short)w).CopyTo(b, 6);
            return b;
        }

        public static byte[] TangentBlob16(IList<MeshVertex> verts)
        {
            byte[] blob = new byte[verts.Count * 16];
            for (int i = 0; i < verts.Count; i++)
            {
                PackNormal16(verts[i].T, 32767).CopyTo(blob, 16 * i);
                PackNormal16(verts[i].N, 32767 * verts[i].Sign).CopyTo(blob, 16 * i + 8);
            }
            return blob;
        }

        /// <summary>
        /// Reads one vertex's normal from a TangentBlob or TangentBlob16 buffer: stride 16 selects
        /// the 16-bit layout at 16v+8, any other stride the 8-bit layout at 8v+4. w is ignored; a
        /// stored 0x81 reads as -1.0.
        /// </summary>
        public static double[] StoredNormal(byte[] tangents, int stride, int vertex)
        {
            if (stride == 16)
            {
                int o = 16 * vertex + 8;
                return new double[] { BitConverter.ToInt16(tangents, o) / 32767.0, BitConverter.ToInt16(tangents, o + 2) / 32767.0, BitConverter.ToInt16(tangents, o + 4) / 32767.0 };
            }
            {
                int o = 8 * vertex + 4;
                return new double[] { unchecked((sbyte)tangents[o]) / 127.0, unchecked((sbyte)tangents[o + 1]) / 127.0, unchecked((sbyte)tangents[o + 2]) / 127.0 };
            }
        }

        public static byte[] Positions(IList<MeshVertex> verts)
        {
            byte[] p = new byte[verts.Count * 12];
            for (int i = 0; i < verts.Count; i++)
            {
                for (int k = 0; k < 3; k++) { BitConverter.GetBytes((float)verts[i].P[k]).CopyTo(p, 12 * i + 4 * k); }
            }
            return p;
        }

        /// <summary>
        /// Vertex-major: each vertex's UV pair is written once per channel into slot i*channels+c
        /// of 4 bytes; with 2 channels, vertex 1's first copy starts at byte 8.
        /// </summary>
        public static byte[] HalfUvs(IList<MeshVertex> verts, int channels)
        {
            byte[] u = new byte[verts.Count * 4 * channels];
            for (int i = 0; i < verts.Count; i++)
            {
                ushort hu = PyNum.HalfBits(verts[i].Uv[0]), hv = PyNum.HalfBits(verts[i].Uv[1]);
                for (int c = 0; c < channels; c++)
                {
                    int o = 4 * (i * channels + c);
                    BitConverter.GetBytes(hu).CopyTo(u, o);
                    BitConverter.GetBytes(hv).CopyTo(u, o + 2);
                }
            }
            return u;
        }

        public static byte[] FloatUvs(IList<MeshVertex> verts, int channels)
        {
            byte[] u = new byte[verts.Count * 8 * channels];
            for (int i = 0; i < verts.Count; i++)
            {
                for (int c = 0; c < channels; c++)
                {
                    int o = 8 * (i * channels + c);
                    BitConverter.GetBytes((float)verts[i].Uv[0]).CopyTo(u, o);
                    BitConverter.GetBytes((float)verts[i].Uv[1]).CopyTo(u, o + 4);
                }
            }
            return u;
        }

        /// <summary>
        /// Needs at least one vertex, since verts[0] seeds the min and max. The center is the box
        /// midpoint, not the vertex average. Example: points (0,0,0) and (4,0,0) give center
        /// (2,0,0), half extents (2,0,0) and radius 2.
        /// </summary>
        public static MeshBounds BoundsOf(IList<MeshVertex> verts)
        {
            MeshBounds b = new MeshBounds();
            for (int k = 0; k < 3; k++)
            {
                double lo = verts[0].P[k], hi = verts[0].P[k];
                foreach (var v in verts) { if (v.P[k] < lo) { lo = v.P[k]; } if (v.P[k] > hi) { hi = v.P[k]; } }
                b.Lo[k] = lo; b.Hi[k] = hi;
            }
            double[] c = new double[3];
            for (int k = 0; k < 3; k++)
            {
                c[k] = (b.Lo[k] + b.Hi[k]) / 2.0;
                b.Bounds[k] = c[k];
                b.Bounds[3 + k] = (b.Hi[k] - b.Lo[k]) / 2.0;
            }
            double max = 0; bool first = true;
            foreach (var v in verts)
            {
                double dx = v.P[0] - c[0], dy = v.P[1] - c[1], dz = v.P[2] - c[2];
                double d = Math.Sqrt(PyNum.Sum(new double[] { PyNum.Pow(dx, 2.0), PyNum.Pow(dy, 2.0), PyNum.Pow(dz, 2.0) }));
                if (first || d > max) { max = d; first = false; }
            }
            b.Bounds[6] = max;
            return b;
        }

        /// <summary>
        /// Groups vertices whose positions, rounded by PyNum.Round to 4 places, give identical Key
        /// strings, then lists for each vertex the other members of its group in ascending index
        /// order. data concatenates those indices as uint; pairs holds per vertex its start in data
        /// and its count. Example: three vertices where 0 and 2 coincide give data [2,0] and pairs
        /// [(0,1),(1,0),(1,1)].
        /// </summary>
        public static void DupVertexData(IList<MeshVertex> verts, out int dataCount, out byte[] data, out int pairCount, out byte[] pairs)
        {
            string[] key = new string[verts.Count];
            Dictionary<string, List<int>> seen = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < verts.Count; i++)
            {
                string k = Key(PyNum.Round(verts[i].P[0], 4)) + "|" + Key(PyNum.Round(verts[i].P[1], 4)) + "|" + Key(PyNum.Round(verts[i].P[2], 4));
                key[i] = k;
                List<int> g;
                if (!seen.TryGetValue(k, out g)) { g = new List<int>(); seen[k] = g; }
                g.Add(i);
            }
            List<int> list = new List<int>();
            List<int[]> pairList = new List<int[]>();
            for (int i = 0; i < verts.Count; i++)
            {
                List<int> grp = new List<int>();
                foreach (int j in seen[key[i]]) { if (j != i) { grp.Add(j); } }
                pairList.Add(new int[] { list.Count, grp.Count });
                list.AddRange(grp);
            }
            dataCount = list.Count;
            data = new byte[4 * list.Count];
            for (int i = 0; i < list.Count; i++) { BitConverter.GetBytes((uint)list[i]).CopyTo(data, 4 * i); }
            pairCount = pairList.Count;
            pairs = new byte[8 * pairList.Count];
            for (int i = 0; i < pairList.Count; i++) { BitConverter.GetBytes((uint)pairList[i][0]).CopyTo(pairs, 8 * i); BitConverter.GetBytes((uint)pairList[i][1]).CopyTo(pairs, 8 * i + 4); }
        }

        public static string Key(double v)
        {
            // -0.0 compares equal to 0, so this assignment turns it into +0.0 and both zeros yield
            // the same bit-pattern key.
            if (v == 0) { v = 0; }
            return BitConverter.DoubleToInt64Bits(v).ToString("X16");
        }

        /// <summary>
        /// Rotates v by q stored as x,y,z,w, via t = 2(q.xyz × v) and v + w·t + q.xyz × t; valid
        /// for a unit quaternion. Example: (0,0,0.7071,0.7071), a 90-degree turn about z, maps
        /// (1,0,0) to (0,1,0).
        /// </summary>
        public static double[] QRot(double[] q, double[] v)
        {
            double x = q[0], y = q[1], z = q[2], w = q[3];
            double tx = 2 * (y * v[2] - z * v[1]);
            double ty = 2 * (z * v[0] - x * v[2]);
            double tz = 2 * (x * v[1] - y * v[0]);
            return new double[] { v[0] + w * tx + (y * tz - z * ty), v[1] + w * ty + (z * tx - x * tz), v[2] + w * tz + (x * ty - y * tx) };
        }

        /// <summary>
        /// Hamilton product a*b in x,y,z,w order; rotating by the result applies b first, then a.
        /// </summary>
        public static double[] QMul(double[] a, double[] b)
        {
            double ax = a[0], ay = a[1], az = a[2], aw = a[3], bx = b[0], by = b[1], bz = b[2], bw = b[3];
            return new double[] { aw * bx + ax * bw + ay * bz - az * by, aw * by - ax * bz + ay * bw + az * bx, aw * bz + ax * by - ay * bx + az * bw, aw * bw - ax * bx - ay * by - az * bz };
        }

        /// <summary>
        /// Negates the vector part; for a unit quaternion this is the inverse rotation.
        /// </summary>
        public static double[] QConj(double[] q)
        {
            return new double[] { -q[0], -q[1], -q[2], q[3] };
        }
    }
}
