using System;
using System.IO;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// Decodes the images a model brings. PNG is read here; any other format goes to External
    /// when the host has set one (the window app hands it to the system's codecs), and is
    /// refused otherwise.
    /// </summary>
    public static class ImageIo
    {
        public const int MaxSide = 8192;

        /// <summary>The host's decoder for what this class does not read itself.</summary>
        public static Func<byte[], Rgba8> External;

        /// <summary>name names the image in a refusal.</summary>
        public static Rgba8 Decode(byte[] data, string name)
        {
            if (data == null || data.Length == 0) throw SceneLimits.Unreadable("wmodel.why.image", name);
            Rgba8 img = null;
            if (Png.IsPng(data))
            {
                try { img = Png.Read(data, MaxSide); }
                catch (InvalidDataException) { throw SceneLimits.Unreadable("wmodel.why.image", name); }
            }
            if (img == null)
            {
                if (External == null) throw SceneLimits.Unsupported("wmodel.why.image", name);
                try { img = External(data); }
                catch (Exception e) when (!(e is Diag.ZmsException)) { throw SceneLimits.Unreadable("wmodel.why.image", name); }
            }
            return img;
        }
    }
}
