/*
 * Traces where one field of a record gets its value and settles on a single verdict. Of builds a
 * list of steps in a fixed order: the inheritance chain, other copies of the record, foreign Paks,
 * this studio's installed mods, and the open project's unsaved edit. Verdict then reads that list.
 * The order matters because Pending looks for a step that Mine has already added, and Verdict
 * needs every step in place. LeafOf is the one reader of a field in the game index, and Chain and
 * Copies both go through it. Foreign Paks are matched on "pack|file|key/path" strings, and the
 * studio's registry on "folder|key/path=value" touches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    public static class Provenance
    {
        // The game notes a record's donor by name. A donor beginning with
        // "Template" never existed: it's a bookkeeping shell naming the object
        // a new shape was derived from (TemplateWallMirrored).
        public static bool IsTemplate(Record r)
        {
            // Null is not a template. The first test ignores case, but the trailing one does not.
            // So "WallTemplate" matches and "Walltemplate" does not.
            return r != null
                && (r.Key.StartsWith("Template", StringComparison.OrdinalIgnoreCase)
                    || r.Key.StartsWith("[", StringComparison.Ordinal)
                    || r.Key.EndsWith("Template", StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns null whenever no single value can be read: the tree throws or is null,
        /// relocation fails, the node is absent, or the node is a group. Only the group case sets
        /// the out flag.
        /// </summary>
        public static string LeafOf(GameIndex gi, Record r, IList<string> path,
            JObject anchor, out bool group)
        {
            group = false;
            CfgNode t;
            try { t = gi.Tree(r); }
            catch (ZmsException) { return null; }
            if (t == null) return null;
            // Relocation works on this copy, so the caller's path is never changed.
            var p = new List<string>(path);
            // Moved gun: same anchor, different shape. anchor is only what was
            // recorded when the edit was made
            if (anchor != null && anchor.Count > 0 && !Rebase.AnchorMatches(t, anchor))
            {
                p = Rebase.Relocate(t, p, anchor);
                if (p == null) return null;
            }
            CfgNode n = t.Find(p);
            if (n == null) return null;
            // A node with children is a block, not a leaf, so it has no single value to report.
            if (n.Kids != null) { group = true; return null; }
            return n.Value;
        }

        // Same folder the indexer counts copies and decides effectiveness over
        public static string ScopeFolder(Record r)
        {
            // If PackRoot gives R for the pack, a record in group ItemPrototypes is scoped to
            // "R/ItemPrototypes".
            return Packs.PackRoot(r.Pack) + "/" + r.Group;
        }

        public static ProvResult Of(GameIndex gi, Record r, IList<string> path,
            string vanilla, JObject anchor, ProvenanceSources src, Project project)
        {
            var res = new ProvResult();
            string v = vanilla;
            // ["A","B"] becomes "A/B". Foreign and Mine match it as Key + "/" + pathText.
            string pathText = string.Join("/", new List<string>(path).ToArray());
            res.ScopeFolder = ScopeFolder(r);
            Chain(gi, r, path, v, anchor, res);
            Copies(gi, r, path, v, anchor, res);
            // Without sources, the foreign and mine steps are skipped and NoModsFolder keeps its
            // default.
            if (src != null)
            {
                res.NoModsFolder = !src.ModsFolderFound;
                Foreign(r, pathText, src, res);
                Mine(r, pathText, src, res);
            }
            // Runs after Mine, even with no sources, so it can find an already-deployed value
            // among the mine steps.
            Pending(r, path, src, project, res);
            // Must come last, since it reads every step gathered above.
            res.Verdict = Verdict(res, src, v);
            return res;
        }

        static void Chain(GameIndex gi, Record r, IList<string> path, string v,
            JObject anchor, ProvResult res)
        {
            // A named donor that does not exist: the chain ends here
            if (!string.IsNullOrEmpty(r.RefKey) && r.ParentId < 0)
            {
                // Chain steps carry the vanilla value passed in, not one read from the tree.
                res.Steps.Add(new ProvStep { Kind = "origin", Record = r, Value = v });
                // Record carries where the inherit point pointed, so the check
                // needs nothing from GameIndex
                res.Steps.Add(new ProvStep { Kind = "parentmissing", Record = r,
                    RefKey = r.RefKey });
                return;
            }
            List<Record> chain = Resolver.Chain(r, gi.Records);
            var vals = new List<string>();
            foreach (Record c in chain)
            {
                bool g;
                string cv = LeafOf(gi, c, path, anchor, out g);
                // The walk stops at the first member whose leaf can't be read, so members past it
                // are never compared.
                if (cv == null) break;
                vals.Add(cv);
            }
            // match is the end of the unbroken run from index 0 whose values equal v. With vals
            // ["10","10","5"] and v "10", match is 1: chain[1] is the origin, and chain[2] with
            // "5" becomes the context step.
            int match = -1;
            for (int i = 0; i < vals.Count; i++)
            {
                if (!Num.Same(vals[i], v)) break;
                match = i;
            }
            Record origin = match >= 0 ? chain[match] : r;
            // One step below the split where there is one. Nothing below the
            // origin differs, so this is the inheritance chain with its one
            // real branch point shown
            if (match + 1 < vals.Count)
            {
                Record next = chain[match + 1];
                res.Steps.Add(new ProvStep { Kind = IsTemplate(next) ? "template" : "origin",
                    Record = next, Value = vals[match + 1], Context = true });
            }
            // With no matching run, the record is its own source. It is "own" if any chain value
            // was read and "origin" if none was.
            if (ReferenceEquals(origin, r))
            {
                res.Steps.Add(new ProvStep { Kind = vals.Count > 0 ? "own" : "origin", Record = r, Value = v });
                return;
            }
            res.Steps.Add(new ProvStep { Kind = IsTemplate(origin) ? "template" : "origin", Record = origin, Value = v });
            var inherits = new ProvStep { Kind = "inherits", Record = r, Value = v };
            // Lists the members from just below the origin down to chain[0], then the record
            // itself.
            for (int i = match - 1; i >= 0; i--) inherits.Records.Add(chain[i]);
            inherits.Records.Add(r);
            res.Steps.Add(inherits);
        }

        static void Copies(GameIndex gi, Record r, IList<string> path, string v,
            JObject anchor, ProvResult res)
        {
            List<Record> copies = gi.Copies(r.Group, r.Key);
            // A single copy is the record alone, so there is nothing to compare.
            if (copies.Count < 2) return;
            Record eff = gi.Effective(r.Group, r.Key);
            foreach (Record c in copies)
            {
                if (ReferenceEquals(c, r)) continue;
                bool g;
                string cv = LeafOf(gi, c, path, anchor, out g);
                // Only the copy that actually wins being on top: a copy whose
                // value matches still wins if it is effective
                bool beats = ReferenceEquals(eff, c) && Packs.Order(c.Layer) > Packs.Order(r.Layer);
                // Copies that lack the field or agree with v are dropped unless they beat this
                // record. A winning copy without the field is kept and marked Missing.
                if (cv == null && !beats) continue;
                if (cv != null && Num.Same(cv, v) && !beats) continue;
                res.Steps.Add(new ProvStep { Kind = beats ? "copyEffective" : "copy",
                    Record = c, Value = cv, Pack = c.Pack, Missing = cv == null });
            }
        }

        static void Foreign(Record r, string pathText, ProvenanceSources src, ProvResult res)
        {
            string pack = r.Pack;
            foreach (var p in src.Foreign)
            {
                // An unreadable Pak is listed as damaged and not searched.
                if (!p.Readable)
                {
                    res.Unchecked.Add(new ProvStep { Kind = "unchecked", Pak = p.Pak,
                        Mod = Stem(p.Pak), Why = "damaged" });
                    continue;
                }
                if (!p.Touches(pack, r.Group)) continue;
                ProvStep s = ForeignStep(p, r, pathText);
                if (s != null)
                {
                    s.Pack = pack;
                    // The Pak's write time feeds the newer-than-report test in Verdict.
                    s.ChangedUtc = p.WrittenUtc;
                    res.Steps.Add(s);
                }
                // A step may already have been found, but parts of this scope the Pak can't read
                // are still listed as unchecked.
                if (p.UnreadIn(pack, r.Group))
                    res.Unchecked.Add(new ProvStep { Kind = "unchecked", Pak = p.Pak,
                        Mod = Stem(p.Pak), Why = "packed" });
            }
            // These Paks are never searched, so each one is always reported unchecked.
            foreach (string p in src.IoStoreOnly)
                res.Unchecked.Add(new ProvStep { Kind = "unchecked", Pak = p,
                    Mod = Stem(p), Why = "iostore" });
        }

        // One leaf's trace in one foreign Pak
        public static ProvStep ForeignStep(PakLeavesDetailed p, Record r, string pathText)
        {
            string pack = r.Pack;
            // For key K and path "A/B", full is "K/A/B".
            string full = r.Key + "/" + pathText;
            // Repeats Foreign's guards so the method is safe to call on its own.
            if (!p.Readable || !p.Touches(pack, r.Group)) return null;
            ProvStep step = null;
            foreach (string g in p.Groups)
            {
                int bar = g.IndexOf('|');
                // Group entries look like "pack|file". Entries with no name before the bar,
                // another pack, or an out-of-scope file are skipped.
                if (bar <= 0 || !string.Equals(g.Substring(0, bar), pack,
                    StringComparison.OrdinalIgnoreCase)
                    || !PakLeavesDetailed.InScope(g.Substring(bar + 1), r.Group)) continue;
                // Every lookup key below is prefixed "pack|file|".
                string root = g + "|";
                // The record itself
                if (p.Roots.Contains(root + r.Key))
                {
                    string val;
                    // When the record is present but the leaf is not, the step is Missing and
                    // carries the RefKey stored for the record, if any.
                    bool has = p.Leaves.TryGetValue(root + full, out val);
                    string refKey;
                    p.RefKeys.TryGetValue(root + r.Key, out refKey);
                    step = new ProvStep { Kind = "foreignRecord", Pak = p.Pak,
                        Mod = Stem(p.Pak), Value = has ? val : null, Missing = !has,
                        GameFile = g.Substring(bar + 1),
                        RefKey = has ? null : refKey };
                }
                // A block replacing this part of the row outright
                if (step == null) foreach (string blk in p.Blocks)
                {
                    if (!blk.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    string head = blk.Substring(root.Length);
                    // The block must sit strictly above the field. Head "K/A" covers "K/A/B" but
                    // not "K/AB/C".
                    if (!full.StartsWith(head + "/", StringComparison.OrdinalIgnoreCase)) continue;
                    string val;
                    bool has = p.Leaves.TryGetValue(root + full, out val);
                    // Block keeps only the last segment, so "K/A" gives "A".
                    int slash = head.LastIndexOf('/');
                    string refKey;
                    p.RefKeys.TryGetValue(blk, out refKey);
                    step = new ProvStep { Kind = "foreignBlock", Pak = p.Pak,
                        Mod = Stem(p.Pak), Value = has ? val : null, Missing = !has,
                        Block = slash < 0 ? head : head.Substring(slash + 1),
                        GameFile = g.Substring(bar + 1),
                        RefKey = has ? null : refKey };
                    break;
                }
                // The leaf itself
                if (step == null && p.Leaves.TryGetValue(root + full, out var lv))
                    step = new ProvStep { Kind = "foreignLeaf", Pak = p.Pak, Mod = Stem(p.Pak), Value = lv,
                        GameFile = g.Substring(bar + 1) };
                // A record or block removed by key: has no field to read
                if (step == null) foreach (string rem in p.Removed)
                {
                    if (!rem.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    string head = rem.Substring(root.Length);
                    // A removal matches the field itself or any key above it.
                    if (!string.Equals(full, head, StringComparison.OrdinalIgnoreCase)
                        && !full.StartsWith(head + "/", StringComparison.OrdinalIgnoreCase)) continue;
                    int slash = head.LastIndexOf('/');
                    step = new ProvStep { Kind = "foreignRemoved", Pak = p.Pak, Mod = Stem(p.Pak), Missing = true,
                        Block = slash < 0 ? head : head.Substring(slash + 1),
                        GameFile = g.Substring(bar + 1) };
                    break;
                }
                // The first group that yields a step wins. Inside a group the order is record,
                // block, leaf, then removal.
                if (step != null) break;
            }
            // A whole-file rewrite of this file reports nothing in its Blocks,
            // but is not silent about the file
            if (step == null && p.WholeIn(pack, r.Group))
                step = new ProvStep { Kind = "foreignWhole", Pak = p.Pak, Mod = Stem(p.Pak), GameFile = r.Group };
            return step;
        }

        public static string Stem(string pak)
        {
            // Null becomes "". "Foo_P.pak" gives "Foo", and "Foo.pak" stays "Foo".
            string s = System.IO.Path.GetFileNameWithoutExtension(pak ?? "");
            return s.EndsWith("_P", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 2) : s;
        }

        static void Mine(Record r, string pathText, ProvenanceSources src, ProvResult res)
        {
            string folder = ScopeFolder(r);
            string full = r.Key + "/" + pathText;
            // A missing registry or "mods" array is treated as no mods.
            List<object> mods = src.Registry == null ? null : src.Registry.Arr("mods");
            if (mods == null) mods = new List<object>();
            foreach (object o in mods)
            {
                var m = o as JObject;
                if (m == null || m.Str("state") != "installed") continue;
                foreach (object t in m.Arr("touches") ?? new List<object>())
                {
                    var s = t as string;
                    if (s == null) continue;
                    // A touch like "F|K/A/B=5" gives scope "F", field "K/A/B" and value "5". Both
                    // the bar and the last '=' must be present, with the bar first, and there must
                    // be text before the bar.
                    int bar = s.IndexOf('|'), eq = s.LastIndexOf('=');
                    if (bar <= 0 || eq <= bar) continue;
                    if (!GameConflicts.InScope(s.Substring(0, bar), folder)) continue;
                    if (!string.Equals(s.Substring(bar + 1, eq - bar - 1), full,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    string nm = m.Str("modName");
                    string title; src.Titles.TryGetValue(nm ?? "", out title);
                    res.Steps.Add(new ProvStep { Kind = "mine", Mod = nm, ModTitle = title ?? nm, Pak = m.Str("pakFile"),
                        Value = s.Substring(eq + 1), Studio = true, Pack = r.Pack,
                        ChangedUtc = CheckRows.ParseUtc(m.Str("installedUtc")) });
                    // Each mod adds at most one step: the first of its touches that matches.
                    break;
                }
            }
        }

        static void Pending(Record r, IList<string> path, ProvenanceSources src, Project project, ProvResult res)
        {
            if (project == null) return;
            // The edit key is "pack|bin|key|A/B". Unlike the other matches, it includes the
            // record's Bin.
            string field = r.Pack + "|" + r.Bin + "|" + r.Key + "|" +
                string.Join("/", new List<string>(path).ToArray());
            EditEntry ed = project.FindEdit(field);
            if (ed == null) return;
            // Deployed already: Mine shows the same value from the Pak
            ProvStep have = res.Steps.Find(s => s.Kind == "mine" && string.Equals(s.Mod, project.ModName, StringComparison.OrdinalIgnoreCase));
            // The edit is already deployed with the same value, so a pending step would only
            // repeat it.
            if (have != null && Num.Same(have.Value, ed.Value)) return;
            string title = null;
            if (src != null) src.Titles.TryGetValue(project.ModName ?? "", out title);
            res.Steps.Add(new ProvStep { Kind = "minePending", Mod = project.ModName, ModTitle = title ?? project.ModName,
                Value = ed.Value, Studio = true, Pack = r.Pack });
        }

        static ProvStep Like(string kind, ProvStep s)
        {
            // Carries the display fields only. Missing, ChangedUtc, Record and Pack are not
            // copied, so the verdict kind itself has to encode a missing field.
            return new ProvStep { Kind = kind, Value = s.Value,
                Mod = s.Mod, ModTitle = s.ModTitle, Pak = s.Pak, Studio = s.Studio,
                RefKey = s.RefKey, GameFile = s.GameFile, Block = s.Block };
        }

        static bool SameValue(ProvStep a, ProvStep b)
        {
            // A missing or null value never counts as the same.
            return !a.Missing && !b.Missing && a.Value != null && b.Value != null && Num.Same(a.Value, b.Value);
        }

        static ProvStep Verdict(ProvResult res, ProvenanceSources src, string vanilla)
        {
            // An effective copy outranks every mod, so it is decided before anything else.
            ProvStep copy = res.Steps.Find(s => s.Kind == "copyEffective");
            if (copy != null)
                return new ProvStep { Kind = copy.Missing ? "v.copy.nofield" : "v.copy", Value = copy.Value, Record = copy.Record, Pack = copy.Pack };
            List<ProvStep> setting = res.Setting;
            List<ProvStep> wholes = res.Steps.FindAll(s => s.Kind == "foreignWhole");
            bool whole = wholes.Count > 0;
            GameConflictReport report = src == null ? null : src.Report;
            bool stale = report != null && GameConflicts.Stale(report, src.LatestSessionStartUtc);
            // No field setters and no whole-file rewrite means the vanilla value stands.
            if (setting.Count == 0 && !whole) return new ProvStep { Kind = "v.nomods", Value = vanilla };
            if (setting.Count == 0 && wholes.Count == 1) return Like("v.whole", wholes[0]);
            if (!whole && setting.Count == 1)
            {
                ProvStep s = setting[0];
                // Missing with a RefKey means the Pak's record names a donor but lacks the field.
                // Missing without one means the field is simply absent.
                return Like(!s.Missing ? "v.one" : s.RefKey != null ? "v.one.parent" : "v.one.missing", s);
            }
            // A whole-file rewrite reports no field, so it never yields agreement
            if (!whole && !setting.Exists(x => x.Missing))
            {
                bool same = true;
                foreach (ProvStep s in setting) same &= Num.Same(s.Value, setting[0].Value);
                if (same) return new ProvStep { Kind = "v.same", Value = setting[0].Value };
            }
            // From here on the answer depends on a conflict report that exists and has state "ok".
            if (report == null || report.State != "ok") return new ProvStep { Kind = "v.unknown" };
            if (stale) return new ProvStep { Kind = "v.stale", ReportUtc = report.WrittenUtc };
            // A setter changed more than 5 seconds after the report is newer
            // than what the report could have seen
            List<ProvStep> changed = new List<ProvStep>(setting);
            changed.AddRange(wholes);
            if (report.WrittenUtc.HasValue)
            {
                // If the report was written at T, the cutoff is T+5s. A setter changed at T+6s
                // gives v.newer, and one changed at exactly T+5s does not.
                DateTime cut = report.WrittenUtc.Value.AddSeconds(5);
                ProvStep newer = changed.Find(c => c.ChangedUtc.HasValue && c.ChangedUtc.Value > cut);
                if (newer != null)
                {
                    ProvStep nv = Like("v.newer", newer);
                    nv.ReportUtc = report.WrittenUtc;
                    return nv;
                }
            }
            bool known = false;
            foreach (GameConflictRow row in report.Rows)
            {
                if (!GameConflicts.InScope(res.ScopeFolder, row.Scope)) continue;
                known = true;
                // An in-scope row still counts as known, even though an empty LastApplied can't
                // pick a winner.
                if (row.LastApplied.Length == 0) continue;
                // Counts the setters whose Pak the row names among its mods. Fewer than two means
                // the row is not about a clash between them.
                int inRow = 0;
                foreach (ProvStep s in changed)
                    if (row.Mods.Exists(x => NamesPak(x, s.Pak))) inRow++;
                ProvStep winner = changed.Find(s => NamesPak(row.LastApplied, s.Pak));
                // A whole-file rewrite wins by the file rather than the field,
                // so when it is the winner the row is that file, not this one
                if (inRow >= 2 && winner != null && winner.Kind != "foreignWhole")
                {
                    // A setter the row doesn't name, with a value different from the winner's, is
                    // a change the report never weighed.
                    ProvStep other = changed.Find(s => !ReferenceEquals(s, winner)
                        && !row.Mods.Exists(x => NamesPak(x, s.Pak))
                        && !SameValue(s, winner));
                    if (other != null)
                    {
                        ProvStep nv = Like("v.newer", other);
                        nv.ReportUtc = report.WrittenUtc;
                        return nv;
                    }
                    ProvStep v = Like(!winner.Missing ? "v.report" : winner.RefKey != null ? "v.report.parent" : "v.report.missing", winner);
                    v.ReportUtc = report.WrittenUtc;
                    return v;
                }
            }
            // v.unclear means some row covered this folder but none decided it. v.norow means no
            // row covered it at all.
            return new ProvStep { Kind = known ? "v.unclear" : "v.norow", ReportUtc = report.WrittenUtc };
        }

        // Compares the file name after the last path separator
        static bool NamesPak(string reported, string pak)
        {
            if (reported == null || pak == null) return false;
            // Backslashes are normalised first, so both separator styles give the same file name.
            // NamesMod is tried in both argument orders.
            string a = reported.Replace('\\', '/');
            int slash = a.LastIndexOf('/');
            string leaf = slash < 0 ? a : a.Substring(slash + 1);
            return GameConflicts.NamesMod(leaf, pak) || GameConflicts.NamesMod(pak, leaf);
        }
    }
}
