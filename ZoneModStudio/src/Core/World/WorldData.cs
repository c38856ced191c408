/*
 * Harvests a fixed set of config bins from the base game and its DLC into a compact catalog, and
 * keeps it as JSON beside the side catalog. The catalog holds waypoints, location names, dialogs,
 * faction parents and pair relations, weather tables and slots, anomalies, destructibles, guard
 * lairs and blueprints. Build takes a reader callback, parses each present bin once, then walks
 * the parses group by group; the dialog pass depends on Guides already filled by the waypoint
 * pass. ToJson and FromJson round-trip the catalog under format and Reader tags, and Of caches one
 * loaded catalog per GameIndex. Ensure loads or builds, saves and re-reads it; Chain, Descends and
 * Effective answer faction questions over the parent links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World;

// The world catalog, harvested from the game's original data once and kept with the side catalog. The
// editors show values the original data holds (a guide's locations, the factions a relation sheet can
// name, the weather tables, the guards' factions) and offer the blueprints and destructibles the game
// ships. The raw bins are read once into this compact catalog and the parse dropped.
public sealed class WorldData
{
    // bump when the harvest changes what it keeps.
    public const string Reader = "world=2";
    /// <summary>
    /// Saved in the side catalog's folder; PathOf joins the two.
    /// </summary>
    public const string FileName = "world.json";

    /// <summary>
    /// Build reads each of these groups from both packs, so the callback is asked up to eighteen
    /// times; a base group that yields nothing is listed in Missing.
    /// </summary>
    public static readonly string[] Groups = new[] {
        "FastTravelPrototypes", "FastTravelLocationPrototypes", "DialogPrototypes", "RelationPrototypes",
        "WeatherSelectionPrototypes", "AnomalyPrototypes", "DestructibleObjectPrototypes", "LairPrototypes",
        "ContextualActionBlueprintPrototypes",
    };
    /// <summary>
    /// Slot names looked up under the base game's BaseWeatherHistory; a slot absent there or stored
    /// as a scalar gets no row in BaseSlots.
    /// </summary>
    public static readonly string[] Slots = new[] {
        "Clearly", "Cloudy", "Fogy", "Stormy", "LightRainy", "Rainy", "Thundery", "Emission",
        "CalmBeforeEmission", "Underground",
    };
    /// <summary>
    /// Leaves copied from each slot node; a field the slot lacks is left out of its row rather than
    /// stored as null.
    /// </summary>
    public static readonly string[] SlotFields = new[] {
        "BlendWeight", "BlendWeightIncrease", "WeatherDurationMin", "WeatherDurationMax",
        "MaximumRepeatAmount", "MaximumCooldownWeatherAmount", "bAllowInDialogueTransition",
    };

    /// <summary>
    /// Filled in root order of the base waypoint table; Guide searches it linearly by SID and
    /// returns the first match.
    /// </summary>
    public readonly List<GuideInfo> Guides = new();
    /// <summary>
    /// Dialog root names from either pack that start with sid_locations_, matched
    /// case-insensitively.
    /// </summary>
    public readonly HashSet<string> LocDialogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Location SID to its Name leaf, from the base pack only; a repeated SID keeps the last root's
    /// name.
    /// </summary>
    public readonly Dictionary<string, string> LocationNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Faction to parent; the keys double as the set of known factions that HasFaction tests.
    /// </summary>
    public readonly Dictionary<string, string> Parents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Factions in first-seen order, base pack before DLC; ToJson writes the factions list in this
    /// order.
    /// </summary>
    public readonly List<string> FactionOrder = new();
    /// <summary>
    /// Keyed by Relations.PairKey; a later sheet overwrites an earlier one, so a DLC sheet's value
    /// replaces the base value for the same pair.
    /// </summary>
    public readonly Dictionary<string, int> Pairs = new(StringComparer.Ordinal);
    /// <summary>
    /// Weather table SIDs of both packs, with the Empty stub left out.
    /// </summary>
    public readonly HashSet<string> Weathers = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only when a DLC SID was not already added from the base pack, which is read first.
    /// </summary>
    public readonly HashSet<string> DlcOnlyWeathers = new(StringComparer.Ordinal);
    // the factions only the DLC's relation sheets define - game content the base install does not carry.
    public readonly HashSet<string> DlcOnlyFactions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slot name to its field/value row, all values kept as the raw strings read.
    /// </summary>
    public readonly Dictionary<string, Dictionary<string, string>> BaseSlots = new(StringComparer.Ordinal);
    public readonly HashSet<string> Anomalies = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept at 300 when the base pack has no PsyAnomaly or its Radius does not parse.
    /// </summary>
    public double PsyRadius = 300;
    // the base game ships a destructible template (its root record).
    public bool HasDestructibleTemplate;
    public readonly HashSet<string> Destructibles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only ID leaves that parse as a 32-bit integer are kept.
    /// </summary>
    public readonly HashSet<int> DestructibleIds = new();
    public readonly List<LairTemplate> Lairs = new();
    public readonly HashSet<string> Blueprints = new(StringComparer.Ordinal);
    /// <summary>
    /// Base-pack groups whose read returned null or threw ZmsException; absent DLC groups are not
    /// recorded.
    /// </summary>
    public readonly List<string> Missing = new();
    /// <summary>
    /// SHA-256 over the per-bin hashes; empty until Build or FromJson sets it.
    /// </summary>
    public string SourceSha = "";

    /// <summary>
    /// The null check matters because Dictionary.ContainsKey throws on a null key.
    /// </summary>
    public bool HasFaction(string name) => name != null && Parents.ContainsKey(name);

    // the relation a (symmetric) pair is written with, ignoring sides: null when neither side names
    // the other.
    public int? Pair(string a, string b) =>
        Pairs.TryGetValue(Relations.PairKey(a, b), out var v) ? v : null;

    // a faction and every faction it descends from, nearest first - a faction with no relation of its own
    // still meets another through its parent's. The parent links are a tree built side by side with the
    // rest of the catalog, so a corrupt JSON could name a faction as its own ancestor: the guard keeps
    // both this walk and the lookups below terminating on one.
    public List<string> Chain(string faction)
    {
        var chain = new List<string>();
        // Case-insensitive so a loop that differs only in case still stops.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seen.Add returns false on a revisit, ending the walk; for A→B→A the chain is [A, B]. An
        // unknown faction yields just itself, a null parent ends the chain, and a null faction
        // yields an empty list.
        for (var f = faction; f != null && seen.Add(f); f = Parents.TryGetValue(f, out var p) ? p : null)
            chain.Add(f);
        return chain;
    }

    /// <summary>
    /// The chain starts with the faction itself, so Descends(x, x) is true.
    /// </summary>
    public bool Descends(string faction, string ancestor)
    {
        foreach (var f in Chain(faction))
            if (string.Equals(f, ancestor, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // the value the game applies to a pair: the nearest pair relation along each faction's own chain,
    // 0 when no sheet decides it.
    public int Effective(string a, string b)
    {
        // Tries every pair of chain members with a's chain outermost: for A (parent P) against B
        // (parent Q), the order is (A,B), (A,Q), (P,B), (P,Q), and the first pair with a stored
        // value wins.
        foreach (var fa in Chain(a))
            foreach (var fb in Chain(b))
                if (Pair(fa, fb) is { } v) return v;
        return 0;
    }

    /// <summary>
    /// Null when no guide has this SID (ordinal match).
    /// </summary>
    public GuideInfo Guide(string sid)
    {
        foreach (var g in Guides)
            if (string.Equals(g.Sid, sid, StringComparison.Ordinal)) return g;
        return null;
    }

    /// <summary>
    /// The first template whose faction matches case-insensitively, or null.
    /// </summary>
    public LairTemplate LairFor(string faction)
    {
        foreach (var t in Lairs)
            if (string.Equals(t.Faction, faction, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    // read the side's fixed catalogs of both packs and harvest them; read(pack, group) returns null for
    // an absent (or failing) bin. BaseGame supplies every target, DLC1 the additions.
    public static WorldData Build(Func<string, string, byte[]> read)
    {
        var w = new WorldData();
        var shas = new List<string>();
        // One parse per "pack:group" key; every later pass reuses these instead of reading the
        // bins again.
        var bins = new Dictionary<string, CfgBin>(StringComparer.Ordinal);
        // BaseGame comes before DLC1, which the DLC-only sets and the later-wins overwrites depend
        // on.
        foreach (var pack in new[] { "BaseGame", "DLC1" }) foreach (var g in Groups)
        {
            byte[] data;
            // Only ZmsException is treated as an absent bin; any other exception from the reader
            // leaves Build.
            try { data = read(pack, g); }
            catch (ZmsException) { data = null; }          // a corrupt data bin
            if (data == null) { if (pack == "BaseGame") w.Missing.Add(g); continue; }
            // Entries are added in the fixed pack/group order, so the same inputs always give the
            // same SourceSha.
            shas.Add(pack + ":" + g + ":" + Hex.Sha256(data));
            bins[pack + ":" + g] = CfgBin.Parse(data, g);
        }
        // Hashes the joined per-bin lines, so a change to any one bin, or a bin appearing or
        // vanishing, changes the result.
        w.SourceSha = Hex.Sha256(Encoding.UTF8.GetBytes(string.Join("\n", shas.ToArray())));

        // waypoints: every root after the Empty stub is one waypoint; its chosen location is the
        // spawn the studio edits. The value catalog below reuses each table's parse.
        if (bins.TryGetValue("BaseGame:FastTravelPrototypes", out var fast))
            for (var i = 0; i < fast.RootCount; i++)
            {
                var n = fast.ReadRoot(i);
                var sid = n.Leaf("SID");
                // Skips the root named [0], roots with no SID and the Empty stub,
                // case-insensitively.
                if (n.Name == "[0]" || string.IsNullOrEmpty(sid) ||
                    string.Equals(sid, "Empty", StringComparison.OrdinalIgnoreCase)) continue;
                var locs = n.Child("Locations");
                // Count is the number of Locations children, 0 when there are none.
                var g = new GuideInfo {
                    Key = n.Name, Sid = sid, Count = locs == null || locs.Kids == null ? 0 : locs.Kids.Count,
                };
                // Counts how many locations choose each target SID.
                var chosen = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var k in locs == null || locs.Kids == null ? new List<CfgNode>() : locs.Kids)
                {
                    var c = k.Leaf("CurrentFastTravelLocationPrototypeSID");
                    if (string.IsNullOrEmpty(c)) continue;
                    chosen.TryGetValue(c, out var seen);
                    chosen[c] = seen + 1;
                }
                var best = -1;
                // The most chosen target becomes Current; for choices X, Y, X it is X with 2. With
                // strict >, a tie keeps whichever came first in enumeration, and no choices leave
                // Current unset.
                foreach (var e in chosen) if (e.Value > best) { best = e.Value; g.Current = e.Key; }
                w.Guides.Add(g);
            }
        if (bins.TryGetValue("BaseGame:FastTravelLocationPrototypes", out var locDefs))
            for (var i = 0; i < locDefs.RootCount; i++)
            {
                var n = locDefs.ReadRoot(i);
                var sid = n.Leaf("SID");
                if (!string.IsNullOrEmpty(sid) && !string.IsNullOrEmpty(n.Leaf("Name")))
                    w.LocationNames[sid] = n.Leaf("Name");
            }

        // dialogs: which guides' dialogs open a menu, and which location dialog names exist
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":DialogPrototypes", out var dlg))
            {
                // Every guide SID, rebuilt per pack; both packs' dialogs can mark a base guide.
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var gi in w.Guides) ids.Add(gi.Sid);
                for (var i = 0; i < dlg.RootCount; i++)
                {
                    var name = dlg.RootName(i);
                    // A null root name is skipped before any test.
                    if (name == null) continue;
                    if (name.StartsWith("sid_locations_", StringComparison.OrdinalIgnoreCase)) w.LocDialogs.Add(name);
                    // A root is parsed only when its name equals a guide SID; a NextDialogOptions
                    // child marks that guide as opening a menu.
                    if (ids.Contains(name) && dlg.ReadRoot(i).Child("NextDialogOptions") != null)
                        w.Guide(name).HasMenu = true;
                }
            }

        // relations: the parent ties every factions sheet asserts and the explicit pair sheets
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":RelationPrototypes", out var rel))
                for (var i = 0; i < rel.RootCount; i++)
                {
                    // Relations.From reads one sheet's factions, their parents and its pairs.
                    var r = Relations.From(rel.ReadRoot(i));
                    foreach (var f in r.Factions)
                    {
                        // A faction enters FactionOrder on its first sighting only, and counts as
                        // DLC-only when that sighting is in the DLC pack.
                        if (!w.Parents.ContainsKey(f)) { w.FactionOrder.Add(f); if (pack == "DLC1") w.DlcOnlyFactions.Add(f); }
                        // The parent is overwritten by each later sheet naming the faction, so the
                        // last sheet read decides it.
                        w.Parents[f] = r.Parents[f];
                    }
                    foreach (var p in r.Pairs.Values) w.Pairs[p.Key] = p.Value;
                }

        // weathers: every table of both packs, and the base game's rollout slots separately
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":WeatherSelectionPrototypes", out var ws))
            {
                var sides = SideTree.Roots(ws);
                foreach (var n in sides.Values)
                {
                    var sid = SideTree.SidOf(n);
                    // The && order keeps a base weather out of DlcOnlyWeathers: Add fails for it
                    // before the pack test.
                    if (sid != null && sid != "Empty" && w.Weathers.Add(sid) && pack == "DLC1") w.DlcOnlyWeathers.Add(sid);
                }
                // Rollout slots come from the base pack only.
                var roll = pack == "BaseGame" ? SideTree.Find(sides, "BaseWeatherHistory") : null;
                if (roll != null)
                {
                    // Resolve yields the node the slots are read from rather than the raw
                    // BaseWeatherHistory root.
                    var history = SideTree.Resolve(sides, roll);
                    foreach (var slot in Slots)
                    {
                        var node = history.Child(slot);
                        if (node == null || node.Kids == null) continue;   // the game stubs some slots as bare scalars
                        var row = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var f in SlotFields) { var v = node.Leaf(f); if (v != null) row[f] = v; }
                        w.BaseSlots[slot] = row;
                    }
                }
            }

        // anomalies: every SID, and the psy anomaly's radius as the default
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":AnomalyPrototypes", out var at))
            {
                var sides = SideTree.Roots(at);
                foreach (var n in sides.Values) { var sid = SideTree.SidOf(n); if (sid != null) w.Anomalies.Add(sid); }
                var psy = pack == "BaseGame" ? SideTree.Find(sides, "PsyAnomaly") : null;
                // A trailing f is trimmed before an invariant-culture parse, so "300.0f" reads as
                // 300; a failed parse keeps the current radius.
                if (psy != null && double.TryParse((SideTree.Resolve(sides, psy).Leaf("Radius") ?? "").TrimEnd('f'),
                                                   NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) w.PsyRadius = r;
            }

        // destructibles: every SID and numeric ID of both packs
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":DestructibleObjectPrototypes", out var dt))
                for (var i = 0; i < dt.RootCount; i++)
                {
                    var n = dt.ReadRoot(i);
                    // the base game's root record is the native template.
                    if (pack == "BaseGame" && n.Name == "[0]") w.HasDestructibleTemplate = true;
                    // A root without a SID can still add its ID below.
                    var sid = SideTree.SidOf(n);
                    if (sid != null) w.Destructibles.Add(sid);
                    if (int.TryParse(n.Leaf("ID") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) w.DestructibleIds.Add(id);
                }

        // guard lairs: every base lair whose SID starts with Guard, with its first inhabitant faction
        // and the archetypes of its newbie rank; a lair without archetypes is skipped.
        if (bins.TryGetValue("BaseGame:LairPrototypes", out var lairs))
        {
            // Guard lairs come from the base pack only.
            var sides = SideTree.Roots(lairs);
            foreach (var n in sides.Values)
            {
                var sid = SideTree.SidOf(n);
                // The Guard prefix is matched case-sensitively.
                if (sid == null || !sid.StartsWith("Guard", StringComparison.Ordinal)) continue;
                var pv = SideTree.Resolve(sides, n);
                // Reads from the Preset child when there is one, otherwise from the resolved node
                // itself.
                var preset = pv.Child("Preset") ?? pv;
                var poss = preset.Child("PossibleInhabitantFactions");
                var pf = poss != null && poss.Kids != null && poss.Kids.Count > 0 ? poss.Kids[0] : null;
                // Uses the first possible inhabitant's Faction leaf, else that child's name; with
                // no possible list it falls back to InitialInhabitantFaction.
                var created = pf != null ? pf.Leaf("Faction") ?? pf.Name : preset.Leaf("InitialInhabitantFaction");
                if (string.IsNullOrEmpty(created)) continue;
                var tpl = new LairTemplate { Sid = sid, Faction = created };
                var ranks = pf == null ? null : pf.Child("SpawnSettingsPerPlayerRanks");
                // The Newbie rank, or the first rank listed when there is no Newbie child.
                var rank = ranks == null ? null : ranks.Child("Newbie") ?? (ranks.Kids != null && ranks.Kids.Count > 0 ? ranks.Kids[0] : null);
                var archs = rank == null ? null : rank.Child("SpawnSettingsPerArchetypes");
                foreach (var a in archs == null || archs.Kids == null ? new List<CfgNode>() : archs.Kids) tpl.Archetypes.Add(a.Name);
                // A lair whose chosen rank lists no archetypes is dropped.
                if (tpl.Archetypes.Count > 0) w.Lairs.Add(tpl);
            }
        }

        // blueprints: every SID the install ships, both packs
        foreach (var pack in new[] { "BaseGame", "DLC1" })
            if (bins.TryGetValue(pack + ":ContextualActionBlueprintPrototypes", out var bp))
                for (var i = 0; i < bp.RootCount; i++)
                {
                    var sid = SideTree.SidOf(bp.ReadRoot(i));
                    if (sid != null) w.Blueprints.Add(sid);
                }

        return w;
    }

    /// <summary>
    /// Sets are written sorted ordinally so the file is stable from one run to the next; lists and
    /// dictionaries keep their insertion order.
    /// </summary>
    public JObject ToJson()
    {
        var root = new JObject();
        root["format"] = "zms-world"; root["reader"] = Reader; root["sourceSha256"] = SourceSha;
        var guides = new List<object>();
        foreach (var g in Guides)
        {
            var o = new JObject();
            o["key"] = g.Key; o["sid"] = g.Sid; o["count"] = (long)g.Count; o["current"] = g.Current;
            o["menu"] = g.HasMenu;
            guides.Add(o);
        }
        root["guides"] = guides;
        root["locDialogs"] = new List<object>(Sorted(LocDialogs));
        var locs = new JObject(); foreach (var kv in LocationNames) locs[kv.Key] = kv.Value;
        root["locationNames"] = locs;
        var facs = new List<object>();
        // Each FactionOrder entry has a Parents key as Build fills them, so the indexer finds one.
        foreach (var f in FactionOrder) { var o = new JObject(); o["name"] = f; o["parent"] = Parents[f]; facs.Add(o); }
        root["factions"] = facs;
        var pairs = new JObject(); foreach (var kv in Pairs) pairs[kv.Key] = (long)kv.Value;
        root["pairs"] = pairs;
        root["weathers"] = new List<object>(Sorted(Weathers));
        root["dlcOnlyWeathers"] = new List<object>(Sorted(DlcOnlyWeathers));
        root["dlcOnlyFactions"] = new List<object>(Sorted(DlcOnlyFactions));
        var slots = new JObject();
        foreach (var kv in BaseSlots)
        {
            var row = new JObject();
            foreach (var e in kv.Value) row[e.Key] = e.Value;
            slots[kv.Key] = row;
        }
        root["baseSlots"] = slots;
        root["anomalies"] = new List<object>(Sorted(Anomalies));
        // Written as a round-trip string; FromJson parses it back with the same invariant culture.
        root["psyRadius"] = StashRecordCanon(PsyRadius);
        root["destructibleTemplate"] = HasDestructibleTemplate;
        root["destructibles"] = new List<object>(Sorted(Destructibles));
        // IDs are written sorted, as longs.
        var ids = new List<int>(DestructibleIds); ids.Sort();
        var idv = new List<object>(); foreach (var i in ids) idv.Add((long)i);
        root["destructibleIds"] = idv;
        var lairsv = new List<object>();
        foreach (var t in Lairs)
        {
            var o = new JObject();
            o["sid"] = t.Sid; o["faction"] = t.Faction;
            o["archetypes"] = new List<object>(t.Archetypes);
            lairsv.Add(o);
        }
        root["lairs"] = lairsv;
        root["blueprints"] = new List<object>(Sorted(Blueprints));
        root["missing"] = new List<object>(Missing);
        return root;
    }

    /// <summary>
    /// The "R" format gives a string that parses back to the same double.
    /// </summary>
    private static string StashRecordCanon(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    private static List<string> Sorted(IEnumerable<string> s) { var l = new List<string>(s); l.Sort(StringComparer.Ordinal); return l; }
    /// <summary>
    /// Yields only the string entries of the array, and nothing when it is absent.
    /// </summary>
    private static IEnumerable<string> Strs(JObject o, string key)
    {
        foreach (var v in o.Arr(key) ?? new List<object>()) if (v is string s) yield return s;
    }

    public static WorldData FromJson(JObject o)
    {
        // A missing, foreign or older-Reader file yields null, so Of reports no catalog and Ensure
        // builds a fresh one.
        if (o == null || o.Str("format") != "zms-world" || o.Str("reader") != Reader) return null;
        var w = new WorldData { SourceSha = o.Str("sourceSha256") ?? "" };
        foreach (var v in o.Arr("guides") ?? new List<object>())
        {
            if (!(v is JObject g)) continue;
            w.Guides.Add(new GuideInfo {
                Key = g.Str("key"), Sid = g.Str("sid"), Count = (int)g.Long("count", 0), Current = g.Str("current"),
                HasMenu = g.Bool("menu"),
            });
        }
        foreach (var s in Strs(o, "locDialogs")) w.LocDialogs.Add(s);
        var locs = o.Obj("locationNames");
        // Keys are copied first; a value that is not a string is stored as whatever Str returns.
        foreach (var k in locs == null ? new List<string>() : new List<string>(locs.Keys)) w.LocationNames[k] = locs.Str(k);
        foreach (var v in o.Arr("factions") ?? new List<object>())
        {
            if (!(v is JObject f) || f.Str("name") == null) continue;
            // Entries without a name are skipped; DLC-only membership comes from its own array
            // below.
            w.FactionOrder.Add(f.Str("name")); w.Parents[f.Str("name")] = f.Str("parent");
        }
        var pairs = o.Obj("pairs");
        // A value that is not a number falls back to 0.
        foreach (var k in pairs == null ? new List<string>() : new List<string>(pairs.Keys)) w.Pairs[k] = (int)pairs.Long(k, 0);
        foreach (var s in Strs(o, "weathers")) w.Weathers.Add(s);
        foreach (var s in Strs(o, "dlcOnlyWeathers")) w.DlcOnlyWeathers.Add(s);
        foreach (var s in Strs(o, "dlcOnlyFactions")) w.DlcOnlyFactions.Add(s);
        var slots = o.Obj("baseSlots");
        foreach (var k in slots == null ? new List<string>() : new List<string>(slots.Keys))
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            var jo = slots.Obj(k);
            foreach (var f in jo.Keys) row[f] = jo.Str(f);
            w.BaseSlots[k] = row;
        }
        foreach (var s in Strs(o, "anomalies")) w.Anomalies.Add(s);
        // A missing or unparsable radius keeps the default of 300.
        if (double.TryParse(o.Str("psyRadius") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var pr)) w.PsyRadius = pr;
        w.HasDestructibleTemplate = o.Bool("destructibleTemplate");
        foreach (var s in Strs(o, "destructibles")) w.Destructibles.Add(s);
        foreach (var v in o.Arr("destructibleIds") ?? new List<object>())
            if (v is JNumber n) w.DestructibleIds.Add((int)n.AsLong());
        foreach (var v in o.Arr("lairs") ?? new List<object>())
        {
            if (!(v is JObject a)) continue;
            var t = new LairTemplate { Sid = a.Str("sid"), Faction = a.Str("faction") };
            foreach (var s in Strs(a, "archetypes")) t.Archetypes.Add(s);
            w.Lairs.Add(t);
        }
        foreach (var s in Strs(o, "blueprints")) w.Blueprints.Add(s);
        foreach (var s in Strs(o, "missing")) w.Missing.Add(s);
        return w;
    }

    public static string PathOf(GameIndex gi) => Path.Combine(SideBins.DirOf(gi), FileName);

    /// <summary>
    /// One catalog per GameIndex instance; an entry lives only as long as its index.
    /// </summary>
    private static readonly ConditionalWeakTable<GameIndex, WorldData> Cache = new();

    public static WorldData Of(GameIndex gi)
    {
        if (gi == null || gi.Dir == null) return null;
        // A cache hit skips the file read.
        if (Cache.TryGetValue(gi, out var w)) return w;
        var path = PathOf(gi);
        if (!File.Exists(path)) return null;
        try { w = FromJson(Text.Json.ReadFile(path)); }
        catch (Exception x) when (x is IOException or FormatException or ZmsException or InvalidCastException) { w = null; }
        // Re-checking under the lock means two threads loading the same index add one entry, since
        // ConditionalWeakTable.Add throws on a duplicate key. A thread that loses the race returns
        // its own copy.
        if (w != null) lock (Cache) if (!Cache.TryGetValue(gi, out _)) Cache.Add(gi, w);
        return w;
    }

    // read the catalog's nine bins out of the game and save it with the side catalog.
    public static WorldData Ensure(GameInstall g, GameIndex gi)
    {
        // A cached or saved catalog is returned as-is, without rebuilding.
        var existing = Of(gi); if (existing != null) return existing;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Without the dlc1 layer the reader returns null for every DLC1 group, and those absences
        // are not recorded in Missing.
        var dlc = gi.Layers().Contains("dlc1");
        var w = Build((pack, group) => (pack != "DLC1" || dlc) ? SideBins.FromGame(g, pack, group) : null);
        var path = PathOf(gi);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The whole catalog goes to a temp file first; the old file is deleted and the temp file
        // renamed into place afterwards.
        File.WriteAllBytes(path + ".tmp", Text.Json.WriteBytes(w.ToJson()));
        if (File.Exists(path)) File.Delete(path);
        File.Move(path + ".tmp", path);
        Log.Info("world data: " + w.Guides.Count + " guides, " + w.FactionOrder.Count + " factions, " +
                 w.Weathers.Count + " weather tables, " + w.Lairs.Count + " guard lairs, " + w.Blueprints.Count +
                 " scene kinds read in " + sw.ElapsedMilliseconds + " ms; the raw bins are not kept" +
                 (w.Missing.Count > 0 ? "; missing: " + string.Join(", ", w.Missing.ToArray()) : ""));
        // Reading back through Of caches the saved copy; if that read fails, the freshly built
        // catalog is returned uncached.
        return Of(gi) ?? w;
    }

    public static WorldData Require(GameIndex gi)
    {
        var w = Of(gi);
        // Callers that cannot go on without the catalog get error E21 instead of null.
        if (w == null) throw new ZmsException("E21", "world.data.missing");
        return w;
    }
}
