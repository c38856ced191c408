/*
 * Keeps per-record numbering under rec.sids: a revision that moves only when the caller's key
 * changes, a counter number assigned once, and compact JSON fingerprints.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

// Record revision, counter numbers and fingerprints.
namespace ZoneModStudio.Core.World
{
    public static class WorldRev
    {
        public static int Bump(JObject rec, string key)
        {
            JObject s = rec.Ensure("sids");
            int rev = (int)s.Long("rev", 0);
            // The same key as stored keeps the revision, while a new key moves it on; for example,
            // rev 0 gives 1, and rev 2 with a different key gives 3.
            if (rev >= 1 && s.Str("key") == key) return rev;
            rev = rev < 1 ? 1 : rev + 1;
            s["rev"] = (long)rev; s["key"] = key;
            return rev;
        }

        public static int Number(Project p, JObject rec, string counter)
        {
            JObject s = rec.Ensure("sids");
            int n = (int)s.Long("n", 0);
            // The project counter is drawn only once and stored as sids.n, so later calls return
            // the same number.
            if (n <= 0) { n = p.NextCounter(counter); s["n"] = (long)n; }
            return n;
        }

        // A stable text key for one node: its place (x, y, z, yaw) as compact
        // JSON, so a rename alone does not change it.
        public static string PlaceKey(JObject rec)
        {
            JObject pl = rec.Obj("place");
            JObject p = new JObject();
            foreach (string f in new string[] { "x", "y", "z", "yaw" }) p[f] = pl == null ? null : pl.Str(f);
            return Json.Compact(p);
        }

        public static string Without(JObject rec, params string[] skip)
        {
            // Bookkeeping and naming fields are always stripped, so a title or label edit alone
            // leaves the fingerprint unchanged.
            var fields = new List<string>(skip); fields.Add("sids"); fields.Add("title");
            fields.Add("label"); fields.Add("retired"); fields.Add("id"); fields.Add("built"); fields.Add("off");
            return Json.Compact(Project.Strip(rec, fields.ToArray()));
        }
    }
}
