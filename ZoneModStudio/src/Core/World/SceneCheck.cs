/*
 * Checks where a scene record (a prop or trigger spot) and a guide record stand, using the spawn
 * index around the record's place. Each method reads the place through WPlace.Of and searches
 * nearby spawn rows by centimetre radius. The results are a refusal text key or a list of
 * WorldNote values whose distances are rounded to whole metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The prop and trigger-spot placement notes and refusal. A note that names a distance gives it in
    /// metres.
    /// </summary>
    public static class SceneCheck
    {
        // how far a spot may sit above or below the ground under it
        public const double RoofCm = 150;

        /// <summary>
        /// Null means the spot may stand. That includes a missing index or an incomplete place, so
        /// a refusal needs both a full place and an index.
        /// </summary>
        public static string Refusal(SpawnPosIndex idx, JObject rec)
        {
            WPlace at = WPlace.Of(rec);
            if (at == null || !at.Complete || idx == null) return null;
            if (WorldPlaces.Near(idx, at.X, at.Y, 20 * 100.0, r => r.TypeName == "Anomaly").Count > 0)
                return "err.E50.title";
            // a spot above or below the ground would sit where nothing walks
            HeightResult floor = WorldPlaces.Seat(idx, at.X, at.Y);
            // With no ground found under the spot, the height test is skipped. Otherwise, for
            // example, ground at Z 1000 and a spot at Z 1200 differ by 200, which is over RoofCm,
            // so the spot is refused.
            if (floor != null && Math.Abs(floor.Z - at.Z) > RoofCm) return "err.E50.title";
            return null;
        }

        public static List<WorldNote> Notes(SpawnPosIndex idx, WorldData wd, Project p, JObject rec)
        {
            List<WorldNote> notes = new List<WorldNote>();
            WPlace at = WPlace.Of(rec);
            if (at == null || !at.Complete) return notes;
            if (idx != null)
            {
                // Ground counts as firm only with nav support of 3 or more and a ground height
                // found. Otherwise a caution note is shown instead.
                bool firm = WorldPlaces.NavSupport(idx, at.X, at.Y) >= 3 && WorldPlaces.Seat(idx, at.X, at.Y) != null;
                notes.Add(firm ? WorldNote.Of("scene.ok.ground", "good") : WorldNote.Of("scene.nav.unsure", "caution"));
                // With no faction on the record, no hostile-lair note can appear, though the
                // search still runs.
                string side = SceneOps.Faction(rec);
                foreach (var h in WorldPlaces.Near(idx, at.X, at.Y, 200 * 100.0,
                    r => r.TypeName == "LairSpawner" && r.Active && r.Extra != null))
                    if (side != null && WorldRel.Effective(wd, p, side, h.Value.Extra) <= -800)
                    {
                        // Only the first matching lair the search returns is reported. For
                        // example, a distance of 4560 cm becomes 46 m.
                        notes.Add(WorldNote.Of("scene.hostile", "caution",
                            RelationsWriter.FactionLabel(h.Value.Extra, Strings.Lang),
                            Math.Round(h.Key / 100).ToString(CultureInfo.InvariantCulture)));
                        break;
                    }
                // The first anomaly row within 60 m sets the tone: "bad" at 20 m or closer, else
                // "caution".
                var near = WorldPlaces.Near(idx, at.X, at.Y, 60 * 100.0, r => r.TypeName == "Anomaly");
                if (near.Count > 0)
                    notes.Add(WorldNote.Of("scene.anomaly", near[0].Key <= 20 * 100.0 ? "bad" : "caution",
                        Math.Round(near[0].Key / 100).ToString(CultureInfo.InvariantCulture)));
            }
            // These two notes close every list that has a complete place, even without an index.
            notes.Add(WorldNote.Of("scene.know", "info"));
            notes.Add(WorldNote.Of("scene.save", "caution"));
            return notes;
        }
    }

    /// <summary>
    /// The guide check notes: hazard nearby and a story place.
    /// </summary>
    public static class GuideCheckNotes
    {
        public static List<WorldNote> Notes(SpawnPosIndex idx, JObject rec)
        {
            List<WorldNote> notes = new List<WorldNote>();
            WPlace at = WPlace.Of(rec);
            if (at == null || !at.Complete || idx == null) return notes;
            List<string> hazard = new List<string>();
            foreach (var h in WorldPlaces.Hazards(idx, at.X, at.Y, 30 * 100.0))
            {
                string what = h.Value.TypeName == "Anomaly" ? Core.Text.Strings.Get("world.hazard.anomaly")
                    : string.Format(Core.Text.Strings.Get("world.hazard.lair"), RelationsWriter.FactionLabel(h.Value.Extra, Core.Text.Strings.Lang));
                what += " (≈ " + Math.Round(h.Key / 100).ToString(CultureInfo.InvariantCulture) + " " + Core.Text.Strings.Get("zone.m") + ")";
                // Identical texts are listed once, so two anomalies both about 12 m away give one
                // entry.
                if (!hazard.Contains(what)) hazard.Add(what);
            }
            if (hazard.Count > 0) notes.Add(WorldNote.Of("guide.hazard", "caution", string.Join(", ", hazard.ToArray())));
            // Only the first quest area row within 30 m gives its distance.
            var story = WorldPlaces.Near(idx, at.X, at.Y, 30 * 100.0, r => r.TypeName == "QuestArea");
            if (story.Count > 0)
                notes.Add(WorldNote.Of("guide.story", "caution", Math.Round(story[0].Key / 100).ToString(CultureInfo.InvariantCulture)));
            notes.Add(WorldNote.Of("guide.exact", "info"));
            return notes;
        }
    }
}
