/*
 * Provides a bounds-checked byte reader and a matching writer, plus BulkArray, a length-prefixed
 * block of fixed-size elements read and written through them. Every read failure surfaces as
 * NativeFormatException.
 */
using System;
using System.IO;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Assets
{
    public sealed class NativeFormatException : Exception
    {
        public NativeFormatException(string what) : base(what) { }
    }

    /// <summary>
    /// Reads from D starting at P and never past End, an exclusive limit that may sit before the
    /// array's end; each read checks for room first, then advances P.
    /// </summary>
    public sealed class Rd
    {
        public readonly byte[] D;
        public int P;
        public readonly int End;

        public Rd(byte[] d, int p, int end) { D = d; P = p; End = end; }

        public byte[] Take(int n)
        {
            if (n < 0 || P + n > End) { throw new NativeFormatException("read " + n + " at " + P + " past " + End); }
            byte[] r = new byte[n];
            Buffer.BlockCopy(D, P, r, 0, n);
            P += n;
            return r;
        }

        void Need(int n) { if (P + n > End) { throw new NativeFormatException("read " + n + " at " + P + " past " + End); } }

        public byte U8() { Need(1); return D[P++]; }

        public ushort U16() { Need(2); ushort v = BitConverter.ToUInt16(D, P); P += 2; return v; }

        public int I32() { Need(4); int v = BitConverter.ToInt32(D, P); P += 4; return v; }

        public uint U32() { Need(4); uint v = BitConverter.ToUInt32(D, P); P += 4; return v; }

        public float F32() { Need(4); float v = BitConverter.ToSingle(D, P); P += 4; return v; }

        public double F64() { Need(8); double v = BitConverter.ToDouble(D, P); P += 8; return v; }

        /// <summary>
        /// Accepts only 0 or 1; the reported offset is where the bool starts.
        /// </summary>
        public uint B32() { uint v = U32(); if (v > 1) { throw new NativeFormatException("bool " + v + " at " + (P - 4)); } return v; }

        /// <summary>
        /// Rejects negative counts and counts above limit, which is 1&lt;&lt;26 (67108864) by
        /// default.
        /// </summary>
        public int Count(int limit) { int n = I32(); if (n < 0 || n > limit) { throw new NativeFormatException("count " + n + " at " + (P - 4)); } return n; }

        public int Count() { return Count(1 << 26); }
    }

    public sealed class Wr
    {
        readonly System.IO.MemoryStream m = new System.IO.MemoryStream();

        public void Raw(byte[] b) { m.Write(b, 0, b.Length); }

        public void U8(byte v) { m.WriteByte(v); }

        public void U16(ushort v) { Raw(BitConverter.GetBytes(v)); }

        public void I32(int v) { Raw(BitConverter.GetBytes(v)); }

        public void U32(uint v) { Raw(BitConverter.GetBytes(v)); }

        public void F32(float v) { Raw(BitConverter.GetBytes(v)); }

        public void F64(double v) { Raw(BitConverter.GetBytes(v)); }

        public long Length { get { return m.Length; } }

        public byte[] ToArray() { return m.ToArray(); }
    }

    public sealed class BulkArray
    {
        public int Elem;
        public int Count;
        public byte[] Data;

        public static BulkArray Read(Rd r)
        {
            int elem = r.I32(), count = r.Count();
            // The product is checked as a long against the bytes left, so a huge elem*count cannot
            // wrap before Take. Example: elem 12 and count 3 need 36 bytes after the two ints.
            if ((long)elem * count > r.End - r.P || elem < 0) { throw new NativeFormatException("bulk array " + elem + "x" + count); }
            return new BulkArray { Elem = elem, Count = count, Data = r.Take(elem * count) };
        }

        /// <summary>
        /// Mirrors Read's layout: element size, count, then Data's bytes.
        /// </summary>
        public void Write(Wr w)
        {
            w.I32(Elem);
            w.I32(Count);
            w.Raw(Data);
        }

        public static BulkArray Of(int elem, int count, byte[] data) { return new BulkArray { Elem = elem, Count = count, Data = data }; }
    }
}
