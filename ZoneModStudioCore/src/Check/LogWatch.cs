/*
 * Data types for the game log reading: LogCheckResult describes one session and holds one
 * LogModResult per watched pak, which the diagnosis and the report look up by pak file name and
 * read through State, Status and OlderThanInstall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    public sealed class LogWatch
    {
        public string PakFile;
        public string Title;
        public DateTime? InstalledUtc;
        public DateTime? RemovedUtc;
        public readonly List<string> OldNames = new List<string>();
        public bool Binned;
        public bool Proof;
    }

    public sealed class LogModResult
    {
        public string PakFile;
        public string Title;
        /// <summary>
        /// The diagnosis and the report compare this against "mounted".
        /// </summary>
        public string Status;
        public string MatchedName;
        public bool IoStorePair;
        public bool Proof;
        public bool OlderThanInstall;       // the log's session predates the install
        public bool RemovedBefore;
        public bool StillInGame;
        public DateTime? RemovedUtc;
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> Lines = new List<string>();
    }

    public sealed class LogCheckResult
    {
        /// <summary>
        /// The diagnosis needs "ok" before it reads mod statuses; the report treats "missing" as no
        /// log.
        /// </summary>
        public string State;
        public DateTime? SessionStartUtc;
        public DateTime? SessionEndUtc;
        public DateTime? SessionStartLocal;
        public bool ClosedNormally;
        public bool IsBackup;
        public bool OffsetKnown;
        public bool SecondSession;
        public bool Truncated;
        public long Bytes;
        public readonly List<LogModResult> Mods = new List<LogModResult>();
        public readonly List<string> Others = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Matches the pak file name ignoring case and returns the first match, or null when the
        /// pak isn't listed.
        /// </summary>
        public LogModResult Mod(string pakFile)
        {
            foreach (var m in Mods)
                if (string.Equals(m.PakFile, pakFile, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        /// <summary>
        /// One line: the state, the session start in UTC ISO form when known, each mod's pak and
        /// status with a note when the log is older than the install, and the count of other
        /// entries.
        /// </summary>
        public string Summary()
        {
            var sb = new StringBuilder("logcheck: ").Append(State);
            if (SessionStartUtc.HasValue) sb.Append(", session ").Append(SessionStartUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            foreach (var m in Mods) sb.Append(", ").Append(m.PakFile).Append(' ').Append(m.Status)
                                      .Append(m.OlderThanInstall ? " (log older than the install)" : "");
            sb.Append(", others ").Append(Others.Count);
            return sb.ToString();
        }
    }
}
