namespace ZoneModStudio.BlockDecoding;

// Bit level codes read with a BlockBitReader.
internal static class BitCodes
{
    // Zigzag: odd values are negative.
    public static int Unzigzag(long q) => (q & 1) != 0 ? -(int)((q + 1) >> 1) : (int)(q >> 1);

    // Truncated binary code for a value below x: reads i-1 bits first and one more bit when the value is at or past the threshold.
    public static int TruncatedBelow(ref BlockBitReader r, int x)
    {
        int i = 0;
        // i is the smallest power with 2^i >= x. For x = 5, i = 3 and threshold = 3, so values
        // 0..2 take 2 bits and 3..4 take 3 bits.
        while ((1 << i) < x)
            i++;
        int threshold = (1 << i) - x;
        int t = (int)r.Read(i - 1);
        if (t < threshold)
            return t;
        return (t << 1 | r.Bit()) - threshold;
    }

    // The bit at bit index `index` of the range [start, end), counted from the last byte when `backward` is true.
    public static int BitAt(byte[] buf, int start, int end, bool backward, long index)
    {
        // index >> 3 picks the byte and index & 7 the bit from the top. Index 10 backward over [0,
        // 4) reads byte 2 under mask 0x20.
        int index2 = backward ? end - 1 - (int)(index >> 3) : start + (int)(index >> 3);
        return (buf[index2] >> (7 - (int)(index & 7))) & 1;
    }
}
