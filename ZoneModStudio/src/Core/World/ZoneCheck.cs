using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The place notes and the one place refusal of a weather zone: a zone that changes the weather may
    /// not be placed in a protected place (E51). Read-only over the spawn index and the saved zones.
    /// </summary>
    public static class ZoneCheck
    {
        /// <summary>
        /// Any type but "dry", including none, counts as changing the weather.
        /// </summary>
        public static bool ChangesWeather(JObject rec) { return ZoneOps.Type(rec) != "dry"; }

        public static string Refusal(SpawnPosIndex idx, JObject rec)
        {
            WPlace at = WPlace.Of(rec);
            // Without a complete place or a spawn index, there is never a refusal.
            if (at == null || !at.Complete || idx == null) return null;
            if (!ChangesWeather(rec)) return null;
            // This returns a text key for the caller to look up, not the text itself.
            if (ZoneOps.Protected(idx, at.X, at.Y) != null) return "err.E51.title";
            return null;
        }

        public static List<WorldNote> Notes(SpawnPosIndex idx, Project p, JObject rec)
        {
            List<WorldNote> notes = new List<WorldNote>();
            WPlace at = WPlace.Of(rec);
            // A record with no complete place gets no notes at all, not even the ok note.
            if (at == null || !at.Complete) return notes;

            if (idx != null)
            {
                // the protected place and its consequence are one note, because one means the other
                if (ZoneOps.Protected(idx, at.X, at.Y) != null && ChangesWeather(rec))
                    notes.Add(WorldNote.Of("zone.protected", "bad"));
                else notes.Add(WorldNote.Of("zone.ok.story", "good"));
                // the weather the game already sets at this place
                foreach (SpawnRow w in ZoneOps.InsideWeather(idx, at.X, at.Y))
                {
                    // Only the first weather row is looked at: a negative priority or a dry row
                    // means indoors.
                    if (w.Prio < 0f || w.Dry) { notes.Add(WorldNote.Of("zone.indoor", "caution")); break; }
                    if (!ChangesWeather(rec)) break;  // a dry zone changes nothing there
                    notes.Add(WorldNote.Of("zone.inside", "caution", w.Extra ?? "?"));
                    break;
                }
            }

            // Without a project there are no saved zones to compare against.
            foreach (JObject o in p == null ? new List<JObject>() : p.RecordsOf("zone"))
            {
                // The record itself, matched by id, and zones of another type are never overlaps.
                if (o.Str("id") == rec.Str("id") || ZoneOps.Type(o) != ZoneOps.Type(rec)) continue;
                WPlace op = WPlace.Of(o);
                if (op == null || !op.Complete) continue;
                // Two circles overlap when the centres are closer than the sum of the sizes. Sizes
                // 500 and 300 with centres 700 apart overlap. Only the first overlap is noted.
                if (Math.Sqrt(Math.Pow(op.X - at.X, 2) + Math.Pow(op.Y - at.Y, 2)) < ZoneOps.Size(o) + ZoneOps.Size(rec))
                { notes.Add(WorldNote.Of("zone.overlap", "caution", WorldTitle.Of(o, "title", Strings.Lang))); break; }
            }

            string type = ZoneOps.Type(rec);
            if (type == "vanilla-weather" && ZoneOps.NoEmission(rec.Str("volumeSid")))
                notes.Add(WorldNote.Of("zone.like.noemission", "caution"));

            // the notes of what the zone is made of
            if (type == "weather" || type == "vanilla-weather") notes.Add(WorldNote.Of("zone.sky", "info"));
            if (type == "fog") notes.Add(WorldNote.Of("zone.fog.nocolour", "info"));
            if (type == "psyspot" || type == "psyarea")
            {
                notes.Add(WorldNote.Of("zone.psy.rate", "info", ZoneOps.RateSeconds(rec).ToString(CultureInfo.InvariantCulture)));
                notes.Add(WorldNote.Of("zone.psy.save", "caution"));
            }
            return notes;
        }
    }
}
