using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Index {
    /// <summary>The hits of one search, with counts per kind, per sub-kind and per group.</summary>
    public sealed class SearchResult {
        public bool More;
        public readonly List<GameIndex.Hit> Hits = new List<GameIndex.Hit>();
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> SubCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, HashSet<int>> GroupRoots = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        public readonly List<string> Suggestions = new List<string>();

        /// <summary>Hits of one kind; null means all.</summary>
        public int Count(string kind) {
            int n;
            // Counts are keyed "all" for the total, which is why null maps to that key.
            return Counts.TryGetValue(kind ?? "all", out n) ? n : 0;
        }

        /// <summary>Distinct groups with hits of one kind; null means all.</summary>
        public int GroupCount(string kind) {
            HashSet<int> roots;
            // Groups are held as sets of root ids, so a group with several hits counts once.
            return GroupRoots.TryGetValue(kind ?? "all", out roots) ? roots.Count : 0;
        }

        public int SubCount(string sub) {
            int n;
            // Unlike Count, a null sub here is passed straight to the lookup.
            return SubCounts.TryGetValue(sub, out n) ? n : 0;
        }
    }
}
