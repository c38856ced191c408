/*
 * Runs every rule over a RecordPlan and returns the broken ones as tagged strings, without
 * changing the plan or the game index. Verify sets the order: it finds duplicate root codes first
 * and builds the per-group set of the mod's own codes that later checks consult. It then checks
 * file parsing and naming, load order, add blocks, pak members, each non-world root, the world,
 * weapon and model checks, and last the text keys. CheckRoot and CheckBlock rebuild what the game
 * would load, with Apply or PatchSimulator.Merge, and compare it with the game's tree so that only
 * the intended leaves differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
    // Proves a record plan before anything is written, each rule in its words
    // and over the whole plan. Nothing here writes: the
    // game index only says which game bin holds a file this mod claims.
    public static class RecordCheck
    {
        // leaves that name another game record
        public static readonly string[] SidLeaves = {
            "ExplosionPrototypeSID", "ItemPrototypeSID", "PrototypeSID",
            "SpawnedPrototypeSID"
        };

        // a root laid over its blueprint: each top-level child of the plan
        // replaces the blueprint's child of that name or joins the blueprint
        public static CfgNode Apply(CfgNode target, PatchNode node)
        {
            // Works on a clone, so the caller's target is left as it was. A childless target gets
            // an empty list so plan children can be appended.
            var t = target.Clone();
            if (t.Kids == null) t.Kids = new List<CfgNode>();
            foreach (var pk in node.Kids)
            {
                // A plan child with no blueprint child of its name is appended at the end.
                // Otherwise it replaces that child in place, keeping the blueprint's order. Each
                // top-level child is taken whole, not merged leaf by leaf.
                var at = t.ChildIndex(pk.Name);
                var rep = PatchSimulator.Strip(pk);
                if (at < 0) t.Kids.Add(rep); else t.Kids[at] = rep;
            }
            return t;
        }

        /// <summary>
        /// pakMembers may be null and then counts as empty. A null patches skips the order check
        /// against record edits. An empty returned list means every rule held.
        /// </summary>
        public static List<string> Verify(RecordPlan plan, PatchPlan patches,
                                          GameIndex gi, IEnumerable<string> pakMembers)
        {
            var problems = new List<string>();

            // Codes are kept per record group and compared without regard to case within a group,
            // so ABC and abc collide in one group, while the same code in two groups does not.
            // This map is later passed as own to the block, root and SID checks.
            var seenRoot = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var r in plan.Roots)
            {
                HashSet<string> set;
                if (!seenRoot.TryGetValue(r.Group, out set)) seenRoot[r.Group] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!set.Add(r.Root)) problems.Add("rule 2: two new records share the code " + r.Root);
            }

            // rule 1: every file parses, and what parses writes itself back out
            var fileRx = new Regex("^ZMS_" + Regex.Escape(plan.ModKey) + "_(new|add)\\.cfg$", RegexOptions.CultureInvariant);
            foreach (var f in plan.Files.Values)
            {
                List<PatchNode> ns;
                // A file that does not parse is reported and skipped, so none of its later rules
                // run.
                try { ns = PatchText.Parse(f.Text); }
                catch (FormatException fe)
                {
                    problems.Add("rule 1: " + f.Path + " does not parse: " + fe.Message);
                    continue;
                }
                // Round trip: the parsed nodes must emit back to exactly the original text.
                if (NewRecords.Emit(ns) != f.Text) problems.Add("rule 1: " + f.Path + " does not re-render to the same bytes");
                // leaf is the name after the last slash, or the whole path when there is no slash.
                var leaf = f.Path.Substring(f.Path.LastIndexOf('/') + 1);
                // The name must be ZMS_ followed by the mod key and _new.cfg or _add.cfg, and the
                // suffix must agree with Part, so an add part named with _new.cfg is reported.
                if (!fileRx.IsMatch(leaf) || !leaf.EndsWith("_" + f.Part + ".cfg", StringComparison.Ordinal))
                    problems.Add("rule 7: unexpected file name " + f.Path);
                if (IsSibling(f.Path, gi)) problems.Add("rule 7: " + f.Path + " sits beside a game file");
                // These are plain ordinal substring searches: a // anywhere, even inside a value,
                // counts as forbidden, as does any carriage return or tab.
                if (f.Text.IndexOf("[*]", StringComparison.Ordinal) >= 0 ||
                    f.Text.IndexOf("removenode", StringComparison.Ordinal) >= 0 ||
                    f.Text.IndexOf("//", StringComparison.Ordinal) >= 0 ||
                    f.Text.IndexOf('\r') >= 0 || f.Text.IndexOf('\t') >= 0)
                    problems.Add("rule 1: " + f.Path + " holds a forbidden token");
            }

            // rule 7: the new pack loads after every own record edit
            if (patches != null)
                foreach (var pf in patches.Files.Values)
                    foreach (var nf in plan.Files.Values)
                        if (pf.Pack == nf.Pack && pf.Bin == nf.Bin &&
                            string.CompareOrdinal(pf.Path.ToLowerInvariant(), nf.Path.ToLowerInvariant()) >= 0)
                            problems.Add("rule 7: " + pf.Path + " must sort before " + nf.Path);

            // rule 7: within one open file add/ sorts first, new/ after
            foreach (var af in plan.Files.Values)
                foreach (var nf in plan.Files.Values)
                    if (af.Part == "add" && nf.Part == "new" &&
                        af.Pack == nf.Pack && af.Bin == nf.Bin &&
                        string.CompareOrdinal(af.Path.ToLowerInvariant(), nf.Path.ToLowerInvariant()) >= 0)
                        problems.Add("rule 7: " + af.Path + " must sort before " + nf.Path);

            // Add blocks are checked before roots. Both read seenRoot, which is complete by this
            // point.
            foreach (var blk in plan.AddBlocks) CheckBlock(blk, plan, gi, seenRoot, problems);

            // rule 7: no .locres member in the pak, and nothing beside a game file
            foreach (var m in pakMembers ?? new List<string>())
            {
                // The extension test ignores case, so .LOCRES counts too.
                if (m.EndsWith(".locres", StringComparison.OrdinalIgnoreCase))
                    problems.Add("rule 7: a .locres member " + m);
                if (IsSibling(m, gi)) problems.Add("rule 7: " + m + " sits beside a game file");
            }
            // World roles skip CheckRoot and are left to WorldCheck.Verify below.
            foreach (var r in plan.Roots)
                if (!WorldCheck.IsWorld(r.Role)) CheckRoot(r, plan, gi, seenRoot, problems);
            WorldCheck.Verify(plan, gi, problems);
            WeaponCheck.Verify(plan, gi, problems);
            ModelCheck.Verify(plan, gi, problems);

            // Collects the SIDs of cloned records. Only these may own text keys the game world
            // does not already have.
            var ownRecordSids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in plan.Records)
            {
                if (w.Kind == "clone")
                {
                    ownRecordSids.Add(w.Sid);
                    var own = plan.Roots.Find(r => r.RecordId == w.RecordId && r.Role == "item");
                    // A clone whose item root's donor is a quest prototype must use the quest
                    // prefix. Any other clone, including one with no item root, must use
                    // sid_items.
                    var expected = own != null && OwnText.EffectiveQuestPrototype(own.Donor, null)
                        ? "sid_questItemprototypes"
                        : "sid_items";
                    if (expected != w.Prefix)
                        problems.Add("rule 8: " + w.Sid + " uses the text prefix " + w.Prefix);
                    string[] p;
                    // The text entry holds two strings, at index 0 and 1, one per language. A
                    // missing entry, or a problem in either string, is reported.
                    if (!plan.Texts.TryGetValue(w.NameKey, out p) ||
                        OwnText.Problem(p[0], true) != null || OwnText.Problem(p[1], true) != null)
                        problems.Add("rule 8: " + w.Sid + " needs a name in both languages");
                }
            }
            // Keys the game already has are exempt. Any other key must be the name or description
            // key of a cloned SID under either prefix, and must also match OwnText.KeyRx.
            foreach (var key in plan.Texts.Keys)
                if (!plan.World.TextKeys.Contains(key))
                {
                    bool ok = false;
                    foreach (var sid in ownRecordSids)
                        if (key == OwnText.NameKey("sid_items", sid) ||
                            key == OwnText.DescKey("sid_items", sid) ||
                            key == OwnText.NameKey("sid_questItemprototypes", sid) ||
                            key == OwnText.DescKey("sid_questItemprototypes", sid)) ok = true;
                    if (!ok || !OwnText.KeyRx.IsMatch(key))
                        problems.Add("rule 8: the text key " + key + " belongs to no new record of this mod");
                }

            return problems;
        }

        // beside the game's own file, recognized by its byte identity
        public static bool IsSibling(string path, GameIndex gi)
        {
            string lyr, rel;
            // Only .cfg paths are compared, and a null index finds no siblings.
            if (gi == null || !path.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) return false;
            // stem drops the four characters of .cfg before it is split into layer and relative
            // path.
            string stem = path.Substring(0, path.Length - 4);
            // an edition pack matches its layer under any name
            if (!Packs.TrySplit(stem, out lyr, out rel)) return false;
            // A path counts as a sibling when the index holds a game bin hash for its layer and
            // relative path.
            return gi.BinSha256(Packs.LayerOf(lyr), rel) != null;
        }

        // one root over its reference: its whole text stands on its own (rule 3),
        // its reference resolves to a real game record (rule 4), and its node is
        // its reference's node rewritten over that reference, so it differs from
        // its referent's node by exactly its own leaf ({base;replace})
        private static void CheckRoot(OwnPlannedRoot r, RecordPlan plan, GameIndex gi,
                                      Dictionary<string, HashSet<string>> own, List<string> problems)
        {
            // own maps each group to this mod's root codes. Problems are appended, never thrown.
            var node = r.Node;
            // every leaf the wizard does not set comes over from its reference, so a
            // record that does not begin as itself points somebody else's record
            if (node.Kids == null || node.Kids.Count == 0 || node.Kids[0].Name != "SID" || node.Kids[0].Value != r.Root)
                problems.Add("rule 3: " + r.Root + " does not start with SID = " + r.Root);
            // Item roots also need LocalizationSID as their second child, with the same value as
            // the code.
            if (r.Role == "item" && (node.Kids.Count < 2 || node.Kids[1].Name != "LocalizationSID" || node.Kids[1].Value != r.Root))
                problems.Add("rule 3: " + r.Root + " needs LocalizationSID = " + r.Root);

            // refurl and refkey come from the node's brace tags. Either is null when its tag is
            // absent.
            string refurl = NewRecords.BraceValue(node.Braces, "refurl");
            string refkey = NewRecords.BraceValue(node.Braces, "refkey");
            string lyr = null, grp = null;

            // A stash spawn must carry neither tag, and its own rules are left to CheckSpawn.
            if (r.Role == "stash-spawn")
            {
                // a container from nothing: not a word of it exists to inherit
                if (refurl != null || refkey != null)
                    problems.Add("rule 4: the stash record " + r.Root + " must not inherit");
                CheckSpawn(r, plan, problems);
            }
            else if (r.Group == "MeshPrototypes")
            {
                // a creature's model is anchored to one mesh and to nothing below it
                NewRecords.ResolveRefUrl(r.File, refurl ?? "", out lyr, out grp);
                // Mesh roots are not looked up in the game index. The resolved group must be
                // MeshPrototypes, and refkey must equal both the planned RefKey and the donor's
                // SID.
                if (grp != r.Group || lyr == null || refkey == null || refkey != r.RefKey || r.Donor == null || r.Donor.Leaf("SID") != refkey)
                    problems.Add("rule 4: " + r.Root + " refkey " + refkey + " via " + refurl
                                 + " does not reach a game mesh record");
            }
            else
            {
                NewRecords.ResolveRefUrl(r.File, refurl ?? "", out lyr, out grp);
                // A reference that does not resolve to a layer and group, or that lacks a refkey,
                // counts as unreachable. One that reaches an edition layer is refused.
                Record referent = lyr == null || grp == null || refkey == null ? null : gi.Get(Packs.LayerOf(lyr), grp, refkey);
                if (referent == null) problems.Add("rule 4: " + r.Root + " refkey " + refkey + " via " + refurl + " does not reach a game record");
                else if (Packs.IsEdition(referent.Layer))
                    problems.Add("rule 4: " + r.Root + " refkey points at an edition record " + refkey);
            }
            if (r.Role == "stash-gen")
            {
                // The generator record rebuilt over its base, used only to confirm that simulation
                // yields a tree.
                var blueprint = Apply(r.Base, node);
                // Every ItemPrototypeSID at any depth must name a game item or one of this mod's
                // own.
                CheckItemsDeep(node, gi, own, plan, r.Root, problems);
                // and the blueprint keeps the limits the wizard holds it to
                var g = node.Kids.Find(k => k.Name == "ItemGenerator");
                if (g != null)
                {
                    LootLint.Check(g, r.Root, named: false, problems);
                    // Stash generator categories allow counts up to 999, where additions to game
                    // generators in CheckBlock allow 99.
                    foreach (var c in g.Kids) CountsIn(c, 999, r.Root, problems);
                }
                var mg = node.Kids.Find(k => k.Name == "MoneyGenerator");
                if (mg != null)
                {
                    long a, b;
                    // Money must be fixed: MinCount and MaxCount parse as integers, are equal, and
                    // lie in 1 to 1 000 000. So 500/500 passes, while 100/500 or 0/0 fail.
                    if (!long.TryParse(Leaf(mg, "MinCount"), out a) || !long.TryParse(Leaf(mg, "MaxCount"), out b) ||
                        a != b || a <= 0 || a > 1000000)
                        problems.Add("rule 10: " + r.Root + " money is outside 1…1 000 000");
                }
                if (blueprint == null) problems.Add("rule 9: " + r.Root + " does not simulate");
            }

            // Uses the resolved group, or the root's own group when none resolved. A refkey that
            // is one of this mod's codes in that group is refused, so a new record never inherits
            // from another new one.
            if (refkey != null && own.TryGetValue(grp ?? r.Group, out var ownSids) && ownSids.Contains(refkey))
                problems.Add("rule 4: " + r.Root + " refkey points at a Studio record " + refkey);

            // rule 5: its own DLC1 content when the DLC is in the mod, else its own BaseContent copy
            bool dlcOk = plan.NeedsPacks.Contains("DLC1") || r.Pack == "DLC1";
            var skip = new List<string>();   // paths bskipref permits to change, for any reason
            foreach (var k in node.Kids)
            {
                // Each element of an EffectPrototypeSIDs block is checked against
                // EffectPrototypes.
                if (k.Kids != null && k.Name == "EffectPrototypeSIDs")
                {
                    foreach (var sid in k.Kids) CheckSid(sid.Value, "EffectPrototypes", gi, own, dlcOk, r.Root, problems);
                }
                else if (k.Kids == null && Array.IndexOf(SidLeaves, k.Name) >= 0)
                    CheckSid(k.Value, k.Name == "ExplosionPrototypeSID" ? "ExplosionPrototypes"
                             : k.Name == "ItemPrototypeSID" ? "ItemPrototypes" : null, gi, own, dlcOk, r.Root, problems);
                // Children tagged bskipref are held to rules about their elements, measured
                // against the donor's child of the same name.
                if (k.Kids != null && (k.Braces ?? "").Split(';').Contains("bskipref"))
                {
                    // A stash generator's ItemGenerator is free-form, so its paths are excused
                    // from the loss check below.
                    if (r.Role == "stash-gen" && k.Name == "ItemGenerator") { skip.Add("/" + k.Name + "/"); continue; }
                    var rk = r.Donor.Child(k.Name);
                    // Arrays listed in Grown may change length. With grow, the plan must keep at
                    // least the donor's count, so a donor with 3 elements and a plan with 2 is
                    // reported.
                    if (r.Grown.TryGetValue(k.Name, out var how))
                    {
                        int rc = rk == null || rk.Kids == null ? 0 : rk.Kids.Count;
                        // one tells, through NewRecords.IsArray, whether the stripped children
                        // form an array. A non-empty child list that does not is reported.
                        bool one = NewRecords.IsArray(new CfgNode { Name = k.Name, Kids = PatchSimulator.Strip(k).Kids });
                        // grow: every base element survives; any: the elements may change freely
                        if (!r.RewrittenArrays.Contains(k.Name) ||
                            (how == "grow" && k.Kids.Count < rc) ||
                            (!one && k.Kids.Count > 0))
                            problems.Add("rule 6: " + r.Root + "/" + k.Name + " is not an array that keeps the base's elements");
                        // Only arrays grown with any join skip, so elements they drop are not
                        // reported as losses.
                        if (how == "any") skip.Add("/" + k.Name + "/");
                        continue;
                    }
                    // Other bskipref arrays must be in RewrittenArrays and keep exactly the
                    // donor's element count.
                    if (!r.RewrittenArrays.Contains(k.Name) || rk == null || rk.Kids == null || rk.Kids.Count != k.Kids.Count)
                        problems.Add("rule 6: " + r.Root + "/" + k.Name + " is not the base's array of the same length");
                }
            }

            // rule 9: the plan differs from its reference by exactly its own leaves:
            // every changed leaf is the wizard's, every leaf the wizard touched is
            // present at the value it chose, and whatever the reference carried that
            // the plan removes, the plan chose to remove
            var blueprint2 = Apply(r.Base, node);
            // d holds the removed, changed and added paths between the reference and the rebuilt
            // record.
            var d = PatchSimulator.Compare(r.Base, blueprint2);
            // A removed path is excused when it lies under a skip prefix, or when it is the
            // skipped node itself, that is, the path plus a slash equals the prefix.
            foreach (var t in d.Removed)
                if (!skip.Exists(s => t.StartsWith(s, StringComparison.Ordinal) || t + "/" == s))
                    problems.Add("rule 9: " + r.Root + " loses " + t);
            var changed = new Dictionary<string, string>(StringComparer.Ordinal);
            // Paths ending in a slash are nodes, not leaves, and are ignored. For each changed
            // leaf, the third element of the change record is kept as its new value.
            foreach (var c in d.Changed) if (!c[0].EndsWith("/", StringComparison.Ordinal)) changed[c[0]] = c[2];
            var flat = new Dictionary<string, string>(StringComparer.Ordinal);
            PatchSimulator.Flat(blueprint2, "", flat);
            // Added leaves join the same map, with their value read from the flattened blueprint,
            // so additions answer to the same rule as edits.
            foreach (var a in d.Added) if (!a.EndsWith("/", StringComparison.Ordinal)) changed[a] = flat[a];
            // Every changed or added leaf must appear in Expected with exactly that value.
            foreach (var kv in changed)
            {
                string want;
                if (!r.Expected.TryGetValue(kv.Key, out want) || want != kv.Value)
                    problems.Add("rule 9: " + r.Root + " changes " + kv.Key + " unexpectedly");
            }
            var before = new Dictionary<string, string>(StringComparer.Ordinal);
            PatchSimulator.Flat(r.Base, "", before);
            // In turn, each expected leaf must hold its value, either already in the reference or
            // through a change. A leaf the base already carries at that value needs no change.
            foreach (var kv in r.Expected)
            {
                string v;
                string got;
                if (!before.TryGetValue(kv.Key, out v) || v != kv.Value)
                    if (!changed.TryGetValue(kv.Key, out got) || got != kv.Value)
                        problems.Add("rule 9: " + r.Root + " misses " + kv.Key + " = " + kv.Value);
            }
        }

        private static string Leaf(PatchNode n, string name)
        {
            // A null node, or one without children, gives null. Only childless nodes match.
            var l = n == null || n.Kids == null ? null : n.Kids.Find(k => k.Name == name && k.Kids == null);
            return l == null ? null : l.Value;
        }

        // a count between 1 and the given ceiling, and a chance inside the unit,
        // in every item a category may roll
        private static void CountsIn(PatchNode cat, int max, string where, List<string> problems)
        {
            // Every PossibleItems entry of the category is checked, and each failing entry adds
            // its own message, so two bad entries give two identical lines.
            var pi = cat.Kids == null ? null : cat.Kids.Find(k => k.Name == "PossibleItems");
            foreach (var pk in pi == null || pi.Kids == null ? new List<PatchNode>() : pi.Kids)
            {
                int lo, hi;
                // MinCount and MaxCount must both be integers with 1 ≤ min ≤ max ≤ max ceiling.
                // With a ceiling of 99, 2..5 passes, while 0..5, 5..2 and 50..120 fail.
                if (!int.TryParse(Leaf(pk, "MinCount"), out lo) || !int.TryParse(Leaf(pk, "MaxCount"), out hi) ||
                    lo < 1 || hi < lo || hi > max)
                    problems.Add("rule 10: " + where + "/" + cat.Name + " counts outside 1…" + max);
                double ch;
                var s = Leaf(pk, "Chance");
                // A Chance is required here, so an entry that carries only a Weight is reported.
                // The value must be above 0 and at most 1, so 1 passes and 0 fails.
                if (s == null || !double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out ch) || ch <= 0 || ch > 1)
                    problems.Add("rule 10: " + where + "/" + cat.Name + " chance outside 0…1");
            }
        }

        // every item a generator may select is an item in the game or one of this
        // mod's own, so the loot table can name it
        private static void CheckItemsDeep(PatchNode n, GameIndex gi, Dictionary<string, HashSet<string>> own, RecordPlan plan, string root, List<string> problems)
        {
            if (n.Kids == null) return;
            // DLC1 items count when the mod needs that pack or the index has a dlc1 layer.
            bool dlcOk = plan.NeedsPacks.Contains("DLC1") || gi.Layers().Contains("dlc1");
            foreach (var k in n.Kids)
            {
                // Recurses into every child that has children, so items nested at any depth are
                // checked.
                if (k.Kids == null && k.Name == "ItemPrototypeSID") CheckSid(k.Value, "ItemPrototypes", gi, own, dlcOk, root, problems);
                else if (k.Kids != null) CheckItemsDeep(k, gi, own, plan, root, problems);
            }
        }

        // a world-map container from nothing: the three game rules and its own
        static void CheckSpawn(OwnPlannedRoot r, RecordPlan plan, List<string> problems)
        {
            var node = r.Node;
            // The code must be exactly 32 uppercase hexadecimal digits. Lowercase digits fail.
            if (!Regex.IsMatch(r.Root ?? "", "^[0-9A-F]{32}$")) problems.Add("rule 3: the stash code " + r.Root + " is not 32 hex digits");
            if (Leaf(node, "LevelName") != "WorldMap_WP" || Leaf(node, "SpawnType") != "ESpawnType::ItemContainer" || Leaf(node, "SpawnOnStart") != "true")
                problems.Add("rule 9: " + r.Root + " is not a world-map container record");
            var box = Leaf(node, "SpawnedPrototypeSID");
            if (Array.IndexOf(StashContainers.Offered, box) < 0)
                problems.Add("rule 5: " + r.Root + " uses the unknown container " + box);
            // The placeholder GUID must be exactly 25 uppercase letters or digits.
            if (!Regex.IsMatch(Leaf(node, "PlaceholderActorGuid") ?? "", "^[0-9A-Z]{25}$"))
                problems.Add("rule 3: " + r.Root + " has no placeholder GUID");
            // one generator slot per rank, and each names its own generator
            var slots = node.Kids.Find(k => k.Name == "ItemGeneratorSettings");
            var own2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // own2 holds the codes of the stash generators planned for this same record.
            foreach (var x in plan.Roots) if (x.Role == "stash-gen" && x.RecordId == r.RecordId) own2.Add(x.Root);
            int slotCount = 0;
            foreach (var s in slots == null || slots.Kids == null ? new List<PatchNode>() : slots.Kids)
            {
                slotCount++;
                var gig = s.Kids == null ? null : s.Kids.Find(k => k.Name == "ItemGenerators");
                // Only the first entry of each slot's ItemGenerators is checked. An empty or
                // missing list counts as no pick.
                var pick = gig == null || gig.Kids == null || gig.Kids.Count == 0 ? null : gig.Kids[0];
                if (pick == null || !own2.Contains(Leaf(pick, "PrototypeSID") ?? ""))
                    problems.Add("rule 5: " + r.Root + " slot " + s.Name + " does not point at its own generator");
            }
            // The slot count must equal TradeRanks.All.Length.
            if (slotCount != TradeRanks.All.Length) problems.Add("rule 9: " + r.Root + " needs four rank slots");
        }

        // the base file's own ItemGenerator children are not ours: they stay, and any
        // element the mod adds must be ours and named so
        static void CheckBlock(AddBlock b, RecordPlan plan, GameIndex gi, Dictionary<string, HashSet<string>> own, List<string> problems)
        {
            var bk = b.Node;
            var grp = b.Gen.Key;
            // The block must be a bpatch node named after the generator's key, whose single child
            // is a bpatch ItemGenerator. If not, nothing else about it is checked.
            if (bk == null || !bk.Bpatch || bk.Name != b.Gen.Key || bk.Kids == null ||
                bk.Kids.Count != 1 || bk.Kids[0].Name != "ItemGenerator" || !bk.Kids[0].Bpatch)
            {
                problems.Add("rule 9: the addition to " + grp + " is not one {bpatch} block over ItemGenerator");
                return;
            }
            // The target must exist in the game index and must not sit in an edition layer.
            if (gi.Get(b.Gen.Layer, b.Gen.Group, b.Gen.Key) == null || Packs.IsEdition(b.Gen.Layer))
            {
                problems.Add("rule 4: " + grp + " is not a game generator");
                return;
            }
            var baseDoc = gi.Tree(b.Gen);
            var baseGen = baseDoc == null ? null : baseDoc.Child("ItemGenerator");
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The names of the generator's existing categories, compared without regard to case.
            foreach (var k in baseGen == null || baseGen.Kids == null ? new List<CfgNode>() : baseGen.Kids)
                present.Add(k.Name);
            foreach (var k in bk.Kids[0].Kids)
            {
                // Each added child must be a non-bpatch block, not an index key, free of [*], and
                // named as OwnSid.AnyRx requires.
                if (k.Kids == null || k.Bpatch || GameIndex.IsIndexKey(k.Name) ||
                    k.Name.IndexOf("[*]", StringComparison.Ordinal) >= 0 || !OwnSid.AnyRx.IsMatch(k.Name))
                    problems.Add("rule 9: " + grp + "/" + k.Name + " is not a named new element");
                else
                {
                    if (present.Contains(k.Name)) problems.Add("rule 9: " + grp + "/" + k.Name + " already exists in the game");
                    if (Leaf(k, "bAllowSameCategoryGeneration") != "true")
                        problems.Add("rule 10: " + grp + "/" + k.Name + " must allow the same category");
                    // Added categories are held to counts of 1 to 99.
                    CountsIn(k, 99, grp, problems);
                    CheckItemsDeep(k, gi, own, plan, grp, problems);
                }
            }
            // The loot drafting rules run over the whole patched ItemGenerator, added categories
            // included.
            LootLint.Check(bk.Kids[0], grp, named: true, problems);

            // The patch is merged into a clone, so baseDoc stays as the game has it for the
            // comparison.
            var after = baseDoc.Clone();
            PatchSimulator.Merge(after, bk);
            var d = PatchSimulator.Compare(baseDoc, after);
            foreach (var p in d.Removed) problems.Add("rule 9: the addition to " + grp + " loses " + p);
            foreach (var c in d.Changed)
                if (!c[0].EndsWith("/", StringComparison.Ordinal))
                    problems.Add("rule 9: the addition to " + grp + " changes " + c[0]);
            // Only the ItemGenerator node itself, and paths under a name listed in b.Elems, may be
            // added. Anything else is reported.
            foreach (var a in d.Added)
            {
                bool allowed = a == "/ItemGenerator/";
                foreach (var ln in b.Elems) allowed |= a.StartsWith("/ItemGenerator/" + ln + "/", StringComparison.Ordinal);
                if (!allowed) problems.Add("rule 9: the addition to " + grp + " adds " + a);
            }
        }

        // a game item or container a root names
        static void CheckSid(string sid, string group, GameIndex gi, Dictionary<string, HashSet<string>> own, bool dlcOk, string root, List<string> problems)
        {
            // A null group means this leaf is not looked up, as with PrototypeSID and
            // SpawnedPrototypeSID. Empty values and the words empty, None and Empty need no
            // record.
            if (group == null || string.IsNullOrEmpty(sid) || sid == "empty" || sid == "None" || sid == "Empty") return;
            HashSet<string> set;
            if (own.TryGetValue(group, out set) && set.Contains(sid)) return;
            // This mod's own codes in the group are tried first, then the base layer, then dlc1,
            // but dlc1 only when dlcOk.
            var r = gi.Get("base", group, sid) ?? (dlcOk ? gi.Get("dlc1", group, sid) : null);
            if (r == null) problems.Add("rule 5: " + root + " refers to " + sid + ", which is not a record of " + group);
        }
    }
}
