using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Patch
{
    // One patch plan: what a writing run would change, computed without writing anything.

    public sealed class PlanEdit
    {
        public string EditId;
        public string FieldId;
        public string Pack;
        public List<string> Packs;
        public string Bin;
        public string Root;
        // the field's own path below the root.
        public List<string> Path = new List<string>();
        public string Kind;
        public double Value;
        // where the edit is anchored in its section.
        public JObject Anchor = new JObject();
        public bool IsCopy;
        /// <summary>
        /// This is a pack-free key, so copies of one edit in different packs share it.
        /// </summary>
        public string FieldKey { get { return Bin + "|" + Root + "|" + PathText; } }

        public string PathText { get { return string.Join("/", Path.ToArray()); } }

        public PlanEdit CloneFor(string pack)
        {
            // Packs and IsCopy are not carried over. Anchor is the same object, so changing it on
            // one clone changes it on all.
            return new PlanEdit { EditId = EditId, FieldId = FieldId, Pack = pack, Bin = Bin, Root = Root,
                Path = new List<string>(Path), Kind = Kind, Value = Value, Anchor = Anchor };
        }
    }

    // One edit's line in a patch's report.
    public sealed class PlanReport
    {
        public PlanEdit Edit;
        /// <summary>
        /// Every Result must be non-null; HasRefusals calls StartsWith on each one.
        /// </summary>
        public string Result;     // 'refused...' and 'missing' count as refusals
        public string Vanilla;
        public string Text;
        public string Note;
        public string File;
    }

    // One file a plan would write, its whole text and the lines it is expected to hold.
    public sealed class PlannedFile
    {
        public string Path;
        public string Pack;
        public string Bin;
        public string Text;
        public readonly List<string[]> Expected = new List<string[]>();
    }

    public sealed class PatchPlan
    {
        public bool HasRefusals { get {
            foreach (var r in Report) if (r.Result.StartsWith("refused", StringComparison.Ordinal) || r.Result == "missing") return true;
            return false;
        } }
        /// <summary>
        /// Ordinal ordering keeps file iteration the same on every machine and culture.
        /// </summary>
        public readonly SortedDictionary<string, PlannedFile> Files = new SortedDictionary<string, PlannedFile>(StringComparer.Ordinal);
        public readonly List<PlanReport> Report = new List<PlanReport>();
    }

    public sealed class PlanOptions
    {
        public bool AllowIndexRoots;
        /// <summary>
        /// Copies are expanded by default, one edit per pack that holds the root.
        /// </summary>
        public bool ExpandCopies = true;
        public bool IncludeEditions = true;
        public string Placement = "top";
        public bool StrictAnchors = true;
    }
}
