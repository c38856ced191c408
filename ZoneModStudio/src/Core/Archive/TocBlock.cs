/*
 * A mutable value holding one block's offset, packed and plain sizes and method.
 */
namespace ZoneModStudio.Core.Archive;

public struct TocBlock
{
    public long Offset;
    public int Packed;
    public int Plain;
    public byte Method;
}
