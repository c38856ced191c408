using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Index
{
    public static class NumberHistory
    {
        // ---------- the history between game versions ----------
        // Every value whose literal changed between consecutive game-version
        // snapshots yields one point: the old literal on the older build, the new literal on the
        // newer build. A run of versions without a change adds no points; the next change starts
        // with the old literal on the build before it.

        private static readonly object Gate = new object();

        static string Iso(DateTime t)
        {
            // Second precision with a trailing Z matches the AssumeUniversal parse in Read.
            // Sub-second ticks are lost on a round trip.
            return t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Keys in build order, comma-separated: together with the Stamp this fully describes
        // the inputs a history was built from.
        static string OrderedKeys(List<SnapshotInfo> snaps)
        {
            var keys = new List<string>();
            foreach (var s in snaps) keys.Add(s.Key16);
            return string.Join(",", keys.ToArray());
        }

        /// <summary>Identity of a snapshot set: build key, size and last-write time of each snapshot
        /// file. The history index stores it and is reused only while the live stamp matches.</summary>
        public static string StampOf(List<SnapshotInfo> snaps)
        {
            var parts = new List<string>();
            foreach (var s in snaps)
            {
                long ticks = 0;
                // A missing or unreadable file contributes 0 ticks, so the stamp still changes
                // when the file comes back.
                try { ticks = s.File != null && System.IO.File.Exists(s.File) ? System.IO.File.GetLastWriteTimeUtc(s.File).Ticks : 0; }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                // Invariant formatting keeps the stamp identical across user locales. One entry
                // reads "<key16>:52340:<ticks>".
                parts.Add(s.Key16 + ":" + s.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                          + ":" + ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>Walks consecutive snapshots and diffs them through <see cref="DiffCache"/>.
        /// Every changed, non-positional field adds points on the older and the newer build.</summary>
        public static HistoryIndex Build(DataRoots roots)
        {
            var snaps = NumberSnapshots.List(roots);
            var idx = new HistoryIndex { Stamp = StampOf(snaps) };
            foreach (var s in snaps)
                idx.Builds.Add(new NumberPoint { Key16 = s.Key16, Version = s.ProjectVersion,
                                                 SteamBuildId = s.SteamBuildId, ReadUtc = s.Age });
            // n snapshots give n-1 adjacent pairs, so with zero or one snapshot the index holds
            // builds but no points.
            for (int i = 0; i + 1 < snaps.Count; i++)
            {
                var diff = DiffCache.Get(roots, snaps[i], snaps[i + 1]);
                // A pair without a diff adds nothing. The next change then starts again with its
                // own old literal.
                if (diff == null) continue;
                // Builds was filled from snaps in the same order, so index i names the same build
                // in both lists.
                NumberPoint oldP = idx.Builds[i], newP = idx.Builds[i + 1];
                foreach (var row in diff.Rows)
                {
                    // Only plain value changes with a path are kept. Added, removed and positional
                    // rows are skipped.
                    if (row.Kind != "changed" || row.Path == null || row.Positional) continue;
                    string rec = row.ShownRef;
                    Dictionary<string, List<NumberPoint>> pathMap;
                    if (!idx.Points.TryGetValue(rec, out pathMap))
                        idx.Points[rec] = pathMap = new Dictionary<string, List<NumberPoint>>(StringComparer.Ordinal);
                    List<NumberPoint> trace;
                    if (!pathMap.TryGetValue(row.Path, out trace))
                        pathMap[row.Path] = trace = new List<NumberPoint>();
                    // Consecutive changes share a build: if A→B and B→C both change a field, the
                    // trace is A=1, B=2, C=3, not A, B, B, C. After a gap (A→B, then no change,
                    // then C→D) C gets its own old literal.
                    if (trace.Count == 0 || trace[trace.Count - 1].Key16 != oldP.Key16)
                        trace.Add(Point(oldP, row.Old));
                    trace.Add(Point(newP, row.New));
                }
            }
            return idx;
        }

        static NumberPoint Point(NumberPoint build, string literal)
        {
            return new NumberPoint { Key16 = build.Key16, Version = build.Version,
                                     SteamBuildId = build.SteamBuildId, ReadUtc = build.ReadUtc, Literal = literal };
        }

        // ---------- on-disk format ----------
        // gzipped tab-separated lines: "zms-history 2", "keys <key16 comma list>",
        // "stamp <stamp>", "build <key16> <version> <steamBuildId> <readUtcIso>" (oldest first),
        // "---", then per field: "@<ref>" and "<path>\t<key16>=<literal>..." (build keys, not
        // indexes, so the file stays decodable against the build list it was written over).

        public static void Write(string file, HistoryIndex idx)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("zms-history").Append('\t').Append(2).Append('\n');
            sb.Append("keys\t").Append(idx.KeyList).Append('\n');
            sb.Append("stamp\t").Append(idx.Stamp ?? "").Append('\n');
            foreach (var b in idx.Builds)
                sb.Append("build\t").Append(b.Key16).Append('\t').Append(b.Version ?? "").Append('\t')
                  .Append(b.SteamBuildId ?? "").Append('\t').Append(Iso(b.ReadUtc)).Append('\n');
            sb.Append("---\n");
            foreach (var rec in idx.Points)
            {
                sb.Append('@').Append(rec.Key).Append('\n');
                foreach (var pp in rec.Value)
                {
                    // Tab separates the fields of a line, so tabs in paths and literals become
                    // spaces.
                    sb.Append(pp.Key.Replace('\t', ' '));
                    foreach (var p in pp.Value)
                        sb.Append('\t').Append(p.Key16).Append('=').Append((p.Literal ?? "").Replace('\t', ' '));
                    sb.Append('\n');
                }
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            // Serializes writers, which all use the same .tmp name, and pairs with the cache reset
            // in Ensure.
            lock (Gate)
            {
                // Everything goes to the .tmp file first, so a reader never opens a half-written
                // index.
                using (var fsOut = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                using (var gz = new System.IO.Compression.GZipStream(fsOut, System.IO.Compression.CompressionLevel.Optimal))
                {
                    // UTF-8 without a byte-order mark, as the reader expects.
                    byte[] data = new System.Text.UTF8Encoding(false).GetBytes(sb.ToString());
                    gz.Write(data, 0, data.Length);
                }
                // The gzip stream is closed by the using block before this point, so the
                // swapped-in file is complete. Move is only for the first write, because it fails
                // when the target exists.
                if (System.IO.File.Exists(file)) System.IO.File.Replace(tmp, file, null);
                else System.IO.File.Move(tmp, file);
            }
        }

        /// <summary>Null on any read or decode error - the caller rebuilds. A previous schema is
        /// never read: the schema bump rebuilds instead.</summary>
        public static HistoryIndex Read(string file)
        {
            try
            {
                var idx = new HistoryIndex();
                using (var fsIn = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (var gz = new System.IO.Compression.GZipStream(fsIn, System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new System.IO.StreamReader(gz, new System.Text.UTF8Encoding(false)))
                {
                    var first = sr.ReadLine();
                    // Any other header, including an older schema number, means "rebuild", not
                    // "migrate".
                    if (first == null || first != "zms-history\t" + 2.ToString(System.Globalization.CultureInfo.InvariantCulture)) return null;
                    string line;
                    bool inPoints = false;
                    Dictionary<string, List<NumberPoint>> curPath = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!inPoints)
                        {
                            if (line == "---") { inPoints = true; continue; }
                            var p = line.Split('\t');
                            if (p[0] == "stamp" && p.Length >= 2) idx.Stamp = p[1];
                            if (p[0] == "build" && p.Length >= 5)
                            {
                                // If parsing fails, t keeps default(DateTime), which is
                                // DateTime.MinValue.
                                DateTime t; DateTime.TryParse(p[4], System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t);
                                idx.Builds.Add(new NumberPoint { Key16 = p[1], Version = p[2].Length == 0 ? null : p[2],
                                    SteamBuildId = p[3].Length == 0 ? null : p[3], ReadUtc = t });
                            }
                        }
                        else if (line.StartsWith("@", StringComparison.Ordinal))
                        {
                            curPath = new Dictionary<string, List<NumberPoint>>(StringComparer.Ordinal);
                            // A repeated record line replaces the earlier paths of that record.
                            idx.Points[line.Substring(1)] = curPath;
                        }
                        else
                        {
                            var f = line.Split('\t');
                            if (curPath != null && f.Length >= 2)
                            {
                                var trace = new List<NumberPoint>();
                                for (int i = 1; i < f.Length; i++)
                                {
                                    int eq = f[i].IndexOf('=');
                                    // Entries with no '=' or an empty build key are dropped, not
                                    // fatal.
                                    if (eq <= 0) continue;
                                    string key = f[i].Substring(0, eq);
                                    // resolve version and timestamp through the build list:
                                    // one copy of each string instead of one per point
                                    NumberPoint build = idx.Build(key);
                                    trace.Add(new NumberPoint { Key16 = key,
                                                                Version = build == null ? null : build.Version,
                                                                SteamBuildId = build == null ? null : build.SteamBuildId,
                                                                ReadUtc = build == null ? DateTime.MinValue : build.ReadUtc,
                                                                Literal = f[i].Substring(eq + 1) });
                                }
                                curPath[f[0]] = trace;
                            }
                        }
                    }
                }
                return idx;
            }
            catch (System.IO.IOException) { return null; }
            catch (System.IO.InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // ---------- one index from many snapshots ----------
        // Ensure reuses the on-disk index while its build keys and stamp match the snapshots;
        // otherwise it rebuilds and writes it. Current shares the loaded index and reloads it
        // only when the file changes.

        static HistoryIndex loaded;
        static string loadedStamp;

        public static HistoryIndex Ensure(DataRoots roots)
        {
            var snaps = NumberSnapshots.List(roots);
            string keys = OrderedKeys(snaps);
            string file = NumberSnapshots.HistoryFile(roots);
            var onDisk = System.IO.File.Exists(file) ? Read(file) : null;

            // Both the build order and each file's size and time must match. Adding, removing,
            // reordering or rewriting a snapshot forces a rebuild.
            if (onDisk != null && onDisk.KeyList == keys && onDisk.Stamp == StampOf(snaps))
                return onDisk;

            // Nothing is written for an empty set, so an existing file is left in place.
            if (snaps.Count == 0) return new HistoryIndex();   // nothing to walk

            var built = Build(roots);
            // write only inside the snapshot directory
            if (PathRules.Within(NumberSnapshots.Dir(roots), file)) Write(file, built);
            Log.Info("numbers history index: " + snaps.Count + " game version(s), "
                     + built.Fields + " field(s) with history");
            // Drops the shared copy so the next Current call rereads the file just written.
            lock (Gate) { loaded = null; loadedStamp = null; }
            return built;
        }

        /// <summary>The shared current index: null when the snapshots have no history yet;
        /// otherwise loaded at most once per on-disk change and returned as-is afterwards.
        /// Callers never mutate the instance.</summary>
        public static HistoryIndex Current(DataRoots roots)
        {
            string file = NumberSnapshots.HistoryFile(roots);
            if (!System.IO.File.Exists(file)) return null;
            var fi = new System.IO.FileInfo(file);
            string stamp = file + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            // Only a non-null copy is reused, so a failed read is retried on the next call.
            lock (Gate) { if (loaded != null && loadedStamp == stamp) return loaded; }
            var read = Read(file);   // may be null: a transient read failure shares nothing
            lock (Gate) { loaded = read; loadedStamp = stamp; }
            return read;
        }

        // ---------- consumer side ----------

        /// <summary>The literal history recorded for a field across game versions. Empty when
        /// unknown.</summary>
        public static List<NumberPoint> For(DataRoots roots, string recordRef, IList<string> path)
        {
            var idx = Current(roots);
            if (idx == null || path == null) return new List<NumberPoint>();
            // The path list becomes the stored key form: ["a","b"] gives "/a/b", and an empty list
            // gives "/".
            return idx.For(recordRef, "/" + string.Join("/", new List<string>(path).ToArray()));
        }
    }

    /// <summary>One game version in a history, and with a literal one value of a field on it.</summary>
    public sealed class NumberPoint
    {
        public string Key16;
        public string Version;
        public string SteamBuildId;
        public DateTime ReadUtc;
        public string Literal;
    }

    /// <summary>The literal history of every field that changed between game versions: the
    /// builds oldest first, then record ref -> path -> points.</summary>
    public sealed class HistoryIndex
    {
        public string Stamp;
        public readonly List<NumberPoint> Builds = new List<NumberPoint>();
        public readonly Dictionary<string, Dictionary<string, List<NumberPoint>>> Points =
            new Dictionary<string, Dictionary<string, List<NumberPoint>>>(StringComparer.Ordinal);

        /// <summary>The build keys in order, comma-separated.</summary>
        public string KeyList
        {
            get
            {
                var keys = new List<string>();
                foreach (var b in Builds) keys.Add(b.Key16);
                return string.Join(",", keys.ToArray());
            }
        }

        /// <summary>How many fields have a history.</summary>
        public int Fields
        {
            get { int n = 0; foreach (var r in Points.Values) n += r.Count; return n; }
        }

        public NumberPoint Build(string key16) { return Builds.Find(b => b.Key16 == key16); }

        public List<NumberPoint> For(string recordRef, string path)
        {
            Dictionary<string, List<NumberPoint>> paths;
            List<NumberPoint> trace;
            return Points.TryGetValue(recordRef, out paths) && paths.TryGetValue(path, out trace) ? trace : new List<NumberPoint>();
        }
    }

    /// <summary>One snapshot: its key, size, record count and recorded game version.</summary>
    public sealed class SnapshotInfo
    {
        public string File;
        public string BuildKey;
        /// <summary>The first 16 characters of the build key.</summary>
        public string Key16 { get { return BuildKey != null && BuildKey.Length >= 16 ? BuildKey.Substring(0, 16) : BuildKey; } }
        public string ProjectVersion;
        public string Exe16;
        public DateTime CreatedUtc;
        public DateTime? IndexedUtc;
        public long Bytes;
        public int Records;
        public long Leaves;
        public string SteamBuildId;
        public string Store;
        public long AnchorLines;
        /// <summary>
        /// Snapshots that do not set a format count as version 1, which has no anchors and is
        /// reported as Outdated.
        /// </summary>
        public int Format = 1;               // 2 and above carry anchors
        public string Stamp;

        /// <summary>True when the snapshot was indexed over all records.</summary>
        public bool AllRecords;
        /// <summary>True when this snapshot file is in format v1 or was not indexed over all
        /// records and should be rebuilt.</summary>
        public bool Outdated { get { return Format < 2 || !AllRecords; } }

        /// <summary>When the snapshot actually describes the game files: the index time, or failing
        /// that the file time.</summary>
        public DateTime Age { get { return IndexedUtc.HasValue ? IndexedUtc.Value : CreatedUtc; } }
    }

    /// <summary>Value lookup over one snapshot.</summary>
    public sealed class NumberSet
    {
        public SnapshotInfo Info;
        public readonly Dictionary<string, Dictionary<string, string>> Records = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>recordRef -> path -> anchor.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Anchors = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>
        /// A set without Info never reports anchors.
        /// </summary>
        public bool HasAnchors { get { return Info != null && Info.Format >= 2; } }

        public string Value(string recordRef, string path)
        {
            Dictionary<string, string> paths;
            string v;
            // Null when either the record or the path is absent.
            return Records.TryGetValue(recordRef, out paths) && paths.TryGetValue(path, out v) ? v : null;
        }

        public Dictionary<string, string> AnchorsOf(string recordRef)
        {
            Dictionary<string, string> a; return Anchors.TryGetValue(recordRef, out a) ? a : null;
        }
    }
}
