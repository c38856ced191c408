using System;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The relation between two factions: a faction record of the project that names the pair wins,
    /// else the vanilla value.
    /// </summary>
    public static class WorldRel
    {
        /// <summary>
        /// The lookup is symmetric: a record named a looks for b, and one named b looks for a. The
        /// first matching pair in record order wins, with 0 when nothing matches and there is no
        /// WorldData.
        /// </summary>
        public static int Effective(WorldData wd, Project p, string a, string b)
        {
            if (p != null)
                foreach (var rec in p.RecordsOf("faction"))
                {
                    string faction = rec.Str("name");
                    if (faction == null) continue;
                    // Faction names match ignoring case.
                    string other = string.Equals(faction, a, StringComparison.OrdinalIgnoreCase) ? b
                        : string.Equals(faction, b, StringComparison.OrdinalIgnoreCase) ? a : null;
                    if (other == null) continue;
                    foreach (var rel in RelOps.Pairs(rec))
                        if (string.Equals(rel.B, other, StringComparison.OrdinalIgnoreCase)) return rel.Value;
                }
            return wd == null ? 0 : SafeRemoval.Vanilla(wd, p, a, b);
        }
    }
}
