/*
 * Builds the fixed list of rows for the keyboard reference page. The constructor adds the general
 * shortcuts, then a header row, then the table shortcuts, all in display order. Each row stores an
 * action key and its keycaps, and the action text is looked up on every read, so Relocalize only
 * has to raise change notifications on each row. CloseCmd clears the main dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One row of the keyboard reference: a key combo (caps rendered as keycaps) and an action.
    /// A header variant carries no caps (the table section line).</summary>
    public sealed class KeyRowVm : Bindable
    {
        public bool IsHeader { get; set; }
        /// <summary>
        /// A row is either a header or a line, and the view can bind to either flag.
        /// </summary>
        public bool IsLine { get { return !IsHeader; } }
        public string[] Caps;
        public string[] CapList { get { return Caps; } }
        public string ActionKey;
        public string Action { get { return Loc.Get(ActionKey); } }
    }

    /// <summary>The keyboard page: general shortcuts, the table section, and a close button.
    /// Relocalises in place.</summary>
    public sealed class KeysVm : Bindable, IRelocalize, IFocusFirst
    {
        public readonly ObservableCollection<KeyRowVm> Rows = new ObservableCollection<KeyRowVm>();

        public ObservableCollection<KeyRowVm> RowList { get { return Rows; } }

        /// <summary>
        /// Names the close button as the control that gets focus first.
        /// </summary>
        public string FocusId { get { return "KeysClose"; } }

        private readonly MainVm main;

        public KeysVm(MainVm m)
        {
            main = m;
            Add("ui.keys.find", "Ctrl", "F");
            Add("ui.keys.results", "↓", "Enter");
            Add("ui.keys.groups", "→", "←");
            Add("ui.keys.apply", "Enter");
            Add("keys.prov", "Ctrl", "I");
            Add("ui.keys.step", "↑", "↓");
            Add("ui.keys.step10", "Shift", "↑ ↓");
            Add("ui.keys.relative", "×2", "/2", "−10%");
            Add("ui.keys.wheel", "Ctrl");
            Add("ui.keys.esc", "Esc");
            Add("ui.keys.back", "Alt", "←");
            Add("ui.keys.compare", "Ctrl", "Shift", "C");
            Add("ui.keys.undo", "Ctrl", "Z");
            Add("ui.keys.redo", "Ctrl", "Y");
            Add("ui.keys.history", "Ctrl", "H");
            Add("ui.keys.paste", "Ctrl", "V");
            Add("ui.keys.install", "Ctrl", "Shift", "I");
            Add("ui.keys.build", "Ctrl", "B");
            Add("ui.keys.tech", "Ctrl", "Shift", "T");
            Add("ui.keys.pages", "Ctrl", "1 2 3");
            Add("ui.keys.help", "F1");
            // The section header is added directly with an empty caps array; it marks where the
            // table shortcuts begin and shows no keys.
            Rows.Add(new KeyRowVm { ActionKey = "keys.table", IsHeader = true, Caps = new string[0] });
            Add("keys.table.open", "Ctrl", "T");
            Add("keys.table.move", "↑ ↓ ← →", "Shift");
            Add("keys.table.edit", "F2", "Enter");
            // Entries with no caps get an empty array through params, so CapList is empty rather
            // than null.
            Add("keys.table.dblclick");
            Add("keys.table.copy", "Ctrl", "C / V");
            Add("keys.table.copyhead", "Ctrl", "Alt", "C");
            Add("keys.table.selectcol", "Ctrl", "Space");
            Add("keys.table.selectrow", "Shift", "Space");
            Add("keys.table.selectall", "Ctrl", "A");
            Add("keys.table.header");
            Add("keys.table.headermenu");
            Add("keys.table.fill", "Ctrl", "D");
            Add("keys.table.bulk", "Ctrl", "E");
            Add("keys.table.reset", "Delete");
            Add("keys.table.prov", "Ctrl", "I");
            Add("keys.table.card", "Ctrl", "Enter");
            Add("keys.table.export", "Ctrl", "Shift", "S");
            Add("keys.table.import", "Ctrl", "O");
            Add("keys.table.goto", "Ctrl", "G");
            Add("keys.table.search", "Ctrl", "F");
            Add("keys.table.hscroll", "Shift");
        }

        /// <summary>
        /// Appends a line row in call order; each caps string becomes one keycap, so "↑ ↓" shows as
        /// a single cap.
        /// </summary>
        private void Add(string key, params string[] caps)
        {
            Rows.Add(new KeyRowVm { ActionKey = key, Caps = caps });
        }

        public ICommand CloseCmd
        {
            get { return new Cmd(delegate { main.Dialog = null; }, null); }
        }

        public void Relocalize()
        {
            // Caps are not localized and only Action depends on the language, so raising all
            // properties on each row is enough.
            foreach (KeyRowVm r in Rows) r.RaiseAll();
        }
    }
}
