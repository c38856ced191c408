using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The world records' writer, handed to the record planner: the files it adds are ZMS_World.txt
    /// (DLC files instead when the build uses DLC records: every file of one build uses one game root folder),
    /// and its new sids go into the same RecordPlan. Owns the WorldSids SidUniverse calls for
    /// and the world file content NewRecords.Plan emits; every kind's Plan is delegated to its *Writer, the same
    /// split the Save panel uses (rule 8).
    /// </summary>
    public static class WorldPlanner
    {
        public static OwnPlannedRoot Root(RecordPlan plan, string recordId, string role, string file, string pack, string group,
            PatchNode node, WrittenRecord w)
        {
            var r = new OwnPlannedRoot { RecordId = recordId, Role = role, File = file, Pack = pack, Group = group,
                Root = node.Name, DonorPack = pack, Node = node,
                RefKey = NewRecords.BraceValue(node.Braces, "refkey"), RefUrl = NewRecords.BraceValue(node.Braces, "refurl") };
            // Donor and Base are the same empty node object: a change through one shows through
            // the other.
            r.Donor = new CfgNode { Name = node.Name, Kids = new List<CfgNode>() };
            r.Base = r.Donor;
            plan.Roots.Add(r);
            // w gets a file, root, group triple per root.
            if (w != null) w.Roots.Add(new string[] { file, node.Name, group });
            return r;
        }
        public static WrittenRecord Written(RecordPlan plan, JObject rec, string sid)
        {
            var w = new WrittenRecord { RecordId = rec.Str("id"), Kind = rec.Str("kind"), Sid = sid };
            plan.Records.Add(w);
            return w;
        }

        /// <summary>
        /// A record's display text into both window languages, so either reads (a build carries
        /// each window language the user typed). Runs at build, so an over-budget string is an internal
        /// defect caught here rather than a crash at open.
        /// </summary>
        public static void Text(RecordPlan plan, string key, string uk, string en, bool name)
        {
            foreach (string s in new string[] { uk, en })
            {
                // Both languages are checked before anything is stored, so one bad string leaves
                // the plan untouched.
                string bad = OwnText.Problem(s, name);
                if (bad != null) throw new ZmsException("E21", "self-check 8: " + key + ": " + bad);
            }
            // A null text is stored as "".
            plan.Texts[key] = new[] { uk ?? "", en ?? "" };
            plan.World.TextKeys.Add(key);
        }

        /// <summary>Every kind's file part; returns true when DLC records are used (game root f_1 only when DLC is installed).</summary>
        public static bool Plan(RecordPlan plan, Project p, GameIndex gi, WorldEnv env)
        {
            // With no world records this returns before WorldData is required.
            if (!WorldKinds.Any(p)) return false;
            WorldData wd = WorldData.Require(gi);
            env = env ?? WorldEnv.Empty();
            // Marks let the DLC scan below look only at roots and blocks this call added.
            int mark = plan.Roots.Count, markBlocks = plan.World.Blocks.Count;
            GuideWriter.Plan(plan, p, gi, wd, env);
            ZoneWriter.Plan(plan, p, gi, wd);
            RelationsWriter.Plan(plan, p, gi, wd);
            SceneWriter.Plan(plan, p, gi, wd, env);
            UpgradeWriter.Plan(plan, p, gi, wd, env);
            List<JObject> off = SafeRemoval.Off(p);                     // a record that is off builds nothing (19.7)
            // Stubs go in after every writer and are part of the DLC scan.
            if (off.Count > 0) SafeRemoval.AddStubs(plan, p, gi, wd, off);
            bool dlc = false;
            for (int i = mark; i < plan.Roots.Count; i++) dlc |= IsDlcPath(plan.Roots[i].Pack, plan.Roots[i].File);
            for (int i = markBlocks; i < plan.World.Blocks.Count; i++) dlc |= IsDlcPath(plan.World.Blocks[i].Pack, plan.World.Blocks[i].File);
            return dlc || NeedsDlc(p, wd);
        }

        /// <summary>A record set the game prototypes of the DLC (faction 80, weather starts 23/33, n8..n19).</summary>
        public static bool IsDlcPath(string pack, string file)
        {
            // The pack name must match exactly; the file prefix ignores case; a null file never
            // matches.
            return pack == "DLC1" || (file ?? "").StartsWith("DLCGameData/DLC1/", StringComparison.OrdinalIgnoreCase);
        }
        public static bool NeedsDlc(Project p, WorldData wd)
        {
            if (p == null || wd == null) return false;
            foreach (JObject rec in p.Records)
            {
                string kind = rec.Str("kind");
                if (kind == "zone" && rec.Str("volumeSid") != null && wd.DlcOnlyWeathers.Contains(rec.Str("volumeSid"))) return true;
                if (kind == "scene" && SceneOps.Faction(rec) != null && wd.DlcOnlyFactions.Contains(SceneOps.Faction(rec))) return true;
                if (kind == "relations" || kind == "faction")
                {
                    if (rec.Str("parent") != null && wd.DlcOnlyFactions.Contains(rec.Str("parent"))) return true;
                    foreach (RelEntry e in RelOps.Pairs(rec))
                        if (e.A != null && wd.DlcOnlyFactions.Contains(e.A) || e.B != null && wd.DlcOnlyFactions.Contains(e.B)) return true;
                }
            }
            return false;
        }

        /// <summary>Safe removal stubs and world additions into ZMS_World.txt.</summary>
        public static void Emit(RecordPlan plan)
        {
            foreach (ElemBlock b in plan.World.Blocks)
            {
                NewRecordFile f;
                // A file first met here is an "add" file; an existing file of another kind at the
                // same path is refused.
                if (!plan.Files.TryGetValue(b.File, out f)) plan.Files[b.File] = f = new NewRecordFile
                {
                    Path = b.File, Pack = b.Pack, Group = b.Group, Part = "add" };
                else if (f.Part != "add") throw new ZmsException("E21", "self-check rule 7: two kinds of file at " + b.File);
                f.Roots.Add(b.Root);
            }
            foreach (NewRecordFile f in plan.Files.Values)
            {
                if (f.Part != "add") continue;                                        // Traders' file belongs elsewhere
                var nodes = new List<PatchNode>();
                var render = new Dictionary<string, PatchNode>(StringComparer.Ordinal);   // one root element at a time (NPCPrototypes)
                var merged = new HashSet<string>(StringComparer.Ordinal);
                foreach (ElemBlock b in plan.World.Blocks)
                    if (b.File == f.Path)
                    {
                        PatchNode node = b.Node();
                        // Once an ammo-types block has taken a root, each later block of that root
                        // in this file adds only its first child to the first node; otherwise
                        // every block is its own node. A merged block needs at least one child.
                        bool onlyOneBlock = b.Kind == "ammo-types";
                        PatchNode have;
                        if (render.TryGetValue(b.Root, out have) && (onlyOneBlock || merged.Contains(b.Root)))
                        {
                            have.Kids.Add(node.Kids[0]);
                            if (onlyOneBlock) merged.Add(b.Root);
                            continue;
                        }
                        if (!render.ContainsKey(b.Root)) { render[b.Root] = node; if (onlyOneBlock) merged.Add(b.Root); }
                        nodes.Add(node);
                    }
                if (nodes.Count > 0)
                {
                    // An "add" file may hold world blocks or trader add blocks, never both.
                    if (plan.AddBlocks.Exists(x => x.File == f.Path)) throw new ZmsException("E21", "self-check rule 7: traders and world additions share " + f.Path);
                    f.Text = NewRecords.Emit(nodes);
                }
            }
        }

        /// <summary>Sids WorldSids exposes read here (nothing is created): kind-specific; empty when the record is a new one.</summary>
        public static List<string[]> SidsOf(Project p, JObject rec)
        {
            var outList = new List<string[]>();
            JObject sids = rec.Obj("sids");
            string kind = rec.Str("kind");
            // An upgrade's own sid is listed even when the record has no sids object.
            if (kind == "upgrade" && rec.Str("sid") != null) outList.Add(new[] { "UpgradePrototypes", rec.Str("sid") });
            if (sids == null) return outList;
            foreach (string key in sids.Keys)
            {
                string sid = sids.Str(key);
                if (sid == null) continue;
                string type = null;
                // A kind and key pair not listed here is left out.
                switch (kind + ":" + key)
                {
                    case "guidepoint:loc": type = "FastTravelLocationPrototypes"; break;
                    case "zone:spawn": case "scene:lair": case "scene:core": case "scene:wake": case "scene:territory": type = "SpawnActorPrototypes"; break;
                    case "zone:table": type = "WeatherSelectionPrototypes"; break;
                    case "zone:anomaly": type = "AnomalyPrototypes"; break;
                    case "faction:record": case "relations:record": type = "RelationPrototypes"; break;
                    case "relations:quest": case "faction:quest": case "scene:quest": type = "QuestPrototypes"; break;
                }
                if (type != null) outList.Add(new[] { type, sid });
            }
            return outList;
        }
    }
}
