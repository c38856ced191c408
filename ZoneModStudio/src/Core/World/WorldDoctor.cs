using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>Mod conflict doctor for the world files: guide index state, fast-travel
    /// destinations, faction names, faction defaults, the faction snapshot, upgrade grid cells,
    /// replaced upgrade lists and stub installs.</summary>
    public static class WorldDoctor
    {
        public const string SetKey = "factionSet";

        /// <summary>Builds a finding with an optional first file and its arguments.</summary>
        private static DoctorFinding F(string kind, string tone, string folder, string file, params string[] args)
        {
            DoctorFinding f = new DoctorFinding { Kind = kind, Tone = tone, Folder = folder };
            if (file != null) f.Files.Add(file);
            f.Args.AddRange(args);
            return f;
        }

        /// <summary>The mod name of a pak file, as <c>OwnDoctor.Stem</c> gives it.</summary>
        public static string Stem(string pak)
        {
            return OwnDoctor.Stem(pak);
        }

        /// <summary>The studio's own installed paks.</summary>
        public static HashSet<string> StudioPaks(JObject game)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null game or a game without a "mods" array gives an empty set. Only entries in
            // state "installed" that name a pakFile count.
            foreach (object m in game != null ? (game.Arr("mods") ?? new List<object>()) : new List<object>())
            {
                JObject o = m as JObject;
                if (o != null && o.Str("state") == "installed" && o.Str("pakFile") != null)
                    set.Add(o.Str("pakFile"));
            }
            return set;
        }

        /// <summary>Every faction row shipped by a mod, as <c>name@mod,...</c>, sorted
        /// case-insensitively.</summary>
        public static string FactionSet(JObject game, WorldEnv env)
        {
            List<string> items = new List<string>();
            foreach (string[] r in env.FactionRows())
            {
                // The same name from the same mod is listed once. Sorting makes the string
                // independent of pak order, so "b@x" and "A@y" always join as "A@y,b@x".
                string k = r[0] + "@" + Stem(r[1]);
                if (!items.Contains(k)) items.Add(k);
            }
            items.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(",", items.ToArray());
        }

        /// <summary>Scans <paramref name="modsDir"/> (or nothing when it is null or missing).
        /// <paramref name="gi"/> is null when no game directory is set.</summary>
        public static List<DoctorFinding> Scan(string modsDir, JObject game, GameIndex gi, Func<DecoderSet> decoders)
        {
            string fs;
            return Scan(modsDir, game, gi, decoders, out fs);
        }

        /// <summary>Same, plus the current faction set for the caller to store.</summary>
        public static List<DoctorFinding> Scan(string modsDir, JObject game, GameIndex gi, Func<DecoderSet> decoders, out string factionSet)
        {
            List<DoctorFinding> res = new List<DoctorFinding>();
            // Stays null when there is no mods directory, so the caller has nothing to store.
            factionSet = null;
            if (modsDir == null || !Directory.Exists(modsDir)) return res;
            // The decoder factory is called once per scan, and a null factory passes a null
            // DecoderSet.
            WorldEnv env = WorldEnv.Gather(modsDir, null, decoders != null ? decoders() : null);
            HashSet<string> studio = StudioPaks(game);

            WorldData d = WorldData.Of(gi);
            GuideCheck gc = GuideReindex.Check(modsDir, game, decoders, d);
            // At most one guide finding is reported, in the order replaced, unread, then stale or
            // outdated, and it names only the first entry of that list.
            if (gc.Replaced.Count > 0)
            {
                DoctorFinding fi = F("guidereplaced", "caution", modsDir, gc.Replaced[0], Stem(gc.Replaced[0]));
                res.Add(fi);
            }
            else if (gc.UnreadGuide.Count > 0)
                res.Add(F("guideunread", "caution", modsDir, gc.UnreadGuide[0], Stem(gc.UnreadGuide[0])));
            else if (gc.Stale.Count > 0 || gc.Outdated.Count > 0)
            {
                string m = gc.Stale.Count > 0 ? gc.Stale[0].ModName : gc.Outdated[0];
                // An outdated entry carries only a mod name, so the reported file is built from
                // it: mod "Foo" gives "Foo_P.pak".
                string pak = gc.Stale.Count > 0 ? gc.Stale[0].PakFile : m + "_P.pak";
                DoctorFinding fi = F("guideindex", "caution", modsDir, pak, m);
                fi.Action = "guides"; res.Add(fi);
            }

            /* guidedest — a cfg names a destination no Fast Travel point in the game has. */
            HashSet<string> locNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Destinations that mods ship count as known as well as the game's own, so a route to
            // another mod's location is not flagged.
            if (d != null) foreach (string n in d.LocationNames.Keys) locNames.Add(n);
            foreach (PatchFile f in env.Of("FastTravelLocationPrototypes"))
                foreach (PatchNode r in f.Roots) locNames.Add(N.Leaf(r, "SID") ?? r.Name);
            HashSet<string> reportedPaks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile f in env.Of("FastTravelPrototypes"))
            {
                foreach (PatchNode r in f.Roots)
                {
                    PatchNode locA = N.Child(r, "Locations");
                    foreach (PatchNode it in locA != null && locA.Kids != null ? locA.Kids : new List<PatchNode>())
                    {
                        string dest = N.Leaf(it, "DestinationFastTravelLocationPrototypeSID");
                        // Without game data the known set is incomplete, so only the studio's own
                        // paks are checked then.
                        bool whole = studio.Contains(f.Pak);
                        // "None" means no destination. reportedPaks.Add runs last, so a pak is marked only
                        // when it is reported, and each pak gives one finding, for its first
                        // missing destination.
                        if (!string.IsNullOrEmpty(dest) && dest != "None" && !locNames.Contains(dest)
                            && (d != null || whole) && reportedPaks.Add(f.Pak))
                            res.Add(F("guidedest", "caution", modsDir, f.Pak, Stem(f.Pak), dest));
                    }
                }
            }

            /* factionname — a mod names a faction the game or another mod already has. */
            Dictionary<string, string> fnames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // SID -> first pak
            HashSet<string> fndone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] row in env.FactionRows())
            {
                // A clash with the game is reported once per name. A repeat of the same name falls
                // to the else branch, where fndone already blocks a second finding.
                if (d != null && d.HasFaction(row[0]) && fndone.Add(row[0]))
                    res.Add(F("factionname.game", "caution", modsDir, row[1],
                        Stem(row[1]), row[0]));
                else
                {
                    string first;
                    // The same pak shipping a name twice is not a conflict. Because of the sorted
                    // gather order, "first" is the alphabetically earlier pak file.
                    if (fnames.TryGetValue(row[0], out first) && !string.Equals(first, row[1], StringComparison.OrdinalIgnoreCase))
                    {
                        if (fndone.Add(row[0]))
                        {
                            DoctorFinding fi = F("factionname", "caution", modsDir, row[1],
                                Stem(first), Stem(row[1]), row[0]);
                            // Files lists the later pak first and the earlier one second, while
                            // Args give the earlier stem first.
                            fi.Files.Add(first);
                            res.Add(fi);
                        }
                    }
                    else fnames[row[0]] = row[1];
                }
            }

            /* factionforma — a mod the studio didn't install changes the Default relations. */
            foreach (string pak in env.FormA())
            {
                // Default-relation changes from the studio's own paks are expected, so only other
                // paks are reported.
                if (!studio.Contains(pak))
                    res.Add(F("factionforma", "caution", modsDir, pak, Stem(pak)));
            }

            /* factionset — the mods' factions differ from the set stored at the last scan. */
            string set = FactionSet(game, env);
            // The new set is handed back on every scan. A finding appears only when a value was
            // stored before and differs by ordinal, case-sensitive comparison, so the first scan
            // never reports.
            factionSet = set;
            string old = game != null ? game.Str(SetKey) : null;
            if (old != null && old != set) res.Add(F("factionset", "info", modsDir, null));

            /* upgradecell — two mods slot the same grid cell, the later wins. */
            UpgradeCells(env, gi, modsDir, res);

            /* upgradereplaced — a whole-file or same-key mod over a list the studio extended. */
            foreach (PatchFile f in env.Files)
            {
                // Only the studio's own partial "_add.cfg" patches extend lists; whole-file ships
                // and other files are skipped.
                if (!studio.Contains(f.Pak) || f.Whole) continue;
                if (!(f.Path ?? "").EndsWith("_add.cfg", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Ordinal comparison works here because TopGroup stores the Watched spelling of
                // each group.
                if (f.Group != "NPCPrototypes" && f.Group != "WeaponData/WeaponGeneralSetupPrototypes"
                    && f.Group != "ItemPrototypes") continue;
                foreach (PatchNode r in f.Roots)
                {
                    // NPC records keep upgrades under "Upgrades", while weapon and item records
                    // use "UpgradePrototypeSIDs". Roots that do not touch the list are skipped.
                    if (N.Child(r, f.Group == "NPCPrototypes" ? "Upgrades" : "UpgradePrototypeSIDs") == null)
                        continue;
                    foreach (string pak in env.Replacing(f.Group, r.Name))
                    {
                        // Env.Replacing can return the studio pak itself or another studio pak,
                        // and those are not conflicts.
                        if (studio.Contains(pak)) continue;
                        // One finding per replacing pak, however many roots or files it overrides.
                        if (res.Exists(delegate (DoctorFinding x)
                        { return x.Kind == "upgradereplaced" && x.Files.Contains(pak); })) continue;
                        res.Add(F("upgradereplaced", "caution", modsDir, pak, Stem(pak)));
                    }
                }
            }

            /* stub — installed-only records: labelled only, no repair. */
            foreach (object m in game != null ? (game.Arr("mods") ?? new List<object>()) : new List<object>())
            {
                JObject o = m as JObject;
                // Stub records are reported only while installed, with an "info" tone and no
                // action.
                if (o == null || !o.Bool("stub", false) || o.Str("state") != "installed") continue;
                res.Add(F("stub", "info", modsDir, o.Str("pakFile"), o.Str("modName")));
            }
            return res;
        }

        /// <summary>upgradecell: weapon and item grids whose upgrades from two different mods
        /// land on the same target part and position.</summary>
        private static void UpgradeCells(WorldEnv env, GameIndex gi, string modsDir, List<DoctorFinding> res)
        {
            Dictionary<string, string[]> taken = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase); // pak|sid -> cell, pak
            foreach (PatchFile f in env.Of("UpgradePrototypes"))
            {
                foreach (PatchNode r in f.Roots)
                {
                    // Only new upgrade records carry a full position; bpatch roots and empty roots
                    // are skipped.
                    if (r.Bpatch || r.Kids == null) continue;
                    string target = null;
                    // The target part comes from the base-game record named in the root's braces.
                    // With no game index nothing is recorded, so no upgradecell findings arise.
                    string key = ModLeaves.RefKeyOf(r.Braces);
                    if (gi != null && key != null)
                    {
                        CfgNode core = UpgradeGrid.Tree(gi, gi.Get("base", "UpgradePrototypes", key));
                        target = UpgradeGrid.Short(core == null ? null : core.Leaf("UpgradeTargetPart"));
                    }
                    string h = N.Leaf(r, "HorizontalPosition");
                    string v = UpgradeGrid.Short(N.Leaf(r, "VerticalPosition"));
                    // Cell is "target|h|v". A later root with the same pak and SID overwrites the
                    // earlier one.
                    if (target != null && h != null && v != null)
                        taken[f.Pak + "|" + (N.Leaf(r, "SID") ?? r.Name)] = new string[] { target + "|" + h + "|" + v, f.Pak };
                }
            }
            Dictionary<string, string> firsts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // setKey|cell -> pak
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string group in new string[] { "WeaponData/WeaponGeneralSetupPrototypes", "ItemPrototypes" })
            {
                foreach (PatchFile f in env.Of(group))
                {
                    foreach (PatchNode set in f.Roots)
                    {
                        // Only bpatch roots that extend an existing grid are checked.
                        PatchNode arr = set.Bpatch ? N.Child(set, "UpgradePrototypeSIDs") : null;
                        foreach (PatchNode it in arr != null && arr.Kids != null ? arr.Kids : new List<PatchNode>())
                        {
                            string[] hit;
                            if (!taken.TryGetValue(f.Pak + "|" + (it.Value ?? it.Name), out hit)) continue;
                            // The slot joins the grid's root name with the cell, so two mods'
                            // upgrades clash only on the same item and cell.
                            string slot = set.Name + "#" + hit[0];
                            string prev;
                            if (firsts.TryGetValue(slot, out prev))
                            {
                                // The same pak filling a cell twice is ignored, and done keeps
                                // each slot to one finding.
                                if (!string.Equals(prev, hit[1], StringComparison.OrdinalIgnoreCase)
                                    && done.Add(slot))
                                {
                                    DoctorFinding fi = F("upgradecell", "caution", modsDir,
                                        hit[1], Stem(prev), Stem(hit[1]), ItemName(gi, group, set.Name));
                                    fi.Files.Add(prev);
                                    res.Add(fi);
                                }
                            }
                            else firsts[slot] = hit[1];
                        }
                    }
                }
            }
        }

        /// <summary>Cell label: the item's own name for items, the first held item for weapon
        /// grids, else the key.</summary>
        public static string ItemName(GameIndex gi, string group, string key)
        {
            // Without a game index the key is the only label available.
            if (gi == null) return key;
            if (group == "ItemPrototypes")
            {
                Record it = gi.Get("base", group, key);
                return it != null ? it.Display(Strings.Lang) : key;
            }
            else
            {
                UpgTarget t = UpgradeGrid.Target(gi, "weapon", key);
                return t != null && t.Items.Count > 0 ? t.Items[0].Display(Strings.Lang) : key;
            }
        }
    }
}
