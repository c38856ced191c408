using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>One line the player does in the game \u2014 the smallest group of leaves they
    /// would change at once. Plain English lives in the screen, not here.</summary>
    public sealed class CheckRow
    {
        public string Key;
        public string ValueKey;      // every final value: a row never collapses to one example
        public readonly List<CheckLeaf> Leaves = new List<CheckLeaf>();
        public Record Owner;         // the prototype it lives on
        public Record StockItem;     // for a storage row: the item, so a cell can be read
        public FieldDef Def;         // null = a setting we do not name
        public string Family;        // gun behaviour / trading / storage / no proof
        public string VisibleWhen = "unknown";
        public int Ease = 9;         // 1 = tooltip ... 9 = unknown; lower is shown first
        public bool Hard { get { return Ease >= 6; } }   // from "hits" on: waits behind show-all
        public CheckLeaf Main;       // the leaf the words describe (for a merged row, the first)
        public readonly List<Record> AlsoChanges = new List<Record>();   // same effect; runtime facts, not a displayed change
        public readonly List<Record> WontChange = new List<Record>();   // this item shares the prototype but was left as authored
        public readonly List<string> OtherMods = new List<string>();     // other installed packs that change the same setting
        public bool Tagged;
        public bool SemiAuto;         // the gun fires semi-automatic
        public bool SingleShot;       // the gun fires slow semi-automatic
        public bool Locked;
        public string LockTest;
        public readonly List<string> TagFamilies = new List<string>();   // gate families that tag this row
        public readonly List<Record> Examples = new List<Record>();      // for a merged row's expander
        public int Merged;            // how many rows were merged into this one
        public string Answer;         // the player's number for this value key
        public string Seen;           // the [script]-echoed value, recovered from the log
        public string Utc;
        public string PrevAnswer, PrevUtc;   // the answer the oldest saved proof used
    }

    public sealed class CheckPlan
    {
        public string ModName, PakFile, PakSha256, BuildKey, ModVersion;
        public DateTime? InstalledUtc;
        public readonly List<CheckRow> Rows = new List<CheckRow>();
        public int Leaves;
        public bool ProjectChanged;       // the staged project no longer equals what was built
        public int ProjectPending;        // edits staged but not built
        public bool UsedBuildJson;        // the "edited here" half was read, not guessed

        /// <summary>First group per effect is offered right away; the rest wait behind show-all.</summary>
        public List<CheckRow> FirstShown(int max)
        {
            // Pass one takes the first easy row of each family, so one family cannot fill every
            // slot before another gets one.
            var shown = new List<CheckRow>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in Rows)
                if (!r.Hard && shown.Count < max && seen.Add(r.Family ?? "")) shown.Add(r);
            // Pass two tops up with the remaining easy rows in Rows order until max is reached.
            foreach (var r in Rows)
                if (shown.Count >= max) break;
                else if (!r.Hard && !shown.Contains(r)) shown.Add(r);
            // Both passes append out of order, so the result is re-sorted back to the plan's
            // order; with max 0 the list stays empty.
            shown.Sort(delegate(CheckRow a, CheckRow b) { return Rows.IndexOf(a).CompareTo(Rows.IndexOf(b)); });
            return shown;
        }
    }

    /// <summary>When the game reads each prototype setting. No author writes these
    /// words.</summary>
    public static class CheckSections
    {
        /// <summary>tooltip, hud, trade, fire, wear, hits, restock, spawn, unknown.</summary>
        public static readonly string[] Order = { "tooltip", "hud", "trade", "fire", "wear",
            "hits", "restock", "spawn", "unknown" };
        /// <summary>
        /// Maps a section word to its 1-based place in Order, so "tooltip" is 1 and "unknown" is 9;
        /// null and any word not listed also give 9.
        /// </summary>
        public static int Ease(string visibleWhen)
        {
            var i = Array.IndexOf(Order, visibleWhen ?? "unknown");
            return i < 0 ? 9 : i + 1;
        }
    }
}
