// STAND-IN: this file stands in for the built-in decoder of the game's proprietary block
// compression ("Oodle" in the containers), which is not in the tree and which no package serves.
// It reads the frame headers and decodes frames whose blocks are stored uncompressed, such as the
// fake game (stubs/FakeGame) holds; every compressed codec gets UnsupportedCodec.
using System;
using System.Text.RegularExpressions;

namespace ZoneModStudio.BlockDecoding;

public sealed class BlockDecoder
{
    // Output covered by one block header: 256 KiB for the LZ codecs, 16 KiB for the others.
    const int BigBlock = 0x40000, SmallBlock = 0x4000;

    [ThreadStatic] static BlockDecoder thread;

    /// <summary>The calling thread's decoder.</summary>
    public static BlockDecoder Shared => thread ?? (thread = new BlockDecoder());

    public static void ReleaseThreadDecoder() { thread = null; }

    /// <summary>Why the last Decode failed, null after a success.</summary>
    public string LastError { get; private set; }

    // "TruncatedInput" reads "truncated input".
    public static string Describe(BlockDecodeStatus status) =>
        Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

    public BlockDecodeStatus Decode(byte[] src, int srcOffset, int srcLength, byte[] dst, int dstOffset, int dstLength)
    {
        LastError = null;
        try
        {
            int at = srcOffset, end = srcOffset + srcLength, done = 0;
            while (done < dstLength)
            {
                if (end - at < 2) throw DecodeFaults.Of(BlockDecodeStatus.TruncatedInput, "block header at " + (at - srcOffset));
                var r = new BlockBitReader(src, at, at + 2, false);
                r.Read(1);                                  // restart flag
                bool stored = r.Bit() == 1;
                if (r.Read(2) != 0 || r.Read(4) != 0xC)
                    throw DecodeFaults.Of(BlockDecodeStatus.BadFrameHeader, "block header at " + (at - srcOffset));
                r.Read(1);                                  // checksums flag
                int codec = (int)r.Read(7);
                if (codec != 5 && codec != 6 && codec != 10 && codec != 11 && codec != 12)
                    throw DecodeFaults.Of(BlockDecodeStatus.BadFrameHeader, "codec " + codec);
                at += 2;
                int n = Math.Min(codec == 6 || codec == 10 || codec == 12 ? BigBlock : SmallBlock, dstLength - done);
                if (!stored) throw DecodeFaults.Of(BlockDecodeStatus.UnsupportedCodec, "codec " + codec + " is not decoded by this stand-in");
                if (end - at < n) throw DecodeFaults.Of(BlockDecodeStatus.TruncatedInput, "stored block of " + n + " bytes");
                Buffer.BlockCopy(src, at, dst, dstOffset + done, n);
                at += n;
                done += n;
            }
            return BlockDecodeStatus.Ok;
        }
        catch (BlockDecodeFault f)
        {
            LastError = f.Message;
            return f.Status;
        }
    }
}
