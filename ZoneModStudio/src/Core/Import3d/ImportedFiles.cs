/*
 * Plain data holder for a main entry, its hash text, a name and a growing list of extra string
 * arrays.
 */
using System.Collections.Generic;

namespace ZoneModStudio.Core.Import3d
{
    public sealed class ImportedFiles
    {
        public string Main;
        public string MainSha256;
        public string Name;
        public readonly List<string[]> Extra = new List<string[]>();
    }
}
