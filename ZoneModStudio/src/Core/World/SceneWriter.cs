/*
 * Turns each active scene record into spawn records, prop prototypes and quest hooks for the mod.
 * Plan checks every scene, then calls Emit once for the live version and once for each retired
 * version that has a lair code. Emit builds the seats, the core and territory triggers, the lair,
 * the props and, for live scenes, the wake trigger and its quest. The protoDone set and the
 * prop-ID set are shared across all scenes in one Plan call, so a prop prototype is written once
 * and a prop ID cannot be claimed twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    // How a scene's mod content is written. Pure data in, records out.
    //
    // A scene plants a camp: the vanilla lair for its faction, vanilla
    // seats, optional props, a core and a territory trigger, and on live
    // scenes a wake trigger and a quest hook that call the camp. Retired
    // versions of a scene are written switched off, and one quest block
    // turns their lairs off.
    public static class SceneWriter
    {
        /// <summary>
        /// Used both as the record group for prop prototypes and to build their new file path in
        /// Emit.
        /// </summary>
        public const string PropGroup = "DestructibleObjectPrototypes";
        /// <summary>
        /// RetireQuest inserts this into the live quest's name to name the retirement quest.
        /// </summary>
        public const string RetireSuffix = "_Off";

        // A seat at a vanilla bench, stool or desk: a context action.
        public static PatchNode Ca(string sid, string guid, string bp,
            double x, double y, double z, double yaw, bool onStart)
        {
            // The yaw text is formatted once so the spawn header and both rotation blocks carry
            // the same string.
            string yt = N.F3(yaw);
            PatchNode node = SpawnNode.Head(sid, guid, onStart,
                x, y, z, yaw, 1, 1, 1, false, yt);
            node.Kids.Add(N.L("SpawnType", "ESpawnType::ContextualAction"));
            node.Kids.Add(N.L("ContextualActionSID", bp));
            node.Kids.Add(N.S("ContextualActionPreconditions"));
            node.Kids.Add(N.S("CompoundAnimationReferences"));
            node.Kids.Add(N.S("AttachReferences"));
            // These are invoked once per use, so the two location blocks below each get their own
            // nodes rather than sharing one instance.
            Func<PatchNode> rot = delegate
            {
                return N.S("Rotation", N.L("Pitch", "0.0"), N.L("Yaw", yt), N.L("Roll", "0.0"));
            };
            Func<PatchNode> vec = delegate
            {
                return N.S("Vector", N.L("X", N.F1(x)), N.L("Y", N.F1(y)), N.L("Z", N.F1(z)));
            };
            // InLocationRotation nests its entry two array levels deep ([0] inside [0]);
            // CenterLocationRotation uses one level.
            node.Kids.Add(N.S("InLocationRotation", N.S("[0]", N.S("[0]", vec(), rot()))));
            node.Kids.Add(N.S("CenterLocationRotation", N.S("[0]", vec(), rot())));
            node.Kids.Add(N.L("CanInteractWithPlayer", "true"));
            return SpawnNode.End(node);
        }

        // An invisible box trigger (the core, the territory and the wake).
        public static PatchNode Trigger(string sid, string guid, bool onStart,
            double x, double y, double z, double sx, double sy, double sz)
        {
            // Triggers carry no rotation (yaw 0, text "0.000"); the box size is passed through the
            // scale arguments sx, sy and sz.
            PatchNode node = SpawnNode.Head(sid, guid, onStart, x, y, z, 0, sx, sy, sz, false, "0.000");
            node.Kids.Add(N.L("SpawnType", "ESpawnType::Trigger"));
            node.Kids.Add(N.L("TriggerShape", "ETriggerShape::Box"));
            node.Kids.Add(N.L("SimplifiedOverlap", "false"));
            return SpawnNode.End(node);
        }

        // A lair (the camp itself). Counts live in one place so the archetype
        // minimums can never sum above the total.
        public static PatchNode Lair(string sid, string guid, bool onStart,
            double x, double y, double z, LairTemplate t, string faction,
            int count, string core, string territory)
        {
            PatchNode node = SpawnNode.Head(sid, guid, onStart, x, y, z,
                0, 1, 1, 1, false, "0.000");
            // The template's SID is written both as the spawned prototype and as the lair
            // prototype.
            node.Kids.Add(N.L("SpawnedPrototypeSID", t.Sid));
            node.Kids.Add(N.L("SpawnType", "ESpawnType::LairSpawner"));
            node.Kids.Add(N.L("LairPrototypeSID", t.Sid));
            node.Kids.Add(N.L("LairType", "ELairType::ALifeLair"));
            node.Kids.Add(N.L("CanBeCaptured", "false"));
            node.Kids.Add(N.L("CanAttack", "false"));
            node.Kids.Add(N.L("CanDefend", "true"));
            node.Kids.Add(N.L("InitialInhabitantFaction", faction));
            node.Kids.Add(N.L("ActiveLair", "false"));
            node.Kids.Add(N.L("LairPreferredSpawnType", "ELairPreferredSpawnType::CoreVolume"));
            // The core and territory values are the SIDs of the two box triggers that Emit writes
            // next to the lair, so they must match those triggers.
            node.Kids.Add(N.S("Volumes",
                N.S("LairCoreVolumes", N.L("[0]", core)),
                N.S("LairTerritoryVolumes", N.L("[0]", territory)),
                N.S("NavModifierVolumes")));
            node.Kids.Add(N.L("RestrictionRadius", "60000.0"));
            node.Kids.Add(N.L("bRestrictorVolumeEnabled", "false"));
            node.Kids.Add(N.L("MaxSpawnRank", "ERank::Master"));
            node.Kids.Add(N.L("MinSpawnRank", "ERank::Newbie"));

            PatchNode ranks = N.S("SpawnSettingsPerPlayerRanks");
            // Each rank in GuideOps.Ranks gets an identical settings block built from the same
            // count.
            foreach (string rank in GuideOps.Ranks)
            {
                PatchNode arch = N.S("SpawnSettingsPerArchetypes");
                // The total is split between the first two archetypes, so their minimums add up to
                // count exactly. For example, count 5 gives 3 and 2, and count 1 gives 1 and 0.
                int half = (count + 1) / 2, other = count / 2;
                for (int i = 0; i < t.Archetypes.Count; i++)
                {
                    // Archetypes from the third one on get a minimum of 0 and a spawn weight of
                    // 0.0, so only the first two ever spawn.
                    int min = i == 0 ? half : (i == 1 ? other : 0);
                    bool active = i < 2;
                    arch.Kids.Add(N.S(t.Archetypes[i],
                        N.L("MinQuantityPerArchetype", N.I(min)),
                        N.L("SpawnWeight", active ? "1.0" : "0.0")));
                }
                ranks.Kids.Add(N.S(rank,
                    N.L("MaxSpawnQuantity", N.I(count)),
                    N.L("InitialSpawnQuantityPercent", "1.0"),
                    N.L("InitialSpawnQuantityRespawnTimeSeconds", "60.0"),
                    N.L("MaxSpawnQuantityRespawnTimeSeconds", "300.0"),
                    N.L("WipeRespawnTimeoutSeconds", "300.0"),
                    arch));
            }
            node.Kids.Add(N.S("PossibleInhabitantFactions", N.S("[0]",
                N.L("Faction", faction), N.L("FactionPriority", "3"), ranks)));
            return SpawnNode.End(node);
        }

        /// <summary>
        /// A placed destructible prop that spawns from the given prototype SID with the given mesh,
        /// at unit scale and the given yaw.
        /// </summary>
        public static PatchNode Prop(string sid, string guid, bool onStart,
            double x, double y, double z, double yaw, string mesh, string proto)
        {
            PatchNode node = SpawnNode.Head(sid, guid, onStart, x, y, z, yaw, 1, 1, 1, false, N.F3(yaw));
            node.Kids.Add(N.L("MeshPath", mesh));
            node.Kids.Add(N.L("SpawnedPrototypeSID", proto));
            node.Kids.Add(N.L("SpawnType", "ESpawnType::DestructibleObject"));
            node.Kids.Add(N.L("bForceCodePhysicsDisabled", "false"));
            node.Kids.Add(N.L("bWakeUpOnStart", "false"));
            node.Kids.Add(N.S("StashPrototypeSID"));
            node.Kids.Add(N.S("ItemGeneratorSettings"));
            return SpawnNode.End(node);
        }

        // A private prop prototype: a destructible object that ignores every
        // damage type and cannot be destroyed.
        public static PatchNode PropProto(string sid, int id, string mesh)
        {
            PatchNode ign = N.S("IgnoredDamageTypes");
            string[] ignored = new string[]
            {
                "Strike", "Physics", "Burn", "Shock", "ChemicalBurn", "Radiation",
                "PSY", "Fall", "SteamBurn", "Emission", "Darkness", "Quicksilver",
                "GameplayGas", "Bleeding", "Hunger"
            };
            for (int i = 0; i < ignored.Length; i++)
            {
                // Entries are keyed "[0]" to "[14]", one for each damage type listed above.
                ign.Kids.Add(N.L("[" + i.ToString(CultureInfo.InvariantCulture) + "]", "EDamageType::" + ignored[i]));
            }
            // Both thresholds are set to 1e9, and the destruction action is NoActionSelected.
            PatchNode phase = N.Sk("ObjectPhaseSettings", "bskipref",
                N.S("[0]",
                    N.L("DamageIgnoranceThreshold", "1000000000.0"),
                    N.L("DamageDestroyThreshold", "1000000000.0"),
                    ign,
                    N.Sk("DestructibleActions", "bskipref",
                        N.S("[0]",
                            N.L("ActionType", "EDestructionActionType::NoActionSelected"),
                            N.L("ActionCompletionDelay", "0.0")))));
            // The header comes from NewRecords.Braces with the base DestructibleObjectPrototypes
            // file and its [0] entry.
            return N.Sk(sid, NewRecords.Braces("../DestructibleObjectPrototypes.cfg", "[0]"),
                N.L("SID", sid),
                N.L("ID", N.I(id)),
                N.L("OriginalMesh", mesh),
                N.L("bSimulatePhysics", "false"),
                N.L("Blueprint", "Blueprint'/Game/_Stalker_2/Blueprints/DestructibleObjects/BP_DestructibleObject.BP_DestructibleObject'"),
                N.L("MassMultiplier", "1.0"),
                N.L("bHasSpaceRestrictor", "false"),
                phase);
        }

        /// <summary>
        /// Reads the string entries of an array. A null object or a missing array gives an empty
        /// list, and entries that are not strings are dropped.
        /// </summary>
        private static List<string> Strs(JObject s, string key)
        {
            List<string> outList = new List<string>();
            foreach (object o in s == null ? new List<object>() : s.Arr(key) ?? new List<object>())
            {
                string v = o as string;
                if (v != null)
                {
                    outList.Add(v);
                }
            }
            return outList;
        }

        /// <summary>
        /// Accepts JNumber or boxed long entries and casts each to int; other entries are skipped,
        /// and a null object or missing array gives an empty list.
        /// </summary>
        private static List<int> Ints(JObject s, string key)
        {
            List<int> outList = new List<int>();
            foreach (object o in s == null ? new List<object>() : s.Arr(key) ?? new List<object>())
            {
                JNumber n = o as JNumber;
                if (n != null)
                {
                    outList.Add((int)n.AsLong());
                }
                else if (o is long)
                {
                    long v = (long)o;
                    outList.Add((int)v);
                }
            }
            return outList;
        }

        // Plans a scene's records. rec is the place's record; src is that
        // record itself or one of its retired versions; live selects the
        // spawn toggles and whether the quest calls anything.
        public static void Emit(RecordPlan plan, Project p, WorldData wd, JObject rec, JObject src, bool live, WrittenRecord w, HashSet<string> protoDone)
        {
            // The place id always comes from rec, even when src is a retired version, so every
            // root is filed under the live place.
            string pid = rec.Str("id");
            JObject sids = src.Obj("sids");
            // The revision comes from src's own codes and defaults to 1. It keeps the seat,
            // trigger, lair and prop GUIDs of different versions apart.
            int rev = (int)sids.Long("rev", 1L);
            string file = SpawnNode.FilePath(p.ModKey);
            // A compact serialize-and-parse round trip gives a separate copy, which the layout and
            // count helpers read.
            JObject resolved = (JObject)Json.Parse(Json.Compact(src));

            WPlace place = WPlace.Of(resolved);
            List<SeatSpot> seats = SceneOps.Layout(resolved);

            for (int i = 0; i < seats.Count; i++)
            {
                SeatSpot spot = seats[i];
                // Seat SIDs and GUIDs are derived from mod key, place, revision and seat index.
                // Every seat stands at the place's Z, not its own.
                OwnPlannedRoot root = WorldPlanner.Root(plan, pid, "world-spawn", file,
                    "BaseGame", "SpawnActorPrototypes",
                    Ca(SceneOps.CaSid(p.ModKey, pid, rev, i), SceneOps.CaGuid(p.ModKey, pid, rev, i),
                        spot.Blueprint, spot.X, spot.Y, place.Z, spot.Yaw, live), w);
                // Seats, props, the pot and the wake trigger are all added to NoCaller. The core
                // and territory triggers and the live lair are not.
                plan.World.NoCaller.Add(root.Root);
            }

            // The vanilla lair for the faction here, with a core and a
            // territory round it.
            string faction = SceneOps.Faction(resolved);
            LairTemplate lair = wd.LairFor(SceneOps.LairFaction(wd, p, faction));
            // Clamped to at least 1 so the lair always gets a positive MaxSpawnQuantity.
            int count = Math.Max(1, SceneOps.Count(resolved));
            // These SIDs are read from the stored codes rather than derived, whereas their GUIDs
            // are derived here.
            string lairId = sids.Str("lair"), core = sids.Str("core"), territory = sids.Str("territory");

            // Core box: 400×400×250, centred 150 above the place. The territory box is
            // 1500×1500×600 at 300 above, and the lair sits at 600 above. Both triggers are
            // written with onStart false.
            WorldPlanner.Root(plan, pid, "world-spawn", file, "BaseGame", "SpawnActorPrototypes",
                Trigger(core, WorldSids.Guid(p.ModKey, pid, rev, "core"), false,
                    place.X, place.Y, place.Z + 150, 400, 400, 250), w);
            WorldPlanner.Root(plan, pid, "world-spawn", file, "BaseGame", "SpawnActorPrototypes",
                Trigger(territory, WorldSids.Guid(p.ModKey, pid, rev, "territory"), false,
                    place.X, place.Y, place.Z + 300, 1500, 1500, 600), w);

            // Live: switched on, called by the quest. Retired: switched off,
            // never called.
            OwnPlannedRoot lairRoot = WorldPlanner.Root(plan, pid, "world-spawn", file,
                "BaseGame", "SpawnActorPrototypes",
                Lair(lairId, WorldSids.Guid(p.ModKey, pid, rev, "lair"), live,
                    place.X, place.Y, place.Z + 600, lair, faction, count, core, territory), w);
            // A retired lair is written switched off (onStart false) and has no quest that calls
            // it.
            if (!live)
            {
                plan.World.NoCaller.Add(lairRoot.Root);
            }

            // Prop prototypes, each written once.
            List<string> propSids = Strs(sids, "propSids");
            List<int> propIds = Ints(sids, "propIds");
            int pc = SceneOps.PropCount(resolved);
            // Bounded by the shortest of the prop count, the SID list and the ID list, so a short
            // stored list just writes fewer prototypes.
            for (int i = 0; i < pc && i < propSids.Count && i < propIds.Count; i++)
            {
                // HashSet.Add returns false for a SID already written, whether by this scene,
                // another version of it, or another scene in this Plan call.
                if (protoDone.Add(propSids[i]))
                {
                    WorldPlanner.Root(plan, pid, "world-clone",
                        NewRecords.NewFilePath("BaseGame", PropGroup, p.ModKey),
                        "BaseGame", PropGroup, PropProto(propSids[i], propIds[i], SceneOps.PropMeshes[i]), w);
                }
            }

            // Camp property: each prop placed round the centre with its own
            // offset and yaw.
            double[][] propAt = new double[][]
            {
                new double[] { 0, 0, 1, 0 },
                new double[] { 21.7, 12.5, 4, 120 },
                new double[] { -21.7, 12.5, 4, 240 },
                new double[] { 0, -25, 4, 360 }
            };
            // Unlike the prototype loop, this one is not bounded by the ID list; each prop
            // references its prototype SID by index.
            for (int i = 0; i < pc && i < propSids.Count; i++)
            {
                string sid = WorldSids.Spawn(p.ModKey, pid, rev, "prop" + i.ToString(CultureInfo.InvariantCulture));
                OwnPlannedRoot root = WorldPlanner.Root(plan, pid, "world-spawn", file,
                    "BaseGame", "SpawnActorPrototypes",
                    Prop(sid, WorldSids.Guid(p.ModKey, pid, rev, "prop" + i.ToString(CultureInfo.InvariantCulture)), live,
                        place.X + propAt[i][0], place.Y + propAt[i][1], place.Z + propAt[i][2], propAt[i][3],
                        SceneOps.PropMeshes[i], propSids[i]), w);
                plan.World.NoCaller.Add(root.Root);
            }
            // The pot is added only when the scene has props and the world data lists that
            // destructible. Its offset (40, 69.3) puts it about 80 units from the centre.
            if (pc > 0 && wd.Destructibles.Contains("M_MetallUtensils_40_Pot"))
            {
                string sid = WorldSids.Spawn(p.ModKey, pid, rev, "pot");
                OwnPlannedRoot root = WorldPlanner.Root(plan, pid, "world-spawn", file,
                    "BaseGame", "SpawnActorPrototypes",
                    Prop(sid, WorldSids.Guid(p.ModKey, pid, rev, "pot"), live,
                        place.X + 40, place.Y + 69.3, place.Z + 1,
                        0, "StaticMesh'/Game/_Stalker_2/props/general/dishes/SM_gen_mugs_metal_1_4.SM_gen_mugs_metal_1_4'",
                        "M_MetallUtensils_40_Pot"), w);
                plan.World.NoCaller.Add(root.Root);
            }

            // The wake trigger and the quest hook that calls the lair, on
            // live scenes only.
            if (live)
            {
                // The wake box is 25000×25000×10000 at 1000 above the place. It is the only
                // trigger here written with onStart true.
                string ev = sids.Str("wake");
                OwnPlannedRoot root = WorldPlanner.Root(plan, pid, "world-spawn", file,
                    "BaseGame", "SpawnActorPrototypes",
                    Trigger(ev, WorldSids.Guid(p.ModKey, pid, rev, "wake"), true,
                        place.X, place.Y, place.Z + 1000, 25000, 25000, 10000), w);
                plan.World.NoCaller.Add(root.Root);

                // The quest steps run in order: first entering the wake trigger, then the call on
                // the live lair.
                QuestHook.Add(plan, pid, "scene", sids.Str("quest"), 1,
                    new List<QuestStep>()
                    {
                        QuestHook.Enter(ev),
                        QuestHook.Lair(lairId, true, false)
                    }, w);
            }
        }

        public static void Plan(RecordPlan plan, Project p, GameIndex gi, WorldData wd, WorldEnv env)
        {
            // Scene records that SafeRemoval marks as off are dropped before any check or count.
            List<JObject> list = p.RecordsOf("scene").FindAll(delegate(JObject r) { return !SafeRemoval.IsOff(r); });
            if (list.Count == 0)
            {
                return;
            }
            // More than eight active scenes are refused as a whole.
            if (list.Count > 8)
            {
                throw new ZmsException("E50", "scene.many", null);
            }
            HashSet<int> alloc = new HashSet<int>();
            // Taken IDs come from the game's destructibles plus, when env is given, its prop IDs.
            // Alloc gathers the IDs claimed by scenes in this call.
            HashSet<int> taken = new HashSet<int>(wd.DestructibleIds);
            if (env != null)
            {
                taken.UnionWith(env.PropIds());
            }
            HashSet<string> protoDone = new HashSet<string>(StringComparer.Ordinal);
            SpawnPosIndex pos = WorldSpawns.TryLoad(gi);
            foreach (JObject rec in list)
            {
                string tag = "«" + WorldTitle.Of(rec, "title", "en") + "» (" + rec.Str("id") + ")";
                // SceneCheck.Refusal is consulted only when SceneOps.Problem reports nothing.
                string problem = SceneOps.Problem(wd, p, rec) ?? SceneCheck.Refusal(pos, rec);
                if (problem != null)
                {
                    throw new ZmsException("E50", tag + ": " + problem, null);
                }

                JObject sids = rec.Obj("sids");
                // The stored codes must exist, include a lair, and carry a key equal to the
                // scene's current content key; otherwise the user must save the place again.
                if (sids == null || sids.Str("lair") == null || sids.Str("key") != SceneOps.ContentKey(rec))
                {
                    throw new ZmsException("E21", "self-check scene: " + tag + ": codes are out of date; save the place again", null);
                }
                foreach (int id in Ints(sids, "propIds"))
                {
                    // For example, 2399 or 3400 fails. Only the live version's prop IDs are
                    // checked here, and an ID repeated within or across scenes fails because
                    // alloc.Add returns false.
                    if (id < 2400 || id > 3399 || taken.Contains(id) || !alloc.Add(id))
                    {
                        throw new ZmsException("E21",
                            "self-check scene: " + tag + ": prop ID " + id.ToString(CultureInfo.InvariantCulture) + " is taken or outside 2400–3399", null);
                    }
                }

                // One WrittenRecord, keyed by the live lair's SID, is shared by the live and
                // retired emits and by both quest hooks of the scene.
                WrittenRecord w = WorldPlanner.Written(plan, rec, sids.Str("lair"));
                // The live version is emitted before the retired ones, so a prototype SID shared
                // with a retired version is written in the live pass.
                Emit(plan, p, wd, rec, rec, true, w, protoDone);

                // Retired versions: written switched off, and one quest block
                // turns their lairs off.
                List<QuestStep> steps = new List<QuestStep>();
                foreach (object o in rec.Arr("retired") ?? new List<object>())
                {
                    JObject old = o as JObject;
                    // Retired entries without codes or a lair SID are skipped silently and get no
                    // quest step.
                    if (old != null && old.Obj("sids") != null && old.Obj("sids").Str("lair") != null)
                    {
                        Emit(plan, p, wd, rec, old, false, w, protoDone);
                        steps.Add(QuestHook.Lair(old.Obj("sids").Str("lair"), false, true));
                    }
                }
                // At most one retirement quest per scene, and only when it has a retired version
                // with a lair.
                if (steps.Count > 0)
                {
                    QuestHook.Add(plan, rec.Str("id"), "scene",
                        RetireQuest(sids.Str("quest")), 5, steps, w);
                }
            }
        }

        // The retirement quest's name: the suffix goes in before a trailing
        // revision marker "_r" when there is one, at the end otherwise.
        public static string RetireQuest(string quest)
        {
            // For example, "camp_r2" gives "camp_Off_r2" and "camp" gives "camp_Off". A name
            // starting with "_r" gives "_r…_Off", and null gives "_Off". The last "_r" anywhere in
            // the name is the one used.
            int cut = (quest ?? "").LastIndexOf("_r", StringComparison.Ordinal);
            return cut <= 0 ? quest + RetireSuffix : quest.Substring(0, cut) + RetireSuffix + quest.Substring(cut);
        }

        public static string Line(JObject rec, string lang)
        {
            // The localized "scene.line" pattern gets title, preset label, count and faction label
            // as arguments 0 to 3. The count here is the raw SceneOps value, not the at-least-1
            // value Emit uses.
            return string.Format(Strings.Get(lang, "scene.line"),
                WorldTitle.Of(rec, "title", lang),
                Strings.Get(lang, "scene." + SceneOps.Preset(rec)),
                SceneOps.Count(rec).ToString(CultureInfo.InvariantCulture),
                RelationsWriter.FactionLabel(SceneOps.Faction(rec), lang));
        }
    }

}
