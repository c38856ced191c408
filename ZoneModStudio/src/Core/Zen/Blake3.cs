/*
 * Computes BLAKE3-style digests of a byte range. Input is split into 1024-byte chunks, and each
 * chunk into 64-byte blocks chained through Compress. Sub merges the chunk chaining values
 * pairwise into a binary tree, and Hash writes the root's output words little-endian. A single
 * chunk skips the tree and is itself the root.
 */
using System;

namespace ZoneModStudio.Core.Zen
{
    /// <summary>
    /// BLAKE3.
    /// </summary>
    public static class Blake3
    {
        private static readonly uint[] IV = new uint[]
        {
            0x6A09E667, 0xBB67AE85, 0x3C6EF372, 0xA54FF53A,
            0x510E527F, 0x9B05688C, 0x1F83D9AB, 0x5BE0CD19
        };
        /// <summary>
        /// Each of the first six rounds ends by reordering the 16 message words with this table, so
        /// each round feeds G in a different order.
        /// </summary>
        private static readonly int[] Perm = new int[] { 2, 6, 3, 10, 7, 0, 4, 13, 1, 11, 12, 5, 9, 14, 15, 8 };

        /// <summary>
        /// Bit flags OR'd into state word 15; a one-block chunk carries both ChunkStart and
        /// ChunkEnd.
        /// </summary>
        private const uint ChunkStart = 1, ChunkEnd = 2, Parent = 4, Root = 8;

        private static uint R(uint x, int n) { return (x >> n) | (x << (32 - n)); }

        private static void G(uint[] s, int a, int b, int c, int d, uint x, uint y)
        {
            s[a] = s[a] + s[b] + x; s[d] = R(s[d] ^ s[a], 16);
            s[c] = s[c] + s[d]; s[b] = R(s[b] ^ s[c], 12);
            s[a] = s[a] + s[b] + y; s[d] = R(s[d] ^ s[a], 8);
            s[c] = s[c] + s[d]; s[b] = R(s[b] ^ s[c], 7);
        }

        /// <summary>
        /// Returns 16 words: the first 8 are the next chaining value, and all 16 are the output
        /// when Root is set.
        /// </summary>
        private static uint[] Compress(uint[] cv, uint[] m, ulong counter, uint len, uint flags)
        {
            var s = new uint[16];
            Array.Copy(cv, s, 8);
            s[8] = IV[0]; s[9] = IV[1]; s[10] = IV[2]; s[11] = IV[3];
            s[12] = (uint)counter; s[13] = (uint)(counter >> 32); s[14] = len; s[15] = flags;
            var b = (uint[])m.Clone();
            var p = new uint[16];
            for (int r = 0; r < 7; r++)
            {
                G(s, 0, 4, 8, 12, b[0], b[1]); G(s, 1, 5, 9, 13, b[2], b[3]);
                G(s, 2, 6, 10, 14, b[4], b[5]); G(s, 3, 7, 11, 15, b[6], b[7]);
                G(s, 0, 5, 10, 15, b[8], b[9]); G(s, 1, 6, 11, 12, b[10], b[11]);
                G(s, 2, 7, 8, 13, b[12], b[13]); G(s, 3, 4, 9, 14, b[14], b[15]);
                if (r < 6) { for (int i = 0; i < 16; i++) p[i] = b[Perm[i]]; var t = b; b = p; p = t; }
            }
            var o = new uint[16];
            for (int i = 0; i < 8; i++) { o[i] = s[i] ^ s[i + 8]; o[i + 8] = s[i + 8] ^ cv[i]; }
            return o;
        }

        private static uint[] Words(byte[] d, int off, int len)
        {
            var m = new uint[16];
            // Packs bytes little-endian into words; words past len stay zero, so a short last
            // block is zero-padded.
            for (int i = 0; i < len; i++) m[i >> 2] |= (uint)d[off + i] << (8 * (i & 3));
            return m;
        }

        private static uint[] ChunkOut(byte[] d, int off, int len, ulong counter, bool root, out uint[] cv)
        {
            cv = (uint[])IV.Clone();
            // An empty input still compresses one zero-length block; 100 bytes gives 2 blocks, the
            // second of 36 bytes.
            int blocks = Math.Max(1, (len + 63) / 64);
            uint[] last = null;
            for (int b = 0; b < blocks; b++)
            {
                int bl = b == blocks - 1 ? len - 64 * b : 64;
                uint flags = 0;
                if (b == 0) flags |= ChunkStart;
                // Root goes only on the final block, and only when this chunk is the whole input.
                if (b == blocks - 1) { flags |= ChunkEnd; if (root) flags |= Root; }
                last = Compress(cv, Words(d, off + 64 * b, bl), counter, (uint)bl, flags);
                var next = new uint[8];
                Array.Copy(last, next, 8);
                cv = next;
            }
            return last;
        }

        private static uint[] ParentCv(uint[] l, uint[] r, bool root)
        {
            var m = new uint[16];
            Array.Copy(l, 0, m, 0, 8);
            Array.Copy(r, 0, m, 8, 8);
            return Compress(IV, m, 0, 64, Parent | (root ? Root : 0u));
        }

        private static uint[] Sub(uint[][] cvs, int lo, int hi, bool root)
        {
            int n = hi - lo;
            if (n == 1) return cvs[lo];
            // k is the largest power of two below n, so the left subtree is always complete: n = 5
            // splits 4 + 1, n = 3 splits 2 + 1.
            int k = 1; while (k * 2 < n) k *= 2;
            uint[] left = Sub(cvs, lo, lo + k, false);
            uint[] right = Sub(cvs, lo + k, hi, false);
            uint[] pc = ParentCv(left, right, root);
            // Only the root keeps all 16 words; inner nodes pass on 8-word chaining values.
            if (root) return pc;
            var next = new uint[8];
            Array.Copy(pc, next, 8);
            return next;
        }

        /// <summary>BLAKE3 of <paramref name="length"/> bytes at <paramref name="offset"/>, outLen bytes of output.</summary>
        public static byte[] Hash(byte[] d, int offset, int length, int outLen)
        {
            uint[] root; uint[] cv;

            if (length <= 1024)
            {
                root = ChunkOut(d, offset, length, 0, true, out cv);
            }
            else
            {
                // For length 2500, n = 3 and the last chunk holds 452 bytes; each chunk's index is
                // its counter.
                int n = (length + 1023) / 1024;
                var cvs = new uint[n][];
                for (int c = 0; c < n; c++)
                {
                    int cl = Math.Min(1024, length - c * 1024);
                    ChunkOut(d, offset + c * 1024, cl, (ulong)c, false, out cvs[c]);
                }
                root = Sub(cvs, 0, n, true);
            }

            var o = new byte[outLen];
            // Byte i is byte i % 4 of root word i / 4, so an outLen of 20 reads words 0 to 4.
            for (int i = 0; i < outLen; i++) o[i] = (byte)(root[i / 4] >> (8 * (i % 4)));
            return o;
        }
    }
}
