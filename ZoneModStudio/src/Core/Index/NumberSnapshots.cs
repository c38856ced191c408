using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    // The number memory of every game version the studio has indexed: per build a
    // small file of record -> { field path : number }. The record cards show what a
    // value WAS and what it IS now; the search can show what it was at any version.
    // Local only, never uploaded; kept under a size cap.
    //
    // .zmsnums.gz: GZip of UTF-8: one header line "zms-numbers<TAB><format>", then
    // key<TAB>value lines up to a line of "---", then per record a line "@REF" followed
    // by "path<TAB>number" lines in record order, path exactly as the diff's flat
    // paths (repeated element names already get their #nn).
    //
    // Format 1 holds the rows a patch's mathematical operations can read: a number,
    // or a number followed by f. Format 2 keeps EVERY number and percentage of
    // every record. A format-2 record also keeps its "~path<TAB>anchor" lines:
    // the stat id, name key and display name of that rung, so a rung the game has
    // since renamed still opens and shows what it is now. A snapshot also records
    // how complete it is -- the build key, the Steam build id, the store and the
    // time indexed -- so the studio can say which build a number belongs to.
    public static class NumberSnapshots
    {
        public const string Format = "zms-numbers";
        public const int FormatVersion = 2;
        public const string Extension = ".zmsnums.gz";
        public const long DefaultCapMB = 50;
        public const long MinCapMB = 5;
        public const long MaxCapMB = 2000;

        private static readonly object Gate = new object();
        /// <summary>
        /// Matches an optional minus, digits with an optional fraction or a bare fraction, an
        /// optional exponent and an optional trailing %. "-1.5", ".5", "2e3" and "15%" pass; "+1",
        /// "1,5" and "1.5f" do not. FNumber has the same shape but ends in f instead of %.
        /// </summary>
        private static readonly Regex Number = new Regex(@"^-?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?%?$", RegexOptions.CultureInvariant);
        private static readonly Regex FNumber = new Regex(@"^-?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?f$", RegexOptions.CultureInvariant);

        // The names a record card identifies an element by (stat_id, names[].key,
        // names[].text), read from a cfg tree -- the same anchors as the diff's
        // track list, so a snapshot writer and the diff agree on them.
        public static string AnchorText(ZoneModStudio.Core.Cfg.CfgNode element)
        {
            // A leaf, or no element at all, has no anchors.
            if (element == null || element.Kids == null) return null;
            List<string> parts = new List<string>();
            foreach (string k in ZoneModStudio.Core.Edit.RecordCard.AnchorKeys)
            {
                string v = element.Leaf(k);
                // Values are escaped because the pairs are joined with & and =. A value holding
                // either character would otherwise split into false pairs.
                if (v != null) parts.Add(k + "=" + Escape(v));
            }
            // Returns null when no anchor key is present, so callers skip the element instead of
            // writing an empty anchor.
            return parts.Count > 0 ? string.Join("&", parts.ToArray()) : null;
        }

        /// <summary>
        /// % must be replaced first. Done later, it would turn the %26 and %3D just written into
        /// %2526 and %253D. Tabs and line breaks become spaces because the snapshot file is tab-
        /// and line-delimited.
        /// </summary>
        private static string Escape(string v) { return v.Replace("%", "%25").Replace("&", "%26").Replace("=", "%3D").Replace("\t", " ").Replace("\n", " ").Replace("\r", " "); }

        // Every element of a cfg tree that carries anchors, with its flattened
        // path: the rungs' names, so a record card can find one that moved or
        // was renamed since the snapshot.
        public static void CollectAnchors(ZoneModStudio.Core.Cfg.CfgNode n, string pre, List<KeyValuePair<string, string>> into)
        {
            if (n == null || n.Kids == null) return;
            foreach (ZoneModStudio.Core.Cfg.CfgNode c in n.Kids)
            {
                // Leaves carry no anchors and have no children to walk.
                if (c.Kids == null) continue;
                string p = pre + "/" + c.Name;
                // Only elements whose own name is an index key get anchors, but every branch is
                // still walked for deeper ones.
                if (ZoneModStudio.Core.Index.GameIndex.IsIndexKey(c.Name))
                {
                    string a = AnchorText(c);
                    // The path is cleaned because it is written before a tab on its own line.
                    if (a != null) into.Add(new KeyValuePair<string, string>(Clean(p), a));
                }
                CollectAnchors(c, p, into);
            }
        }

        /// <summary>
        /// The length limit is checked on the untrimmed value and keeps long strings out of the
        /// regexes. Both the % form and the f form pass.
        /// </summary>
        public static bool IsNumberOrF(string v) { if (v == null || v.Length > 64) return false; string t = v.Trim(); return Number.IsMatch(t) || FNumber.IsMatch(t); }

        // A number with the f the patch wrote on it as typed.
        public static bool IsFLiteral(string v) { return v != null && v.Length <= 64 && FNumber.IsMatch(v.Trim()); }

        // The format a snapshot file carries, 0 if the file has no such header.
        public static int FormatOf(string file)
        {
            // Also 0 when the file cannot be read or its header lacks a valid build key.
            SnapshotInfo i = ReadInfo(file);
            return i != null ? i.Format : 0;
        }

        // Makes one build's snapshot complete with every record: if it exists
        // in an outdated format, it is written again from the game now open.
        public static SnapshotInfo UpgradeCurrent(GameIndex gi, DataRoots roots)
        {
            // A shorter key would make FileFor throw. Returning null makes this a no-op for an
            // unkeyed index.
            if (gi == null || string.IsNullOrEmpty(gi.BuildKey) || gi.BuildKey.Length < 16) return null;
            string file = FileFor(roots, gi.BuildKey);
            if (!File.Exists(file)) return null;
            SnapshotInfo info = ReadInfo(file);
            // An unreadable header is left alone rather than overwritten. Only an outdated one is
            // rewritten.
            if (info == null || !info.Outdated) return null;
            SnapshotInfo done = Write(gi, roots);
            Log.Info("numbers snapshot " + done.Key16 + " upgraded from format " + info.Format + " to " + FormatVersion);
            return done;
        }

        public static string Dir(DataRoots roots) { return Path.Combine(roots.DataRoot, "snapshots"); }

        // A build key: 16 to 128 hex characters.
        public static bool IsKey(string key)
        {
            if (key == null || key.Length < 16 || key.Length > 128) return false;
            foreach (char c in key) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        public static string FileFor(DataRoots roots, string buildKey)
        {
            if (!IsKey(buildKey)) throw new ArgumentException("not a build key");
            // Only the first 16 characters name the file. Two build keys that share them share one
            // snapshot, and the later write replaces the earlier one.
            return Path.Combine(Dir(roots), buildKey.Substring(0, 16) + Extension);
        }

        public static bool IsNumber(string v)
        {
            return v != null && v.Length <= 64 && Number.IsMatch(v.Trim());
        }

        public static long CapBytes(JObject settings)
        {
            long mb = settings == null ? DefaultCapMB : settings.Long("numbersKeepMB", DefaultCapMB);
            // Out-of-range settings are clamped, not rejected: 1 becomes 5 MB (5,242,880 bytes)
            // and 5000 becomes 2000 MB. The default of 50 gives 52,428,800 bytes.
            if (mb < MinCapMB) mb = MinCapMB; if (mb > MaxCapMB) mb = MaxCapMB;
            return mb * 1024 * 1024;
        }

        // Writes the number memory of one indexed copy. Overwrites an existing
        // file for the same build.
        public static SnapshotInfo Write(GameIndex gi, DataRoots roots)
        {
            string key = gi.BuildKey;
            // A missing key gets the studio's own error here. A non-hex key still reaches FileFor
            // and throws ArgumentException.
            if (string.IsNullOrEmpty(key) || key.Length < 16) throw new ZmsException("E20", "no build key for a numbers snapshot", null);
            string dir = Dir(roots);
            Directory.CreateDirectory(dir);
            WriteReadme(dir);
            string file = FileFor(roots, key);
            // The snapshot is written to a .tmp file first and then swapped in, so an interrupted
            // write leaves the previous snapshot intact.
            string tmp = file + ".tmp";
            SnapshotInfo info = new SnapshotInfo();
            info.File = file; info.BuildKey = key; info.ProjectVersion = gi.ProjectVersion; info.CreatedUtc = DateTime.UtcNow; info.Format = FormatVersion; info.AllRecords = true;
            JObject gm = gi.Meta == null ? null : gi.Meta.Obj("game");
            string exeSha = gm == null ? null : gm.Str("exeSha256");
            // Takes the first 16 characters of the hash, or the whole of a shorter one.
            info.Exe16 = exeSha == null ? null : exeSha.Substring(0, Math.Min(16, exeSha.Length));
            info.SteamBuildId = gm == null ? null : gm.Str("steamBuildId");
            info.Store = gm == null ? null : gm.Str("store");
            DateTime idx;
            string idxs = gi.Meta == null ? null : gi.Meta.Str("createdUtc");
            // IndexedUtc stays unset when the meta has no parsable createdUtc, and its header line
            // is then omitted.
            if (idxs != null && DateTime.TryParse(idxs, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out idx)) info.IndexedUtc = idx;
            // Every record with a number in its tree.
            StringBuilder body = new StringBuilder();
            foreach (Record r in gi.Records)
            {
                CfgNode tree;
                try { tree = gi.Tree(r); }
                catch (ZmsException) { continue; }
                if (tree == null) continue;
                Dictionary<string, string> statics = new Dictionary<string, string>(StringComparer.Ordinal);
                PatchSimulator.Flat(tree, "", statics);
                List<KeyValuePair<string, string>> hits = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, string> s in statics) if (IsNumberOrF(s.Value)) hits.Add(s);
                List<KeyValuePair<string, string>> anchors = new List<KeyValuePair<string, string>>();
                // Every record whose tree loads gets an @ line and is counted, even one with no
                // numbers. Anchors are only gathered when it has at least one.
                if (hits.Count > 0) CollectAnchors(tree, "", anchors);
                info.Records++;
                body.Append('@').Append(r.Ref).Append('\n');
                // Anchor lines come before a record's number rows. Load accepts them in any order.
                foreach (KeyValuePair<string, string> a in anchors) { body.Append('~').Append(a.Key).Append('\t').Append(a.Value).Append('\n'); info.AnchorLines++; }
                foreach (KeyValuePair<string, string> h in hits) { body.Append(Clean(h.Key)).Append('\t').Append(h.Value.Trim()).Append('\n'); info.Leaves++; }
            }
            // The header is built after the body because it carries the counts the body produced.
            StringBuilder hdr = new StringBuilder();
            hdr.Append(Format).Append('\t').Append(FormatVersion).Append('\n');
            hdr.Append("buildKey\t").Append(key).Append('\n');
            hdr.Append("projectVersion\t").Append(info.ProjectVersion ?? "").Append('\n');
            hdr.Append("exe16\t").Append(info.Exe16 ?? "").Append('\n');
            hdr.Append("steamBuildId\t").Append(info.SteamBuildId ?? "").Append('\n');
            hdr.Append("store\t").Append(info.Store ?? "").Append('\n');
            hdr.Append("records\t").Append(info.Records.ToString(CultureInfo.InvariantCulture)).Append('\n');
            hdr.Append("leaves\t").Append(info.Leaves.ToString(CultureInfo.InvariantCulture)).Append('\n');
            hdr.Append("anchors\t").Append(info.AnchorLines.ToString(CultureInfo.InvariantCulture)).Append('\n');
            hdr.Append("allRecords\t1\n");
            hdr.Append("createdUtc\t").Append(info.CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
            if (info.IndexedUtc != null) hdr.Append("indexedUtc\t").Append(info.IndexedUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
            hdr.Append("studio\t").Append("0.3.1-beta").Append('\n');
            hdr.Append("---\n");
            // Only one writer at a time within this process, so two writes never share the same
            // .tmp file.
            lock (Gate)
            {
                // FileMode.Create truncates a .tmp file left by an earlier failed write.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
                {
                    byte[] h = new UTF8Encoding(false).GetBytes(hdr.ToString());
                    gz.Write(h, 0, h.Length);
                    byte[] b = new UTF8Encoding(false).GetBytes(body.ToString());
                    gz.Write(b, 0, b.Length);
                }
                // File.Move fails when the target exists, hence File.Replace for an overwrite. No
                // backup copy is kept.
                if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
            }
            // Measured after the swap, so this is the compressed size, which is what counts
            // against the cap.
            info.Bytes = new FileInfo(file).Length;
            Log.Info("numbers snapshot " + info.Key16 + " (game " + (info.ProjectVersion ?? "?") + "): " + info.Records + " records, " + info.Leaves + " numbers, " + info.Bytes + " bytes");
            return info;
        }

        private static string Clean(string path) { return path.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        private static void WriteReadme(string dir)
        {
            string file = Path.Combine(dir, "README.txt");
            if (File.Exists(file)) return;
            File.WriteAllText(file, "Zone Mod Studio: numbers of earlier game versions. GAME DATA, LOCAL ONLY. Do not share or upload this folder.\nZone Mod Studio: числа попередніх версій гри. ДАНІ ГРИ, ЛИШЕ ДЛЯ ЦЬОГО ПК. Не поширюйте цю папку.\n", new UTF8Encoding(false));
        }

        // Header only: record/leaf counts, build info. Reads nothing else, so
        // listing the snapshots and their space usage is fast.
        public static SnapshotInfo ReadInfo(string file)
        {
            try
            {
                SnapshotInfo info = new SnapshotInfo();
                info.File = file;
                info.Bytes = new FileInfo(file).Length;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(gz, new UTF8Encoding(false)))
                {
                    string line = sr.ReadLine();
                    // A file without this exact first line is not a snapshot. Returning null keeps
                    // it out of every list.
                    if (line == null || !line.StartsWith(Format + "\t", StringComparison.Ordinal)) return null;
                    int fv;
                    // An unparsable or non-positive version leaves Format as SnapshotInfo has it.
                    if (int.TryParse(line.Substring(Format.Length + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out fv) && fv > 0) info.Format = fv;
                    // At most 32 header lines are read. A header key written further down would be
                    // ignored.
                    for (int i = 0; i < 32; i++)
                    {
                        string l = sr.ReadLine();
                        if (l == null || l == "---") break;
                        int tab = l.IndexOf('\t');
                        if (tab < 0) continue;
                        string k = l.Substring(0, tab), v = l.Substring(tab + 1);
                        if (k == "buildKey") info.BuildKey = v;
                        else if (k == "projectVersion") info.ProjectVersion = v.Length == 0 ? null : v;
                        else if (k == "exe16") info.Exe16 = v.Length == 0 ? null : v;
                        else if (k == "steamBuildId") info.SteamBuildId = v.Length == 0 ? null : v;
                        else if (k == "store") info.Store = v.Length == 0 ? null : v;
                        else if (k == "allRecords") info.AllRecords = v == "1";
                        else if (k == "anchors") { long t; long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out t); info.AnchorLines = t; }
                        else if (k == "records") { int n; int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n); info.Records = n; }
                        else if (k == "leaves") { long n; long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n); info.Leaves = n; }
                        else if (k == "createdUtc") { DateTime t; if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) info.CreatedUtc = t; }
                        else if (k == "indexedUtc") { DateTime t; if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) info.IndexedUtc = t; }
                    }
                }
                // Only a header with a valid hex build key makes a snapshot. Anything else is
                // treated like a foreign file.
                return info.BuildKey != null && IsKey(info.BuildKey) ? info : null;
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // Loads all the numbers in memory for the diff and the searches.
        public static NumberSet Load(string file)
        {
            NumberSet set = new NumberSet();
            set.Info = ReadInfo(file);
            // The header is read on its own first, then the file is opened again for the body.
            if (set.Info == null) throw new ZmsException("E22", Path.GetFileName(file), null);
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, new UTF8Encoding(false)))
            {
                string line;
                bool past = false;
                // ~ lines are anchors only in format 2 and later. In a format-1 file, a ~ line
                // with a tab would be read as an ordinary row.
                bool v2 = set.Info.Format >= 2;
                Dictionary<string, string> cur = null;
                Dictionary<string, string> curA = null;
                string curRef = null;
                while ((line = sr.ReadLine()) != null)
                {
                    // Skips the header, up to and including the --- line.
                    if (!past) { past = line == "---"; continue; }
                    if (line.StartsWith("@", StringComparison.Ordinal))
                    {
                        cur = new Dictionary<string, string>(StringComparer.Ordinal);
                        curRef = line.Substring(1);
                        // A record gets an Anchors entry only once its first anchor line appears.
                        curA = null;
                        // A repeated @REF replaces the earlier record's rows.
                        set.Records[curRef] = cur;
                        continue;
                    }
                    int tab = line.IndexOf('\t');
                    if (v2 && line.StartsWith("~", StringComparison.Ordinal))
                    {
                        // tab > 1 requires a non-empty path between the ~ and the tab.
                        if (curRef != null && tab > 1)
                        {
                            if (curA == null) { curA = new Dictionary<string, string>(StringComparer.Ordinal); set.Anchors[curRef] = curA; }
                            curA[line.Substring(1, tab - 1)] = line.Substring(tab + 1);
                        }
                        continue;
                    }
                    // Rows before the first @ line or without a tab are dropped, and a repeated
                    // path keeps its last value. Values stay strings.
                    if (cur != null && tab > 0) cur[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            }
            return set;
        }

        // All snapshot files, in order of age.
        public static List<SnapshotInfo> List(DataRoots roots)
        {
            List<SnapshotInfo> all = new List<SnapshotInfo>();
            string dir = Dir(roots);
            if (!Directory.Exists(dir)) return all;
            // Only finished files match. A .tmp left by Write ends in .tmp and is not listed.
            foreach (string f in Directory.GetFiles(dir, "*" + Extension))
            {
                SnapshotInfo i = ReadInfo(f);
                if (i != null) all.Add(i);
            }
            // Prune drops from the front of this list, so this order decides which snapshot goes
            // first. Equal ages fall back to the earlier CreatedUtc.
            all.Sort(delegate(SnapshotInfo a, SnapshotInfo b)
            {
                int c = a.Age.CompareTo(b.Age);
                return c != 0 ? c : a.CreatedUtc.CompareTo(b.CreatedUtc);
            });
            return all;
        }

        public static long TotalBytes(DataRoots roots)
        {
            long total = 0;
            foreach (SnapshotInfo i in List(roots)) total += i.Bytes;
            return total + ExtraBytes(roots); // the history and the diffs count against the cap too
        }

        // Everything the timeline writes besides the per-build copies: the
        // history index and the diff cache.
        public static string DiffDir(DataRoots roots) { return Path.Combine(Dir(roots), "diffs"); }
        public static string HistoryFile(DataRoots roots) { return Path.Combine(Dir(roots), "history.idx.gz"); }
        public static long ExtraBytes(DataRoots roots)
        {
            long total = 0;
            try
            {
                string h = HistoryFile(roots);
                if (File.Exists(h)) total += new FileInfo(h).Length;
                string d = DiffDir(roots);
                if (Directory.Exists(d)) foreach (string f in Directory.GetFiles(d, "*.zmsdiff.gz")) total += new FileInfo(f).Length;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return total;
        }

        // Cached diffs whose two builds are both gone (neither snapshot
        // exists): such a diff can never be asked for again, so an over-cap
        // prune drops it. A diff with a side still on disk is never an orphan.
        private static List<string> OrphanDiffs(DataRoots roots, HashSet<string> alive)
        {
            List<string> orphans = new List<string>();
            string dir = DiffDir(roots);
            if (!Directory.Exists(dir)) return orphans;
            foreach (string f in Directory.GetFiles(dir, "*.zmsdiff.gz"))
            {
                string name = Path.GetFileName(f);
                // A diff name must be 16 characters, a -, then 16 more: the key16s of its two
                // builds.
                if (name.IndexOf('-') != 16 || name.Length < 33) continue;
                string current = name.Substring(0, 16), old = name.Substring(17, 16);
                // alive holds the key16 of each listed snapshot, compared ignoring case.
                if (!alive.Contains(current) && !alive.Contains(old)) orphans.Add(f);
            }
            return orphans;
        }

        // Removes the oldest snapshots until the total is within the cap, never
        // the keep key (the game on the station), never the last snapshot left;
        // if snapshots alone can't make room, orphaned diffs follow (only on a
        // real prune, never in the preview). Returns the pruned key16 list.
        public static List<string> Prune(DataRoots roots, long capBytes, string keepKey)
        {
            return Prune(roots, capBytes, keepKey, false);
        }
        public static List<string> WouldDrop(DataRoots roots, long capBytes, string keepKey)
        {
            return Prune(roots, capBytes, keepKey, true);
        }
        private static List<string> Prune(DataRoots roots, long capBytes, string keepKey, bool dryRun)
        {
            List<string> dropped = new List<string>();
            List<SnapshotInfo> all = List(roots);
            // The history index and the diffs count against the cap as well.
            long total = ExtraBytes(roots);
            foreach (SnapshotInfo i in all) total += i.Bytes;
            string dir = Dir(roots);
            // Stops as soon as the total fits, or when only one snapshot would remain. A skipped
            // keep key still counts as remaining.
            for (int i = 0; i < all.Count && total > capBytes && all.Count - dropped.Count > 1; i++)
            {
                SnapshotInfo s = all[i];
                if (keepKey != null && s.BuildKey != null && string.Equals(s.BuildKey, keepKey, StringComparison.OrdinalIgnoreCase)) continue;
                // A file outside the snapshot dir is neither deleted nor subtracted, so its bytes
                // keep counting.
                if (PathRules.Within(dir, s.File))
                {
                    // Subtracted even in a dry run, so WouldDrop reports the same list a real
                    // prune would delete.
                    total -= s.Bytes; dropped.Add(s.Key16);
                    if (!dryRun)
                    {
                        File.Delete(s.File);
                        Log.Info("numbers snapshot " + s.Key16 + " (game " + (s.ProjectVersion ?? "?") + ") dropped: the snapshots are over " + (capBytes / (1024 * 1024)) + " MB");
                    }
                }
            }
            // The cached diffs only: the history index stays.
            if (!dryRun && total > capBytes)
            {
                HashSet<string> alive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Listed again after the deletions, so only snapshots still on disk keep a diff
                // alive.
                foreach (SnapshotInfo s in List(roots)) alive.Add(s.Key16);
                foreach (string f in OrphanDiffs(roots, alive))
                {
                    if (total <= capBytes) break;
                    if (!PathRules.Within(dir, f)) break;
                    long size = new FileInfo(f).Length;
                    // The size is read before the delete. The loop stops as soon as the total
                    // fits.
                    File.Delete(f); total -= size;
                    Log.Info("numbers diff " + Path.GetFileName(f) + " dropped: both game versions are gone and the snapshots are over the room");
                }
            }
            return dropped;
        }

        // Writes any indexed-but-missing build snapshot, rewrites outdated ones,
        // prunes the oldest while over cap. Returns the snapshots created in this
        // call (empty if all builds were already remembered).
        public static List<SnapshotInfo> Ensure(DataRoots roots, GameIndex current, long capBytes)
        {
            return Ensure(roots, current, capBytes, null);
        }
        // failedDirs: cache dirs whose snapshot could not be made are appended,
        // so the caller can remember them and not retry the same failing dir.
        public static List<SnapshotInfo> Ensure(DataRoots roots, GameIndex current, long capBytes, List<string> failedDirs)
        {
            List<SnapshotInfo> created = new List<SnapshotInfo>();
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> outdated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SnapshotInfo s in List(roots)) { have.Add(s.BuildKey); if (s.Outdated) outdated.Add(s.BuildKey); }
            List<string> dirs = new List<string>();
            if (Directory.Exists(roots.CacheDir))
                foreach (string d in Directory.GetDirectories(roots.CacheDir))
                    if (!d.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && d.IndexOf(".old-", StringComparison.OrdinalIgnoreCase) < 0 && CacheStore.IsComplete(d)) dirs.Add(d);
            foreach (string d in dirs)
            {
                try
                {
                    // The open game's own index is reused instead of being loaded again from its
                    // dir.
                    GameIndex gi = current != null && current.Dir != null && string.Equals(PathRules.Full(current.Dir), PathRules.Full(d), StringComparison.OrdinalIgnoreCase) ? current : null;
                    string key = gi != null ? gi.BuildKey : KeyOf(d);
                    if (key == null) continue;
                    if (have.Contains(key) && !outdated.Contains(key)) continue;
                    if (gi == null) gi = CacheStore.Load(d);
                    // Remove reports whether this write is an upgrade.
                    bool wasOutdated = outdated.Remove(key);
                    SnapshotInfo made = Write(gi, roots); // overwrites an old-format file
                    if (wasOutdated) Log.Info("numbers snapshot " + made.Key16 + " upgraded to format " + FormatVersion + " with every record");
                    else created.Add(made);
                    // With the key in have and off the outdated set, a later dir with the same key
                    // is skipped in this call.
                    have.Add(key);
                }
                catch (Exception ex)
                {
                    // A snapshot that cannot be made (the folder is read-only,
                    // the profile is away) must never fail a load; the dir is
                    // reported so the caller need not retry it.
                    Log.Warn("numbers snapshot of " + Path.GetFileName(d) + " not made: " + ex.Message);
                    if (failedDirs != null) failedDirs.Add(d);
                }
            }
            // The game on the station: an outdated snapshot of it is rewritten
            // with every record.
            if (current != null && current.Dir != null && CacheStore.IsComplete(current.Dir))
            {
                // This also reaches a current game whose dir is not one of the cache dirs walked
                // above. A failure is logged, never thrown.
                try { UpgradeCurrent(current, roots); }
                catch (Exception ex) { Log.Warn("numbers snapshot of the current game not upgraded: " + ex.Message); }
            }
            // Runs even when nothing was written, always sparing the open game's build.
            Prune(roots, capBytes, current == null ? null : current.BuildKey);
            return created;
        }

        /// <summary>The snapshot of the game now open, when it has none yet or an outdated one.</summary>
        public static List<SnapshotInfo> Ensure(GameIndex current, DataRoots roots)
        {
            List<SnapshotInfo> made = new List<SnapshotInfo>();
            if (current == null || !IsKey(current.BuildKey)) return made;
            SnapshotInfo have = ReadInfo(FileFor(roots, current.BuildKey));
            if (have == null) made.Add(Write(current, roots));
            else if (have.Outdated) UpgradeCurrent(current, roots);
            Prune(roots, Cap(roots), current.BuildKey);
            return made;
        }

        /// <summary>Snapshots of every other indexed build kept in the cache, which needs no open
        /// game; returns the ones made.</summary>
        public static List<SnapshotInfo> Seed(DataRoots roots)
        {
            return Ensure(roots, null, Cap(roots));
        }

        private static long Cap(DataRoots roots)
        {
            try { return CapBytes(File.Exists(roots.SettingsFile) ? Json.ReadFile(roots.SettingsFile) : null); }
            catch (Exception) { return CapBytes(null); }
        }

        public static string KeyOf(string cacheDir)
        {
            // A missing or unreadable meta.json gives null, and the dir is skipped.
            try { return ZoneModStudio.Core.Text.Json.ReadFile(Path.Combine(cacheDir, "meta.json")).Str("buildKey"); }
            catch (Exception) { return null; }
        }
    }
}
