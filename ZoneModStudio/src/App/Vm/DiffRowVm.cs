using System;
using System.ComponentModel;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One line in the diff list. A header row reads as its Name alone.
    /// </summary>
    public sealed class DiffRowVm : Bindable
    {
        bool restored;

        public DiffRowVm() { }

        public bool IsHeader { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Tech { get; set; }
        public string Field { get; set; }
        public string OldNew { get; set; }
        public string Chip { get; set; }
        /// <summary>Short text for the row's restore choice; null = nothing to add.</summary>
        public string Mark { get; set; }
        public string MarkTip { get; set; }
        /// <summary>One row's own reading for a restore.</summary>
        public string Mine { get; set; }
        public string MineTone { get; set; }
        /// <summary>An added row the game already knows.</summary>
        public bool Known { get; set; }
        /// <summary>The number stands in your change.</summary>
        public bool InMine { get; set; }
        public string Search { get; set; }
        public DiffRow Row { get; set; }
        // Null when the number is not open anywhere now.
        public Record Record { get; set; }
        public ICommand OpenCmd { get; set; }
        // Null hides the restore control.
        public ICommand RestoreCmd { get; set; }
        public ICommand UndoCmd { get; set; }
        public string RestoreKey { get; set; }
        public bool HadEdit { get; set; }

        /// <summary>
        /// The restore reading is evaluated lazily and cached until SetRestore or ForgetRestore
        /// clears it.
        /// </summary>
        Func<bool> canRestore;
        bool? canRestoreValue;
        Func<string> restoreTip;
        string restoreTipValue;

        /// <summary>The restore reading is attached as behaviour and computed on first access.</summary>
        public void SetRestore(Func<bool> can, Func<string> tip)
        {
            canRestore = can;
            restoreTip = tip;
            canRestoreValue = null;
            restoreTipValue = null;
        }

        public bool CanRestore
        {
            get
            {
                // A missing delegate reads as false. The result is cached, so it is computed once
                // per reset.
                if (!canRestoreValue.HasValue) canRestoreValue = canRestore != null && canRestore();
                return canRestoreValue.Value;
            }
        }

        public string RestoreTip
        {
            get
            {
                // A null result is not cached, so a delegate that returns null is called again on
                // every read.
                if (restoreTipValue == null && restoreTip != null) restoreTipValue = restoreTip();
                return restoreTipValue;
            }
        }

        /// <summary>The pending restore reading changed: the row is asked fresh on next access.</summary>
        public void ForgetRestore()
        {
            canRestoreValue = null;
            restoreTipValue = null;
            // Raising both names makes bindings read again, which recomputes the values through
            // the cleared caches.
            RaiseMany(nameof(CanRestore), nameof(RestoreTip));
        }

        public bool Restored
        {
            get => restored;
            // Dependents are raised only when the value actually changes.
            set { if (Set(ref restored, value)) RaiseMany(nameof(ShowRestored), nameof(HasRestore), nameof(HasUndo), nameof(Automation)); }
        }
        public string RestoredText => Loc.Get("diff.restored.row");
        public string UndoText => Loc.Get("diff.undo");

        /// <summary>Reading label only — a missing field is nothing, never a stray "·".</summary>
        public string FieldShown => string.IsNullOrEmpty(Field) ? "" : " · " + Field;

        /// <summary>Collapsed ends leave nothing behind.</summary>
        public bool HasChip => !string.IsNullOrEmpty(Chip);
        public bool HasMark => !string.IsNullOrEmpty(Mark);
        public bool HasMine => !string.IsNullOrEmpty(Mine);
        public bool HasTech => !string.IsNullOrEmpty(Tech);
        /// <summary>A restore is offered until the row is restored.</summary>
        public bool HasRestore => RestoreCmd != null && !restored;
        /// <summary>
        /// Undo is offered only after a restore, and only for a row with no edit of its own.
        /// </summary>
        public bool HasUndo => restored && UndoCmd != null && !HadEdit;
        public bool ShowRestored => restored;

        public string Automation
        {
            get
            {
                if (IsHeader) return Name;
                var @field = Field == null ? "" : " · " + Field;
                var sent = OldNew == null ? "" : ": " + OldNew;
                var mark = HasMark ? ". " + Mark : "";
                var mine = HasMine ? ". " + Mine : "";
                var r = restored ? ". " + RestoredText : "";
                return Name + @field + sent + mark + mine + r;
            }
        }

        /// <summary>
        /// For changes the Restored setter does not raise, such as RestoreCmd or UndoCmd being set
        /// afterwards.
        /// </summary>
        public void RaiseRestored() => RaiseMany(nameof(ShowRestored), nameof(HasRestore), nameof(HasUndo), nameof(Automation));
        /// <summary>The sentence and the choice move together: one raise keeps them agreeing.</summary>
        public void RaiseMine() => RaiseMany(nameof(Mine), nameof(HasMine), nameof(MineTone), nameof(InMine), nameof(Automation));
    }
}
