/*
 * Finds installed mods whose guide points no longer sit at the slots they were built for, and
 * rewrites their paks. GuideMods keeps the mods that recorded per-guide counts, and Vanilla
 * rebuilds those counts when no current world data is supplied. Check gathers every pak's patches
 * and replays the merge through GuideIndex.Simulate. It compares each recorded position with the
 * index the element lands at now. Rewrite takes such mismatches and uses Patch to rewrite the
 * mod's two dialog files with the new index, then rebuilds the pak and verifies it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    public static class GuideReindex
    {
        // Only a pak that declared its walk (it carries guideCounts) can go stale. A pak without
        // the figures reads as intact.
        public static List<JObject> GuideMods(JObject game)
        {
            List<JObject> r = new List<JObject>();
            // A null game or missing mods array yields an empty list.
            foreach (object o in game != null ? (game.Arr("mods") ?? new List<object>()) : new List<object>())
            {
                JObject m = o as JObject;
                // Only installed mods with a world object are looked at further.
                JObject ww = m == null || m.Str("state") != "installed" ? null : m.Obj("world");
                List<object> gs = ww == null ? null : ww.Arr("guides");
                if (gs != null && gs.Count > 0 && ww.Obj("guideCounts") != null) r.Add(m);
            }
            return r;
        }

        // The game's own counts, as the mods recorded them.
        public static WorldData Vanilla(IList<JObject> mods)
        {
            WorldData v = new WorldData();
            foreach (JObject m in mods)
            {
                JObject gc = m.Obj("world").Obj("guideCounts");
                JObject gs = m.Obj("world").Obj("guideSids");
                // The first mod to record a guide supplies its count; later mods naming the same
                // key are ignored.
                foreach (string k in gc.Keys)
                    if (!v.Guides.Exists(delegate(GuideInfo g) { return g.Key == k; }))
                        v.Guides.Add(new GuideInfo { Key = k, Sid = gs == null ? null : gs.Str(k), Count = (int)gc.Long(k, 0), HasMenu = true });
            }
            return v;
        }

        public static bool CountsDiffer(JObject mod, WorldData current)
        {
            JObject want = mod == null || mod.Obj("world") == null ? null : mod.Obj("world").Obj("guideCounts");
            // With no recorded counts or no current guides there is nothing to compare, so the mod
            // reads as unchanged.
            if (want == null || current == null || current.Guides.Count == 0) return false;
            foreach (string k in want.Keys)
            {
                GuideInfo g = current.Guides.Find(delegate(GuideInfo x) { return x.Key == k; });
                // A recorded guide that is missing or has a different count marks the mod; guides
                // it did not record are not checked.
                if (g == null || g.Count != (int)want.Long(k, 0)) return true;
            }
            return false;
        }

        public static GuideCheck Check(string modsDir, JObject game, Func<DecoderSet> decoders) { return Check(modsDir, game, decoders, null); }
        public static GuideCheck Check(string modsDir, JObject game, Func<DecoderSet> decoders, WorldData current)
        {
            GuideCheck r = new GuideCheck();
            List<JObject> mods = GuideMods(game);
            // Returns an empty result when there are no guide mods or no mods folder.
            if (mods.Count == 0 || modsDir == null || !Directory.Exists(modsDir)) return r;

            // Decoders are created only after the early checks pass.
            WorldEnv env = WorldEnv.Gather(modsDir, null, decoders == null ? null : decoders());
            r.Unread.AddRange(env.Unread);
            r.UnreadGuide.AddRange(env.UnreadGuide);
            r.Replaced.AddRange(GuideIndex.Replaced(env));
            foreach (JObject m in mods)
                if (CountsDiffer(m, current)) r.Outdated.Add(m.Str("modName"));

            // Current guide counts are preferred; without them the merge starts from the counts
            // the mods recorded, and no own edits are added.
            Dictionary<string, List<string>> landed = GuideIndex.Simulate(current != null && current.Guides.Count > 0 ? current : Vanilla(mods), env, null, null);

            foreach (JObject m in mods)
            {
                string pak = m.Str("pakFile");
                // A pak that is not on disk is skipped, and its points are not counted.
                if (pak == null || !File.Exists(Path.Combine(modsDir, pak))) continue;
                foreach (object o in m.Obj("world").Arr("guides"))
                {
                    JObject p = o as JObject;
                    if (p == null) continue;
                    r.Points++;
                    string gk = p.Str("guideKey"), elem = p.Str("element");
                    List<string> order;
                    // Now is -1 when the guide is unknown or the element did not land; had is -1
                    // when no position was recorded, so both being -1 is not stale.
                    int now = landed.TryGetValue(gk ?? "", out order)
                        ? order.FindIndex(delegate(string x) { return string.Equals(x, elem, StringComparison.OrdinalIgnoreCase); }) : -1;
                    int had = (int)p.Long("position", -1);
                    // Had 5 with now 6 means the element moved, and the point is reported.
                    if (now != had)
                        r.Stale.Add(new GuideStale { ModName = m.Str("modName"), PakFile = pak, GuideKey = gk, GuideSid = p.Str("guide"),
                            Element = elem, Trip = p.Str("trip"), Had = had, Now = now });
                }
            }
            return r;
        }

        // Writes the new slot into what is already there.
        public static string Patch(string text, bool menu, IList<GuideStale> fixes)
        {
            List<PatchNode> roots = PatchText.Parse(text);
            bool touched = false;
            foreach (GuideStale f in fixes)
                foreach (PatchNode r in roots)
                {
                    // Menu file: the bpatch root named by the guide sid holds the index at
                    // NextDialogOptions, element, Conditions, [0], [0], LocationIndex.
                    if (menu && r.Bpatch && r.Name == f.GuideSid)
                    {
                        PatchNode p = N.Child(N.Child(N.Child(N.Child(N.Child(N.Child(r, "NextDialogOptions"), f.Element), "Conditions"), "[0]"), "[0]"), "LocationIndex");
                        // Only a leaf value is overwritten; a node with children there is left
                        // alone.
                        if (p != null && p.Kids == null) { p.Value = f.Now.ToString(CultureInfo.InvariantCulture); touched = true; }
                    }
                    else if (!menu && !r.Bpatch && r.Name == f.Trip)
                    {
                        // The other file: the non-bpatch root named by the trip holds the index at
                        // DialogActions, [0], DialogActionParam.
                        PatchNode p = N.Child(N.Child(N.Child(r, "DialogActions"), "[0]"), "DialogActionParam");
                        if (p != null && p.Kids == null) { p.Value = f.Now.ToString(CultureInfo.InvariantCulture); touched = true; }
                    }
                }
            // If nothing matched, the original text is returned unchanged rather than re-emitted.
            return touched ? NewRecords.Emit(roots) : text;
        }

        public static byte[] Rewrite(string pakPath, string modKey, IList<GuideStale> fixes)
        {
            // Every entry in the pak is read into an ordinally sorted map, so the rebuild carries
            // all files, not just the two rewritten ones.
            SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            using (PakFile pak = PakFile.Open(pakPath))
                foreach (PakEntry e in pak.Entries) files[e.GamePath] = pak.Read(e, null, true);

            // The encoding writes no byte order mark.
            UTF8Encoding strict = new UTF8Encoding(false);
            string add = NewRecords.AddFilePath("BaseGame", "DialogPrototypes", modKey), nw = NewRecords.NewFilePath("BaseGame", "DialogPrototypes", modKey);
            // Both dialog files must be present, or the rewrite fails; the add file receives the
            // menu fixes and the new file the trip fixes.
            foreach (string f in new string[] { add, nw })
            {
                byte[] b;
                if (!files.TryGetValue(f, out b)) throw new ZmsException("E45", "missing " + f, null);
                files[f] = strict.GetBytes(Patch(strict.GetString(b), f == add, fixes));
            }
            byte[] raw = PakWriterV8.Build(files, "../../../");
            IList<string> probs = PakWriterV8.Verify(raw, files, "../../../");
            // Any difference between the built pak and the input files throws, so no bytes are
            // returned unless verification passes.
            if (probs.Count > 0) throw new ZmsException("E14", "guide re-index: " + string.Join("; ", new List<string>(probs).ToArray()), null);
            return raw;
        }
    }
}
