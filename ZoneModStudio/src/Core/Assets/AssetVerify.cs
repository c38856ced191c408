namespace ZoneModStudio.Core.Assets
{
    using Archive;
    using Diag;
    using Zen;

    /// <summary>The writer is held to the reader: every package this produces is
    /// parsed back, and the result must serialise byte for byte.</summary>
    public static class AssetVerify
    {
        /// <summary>Parse, write, compare. Returns the parsed package for the
        /// caller's own measurements.</summary>
        public static ZenPackage RoundTrip(byte[] data, string package)
        {
            var p = ZenPackage.Parse(data);
            // The whole byte array is compared, so any difference fails the write, even in bytes
            // the reader ignores.
            if (!Bytes.Equal(p.Serialize(), data))
                throw new ZmsException("E59",
                    package + ": the written package does not read back byte for byte", null);
            return p;
        }

        public static ZmsException Unexpected(string package, string why)
        {
            var e = new ZmsException("E59", package + ": " + why, null);
            // Args carries the package and the reason apart from the joined message.
            e.Args = new[] { package, why };
            return e;
        }
    }
}
