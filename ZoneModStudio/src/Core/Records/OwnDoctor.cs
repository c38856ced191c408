/*
 * Inspects a game's mods folder and reports problems, without changing any file. It separates
 * foreign paks from the Studio's own paks using the game record's "mods" list. PreInstall checks
 * one install manifest against the foreign paks and against other installed Studio mods before
 * that mod is written. Scan runs ScanCore first and then WeaponFindings over the whole folder.
 * TextsStale compares the shared texts pak with the merged sidecar texts of the installed mods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// The mod doctor: reports, never changes. Every per-file failure keeps going.
    /// </summary>

    public static class OwnDoctor
    {
        /// <summary>
        /// Matches stems that end in an underscore, digits and "_P". For example, "Foo_12_P" gives
        /// stem "Foo" and n "12". IgnoreCase lets "_p" match as well.
        /// </summary>
        static readonly Regex Boost = new Regex(
            @"^(?<stem>.+)_(?<n>[0-9]+)_P$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns 0 when the stem does not match, when the digits overflow int, or when n is
        /// outside 1..100000. Otherwise it returns 3 + 100 * (n + 1). For example, "Foo_12_P.pak"
        /// gives 3 + 100 * 13 = 1303. ScanCore reports any positive value as an "orderboost" info
        /// finding.
        /// </summary>
        public static int OrderBoost(string pakFile)
        {
            // A null path becomes an empty stem, which fails the match and so yields 0.
            string stem = Path.GetFileNameWithoutExtension(pakFile ?? "");
            Match m = Boost.Match(stem);
            int n;
            if (!m.Success
                || !int.TryParse(m.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                || n <= 0 || n > 100000)
                return 0;
            return 3 + 100 * (n + 1);
        }

        /// <summary>
        /// Drops the extension and one trailing "_P" in any case, so "Foo_P.pak" and "Foo.pak" both
        /// give "Foo". The result is the display name of a foreign mod in findings.
        /// </summary>
        public static string Stem(string pakFile)
        {
            string stem = Path.GetFileNameWithoutExtension(pakFile ?? "");
            if (stem.EndsWith("_P", StringComparison.OrdinalIgnoreCase))
                return stem.Substring(0, stem.Length - 2);
            return stem;
        }

        // Our own paks: the shared texts pak plus every mod entry that is not binned; we don't call ourselves a conflict.
        static HashSet<string> Ours(JObject game)
        {
            // The set compares names case-insensitively. The shared texts pak is always counted as
            // ours.
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ZmsTexts_P.pak" };
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods != null) foreach (object item in mods)
            {
                JObject e = item as JObject;
                // Entries in any state except "binned" count, not just installed ones. Entries
                // without a pakFile add nothing.
                if (e != null && e.Str("state") != "binned" && e.Str("pakFile") != null)
                    ours.Add(e.Str("pakFile"));
            }
            return ours;
        }

        // All paks in the mods folder that are not ours, sorted by name.
        public static List<string> ForeignPaks(string modsDir, JObject game, string alsoOurs)
        {
            var list = new List<string>();
            // A missing or null folder yields an empty list rather than an exception.
            if (modsDir == null || !Directory.Exists(modsDir)) return list;
            HashSet<string> ours = Ours(game);
            // Lets the caller exclude one more file name, as PreInstall does with ownPak.
            if (alsoOurs != null) ours.Add(alsoOurs);
            // GetFiles returns full paths, but the ours test uses only the file name. Sorting
            // keeps the order of findings stable.
            foreach (string f in Directory.GetFiles(modsDir, "*.pak"))
                if (!ours.Contains(Path.GetFileName(f))) list.Add(f);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Lists entry names, preferring GamePath and then Name. On a ZmsException, IO or access
        /// error it returns whatever was gathered before the failure, which may be nothing.
        /// </summary>
        public static List<string> Members(string pak)
        {
            var names = new List<string>();
            try
            {
                using (PakFile p = PakFile.Open(pak))
                    foreach (PakEntry e in p.Entries) names.Add(e.GamePath ?? e.Name ?? "");
            }
            catch (ZmsException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return names;
        }

        /// <summary>
        /// Keeps only the members that GameBins.IsSibling accepts under the caller's isBin
        /// predicate. An unreadable pak gives an empty list.
        /// </summary>
        public static List<string> SiblingsIn(string pak, Func<string, bool> isBin)
        {
            var really = new List<string>();
            foreach (string n in Members(pak))
                if (GameBins.IsSibling(n, isBin)) really.Add(n);
            return really;
        }

        /// <summary>
        /// Builds a map of type to sid to modName from installed entries only. When two mods claim
        /// one sid, the earlier entry in the list keeps it. Type keys compare ordinally, sids
        /// case-insensitively.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> StudioSids(JObject game)
        {
            var taken = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods == null) return taken;
            foreach (object item in mods)
            {
                JObject e = item as JObject;
                JObject sids = e == null || e.Str("state") != "installed" ? null : e.Obj("sids");
                if (sids == null) continue;
                foreach (string type in sids.Keys)
                {
                    Dictionary<string, string> one;
                    if (!taken.TryGetValue(type, out one)) { one = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); taken[type] = one; }
                    // A missing array counts as empty, and non-string items are skipped.
                    foreach (object sid in sids.Arr(type) ?? new List<object>())
                        if (sid is string && !one.ContainsKey((string)sid)) one[(string)sid] = e.Str("modName");
                }
            }
            return taken;
        }

        /// <summary>
        /// Uses a fresh SidUniverse that holds just this one pak. The decoders factory is called
        /// once, and a null factory passes null on.
        /// </summary>
        public static Dictionary<string, HashSet<string>> NewSids(string pak, Func<DecoderSet> decoders)
        {
            var u = new SidUniverse();
            u.AddForeignPak(pak, decoders == null ? null : decoders());
            return u.Types();
        }

        /// <summary>
        /// Same as the full overload with no GameIndex, so ForeignAmmoPairs receives null.
        /// </summary>
        public static PreInstallReport PreInstall(string modsDir, JObject game, JObject manifest, Func<string, bool> isBin, string ownPak, Func<DecoderSet> decoders)
        {
            return PreInstall(modsDir, game, manifest, isBin, ownPak, decoders, null);
        }

        /// <summary>
        /// Every sibling binary and every foreign text pak is collected. Only the first SID clash
        /// and the first ammo pair conflict are kept.
        /// </summary>
        public static PreInstallReport PreInstall(string modsDir, JObject game, JObject manifest, Func<string, bool> isBin, string ownPak, Func<DecoderSet> decoders, GameIndex gi)
        {
            var r = new PreInstallReport();
            JObject sids = manifest == null ? null : manifest.Obj("sids");
            // A manifest with neither records nor sids has nothing to compare, so the report stays
            // empty.
            if (manifest == null || (manifest.Arr("records") == null && sids == null)) return r;
            var myAmmo = new HashSet<string>(StringComparer.Ordinal);
            foreach (object o in manifest.Arr("ammoPairs") ?? new List<object>())
                if (o is string) myAmmo.Add((string)o);

            foreach (string foreign in ForeignPaks(modsDir, game, ownPak))
            {
                foreach (string s in SiblingsIn(foreign, isBin))
                    r.Siblings.Add(new[] { Stem(foreign), s });

                // Foreign text overrides matter only when this mod ships texts.
                if (manifest.Obj("texts") != null && TextsPak.HasForeignLocres(foreign))
                    r.ForeignTexts.Add(Path.GetFileName(foreign));

                if (myAmmo.Count > 0 && r.AmmoPair == null) // without ammo — doesn't even read the pak
                {
                    // Each foreign pak is read again with a new DecoderSet. Once a pair is found,
                    // later paks skip this read.
                    PakLeavesDetailed sub = ModLeaves.ReadDetailed(foreign, decoders == null ? null : decoders());
                    foreach (string pair in SidUniverse.ForeignAmmoPairs(sub, gi))
                        if (myAmmo.Contains(pair)) { r.AmmoPair = pair; r.AmmoMod = Stem(foreign); break; }
                }

                // The clash is searched per type key. The first hit sets both fields, and the two
                // breaks stop the search.
                if (sids != null && r.ClashSid == null)
                {
                    Dictionary<string, HashSet<string>> theirs = NewSids(foreign, decoders);
                    foreach (string type in sids.Keys)
                    {
                        HashSet<string> set;
                        if (!theirs.TryGetValue(type, out set)) continue;
                        foreach (object sid in sids.Arr(type) ?? new List<object>())
                            if (sid is string && set.Contains((string)sid)) { r.ClashMod = Stem(foreign); r.ClashSid = (string)sid; break; }
                        if (r.ClashSid != null) break;
                    }
                }
            }

            // Clashes with other Studio mods are looked up only when no foreign pak clashed, so
            // foreign clashes take precedence.
            if (sids != null && r.ClashSid == null) StudioClash(game, manifest, sids, r);

            // Without a foreign ammo conflict, the ammo pairs recorded for other installed Studio
            // mods are checked.
            if (myAmmo.Count > 0 && r.AmmoPair == null)
            {
                string picked = manifest.Str("modName"), projId = manifest.Str("projectId");
                List<object> mods = game == null ? null : game.Arr("mods");
                if (mods != null) foreach (object item in mods)
                    {
                        JObject e = item as JObject;
                        if (e == null || e.Str("state") != "installed") continue;
                        // Entries with the same modName, ignoring case, are this mod and are
                        // skipped.
                        if (string.Equals(e.Str("modName"), picked, StringComparison.OrdinalIgnoreCase)) continue;
                        if (projId != null && e.Str("projectId") == projId) continue; // Studio updates its own install
                        foreach (object o in e.Arr("ammoPairs") ?? new List<object>())
                            if (o is string && myAmmo.Contains((string)o) && r.AmmoPair == null)
                            { r.AmmoPair = (string)o; r.AmmoMod = e.Str("modName"); }
                    }
            }
            return r;
        }

        // Name clash with another installed Studio mod (not this mod itself, not another build of the same project).
        static void StudioClash(JObject game, JObject manifest, JObject sids, PreInstallReport r)
        {
            string picked = manifest.Str("modName"), projId = manifest.Str("projectId");
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods == null) return;
            foreach (object item in mods)
            {
                JObject e = item as JObject;
                JObject theirs = e == null || e.Str("state") != "installed" ? null : e.Obj("sids");
                if (theirs == null) continue;
                if (string.Equals(e.Str("modName"), picked, StringComparison.OrdinalIgnoreCase)) continue;
                if (projId != null && e.Str("projectId") == projId) continue; // this mod's old build
                foreach (string type in sids.Keys)
                {
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (object sid in theirs.Arr(type) ?? new List<object>()) if (sid is string) set.Add((string)sid);
                    foreach (object sid in sids.Arr(type) ?? new List<object>())
                        if (sid is string && set.Contains((string)sid)) { r.ClashMod = e.Str("modName"); r.ClashSid = (string)sid; return; }
                }
            }
        }

        // ---- whole-folder scan ----------------------------------------------

        public static List<DoctorFinding> Scan(string modsDir, JObject game, Func<string, bool> isBin, IList<Project> projects, Func<string, string> nameOfSid, Func<DecoderSet> decoders)
        {
            // Same as the full overload with no GameIndex.
            return Scan(modsDir, game, isBin, projects, nameOfSid, decoders, null);
        }

        /// <summary>
        /// ScanCore already returns empty for a missing folder. The folder test here also keeps
        /// WeaponFindings from running in that case.
        /// </summary>
        public static List<DoctorFinding> Scan(string modsDir, JObject game, Func<string, bool> isBin, IList<Project> projects, Func<string, string> nameOfSid, Func<DecoderSet> decoders, GameIndex gi)
        {
            List<DoctorFinding> list = ScanCore(modsDir, game, isBin, projects, nameOfSid, decoders);
            if (modsDir != null && Directory.Exists(modsDir))
                list.AddRange(WeaponFindings(modsDir, game, decoders, gi));
            return list;
        }

        /// <summary>
        /// Reports three kinds of finding. "ammokind" means two holders claim one ammo pair.
        /// "ammowiped" means a foreign pak that sorts later covers a Studio ammo setup.
        /// "donorreplaced" means a foreign pak replaces a weapon base a Studio mod used. Holders
        /// are filled from installed Studio mods first, then from foreign paks in name order.
        /// </summary>
        public static List<DoctorFinding> WeaponFindings(string modsDir, JObject game, Func<DecoderSet> decoders, GameIndex gi)
        {
            var fix = new List<DoctorFinding>();
            var holders = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
            var mine = new List<JObject>();
            List<object> mods0 = game == null ? null : game.Arr("mods");
            if (mods0 != null) foreach (object item in mods0)
                {
                    JObject e = item as JObject;
                    if (e == null || e.Str("state") != "installed") continue;
                    mine.Add(e);
                    foreach (object o in e.Arr("ammoPairs") ?? new List<object>())
                        if (o is string) Hold(holders, (string)o, e.Str("modName"), e.Str("pakFile"));
                }
            // the foreign ones with their own leaves (ModLeaves.ReadDetailed)
            var subs = new List<PakLeavesDetailed>();
            foreach (string path in ForeignPaks(modsDir, game, null))
            {
                PakLeavesDetailed sub = ModLeaves.ReadDetailed(path, decoders == null ? null : decoders());
                // Unreadable foreign paks are left out of both the holder check and the shadow
                // checks.
                if (!sub.Readable) continue;
                // Path is stored so later findings can name the pak.
                sub.Path = path;
                subs.Add(sub);
                foreach (string pair in SidUniverse.ForeignAmmoPairs(sub, gi)) Hold(holders, pair, Stem(path), Path.GetFileName(path));
            }
            foreach (KeyValuePair<string, List<string[]>> kv in holders)
                if (kv.Value.Count >= 2) // one pair — one finding: list both holders
                {
                    // Only the first two holders are named, even when more exist. Files gets the
                    // second holder's file first, then the first holder's.
                    var f = new DoctorFinding { Kind = "ammokind", Tone = "caution",
                                                Folder = modsDir, Files = { kv.Value[1][1] },
                                                Args = { kv.Value[0][0], kv.Value[1][0], WeaponKinds.PairLabel(kv.Key, Strings.Lang) } };
                    f.Files.Add(kv.Value[0][1]);
                    // The own-mod fix text is chosen when either named holder is an installed
                    // Studio mod.
                    if (mine.Exists(m => m.Str("modName") == kv.Value[0][0] || m.Str("modName") == kv.Value[1][0])) f.FixKey = "doctor.ammokind.own.fix";
                    fix.Add(f);
                }
            // OUR weapon row slipped off ours: a foreign pak sorting after ours shadows the shared table
            foreach (JObject my in mine)
              foreach (PakLeavesDetailed sub in subs)
              {
                string subName = Path.GetFileName(sub.Path);
                foreach (object o in my.Arr("ammoSetups") ?? new List<object>())
                {
                    // Setups are expected as three colon-separated parts; any other shape is
                    // skipped.
                    string[] p = ((o as string) ?? "").Split(':');
                    if (p.Length != 3) continue;
                    // The key "pack|part1|part2" has the form tested against sub.Roots. The
                    // "/AmmoTypeProjectiles" subtree is tested against sub.Blocks.
                    string pack = Packs.PackOf(p[0]), mods = pack + "|" + p[1] + "|" + p[2];
                    // The lowercased path of the file this mod adds for the setup, built from its
                    // modKey, is the reference point for sorting.
                    string ours = NewRecords.AddFilePath(pack, p[1], my.Str("modKey") ?? "").ToLowerInvariant();
                    bool cut = false;
                    foreach (string tree in new string[] { mods, mods + "/AmmoTypeProjectiles" })
                        if (tree == mods ? sub.Roots.Contains(tree) : sub.Blocks.Contains(tree))
                            foreach (string f in sub.FilesFor(tree))
                                if (string.CompareOrdinal(f.ToLowerInvariant(), ours) > 0) cut = true;
                    if (cut)
                    {
                        // The raw setup string is the index key. Without a record, the display
                        // falls back to the third part.
                        Record q = gi == null ? null : gi.Get(o as string);
                        // Picks the item of the setup record that sits on the same layer; Find
                        // gives null when none does.
                        Record wpn = q == null ? null : WeaponCatalog.Of(gi).ItemsOf(q).Find(i => i.Layer == q.Layer);
                        fix.Add(new DoctorFinding { Kind = "ammowiped", Tone = "caution", Folder = modsDir,
                                                    Files = { subName }, Args = { Stem(sub.Path), wpn == null ? p[2] : wpn.Display(Strings.Lang), my.Str("modName") } });
                        // Exits the setups loop, so each pair of Studio mod and foreign pak yields
                        // at most one "ammowiped" finding.
                        break; // once per foreign pak
                    }
                }
                // Every weapon base whose root key appears in the foreign pak gets its own info
                // finding, with no break.
                foreach (object o in my.Arr("weaponBases") ?? new List<object>())
                {
                    string[] p = ((o as string) ?? "").Split(':');
                    if (p.Length != 3 || !sub.Roots.Contains(Packs.PackOf(p[0]) + "|" + p[1] + "|" + p[2])) continue;
                    Record q = gi == null ? null : gi.Get(o as string);
                    fix.Add(new DoctorFinding { Kind = "donorreplaced", Tone = "info", Folder = modsDir,
                                                Files = { subName }, Args = { Stem(sub.Path), q == null ? p[2] : q.Display(Strings.Lang), my.Str("modName") } });
                }
              }
            return fix;
        }

        /// <summary>
        /// Holders are deduplicated by name with an ordinal comparison, and the first file seen for
        /// a name is kept.
        /// </summary>
        static void Hold(Dictionary<string, List<string[]>> holders, string pair, string who, string file)
        {
            List<string[]> list;
            if (!holders.TryGetValue(pair, out list)) { list = new List<string[]>(); holders[pair] = list; }
            if (!list.Exists(x => x[0] == who)) list.Add(new[] { who, file });
        }

        /// <summary>
        /// For each foreign pak it may report the following. A sibling binary is reported, naming
        /// only the first one. Foreign locres gives a text clash. An order boost is reported. A sid
        /// already used by an installed Studio mod is reported. A sid another foreign pak claimed
        /// first gives an info finding. After the loop it adds the texts freshness check and old
        /// Studio builds.
        /// </summary>
        static List<DoctorFinding> ScanCore(string modsDir, JObject game, Func<string, bool> isBin, IList<Project> projects, Func<string, string> nameOfSid, Func<DecoderSet> decoders)
        {
            var list = new List<DoctorFinding>();
            if (modsDir == null || !Directory.Exists(modsDir)) return list;
            var installed = StudioSids(game);
            // The first foreign stem to claim each sid keeps it. Sids compare case-insensitively.
            var seen = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); // type → sid → which pak
            foreach (string path in ForeignPaks(modsDir, game, null))
            {
                string file = Path.GetFileName(path), stem = Stem(path);
                List<string> bin = SiblingsIn(path, isBin);
                if (bin.Count > 0) list.Add(Finding("sibling", "caution", modsDir, file, stem, bin[0]));
                if (TextsPak.HasForeignLocres(path)) list.Add(Finding("textclash", "caution", modsDir, file, stem));
                int boost = OrderBoost(file);
                if (boost > 0) list.Add(Finding("orderboost", "info", modsDir, file, stem, boost.ToString(CultureInfo.InvariantCulture)));

                Dictionary<string, HashSet<string>> sids = NewSids(path, decoders);
                bool clashed = false;
                foreach (KeyValuePair<string, HashSet<string>> kv in sids)
                {
                    Dictionary<string, string> one;
                    if (!seen.TryGetValue(kv.Key, out one)) { one = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); seen[kv.Key] = one; }
                    foreach (string sid in kv.Value)
                    {
                        // The clashed flag allows one Studio "sidclash" per foreign pak. The loop
                        // still goes on to find duplicates among foreign paks.
                        if (!clashed && installed.TryGetValue(kv.Key, out var our) && our.ContainsKey(sid))
                        {
                            // The sid is shown through nameOfSid when given, falling back to the
                            // raw sid if that returns null. The raw sid follows as the second
                            // argument.
                            list.Add(Finding("sidclash", "caution", modsDir, file, stem, nameOfSid == null ? sid : nameOfSid(sid) ?? sid, sid));
                            clashed = true; // one finding per foreign for the Studio's own mod is enough
                        }
                        string first;
                        // The finding points back at the earlier pak by rebuilding its file name
                        // from its stem plus "_P.pak".
                        if (one.TryGetValue(sid, out first) && first != stem) // same name appears twice among foreign mods
                        {
                            var f = Finding("sidclash.foreign", "info", modsDir, file, stem, sid);
                            f.Files.Add(first + "_P.pak"); f.Args.Add(first);
                            list.Add(f);
                        }
                        else one[sid] = stem;
                    }
                }
            }
            // The shared texts check runs once per scan, not per pak.
            DoctorFinding st = TextsStale(modsDir, game);
            if (st != null) list.Add(st);

            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods != null)
                foreach (object item in mods)
                {
                    JObject e = item as JObject;
                    // Without a project list, no old-build finding can be made.
                    if (e == null || e.Str("state") != "installed" || projects == null) continue;
                    foreach (Project p in projects)
                        if (p.Id == e.Str("projectId") && OwnInstall.IsOldBuild(p, e))
                            list.Add(Finding("oldbuild", "caution", modsDir, e.Str("pakFile"), e.Str("modName")));
                }
            return list;
        }

        /// <summary>
        /// Args keep the order given, and readers of a finding take them by position.
        /// </summary>
        static DoctorFinding Finding(string kind, string tone, string folder, string file, params string[] args)
        {
            var f = new DoctorFinding { Kind = kind, Tone = tone, Folder = folder, Files = { file } };
            f.Args.AddRange(args);
            return f;
        }

        /// <summary>Shared texts pak freshness check — Args[0]: sidecar / missing / orphan / differs. Action "texts".</summary>
        public static DoctorFinding TextsStale(string modsDir, JObject game)
        {
            string shared = Path.Combine(modsDir, "ZmsTexts_P.pak");
            var sidecars = new List<SidecarTexts>();
            List<object> mods = game == null ? null : game.Arr("mods");
            if (mods != null) foreach (object item in mods)
                {
                    JObject e = item as JObject;
                    if (e == null || e.Str("state") != "installed") continue;
                    // An entry without a pakFile resolves to the folder itself, which File.Exists
                    // rejects, so it is skipped.
                    string p = Path.Combine(modsDir, e.Str("pakFile") ?? "");
                    if (!File.Exists(p)) continue;
                    // Paks that TextsPak.FromPak returns null for add no sidecar.
                    SidecarTexts sc = TextsPak.FromPak(p);
                    if (sc != null) sidecars.Add(sc);
                }
            TextsMerge want = TextsPak.Merge(sidecars);
            string why = null;
            bool has = File.Exists(shared);
            // Checks run in a fixed order: stale sidecars, then a missing file, then an orphan
            // file, then a content mismatch. Only the first reason that applies is reported. The
            // mismatch compares the SHA-256 of the file on disk with that of the pak rebuilt from
            // the merged keys.
            if (want.Stale.Count > 0) why = "sidecar";
            else if (want.Keys.Count > 0 && !has) why = "missing";
            else if (want.Keys.Count == 0 && has) why = "orphan";
            else if (want.Keys.Count > 0 && Hex.Sha256File(shared) != Hex.Sha256(TextsPak.Build(want.Keys))) why = "differs";
            // Null means no reason applies, including the case of no keys and no shared file.
            if (why == null) return null;
            return new DoctorFinding { Kind = "textsstale", Tone = "caution", Folder = modsDir, Action = "texts", Files = { "ZmsTexts_P.pak" }, Args = { why } };
        }
    }
}
