/*
 * Builds a RelationModel from a parsed config tree of the relation store and answers questions
 * over it. The model holds the version, the band limits, each faction's parent link and one entry
 * per faction pair. From it the code finds which band a score falls in, a faction's row sorted by
 * score, its ancestor chain, and which Player pairs the two presets would move. Every pair lookup
 * goes through Relations.PairKey, so lines written as "A<->B" and "B<->A" land on the same entry.
 * Faction names fall back from the localized answer line to the caller's label, then to the split
 * SID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Loc;

namespace ZoneModStudio.Core.Present
{
    // One band of the relation scale, with the engine's own limits rather than a hand-kept copy.
    public sealed class RelBand
    {
        /// <summary>
        /// Set by From from BandIds by the band's position among the accepted bands, so a sixth
        /// band gets "band5".
        /// </summary>
        public string Id;       // enemy | dislike | neutral | friend | self
        /// <summary>
        /// Both limits are inclusive, taken as read from the band's start and end leaves.
        /// </summary>
        public int Min, Max;
    }
    public sealed class RelPair
    {
        /// <summary>
        /// Value is the first copy read. Both turns true once a second line names the same pair in
        /// either order.
        /// </summary>
        public string A, B; public int Value; public bool Both;
        /// <summary>
        /// Other holds a later copy's value when it differs from Value; with several differing
        /// copies, the last one read wins. Stored is the name text of the first copy, as written.
        /// </summary>
        public int? Other; public string Stored;
        public string Key { get { return Relations.PairKey(A, B); } }
        public bool Involves(string f) { return A == f || B == f; }
        /// <summary>
        /// Returns A whenever f is not A, including when f is in neither slot.
        /// </summary>
        public string OtherOf(string f) { return A == f ? B : A; }
    }
    /// <summary>
    /// From is the pair's current value and To the preset's target; building one does not alter the
    /// pair.
    /// </summary>
    public sealed class PresetChange { public RelPair Pair; public int From, To; }

    // The parsed Relations store, built once and shared. Ranges are the engine's own boundaries
    // and vary per install, so nothing downstream hard-codes band limits.
    public sealed class RelationModel
    {
        /// <summary>
        /// In read order; BandOf scans in this order, so a value held by two overlapping bands goes
        /// to the earlier one.
        /// </summary>
        public readonly List<RelBand> Bands = new List<RelBand>();
        /// <summary>
        /// Faction to parent, or to null when the faction names none.
        /// </summary>
        public readonly Dictionary<string, string> Parents =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A faction listed twice appears twice here, while Parents keeps only the later entry.
        /// </summary>
        public readonly List<string> Factions = new List<string>();
        public readonly Dictionary<string, RelPair> Pairs =
            new Dictionary<string, RelPair>(StringComparer.Ordinal);
        /// <summary>
        /// Stays -1 when the store has no readable integer version.
        /// </summary>
        public int Version = -1;
        /// <summary>
        /// Compared with Pairs.Count, this gives how many lines repeated a pair already seen.
        /// </summary>
        public int RawPairs;                                   // pair lines read, repeats included

        // The band whose limits hold the value; below the first is the first band, above the
        // last is self.
        public string BandOf(int value)
        {
            // With bands enemy -1000..-501 and dislike -500..-101, the value -600 returns "enemy".
            foreach (var b in Bands)
                if (value >= b.Min && value <= b.Max) return b.Id;
            if (Bands.Count > 0 && value < Bands[0].Min) return Bands[0].Id;
            if (Bands.Count > 0 && value > Bands[Bands.Count - 1].Max) return "self";
            // Reached when there are no bands, or when the value falls in a gap between two bands.
            return "neutral";
        }

        /// <summary>
        /// Null when the pair is absent; the order of a and b does not matter.
        /// </summary>
        public RelPair Pair(string a, string b)
        { RelPair p; return Pairs.TryGetValue(Relations.PairKey(a, b), out p) ? p : null; }

        // Sorted by value, then name, so equal scores read in the same order every time.
        public List<RelPair> Row(string faction)
        {
            var o = new List<RelPair>();
            foreach (var p in Pairs.Values)
                if (p.Involves(faction) && !(p.A == faction && p.B == faction)) o.Add(p);
            // Ascending, so the most hostile pair comes first; ties are ordered by the other
            // faction's name.
            o.Sort((x, y) => x.Value != y.Value ? x.Value.CompareTo(y.Value)
                                                : string.CompareOrdinal(x.OtherOf(faction), y.OtherOf(faction)));
            return o;
        }

        public List<RelPair> PlayerView() { return Row("Player"); }

        // The faction followed by its ancestors, stopping at a cycle.
        public List<string> ChainOf(string faction)
        {
            var o = new List<string> { faction };
            var seen = new HashSet<string>(StringComparer.Ordinal) { faction };
            // The loop ends at a faction with no entry, at a null parent, or when HashSet.Add
            // refuses a parent already seen; A→B→A gives [A, B].
            for (var p = faction; Parents.ContainsKey(p) && Parents[p] != null && seen.Add(Parents[p]);
                 p = Parents[p]) o.Add(Parents[p]);
            return o;
        }
        /// <summary>
        /// The chain starts with the faction itself, so a faction descends from itself, and
        /// IsMutant("Mutant") is true.
        /// </summary>
        public bool Descends(string faction, string ancestor) { return ChainOf(faction).Contains(ancestor); }
        public bool IsMutant(string faction) { return Descends(faction, "Mutant"); }
        // a parentless faction that others descend from; never Player, whose row is wanted
        public bool IsAbstract(string faction)
        {
            if (faction == null || faction == "Player") return false;
            string parent;
            // A faction missing from Parents can still be abstract when another faction names it
            // as a parent.
            if (Parents.TryGetValue(faction, out parent) && parent != null) return false;
            foreach (var kv in Parents) if (kv.Value == faction && kv.Key != faction) return true;
            return false;
        }

        /// <summary>
        /// An id that is neither preset yields an empty list. Only pairs between Player and another
        /// faction are weighed.
        /// </summary>
        public List<PresetChange> Preset(string id)
        {
            var o = new List<PresetChange>();
            foreach (var p in Pairs.Values)
            {
                if (!p.Involves("Player") || (p.A == "Player" && p.B == "Player")) continue;
                string other = p.OtherOf("Player");
                if (id == Relations.PresetHumansNeutral)
                {
                    // Strictly below -200, so -500 moves to 0 while -200 stays.
                    if (p.Value < -200 && Descends(other, "Humanoid"))
                        o.Add(new PresetChange { Pair = p, From = p.Value, To = 0 });
                }
                else if (id == Relations.PresetBanditsCalm)
                {
                    // -800 or lower moves to -500; -799 is left alone.
                    if (p.Value <= -800 && Descends(other, "Bandits"))
                        o.Add(new PresetChange { Pair = p, From = p.Value, To = -500 });
                }
            }
            // Ordered by the other faction's name, ordinal.
            o.Sort((x, y) => string.CompareOrdinal(x.Pair.OtherOf("Player"), y.Pair.OtherOf("Player")));
            return o;
        }
    }

    public static class Relations
    {
        public const string Group = "RelationPrototypes";
        public const string Player = "Player";
        // Writing relations back is not offered.
        public const bool CanApply = false;
        public const string ApplyBlockedKey = "rel.apply.w3";
        public const string PresetHumansNeutral = "humans-neutral";
        public const string PresetBanditsCalm = "bandits-calm";

        // One canonical key per pair, since the store writes some pairs twice either way round.
        public static string PairKey(string a, string b)
        { return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a; }

        /// <summary>
        /// A null root gives an empty model whose Version is -1.
        /// </summary>
        public static RelationModel From(CfgNode root)
        {
            var m = new RelationModel();
            if (root == null) return m;

            var ver = root.Child("RelationVersion");
            int v;
            // Only a leaf node with an integer value sets the version.
            if (ver != null && ver.Kids == null && int.TryParse(ver.Value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) m.Version = v;

            var bands = root.Child("RelationLevelRanges");
            if (bands != null && bands.Kids != null)
            {
                int i = 0;
                foreach (var b in bands.Kids)
                {
                    int lo, hi;
                    // Entries with no children, or whose start or end does not parse, are skipped.
                    // They do not use up an id, so the third accepted band is "neutral" even when
                    // a bad entry came before it.
                    if (b.Kids != null
                        && int.TryParse(b.Leaf("start"), NumberStyles.Integer, CultureInfo.InvariantCulture, out lo)
                        && int.TryParse(b.Leaf("end"), NumberStyles.Integer, CultureInfo.InvariantCulture, out hi))
                    {
                        m.Bands.Add(new RelBand { Id = i < BandIds.Length ? BandIds[i] : "band" + i, Min = lo, Max = hi });
                        i++;
                    }
                }
            }

            var facs = root.Child("Factions");
            if (facs != null && facs.Kids != null)
                foreach (var f in facs.Kids)
                    if (!string.IsNullOrEmpty(f.Name))
                    {
                        m.Factions.Add(f.Name);
                        // an opener with children or no value carries no parent
                        m.Parents[f.Name] = f.Kids == null && !string.IsNullOrEmpty(f.Value) ? f.Value.Trim() : null;
                    }

            var pairs = root.Child("Relations");
            if (pairs != null && pairs.Kids != null)
                foreach (var node in pairs.Kids)
                {
                    // Pair lines must be named leaves.
                    if (node.Kids != null || node.Name == null) continue;
                    int sep = node.Name.IndexOf("<->", StringComparison.Ordinal);
                    // A name with no "<->", or one that starts with it, is skipped.
                    if (sep <= 0) continue;
                    int val;
                    if (!int.TryParse((node.Value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out val)) continue;
                    // Counted only after the value parses, so skipped lines never reach RawPairs.
                    m.RawPairs++;
                    string a = node.Name.Substring(0, sep).Trim();
                    // sep + 3 steps past the three characters of "<->"; "Bandits <-> Player" gives
                    // "Bandits" and "Player".
                    string b = node.Name.Substring(sep + 3).Trim();
                    string key = PairKey(a, b);
                    RelPair rp;
                    // "Player<->Bandits" = -900 followed by "Bandits<->Player" = -700 keeps Value
                    // -900, sets Both, and stores -700 in Other.
                    if (m.Pairs.TryGetValue(key, out rp))
                    {
                        rp.Both = true;
                        if (rp.Value != val) rp.Other = val;      // contradicting copies diagnose, never guess
                    }
                    else m.Pairs[key] = new RelPair { A = a, B = b, Value = val, Stored = node.Name };
                }
            return m;
        }

        // The game's own answer line first, then the caller's label, then the split SID.
        public static string FactionName(string faction, string lang, LocTable table, Func<string, string> label)
        {
            if (table != null)
            {
                // A blank or whitespace answer falls through to the caller's label.
                var a = table.Get("sid_misc_answer_faction_" + faction);
                if (!string.IsNullOrWhiteSpace(a)) return a;
            }
            var l = label == null ? null : label(faction);
            if (!string.IsNullOrWhiteSpace(l)) return l;
            return SplitWords(faction);
        }

        // Whether a faction has a real name rather than its split SID.
        public static bool HasName(string faction, LocTable table, Func<string, string> label)
        {
            if (table != null)
            {
                var a = table.Get("sid_misc_answer_faction_" + faction);
                if (!string.IsNullOrWhiteSpace(a)) return true;
            }
            // True exactly when FactionName, given the same table and label, would not fall back
            // to SplitWords.
            return label != null && !string.IsNullOrWhiteSpace(label(faction));
        }

        // Underscores become spaces, and a space goes before each lower-to-upper step.
        public static string SplitWords(string sid)
        {
            // Null and empty come back unchanged.
            if (string.IsNullOrEmpty(sid)) return sid;
            var sb = new System.Text.StringBuilder();
            string s = sid.Replace('_', ' ');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // "NoonScientists" becomes "Noon Scientists", while "Duty_HQ" becomes "Duty HQ",
                // because capitals after a space or another capital get no extra space.
                if (i > 0 && char.IsUpper(c) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            // Trim drops the spaces left by leading or trailing underscores, so "_Loner" gives
            // "Loner".
            return sb.ToString().Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Only the four named bands map to a loc key; "self" and any other id give null.
        /// </summary>
        public static string BandKey(string band)
        {
            switch (band)
            {
                case "enemy": return "sid_misc_Faction_Enemy_Name";
                case "dislike": return "sid_misc_Faction_Dislike_Name";
                case "neutral": return "sid_misc_Faction_Neutral_Name";
                case "friend": return "sid_misc_Faction_Friend_Name";
            }
            return null;
        }

        // One small form per band, readable without the hue.
        public static string Shape(string band)
        {
            switch (band)
            {
                case "enemy": return "✕";
                case "dislike": return "▽";
                case "neutral": return "○";
                case "friend": return "▲";
            }
            // The fallback glyph, used for "self" and any id not named above.
            return "═";
        }

        /// <summary>
        /// The ids that Preset recognises.
        /// </summary>
        public static readonly string[] PresetIds = { PresetHumansNeutral, PresetBanditsCalm };
        /// <summary>
        /// Names handed out in read order to the accepted bands in From.
        /// </summary>
        public static readonly string[] BandIds = { "enemy", "dislike", "neutral", "friend", "self" };
        public static readonly string[] MainFactions =
            { "Neutrals", "Bandits", "Duty", "Freedom", "Varta", "Militaries", "Monolith",
              "Mercenaries", "Noon", "Scientists", "Spark", "Corpus" };
    }
}
