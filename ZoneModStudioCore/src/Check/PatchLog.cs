/*
 * Reads a game log and proves, per build edit, whether the loader's node-patching lines show that
 * edit landed. ReadFile reads the bytes once and hands them to LogCheck.Parse and to Parse. Parse
 * keeps only the lines after the last log-open line, and ParseLine turns each loader line into a
 * typed PatchEvent; PatchLogResult carries the line counts. Match then cuts the events to the
 * latest load and, for each edit, finds its file's apply line, the window of lines that file
 * produced, and the node line carrying the written value. Overrides then looks for later writes.
 * Replaced and Summary only count the resulting EditProof statuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Check {
    public static class PatchLog {
        /// <summary>
        /// The log category whose lines ParseLine reads; it must appear right after the optional
        /// timestamp prefix, followed by ": ".
        /// </summary>
        public const string Category = "LogParserNodePatching";

        /// <summary>
        /// The same text as Section and Key joined, each ending in CRLF.
        /// </summary>
        public const string EngineIniBlock = "[GSC.Log.Shipping]\r\nLogParserNodePatching=Verbose\r\n";

        public const string Section = "[GSC.Log.Shipping]";
        public const string Key = "LogParserNodePatching=Verbose";

        public const int MaxLines = 400;

        /// <summary>
        /// Buffers the whole reader before parsing, because Parse first needs to find the last
        /// log-open line.
        /// </summary>
        public static PatchLogResult Parse(TextReader r) {
            var all = new List<string>();
            string l;
            while ((l = r.ReadLine()) != null) all.Add(l);
            return Parse(all);
        }

        /// <summary>
        /// If no log-open line exists, start stays 0 and the whole input counts as one session.
        /// </summary>
        public static PatchLogResult Parse(IList<string> lines) {
            int start = 0;
            // Every load starts with the line the standard loader opens its log with, so the last
            // one is the latest run. Anything before it is a previous session's.
            for (int i = 0; i < lines.Count; i++) {
                // The prefix and a trailing CR are stripped and the text is trimmed, so the
                // anchored OpenLine pattern can match the bare message.
                string body = Strip(lines[i]).Trim();
                if (OpenLine.IsMatch(body)) start = i;
            }
            var r = new PatchLogResult();
            for (int i = start; i < lines.Count; i++) {
                // Lines counts every scanned line from start onward; PatchLines and Unknown are
                // raised inside ParseLine.
                r.Lines++;
                // Event line numbers are 1-based positions in the full input, not offsets from
                // start.
                var e = ParseLine(lines[i], i + 1, r);
                if (e != null) r.Events.Add(e);
            }
            return r;
        }

        // Not every line carries a timestamp prefix.
        public static string Strip(string line) {
            // A null line becomes "", so callers never get null back.
            if (line == null) return "";
            // The prefix is a bracketed date-time with milliseconds followed by a bracketed,
            // possibly space-padded number.
            var m = Prefix.Match(line);
            // Splitting CRLF text on '\n' leaves a '\r' at the end, and the '$'-anchored patterns
            // would then fail, so it is trimmed here.
            return (m.Success ? line.Substring(m.Length) : line).TrimEnd('\r');
        }

        /// <summary>
        /// Splits on " --&gt; " and trims each part, so "A --&gt; B --&gt; C" gives [A, B, C]; null
        /// or "" gives a single empty segment.
        /// </summary>
        public static List<string> SplitPath(string p) {
            var seg = new List<string>();
            foreach (var x in (p ?? "").Split(new[] { " --> " }, StringSplitOptions.None)) seg.Add(x.Trim());
            return seg;
        }

        /// <summary>
        /// Returns null both for lines outside the category (not counted at all) and for category
        /// lines no pattern matches (counted in Unknown); counts may be null.
        /// </summary>
        public static PatchEvent ParseLine(string raw, int lineNo, PatchLogResult counts) {
            string body = Strip(raw);
            const string kw = "LogParserNodePatching: ";
            if (!body.StartsWith(kw, StringComparison.Ordinal)) return null;
            if (counts != null) counts.PatchLines++;
            string msg = body.Substring(kw.Length);
            var e = new PatchEvent { Line = lineNo, Raw = body };

            // The first pattern that matches wins, and A, B, File and Target mean different things
            // per kind, as set in each branch.
            Match m;
            if ((m = FolderStartRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.FolderStart;
                // For a folder start, A is the file count and File holds the source folder, not a
                // single file.
                e.A = Int(m.Groups[1].Value); e.File = m.Groups[2].Value; e.Target = m.Groups[3].Value;
            } else if ((m = FolderDoneRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.FolderDone;
                // A is the number of files applied and B the number attempted.
                e.A = Int(m.Groups[1].Value); e.B = Int(m.Groups[2].Value); e.Target = m.Groups[3].Value;
            } else if ((m = FileAppliedRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.FileApplied;
                e.File = m.Groups[1].Value; e.Target = m.Groups[2].Value;
            } else if ((m = FileFailedRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.FileFailed;
                e.File = m.Groups[1].Value; e.Target = m.Groups[2].Value;
            } else if ((m = ReplaceStructRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.ReplaceStruct;
                // A and B are the child counts before and after the struct replace.
                e.Path = SplitPath(m.Groups[1].Value); e.A = Int(m.Groups[2].Value); e.B = Int(m.Groups[3].Value);
            } else if ((m = ReplaceRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.Replace;
                e.Path = SplitPath(m.Groups[1].Value); e.Old = m.Groups[2].Value; e.New = m.Groups[3].Value;
            } else if ((m = AddStructRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.AddStruct;
                e.Path = SplitPath(m.Groups[1].Value); e.A = Int(m.Groups[2].Value);
            } else if ((m = AddRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.Add;
                e.Path = SplitPath(m.Groups[1].Value); e.New = m.Groups[2].Value;
            } else if ((m = RemoveRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.Remove;
                e.Path = SplitPath(m.Groups[1].Value);
            } else if ((m = ConflictRx.Match(msg)).Success) {
                e.Kind = PatchEventKind.Conflict;
                e.Path = SplitPath(m.Groups[1].Value); e.File = m.Groups[2].Value;
                string what = m.Groups[3].Value;
                // The pattern admits only three wordings, so anything that is not replacing or
                // removing must be the re-adding one.
                e.ConflictKind = what.StartsWith("replacing", StringComparison.Ordinal) ? "replacing"
                               : what.StartsWith("removing", StringComparison.Ordinal) ? "removing" : "readding";
            } else {
                // Lines that carry the category prefix but have an unrecognised message are
                // tallied here and produce no event.
                if (counts != null) counts.Unknown++;
                return null;
            }
            return e;
        }

        /// <summary>
        /// The patterns guarantee digits, so 0 only comes back when the number overflows an int.
        /// </summary>
        static int Int(string s) {
            int v;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // ---- matching a build to its lines -------------------------------------------------------

        public static string NormPath(string p) { return (p ?? "").Replace('\\', '/').ToLowerInvariant(); }

        // A log path is where the loader found the file, and that may be a junction or a different
        // drive letter, so the build's name and the file's name are allowed to agree instead.
        public static bool FileMatches(string logFile, string buildPath) {
            // Either path being null or empty never matches.
            if (string.IsNullOrEmpty(logFile) || string.IsNullOrEmpty(buildPath)) return false;
            // Both paths are slash-normalised and lowercased, and a leading slash is dropped so
            // relative and rooted forms compare alike.
            string a = NormPath(logFile).TrimStart('/'), b = NormPath(buildPath).TrimStart('/');
            // The "/" before the suffix keeps "xzms_a.cfg" from matching "zms_a.cfg";
            // "d:/game/mods/zms_a.cfg" does match "mods/zms_a.cfg".
            if (a == b || a.EndsWith("/" + b, StringComparison.Ordinal) || b.EndsWith("/" + a, StringComparison.Ordinal)) return true;
            string fa = ShortFile(a), fb = ShortFile(b);
            // The bare-name fallback only applies to names starting "zms_"; both names are already
            // lowercased, so "ZMS_" counts too.
            return fa.StartsWith("zms_", StringComparison.Ordinal) && fa == fb;
        }

        // The name of the folder a build's file sits in.
        public static string TableOf(string buildPath) {
            // The result is lowercased, like everything NormPath returns.
            string n = NormPath(buildPath);
            int slash = n.LastIndexOf('/');
            // No slash, or only a leading one, means there is no parent folder, so the result is
            // null.
            if (slash <= 0) return null;
            int sep = n.LastIndexOf('/', slash - 1);
            // For "a/Table/file.cfg", slash=7 and sep=1, giving "table"; for "Table/file.cfg", sep
            // is -1 and the substring starts at 0.
            return n.Substring(sep + 1, slash - sep - 1);
        }

        // A logged path may or may not start with the folder's name; both refer to the same place.
        public static bool PathIs(List<string> path, List<string> seg, int k, string table) {
            // Compares a logged path with the first k segments of seg, a prefix and not a suffix,
            // optionally behind the table name. For seg [Root, Block, Leaf], k=2, both [Root,
            // Block] and [Table, Root, Block] match.
            if (k <= 0 || k > seg.Count) return false;
            int off;
            if (path.Count == k) off = 0;
            else if (path.Count == k + 1 && table != null && string.Equals(path[0], table, StringComparison.OrdinalIgnoreCase)) off = 1;
            else return false;
            for (int j = 0; j < k; j++)
                if (!string.Equals(path[off + j], seg[j], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// k stops before seg.Count, so only strict ancestors of the edited node count; the node
        /// itself is left to PathEndsWith.
        /// </summary>
        static bool OnBlock(PatchEvent e, List<string> seg, string table) {
            for (int k = 1; k < seg.Count; k++) if (PathIs(e.Path, seg, k, table)) return true;
            return false;
        }

        // Writes to an enclosing block count too: replacing or removing the block takes the row with it.
        static bool Affects(PatchEvent e, List<string> seg, string table) {
            // Plain sets hit only the exact node; struct replaces, struct adds and removes also
            // hit any enclosing block. Conflicts and file or folder lines never count as writes.
            switch (e.Kind) {
                case PatchEventKind.Replace:
                case PatchEventKind.Add:
                    return PathEndsWith(e.Path, seg);
                case PatchEventKind.ReplaceStruct:
                case PatchEventKind.AddStruct:
                case PatchEventKind.Remove:
                    return PathEndsWith(e.Path, seg) || OnBlock(e, seg, table);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unlike NormPath, the case is kept, so the name can be shown as logged.
        /// </summary>
        public static string ShortFile(string p) {
            string n = (p ?? "").Replace('\\', '/');
            int i = n.LastIndexOf('/');
            return i < 0 ? n : n.Substring(i + 1);
        }

        public static bool PathEndsWith(List<string> path, List<string> suffix) {
            // An empty suffix never matches. [Table, Root, Leaf] ends with [Root, Leaf], compared
            // case-insensitively.
            if (path.Count < suffix.Count || suffix.Count == 0) return false;
            int off = path.Count - suffix.Count;
            for (int i = 0; i < suffix.Count; i++)
                if (!string.Equals(path[off + i], suffix[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Equal values may still differ textually ("100" / "100.0"), so numbers are compared by value.
        public static bool SameValue(string logged, string written) {
            // A null on either side is never equal, even to another null.
            if (logged == null || written == null) return false;
            double x, y;
            if (Numeric(logged, out x) && Numeric(written, out y))
                return Math.Abs(x - y) <= Math.Max(Math.Abs(x), Math.Abs(y)) * 1e-6 || Math.Abs(x - y) < 1e-12;
            // If either side is not numeric, the values are compared as trimmed text,
            // case-sensitively.
            return string.Equals(logged.Trim(), written.Trim(), StringComparison.Ordinal);
        }

        // A percentage sign, a float's "f" suffix and a trailing dot do not decide whether two
        // values are equal.
        public static bool Numeric(string s, out double v) {
            // Each suffix is removed at most once and in this order: "50%" gives 50, "1.5f" gives
            // 1.5, "2.f" gives 2, and "f" alone becomes empty and is not numeric.
            v = 0;
            string t = (s ?? "").Trim();
            if (t.EndsWith("%", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1);
            if (t.EndsWith("f", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 1);
            if (t.EndsWith(".", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1);
            return t.Length > 0 && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // When a target was patched more than once, the log holds several loads; everything from
        // the earliest of the last folder starts per target onward belongs to the latest one.
        static List<PatchEvent> LastLoad(PatchLogResult log) {
            // Holds the index of the last folder start seen for each normalised target.
            var lastStart = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < log.Events.Count; i++) {
                var e = log.Events[i];
                if (e.Kind == PatchEventKind.FolderStart) lastStart[NormPath(e.Target)] = i;
            }
            int first = int.MaxValue;
            int most = 0;
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in log.Events) {
                if (e.Kind != PatchEventKind.FolderStart) continue;
                var k = NormPath(e.Target);
                // Counts folder starts per target; most ends up as the highest count.
                int was; seen.TryGetValue(k, out was); seen[k] = was + 1;
                most = Math.Max(most, was + 1);
            }
            // If no target was started twice, including when there are no folder starts at all,
            // every event is kept.
            if (most <= 1) return log.Events;
            // Targets A starting at 0 and 10 and B starting only at 5 give first=5, so B's start
            // and A's second load are both kept.
            foreach (int i in lastStart.Values) first = Math.Min(first, i);
            var rest = new List<PatchEvent>();
            for (int i = first; i < log.Events.Count; i++) rest.Add(log.Events[i]);
            return rest;
        }

        /// <summary>
        /// The same as the full overload with no ambiguity test, so overrides are always checked.
        /// </summary>
        public static List<EditProof> Match(PatchLogResult log, IList<BuildManifest> builds, DateTime? sessionUtc) {
            return Match(log, builds, sessionUtc, null);
        }

        /// <summary>
        /// Yields one proof per edit of every build, in build and then edit order; null builds give
        /// an empty list.
        /// </summary>
        public static List<EditProof> Match(PatchLogResult log, IList<BuildManifest> builds, DateTime? sessionUtc,
                                            Func<BuildEditLite, bool> ambiguous) {
            var proofs = new List<EditProof>();
            if (builds == null) return proofs;
            var events = log == null ? new List<PatchEvent>() : LastLoad(log);
            bool enabled = log != null && log.Enabled;
            bool verbose = log != null && log.Verbose;
            // Any apply line at all means the loader ran, so a missing apply line for our file can
            // be reported as not applied.
            bool loaderSeen = events.Exists(e => e.Kind == PatchEventKind.FileApplied);

            foreach (var b in builds) {
                // The session must have started more than two seconds before the build's install
                // time; if either time is unknown, the log is not treated as older.
                bool pre = b.InstalledUtc.HasValue && sessionUtc.HasValue
                           && sessionUtc.Value < b.InstalledUtc.Value.AddSeconds(-2);
                foreach (var ed in b.Edits) {
                    var p = new EditProof { Mod = b, Edit = ed };
                    proofs.Add(p);

                    // These early reasons are tried in this order and leave Status unset.
                    if (log != null && log.Unreadable) { p.Reason = log.State; continue; }
                    if (log == null || !log.LogFound) { p.Reason = "nolog"; continue; }
                    if (pre) { p.Reason = "older"; continue; }
                    if (!enabled) { p.Reason = "off"; continue; }

                    // With no file found, the file-matching steps below are skipped and FileName
                    // and table stay null.
                    var file = FileOf(b, ed);
                    p.FileName = file == null ? null : ShortFile(file.Path);
                    string table = file == null ? null : TableOf(file.Path);
                    // The edit's full node path, root first, matched against the tail of logged
                    // paths.
                    var seg = new List<string> { ed.Root };
                    seg.AddRange(ed.Path);

                    int applied = -1;
                    bool failed = false;
                    // All kept events are scanned: applied ends at the last apply line for this
                    // file, and any failure line sets failed.
                    for (int i = 0; i < events.Count; i++) {
                        var e = events[i];
                        if (file != null && e.Kind == PatchEventKind.FileApplied && FileMatches(e.File, file.Path)) {
                            applied = i;
                            AddLine(p, e);
                        } else if (file != null && e.Kind == PatchEventKind.FileFailed && FileMatches(e.File, file.Path)) {
                            failed = true; AddLine(p, e);
                        }
                    }

                    // A failure counts only when the file has no apply line at all.
                    if (failed && applied < 0) {
                        // The loader found the file but could not apply it.
                        p.Status = StatusKind.No;
                        p.Reason = "failed";
                        continue;
                    }
                    // Failure lines carry a Warning prefix rather than Verbose, so they are
                    // checked before this test; node lines need verbose logging.
                    if (!verbose) { p.Reason = "notverbose"; continue; }
                    // The loader applied other files but never this one.
                    if (applied < 0 && loaderSeen) { p.Status = StatusKind.NotYet; p.Reason = "notapplied"; continue; }

                    // The file's lines run until the loader moves on to the same target again.
                    int scanFrom = applied >= 0 ? applied + 1 : 0;
                    int scanTo = events.Count;
                    if (applied >= 0) {
                        string fromPath = NormPath(events[applied].Target);
                        for (int i = scanFrom; i < events.Count; i++) {
                            var e = events[i];
                            if ((e.Kind == PatchEventKind.FileApplied || e.Kind == PatchEventKind.FileFailed
                                 || e.Kind == PatchEventKind.FolderStart || e.Kind == PatchEventKind.FolderDone)
                                && NormPath(e.Target) == fromPath) { scanTo = i; break; }
                        }
                    }

                    // The test comes from the caller; a true result skips the override check
                    // below.
                    p.Ambiguous = ambiguous != null && ambiguous(ed);

                    // Our line is matched by its path and its new value.
                    int ours = -1;
                    // Takes the first set in the window whose path ends with the edit's path and
                    // whose new value equals the written value.
                    for (int i = scanFrom; i < scanTo; i++) {
                        var e = events[i];
                        if ((e.Kind == PatchEventKind.Replace || e.Kind == PatchEventKind.Add)
                            && PathEndsWith(e.Path, seg) && SameValue(e.New, ed.Written)) { ours = i; break; }
                    }

                    if (ours >= 0) {
                        var e = events[ours];
                        AddLine(p, e);
                        // An Add means the node was new (Mine); a Replace changed an existing
                        // value (Yes).
                        p.Status = e.Kind == PatchEventKind.Add ? StatusKind.Mine : StatusKind.Yes;
                        p.Reason = e.Kind == PatchEventKind.Add ? "added" : "replaced";
                        p.Old = e.Old; p.New = e.New;
                        // A later write to the same node or its block may still override it.
                        if (!p.Ambiguous) Overrides(p, events, applied >= 0 ? scanTo : ours + 1, seg, table,
                                                    applied >= 0 ? NormPath(events[applied].Target) : null, file);
                        continue;
                    }

                    // The file was applied but our node was not written; an added block means only
                    // part of it landed.
                    if (applied >= 0) {
                        // Without an apply line we only get here if no file was applied anywhere,
                        // and the whole event list was scanned.
                        p.Status = StatusKind.NotYet; p.Reason = "notreplaced";
                        for (int i = scanFrom; i < scanTo; i++) {
                            var e = events[i];
                            // k=1 means a struct node was added at the edit's root, alone or
                            // behind the table name.
                            if (e.Kind == PatchEventKind.AddStruct && PathIs(e.Path, seg, 1, table)) {
                                p.Reason = "partial"; AddLine(p, e);
                                break;
                            }
                        }
                    } else {
                        // No apply line for this file, and no node line in the whole log matched
                        // the edit.
                        p.Status = StatusKind.NotYet; p.Reason = "notapplied";
                    }
                }
            }
            return proofs;
        }

        // The last write to this path after our line decides; a conflict warning, or else the file
        // applied before that write, names who wrote it.
        static void Overrides(EditProof p, List<PatchEvent> events, int scanFrom, List<string> seg, string table,
                              string target, BuildFileLite file) {
            int later = -1;
            // Keeps the index of the last write that hits the node or one of its blocks.
            for (int i = scanFrom; i < events.Count; i++) if (Affects(events[i], seg, table)) later = i;
            if (later < 0) return;
            var w = events[later];
            bool sets = w.Kind == PatchEventKind.Replace || w.Kind == PatchEventKind.Add;
            // A last write of the same value leaves the edit in force.
            if (sets && SameValue(w.New, p.Edit.Written)) return;

            p.Status = StatusKind.Caution;
            // "removed" covers any struct replace, struct add or remove on the node or a block,
            // not only removals.
            p.Reason = sets ? "overridden" : "removed";
            p.OtherValue = sets ? w.New : null;
            AddLine(p, w);
            // The newest conflict warning from scanFrom to the end that touches the node or a
            // block names the other patch.
            for (int i = events.Count - 1; i >= scanFrom; i--) {
                var e = events[i];
                if (e.Kind == PatchEventKind.Conflict && (PathEndsWith(e.Path, seg) || OnBlock(e, seg, table))) {
                    p.OtherFile = ShortFile(e.File);
                    AddLine(p, e);
                    return;
                }
            }
            // Target is null when our file had no apply line, so there is no apply line to fall
            // back on.
            if (target == null) return;
            // Walks back from the overriding write to the nearest apply line for the same target,
            // skipping our own file's apply lines.
            for (int i = later; i >= scanFrom; i--) {
                var e = events[i];
                if (e.Kind == PatchEventKind.FileApplied && NormPath(e.Target) == target) {
                    if (file != null && FileMatches(e.File, file.Path)) continue;
                    p.OtherFile = ShortFile(e.File);
                    return;
                }
            }
        }

        static void AddLine(EditProof p, PatchEvent e) {
            string line = LogCheck.Redact(e.Raw);
            // Lines pass through LogCheck.Redact first; duplicates are skipped and at most 8 lines
            // are kept, so later ones are dropped.
            if (!p.Lines.Contains(line) && p.Lines.Count < 8) p.Lines.Add(line);
        }

        /// <summary>
        /// Files must share the edit's Pack. An edit with a Bin takes the file with the same Bin,
        /// or null if none has it; an edit without one takes the first file with that Pack.
        /// </summary>
        public static BuildFileLite FileOf(BuildManifest b, BuildEditLite ed) {
            BuildFileLite pathPin = null;
            foreach (var f in b.Files) {
                if (!string.Equals(f.Pack, ed.Pack, StringComparison.Ordinal)) continue;
                if (ed.Bin != null && string.Equals(f.Bin, ed.Bin, StringComparison.Ordinal)) return f;
                if (ed.Bin == null && pathPin == null) pathPin = f;
            }
            return pathPin;
        }

        public static int Replaced(IList<EditProof> proofs, out int total) {
            total = 0;
            int n = 0;
            foreach (var p in proofs) {
                total++;
                // Caution counts as landed, because our line was written even though something
                // later overrode it.
                if (p.Status == StatusKind.Yes || p.Status == StatusKind.Mine || p.Status == StatusKind.Caution) n++;
            }
            return n;
        }

        public static PatchLogResult ReadFile(string path) {
            LogCheckResult ignored;
            return ReadFile(path, out ignored);
        }

        public static PatchLogResult ReadFile(string path, out LogCheckResult session) {
            session = null;
            var r = new PatchLogResult();
            // A missing file marks LogFound false; the other failure states below leave it
            // untouched.
            if (path == null || !File.Exists(path)) { r.LogFound = false; r.State = "missing"; return r; }
            try {
                var fi = new FileInfo(path);
                // The cap is 64 MiB (64L << 20 = 67108864 bytes), measured before the file is
                // opened.
                if (fi.Length > 64L << 20) { r.State = "toolarge"; return r; }
                byte[] bytes;
                // Sharing read, write and delete lets another process keep the log open while it
                // is read.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // The buffer is capped again in case the file grew after the size check.
                    bytes = new byte[Math.Min(fs.Length, (long)(64L << 20))];
                    int got = 0;
                    // Read may return fewer bytes than asked for, so it loops until the buffer is
                    // full or the stream ends.
                    while (got < bytes.Length) { int k = fs.Read(bytes, got, bytes.Length - got); if (k <= 0) break; got += k; }
                    // Shrinks the buffer if the file was shorter than its reported length.
                    if (got < bytes.Length) Array.Resize(ref bytes, got);
                }
                // Read once and handed to the session parser as well.
                session = LogCheck.Parse(bytes, null, null);
                // Bytes takes the size FileInfo reported before reading, not the number of bytes
                // read.
                session.Bytes = fi.Length;
                // Splits only on '\n'; Strip removes the leftover '\r' from each line.
                var parsed = Parse(LogCheck.Decode(bytes).Split('\n'));
                // State and the session start are set on the parsed result, not on r.
                parsed.State = "ok";
                parsed.SessionStartUtc = session.SessionStartUtc;
                return parsed;
            } catch (IOException) { r.State = "locked"; return r; }
            catch (UnauthorizedAccessException) { r.State = "locked"; return r; }
        }

        /// <summary>
        /// For example, "patchlog: ok, 12 loader line(s), 10 event(s), replaced 3 of 5"; a null log
        /// prints "none" and a null state "?".
        /// </summary>
        public static string Summary(PatchLogResult log, IList<EditProof> proofs) {
            var sb = new System.Text.StringBuilder("patchlog: ");
            sb.Append(log == null ? "none" : (log.State ?? "?") + ", " + log.PatchLines + " loader line(s), " + log.Events.Count + " event(s)");
            int _t;
            int n = Replaced(proofs ?? new List<EditProof>(), out _t);
            sb.Append(", replaced ").Append(n).Append(" of ").Append(_t);
            return sb.ToString();
        }

        /// <summary>
        /// Matches a bracketed date-time with dots, a dash and colon-separated milliseconds,
        /// followed by a bracketed, possibly space-padded number.
        /// </summary>
        static readonly Regex Prefix = new Regex(@"^\[\d{4}\.\d\d\.\d\d-\d\d\.\d\d\.\d\d:\d{3}\]\[\s*\d+\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matched against the whole stripped, trimmed line.
        /// </summary>
        static readonly Regex OpenLine = new Regex(@"^Log file open, \d\d/\d\d/\d\d \d\d:\d\d:\d\d$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Every pattern is anchored at both ends, and its quoted groups are greedy.
        /// </summary>
        static readonly Regex FolderStartRx = new Regex(@"^Applying (\d+) \.cfg files as patches from '(.*)' to '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex FolderDoneRx  = new Regex(@"^Successfully applied (\d+) of (\d+) \.cfg files as patches to '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex FileAppliedRx = new Regex(@"^Verbose: Applying cfg file '(.*)' as patch to '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex FileFailedRx  = new Regex(@"^Warning: Failed to append from file '(.*)'\. Failed to apply \.cfg file as patch to '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex ReplaceRx     = new Regex(@"^Verbose: Replacing node '(.*)': '(.*)' to '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex ReplaceStructRx = new Regex(@"^Verbose: Replacing struct node '(.*)' \((\d+) to (\d+) children\)$", RegexOptions.CultureInvariant);
        static readonly Regex AddRx         = new Regex(@"^Verbose: Adding node '(.*)' = '(.*)'$", RegexOptions.CultureInvariant);
        static readonly Regex AddStructRx   = new Regex(@"^Verbose: Adding struct node '(.*)' \((\d+) children\)$", RegexOptions.CultureInvariant);
        static readonly Regex RemoveRx      = new Regex(@"^Verbose: Removing node '(.*)'$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The three fixed wordings are reduced to "replacing", "removing" or "readding" in
        /// ParseLine.
        /// </summary>
        static readonly Regex ConflictRx    = new Regex(@"^Warning: Patch conflict on node '(.*)': patch '(.*)' is (replacing a previously modified node|removing a previously modified node|re-adding a previously removed node)$", RegexOptions.CultureInvariant);
    }
}
