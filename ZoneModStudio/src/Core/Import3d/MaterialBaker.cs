using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>Images the author picked for a material; each replaces what the model file gives.</summary>
    public sealed class MaterialOverrides
    {
        public Rgba8 Base, Normal;
        /// <summary>Occlusion, roughness, metalness in red, green, blue.</summary>
        public Rgba8 Orm;
    }

    /// <summary>One material's three textures at the game's size: base colour, normal, and
    /// roughness / metalness / occlusion in red / green / blue.</summary>
    public sealed class BakedSet
    {
        public Rgb8 D, N, Rma;
        public readonly List<string> Notes = new List<string>();
    }

    /// <summary>
    /// Turns a model material into the game's three textures. The model's UVs address the
    /// images directly, so each image is scaled to the texture size and its factors applied;
    /// a slot without an image is filled with its factor (flat normal when there is no map).
    /// </summary>
    public static class MaterialBaker
    {
        public static BakedSet Bake(Scene s, int material, int w, int h, bool flipGreen, MaterialOverrides ov)
        {
            var b = new BakedSet();
            SceneMaterial m = material >= 0 && material < s.Materials.Count ? s.Materials[material] : null;
            ov = ov ?? new MaterialOverrides();

            double[] f = m == null ? new[] { 1.0, 1, 1, 1 } : m.BaseFactor;
            Rgba8 baseImg = ov.Base ?? Image(s, m == null ? -1 : m.BaseImage, b);
            b.D = Fill(baseImg, w, h, (px, i) => { for (int c = 0; c < 3; c++) px[3 * i + c] = Byte(px[3 * i + c] * f[c]); },
                new[] { Byte(255 * f[0]), Byte(255 * f[1]), Byte(255 * f[2]) }, ov.Base != null);

            Rgba8 nImg = ov.Normal ?? Image(s, m == null ? -1 : m.NormalImage, b);
            b.N = Fill(nImg, w, h, (px, i) => { if (flipGreen) px[3 * i + 1] = (byte)(255 - px[3 * i + 1]); },
                new byte[] { 128, 128, 255 }, false);

            if (ov.Orm != null)
                b.Rma = Fill(ov.Orm, w, h, (px, i) =>
                {
                    byte ao = px[3 * i], r = px[3 * i + 1], mt = px[3 * i + 2];
                    px[3 * i] = r; px[3 * i + 1] = mt; px[3 * i + 2] = ao;
                }, null, false);
            else
            {
                // Slots that read one image (glTF keeps roughness and metalness in one) share it
                // scaled once.
                var sized = new Dictionary<int, Rgb8>();
                var rough = Slot(s, m == null ? null : m.Rough, w, h, b, 1, sized);
                var metal = Slot(s, m == null ? null : m.Metal, w, h, b, 0, sized);
                var ao = Slot(s, m == null ? null : m.Ao, w, h, b, 1, sized);
                var px = new byte[w * h * 3];
                for (int i = 0; i < w * h; i++) { px[3 * i] = rough[i]; px[3 * i + 1] = metal[i]; px[3 * i + 2] = ao[i]; }
                b.Rma = new Rgb8(w, h, px);
            }
            return b;
        }

        static byte Byte(double v) { return (byte)Math.Max(0, Math.Min(255, Math.Round(v))); }

        /// <summary>A scene image, or null (with a note) when it cannot be decoded.</summary>
        static Rgba8 Image(Scene s, int i, BakedSet b)
        {
            if (i < 0 || i >= s.Images.Count) return null;
            try { return s.Images[i].Decoded; }
            catch (ZmsException) { b.Notes.Add("wmodel.mat.badimage:" + (s.Images[i].File ?? s.Images[i].Name)); return null; }
        }

        /// <summary>The image at w x h with each pixel passed through apply; without an image, the
        /// flat colour. The factor is not applied to an author's own image (keepAsIs).</summary>
        static Rgb8 Fill(Rgba8 img, int w, int h, Action<byte[], int> apply, byte[] flat, bool keepAsIs)
        {
            if (img == null)
            {
                var px = new byte[w * h * 3];
                for (int i = 0; i < w * h; i++) Buffer.BlockCopy(flat, 0, px, 3 * i, 3);
                return new Rgb8(w, h, px);
            }
            Rgb8 o = new Rgb8(img.W, img.H, img.Rgb());
            if (o.W != w || o.H != h) o = Resample.BicubicRgb(o, w, h);
            if (!keepAsIs) for (int i = 0; i < w * h; i++) apply(o.Px, i);
            return o;
        }

        /// <summary>One channel: the slot's image channel times its factor, or the factor alone;
        /// a slot the file says nothing about (no image, no factor) takes unstated.</summary>
        static byte[] Slot(Scene s, TexSlot t, int w, int h, BakedSet b, double unstated, Dictionary<int, Rgb8> sized)
        {
            var o = new byte[w * h];
            double factor = t == null || (t.Image < 0 && !t.FactorGiven) ? unstated : t.Factor;
            Rgba8 img = t == null ? null : Image(s, t.Image, b);
            if (img == null) { for (int i = 0; i < o.Length; i++) o[i] = Byte(255 * factor); return o; }
            Rgb8 r;
            if (!sized.TryGetValue(t.Image, out r))
            {
                r = new Rgb8(img.W, img.H, img.Rgb());
                if (r.W != w || r.H != h) r = Resample.BicubicRgb(r, w, h);
                sized[t.Image] = r;
            }
            int ch = Math.Max(0, Math.Min(2, t.Channel));
            for (int i = 0; i < o.Length; i++) o[i] = Byte(r.Px[3 * i + ch] * factor);
            return o;
        }
    }
}
