/*
 * Turns the project's relations and faction records into new RelationPrototypes records and into
 * quest steps for running games. Plan checks each record first and stops the whole plan on a
 * problem or stale codes. A faction then gets one record holding its parent and its relations,
 * plus a quest step per pair. A relations grid gets a record, quest steps or both, depending on
 * "apply". Pair builds every relation key, so record entries and quest steps name pairs the same
 * way, and Line and FactionLabel render the record list text.
 */
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>Writes relation grids and faction blocks (RelationPrototypes records) and the quests
    /// that apply relations to games already running.</summary>
    public static class RelationsWriter
    {
        /// <summary>
        /// Relation values are formatted with the invariant culture, so a value such as -500 is
        /// written with a plain minus sign whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// Used both for the file path and as the group of every root Plan adds.
        /// </summary>
        public const string Group = "RelationPrototypes";

        /// <summary>Delay, in seconds, before the relations quest applies its steps.</summary>
        public const double StartDelay = 20.0;

        /// <summary>A pair of factions as a relation key.</summary>
        public static string Pair(string a, string b) => a + "<->" + b;

        /// <summary>A new RelationPrototypes record that holds one grid of relations.</summary>
        public static PatchNode RelationsRecord(string sid, IList<RelEntry> pairs)
        {
            // Entries are added to rel.Kids in the order of pairs; an empty list leaves Relations
            // with no children.
            var rel = N.S("Relations");
            foreach (RelEntry r in pairs)
                rel.Kids.Add(N.L(Pair(r.A, r.B), r.Value.ToString(Ci)));
            return N.S(sid, N.L("SID", sid), rel);
        }

        /// <summary>A new faction: its Factions entry, its own relation diagonal and its relations
        /// to other factions.</summary>
        public static PatchNode FactionRecord(string sid, string name, string parent, IList<RelEntry> pairs)
        {
            // The faction's pair with itself comes first with the fixed value 800. Each entry then
            // pairs the faction name with r.B, so the entries' A values are not read here.
            var rel = N.S("Relations", N.L(Pair(name, name), 800.ToString(Ci)));
            foreach (RelEntry r in pairs)
                rel.Kids.Add(N.L(Pair(name, r.B), r.Value.ToString(Ci)));
            return N.S(sid, N.L("SID", sid), N.S("Factions", N.L(name, parent)), rel);
        }

        /// <summary>Plans the relations and faction records of the project and the quests that
        /// apply them. Faction and relations records are NoCaller.</summary>
        public static void Plan(RecordPlan plan, Project p, GameIndex gi, WorldData wd)
        {
            // Every root planned below gets this same file path, so all relations and faction
            // records of the project share one file.
            string pack = RelOps.Pack(gi);
            string file = NewRecords.NewFilePath(pack, Group, p.ModKey);
            foreach (JObject rec in p.Records)
            {
                // Only relations and faction records are handled, and switched-off ones produce
                // neither record nor quest.
                string kind = rec.Str("kind");
                if (kind != "relations" && kind != "faction")
                    continue;
                if (SafeRemoval.IsOff(rec))
                    continue;
                string rid = rec.Str("id");
                // A non-null problem stops the whole plan with E21 rather than skipping this
                // record.
                string why = RelOps.Problem(wd, p, rec);
                if (why != null)
                    throw new ZmsException("E21", "self-check relations: " + rid + ": " + why, null);
                JObject sids = rec.Obj("sids");
                // The stored sids key must equal the record's current revision; for factions
                // "label" is passed to WorldRev.Without, for relations nothing is. A stale key, a
                // missing record sid or a faction without a name all throw E21.
                string revision = kind == "faction" ? WorldRev.Without(rec, "label") : WorldRev.Without(rec);
                if (sids == null || sids.Str("record") == null || sids.Str("key") != revision
                    || (kind == "faction" && rec.Str("name") == null))
                    throw new ZmsException("E21",
                        "self-check relations: " + rid + ": codes are out of date; save again", null);
                List<RelEntry> pairs = RelOps.Pairs(rec);
                WrittenRecord written = WorldPlanner.Written(plan, rec, sids.Str("record"));
                var steps = new List<QuestStep>();
                if (kind == "faction")
                {
                    string name = rec.Str("name");
                    // A name the game's world data already holds is rejected with E47, with the
                    // name as the message.
                    if (wd.HasFaction(name))
                        throw new ZmsException("E47", name, null);
                    // Entries are rewritten in place, so every pair starts at the new faction
                    // whatever A the stored record held.
                    foreach (RelEntry r in pairs)
                        r.A = name;
                    OwnPlannedRoot froot = WorldPlanner.Root(plan, rec.Str("id"), "world-plain", file, pack,
                        Group, FactionRecord(sids.Str("record"), name, rec.Str("parent"), pairs), written);
                    // The root goes under NoCaller, the name and record id go into World.Factions,
                    // and the manifest's "factions" array is created on first use and then
                    // appended to.
                    plan.World.NoCaller.Add(froot.Root);
                    plan.World.Factions.Add(new[] { name, rec.Str("id") });
                    var fac = plan.World.Manifest.Arr("factions");
                    if (fac == null) { fac = new List<object>(); plan.World.Manifest["factions"] = fac; }
                    fac.Add(name);
                    foreach (RelEntry r in pairs)
                        steps.Add(QuestHook.Relation(name, r.B, r.Value));
                }
                else   // relations
                {
                    // A missing "apply" counts as "both": "new" writes only the record, "current"
                    // only quest steps, and "both" does both. Any other value does neither.
                    string where = rec.Str("apply") ?? "both";
                    if (where == "new" || where == "both")
                    {
                        OwnPlannedRoot root = WorldPlanner.Root(plan, rec.Str("id"), "world-plain", file, pack,
                            Group, RelationsRecord(sids.Str("record"), pairs), written);
                        plan.World.NoCaller.Add(root.Root);
                    }
                    if (where == "current" || where == "both")
                        foreach (RelEntry r in pairs)
                            steps.Add(QuestHook.Relation(r.A, r.B, r.Value));
                }
                // Example: "current" with three pairs writes no record and adds one "rel" quest of
                // three steps, started after StartDelay (20 s). With "new" there are no steps and
                // no quest is added.
                if (steps.Count > 0)
                {
                    QuestHook.Add(plan, rec.Str("id"), "rel", sids.Str("quest"), StartDelay, steps, written);
                }
            }
        }

        /// <summary>One line for the record list.</summary>
        public static string Line(Project p, JObject rec, string lang)
        {
            // Faction lines show the label title and the parent's label. Relations lines show the
            // pair count and the localized name of the apply mode, which is "both" when unset.
            if (rec.Str("kind") == "faction")
                return string.Format(Strings.Get(lang, "fac.line"), WorldTitle.Of(rec, "label", lang),
                    FactionLabel(rec.Str("parent"), lang));
            return string.Format(Strings.Get(lang, "wrel.line"), RelOps.Pairs(rec).Count.ToString(Ci),
                Strings.Get(lang, "wrel.where." + (rec.Str("apply") ?? "both")));
        }

        /// <summary>The faction's label from the mod's own text under <c>wrel.f.{id}</c>, else the id
        /// split into words.</summary>
        public static string FactionLabel(string f, string lang)
        {
            // A lookup result equal to the key itself, or empty, counts as missing. For example, f
            // = "x_y" looks up "wrel.f.x_y" and falls back to SplitWords("x_y") if the key comes
            // back unchanged.
            string key = "wrel.f." + f;
            string picked = Strings.Get(lang, key);
            return picked != key && !string.IsNullOrEmpty(picked) ? picked : Present.Relations.SplitWords(f);
        }
    }
}
