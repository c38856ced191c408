using System;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Game
{
    /// <summary>
    /// The active user's <c>Stalker2.log</c>. The first log line names the process open
    /// time, letting the run-time proof distinguish a fresh launch from a stale/pre-existing
    /// file.
    /// </summary>
    public static class GameLog
    {
        public const string FileName = "Stalker2.log";
        private const string Marker = "Log file open, ";

        public static string DefaultDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Stalker2", "Saved", "Logs");
        }

        /// <summary>Xbox / Game Pass / Microsoft Store installs use WinGDK config; the others use Windows config.</summary>
        public static string ConfigPlatform(string store)
        {
            // Any other store value, including null, maps to "Windows".
            return (store == "xbox" || store == "gamepass" || store == "msstore") ? "WinGDK" : "Windows";
        }

        public static string ConfigDirText(string store)
        {
            return "%LOCALAPPDATA%\\Stalker2\\Saved\\Config\\" + ConfigPlatform(store);
        }

        public static string ConfigDir(string store)
        {
            return Environment.ExpandEnvironmentVariables(ConfigDirText(store));
        }

        /// <summary>Latest first-line log-open time (UTC) in <paramref name="dir"/>, or null.</summary>
        public static DateTime? LatestStartUtc(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string path = Path.Combine(dir, FileName);
            try
            {
                if (!File.Exists(path)) return null;
                // Read and delete sharing lets the game keep writing or rotating the log while it
                // is being read here.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true))
                {
                    // Only the first five lines are searched; a marker found later is ignored.
                    for (int i = 0; i < 5; i++)
                    {
                        string line = sr.ReadLine();
                        if (line == null) break;
                        DateTime? t = ParseOpenLine(line);
                        if (t.HasValue) return t;
                    }
                }
            }
            catch (IOException) { /* locked or unreadable — treated as no proof yet */ }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        public static DateTime? ParseOpenLine(string line)
        {
            if (line == null) return null;
            int i = line.IndexOf(Marker, StringComparison.Ordinal);
            if (i < 0) return null;
            string stamp = line.Substring(i + Marker.Length).Trim();
            DateTime local;
            // Both two- and four-digit years are accepted, month first, in the invariant culture,
            // regardless of the user's locale.
            if (DateTime.TryParseExact(stamp, new[] { "MM/dd/yy HH:mm:ss", "MM/dd/yyyy HH:mm:ss" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out local))
            {
                // The stamp is taken as local time, so it is converted to UTC to compare with the
                // process start times.
                return local.ToUniversalTime();
            }
            return null;
        }
    }
}
