using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Game;

namespace ZoneModStudio.Stats
{
    // The stable, anonymous key one game build is counted under. Not the ID and
    // not the machine.
    public static class StatsKey
    {
        public const string None = "none";

        // No exe hash means nothing to tie a crowd to, so the key stays "none".
        public static string Of(GameInstall g)
        {
            // A hash reading "missing" is treated like having none.
            if (g == null || string.IsNullOrEmpty(g.ExeSha256) || g.ExeSha256 == "missing") return None;

            StringBuilder src = new StringBuilder();
            // Every line of this text feeds the hash; changing the tag or any line's form changes
            // every key.
            src.Append("zms-stats-v1\n");
            src.Append("exe:").Append(g.ExeSha256.ToLowerInvariant()).Append('\n');
            src.Append("platform:").Append(g.Platform ?? "").Append('\n');

            // Official stock paks only, sorted by path.
            System.Collections.Generic.List<PakRef> stock = new System.Collections.Generic.List<PakRef>();
            foreach (PakRef p in g.Paks)
                if (Official(p.RelPath, g.Platform)) stock.Add(p);
            // Sorted ordinally on the lowercased path, so neither listing order nor case changes
            // the key.
            stock.Sort(delegate (PakRef a, PakRef b)
                { return string.CompareOrdinal(a.RelPath.ToLowerInvariant(), b.RelPath.ToLowerInvariant()); });
            foreach (PakRef p in stock)
                src.Append("pak:").Append(p.RelPath.ToLowerInvariant()).Append(':')
                   .Append((p.IndexSha1 ?? "").ToLowerInvariant()).Append('\n');

            // The first 16 hex of SHA-256 over that text.
            return Hex.Sha256(Encoding.UTF8.GetBytes(src.ToString())).Substring(0, 16);
        }

        // Official stock content: a pak chunk directly in Stalker2/Content/Paks, or
        // the platform's DLC1 pak. Nothing else.
        public static bool Official(string rel, string platform)
        {
            if (string.IsNullOrEmpty(rel)) return false;

            // Backslashes are turned into slashes first, so both separators match.
            string r = rel.Replace('\\', '/');
            if (r.StartsWith("Stalker2/Content/Paks/", System.StringComparison.OrdinalIgnoreCase))
            {
                string name = r.Substring("Stalker2/Content/Paks/".Length);
                // Only files directly in the folder whose names match PakChunk count; subfolders
                // never do.
                return name.IndexOf('/') < 0 && GameLocator.PakChunk.IsMatch(name);
            }

            // A null platform is treated as "Windows".
            return string.Equals(r, "DLC1/S2_DLC1Stalker2-" + (platform ?? "Windows") + ".pak",
                                 System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
