using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>mod build records: closed file set gate,
    /// fingerprints, rebuild-needed computation</summary>
    public sealed class BuildPins
    {
        public string ExeSha256, Schema, AssetsHash;
        public ulong ContainerId;
        /// <summary>
        /// Rows are positional string arrays. Readers index by the column order given in these
        /// comments.
        /// </summary>
        public readonly List<string[]> Templates = new List<string[]>();    // kind, mesh, skel (asset ids)
        public readonly List<string[]> Packages = new List<string[]>();     // templateName, type, mesh, skel, ccd (loc-hashes text)
        public readonly List<string[]> Files = new List<string[]>();        // kind ("utoc"/"ucas"/"pak"), sha256, size
    }

    /// <summary>
    /// Changed holds only the closed codes listed, so consumers can match them exactly.
    /// </summary>
    public sealed class RebuildState
    {
        public bool Needed, ExeChanged, ExeUnknown;
        public readonly List<string> Changed = new List<string>();           // closed codes: file / sdk / exe / schema / models / container
    }
}
