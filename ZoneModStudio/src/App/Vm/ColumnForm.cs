using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    // The two small forms opened over the table: keep a set of columns,
    // and add a condition. This is only what the sheet shows and gathers.
    // A kept set: what the set is and where it will work, and opening it
    // when called for. The set holds keys, never numbers, so a part that
    // is not attached reads as absent instead of as somebody else's figures.
    public sealed class PresetSheetVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly EditorVm ed;
        private readonly ColumnPreset p;
        public PresetSheetVm(EditorVm ed, ColumnPreset p)
        { this.ed = ed; this.p = p; }
        public ColumnPreset Preset { get { return p; } }
        public string FocusId { get { return "PresetShow"; } }
        // What a bad code means for this reader. The wording in Core is a
        // specialist's; this is what somebody opening the file sees.
        public static string ErrorText(string code)
        {
            switch (code)
            {
                case "newer": return Loc.Get("timp.err.newer");
                case "toobig": return Loc.Get("preset.err.toobig");
                case "code": return Loc.Get("preset.err.code");
                default: return Loc.F("preset.err.bad", code);
            }
        }
        public string Title { get { return Loc.F("preset.title", p.Name(Loc.I.Lang)); } }
        // What this copy does not know about: asked for but not shown.
        public int Unknown
        {
            // Dropped keys count along with kept keys whose calculation does not apply to these
            // rows or that map to no column at all.
            get
            {
                int n = p.Dropped;
                foreach (ColumnKey k in p.Keys)
                    if ((k.Kind == "c" && !TableCalc.AppliesTo(k.CalcId, p.Rows))
                        || TableModel.FromKey(k) == null) n++;
                return n;
            }
        }
        // Asked for but a source not attached right now: shown as absent,
        // not as another build's numbers.
        public int Absent
        {
            get
            {
                // With no table loaded nothing counts as absent, so the head leaves that part out.
                TableSources s = ed.Table == null ? null : ed.Table.LoadedSources;
                if (s == null) return 0;
                // Only "mod" and "studio" keys depend on an attached source; other keys are never
                // counted here.
                return p.Keys.Count(k => (k.Source == "mod" || k.Source == "studio")
                    && !s.Has(k.Source, k.SourceArg));
            }
        }
        public string Head
        {
            get
            {
                string kind = Loc.Get("tbl.kind." + p.Rows)
                    + (p.Class != null ? " · " + TableVm.ClassLabel(p.Class) : "");
                string head = Loc.F("preset.head", kind, Fmt.CountOf(p.Columns.Count, "ui.forms.column"), Fmt.Grouped(Unknown));
                if (Absent > 0) head += " · " + Loc.Get("preset.absent") + ": " + Fmt.Grouped(Absent);
                if (p.Cut > 0) head += " · " + Loc.F("preset.cut", 512);
                return head;
            }
        }
        public string Safe { get { return Loc.Get("preset.safe"); } }
        public string Names
        {
            get
            {
                var names = new List<string>();
                foreach (ColumnKey k in p.Keys)
                {
                    // Keys that resolve to no column are left out of the list rather than shown as
                    // blanks.
                    TableColumn c = TableModel.FromKey(k, ed.Table == null ? null : ed.Table.LoadedSources);
                    if (c != null) names.Add(c.Label(Loc.I.Lang));
                }
                // At most eight names are listed and the rest become a count, e.g. eleven names
                // show eight and "3 more".
                string line = string.Join(" · ", names.Take(8).ToArray());
                return names.Count > 8 ? line + " " + Loc.F("bulk.more", Fmt.Grouped(names.Count - 8)) : line;
            }
        }
        // Opens the set.
        public System.Windows.Input.ICommand ShowCmd { get { return new Cmd(() =>
        {
            // The dialog is closed before the table opens, so the new view is not left under the
            // sheet.
            ed.Main.Dialog = null;
            Log.Info("column set shown: " + p.Columns.Count + " column(s) for " + p.Rows);
            ed.OpenTableWith(p);
        }, () => ed.Gi != null); } }
        public System.Windows.Input.ICommand CloseCmd { get { return new Cmd(() => { ed.Main.Dialog = null; }); } }
        public void Relocalize() { RaiseAll(); }
    }
    // Add a condition: what the view must satisfy to stay shown. The value
    // is read as a number once, at this point — so the condition compares
    // numbers afterwards.
    public sealed class ConditionSheetVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly TableVm t;
        private string error;
        public ObservableCollection<ChoiceVm> Ops { get; private set; }
        public ConditionSheetVm(TableVm table)
        {
            t = table;
            column = new PickerVm("CondColumn", () => Loc.Get("flt.column"), id => Raise("Column"));
            // Picker ids are the formatted keys in view order; Make parses them back with
            // ColumnKey.TryParse.
            foreach (int i in t.ColOrder) { TableColumn c = t.Model.Columns[i]; column.Add(c.Key.Format(), () => c.Label(Loc.I.Lang)); }
            TableColumn fc = t.FocusedColumn;
            // Preselect the focused column, otherwise the first shown one; with no columns it
            // stays null and Add stays disabled.
            column.SetQuiet(fc != null ? fc.Key.Format() : (t.ColOrder.Count > 0 ? t.Model.Columns[t.ColOrder[0]].Key.Format() : null));
            Ops = new ObservableCollection<ChoiceVm>();
            foreach (string op in Condition.Ops)
            {
                string id = op;
                // The label and both callbacks capture id, so each choice tests and sets only its
                // own operator.
                Ops.Add(new ChoiceVm("Cond_" + id, () => id == "empty" ? Loc.Get("flt.empty") : Condition.Sign(id),
                    () => this.op == id, () => Op = id));
            }
        }
        public string FocusId { get { return "CondValue"; } }
        private PickerVm column;
        public PickerVm Column { get { return column; } }
        private string op = "gt";
        public string Op
        {
            get { return op; }
            set
            {
                if (value == op) return;
                op = value;
                foreach (ChoiceVm c in Ops) c.RaiseAll();
                RaiseMany("Op", "NeedsValue");
                // Add's enabled state depends on the operator, because "empty" needs no value.
                Cmd.Requery();
            }
        }
        public bool NeedsValue { get { return op != "empty"; } }
        private string value = "";
        public string Value
        {
            get { return value; }
            // A null value is stored as "", and any edit clears the previous parse error.
            set { if (Set(ref this.value, value ?? "", "Value")) { error = null; RaiseMany("Error", "HasError"); Cmd.Requery(); } }
        }
        public string Error { get { return error; } }
        public bool HasError { get { return error != null; } }
        public Condition Make()
        {
            ColumnKey key;
            if (column.SelectedId == null || !ColumnKey.TryParse(column.SelectedId, out key)) return null;
            var c = new Condition { Key = key, Op = op };
            if (op != "empty")
            {
                double v; string why;
                // A typographic minus sign is turned into '-' before parsing, so a pasted negative
                // number is still read.
                if (!Core.Edit.NumberInput.TryParse((value ?? "").Trim().Replace('−', '-'), "float",
                        Loc.I.Lang, out v, out why))
                { error = Loc.Get("bulk.bad"); RaiseMany("Error", "HasError"); return null; }
                c.Value = v;
            }
            return c;
        }
        public System.Windows.Input.ICommand AddCmd { get { return new Cmd(() =>
        {
            Condition c = Make();
            if (c == null) return;
            t.Ed.Main.Dialog = null;
            t.AddCondition(c);
            t.RequestGridFocus();
        }, () => column.SelectedId != null && (op == "empty" || !string.IsNullOrWhiteSpace(value))); } }
        public System.Windows.Input.ICommand CloseCmd { get { return new Cmd(() => { t.Ed.Main.Dialog = null; t.RequestGridFocus(); }); } }
        public void Relocalize()
        {
            column.Relocalize();
            foreach (ChoiceVm c in Ops) c.RaiseAll();
            RaiseAll();
        }
    }
}
