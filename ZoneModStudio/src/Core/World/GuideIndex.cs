/*
 * Works out, for each guide, the order its locations end up in once every patch for the guide
 * group is merged. Simulate seeds each guide with one placeholder per vanilla location. It then
 * collects the group's patch files and the caller's own edits and sorts them ordinally. Walking
 * that list, it appends each newly seen location name to its guide. A location's slot is its index
 * in the resulting list. Replaced separately lists the paks whose guide records are overwritten
 * rather than patched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;

namespace ZoneModStudio.Core.World
{
    // Replays the game's merge over the guide records and reports the order each guide's
    // locations land in.
    //
    // Files are taken in the order the game gathers them: sorted on the path under
    // "Stalker2/Content/GameLite/", not on the relative path.
    public static class GuideIndex
    {
        /// <summary>
        /// Shared by FileOf, Simulate and Replaced, so all three look at the same record group.
        /// </summary>
        public const string Group = "FastTravelPrototypes";

        public static string FileOf(string modKey) { return Records.NewRecords.AddFilePath("BaseGame", Group, modKey); }

        public static Dictionary<string, List<string>> Simulate(WorldData wd, WorldEnv env, string ownFile, IDictionary<string, List<string>> own)
        {
            // Keys are case-insensitive, so a guide name in a patch matches its vanilla key
            // whatever its casing.
            Dictionary<string, List<string>> order = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (GuideInfo g in wd.Guides)
            {
                List<string> l = new List<string>();
                // Placeholders hold the vanilla slots; a guide with Count 3 starts as "[0]",
                // "[1]", "[2]", so the first patched location lands at index 3.
                for (int i = 0; i < g.Count; i++) l.Add("[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                order[g.Key] = l;
            }

            List<KeyValuePair<string, object>> files = new List<KeyValuePair<string, object>>();
            // A null ownFile means no own edits are merged; otherwise the path gets the content
            // prefix so it can be matched against f.Path.
            string ownWire = ownFile == null ? null : ownFile.StartsWith("Stalker2/Content/GameLite/", StringComparison.OrdinalIgnoreCase)
                ? ownFile : "Stalker2/Content/GameLite/" + ownFile;
            // Whole files are left to Replaced, and the file being edited is skipped because the
            // own dictionary takes its place in the merge.
            foreach (PatchFile f in env == null ? new List<PatchFile>() : env.Of(Group))
                if (!f.Whole && !string.Equals(f.Path, ownWire, StringComparison.OrdinalIgnoreCase)) files.Add(new KeyValuePair<string, object>(f.SortKey, f));
            // The own entry is keyed by its lowercased wire path and sorts among the files'
            // SortKey values.
            if (ownWire != null && own != null) files.Add(new KeyValuePair<string, object>(ownWire.ToLowerInvariant(), own));
            // An ordinal comparison makes the order byte-wise: for instance "B" sorts before "a".
            files.Sort(delegate(KeyValuePair<string, object> a, KeyValuePair<string, object> b) { return string.CompareOrdinal(a.Key, b.Key); });

            foreach (KeyValuePair<string, object> kv in files)
            {
                PatchFile f = kv.Value as PatchFile;
                if (f != null)
                {
                    foreach (PatchNode guide in f.Roots)
                    {
                        List<string> o;
                        // Only bpatch roots naming a known guide add locations; roots for other
                        // guides are ignored.
                        if (!guide.Bpatch || !order.TryGetValue(guide.Name, out o)) continue;
                        PatchNode locs = N.Child(guide, "Locations");
                        if (locs == null || !locs.Bpatch || locs.Kids == null) continue;
                        foreach (PatchNode e in locs.Kids)
                            if (e.Kids != null && !o.Exists(delegate(string x) { return string.Equals(x, e.Name, StringComparison.OrdinalIgnoreCase); })) o.Add(e.Name);
                    }
                    continue;
                }
                // Own edits map each guide key to its location names in order; guides unknown to
                // the world data are skipped.
                foreach (KeyValuePair<string, List<string>> e in (IDictionary<string, List<string>>)kv.Value)
                {
                    List<string> o;
                    if (!order.TryGetValue(e.Key, out o)) continue;
                    foreach (string n in e.Value)
                        if (!o.Exists(delegate(string x) { return string.Equals(x, n, StringComparison.OrdinalIgnoreCase); })) o.Add(n);
                }
            }
            return order;
        }

        // The paks that ship the guide file whole or replace one of its records outright
        // (a root without the bpatch marker).
        public static List<string> Replaced(WorldEnv env)
        {
            List<string> r = new List<string>();
            foreach (PatchFile f in env == null ? new List<PatchFile>() : env.Of(Group))
            {
                bool repl = f.Whole;
                // A file counts if it is whole or if any one root lacks the bpatch marker; each
                // pak is listed once.
                foreach (PatchNode n in f.Roots) repl |= !n.Bpatch;
                if (repl && !r.Contains(f.Pak)) r.Add(f.Pak);
            }
            return r;
        }
    }
}
