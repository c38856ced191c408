/*
 * Holds the results of a log check. LogWatch describes one pak to look for, LogModResult what was
 * found for it, and LogCheckResult a whole session with its mods, warnings, other paks and where
 * each pak was found or mounted. Only LogCheckResult has behaviour: a lookup by pak name and a
 * one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Install;

namespace ZoneModStudio.Core.Check {
    public sealed class LogWatch {
        public string PakFile;
        public string Title;
        public DateTime? InstalledUtc, RemovedUtc;
        public bool Binned;
        public bool Proof;
        public readonly List<string> OldNames = new List<string>();
    }

    public sealed class LogModResult {
        public string PakFile, Title, Status;
        public string MatchedName;
        public bool IoStorePair, Proof, OlderThanInstall, RemovedBefore, StillInGame;
        public DateTime? RemovedUtc;
        public readonly List<string> Notes = new List<string>(), Lines = new List<string>();
    }

    public sealed class LogCheckResult {
        public readonly List<LogModResult> Mods = new List<LogModResult>();
        public readonly List<string> Others = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> FoundNotMounted = new List<string>();
        public readonly List<string> ModsMounted = new List<string>();
        /// <summary>
        /// Keys ignore case, so a pak file name matches however the log spelled it; MissingKind
        /// looks names up here and in MountedAt.
        /// </summary>
        public readonly Dictionary<string, string> FoundAt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> MountedAt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string State;
        public DateTime? SessionStartUtc, SessionEndUtc, SessionStartLocal;
        public bool ClosedNormally, IsBackup, OffsetKnown, SecondSession, Truncated;
        public long Bytes;

        public bool PreExit;

        /// <summary>
        /// Returns the first mod whose PakFile equals pakFile ignoring case, or null when none
        /// does.
        /// </summary>
        public LogModResult Mod(string pakFile) {
            foreach (LogModResult m in Mods)
                if (string.Equals(m.PakFile, pakFile, StringComparison.OrdinalIgnoreCase))
                    return m;
            return null;
        }

        public string Summary() {
            StringBuilder sb = new StringBuilder("logcheck: ").Append(State);
            if (SessionStartUtc != null)
                sb.Append(", session ").Append(SessionStartUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            foreach (LogModResult m in Mods) {
                sb.Append(", ").Append(m.PakFile).Append(' ').Append(m.Status);
                if (m.OlderThanInstall) sb.Append(" (log older than the install)");
            }
            sb.Append(", others ").Append(Others.Count);
            return sb.ToString();
        }
    }
}
