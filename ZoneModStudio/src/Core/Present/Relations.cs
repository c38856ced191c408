using System;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Loc;

namespace ZoneModStudio.Core.Present
{
    // RelationPrototypes reading. A read view only — no raw value is edited here.
    public static class Relations
    {
        // Node keys.
        public const string Group = "RelationPrototypes";
        public const string Player = "Player";
        public const string PresetHumansNeutral = "humans-neutral";
        public const string PresetBanditsCalm = "bandits-calm";
        public static readonly string[] PresetIds = { "humans-neutral", "bandits-calm" };

        // The write route does not ship: applying stays blocked, and the key names
        // the note that says so.
        public const bool CanApply = false;
        public const string ApplyBlockedKey = "rel.apply.w3";

        public static readonly string[] BandIds = { "enemy", "dislike", "neutral", "friend", "self" };

        public static readonly string[] MainFactions = { "Neutrals", "Bandits", "Duty", "Freedom",
            "Varta", "Militaries", "Monolith", "Mercenaries", "Noon", "Scientists", "Spark", "Corpus" };

        // Every pair is one key, read in either direction: the two names in ordinal order.
        public static string PairKey(string a, string b)
        {
            // Ordinal order makes the key the same from either side: ("Duty", "Bandits") and
            // ("Bandits", "Duty") both give "Bandits|Duty".
            return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        }

        // Parse the relation table. When a pair is stated again, the first value stays and
        // a differing later value is recorded beside it, so nothing is hidden.
        public static RelationModel From(CfgNode root)
        {
            var m = new RelationModel();
            if (root == null) return m;

            var v = root.Child("RelationVersion");
            int ver;
            // Version is taken only from a leaf whose value parses as an integer; otherwise it
            // keeps the model's default.
            if (v != null && v.Kids == null && int.TryParse(v.Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out ver)) m.Version = ver;

            // Declared order gives each band its slot.
            var ranges = root.Child("RelationLevelRanges");
            if (ranges != null && ranges.Kids != null)
            {
                int i = 0;
                foreach (CfgNode r in ranges.Kids)
                {
                    int lo, hi;
                    if (r.Kids != null
                        && int.TryParse(r.Leaf("start"), NumberStyles.Integer, CultureInfo.InvariantCulture, out lo)
                        && int.TryParse(r.Leaf("end"),   NumberStyles.Integer, CultureInfo.InvariantCulture, out hi))
                    {
                        // A range that fails to parse takes no slot, so the next good range gets
                        // that name. Ranges past the fifth are named "band5", "band6" and so on.
                        m.Bands.Add(new RelBand { Id = i < BandIds.Length ? BandIds[i] : "band" + i, Min = lo, Max = hi });
                        i++;
                    }
                }
            }

            var facs = root.Child("Factions");
            if (facs != null && facs.Kids != null)
            {
                foreach (CfgNode f in facs.Kids)
                {
                    if (string.IsNullOrEmpty(f.Name)) continue;
                    m.Factions.Add(f.Name);
                    // A child faction carries its parent as a value.
                    m.Parents[f.Name] = f.Kids != null || string.IsNullOrEmpty(f.Value) ? null : f.Value.Trim();
                }
            }

            var rels = root.Child("Relations");
            if (rels != null && rels.Kids != null)
            {
                foreach (CfgNode rl in rels.Kids)
                {
                    // A name with "<->" at position 0, or without it, has no left faction and is
                    // skipped.
                    if (rl.Kids != null || rl.Name == null) continue;          // leaves only
                    int sep = rl.Name.IndexOf("<->", StringComparison.Ordinal);
                    if (sep <= 0) continue;
                    int val;
                    if (!int.TryParse((rl.Value ?? "").Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out val)) continue;       // blank/garbage

                    // Every parsed leaf is counted, restatements included, so RawPairs minus
                    // Pairs.Count gives the number of restated pairs.
                    m.RawPairs++;
                    string a = rl.Name.Substring(0, sep).Trim();
                    // The +3 skips the three-character "<->".
                    string b = rl.Name.Substring(sep + 3).Trim();
                    string k = PairKey(a, b);
                    RelPair p;
                    if (m.Pairs.TryGetValue(k, out p))
                    {
                        // Both is set on any restatement, even one with the same value. Other
                        // keeps only the last differing value. Stored and A/B keep the first
                        // spelling.
                        p.Both = true;
                        if (p.Value != val) p.Other = val;
                    }
                    else m.Pairs[k] = new RelPair { A = a, B = b, Value = val, Stored = rl.Name };
                }
            }
            return m;
        }

        // A faction's display name: the string table first, then the label callback,
        // then the sid split into words.
        public static string FactionName(string faction, string lang, LocTable table, Func<string, string> label)
        {
            if (table != null)
            {
                string n = table.Get("sid_misc_answer_faction_" + faction);
                if (!string.IsNullOrWhiteSpace(n)) return n;
            }
            // The label callback may be null; then only the split sid remains.
            var own = label == null ? null : label(faction);
            if (!string.IsNullOrWhiteSpace(own)) return own;
            return SplitWords(faction);
        }

        // True when the table or the label names the faction — as opposed to
        // FactionName, which falls back to a name made from the sid.
        public static bool HasName(string faction, LocTable table, Func<string, string> label)
        {
            if (table != null && !string.IsNullOrWhiteSpace(table.Get("sid_misc_answer_faction_" + faction))) return true;
            return label != null && !string.IsNullOrWhiteSpace(label(faction));
        }

        // "Spark_Comrades" -> "Spark Comrades"; "SparkComrades" -> "Spark Comrades".
        public static string SplitWords(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return sid;
            var sb = new StringBuilder();
            string s = sid.Replace('_', ' ');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A space goes in only where a lower-case letter meets an upper-case one, so a run
                // like "NPC" stays whole.
                if (i > 0 && char.IsUpper(c) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            // This collapses a double space and trims spaces left by edge underscores: "_Spark"
            // gives "Spark".
            return sb.ToString().Replace("  ", " ").Trim();
        }

        // The string-table key for a band's name; null for any other band ("self").
        public static string BandKey(string band)
        {
            switch (band)
            {
                case "enemy":   return "sid_misc_Faction_Enemy_Name";
                case "dislike": return "sid_misc_Faction_Dislike_Name";
                case "neutral": return "sid_misc_Faction_Neutral_Name";
                case "friend":  return "sid_misc_Faction_Friend_Name";
                default:        return null;
            }
        }

        // A shape per band, so a band reads without its colour.
        public static string Shape(string band)
        {
            switch (band)
            {
                case "enemy":   return "✕";
                case "dislike": return "▽";
                case "neutral": return "○";
                case "friend":  return "▲";
                default:        return "═";
            }
        }
    }
}
