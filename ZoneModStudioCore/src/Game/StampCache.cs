using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Game
{
    /// <summary>the file-hash stamp cache (same-size rule: the stamp includes BOTH size and
    /// last-write).</summary>
    public sealed class StampCache
    {
        private readonly string file;
        private readonly JObject data;
        /// <summary>
        /// A corrupt or unreadable cache file is treated as empty rather than failing, so the worst
        /// case is rehashing.
        /// </summary>
        public StampCache(string path) { file = path; data = File.Exists(path) ? SafeRead(path) : new JObject(); }
        private static JObject SafeRead(string path) { try { return Json.ReadFile(path); } catch (Exception) { return new JObject(); } }
        public string Sha256(string path)
        {
            FileInfo fi = new FileInfo(path);
            // Keys are lowercased full paths, matching the case-insensitive file system, so
            // different spellings share one entry.
            string key = fi.FullName.ToLowerInvariant();
            // Size and ticks together: e.g. a file rewritten to the same 1048576 bytes with a new
            // write time of 638000000000000000 ticks still misses the cache.
            string stamp = fi.Length.ToString() + ":" + fi.LastWriteTimeUtc.Ticks.ToString();
            JObject e = data.Obj(key);
            // A matching stamp without a stored hash is treated as a miss.
            if (e != null && e.Str("stamp") == stamp && e.Str("sha256") != null) return e.Str("sha256");
            string h = Hex.Sha256File(path);
            JObject ne = new JObject();
            ne["stamp"] = stamp; ne["sha256"] = h;
            data[key] = ne;
            return h;
        }
        /// <summary>
        /// A null path gives an in-memory-only cache; entries are lost unless Save runs.
        /// </summary>
        public void Save() { if (file == null) return; Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, Json.WriteBytes(data)); }
    }

    /// <summary>A running game stops Edit/Test.</summary>
    public sealed class ProcessGuard
    {
        /// <summary>The game's process names.</summary>
        public static readonly string[] GameProcesses = { "Stalker2-Win64-Shipping", "Stalker2-WinGDK-Shipping", "Stalker2" };

        /// <summary>
        /// Test hook: when <see cref="DevConfig.Present"/> is true, the
        /// <c>ZMS_TEST_GAME_PROCESSES</c> environment variable (separated by <c>;</c> or
        /// <c>,</c>) overrides <see cref="GameProcesses"/> in <see cref="DefaultNames"/>.
        /// </summary>
        public const string TestOverrideVariable = "ZMS_TEST_GAME_PROCESSES";

        public static IList<string> DefaultNames()
        {
            // The override only works in dev setups, so a stray environment variable cannot hide
            // the game in normal use.
            if (!DevConfig.Present) return GameProcesses;
            string o = Environment.GetEnvironmentVariable(TestOverrideVariable);
            if (string.IsNullOrWhiteSpace(o)) return GameProcesses;

            List<string> names = new List<string>();
            foreach (string part in o.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Trim().Length > 0) names.Add(part.Trim());
            }
            // A value made only of separators or blanks falls back to the real names instead of
            // watching nothing.
            return names.Count == 0 ? GameProcesses : names;
        }

        /// <summary>The running processes, right now. Scans <see cref="Names"/>
        /// (defaults to <see cref="GameProcesses"/>).</summary>
        public IList<string> Names = DefaultNames();
        public List<string> Running()
        {
            List<string> found = new List<string>();
            foreach (string n in Names)
            {
                Process[] ps = Process.GetProcessesByName(n);
                if (ps.Length > 0) found.Add(n);
                // Each Process object holds a handle, so all of them are disposed even after a
                // name has matched.
                foreach (Process p in ps) p.Dispose();
            }
            return found;
        }

        /// <summary>
        /// Latest start time (UTC) of any watched process, or null. Only reads process
        /// metadata; it never spawns or signals a process.
        /// </summary>
        public DateTime? LatestStartUtc()
        {
            DateTime? latest;
            latest = null;
            foreach (string n in Names)
            {
                foreach (Process p in Process.GetProcessesByName(n))
                {
                    try
                    {
                        DateTime start = p.StartTime.ToUniversalTime();
                        if (!latest.HasValue || start > latest.Value) latest = start;
                    }
                    catch (Exception)
                    {
                        /* A process can identify itself and still refuse StartTime (another
                           session, access denied, or exit race). */
                    }
                    finally { p.Dispose(); }
                }
            }
            return latest;
        }

        public void EnsureStopped()
        {
            List<string> r = Running();
            // The message lists every running name found, joined with ", ".
            if (r.Count > 0) throw new ZmsException("E10", string.Join(", ", r.ToArray()), null);
        }

        /// <summary>
        /// Non-destructive handle-exclusivity observation; acquisition is released immediately.
        /// </summary>
        public static void ProbeExclusive(string path)
        {
            if (!File.Exists(path)) return;
            // Opening with FileShare.None fails if any other handle is open, and the stream is
            // closed straight away.
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
            catch (IOException e) { throw new ZmsException("E10", "file is in use: " + Path.GetFileName(path) + " (" + e.Message + ")", e); }
            catch (UnauthorizedAccessException e) { throw new ZmsException("E11", "no access: " + Path.GetFileName(path), e); }
        }
    }
}
