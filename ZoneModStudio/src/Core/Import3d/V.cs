using System;
using System.Globalization;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// Vector math on double[3], quaternions (x, y, z, w; the MeshMath ones) and 4x4 matrices as
    /// rows (double[4][4], p' = M·p with the translation in the last column).
    /// </summary>
    public static class V
    {
        /// <summary>Invariant culture, no thousands separators; FormatException or OverflowException
        /// (on .NET Framework) on bad text.</summary>
        public static double ParseExact(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static double[] Add(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        public static double[] Sub(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        public static double[] Mul(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
        public static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        public static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        /// <summary>Unit length; a zero vector stays zero.</summary>
        public static double[] Norm(double[] a)
        {
            double l = Math.Sqrt(Dot(a, a));
            return l > 0 ? Mul(a, 1 / l) : new double[3];
        }

        public static double[] QRot(double[] q, double[] v) { return MeshMath.QRot(q, v); }
        public static double[] QConj(double[] q) { return MeshMath.QConj(q); }

        public static double[][] MIdentity()
        {
            return new[] { new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 1, 0, 0 }, new[] { 0.0, 0, 1, 0 }, new[] { 0.0, 0, 0, 1 } };
        }

        public static double[][] MMul(double[][] a, double[][] b)
        {
            var m = new double[4][];
            for (int r = 0; r < 4; r++)
            {
                m[r] = new double[4];
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++) m[r][c] += a[r][k] * b[k][c];
            }
            return m;
        }

        /// <summary>Translation · rotation (unit quaternion) · scale.</summary>
        public static double[][] MTrs(double[] t, double[] q, double[] s)
        {
            double x = q[0], y = q[1], z = q[2], w = q[3];
            double[][] r =
            {
                new[] { 1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w) },
                new[] { 2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w) },
                new[] { 2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y) },
            };
            var m = MIdentity();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) m[i][j] = r[i][j] * s[j];
                m[i][3] = t[i];
            }
            return m;
        }

        public static double[] MPoint(double[][] m, double[] p)
        {
            return new[] { m[0][0] * p[0] + m[0][1] * p[1] + m[0][2] * p[2] + m[0][3],
                           m[1][0] * p[0] + m[1][1] * p[1] + m[1][2] * p[2] + m[1][3],
                           m[2][0] * p[0] + m[2][1] * p[1] + m[2][2] * p[2] + m[2][3] };
        }

        /// <summary>The upper 3x3 only: a direction, without the translation.</summary>
        public static double[] MDir(double[][] m, double[] d)
        {
            return new[] { m[0][0] * d[0] + m[0][1] * d[1] + m[0][2] * d[2],
                           m[1][0] * d[0] + m[1][1] * d[1] + m[1][2] * d[2],
                           m[2][0] * d[0] + m[2][1] * d[1] + m[2][2] * d[2] };
        }

        /// <summary>Determinant of the upper 3x3.</summary>
        public static double Det3(double[][] m)
        {
            return m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
                 - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
                 + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
        }

        /// <summary>The matrix that carries normals: the inverse transpose of the upper 3x3 (its
        /// cofactors; the scale drops out when the result is normalized). Use with MDir.</summary>
        public static double[][] MNormal(double[][] m)
        {
            var c = new double[3][];
            for (int i = 0; i < 3; i++)
            {
                c[i] = new double[3];
                int i1 = (i + 1) % 3, i2 = (i + 2) % 3;
                for (int j = 0; j < 3; j++)
                {
                    int j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                    c[i][j] = m[i1][j1] * m[i2][j2] - m[i1][j2] * m[i2][j1];
                }
            }
            // A mirrored matrix has a negative determinant; the sign is put back so normals keep
            // pointing outwards.
            if (Det3(m) < 0) for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) c[i][j] = -c[i][j];
            return c;
        }
    }
}
