/*
 * Reads a game log, decides whether it is a usable pak-mount log, and reports for each watched mod
 * pak whether and where the log shows it mounted. ReadFile applies the size cap and file sharing,
 * then hands the bytes to Parse, which decodes them, finds the last session's open line, gathers
 * found, mounted, IoStore-warning and problem lines keyed by pak file name, and infers the log's
 * UTC offset from its bracketed timestamps. WatchOf builds the LogWatch records Parse compares
 * against, and Redact scrubs each log line copied into a result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    public static class LogCheck
    {
        /// <summary>
        /// Files larger than this are refused as "toolarge" before any bytes are read.
        /// </summary>
        public const long MaxBytes = 64L * 1024 * 1024;

        public const string ProofPak = "ZmsProofA_P.pak";

        public const string CheckPak = "ZmsCheck_P.pak";

        static readonly Regex OpenLine = new Regex(
            @"^Log file open, (\d\d)/(\d\d)/(\d\d) (\d\d):(\d\d):(\d\d)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Bracket prefix of a log line; its date is read as UTC and its matched length is cut off
        /// by Strip.
        /// </summary>
        static readonly Regex Prefix = new Regex(
            @"^\[(\d{4})\.(\d\d)\.(\d\d)-(\d\d)\.(\d\d)\.(\d\d):\d{3}\]\[\s*\d+\]",
            RegexOptions.CultureInvariant);

        static readonly Regex Found = new Regex(
            @"^LogPakFile: Display: Found Pak file (?<p>.+?) attempting to mount\.$",
            RegexOptions.CultureInvariant);

        static readonly Regex Mounted = new Regex(
            @"^LogPakFile: Display: Mounted Pak file '(?<p>[^']+)', mount point: '(?<mp>[^']*)'$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The container is named by its .utoc file; Parse rewrites that name to the matching .pak
        /// so it keys the same way as W2.
        /// </summary>
        static readonly Regex W1 = new Regex(
            @"^LogPakFile: Warning: IoStore container ""(?<u>[^""]+)"" not found$",
            RegexOptions.CultureInvariant);

        static readonly Regex W2 = new Regex(
            @"^LogPakFile: Warning: Pak file '(?<p>[^']+)' has been mounted successfully but the mount operation will be reported as failed because of an IoStore failure$",
            RegexOptions.CultureInvariant);

        static readonly Regex Problem = new Regex(
            @"^LogPakFile: (Warning|Error): ",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Not anchored at the start, so the closing line still matches after any leading text
        /// Strip leaves.
        /// </summary>
        static readonly Regex Closed = new Regex(
            @"Log file closed, (?<d>\d\d/\d\d/\d\d) (?<t>\d\d:\d\d:\d\d)$",
            RegexOptions.CultureInvariant);

        static readonly Regex Backup = new Regex(
            @"^Stalker2-backup-(\d{4})\.(\d\d)\.(\d\d)-(\d\d)\.(\d\d)\.(\d\d)\.log$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches one drive-letter Users folder segment, e.g. C:\Users\&lt;name&gt;\AppData
        /// becomes %USERPROFILE%\AppData; the segment ends at a separator, bracket, quote or line
        /// break.
        /// </summary>
        static readonly Regex UsersPath = new Regex(
            @"[A-Za-z]:[\\/]+Users[\\/]+[^\\/\]\[""'\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        static readonly Regex Guid = new Regex(
            @"UECC-[A-Za-z0-9-]+", RegexOptions.CultureInvariant);

        public static string Redact(string line)
        {
            if (line == null) return null;
            string x = UsersPath.Replace(line, "%USERPROFILE%");
            x = Guid.Replace(x, "UECC-…");
            return Redactor.Clean(x);
        }

        /// <summary>
        /// The removal time is the latest of "removedUtc" and every backup with reason "removed",
        /// but it is kept only for binned mods and only when it is not earlier than the install; a
        /// removal at 09:00 before an 10:00 install belongs to an earlier install and is dropped.
        /// </summary>
        public static LogWatch WatchOf(JObject mod, string title)
        {
            var w = new LogWatch
            {
                PakFile = mod.Str("pakFile"),
                Title = title,
                InstalledUtc = CheckRows.ParseUtc(mod.Str("installedUtc")),
                Binned = mod.Str("state") == "binned",
            };
            DateTime? rm = CheckRows.ParseUtc(mod.Str("removedUtc"));
            foreach (object o in mod.Arr("backups") ?? new List<object>())
            {
                JObject b = o as JObject;
                DateTime? when = b != null && b.Str("reason") == "removed"
                    ? CheckRows.ParseUtc(b.Str("utc")) : null;
                if (when.HasValue && (!rm.HasValue || when.Value > rm.Value)) rm = when;
            }
            if (w.Binned && rm.HasValue && (!w.InstalledUtc.HasValue || rm.Value >= w.InstalledUtc.Value))
                w.RemovedUtc = rm;
            return w;
        }

        public static LogCheckResult NotFound()
        {
            return new LogCheckResult { State = "missing" };
        }

        /// <summary>
        /// Returns "missing" for a null or absent path and "locked" on IO or access errors; Bytes
        /// always comes from FileInfo, even when the read ends short.
        /// </summary>
        public static LogCheckResult ReadFile(string path, IList<LogWatch> watched, TimeZoneInfo zone = null)
        {
            if (path == null || !File.Exists(path)) return NotFound();
            var early = new LogCheckResult();
            try
            {
                var fi = new FileInfo(path);
                early.Bytes = fi.Length;
                if (fi.Length > MaxBytes) { early.State = "toolarge"; return early; }
                byte[] data;
                // ReadWrite and Delete sharing let the log be read while the game still holds it
                // open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // The file may grow between the size check and opening it, so the read is
                    // capped again here; the loop stops early and shrinks the buffer if the file
                    // gets shorter.
                    long len = Math.Min(fs.Length, MaxBytes);
                    data = new byte[len];
                    int got = 0;
                    while (got < len)
                    {
                        int n = fs.Read(data, got, (int)(len - got));
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got < len) Array.Resize(ref data, got);
                }
                LogCheckResult r = Parse(data, watched, zone);
                r.Bytes = early.Bytes;
                r.IsBackup = Backup.IsMatch(Path.GetFileName(path));
                return r;
            }
            catch (IOException) { early.State = "locked"; return early; }
            catch (UnauthorizedAccessException) { early.State = "locked"; return early; }
        }

        /// <summary>
        /// A UTF-16 byte order mark selects that encoding; otherwise UTF-8 with an optional BOM
        /// skipped, and invalid bytes are replaced instead of throwing.
        /// </summary>
        public static string Decode(byte[] data)
        {
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            return new UTF8Encoding(false, false).GetString(data, skip, data.Length - skip);
        }

        public static bool LooksBinary(byte[] data)
        {
            // UTF-16 text is full of zero bytes, so a UTF-16 BOM exempts the data from the
            // zero-byte test.
            if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF)))
                return false;
            // Only the first 4096 bytes are checked; a zero byte there marks the data as not a
            // text log.
            int n = Math.Min(4096, data.Length);
            for (int i = 0; i < n; i++) if (data[i] == 0) return true;
            return false;
        }

        // Third field is two digits: the line says 26, the filename says 2026.
        static DateTime? OpenTime(string line)
        {
            Match m = OpenLine.Match(line);
            if (!m.Success) return null;
            try
            {
                int mo = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int da = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // The regex guarantees digits, so only an impossible date such as month 13 throws,
                // and that becomes null.
                return new DateTime(2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), mo, da,
                    int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The bracket time is taken as UTC; Parse compares it with the local open time to infer
        /// the offset.
        /// </summary>
        static DateTime? BracketUtc(string line)
        {
            Match m = Prefix.Match(line);
            if (!m.Success) return null;
            try
            {
                return new DateTime(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Accepts either separator; with none, the whole string is the file name and the folder is
        /// empty.
        /// </summary>
        public static string FileName(string p)
        {
            string t = p.Replace('\\', '/');
            int i = t.LastIndexOf('/');
            return i < 0 ? t : t.Substring(i + 1);
        }

        public static string Folder(string p)
        {
            string t = p.Replace('\\', '/');
            int i = t.LastIndexOf('/');
            return i < 0 ? "" : t.Substring(0, i);
        }

        static string Strip(string line)
        {
            var m = Prefix.Match(line);
            return m.Success ? line.Substring(m.Length) : line;
        }

        public static LogCheckResult Parse(byte[] data, IList<LogWatch> watched, TimeZoneInfo zone = null)
        {
            zone = zone ?? TimeZoneInfo.Local;
            var r = new LogCheckResult();
            if (data.Length == 0) { r.State = "empty"; return r; }
            if (LooksBinary(data)) { r.State = "notalog"; return r; }

            string text = Decode(data);
            // A last line with no trailing newline may still be mid-write, so it is dropped and
            // Truncated is set; a file of a single line is kept whole.
            string[] lines = text.Split('\n');
            int count = lines.Length;
            if (!text.EndsWith("\n", StringComparison.Ordinal) && count > 1)
            {
                count--;
                r.Truncated = true;
            }

            // The first non-blank line must be an open line, matched without prefix stripping;
            // otherwise the data is "notalog".
            int first = -1;
            DateTime? firstOpen = null;
            for (int i = 0; i < count; i++)
            {
                string s = lines[i].TrimEnd('\r');
                if (s.Trim().Length == 0) continue;
                first = i;
                firstOpen = OpenTime(s.Trim());
                break;
            }
            if (firstOpen == null) { r.State = "notalog"; return r; }

            int start = first;
            // A later open line starts a new session; the last one found sets both where scanning
            // starts and the session open time.
            for (int i = first + 1; i < count; i++)
            {
                DateTime? t = OpenTime(Strip(lines[i].TrimEnd('\r')).Trim());
                if (t != null) { start = i; firstOpen = t; r.SecondSession = true; }
            }

            bool exe = false;
            // Only the first 2000 lines from the open line are searched for the pak content path
            // that marks the expected game.
            for (int i = first; i < count && i < first + 2000; i++)
            {
                if (lines[i].IndexOf("../../../Stalker2/Content/Paks/", StringComparison.Ordinal) >= 0)
                { exe = true; break; }
            }

            DateTime? firstBracket = null;
            DateTime? lastClosed = null;
            var found = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var mounted = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var warn1 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var warn2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var notes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // Names sought in problem lines and excluded from Others: every watched pak, its old
            // names, and the two fixed paks.
            var want = new List<string>();
            foreach (var w in watched ?? new List<LogWatch>())
            {
                want.Add(w.PakFile);
                want.AddRange(w.OldNames);
            }
            want.Add(ProofPak); want.Add(CheckPak);

            bool sawPak = false;
            // Each line goes to the first pattern it matches (closed, found, mounted, the two
            // IoStore warnings, then any other pak warning or error), and continue keeps it from
            // reaching the later patterns.
            for (int i = start; i < count; i++)
            {
                string raw = lines[i].TrimEnd('\r');
                DateTime? b = BracketUtc(raw);
                if (b != null && firstBracket == null) firstBracket = b;
                string line = Strip(raw);

                Match cm = Closed.Match(line);
                if (cm.Success)
                {
                    // The closing stamp has the open line's layout, so it is parsed by rebuilding
                    // an open line; the last close seen wins.
                    lastClosed = OpenTime("Log file open, " + cm.Groups["d"].Value + " " + cm.Groups["t"].Value);
                    continue;
                }

                Match m;
                if ((m = Found.Match(line)).Success)
                {
                    sawPak = true;
                    string fn = FileName(m.Groups["p"].Value);
                    List<string> l;
                    if (!found.TryGetValue(fn, out l)) { l = new List<string>(); found[fn] = l; }
                    l.Add(line);
                    continue;
                }
                if ((m = Mounted.Match(line)).Success)
                {
                    sawPak = true;
                    string p = m.Groups["p"].Value;
                    // A later mount of the same file name replaces an earlier one; the array holds
                    // folder, mount point and the full line.
                    mounted[FileName(p)] = new[] { Folder(p), m.Groups["mp"].Value, line };
                    continue;
                }
                if ((m = W1.Match(line)).Success)
                {
                    sawPak = true;
                    string u = FileName(m.Groups["u"].Value);
                    warn1.Add(u.EndsWith(".utoc", StringComparison.OrdinalIgnoreCase)
                        ? u.Substring(0, u.Length - 5) + ".pak" : u);
                    continue;
                }
                if ((m = W2.Match(line)).Success)
                {
                    sawPak = true;
                    warn2.Add(FileName(m.Groups["p"].Value));
                    continue;
                }
                if (Problem.IsMatch(line))
                {
                    sawPak = true;
                    // A problem line is attached to each wanted name it contains, keeping at most
                    // two lines per name.
                    foreach (string n in want)
                    {
                        if (line.IndexOf(n, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        List<string> ls;
                        if (!notes.TryGetValue(n, out ls)) { ls = new List<string>(); notes[n] = ls; }
                        if (ls.Count < 2) ls.Add(line);
                    }
                }
            }

            // When the session itself had no pak lines, lines from the first open line on are also
            // searched for any pak logging.
            bool anyPak = sawPak;
            for (int i = first; i < count && !anyPak; i++)
                anyPak = lines[i].IndexOf("LogPakFile:", StringComparison.Ordinal) >= 0;

            // The pak content path means "ok"; pak lines without it mean "othergame"; neither
            // means "nopaklines".
            r.State = exe ? "ok" : (anyPak ? "othergame" : "nopaklines");

            double offsetMin = 0;
            if (firstBracket != null)
            {
                // The local open time minus the first bracket time gives the offset, rounded to 15
                // minutes and trusted only within 5 minutes of that and 14 hours of zero; e.g.
                // open 14:00:03 and bracket 12:00:01 give 120.03, so the offset is 120 and the
                // start is 12:00:03 UTC.
                TimeSpan inferred = firstOpen.Value - firstBracket.Value;
                double rounded = Math.Round(inferred.TotalMinutes / 15.0) * 15.0;
                if (Math.Abs(inferred.TotalMinutes - rounded) < 5
                    && Math.Abs(rounded) <= 14 * 60)
                {
                    offsetMin = rounded;
                    r.SessionStartUtc = DateTime.SpecifyKind(firstOpen.Value.AddMinutes(-offsetMin), DateTimeKind.Utc);
                    r.OffsetKnown = true;
                    if (lastClosed != null)
                        r.SessionEndUtc = DateTime.SpecifyKind(lastClosed.Value.AddMinutes(-offsetMin), DateTimeKind.Utc);
                }
            }
            // Without a trusted offset the open and close times are converted through the given
            // zone, the local zone by default.
            if (r.SessionStartUtc == null)
            {
                r.SessionStartUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(firstOpen.Value, DateTimeKind.Unspecified), zone);
                if (lastClosed != null)
                    r.SessionEndUtc = TimeZoneInfo.ConvertTimeToUtc(
                        DateTime.SpecifyKind(lastClosed.Value, DateTimeKind.Unspecified), zone);
            }
            r.SessionStartLocal = firstOpen;
            r.ClosedNormally = lastClosed != null;
            // Per-mod rows are built only for "ok" and "nopaklines"; other states return with
            // session times only.
            if (r.State != "ok" && r.State != "nopaklines") return r;

            var list = new List<LogWatch>(watched ?? new List<LogWatch>());
            bool proofListed = false;
            foreach (var w in list) proofListed |= string.Equals(w.PakFile, ProofPak, StringComparison.OrdinalIgnoreCase);
            // The proof pak gets a row of its own when the log shows it but no watch lists it.
            if (!proofListed && (mounted.ContainsKey(ProofPak) || found.ContainsKey(ProofPak)))
                list.Add(new LogWatch { PakFile = ProofPak, Proof = true });

            foreach (var w in list)
            {
                var row = new LogModResult
                {
                    PakFile = w.PakFile, Title = w.Title,
                    Proof = w.Proof || string.Equals(w.PakFile, ProofPak, StringComparison.OrdinalIgnoreCase),
                };
                // The current name is tried before old names; the first one the log shows is used
                // and the rest are ignored.
                var candidates = new List<string> { w.PakFile };
                candidates.AddRange(w.OldNames);
                string use = null;
                foreach (string c in candidates)
                    if (mounted.ContainsKey(c) || found.ContainsKey(c)) { use = c; break; }
                row.MatchedName = use;

                if (use == null) row.Status = "notinlog";
                else
                {
                    string[] mm;
                    if (mounted.TryGetValue(use, out mm))
                    {
                        // Mounting from any folder other than the mods folder gives "elsewhere"; a
                        // mount point other than "../../../" gives "oddmount"; otherwise
                        // "mounted".
                        row.Status = !mm[0].EndsWith("/Content/Paks/~mods", StringComparison.OrdinalIgnoreCase) ? "elsewhere"
                            : (mm[1] != "../../../" ? "oddmount" : "mounted");
                        List<string> f0;
                        if (found.TryGetValue(use, out f0)) row.Lines.Add(Redact(f0[0]));
                        row.Lines.Add(Redact(mm[2]));
                    }
                    else
                    {
                        row.Status = "foundnotmounted";
                        row.Lines.Add(Redact(found[use][0]));
                    }
                    // Set only when both IoStore warnings named this pak.
                    row.IoStorePair = warn1.Contains(use) && warn2.Contains(use);
                    List<string> nn;
                    if (notes.TryGetValue(use, out nn))
                        foreach (string l in nn) if (!W1.IsMatch(l) && !W2.IsMatch(l)) row.Notes.Add(Redact(l));
                    // Records which old name matched when the log used a previous file name.
                    if (use != w.PakFile) row.Notes.Add("renamed:" + use);
                }

                // A session starting more than 2 seconds before install predates this copy of the
                // mod; otherwise a binned mod is "removed before" when the session started after
                // removal, and "still in game" when it started at or before it.
                if (w.InstalledUtc.HasValue && r.SessionStartUtc.Value < w.InstalledUtc.Value.AddSeconds(-2))
                    row.OlderThanInstall = true;
                else if (w.Binned && w.RemovedUtc.HasValue)
                {
                    row.RemovedUtc = w.RemovedUtc;
                    if (r.SessionStartUtc.Value > w.RemovedUtc.Value) row.RemovedBefore = true;
                    else row.StillInGame = true;
                }
                while (row.Lines.Count > 4) row.Lines.RemoveAt(row.Lines.Count - 1);
                r.Mods.Add(row);
            }

            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in want) known.Add(n);
            // Others lists mounted paks from a folder ending in /~mods that no watch or fixed name
            // accounts for, sorted without regard to case.
            foreach (var kv in mounted)
                if (!known.Contains(kv.Key) && kv.Value[0].EndsWith("/~mods", StringComparison.OrdinalIgnoreCase))
                    r.Others.Add(kv.Key);
            r.Others.Sort(StringComparer.OrdinalIgnoreCase);

            // Warnings are added in a fixed order: not closed, second session, then offset
            // unknown.
            if (!r.ClosedNormally) r.Warnings.Add("notclosed");
            if (r.SecondSession) r.Warnings.Add("secondsession");
            if (!r.OffsetKnown) r.Warnings.Add("offsetunknown");
            return r;
        }
    }
}
