/*
 * Routes each world record to its kind's operations by the record's "kind" string (guidepoint,
 * zone, relations, faction, scene, upgrade) for checks, commits, titles, summary lines and the
 * mechanism lists that gates test. Problem and EnsureGates apply the same gate order: a
 * switched-off record is skipped, a psyarea zone waits for its gate, and a mechanism from
 * Mechanisms that the gate view marks failed blocks the record. Revive reuses Commit, so a revived
 * record takes the same path as a freshly committed one. Kinds no switch knows fall through to the
 * "own.newer" key.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>Problems, commits, lines and staging for the five world kinds.</summary>
    public static class WorldOps
    {
        public const int MaxShared = 50;

        /// <summary>null when <paramref name="rec"/> can be built.</summary>
        public static string Problem(GameIndex gi, WorldData wd, Project p, JObject rec,
            Proof.GateView v, IList<string[]> otherCells)
        {
            // Checked before the off switch, so even a switched-off record reports missing world
            // data.
            if (wd == null) return "world.data.missing";
            if (SafeRemoval.IsOff(rec)) return null;            // nothing below runs for a switched-off record
            // A failed mechanism outranks every kind-specific problem, and its name is dropped
            // here; only the generic key is returned.
            string mech = FailedMechanism(rec, v);
            if (mech != null) return "world.gate.failed";
            switch (rec.Str("kind"))
            {
                case "guidepoint":
                    return GuideOps.Problem(gi, wd, p, rec);
                case "zone":
                    // A psyarea zone is reported as waiting before ZoneOps checks anything else
                    // about it.
                    if (ZoneOps.Type(rec) == "psyarea" && !Proof.WorldGates.PsyAreaOpen(v)) return "zone.psyarea.wait";
                    return ZoneOps.Problem(wd, rec, true);
                case "relations":
                case "faction":
                    return RelOps.Problem(wd, p, rec);
                case "scene":
                    return SceneOps.Problem(wd, p, rec);
                case "upgrade":
                    return UpgradeOps.Problem(gi, p, rec, otherCells);
            }
            // A kind this switch does not know reports "own.newer", the same key that Line and
            // KindKey give for unknown kinds.
            return "own.newer";
        }

        /// <summary>The second and later receipt calls pass the sids already taken in this receipt.</summary>
        public static void Commit(Project p, GameIndex gi, WorldData wd, WorldEnv env, JObject rec,
            Func<string, bool> factionTaken)
        { Commit(p, gi, wd, env, rec, factionTaken, null); }
        /// <summary>
        /// An unknown kind commits nothing. Only scenes use extraIds: they are added to the ids
        /// SceneOps.TakenIds finds, so ids the caller has already handed out are also treated as
        /// taken.
        /// </summary>
        public static void Commit(Project p, GameIndex gi, WorldData wd, WorldEnv env, JObject rec,
            Func<string, bool> factionTaken, IEnumerable<int> extraIds)
        {
            switch (rec.Str("kind"))
            {
                case "guidepoint": GuideOps.Commit(p, rec); break;
                case "zone": ZoneOps.Commit(p, rec); break;
                case "relations": case "faction": RelOps.Commit(p, rec, factionTaken); break;
                case "scene":
                {   HashSet<int> taken = SceneOps.TakenIds(wd, env, p);
                    if (extraIds != null) taken.UnionWith(extraIds);
                    SceneOps.Commit(p, rec, taken);
                    break;
                }
                case "upgrade": UpgradeOps.Commit(p, rec); break;
            }
        }

        /// <summary>Name first; record text for the open 3 and 4; the kind's name for the rest.</summary>
        public static string Title(GameIndex gi, Project p, JObject rec, string lang)
        {
            // Guidepoint, faction, relations and upgrade titles are returned from this switch
            // without reaching the title fallback below. Example: an upgrade with an empty name in
            // "en" falls back to its "uk" name; for any lang other than "uk" the other language is
            // "uk", and for "uk" it is "en".
            switch (rec.Str("kind"))
            {
                case "guidepoint": return GuideOps.DisplayName(gi, p, rec, lang);
                case "faction": return WorldTitle.Of(rec, "label", lang);
                case "relations": return Strings.Get(lang, "wrel.title");
                case "upgrade":
                {   string n = UpgradeOps.Text(rec, lang, "name");
                    if (n.Length > 0) return n;
                    return UpgradeOps.Text(rec, lang == "uk" ? "en" : "uk", "name");
                }
                default:
                {   string t = WorldTitle.Raw(rec, "title", lang);
                    if (t.Trim().Length > 0) return t;
                    break;
                }
            }
            // Reached only by zone, scene and unknown kinds whose title in lang is blank: the
            // other language's title is tried, then the kind's localized name through KindKey.
            string fallback = WorldTitle.Raw(rec, "title", lang == "uk" ? "en" : "uk");
            if (fallback.Trim().Length > 0) return fallback;
            return Strings.Get(lang, KindKey(rec.Str("kind")));
        }

        /// <summary>
        /// Maps a kind to its localized title key; unknown kinds get "own.newer", as Problem and
        /// Line do.
        /// </summary>
        public static string KindKey(string kind)
        {
            switch (kind)
            {
                case "guidepoint": return "guide.title";
                case "zone": return "zone.title";
                case "relations": return "wrel.title";
                case "faction": return "fac.title";
                case "scene": return "scene.title";
                case "upgrade": return "upg.title";
                default: return "own.newer";
            }
        }

        public static string Line(GameIndex gi, Project p, JObject rec, string lang)
        {
            // A switched-off record gets one generic off line built from its Title, whatever its
            // kind; the world data lookup below only runs for switched-on records.
            if (SafeRemoval.IsOff(rec)) return string.Format(Strings.Get(lang, "world.off.line"), Title(gi, p, rec, lang));
            WorldData wd = WorldData.Of(gi);
            switch (rec.Str("kind"))
            {
                case "guidepoint":
                    return GuideWriter.Line(gi, p, rec, wd, lang);
                case "zone":
                    return ZoneWriter.Line(rec, lang);
                case "relations":
                case "faction":
                    return RelationsWriter.Line(p, rec, lang);
                case "scene":
                    return SceneWriter.Line(rec, lang);
                case "upgrade":
                    return UpgradeWriter.Line(gi, p, rec, lang);
            }
            return Strings.Get(lang, "own.newer");
        }

        /// <summary>Records that leave state behind: the file cannot be put back, only discarded.</summary>
        public static bool LeavesState(JObject rec)
        {
            // Relations leave state unless apply is "new"; guidepoints, zones and unknown kinds
            // never do. This matches QuestDriven except for upgrades, which leave state without
            // being quest driven.
            switch (rec.Str("kind"))
            {
                case "faction":
                case "scene":
                case "upgrade":
                    return true;
                case "relations":
                    return rec.Str("apply") != "new";
                default:
                    return false;
            }
        }

        public static bool AnyState(Project p)
        {
            if (p == null) return false;
            // Stops at the first record that leaves state.
            foreach (JObject r in p.Records) if (LeavesState(r)) return true;
            return false;
        }

        public static int Count(Project p)
        {
            int n = 0;
            // A null project counts as zero; records whose kind WorldKinds.Is rejects are not
            // counted.
            foreach (JObject r in p == null ? new List<JObject>() : p.Records)
                if (WorldKinds.Is(r.Str("kind"))) n++;
            return n;
        }

        /// <summary>The mechanism names a record's build uses; used by QA and rule 7.</summary>
        public static List<string> Mechanisms(JObject rec)
        {
            // Keys are prefixed strings (newroot, newelement, newrow, spawn, quest, removal) that
            // FailedMechanism looks up in the gate view. Example: a relations record with apply
            // "current" lists only quest:ChangeRelationships, with "new" only
            // newroot:RelationPrototypes, and with any other value both.
            var m = new List<string>();
            switch (rec.Str("kind"))
            {
                case "guidepoint":
                    m.Add("newroot:FastTravelLocationPrototypes"); m.Add("newelement:FastTravelPrototypes.Locations");
                    m.Add("newelement:DialogPrototypes.NextDialogOptions"); break;
                case "zone":
                    switch (ZoneOps.Type(rec))
                    {
                        case "weather": m.Add("newroot:WeatherSelectionPrototypes"); m.Add("spawn:WeatherSelection"); break;
                        case "vanilla-weather": m.Add("spawn:WeatherSelection"); break;
                        case "fog": m.Add("spawn:FogVolume"); break;
                        case "dry": m.Add("spawn:WeatherSelection:dry"); break;
                        case "psyspot": m.Add("spawn:Anomaly:PsyAnomaly"); m.Add("newroot:AnomalyPrototypes"); break;
                        // Any zone type not listed above, psyarea included, lands here;
                        // FailedMechanism skips this entry, so these zones are held only by the
                        // psy-area gate check.
                        default: m.Add("spawn:Radiation:psy"); break;
                    }
                    // Every zone, whatever its type, also lists removal:world, which
                    // FailedMechanism never checks.
                    m.Add("removal:world"); break;
                case "relations":
                    if (rec.Str("apply") != "current") m.Add("newroot:RelationPrototypes");
                    if (rec.Str("apply") != "new") m.Add("quest:ChangeRelationships");
                    break;
                case "faction":
                    m.Add("newrow:Factions"); m.Add("newroot:RelationPrototypes"); m.Add("quest:ChangeRelationships"); break;
                case "scene":
                    m.Add("spawn:ContextualAction"); m.Add("spawn:Lair+Trigger+wake"); break;
                case "upgrade":
                    m.Add("newroot:UpgradePrototypes"); m.Add("newelement:NPCPrototypes.Upgrades"); m.Add("removal:upgrade"); break;
            }
            return m;
        }

        /// <summary>The records Revive resets to Planned: built answers reached one switch earlier.</summary>
        public static bool QuestDriven(JObject rec)
        {
            // The same set as LeavesState without upgrades, so Revive re-commits only faction,
            // scene and non-new relations records.
            switch (rec.Str("kind"))
            {
                case "faction":
                case "scene":
                    return true;
                case "relations":
                    return rec.Str("apply") != "new";
                default:
                    return false;
            }
        }

        /// <summary>Bumps the revive count of every switched-on quest-driven world record and commits it again;
        /// returns how many records were revived.</summary>
        public static int Revive(Project p, GameIndex gi, WorldData wd)
        {
            int n = 0;
            foreach (JObject r in p == null ? new List<JObject>() : p.Records)
            {
                // A record must be a world kind, switched on and quest driven to be revived.
                if (!WorldKinds.Is(r.Str("kind")) || SafeRemoval.IsOff(r) || !QuestDriven(r)) continue;
                // Example: a record with no "revive" field goes to 1; one holding 2 goes to 3.
                r["revive"] = r.Long("revive", 0) + 1;
                // Commit gets an empty WorldEnv and no extra ids; a faction name counts as taken
                // only when world data exists and already has that faction, so with a null wd no
                // name is taken.
                Commit(p, gi, wd, WorldEnv.Empty(), r, name => wd != null && wd.HasFaction(name));
                // The bumped, recommitted record is written back to the project.
                p.UpsertRecord(r);
                n++;
            }
            return n;
        }

        /// <summary>The first mechanism the verifier has failed for this record, or null.</summary>
        public static string FailedMechanism(JObject rec, Proof.GateView v)
        {
            foreach (string mech in Mechanisms(rec))
            {
                if (mech == "spawn:Radiation:psy") continue;     // a gate name, not a write key
                // Removal entries are never looked up in the gate view.
                if (mech.StartsWith("removal:", StringComparison.Ordinal)) continue;
                // The first failed entry in Mechanisms' order wins, so the order of the m.Add
                // calls decides which name is reported.
                if (Proof.WorldGates.State(v, mech) == Proof.MechState.Failed) return mech;
            }
            return null;
        }

        /// <summary>Build and receipt refuse while any world record uses a failed mechanism.</summary>
        public static void EnsureGates(Project p, Proof.GateView v)
        {
            // This check skips switched-off zones, and it throws E21 before any E36 below.
            foreach (JObject r in p.RecordsOf("zone"))
                if (!SafeRemoval.IsOff(r) && ZoneOps.Type(r) == "psyarea" && !Proof.WorldGates.PsyAreaOpen(v))
                    throw new ZmsException("E21", "zone.psyarea.wait: " + (r.Str("id") ?? "?"));
            // World records are checked in project order and the first failure throws, so one call
            // reports at most one record.
            foreach (JObject r in p.Records)
            {
                if (!WorldKinds.Is(r.Str("kind"))) continue;
                string mech = SafeRemoval.IsOff(r) ? null : FailedMechanism(r, v);   // switched off: nothing runs (19.7)
                if (mech != null) throw new ZmsException("E36", "world.gate.failed: " + (r.Str("id") ?? "?") + " (" + mech + ")");
            }
        }

        public static string Num(double v, string lang)
        {
            return NumFmt.Number(v, lang, 1);
        }
        /// <summary>
        /// A null record gives a null id.
        /// </summary>
        public static string Id(JObject rec) { return rec == null ? null : rec.Str("id"); }

        /// <summary>Centimeters shown as whole meters (every world distance is rounded to whole meters).</summary>
        public static string Meters(double cm, string lang)
        {
            // The result does not depend on lang. Math.Round rounds halves to even: 250 cm gives
            // "2" and 350 cm gives "4"; the invariant culture keeps the digits free of group
            // separators.
            return Math.Round(cm / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
