/*
 * Helpers for guide-point records held as JSON objects. They create a record with defaults, read
 * its fields and derive its text keys and names. They also validate it, compute the fee for a rank
 * and relation, and fix its sid on commit. Trip picks a short id that does not clash with any
 * already taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// Where one point lands in one guide: the guide's key and sid, the location element, the trip
    /// id and its index in the merged order.
    /// </summary>
    public sealed class GuideSlot { public string GuideKey, GuideSid, Elem, Trip; public int Position; }

    public static class GuideOps
    {
        /// <summary>
        /// Both limits are enforced by Problem.
        /// </summary>
        public const int MaxPrice = 100000, MaxPayItems = 3;
        public const double GroundRadiusCm = 3000, LiftCm = 100;

        /// <summary>
        /// Ranks and RankCoef are parallel arrays, as are Rels and RelCoef; Pay indexes into them
        /// directly.
        /// </summary>
        public static readonly string[] Ranks = { "Newbie", "Experienced", "Veteran", "Master" };
        public static readonly double[] RankCoef = { 1.5, 1.0, 0.75, 0.5 };
        public static readonly string[] Rels = { "Enemy", "Disaffection", "Neutral", "Friend" };
        public static readonly double[] RelCoef = { 5.0, 2.0, 1.0, 0.5 };

        public const string SquadGuidesFrom = "2.1";
        public static bool SquadGuides(string projectVersion)
        {
            // Null or empty versions count as older; otherwise the point is the first version that
            // compares at or above "2.1".
            return !string.IsNullOrEmpty(projectVersion) && Gates.CompareVersions(projectVersion, SquadGuidesFrom) >= 0;
        }

        public static JObject New(Project p)
        {
            // A new point takes a reserved id, an empty title, its own name and every guide, with
            // a price of 777.
            JObject r = new JObject { ["id"] = p.ReserveRecordId(), ["kind"] = "guidepoint" };
            WorldTitle.Set(r, "title", "", "");
            r["nameSource"] = "own";
            r["guides"] = "all";
            r["price"] = 777L;
            return r;
        }

        public static long Price(JObject rec) { return rec.Long("price", 0); }
        public static string NameSource(JObject rec) { return rec.Str("nameSource") ?? "own"; }
        public static bool GameName(JObject rec) { return NameSource(rec).StartsWith("game:", StringComparison.Ordinal); }
        /// <summary>
        /// The "game:" prefix is five characters, so "game:abc" yields the key "abc".
        /// </summary>
        public static string GameKey(JObject rec) { return GameName(rec) ? NameSource(rec).Substring(5) : null; }

        public static string Slug(JObject rec) { return OwnSid.Slug(WorldTitle.Raw(rec, "title", "en"), WorldTitle.Raw(rec, "title", "uk")); }

        public static string TextKey(Project p, JObject rec)
        {
            // An own name gets a key from the project id in hex and the slug of the en and uk
            // titles; a game name uses its game key as is.
            return GameName(rec) ? GameKey(rec) : "sid_locations_Z" + OwnSid.Hex6(p.Id) + "_" + Slug(rec) + "_name";
        }
        public static string LocName(Project p, JObject rec)
        {
            string k = TextKey(p, rec);
            string n = k.StartsWith("sid_locations_", StringComparison.Ordinal) ? k.Substring("sid_locations_".Length) : k;
            // Strips the prefix and the "_name" suffix, so "sid_locations_X_name" gives "X"; a
            // game key without them comes back unchanged.
            return n.EndsWith("_name", StringComparison.Ordinal) ? n.Substring(0, n.Length - 5) : n;
        }

        public static List<string> Picked(JObject rec)
        {
            List<string> r = new List<string>();
            foreach (object o in rec.Arr("guides") ?? new List<object>())
            {
                string s = o as string;
                // Non-string entries are dropped and repeats are kept once, in first-seen order.
                if (s != null && !r.Contains(s)) r.Add(s);
            }
            return r;
        }

        /// <summary>
        /// A missing guides array also means every guide.
        /// </summary>
        public static bool All(JObject rec) { return rec.Str("guides") == "all" || rec.Arr("guides") == null; }

        public static List<GuideInfo> Chosen(WorldData wd, JObject rec)
        {
            List<GuideInfo> r = new List<GuideInfo>();
            List<string> picked = Picked(rec);
            foreach (GuideInfo g in wd.Guides)
                if (g.HasMenu && (All(rec) || picked.Contains(g.Sid))) r.Add(g);
            return r;
        }

        /// <summary>
        /// For example, price 777 for a Master (0.5) who is Neutral (1.0) gives 388.5, and rounding
        /// away from zero makes that 389; a rank or relation outside 0..3 throws.
        /// </summary>
        public static long Pay(long price, int rank, int rel) { return (long)Math.Round(price * RankCoef[rank] * RelCoef[rel], MidpointRounding.AwayFromZero); }

        public static List<string> PayItems(JObject rec)
        {
            List<string> r = new List<string>();
            foreach (object o in rec.Arr("payItems") ?? new List<object>()) { string s = o as string; if (s != null) r.Add(s); }
            return r;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing check's key is returned; null means
        /// the record passes.
        /// </summary>
        public static string Problem(GameIndex gi, WorldData wd, Project p, JObject rec)
        {
            string e = WorldTitle.Problem(rec, "title", !GameName(rec));
            if (e != null) return e;
            if (GameName(rec))
            {
                // A game key passes if either language knows it; without an index, the check is
                // skipped.
                if (gi != null && !gi.Loc("en").Has(GameKey(rec)) && !gi.Loc("uk").Has(GameKey(rec))) return "guide.name.unknown";
            }
            else foreach (string lang in new string[] { "uk", "en" })
                if (OwnText.Problem(WorldTitle.Raw(rec, "title", lang), true) != null) return "guide.name.both";
            WPlace at = WPlace.Of(rec);
            if (at == null || !at.Complete) return "stash.point.bad";
            long pr = Price(rec);
            if (pr < 0 || pr > MaxPrice) return "guide.price.bad";
            if (PayItems(rec).Count > MaxPayItems) return "guide.payitems.many";
            // Without a game index, any pay item fails.
            foreach (string i in PayItems(rec)) if (gi == null || StashOps.VanillaItem(gi, i) == null) return "stash.item.unknown";
            // Without world data the guide check is skipped; with it, at least one menu guide must
            // be chosen.
            if (wd != null && Chosen(wd, rec).Count == 0) return "guide.who.none";
            return null;
        }

        // What the revision is fingerprinted on.
        public static string ContentKey(JObject rec) { return WorldRev.Without(rec); }

        public static void Commit(Project p, JObject rec)
        {
            // The revision number and the bump from the content fingerprint together make up the
            // stored loc sid.
            int rev = WorldRev.Number(p, rec, "guide");
            int bump = WorldRev.Bump(rec, ContentKey(rec));
            rec.Obj("sids")["loc"] = WorldSids.Rec(p.Id, "G", rev, bump);
        }
        public static string Loc(JObject rec) { JObject s = rec.Obj("sids"); return s == null ? null : s.Str("loc"); }

        // The point's name as the mod renders it. A game key falls back to the other language.
        public static string DisplayName(GameIndex gi, Project p, JObject rec, string lang)
        {
            if (GameName(rec) && gi != null)
            {
                // A missing name falls back to the other language; an empty result falls through
                // to the record's own title.
                string own = gi.Loc(lang).Get(GameKey(rec)); if (own == null) own = gi.Loc(lang == "uk" ? "en" : "uk").Get(GameKey(rec));
                if (!string.IsNullOrEmpty(own)) return own;
            }
            return WorldTitle.Of(rec, "title", lang);
        }

        /// <summary>
        /// The seed combines the mod key, the record id and the guide sid, so the same inputs yield
        /// the same id; tries 1 to 63 add "|n" to the seed, and if all 64 are taken it throws.
        /// </summary>
        public static string Trip(string modKey, JObject rec, string guideSid, string stem, Func<string, bool> taken)
        {
            string seed = modKey + "|" + rec.Str("id") + "|" + guideSid;
            for (int n = 0; n < 64; n++)
            {
                string s = stem + "_" + WorldSids.Base36(seed + (n == 0 ? "" : "|" + n.ToString(CultureInfo.InvariantCulture)), 2);
                if (!taken(s)) return s;
            }
            throw new ZmsException("E40", stem, null);
        }
    }
}
