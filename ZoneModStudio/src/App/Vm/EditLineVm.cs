using System;
using System.Collections.ObjectModel;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// One row: a field on a component the game actually has, and what the game has there.
    public sealed class EditLineVm : Bindable
    {
        public EditEntry E;
        public string StateKey;     // ok | missing | changed | moved | ""
        public string Current;      // what is there now, when it differs
        public ProjectPanelVm Panel;
        public EditEntry Other;     // the other pack's change to the same field, when there is one
        public Record Owner;        // the game record this row's root is, when one was found
        public string Blocked;      // why it cannot be switched on right now ("" when it can)
        public bool Technical;      // record/root/path under the plain text
        public string ElementName;

        public System.Windows.Input.ICommand ResetCmd { get; set; }
        public System.Windows.Input.ICommand GoCmd { get; set; }

        // Off = the edit is in the project but not applied.
        // Bound to the checkbox's IsChecked; only a real change is passed on to the panel.
        public bool IsOff { get; set; }
        public bool On
        {
            get { return !IsOff; }
            // Ignores a value equal to the current state, and does nothing without a panel. The
            // panel decides and updates IsOff; this setter never changes it directly.
            set { if (value != IsOff || Panel == null) return; Panel.Toggle(this, value); }
        }
        public string OffTag { get { return IsOff ? Loc.Get("off.tag") : null; } }
        public string OffReason
        {
            get
            {
                if (!IsOff) return null;
                return HistoryText.Reason(E.Raw.Str("disabledReason"), E.Raw.Str("disabledNote"), Loc.I.Lang);
            }
        }
        /// <summary>
        /// Switching off is always allowed. Switching back on needs Blocked to be null.
        /// </summary>
        public bool CanToggle { get { return !IsOff || Blocked == null; } }
        public string OnTip
        {
            get
            {
                if (IsOff && Blocked != null)
                    return Loc.F("off.row.blocked", ZoneModStudio.Core.Present.HistoryText.Refusal(Blocked, Loc.I.Lang));
                return Loc.Get("off.check.name");
            }
        }
        /// <summary>
        /// While the row is off, the other pack's change is not offered as an alternative.
        /// </summary>
        public bool HasOther { get { return Other != null && !IsOff; } }
        public bool CanSwap { get { return HasOther && Blocked == null; } }
        public string OtherText
        {
            // A throwaway row is built only to format the other entry's value the same way; it has
            // no panel and no owner.
            get { return Other == null ? null : Loc.F("off.row.other", new EditLineVm { E = Other }.NewText); }
        }
        public System.Windows.Input.ICommand SwapCmd { get; set; }
        public string OnName { get { return Loc.Get("off.check.name") + ": " + FieldLabel; } }

        public string Name
        {
            get
            {
                // The record id is appended only in Technical mode.
                string id = Technical ? " (" + E.Root + ")" : "";
                if (Owner != null) return Labels.Display(Owner) + id;
                // It is not in the game now, but it was, and an edit to a display name is still
                // an edit to a display name: the value the edit was made against is kept, in
                // both languages, precisely so the editor can still show it.
                ZoneModStudio.Core.Text.JObject d = E.Raw.Obj("display");
                string shown = d == null ? null : d.Str(Loc.I.Lang);
                // Falls back to the other of the two stored languages, so a name saved only in
                // English still shows under "uk", and the reverse.
                if (string.IsNullOrEmpty(shown) && d != null) shown = d.Str(Loc.I.Lang == "uk" ? "en" : "uk");
                if (!string.IsNullOrEmpty(shown)) return shown + id;
                // A param edit to an element whose name is not there either (the game
                // build moved on since): the id is still shown rather than nothing.
                return E.Root;
            }
        }
        public FieldDef Def
        {
            // The saved name first, then the lookup: the file stores which constant the
            // name came from, so a later catalogue change cannot strand a diff card
            // behind a bare property path it used to relabel.
            get
            {
                // A stored fieldId takes priority. Matching by path is used only when there is no
                // id or the id no longer resolves.
                FieldDef d = E.Raw.Str("fieldId") == null ? null : FieldCatalog.Get(E.Raw.Str("fieldId"), E.Group);
                if (d == null) d = FieldCatalog.ByPath(E.Group, E.Path);
                return d;
            }
        }
        /// True when this line is the component's capacity on top of a magazine this
        /// mod declared: the number makes the gun declare the magazine
        /// (OverrideMagazineAttributeSet, as modders build it unprompted), which is
        /// what actually moves a magazine the game only keeps in the CDO - and the
        /// mod GRANTS the magazine (item -> weapon, AddedAbility). The label names
        /// that, and the game's "Capacity" stays available through Technical mode.
        public bool IsShadowEdit
        {
            get
            {
                // Cheap test first; the game index is consulted only for capacity setup lines.
                if (!Magazines.IsSetupCapacity(E)) return false;
                GameIndex gi = Labels.CurrentIndex == null ? null : Labels.CurrentIndex();
                Record rec = gi == null ? null : gi.Get(E.Layer, E.Group, E.Root);
                MagazineSet m = rec == null ? null : Magazines.OfSetup(gi, rec);
                return m != null && m.HasMagazine;
            }
        }
        public string Field
        {
            get
            {
                FieldDef d = Def;
                string what = d == null ? E.PathText : d.Label(Loc.I.Lang);
                if (IsShadowEdit) what = Loc.F("mag.shadow.label", what);
                // The layer is named only for edits outside "BaseGame".
                string where = E.Pack == "BaseGame" ? "" : " · " + EditorVm.LayerLabel(E.Layer);
                JObject origin = E.Raw.Obj("origin");
                string inh = origin != null && origin.Str("type") == "inheritor" ? " · " + Loc.Get("ui.what.inheritor") : "";
                return what + where + inh;
            }
        }
        private string Shown(string raw)
        {
            FieldDef d = Def;
            if (raw == null) return "";
            if (d != null && d.Converter == "rpm")
            {
                // An rpm value that does not parse as a scalar is shown as it is stored rather
                // than failing the row.
                try { return Fmt.Grouped(NumberInput.ToDisplay("rpm", ValueLexer.Scalar(raw))); }
                catch (System.FormatException) { return raw; }
            }
            return Fmt.Raw(raw, E.Kind);
        }
        public string Change
        {
            get
            {
                FieldDef d = Def;
                string unit = d != null && d.Converter == "rpm" ? " " + Loc.Get("ui.unit.rpm") : "";
                return Shown(E.Vanilla) + " → " + Shown(E.Value) + unit;
            }
        }

        public string FieldLabel
        {
            get
            {
                FieldDef d = Def;
                string what = d == null ? E.PathText : d.LabelWithUnit(Loc.I.Lang);
                if (IsShadowEdit) what = Loc.F("mag.shadow.label", what);
                string elem = ElementName;
                // The field label is lower-cased with the UI culture, so it reads as a
                // continuation after the element name.
                if (elem != null) return elem + ": " + what.ToLower(Loc.Culture);
                return what;
            }
        }
        public string OldText { get { return Shown(E.Vanilla); } }
        public string NewText { get { return Shown(E.Value); } }
        private double? Num(string raw)
        {
            try
            {
                double v = ValueLexer.Scalar(raw);
                FieldDef d = Def;
                return d != null && d.Converter == "rpm" ? NumberInput.ToDisplay("rpm", v) : v;
            }
            catch (System.Exception) { return null; }
        }
        /// <summary>
        /// A difference is shown only when both old and new values parse as numbers; rpm fields are
        /// compared in display units.
        /// </summary>
        public string Diff { get { double? a = Num(E.Vanilla), b = Num(E.Value); return a.HasValue && b.HasValue ? Fmt.Diff(a.Value, b.Value) : null; } }
        public bool HasDiff { get { return Diff != null; } }
        public string TechLine { get { return Technical ? E.Root + " · " + E.PathText + ": " + E.Vanilla + " → " + E.Value : null; } }
        public string GoTip { get { return Loc.Get("ui.what.goto.tip"); } }
        public string ResetTip { get { return Loc.F("ui.field.reset.tip", OldText); } }
        public string GoName { get { return Loc.Get("ui.what.goto.tip") + ": " + FieldLabel; } }
        public string ResetName { get { return Loc.Get("field.reset") + ": " + FieldLabel; } }
        public string Stored { get { return E.PathText + ": " + E.Vanilla + " → " + E.Value; } }
        /// <summary>
        /// Any key other than "ok", including "", looks up the resource "ui.rebase." + key.
        /// </summary>
        public string State { get { return StateKey == "ok" ? null : Loc.F("ui.rebase." + StateKey, Current ?? ""); } }
        public bool HasState { get { return StateKey != "ok"; } }
        public bool IsBad { get { return StateKey == "missing" || StateKey == "moved"; } }
    }

    /// A named block of lines: an item, its recipe, one trader. Collapses on one click.
    public sealed class ChangeGroupVm : Bindable
    {
        public Record Owner;               // null for the group that holds edits with no game record
        public GameIndex Gi;
        public string Fallback;
        public ProjectPanelVm Panel;

        public bool Experimental { get; set; }

        // On while every row is on, off while every row is off, dashed while they are not the same.
        public bool? AllOn
        {
            get
            {
                bool any = false, all = true;
                // With no lines, all stays true and the group reads as on.
                foreach (EditLineVm l in Lines) { any |= l.On; all &= l.On; }
                // Mixed rows give null, which is the checkbox's dashed, indeterminate state.
                return all ? true : (any ? (bool?)null : false);
            }
            // The value WPF passes is ignored: a fully-on group is switched off, and a mixed or
            // off group is switched on.
            set { if (Panel != null) Panel.ToggleGroup(this, !AllOn.GetValueOrDefault()); }
        }
        public string AllOnName { get { return Loc.Get("off.check.group") + ": " + Title; } }

        public System.Collections.ObjectModel.ObservableCollection<EditLineVm> LineList { get { return Lines; } }
        public readonly System.Collections.ObjectModel.ObservableCollection<EditLineVm> Lines = new System.Collections.ObjectModel.ObservableCollection<EditLineVm>();

        public string Title { get { return Owner != null ? Labels.Display(Owner) : Fallback; } }
        public string Role
        {
            get
            {
                if (Owner == null) return null;
                if (Owner.Kind == "weapon" || Owner.Kind == "armor")
                    return Labels.Role(Gi, Owner, Gi.SameNameAncestor(Owner, Loc.I.Lang) ?? Owner);
                if (Owner.Kind == "trader") return Labels.TraderPlace(Owner);
                if (Owner.Kind == "item") return Loc.Get("ui.class." + Gi.ClassOf(Owner));
                return Labels.Kind(Owner.Kind);
            }
        }
        /// <summary>
        /// A group without a game record always gets the box glyph.
        /// </summary>
        public string Glyph { get { return Owner != null ? ItemClasses.Glyph(Gi.ClassOf(Owner), Owner.Kind) : "K.Box"; } }
        public string Tag { get { return Owner != null ? Labels.LayerTag(Owner.Layer) : null; } }
        public bool HasTag { get { return Tag != null; } }
    }
}
