using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One row in the config tree. A folder (Kids), a leaf a designer may change
    /// (Field), or a read-only leaf (Field with Editable false).
    /// </summary>
    public sealed class TreeNodeVm : Bindable
    {
        private readonly CardVm card;

        private TreeNodeVm(CardVm card) { this.card = card; }

        // All holds every child; Kids holds the children the current filter shows.
        public readonly List<TreeNodeVm> All = new List<TreeNodeVm>();
        public readonly ObservableCollection<TreeNodeVm> Kids = new ObservableCollection<TreeNodeVm>();

        public ObservableCollection<TreeNodeVm> KidList { get { return Kids; } }

        public Record Rec;          // the record this row belongs to (which file line)
        public CardRecord Cr;
        public string Name;
        public string Value;        // the vanilla text, for a leaf
        public List<string> Path;   // line names, root to leaf
        public CardField Field;     // non-null on a leaf
        public bool IsHeaderNode;   // the record's own row

        /// <summary>Where the vanilla value this leaf kept came from, else null.</summary>
        public string InheritedFrom;

        private bool expanded, selected;
        public bool Visible = true; // false while a filter has tucked it away

        // ---- building -----------------------------------------------------

        /// <summary>The root row a record card shows; <paramref name="parent"/> names
        /// each value's source record when this one is a child.</summary>
        public static TreeNodeVm Header(CardVm card, CardRecord cr,
                                        CfgNode tree, Dictionary<string, string> parent)
        {
            TreeNodeVm n = new TreeNodeVm(card)
            {
                Rec = cr.Record, Cr = cr, IsHeaderNode = true,
                Name = cr.Record.Key, Path = new List<string>(),
            };
            Build(card, n, tree, cr, parent, 0);
            return n;
        }

        private static void Build(CardVm card, TreeNodeVm into, CfgNode node,
                                  CardRecord cr, Dictionary<string, string> parent,
                                  int depth)
        {
            // Leaf rows have null Kids. Anything deeper than 64 levels is dropped without notice,
            // which also stops runaway recursion.
            if (node.Kids == null || depth > 64) return;
            foreach (CfgNode k in node.Kids)
            {
                // Each child gets its own copy of the path. Sharing one list would let siblings
                // change each other's path and edit key.
                List<string> path = new List<string>(into.Path) { k.Name };
                TreeNodeVm c = new TreeNodeVm(card)
                    { Rec = cr.Record, Cr = cr, Name = k.Name, Path = path };
                if (k.Kids == null)
                {
                    c.Value = k.Value;
                    CardField f = new CardField { Record = cr.Record, Path = path, Vanilla = k.Value };
                    f.Census = card.Ed.Gi.CensusFor(cr.Record.Group, path);
                    RecordCard.Classify(card.Ed.Gi, f);
                    c.Field = f;
                    string src; string from;
                    // A leaf counts as inherited only when the parent has the same path with
                    // exactly the same text and also names its source under "@parent". A value
                    // that differs from the parent's is the record's own.
                    if (parent.TryGetValue(string.Join("/", path.ToArray()), out src) && src == k.Value
                        && parent.TryGetValue("@parent", out from))
                        c.InheritedFrom = from;
                }
                else Build(card, c, k, cr, parent, depth + 1);
                // Both lists start out the same, so before any filter runs every child is shown,
                // in source order.
                into.All.Add(c);
                into.Kids.Add(c);
            }
        }

        // ---- selection / shape -------------------------------------------

        public bool IsExpanded
        {
            get { return expanded; }
            set { Set(ref expanded, value); }
        }

        public bool IsSelected
        {
            get { return selected; }
            // The card's selection changes only when a row becomes selected. Deselecting a row
            // leaves the card's SelectedNode as it was.
            set { if (Set(ref selected, value) && value) card.SelectedNode = this; }
        }

        /// <summary>True if a node is here or under here.</summary>
        public bool ContainsShown(TreeNodeVm n)
        {
            // This walks only the shown children, so a row the filter has hidden is never found.
            foreach (TreeNodeVm k in Kids)
                if (k == n || k.ContainsShown(n)) return true;
            return false;
        }

        /// <summary>
        /// The header row has no Field, so it is never a leaf.
        /// </summary>
        public bool IsLeaf { get { return !IsHeaderNode && Field != null; } }

        public string RecordRef { get { return Rec.Group + ":" + Rec.Key; } }
        public string PathText { get { return string.Join("/", Path.ToArray()); } }

        // ---- edits --------------------------------------------------------

        public EditEntry Edit
        {
            get
            {
                if (!IsLeaf) return null;
                EditEntry e;
                // The edit is looked up again on every read rather than cached, so it always
                // reflects the editor's current edits.
                return card.Ed.EditsByKey.TryGetValue(EditorVm.Key(Rec, Path), out e) ? e : null;
            }
        }

        /// <summary>The value as it will stand in the exported card.</summary>
        public string Current { get { return Edit != null ? Edit.Value : Value; } }

        public bool IsChanged
        {
            get
            {
                if (IsLeaf) return Edit != null;
                // This checks All rather than Kids, so a folder stays marked as changed even when
                // the filter hides the changed row.
                foreach (TreeNodeVm k in All) if (k.IsChanged) return true;
                return false;
            }
        }

        // ---- presentation -------------------------------------------------

        public string Line
        {
            get
            {
                if (IsHeaderNode)
                {
                    string layer = Rec.Layer != "base" ? " · " + Labels.LayerTag(Rec.Layer) : "";
                    if (!card.Ed.Main.Technical)
                        return Loc.Get("ui.role." + Cr.Role) + layer;
                    return Loc.Get("ui.role." + Cr.Role) + " · " + Rec.Group + " : " + Rec.Key + layer;
                }
                if (!IsLeaf) return Name;
                string shown = Current ?? "";
                // The limit here must match FullValue's. A 120-character value shows its first 88
                // characters plus "…", which is 89 in total.
                if (shown.Length > 90) shown = shown.Substring(0, 88) + "…";
                return Name + " = " + shown;
            }
        }

        /// <summary>The whole value, kept aside so the display name can be elided.</summary>
        public string FullValue { get { return IsLeaf && (Current ?? "").Length > 90 ? Current : null; } }

        /// <summary>What the row says, beside the path's own value.</summary>
        public string Note
        {
            get
            {
                if (IsHeaderNode)
                    return card.Ed.Main.Technical ? Rec.Src : null;
                if (!IsLeaf) return null;
                if (Edit != null) return Loc.F("ui.tree.was", Value);
                // The inherited-from note appears only on editable leaves. Read-only ones are
                // already dimmed.
                if (InheritedFrom != null && Field.Editable) return "→ " + InheritedFrom;
                return null;
            }
        }
        public bool HasNote { get { return Note != null; } }
        public bool IsLocked { get { return IsLeaf && !Field.Editable; } }
        public bool IsEditable { get { return IsLeaf && Field.Editable; } }
        public string LockTip { get { return Loc.Get("ui.tree.readonly"); } }

        /// <summary>Unchanged and either held at the parent's value or read-only.</summary>
        public bool IsDim { get { return IsLeaf && Edit == null && (InheritedFrom != null || !Field.Editable); } }
        public bool IsHeader { get { return IsHeaderNode; } }

        public string InputDefault() { return Current ?? ""; }

        // ---- commands -----------------------------------------------------

        public ICommand CopyPathCmd { get { return new Cmd(delegate { Copy(RecordRef + "/" + PathText); }); } }
        /// <summary>
        /// A new command is built on every read, so each one captures the Current value at the
        /// moment it runs.
        /// </summary>
        public ICommand CopyValueCmd { get { return new Cmd(delegate { Copy(Current ?? ""); }); } }
        public ICommand FindSameCmd
        {
            get { return new Cmd(delegate { card.Ed.FindByValue(Rec, PathText, Current); },
                                 delegate { return IsLeaf; }); }
        }
        public bool CanFindSame { get { return IsLeaf; } }

        /// <summary>
        /// Clipboard errors are swallowed, so a failed copy simply does nothing.
        /// </summary>
        private static void Copy(string s) { try { Clipboard.SetText(s); } catch { } }

        public void RefreshDeep()
        {
            // This recurses through All, so hidden rows are refreshed too and are correct when a
            // filter shows them again.
            RaiseMany("Line", "Note", "HasNote", "IsChanged", "IsDim", "LockTip");
            foreach (TreeNodeVm k in All) k.RefreshDeep();
        }

        // ---- filtering ----------------------------------------------------

        /// <summary>Shows the children that match the filter and returns whether this
        /// row stays visible.</summary>
        public bool ApplyFilter(string f, bool onlyChanged)
        {
            bool any = false;
            // Kids is rebuilt from All every time, which keeps the original order whatever earlier
            // filters did.
            Kids.Clear();
            foreach (TreeNodeVm c in All)
            {
                bool s = c.ApplyFilter(f, onlyChanged);
                // Every child is filtered, even one that will be shown anyway, so its own Kids and
                // Visible are reset.
                if (s || (f.Length == 0 && !onlyChanged)) Kids.Add(c);
                any |= s;
            }
            bool self = false;
            if (IsLeaf)
            {
                bool hit = f.Length == 0
                    || Name.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (Current ?? "").IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0;
                // With onlyChanged set, a leaf must also carry an edit. A text match alone is not
                // enough.
                self = hit && (!onlyChanged || Edit != null);
            }
            else if (!IsHeaderNode && f.Length > 0 && !onlyChanged)
            {
                // A folder matched by its own name shows all of its contents when
                // none of them matched on their own.
                self = Name.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0;
                // If any child matched, only those children stay shown. The folder name then
                // widens nothing.
                if (self && !any) { Kids.Clear(); foreach (TreeNodeVm c in All) Kids.Add(c); }
            }
            Visible = self || any;
            // This expands rows but never collapses them. Clearing the filter leaves the expansion
            // as it was.
            if ((f.Length > 0 || onlyChanged) && any) IsExpanded = true;
            return Visible;
        }
    }
}
