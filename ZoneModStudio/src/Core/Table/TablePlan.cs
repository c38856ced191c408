/*
 * Holds what a spreadsheet read-back produced: candidate cells sorted into the "change", "guard",
 * "conflict" and "unsure" groups, errors, skip counters and the user's answers for the groups that
 * need a decision. A cell's answer is its own Choice if set, otherwise its group's answer, and
 * Takes turns that answer into accept or reject. Applied caches the accepted cells and is rebuilt
 * whenever Touch bumps the version, which every choice setter does. ToBatch turns Applied into
 * BatchItems for the edit pipeline, and adds one item per inheritor row when InheritChoice is
 * "also".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    public sealed class TablePlan
    {
        public string Source = "file";
        /// <summary>file-format data of the opened workbook.</summary>
        public string FileName;
        public string Format;
        public string EncodingName;
        public Dictionary<string, string> Meta;
        public readonly List<PlanCell> Cells = new List<PlanCell>();
        public readonly List<PlanError> Errors = new List<PlanError>();
        public readonly List<string> SkippedNoKey = new List<string>();
        public readonly List<string> SkippedUnknown = new List<string>();
        public readonly List<string> SkippedUnknownAt = new List<string>();
        /// <summary>
        /// SkippedTotal sums these eight counters and the two list lengths; SkippedUnknownAt and
        /// LimitSkips are not part of it.
        /// </summary>
        public int SkippedBlank, SkippedReadonly, SkippedLocked, SkippedMissing, SkippedLimit, SkippedCut, SkippedDefault, DupSame;
        public readonly Dictionary<string, int> LimitSkips = new Dictionary<string, int>(StringComparer.Ordinal);
        public string From;
        public int GuardUntouched;
        public bool GuardActive, GuardNoSnap, GuardNoMeta, BuildIgnored;
        public string GuardFrom, GuardTo;
        public bool Foreign;
        public string BaseCase;
        public bool FirstSheet, DotFallback, CommaFallback;
        public int RoundedLike, PasteRows;
        public string HardError, HardArg;
        public string Op, Operand;
        public int IntsRounded, ClampedCount;
        public int SharedDup;
        public int BulkZero, BulkFlip, BulkHalf;
        /// <summary>
        /// True as soon as any bulk counter is positive.
        /// </summary>
        public bool Drastic { get { return BulkZero + BulkFlip + BulkHalf > 0; } }

        /// <summary>
        /// Duplicates are left out, so a value shared by several sheet rows counts once in a group.
        /// </summary>
        public IEnumerable<PlanCell> InGroup(string g) { return Cells.Where(c => c.Group == g && !c.Duplicate); }
        public int Count(string g) { return InGroup(g).Count(); }

        /// <summary>
        /// The backing fields exist so that each setter can call Touch and invalidate the Applied
        /// cache.
        /// </summary>
        private string guardChoice, conflictChoice, unsureChoice;
        public string GuardChoice
        {
            get { return guardChoice; }
            set { guardChoice = value; Touch(); }
        }
        public string ConflictChoice
        {
            get { return conflictChoice; }
            set { conflictChoice = value; Touch(); }
        }
        public string UnsureChoice
        {
            get { return unsureChoice; }
            set { unsureChoice = value; Touch(); }
        }
        /// <summary>group name to the stored answer.</summary>
        public string GroupChoice(string g)
        {
            switch (g)
            {
                case "guard": return GuardChoice;
                case "conflict": return ConflictChoice;
                case "unsure": return UnsureChoice;
            }
            return null;
        }
        /// <summary>
        /// A null result means the cell is still undecided.
        /// </summary>
        public string ChoiceOf(PlanCell c) { return c.Choice ?? GroupChoice(c.Group); }

        /// <summary>
        /// Duplicates are never taken and "change" cells always are. "guard" and "unsure" cells are
        /// taken only on "apply", and "conflict" cells only on "file". Any other group is never
        /// taken.
        /// </summary>
        public bool Takes(PlanCell c)
        {
            if (c.Duplicate) return false;
            string ch = ChoiceOf(c);
            switch (c.Group)
            {
                case "change":
                    return true;
                case "guard":
                case "unsure":
                    return ch == "apply";
                case "conflict":
                    return ch == "file";
                default:
                    return false;
            }
        }
        /// <summary>
        /// Clearing the per-cell overrides afterwards makes the new group answer hold for every
        /// cell in that group.
        /// </summary>
        public void SetGroupChoice(string g, string choice)
        {
            if (g == "guard") GuardChoice = choice;
            else if (g == "conflict") ConflictChoice = choice;
            else if (g == "unsure") UnsureChoice = choice;
            foreach (var c in Cells) if (c.Group == g) c.Choice = null;
        }
        /// <summary>
        /// True while any non-duplicate cell in a decision group has neither its own answer nor a
        /// group answer; WaitingCount counts those cells.
        /// </summary>
        public bool NeedsChoice { get { return Cells.Any(c => !c.Duplicate && (c.Group == "guard" || c.Group == "conflict" || c.Group == "unsure") && ChoiceOf(c) == null); } }
        public int WaitingCount { get { return Cells.Count(c => !c.Duplicate && (c.Group == "guard" || c.Group == "conflict" || c.Group == "unsure") && ChoiceOf(c) == null); } }

        public readonly List<PlanInheritor> Inheritors = new List<PlanInheritor>();

        /// <summary>
        /// With the default "only", inheritor rows are left out of both TotalChanges and ToBatch.
        /// </summary>
        private string inheritChoice = "only";
        /// <summary>"only" -> skip, "also" -> include the inheritor rows in the build.</summary>
        public string InheritChoice
        {
            get { return inheritChoice; }
            set { inheritChoice = value; Touch(); }
        }
        /// <summary>
        /// The Applied cache only checks the version and Cells.Count, so a change to a cell's
        /// Choice goes unseen until Touch runs.
        /// </summary>
        public void Touch() { version++; }
        private int version;
        private int appliedVersion = -1, appliedCount = -1;
        private List<PlanCell> appliedCache;
        /// <summary>Inheritors whose parent cell is among the applied changes.</summary>
        public List<PlanInheritor> ActiveInheritors
        {
            get
            {
                var applied = new HashSet<string>(Applied.Select(c => c.Key), StringComparer.Ordinal);
                // An inheritor is active when its parent's record-field key equals the Key of an
                // applied cell.
                return Inheritors.Where(i => applied.Contains(TableKeys.Of(i.Of, i.Path))).ToList();
            }
        }
        public int InheritorCount
        {
            get
            {
                return ActiveInheritors.Sum(i => i.Descendants.Count);
            }
        }
        public bool HasInheritors { get { return ActiveInheritors.Count > 0; } }
        /// <summary>
        /// Example: 3 applied cells, 1 reset key, and active inheritors with 4 and 1 descendants
        /// give 4, or 9 when InheritChoice is "also".
        /// </summary>
        public int TotalChanges { get { return ApplyCount + (InheritChoice == "also" ? InheritorCount : 0); } }
        public List<PlanCell> Applied
        {
            get
            {
                // A copy is returned so callers can change the list without corrupting the cache.
                if (appliedCache != null && appliedVersion == version && appliedCount == Cells.Count) return new List<PlanCell>(appliedCache);
                var a = new List<PlanCell>();
                foreach (var c in Cells) if (Takes(c)) a.Add(c);
                appliedCache = a; appliedVersion = version; appliedCount = Cells.Count;
                return new List<PlanCell>(a);
            }
        }
        /// <summary>
        /// Reset keys count as changes even though they have no cell in Applied.
        /// </summary>
        public int ApplyCount { get { return Applied.Count + ResetKeys.Count; } }
        /// <summary>Rows to return to the game by removing the file's edit entry.</summary>
        public readonly List<string> ResetKeys = new List<string>();
        /// <summary>Distinct records behind Applied.</summary>
        public int RecordCount
        {
            get
            {
                // A cell with a row is counted by the row's main record, otherwise by its target,
                // so several fields of one row count as one record.
                var seen = new HashSet<string>(Applied.Select(c => c.Row != null ? c.Row.Main.Ref : c.Cell.Target.Ref), StringComparer.Ordinal);
                return seen.Count;
            }
        }

        public int ExperimentalCount { get { return Applied.Count(c => c.Experimental); } }
        public int SkippedTotal { get { return SkippedNoKey.Count + SkippedUnknown.Count + SkippedBlank + SkippedReadonly + SkippedLocked + SkippedMissing + SkippedLimit + SkippedCut + SkippedDefault + DupSame; } }

        public List<BatchItem> ToBatch()
        {
            var items = new List<BatchItem>();
            // Applied is read once so the inheritor filter below uses the same set as the items.
            var applied = Applied;
            foreach (var c in applied)
            {
                var origin = new JObject();
                origin["type"] = "user";
                origin["via"] = "table";
                // Tag keeps the plan cell attached to its batch item.
                items.Add(new BatchItem { Record = c.Cell.Target, Path = new List<string>(c.Cell.Path), FieldId = c.Cell.FieldId, Literal = c.NewLiteral, Origin = origin, Tag = c });
            }
            if (InheritChoice == "also")
            {
                var have = new HashSet<string>(applied.Select(c => c.Key), StringComparer.Ordinal);
                foreach (var inh in Inheritors)
                {
                    // This is the same parent test as ActiveInheritors, so only inheritors of
                    // accepted cells are written.
                    if (!have.Contains(TableKeys.Of(inh.Of, inh.Path))) continue;
                    for (int i = 0; i < inh.Descendants.Count; i++)
                    {
                        var origin = new JObject();
                        origin["type"] = "inheritor";
                        origin["of"] = inh.Of.Ref;
                        // There is one item per descendant, using that descendant's own path and
                        // the parent's literal. The origin names the parent record, and no Tag is
                        // set.
                        items.Add(new BatchItem { Record = inh.Descendants[i], Path = new List<string>(inh.PathOf(i)), FieldId = inh.FieldId, Literal = inh.Literal, Origin = origin });
                    }
                }
            }
            return items;
        }
    }

    public sealed class TableApplyResult
    {
        public int Stored, Removed, Refused, ParkedRemoved, Reset;
        /// <summary>
        /// Refused items and parked copies that were removed do not count as changes.
        /// </summary>
        public int Changed { get { return Stored + Removed + Reset; } }
        public readonly List<BatchOutcome> Outcomes = new List<BatchOutcome>();
    }
}
