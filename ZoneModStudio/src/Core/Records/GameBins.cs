using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// The list of cfg.bin paths a game install shipped, kept beside the game's index and
    /// keyed by that index's build.
    /// </summary>
    public static class GameBins
    {
        public const string FileName = "binlist.json";

        public static string PathOf(GameIndex gi)
        {
            return Path.Combine(SideBins.DirOf(gi), FileName);
        }

        /// <summary>The saved list, or null when there is none / it is for another build.</summary>
        public static HashSet<string> Load(GameIndex gi)
        {
            if (gi == null || gi.Dir == null) return null;
            string path = PathOf(gi);
            if (!File.Exists(path)) return null;
            try
            {
                JObject rec = Json.ReadFile(path);
                // A list saved for another build, or in another format, counts as none, so Get
                // rebuilds it.
                if (rec.Str("format") != "zms-binlist" || rec.Str("buildKey") != gi.BuildKey) return null;
                // Paths match case-insensitively, both here and in the list Get builds.
                var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in rec.Arr("bins") ?? new List<object>())
                {
                    string s = o as string;
                    // Entries that are not strings are skipped rather than failing the load.
                    if (s != null) r.Add(s);
                }
                return r;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The list, computing and saving it if this game has none for its current index.
        /// Null when there is no saved list and no install to read one from.
        /// </summary>
        public static HashSet<string> Get(GameInstall g, GameIndex gi)
        {
            HashSet<string> have = Load(gi);
            if (have != null) return have;
            if (g == null) return null;
            var bins = new List<string>();
            using (GameSource src = GameSource.Open(g))
            {
                foreach (string member in src.Files.Keys)
                    if (member.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)) bins.Add(member);
            }
            // Sorted, so the saved file is the same for the same install.
            bins.Sort(StringComparer.OrdinalIgnoreCase);
            var rec = new JObject();
            rec["format"] = "zms-binlist";
            rec["buildKey"] = gi.BuildKey;
            rec["bins"] = new List<object>(bins);
            string path = PathOf(gi);
            // The side folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Json.WriteBytes(rec));
            Log.Info("game bin list: " + bins.Count + " cfg.bin path(s) kept for the mods folder check");
            return new HashSet<string>(bins, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The membership test: the saved list when there is one, otherwise a lookup of the
        /// path's bin in the game index. Null when there is neither.
        /// </summary>
        public static Func<string, bool> Predicate(HashSet<string> bins, GameIndex gi)
        {
            // A saved list takes precedence over the index lookup.
            if (bins != null) return bins.Contains;
            if (gi == null) return null;
            return p =>
            {
                if (!p.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)) return false;
                string ns, rest;
                // Strips the 8-character ".cfg.bin" suffix before splitting into namespace and
                // rest. A path that doesn't split is not a bin.
                if (!Packs.TrySplit(p.Substring(0, p.Length - ".cfg.bin".Length), out ns, out rest)) return false;
                // The path counts as a known bin when the index has a hash for it in that
                // namespace's layer.
                return gi.BinSha256(Packs.LayerOf(ns), rest) != null;
            };
        }

        /// <summary>
        /// Whether a .cfg member travels with a bin: with a membership test, whether its
        /// .cfg.bin is a known bin; without one, whether it sits directly in a Prototypes
        /// folder (optionally under WeaponData/).
        /// </summary>
        public static bool IsSibling(string member, Func<string, bool> isBin)
        {
            if (member == null || !member.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) return false;
            string ns, rest;
            // Members that don't split are rejected before any test is consulted.
            if (!Packs.TrySplit(member.Substring(0, member.Length - ".cfg".Length), out ns, out rest)) return false;
            // "x.cfg" is checked as "x.cfg.bin".
            if (isBin != null) return isBin.Invoke(member + ".bin");
            string r = rest;
            // For example, a rest of "WeaponData/WeaponPrototypes" becomes "WeaponPrototypes" and
            // passes, while "A/BPrototypes" fails because it still contains a slash.
            if (r.StartsWith("WeaponData/", StringComparison.OrdinalIgnoreCase)) r = r.Substring("WeaponData/".Length);
            return r.IndexOf('/') < 0 && r.EndsWith("Prototypes", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class PreInstallReport
    {
        public string ClashMod, ClashSid;
        public string AmmoPair, AmmoMod;
        public string MissingPart;
        public readonly List<string[]> Siblings = new List<string[]>();
        public readonly List<string> ForeignTexts = new List<string>();
    }
}
