/*
 * A disposable codec, named by Method, that returns unpacked bytes given their plain length.
 */
using System;

namespace ZoneModStudio.Core.Archive;

public interface IDecompressor : IDisposable
{
    string Method { get; }
    byte[] Decompress(byte[] packed, int plainLength);
}
