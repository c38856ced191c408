using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>
    /// Event kinds recognised in the patcher's log lines; Unknown covers lines that cannot be
    /// classified.
    /// </summary>
#if ZMS_023 // 0.2.3 copy of PatchEventKind: the build uses PatchEventKind.cs
    public enum PatchEventKind
    {
        Enabled, AlreadyApplied, OutsidePak, FileApplied, Replace, ReplaceStruct, Add, AddStruct,
        Remove, Conflict, ConflictSummary, TablesSkipped, Skipped, Failed, Summary, StatusLine, Unknown,
    }
#endif

    public sealed class PatchEvent
    {
        public PatchEventKind Kind;
        public string Old, New, File, Target;
        public int Line, A, B;
        public string ConflictKind;
        public string Raw;
        public List<string> Path = new List<string>();
    }

    public sealed class PatchLogResult
    {
        public bool LogFound = true;
        public int PatchLines, Unknown, Lines;
        public DateTime? SessionStartUtc;
        public readonly List<PatchEvent> Events = new List<PatchEvent>();
        public string State;

        /// <summary>
        /// Patching counts as enabled once any patch line has been seen, even when every event is
        /// Unknown.
        /// </summary>
        public bool Enabled { get { return PatchLines > 0; } }

        /// <summary>
        /// True when at least one per-file or per-value event was logged, as opposed to summaries
        /// only.
        /// </summary>
        public bool Verbose
        {
            get
            {
                foreach (var e in Events)
                    if (e.Kind == PatchEventKind.FileApplied || e.Kind == PatchEventKind.Replace
                        || e.Kind == PatchEventKind.ReplaceStruct || e.Kind == PatchEventKind.Add
                        || e.Kind == PatchEventKind.AddStruct || e.Kind == PatchEventKind.Remove)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Matches the size and lock states used for the engine log; the patch log was not read in
        /// either case.
        /// </summary>
        public bool Unreadable { get { return State == "toolarge" || State == "locked"; } }

        public int Count(PatchEventKind k)
        {
            int n = 0;
            foreach (var e in Events) if (e.Kind == k) n++;
            return n;
        }
    }
}
