using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;

namespace ZoneModStudio.Core.Patch {
    /// <summary>
    /// Reads the reference files an export needs.
    /// </summary>
    public interface IVanilla {
        /// <summary>The parsed root node.</summary>
        CfgNode Root(string pack, string bin, string root);

        /// <summary>The root's position within its record.</summary>
        int RootIndex(string pack, string bin, string root);

        /// <summary>Every reference pack holding that root.</summary>
        IList<string> PacksWith(string bin, string root);

        /// <summary>The source marker of that root.</summary>
        string Src(string pack, string bin, string root);

        /// <summary>The packed file's SHA-256, hex.</summary>
        string BinSha256(string pack, string bin);

        /// <summary>True when more than one pack defines that root.</summary>
        bool Ambiguous(string pack, string bin, string root);

        /// <summary>The node at that path of the root or, where the root lacks it, of its nearest
        /// parent of the same group that holds it.</summary>
        CfgNode Inherited(string pack, string bin, string root, IList<string> path);
    }
}
