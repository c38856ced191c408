using System;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Game
{
    // Typed game-log read: the one window into %LOCALAPPDATA%\Stalker2\Saved\Logs.
    //  - strict allowlist of file NAMES (.log/.csv/.txt only) resolved inside a caller-derived folder;
    //  - bounded read with shared read+write+delete and a size cap;
    //  - timing: PARSE the game's own "Log file open, MM/dd/yy HH:mm:ss" header => LatestStartUtc; NEVER
    //    LastWriteTime.
    public static class GameLog
    {
        public const string FileName = "Stalker2.log";
        public const string ConflictsCsv = "Mod conflicts.csv";
        public const string ConflictsOverview = "Conflicting mods overview.txt";
        public const long ConflictFileCap = 4 * 1024 * 1024; // conflicts reports are small; bound it anyway
        private const string Marker = "Log file open, ";
        // Allowlisted NAMES only.
        public static readonly string[] ReadableFiles = { FileName, ConflictsCsv, ConflictsOverview };
        public const string BackupPrefix = "Stalker2-backup-";

        // The game's log-open line (MM/dd/yy); the four-digit-year form is accepted too.
        private static readonly string[] OpenFormats = { "MM/dd/yy HH:mm:ss", "MM/dd/yyyy HH:mm:ss" };
        // A fake game root used by tests contains this file.
        public const string FakeGameMarker = "ZMS_FAKE_GAME.txt";

        // ---- narrow reader ------------------------------------------------------------------------------

        // Allowlisted-name file bytes for the already-resolved logs folder + its state.
        // null bytes on not-exists/locked/too-large.
        public static byte[] ReadSmall(string dir, string name, out DateTime? writtenUtc, out string state)
        {
            writtenUtc = null;
            state = "missing";
            // Array.IndexOf matches names exactly and case-sensitively. A path or any other name
            // is refused with state "missing".
            if (string.IsNullOrEmpty(dir) || Array.IndexOf(ReadableFiles, name) < 0)
            {
                return null; // no folder or not an allowlisted NAME
            }
            string full = Path.Combine(dir, name);
            try
            {
                if (!File.Exists(full))
                {
                    return null;
                }
                var fi = new FileInfo(full);
                // Set before the size check, so a "toolarge" result still reports the write time.
                writtenUtc = fi.LastWriteTimeUtc;
                // The cap applies to every allowlisted file, the main log included: 4 * 1024 *
                // 1024 = 4194304 bytes.
                if (fi.Length > ConflictFileCap)
                {
                    state = "toolarge";
                    return null;
                }
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete)) // shared read+write+delete
                {
                    // Length is re-read from the open stream because the file may have changed
                    // since FileInfo. Min keeps the buffer within the cap even if it grew.
                    var buf = new byte[Math.Min(fs.Length, ConflictFileCap)];
                    int got = 0;
                    while (got < buf.Length)
                    {
                        int n = fs.Read(buf, got, buf.Length - got);
                        if (n <= 0)
                        {
                            break;
                        }
                        got += n;
                    }
                    // The file may shrink while being read. The buffer is trimmed to the bytes
                    // actually read, and a zero result reports "empty".
                    if (got < buf.Length)
                    {
                        Array.Resize(ref buf, got);
                    }
                    state = buf.Length == 0 ? "empty" : "ok";
                    return buf;
                }
            }
            catch (IOException)
            {
                // Sharing violations and access denials both report "locked". Only null bytes are
                // returned.
                state = "locked";
            }
            catch (UnauthorizedAccessException)
            {
                state = "locked";
            }
            return null;
        }

        // ---- folders ------------------------------------------------------------------------------------

        // %LOCALAPPDATA%\Stalker2\Saved\Logs.
        public static string DefaultDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Stalker2", "Saved", "Logs");
        }

        // A test logDir must be within <dataRoot> and NOT overlap the real logs folder.
        public static bool TestLogDirAllowed(string dataRoot, string logDir, string realLogDir)
        {
            if (string.IsNullOrEmpty(dataRoot) || string.IsNullOrEmpty(logDir))
            {
                return false;
            }
            try
            {
                // Any exception, such as a malformed path, rejects the dir.
                if (!PathRules.Within(dataRoot, logDir))
                {
                    return false;
                }
                // Rejects overlap in either direction: logDir inside the real folder, or the real
                // folder inside logDir. An empty realLogDir skips this check.
                return string.IsNullOrEmpty(realLogDir)
                    || (!PathRules.SameOrWithin(realLogDir, logDir) &&
                       !PathRules.SameOrWithin(logDir, realLogDir));
            }
            catch (Exception) { return false; }
        }

        // BackupsAfter parses Stalker2-backup-YYYY.MM.dd-HH.mm.ss.log names under a caller-derived logs folder.
        public static int BackupsAfter(string dir, DateTime utc)
        {
            int n = 0;
            if (string.IsNullOrEmpty(dir))
            {
                return n;
            }
            try
            {
                if (!Directory.Exists(dir))
                {
                    return n;
                }
                foreach (string f in Directory.GetFiles(dir, BackupPrefix + "*.log"))
                {
                    // What follows the prefix must match yyyy.MM.dd-HH.mm.ss exactly and is read
                    // as UTC. Names that fail to parse are not counted.
                    string stamp = Path.GetFileNameWithoutExtension(f).Substring(BackupPrefix.Length);
                    DateTime t;
                    // Strictly later only: a backup stamped exactly at utc is not counted.
                    if (DateTime.TryParseExact(stamp, "yyyy.MM.dd-HH.mm.ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) && t > utc)
                    {
                        n += 1;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return n;
        }

        // A smoke data root must not overlap any of the forbidden roots the caller passes.
        public static bool SmokeRootAllowed(string dataRoot, string[] forbidden)
        {
            if (string.IsNullOrEmpty(dataRoot))
            {
                return false;
            }
            try
            {
                // A null forbidden list means nothing is forbidden. Empty entries are skipped.
                foreach (var f in forbidden ?? new string[0])
                {
                    if (string.IsNullOrEmpty(f))
                    {
                        continue;
                    }
                    if (PathRules.SameOrWithin(f, dataRoot) || PathRules.SameOrWithin(dataRoot, f))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // No game root is allowed; a given game root only when the test marker file exists.
        public static bool SmokeGameAllowed(string installRoot)
        {
            if (string.IsNullOrEmpty(installRoot))
            {
                // With no game root, no real install can be touched, so it is allowed.
                return true;
            }
            try
            {
                return File.Exists(Path.Combine(installRoot, FakeGameMarker));
            }
            catch (Exception) { return false; }
        }

        // store -> config platform folder (WinGDK for Microsoft Store builds, Windows otherwise).
        public static string ConfigPlatform(string store)
        {
            if (store == "steam" || store == "epic") return "Windows";
            if (store == "xbox" || store == "gamepass" || store == "msstore") return "WinGDK";
            // Unknown or null stores fall back to "Windows".
            return "Windows";
        }

        public static string ConfigDirText(string store)
        {
            return "%LOCALAPPDATA%\\Stalker2\\Saved\\Config\\" + ConfigPlatform(store);
        }

        public static string ConfigDir(string store)
        {
            return Environment.ExpandEnvironmentVariables(ConfigDirText(store));
        }

        // ---- timing: the game's own content start (log-open header) ------------------------------------

        public static DateTime? LatestStartUtc(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }
            string file = Path.Combine(dir, FileName);
            try
            {
                if (!File.Exists(file))
                {
                    return null;
                }
                // Shared read+write+delete: the game is writing its log while we read the header; a plain
                // File.OpenText (share Read) fails with 'being used by another process'
                // exactly while the log we need is being written. Scan the first lines only.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                {
                    // Only the first five lines are scanned. A header further down yields null.
                    for (int i = 0; i < 5; i++)
                    {
                        string line = sr.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        var dt = ParseOpenLine(line);
                        if (dt != null)
                        {
                            return dt;
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        // "... LogInit: (UTC)    2026.09.02-21.52.57: Log file open, 09/02/26 21:52:57" -> UTC.
        // Anchored on the inner marker; NEVER File.GetLastWriteTimeUtc.
        public static DateTime? ParseOpenLine(string line)
        {
            if (line == null)
            {
                return null;
            }
            // Ordinal search, so culture settings cannot affect the match. Text before the marker
            // is ignored.
            int at = line.IndexOf(Marker, StringComparison.Ordinal);
            if (at < 0)
            {
                return null; // not the open line
            }
            // Trim drops a trailing '\r' and spaces that would otherwise make the exact-format
            // parse fail.
            string tail = line.Substring(at + Marker.Length).Trim();
            DateTime dt;
            // The header time is taken as local machine time and converted to UTC. Any other
            // trailing text after the time fails the parse and returns null.
            if (DateTime.TryParseExact(tail, OpenFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out dt))
            {
                return dt.ToUniversalTime();
            }
            return null;
        }
    }
}
