/*
 * Wraps a QueryChip for binding, passing its text, caution flag and source straight through, and
 * offers a remove command that hands this wrapper back to the owning EditorVm.
 */
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm
{
    /// <summary>A query chip beside the editor title — removable when it has a source.</summary>
    public sealed class QueryChipVm : Bindable
    {
        private readonly EditorVm ed;
        private readonly QueryChip chip;
        public QueryChipVm(EditorVm ed, QueryChip chip) { this.ed = ed; this.chip = chip; }
        public string Text { get { return chip.Text; } }
        public bool Caution { get { return chip.Caution; } }
        public string Source { get { return chip.Source; } }
        public bool CanRemove { get { return !string.IsNullOrEmpty(chip.Source); } }
        public string RemoveName { get { return Loc.Get("query.chip.remove") + ": " + Text; } }
        /// <summary>
        /// A new Cmd is built on each read, with CanRemove as its second delegate, so chips with a
        /// null or empty source are not removable.
        /// </summary>
        public ICommand RemoveCmd { get { return new Cmd(() => ed.RemoveChip(this), () => CanRemove); } }
    }
}
