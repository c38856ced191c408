using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World {
    // The shared half of the zone maker: reading and writing a zone, checking it,
    // and what already covers the place where it stands.
    public static class ZoneOps {
        // Sizes are in centimetres, edge to edge; the stored shape keeps half of it.
        public const double MinSizeCm = 300, MaxSizeCm = 30000, ExpertMaxCm = 60000;
        /// <summary>
        /// Psy spot limits are edge to edge like the others, so the stored psySize must lie between
        /// 150 and 1000.
        /// </summary>
        public const double MinPsyCm = 300, MaxPsyCm = 2000;
        public const double HalfZ = 3000;                         // fog and weather cover a slice of the world
        public const int Priority = 150;
        // The indoor post process a dry zone uses.
        public const string DryPost = "/Script/Stalker2.WeatherSelectionPostProcessData'/Game/_Stalker_2/light/BP/DataAssets/DA_PPVIndoorMainWV.DA_PPVIndoorMainWV'";
        public static readonly string[] Types = { "weather", "vanilla-weather", "fog", "dry", "psyspot", "psyarea" };
        public static readonly string[] Weathers = { "Clearly", "Cloudy", "Fogy", "Stormy", "LightRainy", "Rainy" };
        // Table SID prefix -> one display key for every table derived from it.
        public static readonly string[][] LikeTables = {
            new[] { "DeadValley", "deadvalley" }, new[] { "DeadForest", "deadforest" },
            new[] { "NoRain", "norain" }, new[] { "BurnForest_Mist", "burnmist" },
            new[] { "WasteWarehouse_NoClear", "noclear" }, new[] { "StormyForced", "stormy" },
        };
        public static readonly string[] NoEmissionTables = { "DeadValley", "NoRain", "StormyForced" };
        // Tables that belong to the story: DLC, main-quest and episode tables.
        public static bool IsStoryTable(string sid) {
            // A null SID is treated as empty and so is never a story table. The episode pattern is
            // case-sensitive: an upper-case E, two digits, then an underscore at the start.
            var s = sid ?? "";
            return s.StartsWith("DLC01_", StringComparison.OrdinalIgnoreCase)
                || s.IndexOf("_MQ", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(s, "^E[0-9]{2}_", RegexOptions.CultureInvariant);
        }
        // The display key of the table kind this one is derived from, or null for
        // story tables and anything not in the list.
        public static string LikeKey(string sid) {
            // The story check comes first, so a story table whose name starts with a listed prefix
            // still gets no key.
            if (sid == null || IsStoryTable(sid)) return null;
            foreach (var c in LikeTables) {
                // Prefixes are tested in list order and the first match wins.
                if (sid.StartsWith(c[0], StringComparison.OrdinalIgnoreCase)) return c[1];
            }
            return null;
        }
        // What a table is called when shown: the kind it was derived from, or its own name.
        public static string TableLabel(string sid, string lang) {
            var k = LikeKey(sid);
            return k == null ? sid : Strings.Get(lang, "zone.like." + k);
        }
        public static readonly string[] FogLevels = { "light", "thick", "verythick" };
        /// <summary>
        /// Indexed in step with FogLevels: light 0.01, thick 0.05, very thick 0.1.
        /// </summary>
        public static readonly double[] FogDensity = { 0.01, 0.05, 0.1 };
        public static readonly string[] PsyLevels = { "weak", "medium", "strong" };
        public static readonly string[] PsyEffects = {
            "PsyAnomalyIncreaseRegen", "PsyFieldIncreaseRegenStrong", "PsyFieldIncreaseRegenVeryStrong"
        };
        /// <summary>
        /// Indexed in step with PsyLevels.
        /// </summary>
        public static readonly double[] PsyRates = { 1.7, 10, 20 };   // percent per second
        public static readonly string[] AreaEffects = {
            "VolumePsyPointsAddPermanent_Player", "VolumePsyPointsAddPermanent_Player",
            "VolumePsyPointsAddPermanentRedForest_Player"
        };
        /// <summary>
        /// Indexed in step with PsyLevels. Weak and medium share one effect and rate, and Problem
        /// refuses a weak psy area.
        /// </summary>
        public static readonly double[] AreaRates = { 2.22, 2.22, 4.25 }; // percent per second
        public static bool NoEmission(string sid) {
            foreach (var p in NoEmissionTables) {
                // This is a prefix test, so every table derived from a listed one also counts.
                if (sid != null && sid.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// A new zone is a 4000 cm square weather zone, because the stored half size is 2000. The
        /// psy fields are filled in too, so switching type later finds valid values.
        /// </summary>
        public static JObject New(Project p, string type) {
            var rec = new JObject {
                ["id"] = p.ReserveRecordId(), ["kind"] = "zone", ["type"] = type ?? "weather"
            };
            WorldTitle.Set(rec, "title", "", "");
            var shape = new JObject { ["form"] = "square", ["r"] = "2000.0", ["halfZ"] = "3000.0" };
            rec["shape"] = shape;
            var slot = new JObject { ["slot"] = "Fogy", ["weight"] = 100L };
            rec["weather"] = new List<object> { slot };
            rec["instant"] = true;
            rec["fog"] = "thick";
            rec["psy"] = "medium";
            rec["psySize"] = "500.0";
            return rec;
        }

        // ------------------------- reading --------------------------------------

        public static string Type(JObject rec) { return rec.Str("type") ?? "weather"; }
        public static string Form(JObject rec) {
            var shape = rec.Obj("shape");
            return shape == null ? "square" : (shape.Str("form") ?? "square");
        }
        private static double D(JObject o, string k, double fallback) {
            double v;
            var s = o == null ? null : o.Str(k);
            // Invariant culture makes "2000.0" read the same under any locale. Missing or
            // unparsable text gives the fallback.
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v : fallback;
        }
        /// <summary>
        /// With no shape or no size, this falls back to 2000, the same half size New writes.
        /// </summary>
        public static double Size(JObject rec) { return D(rec.Obj("shape"), "r", MaxPsyCm); }
        /// <summary>
        /// Never below HalfZ, while a larger stored half height is kept as is.
        /// </summary>
        public static double HalfHeight(JObject rec) { return Math.Max(HalfZ, D(rec.Obj("shape"), "halfZ", HalfZ)); }
        public static double PsySize(JObject rec) { return D(rec, "psySize", 500); }
        /// <summary>
        /// A null or unknown value gives the fallback, and callers differ on it: NeedsVariant uses
        /// weak, the writers use medium.
        /// </summary>
        public static int Level(string[] list, string v, int fallback) {
            var i = Array.IndexOf(list, v);
            return i >= 0 ? i : fallback;
        }
        public static List<KeyValuePair<string, int>> Slots(JObject rec) {
            var items = new List<KeyValuePair<string, int>>();
            foreach (var it in rec.Arr("weather") ?? new List<object>()) {
                var o = it as JObject;
                // Entries without a slot name are dropped. A missing weight reads as 0, which
                // Problem rejects.
                if (o != null && o.Str("slot") != null) {
                    items.Add(new KeyValuePair<string, int>(o.Str("slot"), (int)o.Long("weight", 0)));
                }
            }
            return items;
        }
        public static void SetSlots(JObject rec, IList<KeyValuePair<string, int>> slots) {
            var list = new List<object>();
            foreach (var s in slots) {
                var o = new JObject(); o["slot"] = s.Key; o["weight"] = (long)s.Value; list.Add(o);
            }
            rec["weather"] = list;
        }
        public static void SetSize(JObject rec, string form, double r) {
            var shape = rec.Ensure("shape");
            // Any form other than "circle" is stored as a square.
            shape["form"] = form == "circle" ? "circle" : "square";
            shape["r"] = StashRecord.Canon(r);
            // Setting a size always resets the half height to HalfZ.
            shape["halfZ"] = StashRecord.Canon(HalfZ);
        }

        // ------------------------- problems -------------------------------------

        // One problem the editor can show, or null. The editor runs this as you edit,
        // and ZoneWriter runs it again at build time.
        public static string Problem(WorldData wd, JObject rec, bool expert) {
            var t = Type(rec);
            if (Array.IndexOf(Types, t) < 0) return "zone.type.bad";
            var bad = WorldTitle.Problem(rec, "title", false);
            if (bad != null) return bad;
            var wp = WPlace.Of(rec);
            if (wp == null || !wp.Complete) return "stash.point.bad";
            // Stored values are half sizes, so they are checked against half the limits. For a
            // normal zone that is 150 to 15000, or up to 30000 in expert mode.
            var minm = t == "psyspot" ? MinPsyCm : MinSizeCm;
            var maxm = t == "psyspot" ? MaxPsyCm : (expert ? ExpertMaxCm : MaxSizeCm);
            var r = t == "psyspot" ? PsySize(rec) : Size(rec);
            // The 0.01 margin applies only at the top, so a half size written at exactly the
            // maximum still passes.
            if (r < minm / 2 || r > maxm / 2 + 0.01) return "zone.size.bad";
            if (t == "weather") {
                var slots = Slots(rec);
                // One to three weathers, each weighted 1 to 100. Underground is accepted only in
                // expert mode.
                if (slots.Count == 0 || slots.Count > 3) return "zone.weather.pick";
                foreach (var s in slots) {
                    if ((Array.IndexOf(Weathers, s.Key) < 0 && !(expert && s.Key == "Underground"))
                        || s.Value < 1 || s.Value > 100) {
                        return "zone.weather.pick";
                    }
                }
            }
            // Without game data, only the presence of a table SID is checked.
            if (t == "vanilla-weather" && (rec.Str("volumeSid") == null || (wd != null
                && !wd.Weathers.Contains(rec.Str("volumeSid"))))) {
                return "zone.like.bad";
            }
            if (t == "fog" && Array.IndexOf(FogLevels, rec.Str("fog")) < 0) return "zone.fog.bad";
            if ((t == "psyspot" || t == "psyarea") && Array.IndexOf(PsyLevels, rec.Str("psy")) < 0) {
                return "zone.psy.bad";
            }
            if (t == "psyarea" && rec.Str("psy") == "weak") return "zone.psyarea.weak";
            // A point psy zone spawns the shipped PsyAnomaly or a variant of it, so the
            // game data must hold it.
            if (t == "psyspot" && wd != null && !wd.Anomalies.Contains("PsyAnomaly")) {
                return "zone.psy.missing";
            }
            return null;
        }

        /// <summary>
        /// Must run after each edit. Plan rejects a zone whose stored key no longer matches
        /// WorldRev.Without.
        /// </summary>
        public static void Commit(Project p, JObject rec) {
            var n = WorldRev.Number(p, rec, "zone");
            var key = WorldRev.Bump(rec, WorldRev.Without(rec));
            var sids = rec.Obj("sids");
            sids["spawn"] = WorldSids.Spawn(p.ModKey, rec.Str("id"), key, "zone");
            sids["guid"] = WorldSids.Guid(p.ModKey, rec.Str("id"), key, "zone");
            var t = Type(rec);
            if (t == "weather") {
                // The table SID carries the zone number and key, so a changed zone gets a fresh
                // table record.
                sids["table"] = WorldSids.Rec(p.Id, "W", n, key);
            } else {
                // Removed for other types so Plan writes no stale table.
                sids.Remove("table");
            }
            if (t == "psyspot" && NeedsVariant(rec)) {
                sids["anomaly"] = WorldSids.Rec(p.Id, "A", n, key);
            } else {
                sids.Remove("anomaly");
            }
        }
        public static bool NeedsVariant(JObject rec) {
            // A missing or unknown level counts as weak here. A weak spot of half size 300 (within
            // 0.5) uses the shipped anomaly as is.
            return Level(PsyLevels, rec.Str("psy"), 0) != 0
                || Math.Abs(PsySize(rec) - 300) > 0.5;
        }
        // Seconds the zone takes to fill the psy bar at the chosen strength.
        public static double RateSeconds(JObject rec) {
            var lv = Level(PsyLevels, rec.Str("psy"), 1);
            var perPct = Type(rec) == "psyarea" ? AreaRates[lv] : PsyRates[lv];
            // Medium spot: 100 / 10 = 10 s. Weak spot: 100 / 1.7 ≈ 58.8, which rounds to 59 s.
            // Strong area: 100 / 4.25 ≈ 23.5, which rounds to 24 s.
            return Math.Round(100 / perPct);
        }
        // ------------------------- coverage -------------------------------------

        // Whether a cfg position is inside a stored row's shape. Boxes are turned
        // by yaw; shapes 1 and 2 are round.
        public static bool Inside(SpawnRow v, double x, double y) {
            var dx = x - v.X;
            var dy = y - v.Y;
            // Sx and Sy are half extents. A round row uses the larger of the two as its radius.
            if (v.Shape == 1 || v.Shape == 2) return Math.Sqrt(dx * dx + dy * dy) <= Math.Max(v.Sx, v.Sy);
            // The point is turned back by the row's yaw into the box's own axes, so the half
            // extents can be compared directly.
            var a = -v.Yaw * Math.PI / 180;
            var lx = dx * Math.Cos(a) - dy * Math.Sin(a);
            var ly = dx * Math.Sin(a) + dy * Math.Cos(a);
            return Math.Abs(lx) <= v.Sx && Math.Abs(ly) <= v.Sy;
        }
        public static List<SpawnRow> Covering(SpawnPosIndex idx, double x, double y, Func<SpawnRow, bool> filter) {
            var r = new List<SpawnRow>();
            if (idx == null) return r;
            foreach (var v in idx.Rows) {
                if ((v.TypeName == "WeatherSelection" || v.TypeName == "FogVolume"
                        || v.TypeName == "Radiation" || v.TypeName == "QuestArea")
                    && (filter == null || filter(v)) && Inside(v, x, y)) {
                    r.Add(v);
                }
            }
            return r;
        }
        // The first shipped quest area, or weather selection of priority 99 or more,
        // that covers a point.
        public static string Protected(SpawnPosIndex idx, double x, double y) {
            foreach (var v in Covering(idx, x, y, null)) {
                // Quest areas and weather selections of priority 99 or more count as protected.
                // The row's extra name is returned when it has one, otherwise its type.
                if (v.TypeName == "QuestArea" || (v.TypeName == "WeatherSelection" && v.Prio >= 99)) {
                    return v.Extra ?? v.TypeName;
                }
            }
            return null;
        }
        // Shipped weather selections below priority 99 that contain a point.
        public static List<SpawnRow> InsideWeather(SpawnPosIndex idx, double x, double y) {
            return Covering(idx, x, y, v => v.TypeName == "WeatherSelection" && v.Prio < 99);
        }
    }
}
