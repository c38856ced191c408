using System;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    // Each row of the picker: either a group header (it folds and can be added
    // whole) or a column (it is selected).
    public sealed class ColLineVm : Bindable
    {
        readonly ColumnsSheetVm owner;
        public ColLineVm(ColumnsSheetVm owner) { this.owner = owner; }

        public bool IsHeader { get; set; }
        public bool IsSource { get; set; }
        public string Group { get; set; }
        public string Title { get; set; }
        public string Sub { get; set; }
        public bool Flask { get; set; }
        public ColumnKey Key { get; set; }
        public string SourceKind { get; set; }
        public string SourceArg { get; set; }
        public string Search { get; set; }
        public int Count { get; set; }

        public bool IsItem => !IsHeader && !IsSource;
        /// <summary>
        /// Open state lives in the owner per group, so every row of a group expands and collapses
        /// together.
        /// </summary>
        public bool Expanded => owner.IsOpen(Group);
        public string Glyph => Expanded ? "▾" : "▸";

        public bool IsChecked
        {
            get => Key != null && owner.Has(Key);
            set
            {
                // Rows without a Key, such as headers and sources, ignore checks.
                if (Key == null) return;
                           // Shift+click extends the last checked box to this row.
                           if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && owner.ToggleRange(this, value)) return;
                           // Reached on a plain click or when ToggleRange declines, and only then
                           // does this row become the anchor for the next Shift+click.
                           owner.Toggle(Key, value);
                           owner.Anchor = this;
            }
        }

        public ICommand AddGroupCmd => new Cmd(() => owner.AddGroup(Group),
                                               () => IsHeader && owner.GroupHasItems(Group));
        // Names what the button is for: "Add all of Data", not "Add all".
        public string AddGroupName => Loc.F("cols.addgroup.name", Title);

        // What a screen reader reads on reaching a line: the title, the
        // subtitle and, if the column is experimental, that too.
        public string Automation => IsHeader ? Title + " · " + Sub
                                             : Title + (Sub != null ? " · " + Sub : "") + (Flask ? " · " + Loc.Get("tbl.cell.experimental") : "");

        public ICommand ToggleGroupCmd => new Cmd(() => owner.ToggleGroup(Group));
        public ICommand AddSourceCmd => new Cmd(() => owner.AddSource(SourceKind, SourceArg, Title),
                                                () => owner.HasEditableChosen);

        /// <summary>
        /// These values come from owner state, so bindings only update when this is called.
        /// </summary>
        public void Refresh() { RaiseMany("IsChecked", "Expanded", "Glyph"); }
    }

    // One of the columns already chosen, with the arrows and the remove button.
    public sealed class ChosenColVm : Bindable
    {
        readonly ColumnsSheetVm owner;
        public ChosenColVm(ColumnsSheetVm owner, ColumnKey key, string label) { this.owner = owner; Key = key; Label = label; }
        public ColumnKey Key { get; private set; }
        public string Label { get; private set; }
        public ICommand UpCmd => new Cmd(() => owner.Move(this, -1), () => owner.IndexOf(this) > 0);
        /// <summary>
        /// Position comes from the owner's list: Up is off at index 0, and Down is off at
        /// ChosenCount - 1. With three columns, the third cannot move down.
        /// </summary>
        public ICommand DownCmd => new Cmd(() => owner.Move(this, 1), () => owner.IndexOf(this) < owner.ChosenCount - 1);
        /// <summary>
        /// Removing is unchecking, the same path as the checkbox.
        /// </summary>
        public ICommand RemoveCmd => new Cmd(() => owner.Toggle(Key, false));
        // For the screen reader: which column moves or what is removed.
        public string UpName => Loc.F("cols.up", Label);
        public string DownName => Loc.F("cols.down", Label);
        public string RemoveName => Loc.F("cols.remove", Label);
    }
}
