using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// Checks the built-in block decoder on the game's own data before anything is decoded with
    /// it: the compressed probe file OodleProvider picks must decode and parse.
    /// </summary>
    public static class DecoderSelfTest
    {
        /// <summary>The compressed game file the test decodes, or null when the game has none.</summary>
        public static string ProbeFor(GameSource src)
        {
            return OodleProvider.ProbeFor(src);
        }

        /// <summary>null when the decoder reads the probe file (or there is none), else why not.</summary>
        public static string Run(GameSource src)
        {
            return OodleProvider.Validate(src.Decoders.For(BuiltInBlockDecompressor.ContainerMethod), src);
        }

        public static void Require(GameSource src)
        {
            string err = Run(src);
            if (err != null) throw new ZmsException("E19", err, null);
        }
    }
}
