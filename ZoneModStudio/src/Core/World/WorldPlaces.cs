/*
 * Finds heights and nearby spawns around an x, y point in a SpawnPosIndex, all in centimeters.
 * Ground, Seat and Near do the searches; Arrival, ArrivalHint and Volume turn their hits into
 * HeightResults tagged with a rule name, and Arrival and ArrivalHint raise the found Z by LiftCm.
 * Near is the shared radius scan that Hazards, NavSupport and HostileLairs filter. With a null
 * index every lookup gives null, an empty list or zero.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>The height rules a1, a4 and v use, as one answer for seats and arrivals.</summary>
    public static class WorldPlaces
    {
        public const double NearCm = 800;              // Seat and Volume
        public const double ArrivalRadiusCm = 3000;    // Arrival and ArrivalHint
        public const double LiftCm = 100;
        /// <summary>
        /// NavSupport's radius, 40 m.
        /// </summary>
        public const double NavRadiusCm = 4000;
        /// <summary>
        /// HostileLairs' radius, 200 m.
        /// </summary>
        public const double HostileCm = 20000;
        public const double AnomalyRefuseCm = 2000;
        public const double AnomalyCautionCm = 6000;
        public const double HazardCm = 3000;

        /// <summary>
        /// Exact pose names IsGroundCa accepts; CA_sit_ground also admits any proto that starts
        /// with it.
        /// </summary>
        public static readonly string[] GroundCas = { "CA_stand", "CA_sit_ground", "CA_lie_ground" };

        /// <summary>A ground pose: standing, sitting or lying on the ground, sitting variants included.</summary>
        public static bool IsGroundCa(SpawnRow r)
        {
            if (r.TypeName != "ContextualAction") return false;
            foreach (string ca in GroundCas)
                if (r.Proto == ca || ca == "CA_sit_ground" && r.Proto.StartsWith("CA_sit_ground", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>A human pose, which ends with the owner leaving the seat; watching and aiming hold nobody.</summary>
        public static bool IsHumanCa(SpawnRow r)
        {
            if (r.TypeName != "ContextualAction" || !r.Proto.StartsWith("CA_", StringComparison.Ordinal)) return false;
            // The fourth character decides: "CA_sit" has a lowercase 's' and counts, "CA_Xyz" does
            // not, and a proto of exactly "CA_" tests 'X' and is rejected.
            return char.IsLower(r.Proto.Length > 3 ? r.Proto[3] : 'X');
        }

        public static HeightResult Ground(SpawnPosIndex idx, double x, double y, double radius)
        {
            if (idx == null) return null;
            double d;
            SpawnRow r = idx.Nearest(x, y, row => Array.IndexOf(SpawnPosIndex.GroundTypes, row.TypeName) >= 0, out d);
            // A nearest hit beyond the radius counts as none.
            if (r == null || d > radius) return null;
            return new HeightResult { Rule = "near", Z = r.Z, Distance = d, Row = r };
        }

        /// <summary>Rule a1 at 800; 6 is rule a1 at 3000 measured farther than 800.</summary>
        public static HeightResult Arrival(SpawnPosIndex idx, double x, double y)
        {
            HeightResult h = Ground(idx, x, y, NearCm);
            // Example: ground at Z 1200 found 500 away gives an a1 result at Z 1300.
            return h == null ? null : new HeightResult { Rule = "a1", Z = h.Z + LiftCm, Distance = h.Distance, Row = h.Row };
        }

        public static HeightResult ArrivalHint(SpawnPosIndex idx, double x, double y)
        {
            HeightResult h = Ground(idx, x, y, ArrivalRadiusCm);
            // Hits within 800 are left to Arrival, so the hint covers only the ring beyond 800 out
            // to 3000; ground 500 away gives null here.
            if (h == null || h.Distance <= NearCm) return null;
            return new HeightResult { Rule = "a1far", Z = h.Z + LiftCm, Distance = h.Distance, Row = h.Row };
        }

        /// <summary>The nearest ground action within 800.</summary>
        public static HeightResult Seat(SpawnPosIndex idx, double x, double y)
        {
            if (idx == null) return null;
            double d;
            SpawnRow r = idx.Nearest(x, y, row => IsGroundCa(row), out d);
            if (r == null || d > NearCm) return null;
            return new HeightResult { Rule = "ca", Z = r.Z, Distance = d, Row = r };
        }

        public static HeightResult Volume(SpawnPosIndex idx, double x, double y)
        {
            // A ground row within 800 wins; a ground pose is tried only when none is found, and
            // either Z is used without lift.
            HeightResult h = Ground(idx, x, y, NearCm) ?? Seat(idx, x, y);
            return h == null ? null : new HeightResult { Rule = "v", Z = h.Z, Distance = h.Distance, Row = h.Row };
        }

        /// <summary>Pairs within radius, nearest first.</summary>
        public static List<KeyValuePair<double, SpawnRow>> Near(SpawnPosIndex idx, double x, double y,
            double radius, Func<SpawnRow, bool> filter)
        {
            var out_ = new List<KeyValuePair<double, SpawnRow>>();
            if (idx == null) return out_;
            // A linear scan over every row, unlike Ground and Seat, which ask idx.Nearest for one
            // row.
            foreach (SpawnRow r in idx.Rows)
            {
                if (filter != null && !filter(r)) continue;
                double d = SpawnPosIndex.Dist(r, x, y);
                // The radius is inclusive: a row exactly at the radius is kept.
                if (d <= radius) out_.Add(new KeyValuePair<double, SpawnRow>(d, r));
            }
            // Sorted by distance only; List.Sort is not stable, so rows at equal distance may come
            // out in any order.
            out_.Sort((a, b) => a.Key.CompareTo(b.Key));
            return out_;
        }

        /// <summary>Anomalies and active respawning lairs.</summary>
        public static List<KeyValuePair<double, SpawnRow>> Hazards(SpawnPosIndex idx, double x, double y, double radius)
        {
            // Anomalies count whatever their state; lairs only while Active.
            return Near(idx, x, y, radius, r => r.TypeName == "Anomaly" || (r.TypeName == "LairSpawner" && r.Active));
        }

        /// <summary>Sites with navigation support: human actions and items inside 4000.</summary>
        public static int NavSupport(SpawnPosIndex idx, double x, double y)
        {
            return Near(idx, x, y, NavRadiusCm, r => IsHumanCa(r) || r.TypeName == "Item"
                || r.TypeName == "PackOfItems" || r.TypeName == "ItemContainer").Count;
        }

        /// <summary>Active lairs whose faction is at or below -800 toward the player.</summary>
        public static List<KeyValuePair<double, SpawnRow>> HostileLairs(SpawnPosIndex idx, WorldData wd,
            string faction, double x, double y)
        {
            // A lair counts when Effective(faction, r.Extra) is -800 or lower. Lairs without Extra
            // match nothing, and a null wd or faction gives an empty list.
            return Near(idx, x, y, HostileCm, r => r.TypeName == "LairSpawner" && r.Active && r.Extra != null
                && wd != null && faction != null && !(wd.Effective(faction, r.Extra) > -800));
        }
    }
}
