using System;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive {
    /// <summary>
    /// Decompresses payloads of a given compression method.
    /// </summary>
    public interface IDecompressor : IDisposable {
        string Method { get; }

        /// <summary>
        /// plainLength is the expected unpacked size of the payload.
        /// </summary>
        byte[] Decompress(byte[] packed, int plainLength);
    }
}
