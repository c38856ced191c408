using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>The world records' side of export/receive, kept outside WorldOps.</summary>
    public static class WorldShare
    {
        /// <summary>A sent record never carries the sender's sids: the receiver's build decides them.</summary>
        public static void Strip(JObject c)
        {
            // Records of other kinds pass through untouched.
            if (!WorldKinds.Is(c.Str("kind"))) return;
            c.Remove("sids");
            c.Remove("retired");
            c.Remove("built");                     // the built copy never rides state (19.7)
            c.Remove("off");
        }

        /// <summary>A Project with no path and no history, the receive preview's diagnostic.</summary>
        public static Project Scratch(IEnumerable<JObject> records)
        {
            Project p = Project.Create("WorldShareCheck", "", "", "");
            // Each record goes through a compact/parse round trip, so the scratch project holds
            // new objects and checks never change the caller's records.
            foreach (JObject r in records) p.UpsertRecord((JObject)Json.Parse(Json.Compact(r)));
            return p;
        }

        /// <summary>The export/receive refusal for a world record, both components.</summary>
        public static string Refusal(JObject raw, GameIndex gi, Project scratch)
        {
            WorldData wd = WorldData.Of(gi);
            if (wd == null) return "world.data.missing";
            // Checks run on a parsed copy, never on raw.
            var own = (JObject)Json.Parse(Json.Compact(raw));
            // A faction whose name the game already has is refused outright.
            if (own.Str("kind") == "faction" && own.Str("name") != null && wd.HasFaction(own.Str("name"))) return "err.E47.title";
            if (own.Str("kind") == "upgrade" && own.Str("sid") != null && !WorldSids.RecRx.IsMatch(own.Str("sid"))) return "sid";
            // WorldSpawns is asked only when Problem finds nothing.
            return WorldOps.Problem(gi, wd, scratch, own, gi == null ? null : gi.GateView, null)
                ?? WorldSpawns.Refusal(WorldSpawns.TryLoad(gi), own);
        }

        /// <summary>"own.sid.taken" naming the holder when a received record's sid is taken locally.</summary>
        public static string Clash(JObject raw, SidUniverse u, out SidHolder who)
        {
            who = null;
            if (u == null) return null;
            // A faction clashes by name, an upgrade by sid; who stays null when nothing clashes.
            if (raw.Str("kind") == "faction" && raw.Str("name") != null && u.Factions.TryGetValue(raw.Str("name"), out who)) return "own.sid.taken";
            if (raw.Str("kind") == "upgrade" && raw.Str("sid") != null)
            {
                who = u.Find("UpgradePrototypes", raw.Str("sid"));
                if (who != null) return "own.sid.taken";
            }
            return null;
        }

        /// <summary>A received world record is built from a clean Planned copy.</summary>
        public static void Receive(Project p, GameIndex gi, JObject raw)
        {
            // raw is changed in place; only sids and retired are removed here, while Strip also
            // drops built and off.
            raw.Remove("sids");
            raw.Remove("retired");
            WorldData wd = WorldData.Of(gi);
            WorldOps.Commit(p, gi, wd, null, raw, n => wd != null && wd.HasFaction(n));
        }
    }
}
