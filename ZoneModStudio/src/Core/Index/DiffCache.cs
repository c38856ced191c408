/*
 * Keeps the change report between two indexed build snapshots as a gzip file in the diff
 * directory, named by the older and newer build keys. Get compares the length and write time
 * recorded for each snapshot with the live files: it serves the kept report when they match or
 * when a snapshot file is gone, and otherwise loads both snapshots, computes the diff and writes
 * it. Latest scans every report whose name ends in a given newer key. Write and Read share one
 * text layout: a version header, prefixed old/new info lines, notInOld, a "---" separator, then
 * one tab-separated line per row.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// The change report between two indexed exes, kept so it does not have
    /// to be recomputed. It is stored as gzip-compressed, tab-separated text
    /// and read whole when the user opens it.
    /// </summary>
    public static class DiffCache
    {
        public const string Format = "zms-diff";
        /// <summary>
        /// The header line is these two values joined by a tab, and Read rejects any other header,
        /// so raising FormatVersion makes every existing file read as null, and Get then recomputes
        /// it.
        /// </summary>
        public const int FormatVersion = 2;

        /// <summary>
        /// Old 16-hex first, then new, so "is this pair already diffed" is an
        /// exact file name and "every report to this build" a suffix match.
        /// </summary>
        public static string FileFor(Safety.DataRoots roots, string old16, string new16)
        {
            // Requiring exactly 16 characters on both sides keeps every name as two fixed-width
            // keys joined by a dash, such as "aaaaaaaaaaaaaaaa-bbbbbbbbbbbbbbbb.zmsdiff.gz", which
            // is what lets Latest find reports by their suffix alone.
            if (!NumberSnapshots.IsKey(old16) || !NumberSnapshots.IsKey(new16) || old16.Length != 16 || new16.Length != 16)
                throw new ArgumentException("not a build key");
            return Path.Combine(NumberSnapshots.DiffDir(roots), old16 + "-" + new16 + ".zmsdiff.gz");
        }

        /// <summary>
        /// A report is only as good as the snapshot it was computed from: the
        /// same build key can be re-indexed with different results, so the
        /// snapshot file's length and write time are kept with the report.
        /// </summary>
        private static string Stamp(SnapshotInfo s)
        {
            // Null means the snapshot file is gone, and Get reads it that way.
            if (s == null || s.File == null || !File.Exists(s.File)) return null;
            var fi = new FileInfo(s.File);
            // A 2048-byte file gives "2048|" followed by its UTC write time in ticks, so a
            // re-index that changes either the size or the write time makes a kept report stale.
            return fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The report for a pair of indexed builds, computed once and then
        /// read. A stale one (a changed snapshot) is recomputed rather than
        /// served. When a snapshot has gone, a kept report is served as it is;
        /// null when there is none.
        /// </summary>
        public static DiffResult Get(Safety.DataRoots roots, SnapshotInfo older, SnapshotInfo newer)
        {
            // older and newer must be non-null, and a malformed key throws here before any file is
            // opened.
            string path = FileFor(roots, older.Key16, newer.Key16);
            string oStamp = Stamp(older), nStamp = Stamp(newer);
            // Read also returns null for a wrong header, a missing build key or a damaged gzip
            // stream, so all of these count as no kept report.
            DiffResult cached = File.Exists(path) ? Read(path) : null;
            // A kept report is served when either snapshot file is gone, since there is then
            // nothing to recompute from, or when both stamps match exactly.
            if (cached != null && (oStamp == null || nStamp == null ||
                cached.Older.Stamp == oStamp && cached.Newer.Stamp == nStamp))
            {
                // OlderGone is set only from the older side's stamp.
                cached.OlderGone = oStamp == null;
                RestoreInfo(cached, older, newer);
                return cached;
            }
            // There is no usable kept report here, and without both snapshot files nothing can be
            // computed.
            if (oStamp == null || nStamp == null) return null;
            var o = NumberSnapshots.Load(older.File);
            var n = NumberSnapshots.Load(newer.File);
            var report = BuildDiff.Compute(o, n);
            // A failed write is only logged, and the new report is still returned, so the next
            // call computes it again.
            try { Write(path, report, oStamp, nStamp); }
            catch (IOException ex) { Log.Warn("numbers diff not kept: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Log.Warn("numbers diff not kept: " + ex.Message); }
            Log.Info("numbers diff " + older.Key16 + " (game " + (older.ProjectVersion ?? "?") + ") -> " + newer.Key16 + " (game " + (newer.ProjectVersion ?? "?") +
                     "): " + report.Changed + " changed, " + report.Added + " added, " + report.Removed + " removed, records +" + report.RecordsAdded + " -" + report.RecordsRemoved + ", not in old " + report.NotInOld);
            return report;
        }

        /// <summary>The newest report computed *to* this build (the player's
        /// own game is the "newer" side), judged by the older snapshot's age.</summary>
        public static DiffResult Latest(Safety.DataRoots roots, string new16)
        {
            string d = NumberSnapshots.DiffDir(roots);
            if (new16 == null || !Directory.Exists(d)) return null;
            DiffResult best = null;
            // Matches every report to this build, whatever its older key is.
            foreach (string f in Directory.GetFiles(d, "*-" + new16 + ".zmsdiff.gz"))
            {
                var r = Read(f);
                // Unreadable files are skipped, and on equal ages the first file found is kept.
                if (r != null && (best == null || r.Older.Age > best.Older.Age)) best = r;
            }
            if (best != null)
                best.OlderGone = !NumberSnapshots.IsKey(best.Older.BuildKey) || !File.Exists(NumberSnapshots.FileFor(roots, best.Older.BuildKey));
            return best;
        }

        /// <summary>The snapshot files and exe hashes are not kept in the
        /// report; they are taken from the live snapshots.</summary>
        private static void RestoreInfo(DiffResult d, SnapshotInfo older, SnapshotInfo newer)
        {
            // Read never fills these fields, so Get calls this only on its cache-hit path.
            d.Older.File = older.File;
            d.Newer.File = newer.File;
            d.Older.Exe16 = older.Exe16;
            d.Newer.Exe16 = newer.Exe16;
        }

        /// <summary>
        /// Sub-second precision is dropped, so a time read back can differ slightly from the live
        /// snapshot's time.
        /// </summary>
        private static string Iso(DateTime t) { return t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }

        private static void Info(StringBuilder sb, string p, SnapshotInfo s, string stamp)
        {
            // p is "old" or "new". Read removes the first three characters to find the field name,
            // and a null is written as an empty value, which Read turns back into null.
            sb.Append(p).Append("Key\t").Append(s.BuildKey ?? "").Append('\n');
            sb.Append(p).Append("Stamp\t").Append(stamp ?? "").Append('\n');
            sb.Append(p).Append("Version\t").Append(s.ProjectVersion ?? "").Append('\n');
            sb.Append(p).Append("Steam\t").Append(s.SteamBuildId ?? "").Append('\n');
            sb.Append(p).Append("Store\t").Append(s.Store ?? "").Append('\n');
            sb.Append(p).Append("Read\t").Append(Iso(s.Age)).Append('\n');
            sb.Append(p).Append("Format\t").Append(s.Format.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        /// <summary>
        /// Tabs and line breaks would split a field or a line when Read parses it, so they become
        /// spaces. A null becomes an empty value, which Read maps back to null for Ref, NewRef and
        /// Path.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        public static void Write(string file, DiffResult d, string stampOld, string stampNew)
        {
            var b = new StringBuilder();
            b.Append(Format).Append('\t').Append(FormatVersion).Append('\n');
            Info(b, "old", d.Older, stampOld);
            Info(b, "new", d.Newer, stampNew);
            b.Append("notInOld\t").Append(d.NotInOld.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Read treats the lines before this separator as header pairs and the lines after it
            // as rows.
            b.Append("---\n");
            foreach (var r in d.Rows)
            {
                b.Append(r.Kind).Append('\t').Append(Clean(r.Ref)).Append('\t').Append(Clean(r.NewRef)).Append('\t')
                 .Append(Clean(r.Path)).Append('\t').Append(r.Old == null ? "\u0001" : Clean(r.Old)).Append('\t')
                 .Append(r.New == null ? "\u0001" : Clean(r.New)).Append('\t').Append(r.Positional ? "p" : "").Append('\t')
                 .Append(r.ResizedFrom.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(r.ResizedTo.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The data is written in full to a sibling file and only then moved over the target.
            string tmp = file + ".tmp";
            // This lock stops two writers in this process from using the same .tmp name at the
            // same time.
            lock (Gate)
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
                {
                    // Encoded as UTF-8 without a byte order mark, the same encoding Read uses.
                    byte[] data = new UTF8Encoding(false).GetBytes(b.ToString());
                    gz.Write(data, 0, data.Length);
                }
                // File.Replace needs an existing target, and File.Move fails when the target
                // exists, so the two cases are split.
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
            }
        }

        /// <summary>
        /// Returns null for a wrong header, a missing build key on either side, or an I/O, gzip or
        /// access error. Other exceptions pass to the caller.
        /// </summary>
        public static DiffResult Read(string file)
        {
            try
            {
                DiffResult r;
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var rd = new StreamReader(gz, new UTF8Encoding(false)))
                {
                    string head = rd.ReadLine();
                    r = new DiffResult { Older = new SnapshotInfo(), Newer = new SnapshotInfo() };
                    if (head != Format + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)) return null;
                    string line; bool rows = false;
                    while ((line = rd.ReadLine()) != null)
                    {
                        // Header lines are key/value pairs split at the first tab, and a line with
                        // no tab is skipped.
                        if (!rows) { if (line == "---") { rows = true; continue; }
                            int tab = line.IndexOf('\t');
                            if (tab < 0) continue;
                            string key = line.Substring(0, tab), val = line.Substring(tab + 1);
                            // The prefix picks the side, so "oldStamp" goes to Older as field
                            // "Stamp". An unknown prefix is ignored unless the whole key is
                            // notInOld.
                            var si = key.StartsWith("old", StringComparison.Ordinal) ? r.Older : key.StartsWith("new", StringComparison.Ordinal) ? r.Newer : null;
                            string k2 = si == null ? key : key.Substring(3);
                            // A value that cannot be parsed leaves NotInOld at 0.
                            if (key == "notInOld") { int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n); r.NotInOld = n; continue; }
                            if (si == null) continue;
                            switch (k2)
                            {
                                case "Key": si.BuildKey = val.Length == 0 ? null : val; break;
                                case "Stamp": si.Stamp = val.Length == 0 ? null : val; break;
                                case "Version": si.ProjectVersion = val.Length == 0 ? null : val; break;
                                case "Steam": si.SteamBuildId = val.Length == 0 ? null : val; break;
                                case "Store": si.Store = val.Length == 0 ? null : val; break;
                                // Both IndexedUtc and CreatedUtc receive the single stored time.
                                case "Read": if (DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t)) { si.IndexedUtc = t; si.CreatedUtc = t; } break;
                                case "Format": if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) si.Format = v; break;
                            }
                        }
                        else
                        {
                            string[] f = line.Split('\t');
                            // Rows with fewer than nine fields are dropped, and any extra fields
                            // are ignored.
                            if (f.Length < 9) continue;
                            var row = new DiffRow { Kind = f[0], Ref = f[1].Length == 0 ? null : f[1], NewRef = f[2].Length == 0 ? null : f[2], Path = f[3].Length == 0 ? null : f[3], Old = f[4] == "\u0001" ? null : f[4], New = f[5] == "\u0001" ? null : f[5], Positional = f[6] == "p" };
                            // Sizes that cannot be parsed stay 0.
                            int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out row.ResizedFrom);
                            int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out row.ResizedTo);
                            r.Rows.Add(row);
                            // Only NotInOld is stored. The other counts are rebuilt from the row
                            // kinds, and a row with an unknown kind adds to no count.
                            switch (row.Kind) { case "added": r.Added++; break; case "removed": r.Removed++; break; case "changed": r.Changed++; break; case "moved": r.Moved++; break; case "renamed": r.Renamed++; break; case "recordAdded": r.RecordsAdded++; break; case "recordRemoved": r.RecordsRemoved++; break; }
                        }
                    }
                }
                return r.Older.BuildKey == null || r.Newer.BuildKey == null ? null : r;
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Shared by every Write call in the process.
        /// </summary>
        private static readonly object Gate = new object();
    }
}
