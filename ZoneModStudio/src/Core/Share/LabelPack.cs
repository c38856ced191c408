using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    /// <summary>One translated name: a reference in a layer, with its Ukrainian and English text.</summary>
    public sealed class LabelEntry
    {
        public string Layer = "base";
        public string Ref;
        public string Uk;
        public string En;

        /// <summary>
        /// A null Layer counts as "base", so Layer null with Ref "x" gives "base|x", matching Find.
        /// </summary>
        public string Key { get { return (Layer ?? "base") + "|" + Ref; } }

        public string Text(string lang)
        {
            // Only "uk" selects Ukrainian. Any other language gets English first.
            string want = lang == "uk" ? Uk : En;
            if (!string.IsNullOrEmpty(want)) return want;
            // This falls back to the other language and returns null only when both are empty.
            return lang == "uk" ? En : Uk;
        }
    }

    /// <summary>What a labels code or file carries. Mine marks packs this user shared.</summary>
    public sealed class LabelPack
    {
        public string Id;
        public string TitleUk = "";
        public string TitleEn = "";
        public string Author = "";
        public string ProjectVersion;
        public string AddedUtc;
        public bool Mine;
        public string File;
        public readonly List<LabelEntry> Labels = new List<LabelEntry>();

        public string Title(string lang)
        {
            string want = lang == "uk" ? TitleUk : TitleEn;
            if (string.IsNullOrEmpty(want)) want = lang == "uk" ? TitleEn : TitleUk;
            // The title is never null.
            return want ?? "";
        }

        public LabelEntry Find(string layer, string reference)
        {
            string key = (layer ?? "base") + "|" + reference;
            // The first entry with a matching key wins when keys repeat.
            foreach (LabelEntry e in Labels) if (e.Key == key) return e;
            return null;
        }
    }

    /// <summary>What one pack says about one reference, and which pack.</summary>
    public sealed class LabelHit
    {
        public LabelEntry Entry;
        public LabelPack Pack;
    }

    /// <summary>The counts an import is judged by, and the entries that conflict with what is already known.</summary>
    public sealed class LabelPreview
    {
        public LabelPack Pack;
        public int Total;
        public int Same;
        public int Conflicts;
        public int Unknown;
        public int Usable;
        public readonly List<LabelEntry> ConflictList = new List<LabelEntry>();
    }
}
