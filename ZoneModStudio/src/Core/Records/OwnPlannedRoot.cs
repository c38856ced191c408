/*
 * One planned record root: where it is written (file, pack, group, root), the patch tree to write,
 * and the parsed donor and base records that checks compare it against.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;

namespace ZoneModStudio.Core.Records
{
    public sealed class OwnPlannedRoot
    {
        public string RecordId;
        public string Role;
        public string File;
        public string Pack;
        public string Group;
        public string Root;
        public string RefKey;
        public string RefUrl;
        public string DonorPack;
        /// <summary>
        /// Children that have sub-nodes are arrays, and one whose Braces holds bskipref is checked
        /// as a whole rewrite against Base.
        /// </summary>
        public PatchNode Node;
        public CfgNode Donor;              // the donor's parsed record (from the game data)
        public CfgNode Base;               // the base's parsed copy
        public readonly List<string> RewrittenArrays = new List<string>();
        public readonly Dictionary<string, string> Grown = new Dictionary<string, string>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, string> Expected = new Dictionary<string, string>(System.StringComparer.Ordinal);
    }
}
