using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Cli
{
    /// <summary>
    /// The ZmsProofC sample pak: one file per proposed page check, each a cfg file of its own
    /// under the base pack's data root that names its check. The checks' in-game contents are
    /// not written down in this tree, so each file carries the check's name only.
    /// </summary>
    public static class ProofC
    {
        public static readonly string[] Checks = { "S8", "S9", "S10", "S13", "S14a", "S14b" };

        /// <summary>Entry path -> bytes, sorted by path.</summary>
        public static SortedDictionary<string, byte[]> Files()
        {
            var files = new SortedDictionary<string, byte[]>(System.StringComparer.Ordinal);
            foreach (string c in Checks)
                files[Packs.PackRoot("BaseGame") + "/ZmsProofC/ZMS_ZmsProofC_" + c + ".cfg"] =
                    new UTF8Encoding(false).GetBytes("// ZmsProofC " + c + ": proposed page check, not run in the game yet\n");
            return files;
        }

        public static byte[] Pak() { return PakWriterV8.Build(Files(), PakWriterV8.DefaultMount); }
    }
}
