/*
 * Holds faction relations: value bands, parent-faction links, a faction list, and pairs keyed by
 * Relations.PairKey. Rows list one faction's pairs sorted by value. Ancestry follows Parents with
 * a guard against cycles. Preset only proposes From and To values for the Player's pairs and
 * leaves every pair unchanged.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    /// <summary>
    /// Min and Max are both inclusive in BandOf.
    /// </summary>
    public sealed class RelBand { public string Id; public int Min, Max; }

    public sealed class RelPair
    {
        public string A, B;

        public int Value;
        public bool Both;
        public int? Other;
        public string Stored;

        public string Key { get { return Relations.PairKey(A, B); } }

        public bool Involves(string f) { return A == f || B == f; }

        /// <summary>
        /// For ("Player","Bandits"), OtherOf("Player") is "Bandits". A faction that is neither
        /// member gets A back.
        /// </summary>
        public string OtherOf(string f) { return A == f ? B : A; }
    }

    public sealed class PresetChange { public RelPair Pair; public int From, To; }

    public sealed class RelationModel
    {
        public readonly List<RelBand> Bands = new List<RelBand>();
        public readonly Dictionary<string, string> Parents = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<string> Factions = new List<string>();
        public readonly Dictionary<string, RelPair> Pairs = new Dictionary<string, RelPair>(StringComparer.Ordinal);

        public int Version = -1;

        public int RawPairs;

        /// <summary>
        /// The first band containing the value wins. Bands[0] is taken as the lowest band and the
        /// last as the highest. With bands -1000..-1 and 0..1000, -2000 falls into the first band
        /// and 1500 gives "self". A gap between bands, or having no bands, gives "neutral".
        /// </summary>
        public string BandOf(int value)
        {
            foreach (var b in Bands)
                if (value >= b.Min && value <= b.Max) return b.Id;
            return Bands.Count > 0 && value < Bands[0].Min ? Bands[0].Id
                : Bands.Count > 0 && value > Bands[Bands.Count - 1].Max ? "self" : "neutral";
        }

        public RelPair Pair(string a, string b)
        {
            RelPair p;
            // Null when no such pair is stored.
            return Pairs.TryGetValue(Relations.PairKey(a, b), out p) ? p : null;
        }

        // Every pair involving the faction, its pair with itself aside
        public List<RelPair> Row(string faction)
        {
            var l = new List<RelPair>();
            foreach (var p in Pairs.Values)
                if (p.Involves(faction) && !(p.A == faction && p.B == faction)) l.Add(p);
            // Most hostile first. Ties are ordered by the other faction's name.
            l.Sort((x, y) => x.Value != y.Value ? x.Value.CompareTo(y.Value)
                : string.CompareOrdinal(x.OtherOf(faction), y.OtherOf(faction)));
            return l;
        }

        public List<RelPair> PlayerView() { return Row("Player"); }

        public List<string> ChainOf(string faction)
        {
            var chain = new List<string> { faction };
            var seen = new HashSet<string>(StringComparer.Ordinal) { faction };
            string f = faction;
            string p;
            // The seen set stops the walk on a cycle. A parent of B and B parent of A gives
            // ["A","B"].
            while (Parents.TryGetValue(f, out p) && p != null && seen.Add(p)) { chain.Add(p); f = p; }
            return chain;
        }

        /// <summary>
        /// A faction counts as its own descendant, so Descends("Mutant","Mutant") is true.
        /// </summary>
        public bool Descends(string faction, string ancestor) { return ChainOf(faction).Contains(ancestor); }

        public bool IsMutant(string faction) { return Descends(faction, "Mutant"); }

        // A faction that is only ever an ancestor: no ParentFaction of its
        // own, and somebody names it as one. Distinguished from the root by
        // that second condition alone
        public bool IsAbstract(string faction)
        {
            if (faction == null || faction == "Player") return false;
            string p;
            if (Parents.TryGetValue(faction, out p) && p != null) return false;
            foreach (var kv in Parents)
                if (kv.Value == faction && kv.Key != faction) return true;
            return false;
        }

        public List<PresetChange> Preset(string id)
        {
            var l = new List<PresetChange>();
            foreach (var p in Pairs.Values)
            {
                if (!p.Involves("Player") || (p.A == "Player" && p.B == "Player")) continue;
                string f = p.OtherOf("Player");
                if (id == "humans-neutral")
                {
                    // Any Humanoid pair below -200 is moved to 0. An unknown preset id yields an
                    // empty list.
                    if (p.Value < -200 && Descends(f, "Humanoid"))
                        l.Add(new PresetChange { Pair = p, From = p.Value, To = 0 });
                }
                else if (id == "bandits-calm" && p.Value <= -800 && Descends(f, "Bandits"))
                    l.Add(new PresetChange { Pair = p, From = p.Value, To = -500 });
            }
            // Sorted by the other faction's name so the list comes out in a stable order.
            l.Sort((x, y) => string.CompareOrdinal(x.Pair.OtherOf("Player"), y.Pair.OtherOf("Player")));
            return l;
        }
    }
}
