using System.Collections.Generic;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// One new .cfg.patch file of a plan, with the roots it adds.
    /// </summary>
    public sealed class NewRecordFile
    {
        public string Path;                  // the .cfg.patch
        public string Pack;
        public string Group;                 // also the .cfg.bin file name
        public string Text;
        /// <summary>
        /// Group "Foo" gives "Foo.cfg.bin".
        /// </summary>
        public string Bin { get { return Group + ".cfg.bin"; } }
        /// <summary>
        /// Every file starts as part "new".
        /// </summary>
        public string Part = "new";
        public readonly List<string> Roots = new List<string>();   // each a complete new node
    }
}
