/*
 * Turns each zone record of a project into patch nodes for the build plan. Plan checks every zone
 * again, then picks one builder by type: Weather, Fog, PsySpot or PsyArea. The box and cylinder
 * builders start from Volume's shared head. Where the type needs it, Plan also adds a new weather
 * table or psy anomaly variant as an extra root. Slot values the zone does not set come from the
 * game's base table through Literal, with built-in fallbacks, and Line builds the one-line report
 * text for a zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World {
    // One spawn per zone, plus a record where the kind needs one:
    //   weather         : a new weather table + a selection volume pointing at it
    //   vanilla-weather : a selection volume pointing at a shipped table
    //   dry             : a selection volume that hides the weather
    //   fog             : a fog volume
    //   psyspot         : the shipped psy anomaly, or a variant of it + a spawn of it
    //   psyarea         : a radiation volume carrying a psy effect
    public static class ZoneWriter {
        /// <summary>
        /// Prototype group names under which the new weather table and anomaly variant records are
        /// filed in the BaseGame tree.
        /// </summary>
        public const string TableGroup = "WeatherSelectionPrototypes";
        public const string AnomalyGroup = "AnomalyPrototypes";

        // The base table's value for a slot field, or the fallback when there is none.
        public static string Literal(Dictionary<string, Dictionary<string, string>> baseSlots,
            string slot, string field, string fallback) {
            Dictionary<string, string> f;
            string v;
            // Any missing step gives the fallback: a null base table, an unknown slot or an absent
            // field. For example, with no base data for Rainy's WeatherDurationMin the result is
            // "60.f".
            if (baseSlots == null || !baseSlots.TryGetValue(slot, out f) || !f.TryGetValue(field, out v)) {
                return fallback;
            }
            return v;
        }
        /// <summary>
        /// Builds a table with one child per WorldData.Slots entry, in that order. Picked slots not
        /// in that list are dropped, and a slot picked twice keeps its last weight.
        /// </summary>
        public static PatchNode Table(string sid, IList<KeyValuePair<string, int>> picked, WorldData wd) {
            var table = N.S(sid, N.L("SID", sid), N.L("Priority", "0"));
            var at = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var s in picked) at[s.Key] = s.Value;
            foreach (var slot in WorldData.Slots) {
                int w;
                var weighted = at.TryGetValue(slot, out w);
                // The two emission slots ignore the pick and copy every SlotFields value from the
                // base table, and EmissionDefault fills any gap.
                var vanilla = slot == "Emission" || slot == "CalmBeforeEmission";
                var node = N.S(slot);
                if (vanilla) {
                    foreach (var fld in WorldData.SlotFields) node.Kids.Add(N.L(fld, Literal(wd == null ? null : wd.BaseSlots, slot, fld, EmissionDefault(slot, fld))));
                } else {
                    // A picked slot gets its weight (70 becomes "70.f") and fixed durations of 600
                    // to 1200 with up to 10 repeats. Unpicked slots weigh "0.f" and keep base
                    // values for the rest.
                    node.Kids.Add(N.L("BlendWeight", (weighted ? w : 0).ToString(CultureInfo.InvariantCulture) + ".f"));
                    node.Kids.Add(N.L("BlendWeightIncrease", Literal(wd == null ? null : wd.BaseSlots, slot, "BlendWeightIncrease", "0.f")));
                    // Without base data, Underground falls back to 0 to 24 and no repeats, and
                    // other slots to 60 and one repeat.
                    node.Kids.Add(N.L("WeatherDurationMin", weighted ? "600.f" : Literal(wd == null ? null : wd.BaseSlots, slot, "WeatherDurationMin", slot == "Underground" ? "0.f" : "60.f")));
                    node.Kids.Add(N.L("WeatherDurationMax", weighted ? "1200.f" : Literal(wd == null ? null : wd.BaseSlots, slot, "WeatherDurationMax", slot == "Underground" ? "24.f" : "60.f")));
                    node.Kids.Add(N.L("MaximumRepeatAmount", weighted ? "10" : Literal(wd == null ? null : wd.BaseSlots, slot, "MaximumRepeatAmount", slot == "Underground" ? "0" : "1")));
                    node.Kids.Add(N.L("MaximumCooldownWeatherAmount", Literal(wd == null ? null : wd.BaseSlots, slot, "MaximumCooldownWeatherAmount", "0")));
                    node.Kids.Add(N.L("bAllowInDialogueTransition", Literal(wd == null ? null : wd.BaseSlots, slot, "bAllowInDialogueTransition", "true")));
                }
                table.Kids.Add(node);
            }
            return table;
        }
        /// <summary>
        /// Fallbacks for emission slots. Emission gets increase 100, a 300 second duration, one
        /// repeat and cooldown 18, while CalmBeforeEmission gets 120 seconds and zeros. Any other
        /// field, such as bAllowInDialogueTransition, gets "false".
        /// </summary>
        private static string EmissionDefault(string slot, string field) {
            var e = slot == "Emission";
            switch (field) {
                case "BlendWeight": return "0.f";
                case "BlendWeightIncrease": return e ? "100.f" : "0.f";
                case "WeatherDurationMin": return e ? "300.f" : "120.f";
                case "WeatherDurationMax": return e ? "300.f" : "120.f";
                case "MaximumRepeatAmount": return e ? "1" : "0";
                case "MaximumCooldownWeatherAmount": return e ? "18" : "0";
                default: return "false";
            }
        }

        // Everything a shaped spawn has in common.
        public static PatchNode Volume(JObject rec, string sid, string guid, string type,
            out double sx, out double sy, out double sz) {
            var wp = WPlace.Of(rec);
            var r = ZoneOps.Size(rec);
            // The stored half size becomes both horizontal extents, and the half height is never
            // below HalfZ, 3000.
            sx = r;
            sy = r;
            sz = ZoneOps.HalfHeight(rec);
            var round = ZoneOps.Form(rec) == "circle";
            // A cylinder looks the same at any turn, so only boxes pass on the place's yaw.
            var n = SpawnNode.Head(sid, guid, true, wp.X, wp.Y, wp.Z, round ? 0 : wp.Yaw, sx, sy, sz, true);
            n.Kids.Add(N.L("SpawnType", "ESpawnType::" + type));
            n.Kids.Add(N.L("TriggerShape", round ? "ETriggerShape::Cylinder" : "ETriggerShape::Box"));
            n.Kids.Add(N.L("SimplifiedOverlap", "false"));
            return n;
        }
        /// <summary>
        /// Selection volume pointing at volumeSid. The dry case also hides the weather visuals and
        /// adds the indoor post process DryPost.
        /// </summary>
        public static PatchNode Weather(JObject rec, string sid, string guid, string volumeSid, int priority, bool force, bool dry) {
            double sx, sy, sz;
            var n = Volume(rec, sid, guid, "WeatherSelection", out sx, out sy, out sz);
            n.Kids.Add(N.L("VolumeSID", volumeSid));
            n.Kids.Add(N.L("Priority", priority.ToString(CultureInfo.InvariantCulture)));
            n.Kids.Add(N.L("bForceWeather", force ? "true" : "false"));
            n.Kids.Add(N.L("bIgnoreWeatherTransitions", "false"));
            n.Kids.Add(N.L("DisableWeatherVisual", dry ? "true" : "false"));
            if (dry) n.Kids.Add(N.L("PostProcessConfig", ZoneOps.DryPost));
            return SpawnNode.End(n);
        }
        public static PatchNode Fog(JObject rec, string sid, string guid) {
            double sx, sy, sz;
            var n = Volume(rec, sid, guid, "FogVolume", out sx, out sy, out sz);
            // An unknown or missing fog level falls back to index 1, thick, with density 0.05. The
            // same density goes to both fog data sets.
            var d = ZoneOps.FogDensity[ZoneOps.Level(ZoneOps.FogLevels, rec.Str("fog"), 1)];
            n.Kids.Add(N.L("Priority", "200"));
            n.Kids.Add(N.L("FogDensity", N.F(d)));
            n.Kids.Add(N.L("FogDensitySecondFogData", N.F(d)));
            n.Kids.Add(N.L("NearFadeInDistance", "1.0"));
            n.Kids.Add(N.L("OverrideGlobalFogSettings", "true"));
            n.Kids.Add(N.L("FogParamsToUpdate", "3"));
            n.Kids.Add(N.L("LerpTime", "2.0"));
            return SpawnNode.End(n);
        }
        public static PatchNode PsySpot(JObject rec, string sid, string guid, string proto) {
            var wp = WPlace.Of(rec);
            // A point spawn with no yaw and unit scale. Its size comes from the spawned
            // prototype's Radius, which PsyVariant sets when a variant is used.
            var n = SpawnNode.Head(sid, guid, true, wp.X, wp.Y, wp.Z, 0, 1, 1, 1, true);
            n.Kids.Add(N.L("SpawnedPrototypeSID", proto));
            n.Kids.Add(N.L("ShouldTraceOnOverlap", "false"));
            n.Kids.Add(N.L("SpawnType", "ESpawnType::PsyAnomaly"));
            n.Kids.Add(N.S("CollisionSize", N.L("X", "0.0"), N.L("Y", "0.0"), N.L("Z", "0.0")));
            return SpawnNode.End(n);
        }
        // A copy of the shipped PsyAnomaly with its own radius and effect.
        public static PatchNode PsyVariant(string sid, double radius, string effect) {
            // Clones the PsyAnomaly entry of AnomalyPrototypes.cfg under the new SID. It overrides
            // Radius, rounded to 0.1 cm, and the first interaction effect.
            return N.Sk(sid, NewRecords.Braces("../AnomalyPrototypes.cfg", "PsyAnomaly"),
                N.L("SID", sid),
                N.L("Radius", N.F(Math.Round(radius, 1))),
                N.Sk("InteractionEffectPrototypeSIDs", "bskipref", N.L("[0]", effect)));
        }
        public static PatchNode PsyArea(JObject rec, string sid, string guid) {
            double sx, sy, sz;
            // Carries no radiation: every radiation value is zero, leaving the blur processor and
            // the psy effect.
            var n = Volume(rec, sid, guid, "Radiation", out sx, out sy, out sz);
            n.Kids.Add(N.L("GeigerTriggerOffset", "0.0"));
            n.Kids.Add(N.L("Radioactivity", "ERadiationPreset::Custom"));
            n.Kids.Add(N.L("RadioactivityValue", "0.0"));
            n.Kids.Add(N.L("RadiationPerSecondValue", "0.0"));
            n.Kids.Add(N.L("GeigerRadiationIntensity", "0.0"));
            n.Kids.Add(N.L("PostProcessRadiationIntensity", "1.0"));
            n.Kids.Add(N.L("PostEffectProcessorSID", "PSYBlurEffectProcessor"));
            // An unknown level falls back to 1. Weak and medium map to the same effect, and
            // Problem already rejects weak for this type.
            n.Kids.Add(N.S("EffectPrototypeSIDs", N.L("[0]", ZoneOps.AreaEffects[ZoneOps.Level(ZoneOps.PsyLevels, rec.Str("psy"), 1)])));
            return SpawnNode.End(n);
        }

        public static void Plan(RecordPlan plan, Project p, GameIndex gi, WorldData wd) {
            var file = SpawnNode.FilePath(p.ModKey);
            var zones = p.RecordsOf("zone");
            // The game spawn index is loaded only when there are zones, and it is handed to the
            // Refusal check below.
            var idx = zones.Count == 0 ? null : WorldSpawns.TryLoad(gi);
            foreach (var rec in zones) {
                var name = "«" + WorldTitle.Of(rec, "title", "en") + "» (" + rec.Str("id") + ")";
                // Build-time recheck with expert set, so sizes up to ExpertMaxCm and the
                // Underground slot pass here even if the editor limited them.
                var bad = ZoneOps.Problem(wd, rec, true);
                if (bad != null) throw new ZmsException("E21", "self-check zone: " + name + ": " + bad);
                if (ZoneCheck.Refusal(idx, rec) != null) throw new ZmsException("E51", name);
                var sids = rec.Obj("sids");
                // The SIDs come from ZoneOps.Commit. A missing spawn SID, or a stored key that no
                // longer equals WorldRev.Without of the record, means the zone changed since then,
                // so the build stops instead of writing stale codes.
                if (sids == null || sids.Str("spawn") == null || sids.Str("key") != WorldRev.Without(rec)) {
                    throw new ZmsException("E21", "self-check zone: " + name + ": codes are out of date; save the place again");
                }
                var sid = sids.Str("spawn");
                var guid = sids.Str("guid");
                var w = WorldPlanner.Written(plan, rec, sid);
                var t = ZoneOps.Type(rec);
                PatchNode node;
                if (t == "weather") {
                    // For weather, the new table is rooted first in its own file, and the volume
                    // then points at its SID.
                    WorldPlanner.Root(plan, rec.Str("id"), "world-plain",
                        NewRecords.NewFilePath("BaseGame", TableGroup, p.ModKey), "BaseGame", TableGroup,
                        Table(sids.Str("table"), ZoneOps.Slots(rec), wd), w);
                    node = Weather(rec, sid, guid, sids.Str("table"), ZoneOps.Priority, rec.Bool("instant", true), false);
                } else if (t == "vanilla-weather") {
                    node = Weather(rec, sid, guid, rec.Str("volumeSid"), ZoneOps.Priority, rec.Bool("instant", true), false);
                } else if (t == "dry") {
                    // Dry points at BaseWeatherHistory with priority -1 and never forces weather.
                    node = Weather(rec, sid, guid, "BaseWeatherHistory", -1, false, true);
                } else if (t == "fog") {
                    node = Fog(rec, sid, guid);
                } else if (t == "psyspot") {
                    var proto = "PsyAnomaly";
                    // Commit sets an anomaly SID only when NeedsVariant holds, meaning the level
                    // is above weak or the size is not 300. Otherwise the shipped PsyAnomaly is
                    // spawned as is. The effect level falls back to 0 here.
                    if (sids.Str("anomaly") != null) {
                        proto = sids.Str("anomaly");
                        WorldPlanner.Root(plan, rec.Str("id"), "world-clone",
                            NewRecords.NewFilePath("BaseGame", AnomalyGroup, p.ModKey), "BaseGame", AnomalyGroup,
                            PsyVariant(proto, ZoneOps.PsySize(rec), ZoneOps.PsyEffects[ZoneOps.Level(ZoneOps.PsyLevels, rec.Str("psy"), 0)]), w);
                    }
                    node = PsySpot(rec, sid, guid, proto);
                } else {
                    node = PsyArea(rec, sid, guid);
                }
                // Every zone ends with its spawn root, which is recorded in the world's NoCaller
                // set.
                var root = WorldPlanner.Root(plan, rec.Str("id"), "world-spawn", file, "BaseGame", "SpawnActorPrototypes", node, w);
                plan.World.NoCaller.Add(root.Root);
            }
        }

        // ------------------------- report lines ---------------------------------

        public static string Line(JObject rec, string lang) {
            // Builds "title · what" plus a size text, filled into the zone.line format.
            string what;
            var t = ZoneOps.Type(rec);
            if (t == "weather") {
                var names = new List<string>();
                // Slot names are looked up as zone.w. plus the lowercased slot, such as
                // zone.w.lightrainy.
                foreach (var s in ZoneOps.Slots(rec)) names.Add(Strings.Get(lang, "zone.w." + s.Key.ToLowerInvariant()));
                what = Strings.Get(lang, "zone.weather") + ": " + string.Join(", ", names.ToArray());
            } else if (t == "vanilla-weather") {
                what = Strings.Get(lang, "zone.weather.like") + " " + (rec.Str("volumeSid") == null
                    ? "?" : "«" + ZoneOps.TableLabel(rec.Str("volumeSid"), lang) + "»");
            } else if (t == "fog") {
                what = Strings.Get(lang, "zone.fog") + " · " + Strings.Get(lang, "zone.fog." + (rec.Str("fog") ?? "thick"));
            } else if (t == "dry") {
                what = Strings.Get(lang, "zone.dry");
            } else if (t == "psyspot") {
                what = Strings.Get(lang, "zone.psyspot") + " · " + Strings.Get(lang, "zone.psy." + (rec.Str("psy") ?? "medium"));
            } else {
                what = Strings.Get(lang, "zone.psyarea");
            }
            var size = t == "psyspot" ? ZoneOps.PsySize(rec) : ZoneOps.Size(rec);
            // The stored half size in cm becomes whole metres across. A size of 2000 gives
            // 2000*2/100 = 40, shown as "40 × 40" for a square, or as "40" plus the across label
            // for circles and point psy zones.
            var dim = Math.Round(size * 2 / 100).ToString(CultureInfo.InvariantCulture)
                + (ZoneOps.Form(rec) == "circle" || t == "psyspot"
                    ? " " + Strings.Get(lang, "zone.m.across")
                    : " × " + Math.Round(size * 2 / 100).ToString(CultureInfo.InvariantCulture) + " " + Strings.Get(lang, "zone.m"));
            return string.Format(Strings.Get(lang, "zone.line"),
                WorldTitle.Of(rec, "title", lang) + " · " + what, dim);
        }
    }
}
