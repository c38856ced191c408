using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Records {
    // One donating generator's reroute: its patch node, its elements and the records they carry.
    public sealed class AddBlock {
        public Record Gen;
        public string File;
        public PatchNode Node;
        /// <summary>
        /// Created empty and readonly, so callers fill these lists rather than replacing them.
        /// </summary>
        public readonly List<string> Elems = new List<string>();
        public readonly List<string> Records = new List<string>();
    }
}
