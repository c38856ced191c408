using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive {
    /// <summary>
    /// Constants of the wire protocol between the main process and the
    /// decompression sidecar. Frames start with the magic "ZMSO"; the
    /// operations are hello, decompress, quit and crash.
    /// </summary>
    public static class OodleProtocol {
        /// <summary>
        /// Frames carry this value as the "ZMSO" magic named above.
        /// </summary>
        public const uint Magic = 0x4F534D5A;
        /// <summary>
        /// The opcodes are wire values shared by both processes. Changing one breaks compatibility
        /// with the other side.
        /// </summary>
        public const uint OpDecompress = 1;
        public const uint OpHello = 2;
        public const uint OpQuit = 3;
        public const uint OpCrash = 9;

        /// <summary>
        /// The largest frame accepted.
        /// </summary>
        public const int MaxFrame = 64 * 1024 * 1024;
    }
}
