using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The checks of the new world records and the element blocks of a record plan (sid-rules 1, 2, 3,
    /// 4, 5 and 8).
    /// </summary>
    public static class WorldCheck
    {
        // a new record of the world tools has a role that starts with "world-"
        public static bool IsWorld(string role)
        {
            // The prefix is compared ordinally, so "World-clone" is not a world role.
            return role != null && role.StartsWith("world-", StringComparison.Ordinal);
        }

        // every enum value under a node, on an element or a key
        static void Enums(PatchNode n, string where, List<string> problems)
        {
            // Only leaves carry values. A node whose Kids is an empty list recurses into nothing
            // and adds no problem.
            if (n.Kids == null)
            {
                string why = WorldEnums.Problem(n.Value);
                if (why != null) problems.Add("world rule 3: " + where + "/" + n.Name + ": " + why);
                return;
            }
            foreach (PatchNode c in n.Kids) Enums(c, where, problems);
        }

        // one new world record: its SID, its prefix, its inheritance, a spawn's data and its enum values
        public static void Root(OwnPlannedRoot r, RecordPlan plan, GameIndex gi, WorldData wd,
            HashSet<string> own, List<string> problems)
        {
            PatchNode p = r.Node;
            // SID must be the first kid, and its value must equal the root exactly
            // (case-sensitive).
            if (p.Kids == null || p.Kids.Count == 0 || p.Kids[0].Name != "SID" || p.Kids[0].Value != r.Root)
                problems.Add("rule 3: " + r.Root + " does not start with SID = " + r.Root);
            if (WorldSids.Reserved(r.Root)) problems.Add("rule 3: " + r.Root + " uses a reserved prefix");
            string pack = NewRecords.BraceValue(p.Braces, "refurl"), rk = NewRecords.BraceValue(p.Braces, "refkey");
            if (r.Role == "world-clone")
            {
                string file, group;
                // A missing refurl is passed as empty. Both outputs must then be non-null, and the
                // group must equal the record's own group case-sensitively.
                NewRecords.ResolveRefUrl(r.File, pack ?? "", out file, out group);
                if (file == null || group == null || !string.Equals(group, r.Group, StringComparison.Ordinal))
                    problems.Add("rule 4: " + r.Root + " refurl " + pack + " does not reach " + r.Group);
                else if (rk == null || !TargetExists(gi, wd, file, group, rk))
                    problems.Add("rule 4: " + r.Root + " refkey " + rk + " does not reach a game record");
                // a record of the study may not point at another record of this build
                if (rk != null && own.Contains(rk))
                    problems.Add("rule 4: " + r.Root + " refkey points at a Studio record " + rk);
            }
            else if (pack != null || rk != null || !string.IsNullOrEmpty(p.Braces))
                problems.Add("rule 4: the new record " + r.Root + " must not inherit");
            // Only spawns get the spawn-data checks, but every role gets the enum check.
            if (r.Role == "world-spawn") Spawn(r, problems);
            Enums(p, r.Root, problems);
        }

        // a refkey the game can read: a game record of that group, or a vanilla entry of it
        public static bool TargetExists(GameIndex gi, WorldData wd, string pack, string group, string key)
        {
            // a key present only in an Edition record of that group is not a record a refkey may reach
            string layer = Packs.LayerOf(pack);
            // Edition layers are refused before the index lookup, so an index hit in an Edition
            // layer never counts.
            if (Packs.IsEdition(layer)) return false;
            if (gi != null && gi.Get(layer, group, key) != null) return true;
            // Without WorldData, only index hits count.
            if (wd == null) return false;
            switch (group)
            {
                case "AnomalyPrototypes": return wd.Anomalies.Contains(key);
                // A destructible object can be cloned only from element "[0]", and only when the
                // template is known.
                case "DestructibleObjectPrototypes": return key == "[0]" && wd.HasDestructibleTemplate;
                default: return false;
            }
        }

        static string Leaf(PatchNode n, string name) { return N.Leaf(n, name); }

        public static void Spawn(OwnPlannedRoot r, List<string> problems)
        {
            PatchNode p = r.Node;
            // A null root becomes "" so it fails the match instead of throwing.
            if (!WorldSids.SpawnRx.IsMatch(r.Root ?? ""))
                problems.Add("world rule 4: the spawn code " + r.Root + " is not 32 hex digits");
            if (!WorldSids.GuidRx.IsMatch(Leaf(p, "PlaceholderActorGuid") ?? ""))
                problems.Add("world rule 4: " + r.Root + " has no 25-character placeholder GUID");
            // the map path and the level name travel together
            if (Leaf(p, "LevelName") != "WorldMap_WP"
                || Leaf(p, "PlaceholderMapPath") != "/Game/_Stalker_2/maps/_Stalker2_WorldMap/WorldMap_WP")
                problems.Add("world rule 4: " + r.Root + " is not on WorldMap_WP");
            foreach (string axis in new string[] { "ScaleX", "ScaleY", "ScaleZ" })
            {
                // Invariant culture makes "1.5" parse the same on every machine; "1,5" fails. A
                // missing or unparsable axis gives one problem per axis.
                double v; if (!double.TryParse(Leaf(p, axis) ?? "", System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0)
                    problems.Add("world rule 4: " + r.Root + " " + axis + " must be above 0");
            }
            string type = Leaf(p, "SpawnType");
            // Only the prefix is checked here; Root checks the value itself through Enums.
            if (type == null || !type.StartsWith("ESpawnType::", StringComparison.Ordinal))
                problems.Add("world rule 4: " + r.Root + " has no spawn type");
            // This is an exact string compare, so "+2147483647" or padded text fails.
            if (Leaf(p, "NodeCreationVersion") != "2147483647")
                problems.Add("world rule 4: " + r.Root + " needs NodeCreationVersion = 2147483647");
        }

        // one block of new elements under a list of a game record
        public static void Block(ElemBlock b, GameIndex gi, WorldData wd, List<string> problems)
        {
            PatchNode n = b.Node();
            string subject = b.Group + ":" + b.Root;
            // the host: the game record the block extends, of this group
            bool hostOk = false; CfgNode gameTree = null;
            switch (b.Group)
            {
                case "FastTravelPrototypes":
                    // A key that is not [N] fails both hostOk and the key-form check, so it gives
                    // two problems.
                    hostOk = GameIndex.IsIndexKey(b.Root) && wd != null && wd.Guides.Exists(delegate (GuideInfo g) { return g.Key == b.Root; });
                    if (!GameIndex.IsIndexKey(b.Root))
                        problems.Add("world rule 2: " + subject + " must be keyed [N]");
                    break;
                // a guide is a game record only once the game ships a menu for it
                case "DialogPrototypes": hostOk = wd != null && wd.Guide(b.Root) != null && wd.Guide(b.Root).HasMenu; break;
                default:
                    // The record is looked up in the block's layer, and a record whose own layer
                    // is Edition is not a host.
                    Record grec = gi == null ? null : gi.Get(b.Layer, b.Group, b.Root);
                    hostOk = grec != null && !Packs.IsEdition(grec.Layer);
                    // Only the default groups get a game tree. For FastTravel and Dialog, "before"
                    // stays null and the already-exists check never runs.
                    gameTree = grec == null ? null : UpgradeGrid.Tree(gi, grec);
                    break;
            }
            if (!hostOk) problems.Add("world rule 2: " + subject + " is not a game record of " + b.Layer);
            PatchNode first = n.Kids == null || n.Kids.Count == 0 ? null : n.Kids[0];
            // The block must hold exactly one {bpatch} child, named after the list it extends.
            if (!n.Bpatch || first == null || !first.Bpatch || first.Name != b.List || n.Kids.Count != 1)
                problems.Add("world rule 2: " + subject + " is not one {bpatch} chain over " + b.List);
            CfgNode before = gameTree == null ? null : gameTree.Child(b.List);
            // Duplicates are found ignoring case, so "Foo" and "foo" count as twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchNode elem in first == null || first.Kids == null ? new List<PatchNode>() : first.Kids)
            {
                // A leaf block needs leaves whose value equals their name; other blocks need nodes
                // with kids and no bpatch. Index keys and "[*]" are refused because a new element
                // must be named.
                if ((b.Leaves ? !(elem.Kids == null && elem.Value == elem.Name)
                      : elem.Kids == null || elem.Bpatch)
                    || GameIndex.IsIndexKey(elem.Name) || elem.Name.IndexOf("[*]", StringComparison.Ordinal) >= 0
                    || !OwnSid.AnyRx.IsMatch(elem.Name))
                    problems.Add("world rule 2: " + subject + "/" + elem.Name + " is not a named new element");
                // Only the second and later copies are reported.
                if (!seen.Add(elem.Name)) problems.Add("world rule 2: " + subject + "/" + elem.Name + " twice");
                if (before != null && before.Child(elem.Name) != null)
                    problems.Add("world rule 2: " + subject + "/" + elem.Name + " already exists in the game");
                Enums(elem, subject, problems);
            }
        }

        // all world checks of a plan: the records, the blocks, rule 1, the upgrades, the quests and the
        // text keys
        public static void Verify(RecordPlan plan, GameIndex gi, List<string> problems)
        {
            WorldData wd = WorldData.Of(gi);
            // the roots of this build, which a refkey must not point at
            HashSet<string> planRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This set holds every root of the plan, not only the world ones.
            foreach (OwnPlannedRoot q in plan.Roots) planRoots.Add(q.Root);
            bool any = false;
            foreach (OwnPlannedRoot r in plan.Roots) if (IsWorld(r.Role)) { any = true; Root(r, plan, gi, wd, planRoots, problems); }
            foreach (ElemBlock b in plan.World.Blocks) { any = true; Block(b, gi, wd, problems); }
            // A plan with no world root and no block skips rule 1, the upgrade, quest and text-key
            // checks.
            if (!any) return;
            // rule 1: every new record is named by another value of this build, or marked as needing no caller
            HashSet<string> callers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OwnPlannedRoot q in plan.Roots)
            {
                List<string> v = new List<string>();
                // The SID kid is skipped so a record's own name does not make it its own caller.
                foreach (PatchNode kid in q.Node.Kids ?? new List<PatchNode>()) if (kid.Name != "SID") N.Values(kid, v);
                callers.UnionWith(v);
            }
            foreach (ElemBlock b in plan.World.Blocks) { List<string> v = new List<string>(); N.Values(b.Node(), v); callers.UnionWith(v); }
            // world-node records are exempt here; the quest walk checks their reachability
            // instead.
            foreach (OwnPlannedRoot r in plan.Roots)
                if (IsWorld(r.Role) && r.Role != "world-node"
                    && !plan.World.NoCaller.Contains(r.Root) && !callers.Contains(r.Root))
                    problems.Add("world rule 1: the new record " + r.Root + " has no caller in this build");
            // a cloned upgrade must stand in a tree and with a technician
            foreach (OwnPlannedRoot r in plan.Roots)
                if (r.Role == "world-clone" && r.Group == "UpgradePrototypes" && !plan.World.Stub
                    && !plan.World.NoCaller.Contains(r.Root))
                {
                    // A tree entry may come from a block or from a fork upgrade; a technician only
                    // from a block.
                    bool tree = plan.World.Blocks.Exists(delegate (ElemBlock b) { return b.Kind == "upgrade-tree" && b.Elems.Contains(r.Root); }) || plan.ForkUpgrades.Contains(r.Root);
                    bool npc = plan.World.Blocks.Exists(delegate (ElemBlock b) { return b.Kind == "upgrade-npc" && b.Elems.Contains(r.Root); });
                    if (!tree || !npc) problems.Add("world rule 1: the upgrade " + r.Root + " needs a tree entry and a technician");
                }
            // every quest is one connected, cycle-free graph that ends; its nodes hang off the root
            foreach (string q in plan.World.Quests) Quest(plan, q, problems);
            // rule 8: the studio writes text only under its key family
            foreach (string k in plan.World.TextKeys)
                if (!TextKeyRx.IsMatch(k)) problems.Add("rule 8: the text key " + k + " is not a Studio key");
        }

        // rule 5 of sid-rules for ONE quest: one connected, cycle-free graph that ends, whose nodes all
        // hang off the root, and which the root graph actually carries
        public static void Quest(RecordPlan plan, string q, List<string> problems)
        {
            // A node belongs to the quest by its QuestSID, or by the _Tick or _Hub name even
            // without QuestSID.
            Dictionary<string, PatchNode> nodes = new Dictionary<string, PatchNode>(StringComparer.Ordinal);
            foreach (OwnPlannedRoot n in plan.Roots)
                if (n.Role == "world-node" && (Leaf(n.Node, "QuestSID") == q
                    || n.Root == q + "_Tick" || n.Root == q + "_Hub")) nodes[n.Root] = n.Node;
            if (!plan.Roots.Exists(delegate (OwnPlannedRoot r) { return r.Role == "world-quest" && r.Root == q; }))
                problems.Add("world rule 5: the quest " + q + " has no quest record");
            // An edge runs from the SID named in a Connections entry to the node whose launcher
            // names it. The walk therefore goes from a node to the nodes it launches.
            int holds = 0; Dictionary<string, List<string>> edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            List<string> entries = new List<string>();
            foreach (KeyValuePair<string, PatchNode> kv in nodes)
            {
                if (kv.Key == q + "_Hold") holds++;
                if (Leaf(kv.Value, "LaunchOnQuestStart") == "true") entries.Add(kv.Key);
                PatchNode launchers = N.Child(kv.Value, "Launchers");
                foreach (PatchNode launcher in launchers == null || launchers.Kids == null ? new List<PatchNode>() : launchers.Kids)
                {
                    PatchNode next = N.Child(launcher, "Connections");
                    foreach (PatchNode conn in next == null || next.Kids == null ? new List<PatchNode>() : next.Kids)
                    {
                        string sid = Leaf(conn, "SID");
                        if (sid == null) continue;
                        List<string> kids; if (!edges.TryGetValue(sid, out kids)) { kids = new List<string>(); edges[sid] = kids; }
                        kids.Add(kv.Key);
                    }
                }
            }
            // Keys are unique in the dictionary, so holds is 0 or 1 and this fails only when no
            // _Hold node exists.
            if (holds != 1) problems.Add("world rule 5: the quest " + q + " needs exactly one Hold node");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> stack = new HashSet<string>(StringComparer.Ordinal);
            bool cycle = false;
            Action<string> walk = null;
            walk = delegate(string s)
            {
                // "stack" is the current path and "seen" is everything visited. A node reached
                // twice by different branches is not a cycle; a node met again on its own path is.
                if (stack.Contains(s)) { cycle = true; return; }
                if (!seen.Add(s)) return;
                stack.Add(s);
                List<string> kids; if (edges.TryGetValue(s, out kids)) foreach (string k in kids) walk(k);
                stack.Remove(s);
            };
            foreach (string e in entries) walk(e);
            if (cycle) problems.Add("world rule 5: the quest " + q + " has a cycle");
            // _End is exempt from the reachability check.
            foreach (string k in nodes.Keys)
                if (!seen.Contains(k) && k != q + "_End") problems.Add("world rule 5: the quest node " + k + " is not reachable");
            // The hub must exist, and its ContaineredQuestPrototypeSID must equal the quest
            // exactly.
            if (!nodes.ContainsKey(q + "_Hub") || Leaf(nodes[q + "_Hub"], "ContaineredQuestPrototypeSID") != q)
                problems.Add("world rule 5: the quest " + q + " is not hooked to the root graph");
        }

        // every text key this code writes is its own family
        public static readonly Regex TextKeyRx = new Regex("^sid_(upgrades|locations)_Z[0-9a-f]{6}_[A-Za-z0-9_]{2,33}_(name|description)$", RegexOptions.CultureInvariant);
    }
}
