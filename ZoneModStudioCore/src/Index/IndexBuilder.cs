/*
 * Builds the searchable index for one game build and stores it as an on-disk cache that later runs
 * can reuse. OpenOrBuild loads the cache when CacheStore reports it complete, unless Force is set.
 * Otherwise Build works through eight steps: open the archives, pick the cfg.bin layers,
 * decompress and read them, parse roots into records, resolve inheritance, attach localized names,
 * link records, and write the cache. Names must run before Links, because Links copies blueprint
 * names onto ObjPrototypes. Links must run before TraderNames, which reads the names of the
 * records that link to each trader. Each step records its duration in Timings and checks for
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    public sealed class IndexBuilder
    {
        /// <summary>
        /// Maps each stage name to its duration in seconds, written with three decimals. Build
        /// stores it in meta.json under "timings".
        /// </summary>
        public readonly JObject Timings = new JObject();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Elapsed milliseconds at the end of the previous lap. It starts at zero, so the first lap
        /// is measured from when the builder was constructed.
        /// </summary>
        private long mark;
        private void Lap(string name)
        {
            // Example: mark 1200 and now 3450 give 2.25, stored as "2.250". The invariant culture
            // keeps the decimal point a dot on any locale.
            long now = clock.ElapsedMilliseconds;
            Timings[name] = new JNumber(((now - mark) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture));
            mark = now;
        }

        /// <summary>Open a verified cache, otherwise build one.</summary>
        public static GameIndex OpenOrBuild(GameInstall g, DataRoots roots, Settings settings, IndexOptions opt, out bool built)
        {
            // Build computes the same directory from the same inputs, so a loaded cache and a
            // freshly built one live in the same place.
            string dir = CacheStore.DirFor(roots, g.BuildKey);
            if (!opt.Force && CacheStore.IsComplete(dir))
            {
                built = false;
                return CacheStore.Load(dir);
            }
            built = true;
            // A new builder is used for each build, so its clock and Timings start empty.
            var builder = new IndexBuilder();
            return builder.Build(g, roots, settings, opt);
        }

        /// <summary>
        /// Everything is assembled in dir + ".tmp" and moved onto dir only after the manifest is
        /// written. If the build throws or is cancelled, the existing cache stays where it was, and
        /// the leftover temp folder is removed at the start of the next build.
        /// </summary>
        public GameIndex Build(GameInstall g, DataRoots roots, Settings settings, IndexOptions opt)
        {
            Step(opt, 1, "check the game version");
            string dir = CacheStore.DirFor(roots, g.BuildKey);
            string tmp = dir + ".tmp";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);   // leftovers of an interrupted build
            Lap("versionSeconds");

            Step(opt, 2, "open the archives");
            // The source is disposed when this block exits, including on exceptions and
            // cancellation.
            using (var src = GameSource.Open(g))
            {
                Lap("openSeconds");                                        // reading archive directories
                var binGroups = new List<string>();
                var mods = new List<string>();
                // Gathers each distinct layer that contains at least one cfg.bin. The list is used
                // as a set through Contains.
                foreach (string p in src.Files.Keys)                       // every layer that carries a cfg.bin
                {
                    string layer, inner;
                    if (Packs.TrySplit(p, out layer, out inner) && inner.EndsWith(".cfg.bin", StringComparison.OrdinalIgnoreCase)
                        && !mods.Contains(layer)) mods.Add(layer);
                }
                // Sorts layers by Packs.Order of their slug and breaks ties ordinally. This order
                // fixes the order in which records are added, which Links relies on when it keeps
                // the first record seen for a SID.
                mods.Sort((a, b) =>
                {
                    int c = Packs.Order(Packs.LayerOf(a)).CompareTo(Packs.Order(Packs.LayerOf(b)));
                    return c == 0 ? string.CompareOrdinal(a, b) : c;
                });
                // The list is layer-major: every scope group of the first layer, then the next
                // layer. Only paths that exist in the source are added.
                foreach (string mod in mods)
                    foreach (string grp in Packs.ScopeGroups)
                    { string p = Packs.BinPath(mod, grp); if (src.Has(p)) binGroups.Add(p); }
                string locUk = "Stalker2/Content/Localization/Game/uk/Game.locres";
                string locEn = "Stalker2/Content/Localization/Game/en/Game.locres";
                string ini = "Stalker2/Config/DefaultGame.ini";
                // The localization tables and the ini are requested alongside the bins so that one
                // decompression setup and one read loop cover all of them.
                var wanted = new List<string>(binGroups); wanted.Add(locUk); wanted.Add(locEn); wanted.Add(ini);
                // The build stops with E02 when the base layer has no ItemPrototypes bin, even if
                // other layers provide one.
                if (!src.Has(Packs.BinPath("BaseGame", "ItemPrototypes")))
                    throw new ZmsException("E02", "ItemPrototypes.cfg.bin not found in the game archives");

                Step(opt, 3, "decompress");
                // Oodle is acquired only when at least one wanted file needs it.
                if (src.NeedsOodle(wanted))
                    src.UseOodle(OodleProvider.Acquire(src, settings, opt));
                Lap("oodleSeconds");                                       // Oodle/native DLL trust and setup

                opt.Cancel.ThrowIfCancellationRequested();
                var raw = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                long rawBytes = 0;
                // Reading extracts and decompresses the packs; logical traversal happens below.
                foreach (string p in wanted)
                    if (src.Has(p))
                    {
                        // Each file is read once and kept in memory. The same bytes are parsed,
                        // hashed and written to the cache later.
                        byte[] b = src.Read(p);
                        raw[p] = b; rawBytes += b.Length;
                        opt.Cancel.ThrowIfCancellationRequested();
                    }
                Lap("readSeconds");

                // The last ProjectVersion= line wins. Splitting on '\n' and then trimming also
                // drops a trailing '\r'. The value is set before g.ToJson() is written to meta.
                if (raw.ContainsKey(ini))
                    foreach (string line in Encoding.UTF8.GetString(raw[ini]).Split('\n'))
                    {
                        string l = line.Trim();
                        if (l.StartsWith("ProjectVersion=", StringComparison.OrdinalIgnoreCase))
                            g.ProjectVersion = l.Substring("ProjectVersion=".Length).Trim();
                    }

                Step(opt, 4, "parse the records");
                var gi = new GameIndex();
                // While the build runs, the index points at the temp folder, so BinFile paths
                // resolve inside it during step 8.
                gi.Dir = tmp;
                var binSha = new JObject();
                JObject rootCounts = new JObject();
                long nodes = 0;

                // Census is keyed by group name only, so the same group from several layers merges
                // into one census.
                foreach (string p in binGroups)
                {
                    string layer, inner;
                    Packs.TrySplit(p, out layer, out inner);
                    string slug = Packs.LayerOf(layer);
                    // Strips the suffix, so an inner path ending in "ItemPrototypes.cfg.bin"
                    // yields the group "ItemPrototypes".
                    string grpName = inner.Substring(0, inner.Length - ".cfg.bin".Length);
                    byte[] data = raw[p];
                    var cfg = CfgBin.Parse(data, p);
                    nodes += cfg.NodeCount;
                    gi.PutBin(slug, grpName, data, cfg);
                    // binSha keys use "slug:group" while rootCounts keys use "slug/group".
                    binSha[slug + ":" + grpName] = Hex.Sha256(data);
                    rootCounts[slug + "/" + grpName] = cfg.RootCount;
                    Dictionary<string, CensusEntry> field;
                    if (!gi.Census.TryGetValue(grpName, out field))
                        gi.Census[grpName] = field = new Dictionary<string, CensusEntry>(StringComparer.Ordinal);
                    // One SHA-1 instance is reused for all roots of this group.
                    using (var sha = SHA1.Create())
                    for (int i = 0; i < cfg.RootCount; i++)
                    {
                        CfgNode root = cfg.ReadRoot(i);
                        Record rec = MakeRecord(slug, grpName, i, root);
                        // The record hash is the lowercase hex SHA-1 of the root's printed text,
                        // so it follows the text form of the node rather than its bytes.
                        rec.Hash = Hex.Lower(sha.ComputeHash(Encoding.UTF8.GetBytes(CfgTextPrinter.ToText(root))));
                        // A fresh path builder is used per root, so census paths always start at
                        // the root.
                        AddCensus(field, root, new StringBuilder());
                        gi.AddRecord(rec);
                    }
                    opt.Cancel.ThrowIfCancellationRequested();
                }
                Lap("parseSeconds");

                Step(opt, 5, "resolve inheritance");
                Resolver.Stats stats = Resolver.Resolve(gi.Records);
                Lap("resolveSeconds");

                Step(opt, 6, "find names (UA/EN)");
                // A missing locres gives an empty table, and lookups against it then find nothing.
                LocTable uk = LoadLoc(raw, locUk, "uk"), en = LoadLoc(raw, locEn, "en");
                gi.PutLoc(uk, en);
                Names(gi, uk, en);
                Lap("namesSeconds");

                Step(opt, 7, "build links and the search index");
                Links(gi);
                TraderNames(gi);
                Lap("linksSeconds");

                Step(opt, 8, "write the cache");
                // The temp folder is created only now, so a failure during parsing leaves nothing
                // on disk.
                Directory.CreateDirectory(tmp);
                foreach (string p in binGroups)
                {
                    string layer, inner;
                    Packs.TrySplit(p, out layer, out inner);
                    string slug = Packs.LayerOf(layer);
                    string grpName = inner.Substring(0, inner.Length - ".cfg.bin".Length);
                    string file = gi.BinFile(slug, grpName);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // The raw, undecoded bin bytes are what the cache keeps for each layer and
                    // group.
                    File.WriteAllBytes(file, raw[p]);
                }
                Directory.CreateDirectory(Path.Combine(tmp, "loc"));
                uk.Save(Path.Combine(tmp, "loc", "uk.tbl")); en.Save(Path.Combine(tmp, "loc", "en.tbl"));
                Directory.CreateDirectory(Path.Combine(tmp, "index"));
                RecordStore.Save(Path.Combine(tmp, "index", "records.bin"), gi.Records);
                File.WriteAllBytes(Path.Combine(tmp, "index", "census.json"),
                    Json.WriteBytes(CensusStore.ToJson(gi.Census)));
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(Path.Combine(tmp, "README.txt"),
                    "Zone Mod Studio cache. GAME DATA, LOCAL ONLY. Do not share or upload this folder.\n" +
                    "Кеш Zone Mod Studio. ДАНІ ГРИ, ЛИШЕ ДЛЯ ЦЬОГО ПК. Не поширюйте цю папку.\n", new UTF8Encoding(false));

                var meta = new JObject();
                meta["format"] = "zms-cache-meta";
                meta["cacheFormat"] = 1;
                meta["studioVersion"] = "0.2.3-beta";
                // The same readers string is written to the manifest below, so changing one
                // without the other makes the two files disagree.
                meta["readers"] = "pak=1;cfgbin=1;resolver=1;names=1;catalog=1";
                meta["buildKey"] = g.BuildKey;
                meta["game"] = g.ToJson();
                meta["oodle"] = src.OodleInfo;
                meta["scopeGroups"] = new List<object>(Packs.ScopeGroups);
                meta["binSha256"] = binSha;
                meta["rootCounts"] = rootCounts;
                var counts = new JObject();
                counts["records"] = gi.Records.Count; counts["nodes"] = nodes; counts["rawBytes"] = rawBytes;
                counts["duplicatePaths"] = src.Duplicates.Count; meta["duplicates"] = new List<object>(src.ImportantDuplicates);
                var how = new JObject();
                foreach (KeyValuePair<string, int> kv in stats.How) how[kv.Key] = kv.Value;
                counts["resolve"] = how; counts["unresolved"] = new List<object>(stats.Unresolved.ToArray());
                counts["locUk"] = uk.Map.Count; counts["locEn"] = en.Map.Count;
                int items = 0, itemsNamed = 0, npcs = 0, npcsNamed = 0;
                foreach (Record r in gi.Records)
                    if (r.Group == "ItemPrototypes") { items++; if (r.NameKey != null) itemsNamed++; }
                    else if (r.Group == "NPCPrototypes") { npcs++; if (r.NameKey != null) npcsNamed++; }
                // Groups records by group and key, keeping the first record from each layer, to
                // find records defined in more than one layer.
                var byKeyAll = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
                foreach (Record r in gi.Records)
                {
                    List<Record> spread;
                    if (!byKeyAll.TryGetValue(r.Group + "|" + r.Key, out spread)) byKeyAll[r.Group + "|" + r.Key] = spread = new List<Record>();
                    if (!spread.Exists(x => x.Layer == r.Layer)) spread.Add(r);
                }
                int mpRecords = 0, mpDiffering = 0; var mpList = new List<object>();
                foreach (KeyValuePair<string, List<Record>> kv in byKeyAll)
                {
                    // Entries from a single layer are not multi-pack and are skipped.
                    if (kv.Value.Count < 2) continue;
                    mpRecords++;
                    var layersOf = new List<string>();
                    var leaves = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Flattens the first layer's tree into leaf path → value and compares each
                    // other layer against it. It counts leaves that are missing or changed in the
                    // other layer plus leaves found only in the other layer, summed across all
                    // layers. Example: a=1, b=2 against a=1, b=3, c=4 gives 2 (b changed, c
                    // extra).
                    PatchSimulator.Flat(gi.Tree(kv.Value[0]), "", leaves);
                    int differ = 0;
                    foreach (Record other in kv.Value)
                    {
                        layersOf.Add(other.Layer);
                        if (other == kv.Value[0]) continue;
                        var otherLeaves = new Dictionary<string, string>(StringComparer.Ordinal);
                        PatchSimulator.Flat(gi.Tree(other), "", otherLeaves);
                        foreach (KeyValuePair<string, string> leaf in leaves)
                            { string v; if (!otherLeaves.TryGetValue(leaf.Key, out v) || v != leaf.Value) differ++; }
                        foreach (string key in otherLeaves.Keys)
                            if (!leaves.ContainsKey(key)) differ++;
                    }
                    if (differ > 0) mpDiffering++;
                    // Produces entries like "ItemPrototypes:X [base,mod] 2 leaves differ" or "...
                    // same values".
                    mpList.Add(kv.Key.Replace("|", ":") + " [" + string.Join(",", layersOf.ToArray()) + "] "
                        + (differ == 0 ? "same values" : differ + " leaves differ"));
                }
                counts["multiPackRecords"] = mpRecords; counts["multiPackDiffering"] = mpDiffering; counts["multiPackList"] = mpList;
                counts["items"] = items; counts["itemsNamed"] = itemsNamed;
                counts["npcPrototypes"] = npcs; counts["npcPrototypesNamed"] = npcsNamed;
                meta["counts"] = counts;
                // This lap closes before timings are stored, so it includes cache writing but not
                // the manifest or the directory swap.
                Lap("writeSeconds");
                meta["timings"] = Timings;
                meta["createdUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                File.WriteAllBytes(Path.Combine(tmp, "meta.json"), Json.WriteBytes(meta));

                var manifest = new JObject();
                manifest["cacheFormat"] = 1;
                manifest["readers"] = "pak=1;cfgbin=1;resolver=1;names=1;catalog=1";
                var files = new JObject();
                // Every file under the temp folder is listed with its size and SHA-256, keyed by a
                // forward-slash relative path. COMPLETE does not exist yet, so it is not listed.
                foreach (string f in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                {
                    string rel = f.Substring(tmp.Length + 1).Replace('\\', '/');
                    var item = new JObject();
                    item["bytes"] = new FileInfo(f).Length;
                    item["sha256"] = Hex.Sha256File(f);
                    files[rel] = item;
                }
                manifest["files"] = files;
                // COMPLETE is written after every other cache file, so its presence implies the
                // listed files were fully written.
                File.WriteAllBytes(Path.Combine(tmp, "COMPLETE"), Json.WriteBytes(manifest));

                // The old dir is moved aside and deleted before the new one takes its place.
                if (Directory.Exists(dir))
                {
                    // The Ticks suffix gives the old folder a fresh name before it is deleted.
                    // Between the delete and the move, no cache exists at dir.
                    string old = dir + ".old-" + DateTime.UtcNow.Ticks;
                    Directory.Move(dir, old);
                    Directory.Delete(old, true);
                }
                Directory.Move(tmp, dir);
                // From here on, BinFile paths resolve to the final folder, and the returned index
                // carries the meta that was just written.
                gi.Dir = dir; gi.Meta = meta;
                settings.Save();
                return gi;
            }
        }

        /// <summary>
        /// Logs the step, reports it as "n/8 text" (for example "3/8 decompress"), and throws if
        /// cancellation was requested.
        /// </summary>
        private static void Step(IndexOptions opt, int n, string text)
        {
            Log.Info("index step " + n + ": " + text);
            if (opt.Progress != null) opt.Progress.Report(n + "/8 " + text);
            opt.Cancel.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Only the ST_S2BaseGameLocalization namespace is used. A missing file or namespace yields
        /// an empty table for that language.
        /// </summary>
        private static LocTable LoadLoc(Dictionary<string, byte[]> raw, string path, string lang)
        {
            byte[] b; Dictionary<string, string> ns = new Dictionary<string, string>(StringComparer.Ordinal), r;
            if (raw.TryGetValue(path, out b) && LocresReader.Read(b).Namespaces.TryGetValue("ST_S2BaseGameLocalization", out r)) ns = r;
            return new LocTable(lang, ns);
        }

        /// <summary>
        /// A root without a name gets the key "None". The ref key and URL are copied only when bit
        /// 1 of Flags is set, and an empty URL becomes null.
        /// </summary>
        private static Record MakeRecord(string layer, string group, int index, CfgNode n)
        {
            var r = new Record();
            r.Layer = layer; r.Group = group; r.Key = n.Name ?? "None"; r.RootIndex = index; r.Src = n.Src; r.Flags = n.Flags;
            if ((n.Flags & 1) != 0) { r.RefKey = n.RefKey; r.RefUrl = string.IsNullOrEmpty(n.RefUrl) ? null : n.RefUrl; }
            r.Sid = n.Leaf("SID");
            r.Type = n.Leaf("Type");
            r.LocalizationSid = n.Leaf("LocalizationSID");
            r.NameTextKey = n.Leaf("NameTextKey");

            // Each rule is source group, field and target group. A usable field value becomes a
            // raw link of field name, target group and value, which Links resolves later.
            foreach (string[] rule in LinkFields)
                if (rule[0] != group) continue;
                else
                {
                    string v = n.Leaf(rule[1]);
                    if (!Usable(v)) continue;
                    r.RawLinks.Add(new[] { rule[1], rule[2], v });
                }
            // Trade generators are a node subtree keyed by index; each child carries its own SID.
            if (group == "TradePrototypes")
            {
                CfgNode gens = n.Child("TradeGenerators");
                if (gens != null && gens.Kids != null)
                    foreach (CfgNode g in gens.Kids)
                    {
                        string v = g.Leaf("ItemGeneratorPrototypeSID");
                        // The field name includes the child's name, for example
                        // "TradeGenerators/0/ItemGeneratorPrototypeSID", so links from different
                        // generators stay distinct.
                        if (Usable(v)) r.RawLinks.Add(new[] { "TradeGenerators/" + g.Name + "/ItemGeneratorPrototypeSID", "ItemGeneratorPrototypes", v });
                    }
            }
            // Items split into weapon, armor or item by Type. ObjPrototypes of type NPC become
            // npc. TradePrototypes become trader, and every other group becomes other, which Links
            // hides.
            r.Kind = group == "ItemPrototypes" ? (r.Type == "EItemType::Weapon" ? "weapon" : r.Type == "EItemType::Armor" ? "armor" : "item")
                   : group == "ObjPrototypes" ? (r.Type == "EObjType::NPC" ? "npc" : "other")
                   : group == "TradePrototypes" ? "trader" : "other";
            return r;
        }

        /// <summary>
        /// Treats null, empty, "None", "empty" and "Empty" as no reference.
        /// </summary>
        private static bool Usable(string v) { return !string.IsNullOrEmpty(v) && v != "None" && v != "empty" && v != "Empty"; }

        /// <summary>
        /// Records each leaf value under its slash path from the root. Index-like child names
        /// become "[*]", so every element of a list shares one entry such as "/Items/[*]/Count".
        /// Leaves with a null Value are not counted. The path is cut back after each child so
        /// siblings do not inherit it.
        /// </summary>
        private static void AddCensus(Dictionary<string, CensusEntry> census, CfgNode n, StringBuilder path)
        {
            if (n.Kids == null) return;
            foreach (CfgNode k in n.Kids)
            {
                int save = path.Length;
                path.Append('/');
                path.Append(GameIndex.IsIndexKey(k.Name ?? "") ? "[*]" : k.Name);
                if (k.Kids == null)
                {
                    if (k.Value != null)
                    {
                        string key = path.ToString();
                        CensusEntry e;
                        if (!census.TryGetValue(key, out e)) { e = new CensusEntry(); census[key] = e; }
                        e.Add(k.Value);
                    }
                }
                else AddCensus(census, k, path);
                path.Length = save;
            }
        }

        private static readonly string[][] LinkFields =
        {
            new[] { "ItemPrototypes", "GeneralWeaponSetup", "WeaponData/WeaponGeneralSetupPrototypes" },
            new[] { "ItemPrototypes", "PlayerWeaponAttributes", "WeaponData/WeaponAttributesPrototypes" },
            new[] { "ItemPrototypes", "NPCWeaponAttributes", "WeaponData/WeaponAttributesPrototypes" },
            new[] { "WeaponData/WeaponAttributesPrototypes", "DefaultWeaponSettingsSID", "WeaponData/CharacterWeaponSettingsPrototypes" },
            new[] { "ObjPrototypes", "TradePrototypeSID", "TradePrototypes" },
            new[] { "ObjPrototypes", "NPCPrototypeSID", "NPCPrototypes" },
            new[] { "ObjPrototypes", "ItemGeneratorPrototypeSID", "ItemGeneratorPrototypes" },
        };
        /// <summary>
        /// For items, the first candidate key found in the English table wins. If none is found,
        /// the ancestor chain from Resolver is tried with sid_items_ + ancestor key + _name, and
        /// the supplying ancestor is recorded in NameVia. Example: key AK with no LocalizationSID
        /// first tries "sid_items_AK_name". NPC prototypes use NameTextKey when the English table
        /// has it. Both language strings are then taken for the same key.
        /// </summary>
        private static void Names(GameIndex gi, LocTable uk, LocTable en)
        {
            foreach (Record r in gi.Records)
            {
                if (r.Group == "ItemPrototypes")
                {
                    string loc = r.LocalizationSid; string fromSid = string.IsNullOrEmpty(loc) ? r.Key : loc;
                    string[] candidates = {
                        "sid_items_" + fromSid + "_name", "sid_items_" + r.Key + "_name",
                        "sid_questItemprototypes_" + fromSid + "_name", "sid_questItemprototypes_" + r.Key + "_name",
                        "sid_upgrades_" + fromSid + "_name" };
                    string found = null;
                    foreach (string c in candidates) if (en.Has(c)) { found = c; break; }
                    if (found == null)
                    {
                        foreach (Record anc in Resolver.Chain(r, gi.Records))
                        { string c = "sid_items_" + anc.Key + "_name"; if (en.Has(c)) { found = c; r.NameVia = anc.Layer + ":" + anc.Key; break; } }
                    }
                    r.NameKey = found;
                }
                else if (r.Group == "NPCPrototypes")
                    r.NameKey = en.Has(r.NameTextKey) ? r.NameTextKey : null;

                if (r.NameKey != null) { r.NameEn = en.Get(r.NameKey); r.NameUk = uk.Get(r.NameKey); }
            }
        }

        /// <summary>
        /// byKey keeps the last record per layer, group and key, while bySid keeps the first per
        /// SID. find tries the record's own layer by key and then by SID, and falls back to the
        /// "base" layer. A link whose target is not found is dropped.
        /// </summary>
        private static void Links(GameIndex gi)
        {
            var byKey = new Dictionary<string, Record>(StringComparer.Ordinal);   // overrides collapse here too
            var bySid = new Dictionary<string, Record>(StringComparer.Ordinal);
            foreach (Record r in gi.Records)
            { byKey[r.Layer + "|" + r.Group + "|" + r.Key] = r; if (r.Sid != null && !bySid.ContainsKey(r.Layer + "|" + r.Group + "|" + r.Sid)) bySid[r.Layer + "|" + r.Group + "|" + r.Sid] = r; }
            Func<string, string, string, Record> find = (layer, group, sid) =>
            {
                Record r;
                if (byKey.TryGetValue(layer + "|" + group + "|" + sid, out r) || bySid.TryGetValue(layer + "|" + group + "|" + sid, out r)) return r;
                if (byKey.TryGetValue("base|" + group + "|" + sid, out r) || bySid.TryGetValue("base|" + group + "|" + sid, out r)) return r;
                return null;
            };
            foreach (Record r in gi.Records)
                foreach (string[] raw in r.RawLinks)
                {
                    Record target = find(r.Layer, raw[1], raw[2]);
                    if (target != null) r.Links.Add(new Link(raw[0], target.Id));
                }
            foreach (Record r in gi.Records)
            {
                if (r.Group == "ObjPrototypes")
                {
                    // A spawned NPC is named from its NPCPrototypes blueprint.
                    Record bp = gi.Linked(r, "NPCPrototypeSID");
                    if (bp != null && bp.NameKey != null)
                    { r.NameKey = bp.NameKey; r.NameVia = bp.Layer + ":NPCPrototypes:" + bp.Key; r.NameUk = bp.NameUk; r.NameEn = bp.NameEn; }
                }
                // Keys starting with "Template" or "[", or ending with "Template", count as
                // templates.
                bool template = r.Key.StartsWith("Template", StringComparison.Ordinal) || r.Key.StartsWith("[", StringComparison.Ordinal) || r.Key.EndsWith("Template", StringComparison.Ordinal);
                switch (r.Kind)
                {
                    // Items and NPCs are hidden when they are templates or have no name. Traders
                    // are hidden only when they are templates, because TraderNames labels them
                    // afterwards. Every other kind is hidden.
                    case "weapon": case "armor": case "item": case "npc": r.Hidden = template || r.NameKey == null; break;
                    case "trader": r.Hidden = template; break;
                    default: r.Hidden = true; break;
                }
            }
        }

        /// <summary>
        /// Looked up case-insensitively on the first underscore-separated part of a trader key.
        /// </summary>
        private static readonly Dictionary<string, string[]> Roles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) // stem → ukr, eng
        {
            { "Trader", new[] { "Торговець", "Trader" } }, { "Medic", new[] { "Медик", "Medic" } },
            { "Technician", new[] { "Технік", "Technician" } }, { "Barman", new[] { "Бармен", "Barman" } },
            { "Bartender", new[] { "Бармен", "Bartender" } }, { "Guide", new[] { "Провідник", "Guide" } },
        };

        /// <summary>
        /// Builds the label "role · rest (up to three names)". Example: "Medic_Camp_TradePrototype"
        /// becomes stem "Medic_Camp", which gives "Medic · Camp" and "Медик · Camp". An unknown
        /// first part is used verbatim as the role in both languages. A key with no underscore
        /// keeps the default Trader role, with the whole stem as rest.
        /// </summary>
        private static void TraderNames(GameIndex gi)
        {
            foreach (Record r in gi.Records)
            {
                if (r.Kind != "trader") continue;
                string stem = r.Key;
                if (stem.EndsWith("_TradePrototype", StringComparison.Ordinal)) stem = stem.Substring(0, stem.Length - "_TradePrototype".Length);
                string[] parts = stem.Split(new[] { '_' });
                string[] role; string ukRole = "Торговець", enRole = "Trader"; string rest = stem;
                if (parts.Length > 1 && Roles.TryGetValue(parts[0], out role)) { ukRole = role[0]; enRole = role[1]; rest = string.Join(" ", parts, 1, parts.Length - 1); }
                else if (parts.Length > 1) { ukRole = parts[0]; enRole = parts[0]; rest = string.Join(" ", parts, 1, parts.Length - 1); }
                var namesUk = new List<string>(); var namesEn = new List<string>();
                // Only named ObjPrototypes records that link to this trader contribute. Names are
                // de-duplicated per language and capped at three.
                foreach (Record trader in gi.LinkedFrom(r))
                {
                    if (trader.Group != "ObjPrototypes" || (trader.NameEn == null && trader.NameUk == null)) continue;
                    if (trader.NameUk != null && !namesUk.Contains(trader.NameUk) && namesUk.Count < 3) namesUk.Add(trader.NameUk);
                    if (trader.NameEn != null && !namesEn.Contains(trader.NameEn) && namesEn.Count < 3) namesEn.Add(trader.NameEn);
                }
                r.NameUk = ukRole + " · " + rest + (namesUk.Count > 0 ? " (" + string.Join(", ", namesUk.ToArray()) + ")" : "");
                r.NameEn = enRole + " · " + rest + (namesEn.Count > 0 ? " (" + string.Join(", ", namesEn.ToArray()) + ")" : "");
                // NameKey is left untouched, so only the display strings come from this label.
                r.NameVia = "trader-label";
            }
        }
    }
}
