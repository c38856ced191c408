/*
 * Collects every SID already claimed by the base game, a registry of installed mods, mod paks on
 * disk and other projects, then checks a project's planned records against them. Gather builds the
 * instance: FromIndex seeds it from the game index, then AddRegistry, AddForeignPak and AddProject
 * feed three tables: SIDs keyed by folder type, faction names, and caliber/ammo-type pairs. Every
 * table keeps the first holder registered for a key, so the order of Gather's steps decides which
 * holder a later clash names. Clashes and Ensure then read the tables against a RecordPlan, and
 * Ensure throws on the first SID, faction or ammo-pair collision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    /// <summary>SID-uniqueness "with group type" — two records clash only in the same
    /// type, so cross-type reuse is fine. The universe is the BASE package + installed mods +
    /// every project's own SIDs; the authority check stays with the loader (enable.py).</summary>
    public sealed class SidUniverse
    {
        /// <summary>
        /// Set by FromIndex. AddForeignPak hands it to ForeignAmmoPairs to resolve inherited ammo
        /// leaves, and AddProject adds ammo pairs only when it is non-null.
        /// </summary>
        public GameIndex Index;

        /// <summary>
        /// Outer key is the folder type from TypeOf, compared ordinally. Inner key is the SID,
        /// compared ignoring case, so "Foo" and "foo" clash within one type while the same SID in
        /// two types does not.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, SidHolder>> byType
            = new Dictionary<string, Dictionary<string, SidHolder>>(StringComparer.Ordinal);
        /// <summary>
        /// File names of paks that could not be read, or with a " (n)" suffix when n entries inside
        /// one were unreadable; only AddForeignPak fills it.
        /// </summary>
        public readonly List<string> Unread = new List<string>();
        /// <summary>
        /// Every foreign pak is also loaded here, and AddForeignPak reads faction names from the
        /// files each load appends.
        /// </summary>
        public readonly WorldEnv World = new WorldEnv();
        /// <summary>
        /// Kept apart from byType so a faction name clashes only with another faction, compared
        /// ignoring case.
        /// </summary>
        public readonly Dictionary<string, SidHolder> Factions =
            new Dictionary<string, SidHolder>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Weapon pairs already taken by another project or an installed mod.</summary>
        public readonly Dictionary<string, SidHolder> AmmoPairs =
            new Dictionary<string, SidHolder>(StringComparer.Ordinal);

        /// <summary>
        /// Null or empty pairs are ignored, and a pair already held keeps its first holder; the
        /// later one is dropped without notice.
        /// </summary>
        public void AddAmmoPair(string pair, SidHolder who) {
            if (!string.IsNullOrEmpty(pair) && !AmmoPairs.ContainsKey(pair)) AmmoPairs[pair] = who;
        }

        /// <summary>Pairs a mod pak's own weapon definitions declare — ammo and child-ammo
        /// rows, so an import into a project that already built them is caught at import
        /// time instead of at validate.</summary>
        public static List<string> ForeignAmmoPairs(PakLeavesDetailed d, GameIndex gi) {
            // Roots are "layer|group|key" strings; only three-part ItemPrototypes roots are
            // examined, and their leaves are looked up as root + "/AmmoType" and root +
            // "/Caliber".
            var outp = new List<string>();
            foreach (var r in d.Roots) {
                var parts = r.Split('|');
                if (parts.Length != 3 ||
                    !string.Equals(parts[1], "ItemPrototypes", StringComparison.OrdinalIgnoreCase)) continue;
                d.Leaves.TryGetValue(r + "/AmmoType", out string at);
                d.Leaves.TryGetValue(r + "/Caliber", out string cal);
                // A root with neither leaf is not ammo and adds nothing.
                if (at == null && cal == null) continue;
                if (at == null || cal == null) {
                    // One leaf alone: a child-ammo clone inherits the other —
                    // resolve the parent's value so a partial def still lands its clashable
                    // (caliber,type) pair instead of silently not clashing.
                    if (gi != null && d.RefKeys.TryGetValue(r, out string parent)) {
                        // The parent is looked up in the layer derived from the root's first part,
                        // falling back to "base"; when no tree comes back, the leaves stay as
                        // read.
                        var prec = gi.Get(Packs.LayerOf(parts[0]), "ItemPrototypes", parent)
                                   ?? gi.Get("base", "ItemPrototypes", parent);
                        var pt = WeaponKinds.Tree(gi, prec);
                        if (pt != null) { at = at ?? pt.Leaf("AmmoType"); cal = cal ?? pt.Leaf("Caliber"); }
                    }
                }
                // Both values are shortened before the checks, and only a pair whose shortened
                // caliber and type pass IsCaliber and IsType is emitted, keyed by PairKey(caliber,
                // type).
                at = WeaponKinds.Short(at);
                cal = WeaponKinds.Short(cal);
                if (WeaponKinds.IsCaliber(cal) && WeaponKinds.IsType(at))
                    outp.Add(WeaponCatalog.PairKey(cal, at));
            }
            return outp;
        }

        /// <summary>A faction name is taken only by another faction — SIDs may be reused
        /// across types (the folder model; enable.py enforces the real authority).</summary>
        public void AddFaction(string name, SidHolder who) {
            // Empty names are skipped and an existing name keeps its first holder; a newly added
            // holder gets the name stamped as its Sid.
            if (string.IsNullOrEmpty(name) || Factions.ContainsKey(name)) return;
            who.Sid = name;
            Factions[name] = who;
        }

        /// <summary>Folder model (SIDs.cs FolderType): Thief/Faction and SpawnThief/Zombie
        /// are one folder each, their type variants share one SID space.</summary>
        public static string TypeOf(string group) {
            // ScopeGroups are tried first, then the three fixed groups; a match is the whole name
            // or that name followed by "/", ignoring case. Example: "SpawnActorPrototypes/Zombie"
            // gives "SpawnActorPrototypes", while "SpawnActorPrototypesX" has no slash and is
            // returned unchanged as its own type.
            if (string.IsNullOrEmpty(group)) return "";
            foreach (var g in Packs.ScopeGroups)
                if (string.Equals(group, g, StringComparison.OrdinalIgnoreCase) ||
                    group.StartsWith(g + "/", StringComparison.OrdinalIgnoreCase)) return g;
            foreach (var g in new[] { "SpawnActorPrototypes", "MarkerPrototypes", "ItemContainerPrototypes" })
                if (string.Equals(group, g, StringComparison.OrdinalIgnoreCase) ||
                    group.StartsWith(g + "/", StringComparison.OrdinalIgnoreCase)) return g;
            return group;
        }

        public void Add(string group, string sid, SidHolder who) {
            // Empty SIDs are ignored. The inner map is created on first use, and a SID already
            // present keeps its first holder, which is the only one given the Sid.
            if (string.IsNullOrEmpty(sid)) return;
            string t = TypeOf(group);
            if (!byType.TryGetValue(t, out var m))
                byType[t] = m = new Dictionary<string, SidHolder>(StringComparer.OrdinalIgnoreCase);
            if (!m.ContainsKey(sid)) { who.Sid = sid; m[sid] = who; }
        }

        /// <summary>
        /// The group is normalised through TypeOf the same way Add does. A null sid becomes "",
        /// which Add never stores, so the result is null.
        /// </summary>
        public SidHolder Find(string group, string sid) =>
            byType.TryGetValue(TypeOf(group), out var m) && m.TryGetValue(sid ?? "", out var h) ? h : null;

        /// <summary>group → every SID taken in it — hashed once for the section
        /// (was a linear Find per section record).</summary>
        public Dictionary<string, HashSet<string>> Types() {
            // Copies each type's SIDs into a case-insensitive set; the copy is a snapshot that
            // later Add calls do not change.
            var o = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var kv in byType)
                o[kv.Key] = new HashSet<string>(kv.Value.Keys, StringComparer.OrdinalIgnoreCase);
            return o;
        }

        /// <summary>
        /// Looks across every type, so unlike Find it ignores the per-type split.
        /// </summary>
        public bool Taken(string sid) {
            foreach (var m in byType.Values) if (m.ContainsKey(sid)) return true;
            return false;
        }

        public static SidUniverse FromIndex(GameIndex gi) {
            // A null index gives an empty universe whose Index is null. Each record is registered
            // under its Key and, when its Sid differs from the Key ignoring case, under the Sid
            // too, both as "game" holders named in the current language.
            var u = new SidUniverse { Index = gi };
            if (gi == null) return u;
            foreach (var r in gi.Records) {
                var who = new SidHolder { Kind = "game", Name = r.Display(Strings.Lang) };
                u.Add(r.Group, r.Key, who);
                if (!string.IsNullOrEmpty(r.Sid) &&
                    !string.Equals(r.Sid, r.Key, StringComparison.OrdinalIgnoreCase))
                    u.Add(r.Group, r.Sid, new SidHolder { Kind = "game", Name = who.Name });
            }
            return u;
        }

        public void AddForeignPak(string path, DecoderSet decoders) {
            var d = ModLeaves.ReadDetailed(path, decoders);
            // An unreadable pak is only listed in Unread; it contributes no SIDs, ammo pairs or
            // factions.
            if (!d.Readable) { Unread.Add(Path.GetFileName(path)); return; }
            if (d.Unread > 0) Unread.Add(Path.GetFileName(path) + " (" +
                d.Unread.ToString(CultureInfo.InvariantCulture) + ")");
            // The holder name is the file name without extension and without a trailing "_P", e.g.
            // "MyMod_P.pak" gives "MyMod", which matches how Gather names a project's own pak.
            string modName = Path.GetFileNameWithoutExtension(path);
            if (modName.EndsWith("_P", StringComparison.OrdinalIgnoreCase))
                modName = modName.Substring(0, modName.Length - 2);
            foreach (var r in d.Roots) {
                var parts = r.Split('|');
                // Each three-part root registers its key as a SID in the root's group.
                if (parts.Length == 3) Add(parts[1], parts[2], new SidHolder { Kind = "mod", Name = modName });
            }
            // A SID leaf counts only when it sits directly under a known root: the third part ends
            // in "/SID", that slash is its only one, and the part before it is a root.
            // "L|ItemPrototypes|Gun/SID" qualifies when "L|ItemPrototypes|Gun" is a root;
            // "L|ItemPrototypes|Gun/Sub/SID" does not.
            foreach (var kv in d.Leaves) {
                var parts = kv.Key.Split('|');
                if (parts.Length == 3 && parts[2].EndsWith("/SID", StringComparison.Ordinal) &&
                    parts[2].IndexOf('/') == parts[2].Length - 4 &&
                    d.Roots.Contains(parts[0] + "|" + parts[1] + "|" +
                        parts[2].Substring(0, parts[2].Length - 4)))
                    Add(parts[1], kv.Value, new SidHolder { Kind = "mod", Name = modName });
            }
            foreach (var ap in ForeignAmmoPairs(d, Index))
                AddAmmoPair(ap, new SidHolder { Kind = "mod", Name = modName });
            // An installed mod's own faction names join the universe — a
            // project naming its fork the same is caught here (did-you-mean), not just when
            // the colliding mod is REMOVED and the cascade dangles.
            int from = World.Files.Count;
            World.AddPak(path, decoders);
            // Files before from belong to earlier paks, so only those this AddPak appended are
            // scanned, crediting each faction to this mod. Roots lacking a Factions child or its
            // children add nothing.
            for (int i = from; i < World.Files.Count; i++) {
                if (World.Files[i].Group != "RelationPrototypes") continue;
                foreach (var root in World.Files[i].Roots) {
                    var fs = N.Child(root, "Factions");
                    foreach (var f in fs == null || fs.Kids == null ? new List<PatchNode>() : fs.Kids)
                        AddFaction(f.Name, new SidHolder { Kind = "mod", Name = modName });
                }
            }
        }

        public void AddProject(Project other) {
            string title = ProjectTitle(other);
            foreach (var o in other.Records) {
                // A WORLD project contributes its own fork SIDs (anchor + link
                // markers) AND faction names. plan.Errors is always empty from the gather —
                // the parser never throws.
                if (WorldKinds.Is(o.Str("kind"))) {
                    // Each entry is a (group, SID) pair, added with this project as holder.
                    foreach (var s in WorldPlanner.SidsOf(other, o))
                        Add(s[0], s[1], new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                    if (o.Str("kind") == "faction")
                        AddFaction(o.Str("name"), new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                    continue;
                }
                // A stash claims two SIDs, its item generator and its spawn actor, in their own
                // groups.
                if (o.Str("kind") == "stash") {
                    var s = new StashRecord(o);
                    Add("ItemGeneratorPrototypes", s.GenSid, new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                    Add("SpawnActorPrototypes", s.SpawnSid, new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                    continue;
                }
                var def = new OwnRecord(o);
                // Only clones with a SID claim anything here; other kinds and SID-less clones are
                // skipped.
                if (def.Kind != "clone" || string.IsNullOrEmpty(def.Sid)) continue;
                var who = new SidHolder { Kind = "project", Name = title, ProjectId = other.Id };
                Add("ItemPrototypes", def.Sid, who);
                // A fork lands in OTHER folders than the clone's own prototype — the
                // effect family is precisely the SID the engine overwrites at load.
                var forks = def.Forks;
                // Each fork key is mapped to its group by WeaponKinds.GroupOf; a fork with no
                // object or no "sid" yields a null SID, which Add ignores.
                if (forks != null) foreach (var fr in forks.Keys) {
                    var fk = forks.Obj(fr);
                    var fsid = fk == null ? null : fk.Str("sid");
                    Add(WeaponKinds.GroupOf(fr), fsid, new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                }
                // Add-only ammo contributes its caliber→type pair.
                if (WeaponSpec.IsAmmo(def) && WeaponSpec.AmmoType(def) != null && Index != null) {
                    string c = WeaponSpec.EffectiveCaliber(Index, def);
                    if (c != null) AddAmmoPair(WeaponCatalog.PairKey(c, WeaponSpec.AmmoType(def)),
                        new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                }
                // Every NAMED effect link is another project's SID when it is a fork
                // (the hardcoded Firing/State/Projectile trio missed a
                // pick on a Shoot-only clone, which was then counted orphan).
                foreach (var a in def.Fields) {
                    // A Rec of "effect:<n>" is cut after its seven-character prefix and parsed.
                    // "effect:2" adds EffectFork(def.Sid, 2), while a non-numeric suffix adds
                    // nothing.
                    if (a.Rec != null && a.Rec.StartsWith("effect:", StringComparison.Ordinal)) {
                        if (int.TryParse(a.Rec.Substring(7), out int x))
                            Add("EffectPrototypes", OwnSid.EffectFork(def.Sid, x),
                                new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                    } else if (a.Rec == "explosion")
                        Add("ExplosionPrototypes", OwnSid.ExplosionFork(def.Sid),
                            new SidHolder { Kind = "project", Name = title, ProjectId = other.Id });
                }
            }
        }

        /// <summary>
        /// Takes the title in the current language, then in the other one ("en" when the language
        /// is "uk", otherwise "uk"), then ModName. Example: language "en" and a title holding only
        /// "uk" gives the Ukrainian text.
        /// </summary>
        public static string ProjectTitle(Project p) {
            var t = p.Data.Obj("title");
            string s2 = t == null ? null : t.Str(Strings.Lang);
            if (string.IsNullOrEmpty(s2) && t != null) s2 = t.Str(Strings.Lang == "uk" ? "en" : "uk");
            return string.IsNullOrEmpty(s2) ? p.ModName : s2;
        }

        /// <summary>
        /// Public form that excludes no project id.
        /// </summary>
        public void AddRegistry(JObject game, string exceptModKey) {
            AddRegistry(game, exceptModKey, null);
        }

        /// <summary>
        /// Registry entries are skipped when they are not objects, match the excluded mod key or
        /// project id, or have state "binned".
        /// </summary>
        private void AddRegistry(JObject game, string exceptModKey, string exceptProjectId) {
            if (game == null) return;
            foreach (var me in game.Arr("mods") ?? new List<object>()) {
                var m = me as JObject;
                if (m == null || m.Str("modKey") == exceptModKey ||
                    (exceptProjectId != null && m.Str("projectId") == exceptProjectId) ||
                    m.Str("state") == "binned") continue;
                // Pairs and the "sids" map (group to array of SIDs) become "mod" holders carrying
                // the entry's projectId; non-string items turn into null and are ignored.
                foreach (var p in m.Arr("ammoPairs") ?? new List<object>())
                    AddAmmoPair(p as string, new SidHolder { Kind = "mod", Name = m.Str("modName"), ProjectId = m.Str("projectId") });
                var sids = m.Obj("sids");
                if (sids != null) foreach (var gk in sids.Keys)
                    foreach (var x in sids.Arr(gk) ?? new List<object>())
                        Add(gk, x as string, new SidHolder { Kind = "mod", Name = m.Str("modName"), ProjectId = m.Str("projectId") });
            }
        }

        /// <summary>
        /// Step order matters because the first holder of a key wins: game index, then registry,
        /// then loose paks, then other projects.
        /// </summary>
        public static SidUniverse Gather(GameIndex gi, Project self, string modsDir,
                                         string projectsDir, JObject registryGame, DecoderSet decoders) {
            var u = FromIndex(gi);
            // File names of the project's own paks, its "<ModName>_P.pak" plus any registry
            // pakFile tied to its mod key or id, so its own built output is not counted as a
            // foreign mod.
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (self != null) covered.Add(self.ModName + "_P.pak");
            if (registryGame != null)
                foreach (var me in registryGame.Arr("mods") ?? new List<object>()) {
                    var m = me as JObject;
                    if (m != null && self != null &&
                        (m.Str("modKey") == self.ModKey || m.Str("projectId") == self.Id))
                        covered.Add(m.Str("pakFile") ?? "");
                }
            u.AddRegistry(registryGame, self?.ModKey, self?.Id);
            if (modsDir != null && Directory.Exists(modsDir))
                foreach (var pk in Directory.GetFiles(modsDir, "*.pak")) {
                    var f = Path.GetFileName(pk);
                    // Besides the covered paks, "ZmsTexts_P.pak" is never scanned.
                    if (!covered.Contains(f) &&
                        !string.Equals(f, "ZmsTexts_P.pak", StringComparison.OrdinalIgnoreCase))
                        u.AddForeignPak(pk, decoders);
                }
            if (projectsDir != null && Directory.Exists(projectsDir))
                foreach (var f in Directory.GetFiles(projectsDir, "*.zmsproj", SearchOption.AllDirectories)) {
                    // A project that fails with ZmsException or IOException is skipped silently;
                    // any other exception propagates out of Gather. The current project is
                    // recognised by Id or by identical full path.
                    try {
                        var other = Project.Load(f);
                        if (self != null && (other.Id == self.Id ||
                            string.Equals(Path.GetFullPath(f),
                                self.FilePath == null ? "" : Path.GetFullPath(self.FilePath),
                                StringComparison.OrdinalIgnoreCase))) continue;
                        u.AddProject(other);
                    } catch (ZmsException) { } catch (IOException) { }
                }
            return u;
        }

        /// <summary>(sid, group, kind, name, projectId) for every planned root that clashes
        /// with a DIFFERENT holder in the same type. Pure — validation reports these
        /// and Ensure throws on the first.</summary>
        public static List<string[]> Clashes(RecordPlan plan, SidUniverse u) {
            // Each planned root is looked up by its group and root SID; every hit yields sid,
            // group, holder kind, holder name and projectId, with a null id given as "".
            var outp = new List<string[]>();
            foreach (var pr in plan.Roots) {
                var h = u.Find(pr.Group, pr.Root);
                if (h != null) outp.Add(new[] { pr.Root, pr.Group, h.Kind, h.Name, h.ProjectId ?? "" });
            }
            return outp;
        }

        /// <summary>
        /// Runs three checks in order (SIDs, faction names, ammo pairs) and throws E40, E47 or E52
        /// on the first failure, so later clashes go unreported.
        /// </summary>
        public static void Ensure(RecordPlan plan, SidUniverse u) {
            var clashes = Clashes(plan, u);
            if (clashes.Count > 0) throw new ZmsException("E40", clashes[0][0] + " (" +
                clashes[0][1] + "): " + new SidHolder { Kind = clashes[0][2], Name = clashes[0][3] }
                    .Describe(Strings.Lang), null);
            foreach (var f in plan.World.Factions) {
                if (u.Factions.TryGetValue(f[0], out var h))
                    throw new ZmsException("E47", f[0] + ": " + h.Describe(Strings.Lang), null);
            }
            foreach (var pair in plan.AmmoPairs) {
                if (u.AmmoPairs.TryGetValue(pair, out var h)) {
                    // Finds the plan's own ammo weapon with the clashing pair so its RecordId can
                    // go into the error arguments; it may be null when none matches.
                    var mine = plan.Weapons.Find(x => x.Class == "ammo" && WeaponCatalog.PairKey(x.Caliber, x.AmmoType) == pair);
                    throw new ZmsException("E52", pair + ": " + h.Describe(Strings.Lang), null) {
                        Args = AmmoClash.Args(pair, mine?.RecordId, h)
                    };
                }
            }
        }
    }
}
