using System;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>Small helpers for byte arrays.</summary>
    public static class Bytes
    {
        public static bool Equal(byte[] a, byte[] b)
        {
            // Two nulls are equal; one null against an array is not.
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // The index of the first byte that differs, the shorter length when one
        // array is a prefix of the other, or -1 when both are equal.
        public static int FirstDifference(byte[] a, byte[] b)
        {
            // Example: {1, 2} against {1, 2, 3} gives 2, and {1, 5} against {1, 2} gives 1.
            int common = Math.Min(a.Length, b.Length);
            for (int i = 0; i < common; i++) if (a[i] != b[i]) return i;
            return a.Length != b.Length ? common : -1;
        }

        // The first offset at which needle lies wholly within [from, to), or -1.
        public static int IndexOf(byte[] hay, byte[] needle, int from, int to)
        {
            // last is the final start at which the needle still fits before the bound, which is
            // clamped to the array's length.
            int last = Math.Min(to, hay.Length) - needle.Length;
            // A negative start is treated as 0.
            for (int i = Math.Max(0, from); i <= last; i++)
            {
                bool match = true;
                for (int k = 0; k < needle.Length; k++)
                {
                    if (hay[i + k] != needle[k]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Offset and length are cast to int, and a range outside the source makes BlockCopy throw.
        /// </summary>
        public static byte[] Slice(byte[] d, long offset, long length)
        {
            var r = new byte[length];
            Buffer.BlockCopy(d, (int)offset, r, 0, (int)length);
            return r;
        }
    }
}
