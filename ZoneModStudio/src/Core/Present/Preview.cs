using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    /// <summary>One field's settled story.</summary>
    public sealed class PreviewRow
    {
        public string Key;
        public string Owner;
        public string Role;
        public string FieldId;
        public string Original;     // "vanilla" or the resolved mod name
        public string Now;          // display text (enum label for enums)
        public string WillBe;
        public string Class;
        public string Gate;       // the rule that blocks it, in the reader's tongue; null = applies
        /// <summary>
        /// True only when Class is exactly "change".
        /// </summary>
        public bool Changes => Class == "change";
        /// <summary>
        /// Always present; callers add to it, never replace it.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
    }

    /// <summary>
    /// Every hop on a field's way to its final value. Mechanical data and pre-resolved
    /// display strings only — presenters compose the sentence.
    /// </summary>
    public sealed class ProvStep
    {
        // foreignLeaf/foreignBlock/foreignRecord/foreignWhole/foreignRemoved/mine/minePending/nobody/context.
        public string Kind;
        public Record Record;             // context step: the value the verdict was read from
        public readonly List<Record> Records = new List<Record>();   // every foreign record holding the row
        public string RefKey;             // row key (what bytes are about) or recId·field (where)
        public string Mod;                // registry modName when the writer is ours
        public string ModTitle;           // displayName → modinfo
        public string Pak;                // pakFile name for a mount this registry does not own
        public string Value;               // the value it asserted, display form
        public bool Missing;              // the pak is not in mods\ any more
        public string Pack;               // source.pack  (Context steps)
        public string GameFile;           // source.gameFile
        public string Block;              // source.block
        public string Why;                // why the status is current
        public DateTime? ReportUtc;
        public DateTime? ChangedUtc;

        public bool SetsValue
        {
            get
            {
                // These five kinds assert a value; foreignWhole, minePending, nobody and context
                // do not.
                return Kind == "foreignLeaf" || Kind == "foreignBlock" || Kind == "foreignRecord"
                    || Kind == "foreignRemoved" || Kind == "mine";
            }
        }

        /// <summary>A step that writes a file into mods\.</summary>
        public bool IsMod
        {
            // nobody and context steps are neither setters nor mods.
            get { return SetsValue || Kind == "foreignWhole" || Kind == "minePending"; }
        }

        public bool Studio;          // written by this session
        public bool Context;
    }

    /// <summary>Everything the provenance pipeline knows about one stat.</summary>
    public sealed class ProvResult
    {
        public ProvStep Verdict;                 // null when nothing says anything
        public readonly List<ProvStep> Steps = new List<ProvStep>();       // ordered: context first, oldest first
        public readonly List<ProvStep> Unchecked = new List<ProvStep>();   // rows the check could not verify
        public bool NoModsFolder;                // the Unchecked rows are "we did not look", not "we looked and found nothing"

        public string ScopeFolder;              // which mods\ this answer covers

        /// <summary>The asserter-bearing steps of Steps, in their existing order.</summary>
        public List<ProvStep> Setting
        {
            // FindAll keeps Steps' order and returns a new list on each call, so changing it
            // leaves Steps as it is.
            get { return Steps.FindAll(delegate(ProvStep s) { return s.SetsValue; }); }
        }

        /// <summary>Diagnostic key: the chain's kinds joined by "," in order.</summary>
        public string Kinds
        {
            // For example "context,foreignLeaf,mine"; with no steps it is "".
            get
            {
                var xs = new List<string>();
                foreach (var s in Steps) xs.Add(s.Kind);
                return string.Join(",", xs.ToArray());
            }
        }
    }
}
