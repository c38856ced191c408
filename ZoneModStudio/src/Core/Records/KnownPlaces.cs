using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.Core.Records
{
    // A named place the game itself marks, read out of the game. The marker records give the kind and
    // the title key; a marker without its own position takes the position of a Marker spawn from the
    // spawn-positions index.
    public sealed class KnownPlace
    {
        public string Sid;
        public string TitleKey;     // a localisation key, or null when the marker is untitled
        public string Type;         // Location / Hub / Bed / Trader / Medic / Technician / Guide / PlayerStorage
        public double X, Y, Z;      // world centimetres
        // The place's own line for the language asked, looked up in the game's own text. If there is no
        // line, the technical mode shows the SID; otherwise nothing.
        public string Title(GameIndex gi, string lang, bool technical)
        {
            string line = TitleKey == null || gi == null ? null : gi.Loc(lang).Get(TitleKey);
            return string.IsNullOrEmpty(line) ? (technical ? Sid : null) : line;
        }
    }
    public static class KnownPlaces
    {
        // The marker kinds kept as places; any other MarkType is skipped.
        public static readonly string[] Types = {"Location", "Hub", "Bed", "Trader", "Medic", "Technician", "Guide", "PlayerStorage"};

        // A marker with its own non-zero WorldPosition keeps it; any other takes the position of the
        // first Marker spawn whose prototype is that marker.
        public static List<KnownPlace> Read(IEnumerable<byte[]> markerBins, SpawnPosIndex spawns)
        {
            var result = new List<KnownPlace>();
            // Case-insensitive. A later unplaced marker with the same SID replaces an earlier one.
            var byProto = new Dictionary<string, KnownPlace>(StringComparer.OrdinalIgnoreCase);
            foreach (var bin in markerBins)
            {
                if (bin == null)
                {
                    continue;
                }
                var cfg = CfgBin.Parse(bin, "MarkerPrototypes");
                for (int i = 0; i < cfg.RootCount; i++)
                {
                    var r = cfg.ReadRoot(i);
                    string mark = LootCategory.Short(r.Leaf("MarkType"));
                    if (Array.IndexOf(Types, mark) < 0)
                    {
                        continue;
                    }
                    // Falls back to the node's own name when there is no SID leaf.
                    string sid = r.Leaf("SID") ?? r.Name;
                    string title = r.Leaf("Title");
                    // A Title of "Empty" counts as untitled.
                    var place = new KnownPlace { Sid = sid, Type = mark, TitleKey = string.IsNullOrEmpty(title) || title == "Empty" ? null : title };
                    var wp = r.Child("WorldPosition");
                    double x = 0, y = 0, z = 0;
                    // Only X and Y decide whether the marker has a position. Z is optional, and a
                    // missing or unparseable Z is 0.
                    bool located = wp != null && double.TryParse(wp.Leaf("X") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(wp.Leaf("Y") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                    if (wp != null)
                    {
                        double.TryParse(wp.Leaf("Z") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                    }
                    // (0,0) counts as no position, so such a marker falls back to a Marker spawn.
                    if (located && (x != 0 || y != 0))
                    {
                        place.X = x;
                        place.Y = y;
                        place.Z = z;
                        result.Add(place);
                        continue;
                    }
                    byProto[sid] = place;
                }
            }
            if (spawns != null)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var spawn in spawns.Rows)
                {
                    if (spawn.TypeName != "Marker")
                    {
                        continue;
                    }
                    // Only the first Marker spawn of each prototype places it, and a marker with
                    // no such spawn is dropped. Spawn-placed places follow all self-placed ones,
                    // in spawn order.
                    if (byProto.TryGetValue(spawn.Proto, out var found) && seen.Add(spawn.Proto))
                    {
                        result.Add(new KnownPlace { Sid = found.Sid, Type = found.Type, TitleKey = found.TitleKey, X = spawn.X, Y = spawn.Y, Z = spawn.Z });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// An empty list gives null, with dist left at double.MaxValue.
        /// </summary>
        public static KnownPlace Nearest(IList<KnownPlace> places, double x, double y, out double dist)
        {
            KnownPlace best = null;
            dist = double.MaxValue;
            foreach (var p in places)
            {
                double dx = p.X - x, dy = p.Y - y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < dist)
                {
                    dist = d;
                    best = p;
                }
            }
            return best;
        }

        // The compass direction from (fromX,fromY) to (toX,toY) in world coordinates (north is -Y).
        public static string Direction(double fromX, double fromY, double toX, double toY)
        {
            // Y is negated so that north, which is -Y, comes out as a positive angle.
            double dx = toX - fromX, dy = -(toY - fromY);
            // Within 1 cm on both axes, the points count as the same.
            if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1)
            {
                return "here";
            }
            double angle = Math.Atan2(dy, dx) * 180 / Math.PI;    // 0 = east, 90 = north
            string[] names = {"e", "ne", "n", "nw", "w", "sw", "s", "se"};
            // e.g. -30° gives 330, 330/45 = 7.33, which rounds to 7 and gives "se"; 350° gives
            // 7.78, which rounds to 8, and % 8 wraps it back to "e".
            int index = (int)Math.Round(((angle % 360) + 360) % 360 / 45) % 8;
            return names[index];
        }
    }
}
