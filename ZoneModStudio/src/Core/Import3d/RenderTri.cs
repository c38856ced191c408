namespace ZoneModStudio.Core.Import3d
{
    /// One triangle of the flattened render set.
    public sealed class RenderTri
    {
        /// <summary>
        /// Holds SrcVert corners of the kind the reader builds per triangle.
        /// </summary>
        public SrcVert[] V;
        public string Layer;
    }
    public sealed class IconLayout { public int W; public int H; public int[] AlphaBox; }
}
