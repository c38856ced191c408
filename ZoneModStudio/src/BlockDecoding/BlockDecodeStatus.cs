/*
 * Integer result codes for block decoding. Zero means Ok, and every other value names one distinct
 * failure kind.
 */
namespace ZoneModStudio.BlockDecoding;

public enum BlockDecodeStatus : int
{
    Ok = 0,
    TruncatedInput = 1,
    BadFrameHeader = 2,
    UnsupportedCodec = 3,
    BadSegmentHeader = 4,
    BadSegmentLayout = 5,
    BadPart = 6,
    BadArrayHeader = 7,
    BadHuffman = 8,
    BadTans = 9,
    BadRle = 10,
    BadComposite = 11,
    BadLz = 12,
    NestingTooDeep = 13,
    ResourceLimit = 14,
    InternalError = 15,
}
