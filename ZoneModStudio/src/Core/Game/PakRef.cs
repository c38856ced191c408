namespace ZoneModStudio.Core.Game
{
    /// <summary>One PAK file: relative and full path, size, index hash and version.</summary>
    public sealed class PakRef
    {
        public string RelPath;
        public string FullPath;
        public long Size;
        /// <summary>
        /// Hash of the PAK index, kept as text.
        /// </summary>
        public string IndexSha1;
        public int Version;
    }
}
