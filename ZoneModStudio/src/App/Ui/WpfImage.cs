using System;
using System.IO;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Import3d;
using Win = System.Windows;
using WMedia = System.Windows.Media;
using WImaging = System.Windows.Media.Imaging;

namespace ZoneModStudio.App.Ui
{
    // Images ImageIo does not read itself are handed to WPF so the codec built into Windows
    // does the work and no codec library is carried with the exe.
    public static class WpfImage
    {
        /// <summary>
        /// Must be called before ImageIo needs a format it does not decode itself.
        /// </summary>
        public static void Install() => ImageIo.External = Decode;

        public static WImaging.BitmapSource ToBitmap(Rgba8 img)
        {
            // A null or empty image gives null instead of a bitmap.
            if (img == null || img.W <= 0 || img.H <= 0) return null;
            // BGRA byte order for WPF.
            var bgra = new byte[img.W * img.H * 4];
            // Swaps bytes 0 and 2 of each pixel; green and alpha stay in place. For example, RGBA
            // (10,20,30,255) becomes BGRA (30,20,10,255).
            for (int i = 0; i < img.W * img.H; i++)
            {
                bgra[4 * i] = img.Px[4 * i + 2];
                bgra[4 * i + 1] = img.Px[4 * i + 1];
                bgra[4 * i + 2] = img.Px[4 * i];
                bgra[4 * i + 3] = img.Px[4 * i + 3];
            }
            var bmp = WImaging.BitmapSource.Create(img.W, img.H, 96, 96, WMedia.PixelFormats.Bgra32, null, bgra, img.W * 4);
            // Frozen, the bitmap is read-only and can be used from threads other than the one that
            // made it.
            bmp.Freeze();
            return bmp;
        }

        public static Rgba8 Decode(byte[] data)
        {
            using (var ms = new MemoryStream(data, false))
            {
                var opts = WImaging.BitmapCreateOptions.PreservePixelFormat
                         | WImaging.BitmapCreateOptions.DelayCreation
                         | WImaging.BitmapCreateOptions.IgnoreColorProfile;
                var dec = WImaging.BitmapDecoder.Create(ms, opts, WImaging.BitmapCacheOption.None);
                // Only the first frame is read; any later frames are ignored.
                var f = dec.Frames[0];
                // The codec reads the header cheaply and the pixels below expand the frame in memory,
                // so an oversized frame is rejected before the copy.
                const int IMAGE_MAX_DIM_MODEL = 8192;
                if (f.PixelWidth <= 0 || f.PixelHeight <= 0
                    || f.PixelWidth > IMAGE_MAX_DIM_MODEL || f.PixelHeight > IMAGE_MAX_DIM_MODEL)
                    throw SceneLimits.TooBig("wmodel.why.bigimage", Math.Max(f.PixelWidth, f.PixelHeight), IMAGE_MAX_DIM_MODEL);
                // Any source format is converted to Bgra32, so the copy below can always assume 4
                // bytes per pixel.
                var conv = new WImaging.FormatConvertedBitmap(f, WMedia.PixelFormats.Bgra32, null, 0);
                int w = conv.PixelWidth, h = conv.PixelHeight;
                // At the 8192 limit the buffer is 8192 × 8192 × 4 = 268,435,456 bytes.
                var bgra = new byte[(long)w * h * 4];
                conv.CopyPixels(bgra, w * 4, 0);
                var img = new Rgba8(w, h);
                // The reverse of the swap in ToBitmap, turning BGRA back into RGBA.
                for (int i = 0; i < w * h; i++)
                {
                    img.Px[4 * i] = bgra[4 * i + 2];
                    img.Px[4 * i + 1] = bgra[4 * i + 1];
                    img.Px[4 * i + 2] = bgra[4 * i];
                    img.Px[4 * i + 3] = bgra[4 * i + 3];
                }
                return img;
            }
        }
    }
}
