using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>
    /// Decodes blocks of the container's "Oodle" method with the built-in block
    /// decoder, either into a fresh array or into caller-owned memory.
    /// </summary>
    public sealed class BuiltInBlockDecompressor : IDecompressor, IDecompressInto
    {
        /// <summary>
        /// DecoderSet keys decoders by this name, ignoring case.
        /// </summary>
        public const string ContainerMethod = "Oodle";     // the container's name
        public const string DecoderId = "zms-block-decoder 1.0";

        public string Method { get { return ContainerMethod; } }

        /// <summary>Inflates one complete block whose exact destination length is known.</summary>
        public byte[] Decompress(byte[] packed, int plainLength)
        {
            if (packed == null) throw new ZmsException("E04", "no packed data");
            if (plainLength < 0) throw new ZmsException("E04", "negative plain size");
            byte[] r = new byte[plainLength];
            // A null entry name adds no suffix to error messages.
            DecompressInto(packed, 0, packed.Length, r, 0, plainLength, null);
            return r;
        }

        /// <summary>Inflates a compressed range into caller-owned memory, e.g. a pak block buffer.</summary>
        public void DecompressInto(byte[] packed, int packedOffset, int packedLength,
            byte[] target, int targetOffset, int plainLength, string entryName)
        {
            if (packed == null || target == null) throw new ZmsException("E04", "no buffer" + Entry(entryName));
            // Guard the source range as well as the destination: the offsets come
            // from the container and may point outside the buffers.
            if (packedOffset < 0 || packedLength < 0 || packedOffset > packed.Length - packedLength
                || targetOffset < 0 || plainLength < 0 || targetOffset > target.Length - plainLength)
                throw new ZmsException("E04", "block range outside the buffer" + Entry(entryName));
            BlockDecoding.BlockDecoder decoder = BlockDecoding.BlockDecoder.Shared;
            BlockDecoding.BlockDecodeStatus status = decoder.Decode(
                packed, packedOffset, packedLength, target, targetOffset, plainLength);
            if (status == BlockDecoding.BlockDecodeStatus.Ok) return;
            string message = BlockDecoding.BlockDecoder.Describe(status)
                + (string.IsNullOrEmpty(decoder.LastError) ? "" : ": " + decoder.LastError)
                + Entry(entryName);
            // Resource limits and internal failures map to E19; every other status counts as bad
            // data, E04.
            switch (status)
            {
                case BlockDecoding.BlockDecodeStatus.ResourceLimit:
                case BlockDecoding.BlockDecodeStatus.InternalError: throw new ZmsException("E19", message);
                default: throw new ZmsException("E04", message);
            }
        }

        private static string Entry(string entryName) { return string.IsNullOrEmpty(entryName) ? "" : " (" + entryName + ")"; }

        // Frees the calling thread's decoder workspace.
        public static void ReleaseThreadMemory() { BlockDecoding.BlockDecoder.ReleaseThreadDecoder(); }
        /// <summary>
        /// Nothing is held per instance. Per-thread workspace is freed through ReleaseThreadMemory.
        /// </summary>
        public void Dispose() { }
    }
}
