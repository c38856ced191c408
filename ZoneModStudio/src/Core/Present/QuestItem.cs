using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    // IsQuestItem: whether a flag protects a sold item from the sell-cost drain.
    public static class QuestItem
    {
        public const string Flag = "IsQuestItem";

        /// <summary>
        /// Results are cached per index and released with it. Only non-null ItemPrototypes records
        /// are cached.
        /// </summary>
        static readonly ConditionalWeakTable<GameIndex,
            Dictionary<Record, bool>> Seen =
            new ConditionalWeakTable<GameIndex, Dictionary<Record, bool>>();

        public static bool Is(GameIndex gi, Record r)
        {
            if (gi == null || r == null || r.Group != "ItemPrototypes") return false;
            var seen = Seen.GetOrCreateValue(gi);
            bool a;
            // A direct hit and the store below, each under this owner's own
            // lock: a Dictionary serialises nothing against concurrent readers
            // and writers
            lock (seen) { if (seen.TryGetValue(r, out a)) return a; }
            // Read runs outside the lock, so concurrent first calls may each read the tree. The
            // later store overwrites the earlier with the same result.
            a = Read(gi, r);
            lock (seen) seen[r] = a;
            return a;
        }

        static bool Read(GameIndex gi, Record r)
        {
            try
            {
                var t = gi.Tree(r);
                string v = t == null ? null : t.Leaf(Flag);
                // Only "true", trimmed and in any case, counts. An unreadable tree also caches
                // false.
                return v != null && string.Equals(v.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Diag.ZmsException) { return false; }
        }
    }
}
