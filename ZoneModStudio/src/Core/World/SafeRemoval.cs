/*
 * Plans and builds a stub package that stands in for the project's world features. Plan loads the
 * world data, then AddStubs walks the records kind by kind: factions, relations, scenes, then
 * upgrades, filling one RecordPlan. Finish then groups the planned roots into files, emits each
 * file's text and adds a sidecar when texts were registered. Build runs that plan through
 * ModBuilder with no edits and a manifest flagged as stub. Relation resets use Vanilla to find
 * values through each faction's chain, and StubQuest derives stub quest ids from the project's
 * own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>Safe removal of the mod's world features: a stub build that keeps the factions,
    /// resets changed relations to their vanilla values, retires scenes and keeps upgrades.</summary>
    public static class SafeRemoval
    {
        /// <summary>
        /// Formats counts and effect numbers, and parses effect values, the same way on any machine
        /// locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// StubQuest inserts this into quest ids, so a stub quest's id always differs from the
        /// quest it is derived from.
        /// </summary>
        public const string Suffix = "_Stub";

        /// <summary>Delay, in seconds, before the stub's scene quest applies its steps.</summary>
        public const double StartDelay = 5.0;

        /// <summary>Any feature already edits one of the game's recorded things.</summary>
        public static bool Needed(Project p) => WorldOps.AnyState(p);

        /// <summary>The stub's quest id: the suffix goes before the last <c>_r</c>, else at the end.</summary>
        public static string StubQuest(string quest)
        {
            // Null or empty ids give null. Example: "Q_a_r2" has its last "_r" at index 3, giving
            // "Q_a_Stub_r2". With no "_r", or one only at index 0, the suffix is appended, so
            // "Quest" becomes "Quest_Stub". Any "_r" counts, so "my_rel" becomes "my_Stub_rel".
            if (string.IsNullOrEmpty(quest)) return null;
            int i = quest.LastIndexOf("_r", StringComparison.Ordinal);
            return i <= 0 ? quest + Suffix : quest.Substring(0, i) + Suffix + quest.Substring(i);
        }

        /// <summary>The vanilla value of the relation between two factions, 0 if no grid holds it.</summary>
        public static int Vanilla(WorldData wd, Project p, string a, string b)
        {
            // Every pairing of the two chains from RelOps.Chain is tried, with a's chain in the
            // outer loop. The first pair the world data holds wins, and a pair found nowhere gives
            // 0.
            foreach (string x in RelOps.Chain(wd, p, a))
                foreach (string y in RelOps.Chain(wd, p, b))
                {
                    int? v = wd.Pair(x, y);
                    if (v != null) return v.Value;
                }
            return 0;
        }

        /// <summary>Plans the stub build of the project.</summary>
        public static RecordPlan Plan(Project p, GameIndex gi)
        {
            // All project records go to AddStubs, not only switched-off ones, and World.Stub is
            // set before any planning.
            WorldData wd = WorldData.Require(gi);
            var plan = new RecordPlan { ModKey = p.ModKey, World = { Stub = true } };
            AddStubs(plan, p, gi, wd, p.Records);
            return Finish(plan, p);
        }

        /// <summary>
        /// Keeps input order, so records of one kind are stubbed in project order.
        /// </summary>
        private static List<JObject> Of(IList<JObject> recs, string kind)
        {
            var list = new List<JObject>();
            foreach (JObject rec in recs)
                if (rec.Str("kind") == kind)
                    list.Add(rec);
            return list;
        }

        /// <summary>The record is switched off.</summary>
        public static bool IsOff(JObject rec) => rec != null && rec.Bool("off", false);

        /// <summary>The project's world records that are switched off.</summary>
        public static List<JObject> Off(Project p)
        {
            var list = new List<JObject>();
            // A null project yields an empty list. A record is returned only if it is both off and
            // of a world kind.
            IList<JObject> all = p == null ? new List<JObject>() : p.Records;
            foreach (JObject rec in all)
                if (IsOff(rec) && WorldKinds.Is(rec.Str("kind")))
                    list.Add(rec);
            return list;
        }

        /// <summary>Adds the stub records and quests of the given records to the plan.</summary>
        public static void AddStubs(RecordPlan plan, Project p, GameIndex gi, WorldData wd, IList<JObject> recs)
        {
            // Pack, group and mod key are the same inputs RelationsWriter.Plan uses for its file
            // path.
            string pack = RelOps.Pack(gi);
            string file = NewRecords.NewFilePath(pack, "RelationPrototypes", p.ModKey);

            // factions stay, without their relations
            foreach (JObject rec in Of(recs, "faction"))
            {
                JObject sids = rec.Obj("sids");
                // Factions lacking a name or a record sid are skipped. The node keeps SID and
                // Factions but no Relations section, so the faction remains without its relations.
                if (rec.Str("name") == null || sids == null || sids.Str("record") == null)
                    continue;
                WrittenRecord written = WorldPlanner.Written(plan, rec, sids.Str("record"));
                PatchNode node = N.S(sids.Str("record"), N.L("SID", sids.Str("record")),
                    N.S("Factions", N.L(rec.Str("name"), rec.Str("parent"))));
                OwnPlannedRoot root = WorldPlanner.Root(plan, rec.Str("id"), "world-plain", file, pack,
                    "RelationPrototypes", node, written);
                plan.World.NoCaller.Add(root.Root);
                plan.World.Factions.Add(new[] { rec.Str("name"), rec.Str("id") });
            }

            // relations applied to running games go back to their vanilla values
            foreach (JObject rec in Of(recs, "relations"))
            {
                JObject sids = rec.Obj("sids");
                // Grids applied only to new games ("new") are skipped, as are grids without a
                // quest sid. Each remaining pair is set to its Vanilla value, so a pair no grid
                // holds is set to 0.
                if (rec.Str("apply") == "new" || sids == null || sids.Str("quest") == null)
                    continue;
                var steps = new List<QuestStep>();
                foreach (RelEntry r in RelOps.Pairs(rec))
                    steps.Add(QuestHook.Relation(r.A, r.B, Vanilla(wd, p, r.A, r.B)));
                if (steps.Count == 0)
                    continue;
                // Both the written record and the quest use the stub id, e.g. "Rel_r1" becomes
                // "Rel_Stub_r1", so the reset quest's id differs from the one RelationsWriter
                // added.
                WrittenRecord written = WorldPlanner.Written(plan, rec, StubQuest(sids.Str("quest")));
                // The reset starts after RelationsWriter.StartDelay (20 s), while scene quests
                // below use this class's 5 s.
                QuestHook.Add(plan, rec.Str("id"), "rel", StubQuest(sids.Str("quest")),
                    RelationsWriter.StartDelay, steps, written);
            }

            // scenes: every lair, retired ones too, is written off
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // seen is one set shared by every SceneWriter.Emit call across all scenes.
            foreach (JObject rec in Of(recs, "scene"))
            {
                JObject sids = rec.Obj("sids");
                if (sids == null || sids.Str("lair") == null)
                    continue;
                WrittenRecord written = WorldPlanner.Written(plan, rec, sids.Str("lair"));
                var lairs = new List<string>();
                // The current version comes first, then each retired entry that is an object with
                // a lair sid; other entries are dropped.
                var versions = new List<JObject> { rec };
                foreach (object o in rec.Arr("retired") ?? new List<object>())
                {
                    var old = o as JObject;
                    if (old != null && old.Obj("sids") != null && old.Obj("sids").Str("lair") != null)
                        versions.Add(old);
                }
                foreach (JObject v in versions)
                {
                    // Each version is emitted with false and adds its lair, so the quest gets one
                    // Lair step per version. A scene with two usable retired versions yields three
                    // steps, and there is always at least one.
                    SceneWriter.Emit(plan, p, wd, rec, v, false, written, seen);
                    lairs.Add(v.Obj("sids").Str("lair"));
                }
                var steps = new List<QuestStep>();
                foreach (string lair in lairs)
                    steps.Add(QuestHook.Lair(lair, false, true));
                // StubQuest gives null when the scene has no quest sid, and that null is passed on
                // to QuestHook.Add.
                QuestHook.Add(plan, rec.Str("id"), "scene", StubQuest(sids.Str("quest")), StartDelay, steps, written);
            }

            // upgrades stay, with their effects
            foreach (JObject rec in Of(recs, "upgrade"))
            {
                string sid = rec.Str("sid");
                // Upgrades whose sid, target or cell can't be resolved are skipped, as are those
                // whose section has no base record.
                UpgTarget target = UpgradeGrid.Target(gi, UpgradeOps.TargetKind(rec), UpgradeOps.TargetId(rec));
                UpgCell cell = UpgradeOps.Cell(rec);
                if (sid == null || target == null || cell == null)
                    continue;
                string baseSid = UpgradeGrid.BaseFor(gi, target, cell.Section);
                string icon, iconAlt;
                UpgradeWriter.IconOf(gi, target, rec, out icon, out iconAlt);
                if (baseSid == null)
                    continue;
                WrittenRecord written = WorldPlanner.Written(plan, rec, sid);
                var effectSids = new List<string>();
                List<string[]> effects = UpgradeOps.Effects(rec);
                string effectFile = NewRecords.NewFilePath("BaseGame", "EffectPrototypes", p.ModKey);
                // Effect sids number by position, so effects at indexes 0 and 2 become sid_E1 and
                // sid_E3. An effect whose prototype tree is missing, or whose value isn't an
                // invariant-culture number, is skipped. That leaves a gap in the numbering and no
                // entry in effectSids.
                for (int i = 0; i < effects.Count; i++)
                {
                    string esid = sid + "_E" + (i + 1).ToString(Ci);
                    CfgNode tree = UpgradeGrid.Tree(gi, gi.Get("base", "EffectPrototypes", effects[i][0]));
                    double value;
                    if (tree == null || !double.TryParse(effects[i][1], NumberStyles.Float, Ci, out value))
                        continue;
                    // Effect clones are not added to NoCaller; only the upgrade root below is.
                    WorldPlanner.Root(plan, rec.Str("id"), "world-clone", effectFile, "BaseGame", "EffectPrototypes",
                        UpgradeWriter.EffectFork(esid, effects[i][0], UpgEffects.Render(tree.Leaf("ValueMin"), value)), written);
                    effectSids.Add(esid);
                }
                // The upgrade refers only to effects actually cloned, and its price is 0 when the
                // record has none.
                OwnPlannedRoot root = WorldPlanner.Root(plan, rec.Str("id"), "world-clone",
                    NewRecords.NewFilePath("BaseGame", "UpgradePrototypes", p.ModKey), "BaseGame", "UpgradePrototypes",
                    UpgradeWriter.Upgrade(sid, baseSid, rec.Long("price", 0L), cell.Column, cell.Row, effectSids,
                        null, null, icon, iconAlt, null), written);
                plan.World.NoCaller.Add(root.Root);
                // Name and description are registered in "uk" and "en"; the name passes true and
                // the description false as the last argument.
                WorldPlanner.Text(plan, UpgradeWriter.NameKey(sid), UpgradeOps.Text(rec, "uk", "name"),
                    UpgradeOps.Text(rec, "en", "name"), true);
                WorldPlanner.Text(plan, UpgradeWriter.DescKey(sid), UpgradeOps.Text(rec, "uk", "desc"),
                    UpgradeOps.Text(rec, "en", "desc"), false);
            }
        }

        private static RecordPlan Finish(RecordPlan plan, Project p)
        {
            // A stub with no roots throws E09 instead of producing an empty package.
            if (plan.Roots.Count == 0)
                throw new ZmsException("E09", "stub", null);
            // Roots are grouped by file path. A NewRecordFile is created the first time a path is
            // seen, and each root's Root is appended in plan order.
            foreach (OwnPlannedRoot root in plan.Roots)
            {
                NewRecordFile nf;
                if (!plan.Files.TryGetValue(root.File, out nf))
                {
                    nf = new NewRecordFile { Path = root.File, Pack = root.Pack, Group = root.Group };
                    plan.Files[root.File] = nf;
                }
                nf.Roots.Add(root.Root);
            }
            foreach (NewRecordFile nf in plan.Files.Values)
            {
                // Each file's text is emitted from the Node of every root with that path, in plan
                // order.
                var nodes = new List<PatchNode>();
                foreach (OwnPlannedRoot root in plan.Roots)
                    if (root.File == nf.Path)
                        nodes.Add(root.Node);
                nf.Text = NewRecords.Emit(nodes);
            }
            // Sidecar path and content are set only when some text was registered, for example by
            // an upgrade.
            if (plan.Texts.Count > 0)
            {
                plan.SidecarPath = NewRecords.SidecarPath(p.ModKey);
                plan.Sidecar = NewRecords.Sidecar(p.ModKey, plan.Texts);
            }
            plan.World.Manifest["stub"] = true;
            return plan;
        }

        /// <summary>Builds the stub package into <paramref name="outDir"/>.</summary>
        public static BuildResult Build(Project p, GameIndex gi, string outDir)
        {
            RecordPlan plan = Plan(p, gi);
            // The manifest carries no edits hash and no needed packs, and the records hash is
            // prefixed with "stub:".
            var manifest = new JObject();
            manifest["projectId"] = p.Id;
            manifest["modVersion"] = p.ModVersion;
            manifest["editsHash"] = null;
            manifest["recordsHash"] = "stub:" + p.RecordsHash();
            manifest["needsPacks"] = new List<object>();
            manifest["world"] = plan.World.Manifest;
            manifest["stub"] = true;
            // No edits are passed; the records come through the plan.
            BuildResult result = ModBuilder.BuildFromEdits(p.ModName, p.ModKey, new List<PlanEdit>(),
                new GameIndexVanilla(gi), gi, outDir,
                new PlanOptions { Placement = p.Placement, IncludeEditions = p.IncludeEditions }, manifest, plan);
            Log.Info("stub build of " + p.ModName + ": " + plan.Roots.Count.ToString() + " record(s) in "
                + plan.Files.Count.ToString() + " file(s), sha256 " + result.PakSha256);
            return result;
        }

        /// <summary>One line telling what the stub keeps.</summary>
        public static string Line(Project p, string lang)
        {
            var parts = new List<string>();
            int factions = p.RecordsOf("faction").Count;
            int scenes = p.RecordsOf("scene").Count;
            int upgrades = p.RecordsOf("upgrade").Count;
            // Relations count only when "apply" isn't "new", matching AddStubs, which writes no
            // reset for those.
            int relations = 0;
            foreach (JObject rec in p.RecordsOf("relations"))
                if (rec.Str("apply") != "new")
                    relations++;
            if (factions > 0)
                parts.Add(string.Format(Strings.Get(lang, "stub.keeps.factions"), factions.ToString(Ci)));
            if (scenes > 0)
                parts.Add(string.Format(Strings.Get(lang, "stub.keeps.scenes"), scenes.ToString(Ci)));
            if (relations > 0)
                parts.Add(Strings.Get(lang, "stub.keeps.relations"));
            if (upgrades > 0)
                parts.Add(string.Format(Strings.Get(lang, "stub.keeps.upgrades"), upgrades.ToString(Ci)));
            // Parts follow the order factions, scenes, relations, upgrades, with relations shown
            // without a count. When nothing is kept the result is an empty string.
            return string.Join(" · ", parts.ToArray());
        }
    }
}
