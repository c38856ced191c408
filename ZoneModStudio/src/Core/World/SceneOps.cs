/*
 * Creates, checks, lays out and commits scene records held as JObject trees. New builds a default
 * record, Problem returns the first failing check as a message key (or null), and Layout turns the
 * record's place, preset and seat count into positioned SeatSpot entries. Commit numbers and
 * revisions the record, snapshots the old content into "retired" when it changed, and rewrites the
 * derived ids under "sids". TakenIds and ProjectIds gather prop ids already in use, so that FreeId
 * can hand out unused ones from the IdMin..IdMax pool during Commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    public static class SceneOps
    {
        /// <summary>
        /// Order matters: Presets[0] (campfire) and Presets[1] (rest) and Extras[0]/Extras[1] are
        /// compared by index in Problem, Layout and PropCount.
        /// </summary>
        public static readonly string[] Presets = new string[] { "campfire", "rest", "exercise" };
        public static readonly string[] Extras = new string[] { "watcher", "guard" };

        /// <summary>
        /// Holds four entries, the same number PropCount returns for a campfire scene.
        /// </summary>
        public static readonly string[] PropMeshes = new string[] {
            "StaticMesh'/Game/_Stalker_2/props/village/exterior/SM_vil_fire_death_01.SM_vil_fire_death_01'",
            "StaticMesh'/Game/_Stalker_2/props/environment/wood/SM_env_wood_campfire_01_a.SM_env_wood_campfire_01_a'",
            "StaticMesh'/Game/_Stalker_2/props/environment/wood/SM_env_wood_campfire_01_b.SM_env_wood_campfire_01_b'",
            "StaticMesh'/Game/_Stalker_2/props/environment/wood/SM_env_wood_campfire_01_c.SM_env_wood_campfire_01_c'" };

        /// <summary>
        /// Problem rejects a project once more than this many scene records exist, so nine fails
        /// and eight passes.
        /// </summary>
        public const int MaxScenes = 8;
        /// <summary>
        /// Caps both the group count and, for campfire, seats plus extras.
        /// </summary>
        public const int MaxPeople = 6;
        public const double Ring = 135;
        public const double Arc = 200;
        /// <summary>
        /// Inclusive pool of 1000 prop ids that FreeId scans from the low end.
        /// </summary>
        public const int IdMin = 2400;
        public const int IdMax = 3399;
        public const string Pot = "M_MetallUtensils_40_Pot";
        public const string PotMesh =
            "StaticMesh'/Game/_Stalker_2/props/general/dishes/SM_gen_mugs_metal_1_4.SM_gen_mugs_metal_1_4'";

        /// <summary>
        /// Defaults fit the campfire rules: 4 seats lies in 3..5, and 4 seats plus both extras
        /// makes 6, which does not exceed MaxPeople.
        /// </summary>
        public static JObject New(Project p)
        {
            JObject r = new JObject();
            r["id"] = p.ReserveRecordId();
            r["kind"] = "scene";
            WorldTitle.Set(r, "title", "", "");
            r["preset"] = Presets[0];
            r["seats"] = 4L;
            r["extras"] = new List<object> { Extras[0], Extras[1] };
            JObject who = new JObject();
            who["faction"] = "Neutrals";
            who["count"] = 4L;
            r["who"] = who;
            r["props"] = true;
            r["retired"] = new List<object>();
            return r;
        }

        /// <summary>
        /// A missing preset falls back to campfire, but an unknown string is returned as it is and
        /// Problem reports it.
        /// </summary>
        public static string Preset(JObject rec) { return rec.Str("preset") ?? Presets[0]; }
        public static int Seats(JObject rec) { return (int)rec.Long("seats", 4); }

        /// <summary>
        /// Keeps only known extra names, in record order, dropping non-strings and duplicates, so a
        /// repeated "guard" is counted once.
        /// </summary>
        public static List<string> ExtrasOf(JObject rec)
        {
            List<string> o = new List<string>();
            foreach (object e in rec.Arr("extras") ?? new List<object>())
            {
                string s = e as string;
                if (s != null && Array.IndexOf(Extras, s) >= 0 && !o.Contains(s)) o.Add(s);
            }
            return o;
        }

        public static string Faction(JObject rec)
        {
            JObject who = rec.Obj("who");
            return who == null ? null : who.Str("faction");
        }

        /// <summary>
        /// A missing "who" gives 0, which Problem rejects as below one person.
        /// </summary>
        public static int Count(JObject rec)
        {
            JObject who = rec.Obj("who");
            return who == null ? 0 : (int)who.Long("count", 0);
        }

        /// <summary>
        /// Anything that is neither rest nor exercise, campfire included, gets the 3..5 range;
        /// exercise needs exactly two seats.
        /// </summary>
        public static void SeatRange(string preset, out int min, out int max)
        {
            switch (preset) { case "rest": min = 2; max = 4; break;
                              case "exercise": min = 2; max = 2; break;
                              default: min = 3; max = 5; break; }
        }

        /// <summary>The first faction along this faction's link chain that has a lair, or null.</summary>
        public static string LairFaction(WorldData wd, Project p, string faction)
        {
            if (wd == null || faction == null) return null;
            foreach (string f in RelOps.Chain(wd, p, faction)) if (wd.LairFor(f) != null) return f;
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Example: campfire with 5 seats
        /// and both extras gives 5 + 2 = 7 &gt; 6, so "scene.count.bad" is returned even when the
        /// count is 4; extras only count toward the limit for campfire.
        /// </summary>
        public static string Problem(WorldData wd, Project p, JObject rec)
        {
            string preset = Preset(rec);
            if (Array.IndexOf(Presets, preset) < 0) return "scene.preset.bad";
            string tp = WorldTitle.Problem(rec, "title", false);
            if (tp != null) return tp;
            WPlace pl = WPlace.Of(rec);
            if (pl == null || !pl.Complete) return "stash.point.bad";
            int lo, hi; SeatRange(preset, out lo, out hi);
            int seats = Seats(rec);
            if (seats < lo || seats > hi) return "scene.seats.bad";
            int n = Count(rec);
            if (n < 1 || n > MaxPeople || seats + (preset == Presets[0] ? ExtrasOf(rec).Count : 0) > MaxPeople)
                return "scene.count.bad";
            if (LairFaction(wd, p, Faction(rec)) == null) return "scene.group.bad";
            if (p != null && p.RecordsOf("scene").Count > MaxScenes) return "scene.many";
            return null;
        }

        /// <summary>
        /// Dereferences the place without a null check, so call it only after Problem has passed.
        /// Campfire spaces seats evenly: 4 seats at yaw 0 sit at 0, 90, 180 and 270 degrees on
        /// radius 135, all facing the centre.
        /// </summary>
        public static List<SeatSpot> Layout(JObject rec)
        {
            WPlace pl = WPlace.Of(rec);
            double cx = pl.X, cy = pl.Y, a0 = pl.Yaw;
            List<SeatSpot> o = new List<SeatSpot>();
            string preset = Preset(rec);
            int seats = Seats(rec);

            if (preset == Presets[0])
            {
                for (int i = 0; i < seats; i++)
                {
                    double a = a0 + i * 360.0 / seats;
                    o.Add(Around(cx, cy, Ring, a, "CA_sit_ground_bonfire", "seat", true));
                }
                List<string> x = ExtrasOf(rec);
                // The watcher stands 600 out at yaw + 60, then its yaw is reset to the place's own
                // yaw rather than facing the fire.
                if (x.Contains(Extras[0])) { SeatSpot s = Around(cx, cy, 600, a0 + 60, "CA_Binocular_Stand", "watcher", false); s.Yaw = Norm(a0); o.Add(s); }
                if (x.Contains(Extras[1])) o.Add(Around(cx, cy, 400, a0 + 240, "CA_stand", "guard", true));
            }
            else if (preset == Presets[1])
            {
                string[] poses = { "CA_sit_ground", "CA_sit_ground_squat", "CA_lie_ground" };
                for (int i = 0; i < seats; i++)
                {
                    // Rest seats spread over a 120-degree arc from yaw - 60 to yaw + 60; 3 seats
                    // land at -60, 0 and +60. A single seat goes to the middle, which also avoids
                    // dividing by zero.
                    double a = a0 - 60 + (seats == 1 ? 60 : i * 120.0 / (seats - 1));
                    o.Add(Around(cx, cy, Arc, a, poses[i % poses.Length], "seat", true));
                }
            }
            else
            {
                string[] poses = { "CA_push_ups", "CA_sit_ups" };
                for (int i = 0; i < seats; i++)
                {
                    // Exercise puts seats on opposite sides, at yaw + 90 and yaw + 270 on radius
                    // 75, alternating the two poses.
                    SeatSpot s = Around(cx, cy, 75, a0 + 90 + 180 * i, poses[i % 2], "seat", false);
                    s.Yaw = Norm(a0); o.Add(s);
                }
            }
            return o;
        }

        /// <summary>
        /// Converts polar to plane coordinates. With facing, the yaw points back at the centre;
        /// otherwise it is the outward angle. Example: centre (0,0), r 135, angle 0 gives (135, 0)
        /// and a facing yaw of 180.
        /// </summary>
        static SeatSpot Around(double cx, double cy, double r, double angleDeg, string bp, string role, bool facing)
        {
            double a = angleDeg * Math.PI / 180.0;
            double x = cx + r * Math.Cos(a), y = cy + r * Math.Sin(a);
            double yaw = facing ? Math.Atan2(cy - y, cx - x) * 180.0 / Math.PI : angleDeg;
            return new SeatSpot { Blueprint = bp, X = Math.Round(x, 1), Y = Math.Round(y, 1), Yaw = Norm(yaw), Role = role };
        }

        /// <summary>
        /// Maps any angle into (-180, 180] and rounds it to 3 places: 270 becomes -90, and -180
        /// becomes 180.
        /// </summary>
        public static double Norm(double yaw)
        {
            double v = yaw % 360; if (v > 180) v -= 360; if (v <= -180) v += 360;
            return Math.Round(v, 3);
        }

        public static string ContentKey(JObject rec)
        {
            return WorldRev.Without(rec);
        }

        public static int PropCount(JObject rec)
        {
            // Only campfire scenes get props, and "props" counts as on when it is absent.
            if (!rec.Bool("props", true) || Preset(rec) != Presets[0]) return 0;
            return 4;
        }

        /// <summary>
        /// takenIds must be mutable; each new id is added to it so later commits in the same pass
        /// skip it.
        /// </summary>
        public static void Commit(Project p, JObject rec, ICollection<int> takenIds)
        {
            WorldRev.Number(p, rec, "scene");
            JObject s = rec.Obj("sids");
            int oldRev = (int)s.Long("rev", 0); string oldKey = s.Str("key");
            string key = ContentKey(rec);
            // A snapshot is kept only when the record was committed before, its content key
            // changed and a lair id exists; it drops "retired" to avoid nesting, and the identity
            // fields.
            if (oldRev >= 1 && oldKey != key && s.Str("lair") != null)
            {
                List<object> r = rec.Arr("retired");
                if (r == null) { r = new List<object>(); rec["retired"] = r; }
                JObject old = (JObject)Project.Strip(rec, "retired", "id", "kind", "title");
                r.Add(old);
            }
            // Every derived id below is built from the new rev, so changed content yields fresh
            // ids.
            int rev = WorldRev.Bump(rec, key);
            string id = rec.Str("id");
            s["lair"] = WorldSids.Spawn(p.ModKey, id, rev, "lair");
            s["lairGuid"] = WorldSids.Guid(p.ModKey, id, rev, "lair");
            s["core"] = WorldSids.Spawn(p.ModKey, id, rev, "core");
            s["territory"] = WorldSids.Spawn(p.ModKey, id, rev, "territory");
            s["wake"] = WorldSids.Spawn(p.ModKey, id, rev, "wake");
            s["quest"] = WorldSids.Rec(p.Id, "Q", QuestNumber(p, s), rev);
            List<object> sids = s.Arr("propSids"), vals = s.Arr("propIds");
            int n = PropCount(rec);
            List<object> nsids = new List<object>(), nvals = new List<object>();
            // Existing prop id pairs are reused by position; slots beyond the stored lists get a
            // new counter-based sid and the lowest free numeric id.
            for (int i = 0; i < n; i++)
            {
                if (sids != null && i < sids.Count && vals != null && i < vals.Count)
                { nsids.Add(sids[i]); nvals.Add(vals[i]); }
                else
                {
                    int gn = p.NextCounter("prop");
                    nsids.Add(WorldSids.Plain(p.Id, "P", gn));
                    nvals.Add((long)FreeId(takenIds));
                    takenIds.Add((int)(long)nvals[nvals.Count - 1]);
                }
            }
            // When no props are needed but lists were stored, nsids is empty, so the old lists are
            // kept rather than cleared.
            if (n > 0 || sids != null) { s["propSids"] = nsids.Count > 0 ? nsids : (sids ?? new List<object>()); s["propIds"] = nvals.Count > 0 ? nvals : (vals ?? new List<object>()); }
        }

        /// <summary>Fixed once chosen and never renumbered by order, so a reorder cannot flip which GUIDs
        /// this record claims. 0 is reserved to mean unassigned.</summary>
        static int QuestNumber(Project p, JObject s)
        {
            int n = (int)s.Long("q", 0);
            // The quest counter is used only the first time; later commits reuse the stored "q".
            if (n <= 0) { n = p.NextCounter("quest"); s["q"] = (long)n; }
            return n;
        }

        /// <summary>
        /// Linear scan returning the lowest unused id; throws E50 once all 1000 ids are taken.
        /// </summary>
        public static int FreeId(ICollection<int> taken)
        {
            for (int i = IdMin; i <= IdMax; i++) if (!taken.Contains(i)) return i;
            throw new ZmsException("E50", "scene.ids.full");
        }

        /// <summary>
        /// Includes every scene in the project, the one being committed too, so ids it already owns
        /// count as taken.
        /// </summary>
        public static HashSet<int> TakenIds(WorldData wd, WorldEnv env, Project p)
        {
            HashSet<int> o = new HashSet<int>();
            if (wd != null) o.UnionWith(wd.DestructibleIds);
            if (env != null) o.UnionWith(env.PropIds());
            foreach (JObject maybe in p == null ? new List<JObject>() : p.RecordsOf("scene"))
            {
                JObject s = maybe.Obj("sids");
                List<object> list = s == null ? new List<object>() : s.Arr("propIds") ?? new List<object>();
                foreach (object o2 in list)
                {
                    JNumber n = o2 as JNumber;
                    // Stored ids may be JNumber or boxed long; any other value is ignored.
                    if (n != null) o.Add((int)n.AsLong()); else if (o2 is long) { long v = (long)o2; o.Add((int)v); }
                }
            }
            return o;
        }

        /// <summary>
        /// Walks every .zmsproj below the folder, skipping files that fail with the listed
        /// exceptions and the project sharing self's Id. Only scene prop ids are collected, since
        /// no world or environment data is passed.
        /// </summary>
        public static HashSet<int> ProjectIds(string projectsDir, Project self)
        {
            HashSet<int> o = new HashSet<int>();
            if (projectsDir == null || !Directory.Exists(projectsDir)) return o;
            foreach (string file in Directory.GetFiles(projectsDir, "*.zmsproj", SearchOption.AllDirectories))
            {
                Project q;
                try { q = Project.Load(file); }
                catch (Exception e) when (e is IOException || e is ZmsException || e is FormatException || e is UnauthorizedAccessException) { continue; }
                if (self != null && q.Id == self.Id) continue;
                o.UnionWith(TakenIds(null, null, q));
            }
            return o;
        }

        /// <summary>
        /// The index suffix is formatted with the invariant culture, so the name ("ca0", "ca1", …)
        /// does not depend on the machine's locale.
        /// </summary>
        public static string CaSid(string modKey, string id, int rev, int i)
        { return WorldSids.Spawn(modKey, id, rev, "ca" + i.ToString(CultureInfo.InvariantCulture)); }
        public static string CaGuid(string modKey, string id, int rev, int i)
        { return WorldSids.Guid(modKey, id, rev, "ca" + i.ToString(CultureInfo.InvariantCulture)); }
    }
}
