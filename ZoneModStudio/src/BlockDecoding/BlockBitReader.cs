using System.Runtime.CompilerServices;

namespace ZoneModStudio.BlockDecoding;

// Reads bits from a byte range without copying the bytes, most significant bit of each byte first. Going `backward` it walks the range from its last byte to its first. Past the end of the range the reader yields zero bits. A read that wants more bits than are left still returns them, Used counts them either way.
internal struct BlockBitReader
{
    /// <summary>
    /// The bytes are read from the caller's array in place, so changing the array during a read
    /// changes what is read.
    /// </summary>
    readonly byte[] b;
    readonly int lo;
    readonly int hi;
    readonly int step;
    int p;        // byte to take next
    ulong bits; // the next bits, left aligned
    int n;        // how many of them are in `bits`
    public long Used; // bits taken from this range

    public BlockBitReader(byte[] buffer, int start, int end, bool backward)
    {
        b = buffer;
        lo = start;
        hi = end;
        step = backward ? -1 : 1;
        p = backward ? end - 1 : start;
        bits = 0;
        n = 0;
        Used = 0;
    }

    public long BitLength => (hi - lo) * 8L;
    /// <summary>
    /// This rounds up, so 9 bits used gives 2 bytes. Used also counts zero bits read past the
    /// range, so this can be larger than the range.
    /// </summary>
    public int Touched => (int)((Used + 7) >> 3);   // bytes that carried bits during the read

    void Refill()
    {
        // The loop adds bytes until more than 56 bits are held, leaving 57 to 64. Any Read of up
        // to 32 bits is then covered by one refill.
        while (n <= 56)
        {
            // One unsigned compare tests lo <= p < hi. Bytes outside the range read as zero
            // instead of throwing, whichever way the reader walks.
            int value = (uint)(p - lo) < (uint)(hi - lo) ? b[p] : 0;
            p += step;
            bits |= (ulong)value << (56 - n);
            n += 8;
        }
    }

    // The next k bits (k 0..32), the first one read is the most significant.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint Read(int k)
    {
        // A shift count on ulong is taken mod 64, so `bits >> 64` would return every bit. Zero is
        // handled here.
        if (k == 0)
            return 0;
        if (n < k)
            Refill();
        uint value = (uint)(bits >> (64 - k));
        bits <<= k;
        n -= k;
        Used += k;
        return value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Bit()
    {
        if (n < 1)
            Refill();
        int value = (int)(bits >> 63);
        bits <<= 1;
        n -= 1;
        Used += 1;
        return value;
    }

    // Leading zeros, the reader is left on the first 1; at most limit + 1 zeros are taken.
    public int CountZeros(int limit)
    {
        int count = 0;
        while (count <= limit)
        {
            if (n < 1)
                Refill();
            if (bits >> 63 != 0)
                break;
            bits <<= 1;
            n -= 1;
            Used += 1;
            count++;
        }
        return count;
    }
}
