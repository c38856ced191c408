/*
 * Turns each stash record into two planned roots for the patch writer: an item generator node
 * listing every item at a fixed count plus any money, and a spawn actor node that places a
 * container on the world map and points at that generator by its generator sid. Plan walks the
 * project's stashes in record order, runs StashOps.Problem again and checks that the stored codes
 * still match the content, so a stash must have been committed since its last edit. For each root,
 * Expect applies the node to its base tree and stores the flattened values as the expected result.
 * Any failing check throws an E21 exception out of Plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// Writes a stash as two nodes: a spawn actor placed in the world map's spawn file, and the item
    /// generator that actor draws its contents from.
    /// </summary>
    public static class StashWriter
    {
        /// <summary>The world level the spawn actors are placed on.</summary>
        public const string Level = "WorldMap_WP";
        public const string MapPath = "/Game/_Stalker_2/maps/_Stalker2_WorldMap/WorldMap_WP";

        /// <summary>The group the spawn file lives in.</summary>
        public const string SpawnGroup = "SpawnActorPrototypes";

        /// <summary>The kit's one spawn file for a mod.</summary>
        public static string SpawnFilePath(string modKey) =>
            "Stalker2/Content/GameLite/GameData/" + SpawnGroup + "/" + Level + "/ZMS_" + modKey + "_new.cfg";

        /// <summary>
        /// L makes a leaf with a value; S makes a node whose kids are the given nodes, in the order
        /// passed.
        /// </summary>
        private static PatchNode L(string name, string value) => new PatchNode { Name = name, Value = value };
        private static PatchNode S(string name, params PatchNode[] kids)
        {
            return new PatchNode { Name = name, Kids = new List<PatchNode>(kids) };
        }

        /// <summary>The spawn actor: a container placed in the world that draws its contents from the generator.</summary>
        public static PatchNode SpawnNode(StashRecord s)
        {
            // The actor is named by the spawn sid and carries it again as SID; the sid is hashed
            // from mod key, record id and rev, so it changes with the rev.
            string sid = s.SpawnSid;
            var k = new PatchNode { Name = sid, Kids = new List<PatchNode>() };
            k.Kids.Add(L("SID", sid));
            k.Kids.Add(L("NodePrototypeVersion", "10"));
            k.Kids.Add(L("SpawnOnStart", "true"));
            // Coordinates and yaw are rounded to one decimal before rendering, so 1234.567 is
            // written as 1234.6.
            k.Kids.Add(L("PositionX", ValueLexer.Render("float", Math.Round(s.X, 1))));
            k.Kids.Add(L("PositionY", ValueLexer.Render("float", Math.Round(s.Y, 1))));
            k.Kids.Add(L("PositionZ", ValueLexer.Render("float", Math.Round(s.Z, 1))));
            k.Kids.Add(L("RotatorAngleYaw", ValueLexer.Render("float", Math.Round(s.Yaw, 1))));
            k.Kids.Add(L("RotatorAnglePitch", "0.0"));
            k.Kids.Add(L("RotatorAngleRoll", "0.0"));
            k.Kids.Add(L("ScaleX", "1.0"));
            k.Kids.Add(L("ScaleY", "1.0"));
            k.Kids.Add(L("ScaleZ", "1.0"));
            k.Kids.Add(L("TextAboveActor", ""));
            k.Kids.Add(L("DLC", "None"));
            k.Kids.Add(L("LevelName", Level));
            k.Kids.Add(L("PlaceholderActorGuid", s.Guid));
            k.Kids.Add(L("PlaceholderMapPath", MapPath));
            // The container name picks the mesh and is also the spawned prototype; Problem has
            // already required it to be one of StashContainers.Offered.
            k.Kids.Add(L("MeshPath", StashContainers.MeshPath(s.Container)));
            k.Kids.Add(L("SpawnedPrototypeSID", s.Container));
            k.Kids.Add(L("DisablePhysicsAndCollision", "true"));
            k.Kids.Add(L("SpawnType", "ESpawnType::ItemContainer"));
            k.Kids.Add(L("bRandomChancesForSeparateItems", "false"));
            k.Kids.Add(L("ClueVariablePrototypeSID", "EmptyInherited"));

            // One entry per trade rank, [0], [1] and so on in TradeRanks.All order, and every
            // entry names the same single generator, so the contents are the same whatever the
            // player's rank.
            var gs = S("ItemGeneratorSettings");
            for (int i = 0; i < TradeRanks.All.Length; i++)
            {
                gs.Kids.Add(S("[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                    L("PlayerRank", "ERank::" + TradeRanks.All[i]),
                    S("ItemGenerators",
                        S("[0]", L("PrototypeSID", s.GenSid)))));
            }
            k.Kids.Add(gs);
            k.Kids.Add(L("NodeCreationVersion", "2147483647"));
            return k;
        }

        /// <summary>
        /// The generator: one line per item at a fixed count, and a money line when the stash holds money.
        /// Each line of <paramref name="lines"/> is { item sid, category, count }.
        /// </summary>
        public static PatchNode GenNode(StashRecord s, IList<string[]> lines)
        {
            string sid = s.GenSid;
            // The Braces come from the shared ref file and key "[0]", the same RefUrl and RefKey
            // that Plan puts on the generator root.
            var n = new PatchNode { Name = sid, Kids = new List<PatchNode>(), Braces = NewRecords.Braces("../ItemGeneratorPrototypes.cfg", "[0]") };
            n.Kids.Add(L("SID", sid));
            // With no item lines the ItemGenerator block is left out, so a money-only stash writes
            // just SID and MoneyGenerator; Problem refuses a stash with neither.
            if (lines.Count > 0)
            {
                var g = S("ItemGenerator");
                g.Braces = "bskipref";
                for (int i = 0; i < lines.Count; i++)
                {
                    // Line i becomes entry [i] with one possible item at chance 1 and both counts
                    // equal, so { sid, "Ammo", "30" } gives a fixed 30; durability is pinned to
                    // 1.0.
                    g.Kids.Add(S("[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        L("Category", "EItemGenerationCategory::" + lines[i][1]),
                        L("bAllowSameCategoryGeneration", "true"),
                        S("PossibleItems",
                            S("[0]",
                                L("ItemPrototypeSID", lines[i][0]),
                                L("Chance", "1"),
                                L("MinCount", lines[i][2]),
                                L("MaxCount", lines[i][2]),
                                L("MinDurability", "1.0"),
                                L("MaxDurability", "1.0")))));
                }
                n.Kids.Add(g);
            }
            // Money is written only when positive, with minimum and maximum both set to the same
            // amount.
            if (s.Money > 0)
            {
                string coins = s.Money.ToString(CultureInfo.InvariantCulture);
                n.Kids.Add(S("MoneyGenerator", L("MinCount", coins), L("MaxCount", coins)));
            }
            return n;
        }

        // ---- planning --------------------------------------------------------------------------------

        /// <summary>
        /// Adds the generator and spawn roots of every stash of the work to the plan; true when any of them
        /// holds a game item found only in the DLC pack. A stash that fails its checks aborts the plan.
        /// </summary>
        public static bool Plan(RecordPlan plan, Project p, GameIndex gi)
        {
            // Collects across all stashes: set once any game item is reported DLC-only by
            // TraderTargets.DlcOnly.
            bool dlc = false;
            foreach (StashRecord s in StashOps.All(p))
            {
                // Every failure message names the stash by its English title and its id.
                string ctx = "«" + s.Title("en") + "» (" + s.Id + ")";
                string bad = StashOps.Problem(gi, p, s.Raw);
                if (bad != null) throw Fail(ctx + ": " + bad);
                // All three codes must be present, the rev at least 1, and the stored key equal to
                // the current ContentKey; any edit after the last Commit changes the key and stops
                // here.
                if (s.SpawnSid == null || s.GenSid == null || s.Guid == null || s.Rev < 1
                    || s.Raw.Obj("sids").Str("key") != StashSids.ContentKey(s.Raw))
                    throw Fail(ctx + ": codes are out of date; save the stash again");

                var lines = new List<string[]>();
                foreach (StashItem it in s.Items)
                {
                    string sid;
                    Record donor;
                    // An own record contributes its clone's sid and donor; ammo and consumable
                    // classes get fixed categories, any other class takes the donor's category
                    // from LootCategory.ForItem.
                    if (it.RecordId != null)
                    {
                        var own = new OwnRecord(p.FindRecord(it.RecordId));
                        sid = own.Sid;
                        donor = OwnEdit.DonorRecord(gi, own);
                        if (!OwnSid.IsValidItem(sid) || donor == null) throw Fail(ctx + ": item " + it.RecordId + " has no code or base");
                        string cat = own.Class == "ammo" ? "Ammo"
                            : own.Class == "consumable" ? "Consumable"
                            : LootCategory.ForItem(gi, donor);
                        lines.Add(new[] { sid, cat, it.Count.ToString(CultureInfo.InvariantCulture) });
                    }
                    else
                    {
                        // Problem has already refused a sid with no game record, so donor is set
                        // here and its Key is the item sid written.
                        donor = StashOps.VanillaItem(gi, it.Sid);
                        dlc |= TraderTargets.DlcOnly(gi, donor);
                        string cat = LootCategory.ForStash(gi, donor);
                        lines.Add(new[] { donor.Key, cat, it.Count.ToString(CultureInfo.InvariantCulture) });
                    }
                    // The last line added is the one for this item; a null category fails the
                    // stash.
                    if (lines[lines.Count - 1][1] == null) throw Fail(ctx + ": no category for " + lines[lines.Count - 1][0]);
                }

                // Generators go to the mod's new ItemGeneratorPrototypes file and spawn actors to
                // the mod's one spawn file, so all stashes of a mod share these two files.
                string genFile = NewRecords.NewFilePath("BaseGame", "ItemGeneratorPrototypes", p.ModKey);
                string spawnFile = SpawnFilePath(p.ModKey);
                var genRoot = new OwnPlannedRoot { RecordId = s.Id, Role = "stash-gen", File = genFile,
                    Pack = "BaseGame", Group = "ItemGeneratorPrototypes", Root = s.GenSid,
                    RefKey = "[0]", RefUrl = "../ItemGeneratorPrototypes.cfg", DonorPack = "BaseGame" };
                genRoot.Node = GenNode(s, lines);
                // The base pack's generator [0] serves as donor and base; when the index has none,
                // an empty node named [0] is used instead.
                Record dv = gi.Get("base", "ItemGeneratorPrototypes", "[0]");
                genRoot.Donor = dv != null ? gi.Tree(dv) : new CfgNode { Name = "[0]", Kids = new List<CfgNode>() };
                genRoot.Base = genRoot.Donor;
                Expect(genRoot);

                var spawnRoot = new OwnPlannedRoot { RecordId = s.Id, Role = "stash-spawn", File = spawnFile,
                    Pack = "BaseGame", Group = SpawnGroup, Root = s.SpawnSid, DonorPack = "BaseGame" };
                spawnRoot.Node = SpawnNode(s);
                // The spawn root's donor and base is an empty node under the spawn sid, so its
                // expected values come from the spawn node alone.
                spawnRoot.Donor = new CfgNode { Name = s.SpawnSid, Kids = new List<CfgNode>() };
                spawnRoot.Base = spawnRoot.Donor;
                Expect(spawnRoot);
                // Both roots are added only after both have passed Expect, generator first; the
                // written record lists them in the same order as file, root and group.
                plan.Roots.Add(genRoot);
                plan.Roots.Add(spawnRoot);
                var rec = new WrittenRecord { RecordId = s.Id, Kind = "stash", Sid = s.SpawnSid };
                rec.Roots.Add(new[] { genFile, genRoot.Root, genRoot.Group });
                rec.Roots.Add(new[] { spawnFile, spawnRoot.Root, spawnRoot.Group });
                plan.Records.Add(rec);

                plan.Stashes.Add(s);
            }
            return dlc;
        }

        /// <summary>
        /// Every stash failure carries code E21 and the prefix "self-check stash:".
        /// </summary>
        private static ZmsException Fail(string what) =>
            new ZmsException("E21", "self-check stash: " + what, null);

        private static void Expect(OwnPlannedRoot r)
        {
            // Applies the node to its base, flattens the result and copies every entry whose key
            // does not end in a slash into the root's expected values; ordinal comparison keeps
            // keys case-sensitive.
            var flat = new Dictionary<string, string>(StringComparer.Ordinal);
            PatchSimulator.Flat(RecordCheck.Apply(r.Base, r.Node), "", flat);
            foreach (var kv in flat) if (!kv.Key.EndsWith("/", StringComparison.Ordinal)) r.Expected[kv.Key] = kv.Value;
        }
    }
}
