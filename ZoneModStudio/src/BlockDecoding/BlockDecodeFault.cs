/*
 * An exception that carries a BlockDecodeStatus beside its message; DecodeFaults.Of builds one
 * without throwing it, so callers choose where to throw.
 */
using System;

namespace ZoneModStudio.BlockDecoding;

// A decode failure carrying the status to report.
internal sealed class BlockDecodeFault : Exception
{
    public readonly BlockDecodeStatus Status;
    public BlockDecodeFault(BlockDecodeStatus status, string message) : base(message) => Status = status;
}

internal static class DecodeFaults
{
    public static BlockDecodeFault Of(BlockDecodeStatus status, string message) => new BlockDecodeFault(status, message);
}
