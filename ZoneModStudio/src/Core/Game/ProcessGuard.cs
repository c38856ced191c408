/*
 * Detects whether the game is running and whether a file is held open, so callers can refuse to
 * touch game files. Running and LatestStartUtc look up processes by each entry in Names and
 * dispose every Process handle they get. EnsureStopped turns any running name into an E10 error.
 * ProbeExclusive tries an exclusive open and reports a held file as E10 or denied access as E11.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Game
{
    /// <summary>
    /// Game process guard + file-in-use probe.
    /// </summary>
    public sealed class ProcessGuard
    {
        /// <summary>
        /// Filled from DefaultNames when each instance is created, and can be reassigned
        /// afterwards.
        /// </summary>
        public IList<string> Names = DefaultNames();

        public static readonly string[] GameProcesses =
        {
            "Stalker2-Win64-Shipping",
            "Stalker2-WinGDK-Shipping",
            "Stalker2"
        };

        // Tests only: ZMS_TEST_GAME_PROCESSES=name1;name2 overrides.
        public const string TestOverrideVariable = "ZMS_TEST_GAME_PROCESSES";

        /// <summary>
        /// The override variable is read only when DevConfig.Present is true. Entries are split on
        /// semicolons or commas and trimmed, so " a ; b,," gives a and b. An unset or blank
        /// variable, or one that yields no names, falls back to GameProcesses.
        /// </summary>
        public static IList<string> DefaultNames()
        {
            if (!DevConfig.Present)
            {
                return GameProcesses;
            }
            string env = Environment.GetEnvironmentVariable(TestOverrideVariable);
            if (string.IsNullOrWhiteSpace(env))
            {
                return GameProcesses;
            }
            var list = new List<string>();
            foreach (string part in env.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Trim().Length > 0) list.Add(part.Trim());
            }
            return list.Count > 0 ? (IList<string>)list : GameProcesses;
        }

        /// <summary>
        /// Each name appears once in the result, however many processes share it. Names are matched
        /// without the .exe extension, as GetProcessesByName expects.
        /// </summary>
        public List<string> Running()
        {
            var hits = new List<string>();
            foreach (string name in Names)
            {
                Process[] ps = Process.GetProcessesByName(name);
                if (ps.Length > 0)
                {
                    hits.Add(name);
                }
                foreach (Process p in ps)
                {
                    p.Dispose();
                }
            }
            return hits;
        }

        /// <summary>
        /// Latest start time (UTC) among running game processes, or null.
        /// Accessing StartTime can throw; those processes are skipped.
        /// </summary>
        public DateTime? LatestStartUtc()
        {
            DateTime? latest = null;
            foreach (string name in Names)
            {
                Process[] ps = Process.GetProcessesByName(name);
                foreach (Process p in ps)
                {
                    try
                    {
                        // StartTime is local time, so it is converted before comparison to keep
                        // everything in UTC.
                        DateTime st = p.StartTime.ToUniversalTime();
                        if (latest == null || st > latest.Value)
                        {
                            latest = st;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            return latest;
        }

        public void EnsureStopped()
        {
            List<string> hits = Running();
            if (hits.Count > 0)
            {
                // The message lists the running process names, separated by commas.
                throw new ZmsException("E10", string.Join(", ", hits.ToArray()), null);
            }
        }

        /// <summary>
        /// Open exclusively to detect game lock. Throws ZmsException E10/E11.
        /// </summary>
        public static void ProbeExclusive(string path)
        {
            // A file that does not exist counts as not in use.
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                // FileShare.None fails if any other handle is open, even a read-only one. The
                // handle is closed immediately, so the probe leaves no lock behind.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (IOException ex)
            {
                throw new ZmsException("E10", "file is in use: " + Path.GetFileName(path) + " (" + ex.Message + ")", ex);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                throw new ZmsException("E11", "no access: " + Path.GetFileName(path), ex);
            }
        }
    }
}
