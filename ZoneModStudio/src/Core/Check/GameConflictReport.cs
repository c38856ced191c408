/*
 * Plain data types for the game's conflict log as read for the Check. A report holds its read
 * state, write time and one row per conflicting file, naming the mods involved and the one applied
 * last; an explanation adds each mod's side and the shared and differing keys. Only HasRows and
 * Summary compute anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    public sealed class GameConflictRow
    {
        public string File;
        public string Scope;
        public string Group;
        public string ShortFile;
        public readonly List<string> Mods = new List<string>();
        public string LastApplied;
    }

    /// <summary>The game's conflict log as read for the Check: its state, when it was
    /// written, the conflicting files and the overview of closed mods.</summary>
    public sealed class GameConflictReport
    {
        public string State = "missing";
        public DateTime? WrittenUtc;
        public readonly List<GameConflictRow> Rows = new List<GameConflictRow>();
        public string OverviewState = "missing";
        /// <summary>
        /// -1 is below any real count, so an overview that was never counted stays distinct from
        /// one that lists zero mods.
        /// </summary>
        public int OverviewCount = -1;
        public readonly List<string> OverviewMods = new List<string>();
        public bool HasRows { get { return Rows.Count > 0; } }
        public string Summary()
        {
            var sb = new System.Text.StringBuilder("game conflict report: ").Append(State);
            // The trailing Z is copied literally and the time is not converted, so WrittenUtc must
            // already hold UTC.
            if (WrittenUtc.HasValue)
                sb.Append(", written ").Append(WrittenUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture));
            // Each row adds text like ", a.pak last M2 of M1+M2".
            foreach (GameConflictRow r in Rows)
                sb.Append(", ").Append(r.ShortFile).Append(" last ").Append(r.LastApplied)
                    .Append(" of ").Append(string.Join("+", r.Mods.ToArray()));
            return sb.ToString();
        }
    }

    public sealed class ConflictModSide
    {
        public string Pak;
        public bool Present;
        public bool Studio;
        public PakLeaves Leaves;
    }

    public sealed class ConflictExplanation
    {
        public GameConflictRow Row;
        public readonly List<ConflictModSide> Sides = new List<ConflictModSide>();
        public readonly List<string> Shared = new List<string>();
        public readonly List<string> Differing = new List<string>();
        public readonly List<string> WinnerKeys = new List<string>();
        public readonly List<string> OpenKeys = new List<string>();
        /// <summary>
        /// Outer keys compare ordinally, so keys that differ only in case stay separate.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> Values =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        public string Verdict;
        public string Missing;
        public string MissingKind;
        public string Whole, Unread;
    }
}
