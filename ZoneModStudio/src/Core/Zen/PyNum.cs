using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ZoneModStudio.Core.Zen
{
    /// <summary>
    /// Arithmetic helpers that follow Python's and NumPy's rounding.
    /// </summary>
    /// <remarks>
    /// <see cref="Pow"/> calls the C runtime's <c>pow</c> first and falls back to
    /// <c>Math.Pow</c> when that is missing, with <c>x ** 2</c> taken as <c>x * x</c>.
    /// </remarks>
    public static class PyNum
    {
        /// <summary>
        /// 0 means untried, 1 means the CRT call worked, and -1 means it is missing; once it is -1,
        /// every call takes the managed path.
        /// </summary>
        private static int crt;
        [DllImport("ucrtbase.dll", EntryPoint = "pow", CallingConvention = CallingConvention.Cdecl)]
        private static extern double CrtPow(double x, double y);

        public static double Pow(double x, double y)
        {
            if (crt >= 0)
            {
                try { double r = CrtPow(x, y); crt = 1; return r; }
                catch (DllNotFoundException) { crt = -1; }
                catch (EntryPointNotFoundException) { crt = -1; }
            }
            // This shortcut and Math.Pow apply only without the CRT; with it, pow(x, 2) also comes
            // from the CRT.
            if (y == 2) return x * x;
            return Math.Pow(x, y);
        }

        /// <summary>A compensated (Neumaier) sum of float64 values.</summary>
        public static double Sum(params double[] items)
        {
            if (items.Length == 0) return 0;
            // Adding to 0.0 turns a leading -0.0 into +0.0. c gathers the low bits lost at each
            // addition, taken from whichever operand was larger.
            double s = 0.0 + items[0], c = 0;
            for (int i = 1; i < items.Length; i++)
            {
                double x = items[i], t = s + x;
                if (Math.Abs(s) >= Math.Abs(x)) c += (s - t) + x; else c += (x - t) + s;
                s = t;
            }
            // An infinite or NaN correction is not added, so an overflowed sum keeps its infinity
            // instead of becoming NaN.
            if (c != 0 && !double.IsInfinity(c) && !double.IsNaN(c)) s += c;
            return s;
        }

        /// <summary>The float's exact value as an integer mantissa and a power-of-two exponent.</summary>
        private static void Decompose(double x, out BigInteger mant, out int exp)
        {
            long bits = BitConverter.DoubleToInt64Bits(x);
            bool negative = bits < 0;
            int eb = (int)((bits >> 52) & 0x7FF);
            long m = bits & 0xFFFFFFFFFFFFFL;
            // Subnormals use exponent 1 without the hidden bit. exp = eb - 1075 removes the bias
            // 1023 and the 52 fraction bits, so 1.0 is 2^52 * 2^-52.
            if (eb == 0) eb = 1; else m |= 0x10000000000000L;
            mant = negative ? (BigInteger)(-m) : m;
            exp = eb - 1075;
        }

        /// <summary>
        /// Python's <c>round(x, n)</c> on the double x: the result is the double
        /// nearest decimal n, ties to even.
        /// </summary>
        public static double Round(double x, int ndigits)
        {
            if (double.IsNaN(x) || double.IsInfinity(x) || x == 0) return x;
            Decompose(x, out var mant, out int exp);
            // x = num / den exactly, den a power of two.
            BigInteger num = mant, den = BigInteger.One;
            if (exp >= 0) num <<= exp; else den <<= -exp;
            BigInteger scale = BigInteger.Pow(10, Math.Abs(ndigits));
            // For negative ndigits the scale divides instead: round(1250.0, -2) is 12.5, which
            // ties to even 12, times 100 gives 1200.0.
            if (ndigits >= 0) num *= scale; else den *= scale;
            // the nearest integer to num/den, ties to even
            BigInteger q = DivRoundHalfEven(num, den);
            double result;
            if (ndigits >= 0)
                result = RatioToDouble(q, scale);
            else
                result = RatioToDouble(q * scale, BigInteger.One);
            // CPython keeps the zero's sign: round(-0.0014, 3) is -0.0.
            if (result == 0 && x < 0) return -0.0;
            return result;
        }

        /// <summary>Integer division rounding to the nearest integer, ties to even (floor then compare, like Python's //).</summary>
        public static BigInteger DivRoundHalfEven(BigInteger num, BigInteger den)
        {
            if (den.Sign < 0) { num = -num; den = -den; }
            BigInteger q = BigInteger.DivRem(num, den, out BigInteger r); // q truncates toward zero
            // For -5 / 2, DivRem gives -2 rest -1 and the floor gives -3 rest 1; the tie then goes
            // to even -2.
            if (r.Sign < 0) { q -= 1; r += den; }                          // floor, remainder >= 0
            BigInteger twice = r * 2;
            int cmp = twice.CompareTo(den);
            if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += 1;
            return q;
        }

        /// <summary>The nearest double to num/den (both integers, den > 0), round half to even.</summary>
        public static double RatioToDouble(BigInteger num, BigInteger den)
        {
            if (num.IsZero) return 0.0;
            bool neg = num.Sign < 0;
            if (neg) num = -num;
            // quotient with 55+ fractional bits of precision
            int shift;
            // estimate the size of num/den first so the division is well scaled
            long numBits = (long)Math.Ceiling(BigInteger.Log(num, 2));
            long denBits = (long)Math.Ceiling(BigInteger.Log(den, 2));
            // The log estimate can be off, so the two loops below adjust shift until 2^54 <= q <
            // 2^55.
            shift = (int)(54 - (numBits - denBits));
            BigInteger n2 = shift >= 0 ? num << shift : num;
            BigInteger d2 = shift >= 0 ? den : den << (-shift);
            BigInteger q = BigInteger.DivRem(n2, d2, out BigInteger rem);
            // make the quotient exactly 54 bits
            while (q >= (BigInteger.One << 55)) { shift--; n2 = shift >= 0 ? num << shift : num; d2 = shift >= 0 ? den : den << (-shift); q = BigInteger.DivRem(n2, d2, out rem); }
            while (q < (BigInteger.One << 54)) { shift++; n2 = shift >= 0 ? num << shift : num; d2 = shift >= 0 ? den : den << (-shift); q = BigInteger.DivRem(n2, d2, out rem); }
            bool sticky = !rem.IsZero;
            long iq = (long)q;
            // mant holds 53 significant bits, the leading one included. The two bits below it are
            // guard bits, and sticky records any nonzero remainder past them.
            long mant = iq >> 2;           // 52 bits
            int rbits = (int)(iq & 3);
            // rbits 3 rounds up, rbits 2 is a tie broken by sticky or an odd mant, and 0 or 1
            // round down.
            bool roundUp = rbits > 2 || (rbits == 2 && (sticky || (mant & 1) == 1));
            if (rbits == 2 && !sticky && (mant & 1) == 0) roundUp = false;
            if (roundUp) mant++;
            int exp = -(shift - 2);
            double v = mant * Math.Pow(2, exp);
            // Rounding up 2^53 - 1 carries to 2^53; halving it with one more exponent keeps the
            // same value.
            if (mant >= 9007199254740992L) v = (mant >> 1) * Math.Pow(2, exp + 1);
            return neg ? -v : v;
        }

        /// <summary>The IEEE-754 binary16 bit pattern nearest v, ties to even; overflow gives an infinity and NaN a positive quiet NaN.</summary>
        public static ushort HalfBits(double v)
        {
            if (double.IsNaN(v)) return 0x7E00;
            ushort sign = (ushort)((BitConverter.DoubleToInt64Bits(v) >> 48) & 0x8000);
            double a = Math.Abs(v);
            // 65520 lies halfway between the largest half, 65504, and 65536. 65504's mantissa
            // 0x3FF is odd, so the tie rounds up to infinity.
            if (a >= 65520.0) return (ushort)(sign | 0x7C00);      // rounds up to +/- infinity
            // Values below 2^-25, half the smallest subnormal, give a zero of the same sign.
            // Exactly 2^-25 is a tie that the subnormal path also rounds to 0.
            if (a < Math.Pow(2, -24) / 2) return (ushort)(sign | 0);
            int e = (int)((BitConverter.DoubleToInt64Bits(a) >> 52) & 0x7FF) - 1023;
            if (e < -14)
            {
                // subnormal half: round(a * 2^24) ties to even
                double m = Math.Round(a * Math.Pow(2, 24), MidpointRounding.ToEven);
                // m can round to 1024, which is already the bit pattern of the smallest normal.
                return (ushort)(sign | ((ushort)m));
            }
            double frac = Math.Round((a * Math.Pow(2, -e) - 1.0) * 1024.0, MidpointRounding.ToEven);
            int newE = e + 15;
            int m10 = (int)frac;
            // A fraction rounding up to 1024 carries into the exponent: 2047.9 gives 2048 with
            // mantissa 0.
            if (m10 == 1024) { m10 = 0; newE++; }
            if (newE >= 31) return (ushort)(sign | 0x7C00);
            return (ushort)(sign | ((newE << 10) | m10));
        }

        /// <summary>The double an binary16 bit pattern decodes to (exact -- half to double is lossless).</summary>
        public static double HalfToDouble(ushort h)
        {
            int sign = (h >> 15) & 1, e = (h >> 10) & 0x1F, m = h & 0x3FF;
            double r;
            // e == 31 with a nonzero mantissa gives NaN, and its payload is not kept.
            if (e == 0) r = m * Math.Pow(2, -24);
            else if (e == 31) r = (m == 0 ? double.PositiveInfinity : double.NaN);
            else r = (1.0 + m / 1024.0) * Math.Pow(2, e - 15);
            return sign == 1 ? -r : r;
        }

        /// <summary>NumPy's pairwise float32 sum over n values at the given stride.</summary>
        public static float PairwiseSum(float[] a, int start, int n, int stride)
        {
            if (n < 8)
            {
                // Starting at -0.0 makes an empty range, or all -0.0 inputs, sum to -0.0.
                float r = (float)-0.0;
                for (int i = 0; i < n; i++) r += a[start + i * stride];
                return r;
            }
            if (n <= 128)
            {
                // eight interleaved accumulators combined with NumPy's fixed tree
                var r = new float[8];
                for (int i = 0; i < 8; i++) r[i] = a[start + i * stride];
                int k = 8;
                // The eight lanes take only whole groups of eight; the n % 8 leftover is added one
                // by one after the tree.
                for (; k < n - (n % 8); k += 8)
                    for (int i = 0; i < 8; i++) r[i] += a[start + (k + i) * stride];
                var res = ((r[0] + r[1]) + (r[2] + r[3])) + ((r[4] + r[5]) + (r[6] + r[7]));
                for (; k < n; k++) res += a[start + k * stride];
                return res;
            }
            int n2 = n / 2;
            // The split is rounded down to a multiple of 8: n = 200 gives halves of 96 and 104.
            n2 -= n2 % 8;
            return PairwiseSum(a, start, n2, stride) + PairwiseSum(a, start + n2 * stride, n - n2, stride);
        }

        public static double PairwiseSum(double[] a, int start, int n, int stride)
        {
            if (n < 8)
            {
                double r = -0.0;
                for (int i = 0; i < n; i++) r += a[start + i * stride];
                return r;
            }
            if (n <= 128)
            {
                var r = new double[8];
                for (int i = 0; i < 8; i++) r[i] = a[start + i * stride];
                int k = 8;
                for (; k < n - (n % 8); k += 8)
                    for (int i = 0; i < 8; i++) r[i] += a[start + (k + i) * stride];
                var res = ((r[0] + r[1]) + (r[2] + r[3])) + ((r[4] + r[5]) + (r[6] + r[7]));
                for (; k < n; k++) res += a[start + k * stride];
                return res;
            }
            int n2 = n / 2;
            n2 -= n2 % 8;
            return PairwiseSum(a, start, n2, stride) + PairwiseSum(a, start + n2 * stride, n - n2, stride);
        }
    }
}
