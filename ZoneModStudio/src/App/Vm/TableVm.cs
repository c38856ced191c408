/*
 * Holds one table tab's state: which row type, class, column set and game mode are chosen, and the
 * filter, sort, selection and saved views laid over the built model. ReloadAsync builds a
 * TableModel on a worker thread from RowSets.Rows and ColumnsFor, and a build number lets a newer
 * build cancel the result of an older one. ApplyOrder then turns the model into two index lists:
 * ColOrder (model columns not hidden) and RowOrder (model rows passing the filter, in sort order).
 * Every rowPos/colPos the grid passes in is a position in those lists and is mapped through them
 * to model indices. Single-cell edits go through the editor with this object as the field sink, so
 * FieldError and FieldNote report back during the call; bulk actions build a TablePlan and either
 * apply it or open a preview. Several caches (search text, calculated values, experimental counts)
 * are keyed to the model instance and refill themselves when a new model replaces it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;
using Condition = ZoneModStudio.Core.Table.Condition;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The table: a game-wide matrix of weapons, attachments or perks against the values the
    /// designers chose. One of these per open tab.
    /// </summary>
    public sealed class TableVm : Bindable, IFieldSink, IRelocalize
    {
        // ----- The rows and what they read from
        public readonly EditorVm Ed;
        /// <summary>
        /// The game index behind every build; while it is null ReloadAsync returns at once and
        /// FillOptions offers no classes.
        /// </summary>
        public GameIndex Gi => Ed.Gi;
        public Project P => Ed.P;
        public TableModel Model => model;
        /// <summary>
        /// A fresh RowSet on each read, made from kind, class and the regular switch. Its Id is the
        /// key under which Views.Last remembers a view, so each combination of these three has its
        /// own remembered view.
        /// </summary>
        public RowSet Set => new RowSet { Kind = kind, Class = cls, Regular = regular };
        /// <summary>
        /// Raised by Redraw; the grid listens to it and repaints from the current orders and
        /// caches.
        /// </summary>
        public event Action Changed;
        public string Lang => Loc.I.Lang;

        /// <summary>
        /// Only values from RowSets.Kinds get in through the Kind setter; UseView sets the field
        /// directly from the view's Rows.
        /// </summary>
        private string kind = "weapon";
        /// <summary>
        /// Null means every class; the "all classes" option carries the empty id, and ClassOption
        /// maps between the two.
        /// </summary>
        private string cls;
        private bool regular = true;
        /// <summary>
        /// One of "main", "all", "role:" plus a role, "file:" plus a saved set's file name, or
        /// "custom" while customKeys is in force.
        /// </summary>
        private string setId = "main";
        /// <summary>
        /// "hide", "cell" or "column"; only entering or leaving "column" changes the columns and so
        /// needs a rebuild.
        /// </summary>
        private string gameMode = "hide";
        private TableModel model;
        private bool loading;
        private int progress;
        private bool sortDesc;
        /// <summary>
        /// Raised at the start of every build and by UseModel. A build that finds the number
        /// changed after one of its awaits drops its result.
        /// </summary>
        private int buildNo;
        private PickerVm kindPicker;
        private TableCell editCell;
        /// <summary>
        /// The model that expCache was filled for; a different model instance empties the cache on
        /// next use.
        /// </summary>
        private TableModel expFor;
        /// <summary>
        /// When not null, the columns come from these keys and setId no longer decides them; null
        /// means the chosen set's own columns.
        /// </summary>
        private List<ColumnKey> customKeys;
        /// <summary>
        /// Read once by SourcesAsync and reused by later builds until ForgetSources sets it back to
        /// null.
        /// </summary>
        private TableSources sources;
        private ViewStore views;
        /// <summary>
        /// The saved view the page was opened from, or null for the default view; ViewModified and
        /// the view menu read it.
        /// </summary>
        private string viewId;
        private string presetName;
        /// <summary>
        /// The model that calcValues belongs to; CalcCached compares it by reference.
        /// </summary>
        private TableModel calcFor;
        /// <summary>
        /// How many keys of the custom set the last build could not turn into columns.
        /// </summary>
        public int LastDropped;
        public bool Applying;

        public bool EditFromTyping;

        public ObservableCollection<ChoiceVm> Kinds { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> GameModes { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<TableOptionVm> ClassOptions { get; } = new ObservableCollection<TableOptionVm>();
        public ObservableCollection<TableOptionVm> SetOptions { get; } = new ObservableCollection<TableOptionVm>();
        public ObservableCollection<ChoiceVm> LayerChoices { get; } = new ObservableCollection<ChoiceVm>();
        /// <summary>
        /// One chip per filter condition, rebuilt whole by SyncChips whenever the condition list
        /// changes.
        /// </summary>
        public ObservableCollection<ConditionChipVm> Chips { get; } = new ObservableCollection<ConditionChipVm>();
        /// <summary>
        /// Calculated cells' values, computed once per model and read from here after.
        /// </summary>
        private readonly Dictionary<long, double?> calcValues = new Dictionary<long, double?>();
        public ObservableCollection<MenuEntryVm> ViewEntries { get; } = new ObservableCollection<MenuEntryVm>();
        public ObservableCollection<MenuEntryVm> ActionEntries { get; } = new ObservableCollection<MenuEntryVm>();
        /// <summary>
        /// Per model column index, a pair of numbers: experimental cells and cells present. It is
        /// emptied whenever expCellsFor no longer matches the model.
        /// </summary>
        private readonly Dictionary<int, int[]> expCells = new Dictionary<int, int[]>();
        private TableModel expCellsFor;
        /// <summary>
        /// Widths by formatted column key. They outlive rebuilds because ColumnsFor applies them to
        /// each new set of columns; SetWidth, UseColumns and UseView write into it.
        /// </summary>
        private readonly Dictionary<string, int> widths = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The custom set each row type was in when it was left, so going back to it does not
        /// need a picker open.
        /// </summary>
        private readonly Dictionary<string, List<ColumnKey>> lastCustom = new Dictionary<string, List<ColumnKey>>(StringComparer.Ordinal);
        /// <summary>
        /// The preset name that went with each kind's remembered custom keys, written together with
        /// lastCustom.
        /// </summary>
        private readonly Dictionary<string, string> lastCustomName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Sets saved on this computer that work for this type, keyed by the choice id the
        /// picker shows (the lists are rebuilt every time the type changes, so a choice has to
        /// resolve back to its file).
        /// </summary>
        private readonly Dictionary<string, string> savedSets = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The model that hay was sized for; a different instance gets a fresh, empty array.
        /// </summary>
        private TableModel hayFor;
        /// <summary>
        /// Per model row, the search text TableFilter.Haystack builds, filled only when the filter
        /// asks for it and kept for later filters of the same model.
        /// </summary>
        private string[] hay = new string[0];
        /// <summary>
        /// Raised by every ApplyOrder and SetWidth, so the grid can tell that its column layout has
        /// to be measured again.
        /// </summary>
        private int colVersion;
        public int ColVersion => colVersion;
        /// <summary>
        /// Focus and Anchor are view positions, not model indices. Together they make the main
        /// selection rectangle, and ApplyOrder and MoveTo clamp them to the current orders.
        /// </summary>
        public int FocusRow;
        public int FocusCol;
        public int AnchorRow;
        public int AnchorCol;
        /// <summary>
        /// The first row position in view; a build puts it three rows above the restored focus.
        /// </summary>
        public int TopRow;
        /// <summary>
        /// How far the grid is scrolled sideways, in pixels.
        /// </summary>
        public double OffsetX;
        public bool Editing;
        /// <summary>
        /// The key of the cell whose last edit was refused; Look marks it only while that cell is
        /// also the focused one.
        /// </summary>
        public string ErrorKey;

        private TableFilter filter = new TableFilter();
        /// <summary>
        /// A model column index, not a view position. sortKey holds the same choice as text, so it
        /// can be found again after a rebuild changes the indices.
        /// </summary>
        private int sortCol = -2; // -2: natural order; -1: the name column; otherwise a source column
        /// <summary>
        /// Hidden columns by formatted key, so a hidden column stays hidden across rebuilds.
        /// UseColumns, UseView and LeaveCustom clear it; HideColumn adds to it.
        /// </summary>
        private readonly HashSet<string> hidden = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Model row indices that pass the filter, in display order; ApplyOrder replaces the whole
        /// list rather than changing it.
        /// </summary>
        public List<int> RowOrder = new List<int>();
        /// <summary>
        /// Model column indices that are not hidden, in model order.
        /// </summary>
        public List<int> ColOrder = new List<int>();
        /// <summary>
        /// Rectangles added with Ctrl before the current one; the current rectangle is never stored
        /// here, it is always the anchor and focus pair.
        /// </summary>
        public readonly List<SelRect> Extra = new List<SelRect>();
        /// <summary>
        /// The text the in-cell editor opened with, set by BeginEdit.
        /// </summary>
        public string EditText = "";

        /// <summary>
        /// The record the tab opened on.
        /// </summary>
        public Record From;
        /// <summary>
        /// The reference of the focused row's record, used after a rebuild to put focus back on the
        /// same record.
        /// </summary>
        public string FocusRef;
        public string FocusKey;
        /// <summary>
        /// How long the last build, filter and sort took.
        /// </summary>
        public long LastBuildMs;
        public long LastFilterMs;
        public long LastSortMs;

        /// <summary>
        /// Sets up choices and options only and starts no build; the caller decides when the first
        /// Reload runs.
        /// </summary>
        public TableVm(EditorVm ed, RowSet set, Record focus)
        {
            Ed = ed;
            // A null set keeps the defaults: weapons, every class, regular rows.
            if (set != null) { kind = set.Kind; cls = set.Class; regular = set.Regular; }
            From = focus;
            // Remembering the project the table opened with lets ProjectChanged tell an edit to
            // the same project from a switch to another one.
            ownerP = ed.P;
            FocusRef = focus == null ? null : focus.Ref;
            foreach (string k in RowSets.Kinds)
            {
                string id = k;
                Kinds.Add(new ChoiceVm("Table_" + id, () => Loc.Get("tbl.kind." + id),
                    () => kind == id, () => Kind = id));
            }
            foreach (string m in new[] { "hide", "cell", "column" })
            {
                string id = m;
                GameModes.Add(new ChoiceVm("TableGame_" + id, () => Loc.Get("tbl.game." + id),
                    () => gameMode == id, () => GameMode = id));
            }
            FillOptions();
            // InitB needs the filter and views in place; it builds the layer choices, the view
            // menu and the actions menu.
            InitB();
        }

        public string Kind
        {
            get { return kind; }
            set
            {
                // A repeated value or a kind that RowSets does not list changes nothing, and
                // nothing is reloaded.
                if (value == kind || Array.IndexOf(RowSets.Kinds, value) < 0)
                {
                    return;
                }
                // Must run before kind changes, because it files the current custom keys under the
                // kind being left.
                RememberCustom();
                kind = value;
                // Class, set, custom keys, view, sort and column conditions all belong to the old
                // row type, so they are reset before the new one is set up.
                cls = null;
                setId = "main";
                LeaveCustom();
                viewId = null;
                sortKey = null;
                filter.Conditions.Clear();
                SyncChips();
                // Rebuilds the class and set lists and both pickers for the new kind.
                FillOptions();
                foreach (ChoiceVm k in Kinds)
                {
                    k.RaiseAll();
                }
                kindPicker?.SetQuiet(kind);
                Raise("Kind");
                Raise("Title");
                RebuildViewMenu();
                // Set.Id now names the new kind's row set. A remembered view rebuilds the table
                // itself through UseView, so Reload runs only when there is none, and each change
                // starts exactly one build.
                if (!RestoreLastView())
                {
                    Reload();
                }
            }
        }

        public string GameMode
        {
            get { return gameMode; }
            set
            {
                if (value == gameMode)
                {
                    return;
                }
                // Computed before gameMode is overwritten, so it is true when entering or leaving
                // "column". For example hide to cell only redraws, while cell to column rebuilds.
                bool columns = value == "column" || gameMode == "column";
                gameMode = value;
                foreach (ChoiceVm m in GameModes)
                {
                    m.RaiseAll();
                }
                // The column mode adds or drops the game columns, which takes a new build,
                // not just a redraw of the same one.
                if (columns)
                {
                    Reload();
                }
                else
                {
                    Redraw();
                }
            }
        }

        public bool GameInCell => gameMode == "cell";

        /// <summary>
        /// Regular or all rows is a different row list, so every change rebuilds the table.
        /// </summary>
        public bool Regular
        {
            get { return regular; }
            set
            {
                if (value == regular)
                {
                    return;
                }
                regular = value;
                Raise("Regular");
                Reload();
            }
        }

        public TableOptionVm ClassOption
        {
            // The null class maps to the option with the empty id that FillOptions always puts
            // first.
            get { return ClassOptions.FirstOrDefault(o => o.Id == (cls ?? "")); }
            set
            {
                // Choosing the empty-id option, or passing null, stores null, meaning every class.
                string id = value == null || value.Id.Length == 0 ? null : value.Id;
                if (id == cls)
                {
                    return;
                }
                cls = id;
                classPicker?.SetQuiet(cls ?? "");
                viewId = null;
                Raise("ClassOption");
                Raise("Title");
                RebuildViewMenu();
                // The same restore-or-reload pattern as the Kind setter, since a class change also
                // changes Set.Id.
                if (!RestoreLastView())
                {
                    Reload();
                }
            }
        }

        /// <summary>
        /// The first entry is always "all classes", so only more than one entry means there are
        /// real classes to choose.
        /// </summary>
        public bool HasClasses => ClassOptions.Count > 1;

        public TableOptionVm SetOption
        {
            get { return SetOptions.FirstOrDefault(o => o.Id == setId); }
            set { if (value != null) { SetId = value.Id; } }
        }

        public string SetId
        {
            get { return setId; }
            set
            {
                // Null is ignored here, and so is re-choosing the current set.
                if (value == null || value == setId)
                {
                    return;
                }
                // A saved set is already a finished list of columns, opened exactly like the
                // same file from the sheet.
                if (value.StartsWith("file:", StringComparison.Ordinal))
                {
                    // On success UseColumns inside has already set setId to "custom"; the
                    // assignment below replaces it with the file's id, so the picker shows the
                    // file's own entry.
                    if (UseSavedSet(value))
                    {
                        setId = value;
                        setPicker?.SetQuiet(value);
                        Raise("SetOption");
                    }
                    else
                    {
                        // The file could not be opened, so the picker goes back to the set still
                        // in use.
                        setPicker?.SetQuiet(setId);
                    }
                    return;
                }
                // The column set this type was using when it was left, when there is one.
                if (value == "custom")
                {
                    // UseLastCustom sets setId to "custom" itself through UseColumns. When nothing
                    // is remembered, only the picker is set back.
                    if (!UseLastCustom())
                    {
                        setPicker?.SetQuiet(setId);
                    }
                    return;
                }
                // An id not among the current options, for example a role from another kind, is
                // ignored.
                if (!SetOptions.Any(o => o.Id == value))
                {
                    return;
                }
                // Files the custom keys under this kind before LeaveCustom drops them, so "custom"
                // can bring them back later.
                RememberCustom();
                setId = value;
                LeaveCustom();
                viewId = null;
                setPicker?.SetQuiet(setId);
                RebuildViewMenu();
                Raise("SetOption");
                Reload();
            }
        }

        public string Search
        {
            get { return filter.Search; }
            // Null becomes the empty string, and the filter only runs again when the text really
            // changes.
            set { var s = value ?? ""; if (s != filter.Search) { filter.Search = s; Raise("Search"); Filter(); } }
        }

        public bool Loading
        {
            get { return loading; }
            // The raises go out only when Set reports a change; CountText and Empty read loading
            // too.
            private set { if (Set<bool>(ref loading, value, "Loading")) { RaiseMany("NotLoading", "Empty", "HasEmpty", "CountText"); } }
        }

        public bool NotLoading => !loading;

        public int Progress
        {
            get { return progress; }
            private set { Set<int>(ref progress, value, "Progress"); }
        }

        public string Title
        {
            get
            {
                string k = Loc.Get("tbl.kind." + kind);
                return Loc.Get("tbl.title") + " · " + k
                    + (cls == null ? "" : " · " + ClassLabel(cls));
            }
        }

        /// <summary>
        /// A character or vehicle class, by its own name when it has one instead of 'player'.
        /// </summary>
        public static string ClassLabel(string c)
        {
            string key = "tbl.cls." + c;
            string hit = Loc.Get(key);
            // A lookup that comes back equal to its key counts as having no translation. For
            // example a class "heavy" with no "tbl.cls.heavy" entry is shown as "heavy".
            return hit == key ? c : hit;
        }

        public string CountText
        {
            get
            {
                if (model == null)
                {
                    return "";
                }
                // For example 40 rows passing out of 300 with 12 columns uses the "of" form; with
                // every row shown only the shown counts appear.
                return HasHiddenRows
                    ? Loc.F("tbl.count.of", Fmt.Grouped(RowOrder.Count), Fmt.Grouped(model.Rows.Count), Fmt.Grouped(ColOrder.Count))
                    : Loc.F("tbl.count", Fmt.Grouped(RowOrder.Count), Fmt.Grouped(ColOrder.Count));
            }
        }

        /// <summary>
        /// Whether rows are being left out, which is what 'clear the filters' gets back.
        /// </summary>
        public bool HasHiddenRows => model != null && RowOrder.Count < model.Rows.Count;

        /// <summary>
        /// Whether any filter is narrowing the rows, so there is something to clear.
        /// </summary>
        public bool FiltersActive => filter.Search.Length > 0 || filter.Layer != "all"
            || filter.Changed || filter.Conditions.Count > 0;

        public bool CanResetFilters => FiltersActive;

        public ICommand ResetFiltersCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Replacing the filter object drops search, layer, the changed switch and all
                    // conditions at once. Class and the regular switch are not part of the filter
                    // and stay as they are.
                    filter = new TableFilter();
                    SyncFilterUi();
                    Filter();
                    RaiseFilterState();
                    RequestGridFocus();
                }, () => FiltersActive);
            }
        }

        /// <summary>
        /// The rows left out and what is driving the narrowing, so the empty state can say why
        /// and offer a way back.
        /// </summary>
        public void RaiseFilterState()
        {
            // The property names listed are those whose values depend on the filter or on the view
            // state.
            RaiseMany("CountText", "HasHiddenRows", "FiltersActive", "CanResetFilters",
                "FiltersLabel", "ViewLabel", "ViewAutomation");
        }

        /// <summary>
        /// The one filter control's caption, with the narrowing that will still be on once the
        /// sheet is shut (the layer, the changed-only switch, a class).
        /// </summary>
        public string FiltersLabel
        {
            get
            {
                // Counts class and the not-regular switch too, which FiltersActive leaves out
                // because resetting the filters does not clear them. For example a search, two
                // conditions and a class give 4.
                int extra = (filter.Search.Length > 0 ? 1 : 0)
                    + (filter.Layer != "all" ? 1 : 0) + (filter.Changed ? 1 : 0)
                    + filter.Conditions.Count + (cls != null ? 1 : 0)
                    + (regular ? 0 : 1);
                return extra == 0 ? Loc.Get("tbl.filters")
                    : Loc.F("tbl.filters.n", Fmt.Grouped(extra));
            }
        }

        /// <summary>
        /// Whether the filter sheet is open. Remembered across sessions; the compact window
        /// keeps its own.
        /// </summary>
        public bool FiltersOpen
        {
            get
            {
                var data = Ed.Main.S.Settings.Data;
                string key = Ed.TableCompact ? "table.filters.compact" : "table.filters";
                // Each window size keeps its own key. With nothing saved, the sheet starts open in
                // the wide window and shut in the compact one.
                return data.Has(key) ? data.Bool(key) : !Ed.TableCompact;
            }
            set
            {
                // Saved to the settings file at once, and for both sizes the key matches the one
                // the getter reads.
                Ed.Main.S.Settings.Data[Ed.TableCompact ? "table.filters.compact" : "table.filters"] = value;
                Ed.Main.S.Save();
                RaiseMany("FiltersOpen", "FiltersStatus");
            }
        }

        public string FiltersStatus => Loc.Get(FiltersOpen ? "tbl.filters.open" : "tbl.filters.closed");

        public ICommand FiltersCmd { get { return new Cmd(() => FiltersOpen = !FiltersOpen); } }

        /// <summary>
        /// The 'wide · narrow' switch is left out of the compact window.
        /// </summary>
        public bool ShowWideToggle => !Ed.TableCompact;

        /// <summary>
        /// The window size changed, so everything that reads Ed.TableCompact is raised again.
        /// </summary>
        public void CompactChanged()
        {
            RaiseMany("ShowWideToggle", "FiltersOpen", "FiltersStatus", "Compact");
        }

        public bool Compact => Ed.TableCompact;

        public PickerVm KindPicker
        {
            get
            {
                // Made on first use; the Kind setter only updates it when it exists, while UseView
                // goes through this property and so creates it.
                if (kindPicker == null)
                {
                    kindPicker = new PickerVm("TableKind", () => Loc.Get("tbl.kind"),
                        id => Kind = id);
                    foreach (string k in RowSets.Kinds)
                    {
                        string id = k;
                        kindPicker.Add(id, () => Loc.Get("tbl.kind." + id));
                    }
                    kindPicker.SetQuiet(kind);
                }
                return kindPicker;
            }
        }

        public string Empty
        {
            get
            {
                // Nothing is said while building or before the first model, so the grid does not
                // flash an empty message.
                if (loading || model == null)
                {
                    return null;
                }
                if (model.Rows.Count == 0)
                {
                    return Loc.Get("tbl.empty");
                }
                // A model with rows that the filter hides completely gets "tbl.nothing", which
                // differs from a row set that is empty to begin with.
                return RowOrder.Count == 0 ? Loc.Get("tbl.nothing") : null;
            }
        }

        public bool HasEmpty => Empty != null;
        public bool ReadOnlyProject => P != null && P.ReadOnly;

        /// <summary>
        /// A line of working text for the bottom bar: a copy, a paste's count, an edit's
        /// error. Shown ahead of the focused cell's report while it stands, and cleared with
        /// the next selection unless a cell is being edited.
        /// </summary>
        private string status;
        private string statusTone;
        public string Status => status;
        public bool HasStatus => !string.IsNullOrEmpty(status);
        /// <summary>
        /// <c>info</c>, <c>caution</c> or <c>bad</c>, for the bar's glyph. Empty reads as info.
        /// </summary>
        public string StatusTone => statusTone ?? "info";

        /// <summary>
        /// A null tone reads as info through StatusTone. FocusText is raised too, because the
        /// footer puts the status in front of the focused cell's report.
        /// </summary>
        public void SetStatus(string text, string tone = null)
        {
            status = text;
            statusTone = tone;
            RaiseMany("Status", "HasStatus", "StatusTone", "FocusText");
        }

        /// <summary>
        /// Stored in the shared settings, so every table tab reads the same value;
        /// Ed.RaiseTableWide tells the editor.
        /// </summary>
        public bool Wide
        {
            get { return Ed.Main.S.Settings.Data.Bool("table.wide"); }
            set
            {
                Ed.Main.S.Settings.Data["table.wide"] = value;
                Ed.Main.S.Save();
                RaiseMany("Wide", "WideText");
                Ed.RaiseTableWide();
            }
        }

        public string WideText => Loc.Get(Wide ? "tbl.narrow" : "tbl.wide");
        public ICommand WideCmd { get { return new Cmd(() => Wide = !Wide); } }
        public ICommand CloseCmd { get { return new Cmd(() => Ed.CloseTable()); } }

        private PickerVm classPicker;
        public PickerVm ClassPicker => classPicker;
        private PickerVm setPicker;
        public PickerVm SetPicker => setPicker;

        /// <summary>
        /// Makes new picker objects each time, which is why both picker properties are raised at
        /// the end for the bindings to pick up.
        /// </summary>
        private void FillPickers()
        {
            classPicker = new PickerVm("TableClass", () => Loc.Get("tbl.class"),
                id => ClassOption = ClassOptions.FirstOrDefault(o => o.Id == id));
            foreach (TableOptionVm o in ClassOptions)
            {
                TableOptionVm o0 = o;
                classPicker.Add(o0.Id, () => o0.Label);
            }
            // The picker for class uses "" for every class, the same id the options use.
            classPicker.SetQuiet(cls ?? "");
            setPicker = new PickerVm("TableSet", () => Loc.Get("tbl.set"), id => SetId = id);
            foreach (TableOptionVm o in SetOptions)
            {
                TableOptionVm o0 = o;
                setPicker.Add(o0.Id, () => o0.Label);
            }
            setPicker.SetQuiet(setId);
            RaiseMany("ClassPicker", "SetPicker");
        }

        /// <summary>
        /// The options are rebuilt in a fixed order: classes after "all", then main, all, the
        /// kind's roles, saved files, and the custom entry last.
        /// </summary>
        private void FillOptions()
        {
            ClassOptions.Clear();
            ClassOptions.Add(new TableOptionVm("", () => Loc.Get("tbl.class.all")));
            if (Gi != null)
            {
                foreach (string c in RowSets.Classes(Gi, kind))
                {
                    string id = c;
                    ClassOptions.Add(new TableOptionVm(id, () => ClassLabel(id)));
                }
            }

            SetOptions.Clear();
            SetOptions.Add(new TableOptionVm("main", () => Loc.Get("tbl.set.main")));
            SetOptions.Add(new TableOptionVm("all", () => Loc.Get("tbl.set.all")));
            foreach (string role in RolesForKind(kind))
            {
                string id = role;
                SetOptions.Add(new TableOptionVm("role:" + id,
                    () => Loc.F("tbl.set.role", TableModel.RoleLabel(id, Loc.I.Lang))));
            }
            FillSavedSets();
            // The custom entry appears while custom keys are in force or when this kind has keys
            // remembered from last time.
            if (customKeys != null || lastCustom.ContainsKey(kind))
            {
                AddCustomOption();
            }
            // The pickers are made after the options so they list the same entries.
            FillPickers();
            // An active custom set makes setId "custom", so the new set picker shows it selected.
            if (customKeys != null)
            {
                EnsureCustomOption();
            }
            RaiseMany("ClassOption", "SetOption", "HasClasses");
        }

        // ----- Columns and rows for the current display

        public static IEnumerable<string> RolesForKind(string k) => TableModel.RolesForKind(k);

        /// <summary>
        /// The columns for the rows: a custom set's keys when there is one, the chosen set's
        /// otherwise, with the remembered widths in place.
        /// </summary>
        private List<TableColumn> ColumnsFor(List<TableRow> rows, TreeCache trees,
            List<ColumnKey> keys, TableSources src, Dictionary<string, int> w, out int dropped)
        {
            // Runs inside ReloadAsync's worker task. Custom keys go through ColumnsFromKeys, which
            // reports the keys it could not use in dropped; otherwise the set named by setId
            // decides.
            dropped = 0;
            var cols = keys != null ? TableModel.ColumnsFromKeys(keys, src, kind, out dropped)
                : TableModel.SetColumns(Gi, rows, kind, setId, trees);
            if (cols.Count == 0)
            {
                // When nothing comes out, for example a custom set whose every key was dropped,
                // the kind's main columns stand in so the table is never built without columns.
                cols = TableModel.MainColumns(kind);
            }
            foreach (TableColumn c in cols)
            {
                int ww;
                // A remembered width replaces a column's own width, matched on the formatted key.
                if (w != null && w.TryGetValue(c.Key.Format(), out ww)) { c.Width = ww; }
            }
            // In the column mode every editable column gets its game twin next to it, unless
            // the set already holds that one.
            if (gameMode == "column")
            {
                // For example columns A (editable) and B (read-only) become A, A's game twin, B.
                // A's twin is left out when the set already has A's game key anywhere in it.
                var widened = new List<TableColumn>();
                var have = new HashSet<string>(StringComparer.Ordinal);
                foreach (TableColumn c in cols)
                {
                    have.Add(c.Key.Format());
                }
                foreach (TableColumn c in cols)
                {
                    widened.Add(c);
                    if (c.Editable && !have.Contains(c.Key.WithSource("game", null).Format()))
                    {
                        widened.Add(c.GameTwin());
                    }
                }
                cols = widened;
            }
            return cols;
        }

        /// <summary>
        /// The role a field's column belongs to.
        /// </summary>
        public static string RoleOfField(FieldDef d)
        {
            return TableModel.RoleOfField(d);
        }

        /// <summary>
        /// How a row's record is named in a given language.
        /// </summary>
        public Func<Record, string, string> Names
        {
            // A new delegate on every read; ReloadAsync and the edit planners take it to name rows
            // in a chosen language.
            get { return (r, lang) => Labels.Display(r, lang); }
        }

        /// <summary>
        /// Builds the table again.
        /// </summary>
        public async void Reload()
        {
            // The fire-and-forget entry for setters and commands; ReloadAsync catches a failed
            // build itself.
            await ReloadAsync();
        }

        /// <summary>
        /// Builds the rows and columns off the UI thread. A newer build started meanwhile
        /// wins: this one then leaves without touching the view.
        /// </summary>
        public async Task ReloadAsync()
        {
            GameIndex gi = Gi;
            if (gi == null)
            {
                return;
            }
            // The build's own number. Any later Reload or UseModel raises buildNo, and this build
            // then returns at its next check.
            int my = ++buildNo;
            Loading = true;
            Progress = 0;
            // The cells are about to be replaced, so an edit in progress is given up.
            Editing = false;
            // Copies are taken before the first await, so the worker reads this build's custom
            // keys and widths even if the fields change on the UI thread meanwhile.
            RowSet set = Set;
            string lang = Lang;
            Func<Record, string, string> names = Names;
            List<ColumnKey> keys = customKeys == null ? null : new List<ColumnKey>(customKeys);
            var w = new Dictionary<string, int>(widths, StringComparer.Ordinal);
            Stopwatch sw = Stopwatch.StartNew();
            TableSources src = null;
            // The other mods' and studio values are only needed when a custom key reads one of
            // those sources; SourcesAsync reads them once and caches them.
            if (keys != null && keys.Exists(k => k.Source == "mod" || k.Source == "studio"))
            {
                src = await SourcesAsync();
            }
            // A newer build started while the sources were being read; this one leaves before
            // doing any work.
            if (my != buildNo)
            {
                return;
            }
            int dropped = 0;
            TableModel built;
            try
            {
                // Rows, the tree cache, columns and the model are all built off the UI thread;
                // dropped is written there and read after the await.
                built = await Task.Run(() =>
                {
                    List<TableRow> rows = RowSets.Rows(gi, set, names, lang);
                    var trees = new TreeCache(gi);
                    List<TableColumn> cols = ColumnsFor(rows, trees, keys, src, w, out dropped);
                    TableModel m = TableModel.ForRows(gi, rows, cols, trees, src);
                    m.Set = set;
                    return m;
                });
            }
            catch (Exception ex)
            {
                // A failed build leaves the previous model in place, turns Loading off and shows
                // the error.
                Log.Warn("table not built: " + ex.Message);
                Loading = false;
                Ed.Main.ShowError(ex);
                return;
            }
            // Checked again after the long build, since another build may have begun while it ran.
            if (my != buildNo)
            {
                return;
            }
            LastBuildMs = sw.ElapsedMilliseconds;
            model = built;
            LastDropped = dropped;
            Log.Info("table " + set.Id + " (" + (customKeys == null ? setId : "custom " + customKeys.Count)
                + ", game " + gameMode + "): " + built.Rows.Count + " row(s) x " + built.Columns.Count
                + " column(s) in " + LastBuildMs + " ms"
                + (dropped > 0 ? ", " + dropped + " column key(s) not used" : ""));
            Extra.Clear();
            // The sort is held as text because column indices change between builds. Null gives
            // natural order and "name" sorts by the name column. Any other key is looked up in the
            // new model; when the column is gone the sort falls back to natural order and the key
            // is forgotten.
            if (sortKey == null)
            {
                sortCol = -2;
            }
            else if (sortKey == "name")
            {
                sortCol = -1;
            }
            else
            {
                ColumnKey sk;
                int at = ColumnKey.TryParse(sortKey, out sk) ? built.ColumnIndex(sk) : -1;
                sortCol = at >= 0 ? at : -2;
                if (at < 0)
                {
                    sortKey = null;
                }
            }
            // Must come before focus is restored, because the focused record is found through the
            // new RowOrder.
            ApplyOrder();
            // For example, when the record that had focus lands at position 10, focus and anchor
            // go there and TopRow becomes 7, leaving three rows above it. When the record is gone,
            // both go to 0.
            int fr = FocusRef == null ? -1 : built.RowIndex(FocusRef);
            int pos = fr < 0 ? -1 : RowOrder.IndexOf(fr);
            FocusRow = AnchorRow = Math.Max(0, pos);
            FocusCol = AnchorCol = 0;
            TopRow = Math.Max(0, pos - 3);
            OffsetX = 0;
            Loading = false;
            // Everything is raised before the redraw, and then the grid takes the keyboard back.
            RaiseAll();
            Redraw();
            FocusGrid?.Invoke();
        }

        /// <summary>
        /// Takes over a model built elsewhere and puts the view into just-loaded state.
        /// </summary>
        public void UseModel(TableModel m)
        {
            // Raising the build number makes any build in flight drop its result instead of
            // overwriting this model.
            buildNo++;
            model = m;
            Extra.Clear();
            // The sort is cleared, because sortCol indices and sortKey belong to the model being
            // replaced.
            sortCol = -2;
            sortKey = null;
            ApplyOrder();
            FocusRow = AnchorRow = 0;
            FocusCol = AnchorCol = 0;
            TopRow = 0;
            OffsetX = 0;
            Loading = false;
            RaiseAll();
            Redraw();
        }

        /// <summary>
        /// Works out which columns show and which rows pass the filter, in the sort's order.
        /// </summary>
        public void ApplyOrder()
        {
            if (model == null)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            var cols = new List<int>();
            // Hidden columns are matched on their formatted key, so a column hidden before a
            // rebuild stays out after it.
            for (int c = 0; c < model.Columns.Count; c++)
            {
                if (!hidden.Contains(model.Columns[c].Key.Format()))
                {
                    cols.Add(c);
                }
            }
            // The search texts belong to one model; a new model gets an empty array sized to its
            // rows.
            if (!ReferenceEquals(hayFor, model))
            {
                hayFor = model;
                hay = new string[model.Rows.Count];
            }
            TableModel m = model;
            // The haystack lambda builds a row's text only when the filter first asks for it and
            // stores it for the filters that follow.
            List<int> rows = filter.Apply(model, P, cols,
                r => hay[r] ?? (hay[r] = TableFilter.Haystack(m.Rows[r])));
            LastFilterMs = sw.ElapsedMilliseconds;
            sw.Restart();
            if (sortCol == -1)
            {
                string lang = Lang;
                // Name order uses the current culture and ignores case; the sign factor turns it
                // around when descending.
                rows.Sort((a, b) => (sortDesc ? -1 : 1) * string.Compare(model.Rows[a].Name(lang),
                    model.Rows[b].Name(lang), StringComparison.CurrentCultureIgnoreCase));
            }
            else if (sortCol >= 0 && sortCol < model.Columns.Count)
            {
                // Each row's value is read once before sorting, so ValueOf is not called again for
                // every comparison.
                var vals = new Dictionary<int, double?>();
                foreach (int r in rows)
                {
                    vals[r] = model.ValueOf(r, sortCol, P);
                }
                // Rows without a value go last either way; equal values keep the natural order.
                rows.Sort((a, b) =>
                {
                    double? va = vals[a];
                    double? vb = vals[b];
                    // A row without a value goes after every row with one, whichever way the sort
                    // runs. For example descending 3, none, 5 gives 5, 3, none.
                    if (va == null || vb == null)
                    {
                        if (va == null && vb == null)
                        {
                            return model.Rows[a].Order.CompareTo(model.Rows[b].Order);
                        }
                        return va != null ? -1 : 1;
                    }
                    int k = va.Value.CompareTo(vb.Value);
                    if (k == 0)
                    {
                        // Ties are broken by the row's natural Order, which is never reversed, so
                        // equal values keep their natural order in both directions.
                        return model.Rows[a].Order.CompareTo(model.Rows[b].Order);
                    }
                    return sortDesc ? -k : k;
                });
            }
            LastSortMs = sw.ElapsedMilliseconds;
            // The lists are replaced, not edited, so code that still holds the old ones keeps a
            // consistent view.
            RowOrder = rows;
            ColOrder = cols;
            colVersion++;
            // Positions are clamped into the new orders. With no rows, Min gives -1 and Max lifts
            // it to 0, so focus sits at 0 and the accessors' count checks return nothing.
            FocusRow = Math.Max(0, Math.Min(FocusRow, RowOrder.Count - 1));
            FocusCol = Math.Max(0, Math.Min(FocusCol, ColOrder.Count - 1));
            AnchorRow = Math.Max(0, Math.Min(AnchorRow, RowOrder.Count - 1));
            AnchorCol = Math.Max(0, Math.Min(AnchorCol, ColOrder.Count - 1));
            RaiseMany("CountText", "Empty", "HasEmpty", "FocusText", "SelText", "HasHiddenRows",
                "FiltersActive", "CanResetFilters", "FiltersLabel", "ViewLabel", "ViewAutomation");
            // Commands whose availability depends on the orders are asked again.
            Cmd.Requery();
        }

        private void RememberCustom()
        {
            // Stored under the current kind, and as a copy, so later changes to customKeys do not
            // alter what was remembered.
            if (customKeys != null)
            {
                lastCustom[kind] = new List<ColumnKey>(customKeys);
                lastCustomName[kind] = presetName;
            }
        }

        /// <summary>
        /// The column sets saved for this row type, up to forty, offered in the set picker
        /// under the name each file carries.
        /// </summary>
        private void FillSavedSets()
        {
            savedSets.Clear();
            string dir;
            // When the workspace folder cannot be worked out, no saved sets are offered and the
            // rest of the options still fill.
            try { dir = ColumnPresets.Dir(Ed.Main.S.Roots.Workspace); }
            catch (Exception) { return; }
            if (!Directory.Exists(dir))
            {
                return;
            }
            string[] files;
            try { files = Directory.GetFiles(dir, "*.zmscols"); }
            catch (Exception) { return; }
            // Sorted case-insensitively before the first forty are taken, so the same files are
            // chosen each time. Files of other row types count toward the forty too, so one kind
            // may be offered fewer.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string p in files.Take(40))
            {
                try
                {
                    // Each file is read in full to learn its row type and name; a file that fails
                    // to read is passed over by the empty catch.
                    var preset = ColumnPresets.Read(p, Gi);
                    if (preset.Rows != kind)
                    {
                        continue;
                    }
                    // The option id carries only the file name; savedSets maps it back to the full
                    // path for UseSavedSet.
                    string id = "file:" + Path.GetFileName(p);
                    savedSets[id] = p;
                    string name = preset.Name(Lang);
                    SetOptions.Add(new TableOptionVm(id, () => Loc.F("tbl.set.saved", name)));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Opens a saved set's columns as this table's own for which rows the tab is showing,
        /// exactly like opening the same file from the sheet.
        /// </summary>
        private bool UseSavedSet(string id)
        {
            string p;
            // An id missing from savedSets, for example after the lists were rebuilt for another
            // kind, opens nothing.
            if (!savedSets.TryGetValue(id, out p))
            {
                return false;
            }
            try
            {
                // The file is read again at the moment of use, so it opens as it is on disk now,
                // not as it was when the list was filled.
                var preset = ColumnPresets.Read(p, Gi);
                // Files the current custom keys under the kind before ApplyPreset replaces them.
                RememberCustom();
                viewId = null;
                ApplyPreset(preset);
                RebuildViewMenu();
                Log.Info("table: saved column set opened from the picker: " + Path.GetFileName(p));
                return true;
            }
            catch (PresetException ex)
            {
                // A set that cannot be read shows a caution toast worded by
                // PresetSheetVm.ErrorText, and the caller puts the picker back.
                Ed.Main.Toast("caution", "tbl.edit.error", new object[] { PresetSheetVm.ErrorText(ex.Code) }, null, null, "tablepreset");
                return false;
            }
        }

        /// <summary>
        /// The column set this row type was using the last time it was left, reopened, or
        /// false when there is none yet.
        /// </summary>
        private bool UseLastCustom()
        {
            List<ColumnKey> keys;
            // A kind that has never had a custom set, or whose remembered list is empty, has
            // nothing to reopen.
            if (!lastCustom.TryGetValue(kind, out keys) || keys == null || keys.Count == 0)
            {
                return false;
            }
            string name;
            lastCustomName.TryGetValue(kind, out name);
            viewId = null;
            // Widths are not passed; the ones in the widths dictionary from earlier still apply by
            // key.
            UseColumns(keys, null, name);
            RebuildViewMenu();
            return true;
        }

        // ----- Filter

        public void Filter()
        {
            // Taken before the new order is made, so focus can follow the same record when it
            // still passes the filter; otherwise ApplyOrder's clamped position stands.
            var focused = FocusedRow?.Main.Ref;
            ApplyOrder();
            if (focused != null && model != null)
            {
                int fr = model.RowIndex(focused);
                int at = RowOrder.IndexOf(fr);
                if (at >= 0)
                {
                    FocusRow = AnchorRow = at;
                }
            }
            // The extra rectangles were positions in the old order, so they are dropped.
            Extra.Clear();
            Redraw();
        }

        /// <summary>
        /// Sorts by a column (toggling otherwise) or by the name, -1 for neither.
        /// </summary>
        public void SortBy(int colPos, bool? desc = null)
        {
            if (model == null)
            {
                return;
            }
            // A negative position sorts by the name column (-1); any other position is mapped to
            // its model column.
            int col = colPos < 0 ? -1 : ColOrder[colPos];
            // An explicit direction wins. Otherwise a second click on the same column flips the
            // direction, and a new column starts ascending. For example: column 3 ascending,
            // column 3 again descending, column 5 ascending.
            if (desc != null)
            {
                sortDesc = desc.Value;
                sortCol = col;
            }
            else if (sortCol == col)
            {
                sortDesc = !sortDesc;
            }
            else
            {
                sortCol = col;
                sortDesc = false;
            }
            // The choice is kept as text as well, so a rebuild can find the column again by key.
            sortKey = sortCol == -1 ? "name"
                : sortCol >= 0 ? model.Columns[sortCol].Key.Format() : null;
            Filter();
        }

        public int SortColumn => sortCol;
        public bool SortDesc => sortDesc;

        public void HideColumn(int colPos)
        {
            // The last visible column cannot be hidden, so the grid always keeps at least one.
            if (model == null || ColOrder.Count <= 1 || colPos < 0 || colPos >= ColOrder.Count)
            {
                return;
            }
            // Hidden by key, so the column stays out across rebuilds until a new column set or
            // view clears the hidden list.
            hidden.Add(model.Columns[ColOrder[colPos]].Key.Format());
            ApplyOrder();
            Redraw();
        }

        public void Redraw()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// The project the table was built on. A change to it keeps the model: the cells read
        /// their values fresh at draw time, but calculated figures are cached and have to be
        /// forgotten.
        /// </summary>
        private Project ownerP;

        public void ProjectChanged()
        {
            // Another project is open now: the editor decides what becomes of this table.
            if (ownerP != null && !ReferenceEquals(ownerP, P))
            {
                Ed.TableDataChanged();
                return;
            }
            // On the first call ownerP may be null, and it is taken up here.
            ownerP = P;
            // Calculated values depend on the project's edits, so they are read again; the model
            // itself stays.
            ForgetCalc();
            RaiseMany("ReadOnlyProject", "FocusText", "SelText");
            Redraw();
        }

        /// <summary>
        /// The language changed, so the labels built from the old one are rewritten in the
        /// new one and the view redraws.
        /// </summary>
        public void Relocalize()
        {
            // The option and menu labels were worded in the old language, so they are built again
            // before everything is raised.
            FillOptions();
            RebuildViewMenu();
            BuildActions();
            SyncChips();
            foreach (ChoiceVm k in Kinds) { k.RaiseAll(); }
            foreach (ChoiceVm m in GameModes) { m.RaiseAll(); }
            foreach (ChoiceVm l in LayerChoices) { l.RaiseAll(); }
            RaiseAll();
            Redraw();
        }

        /// <summary>
        /// The focus position is mapped through RowOrder to the model's row.
        /// </summary>
        public TableRow FocusedRow =>
            model != null && FocusRow >= 0 && FocusRow < RowOrder.Count ? model.Rows[RowOrder[FocusRow]] : null;

        public TableColumn FocusedColumn =>
            model != null && FocusCol >= 0 && FocusCol < ColOrder.Count ? model.Columns[ColOrder[FocusCol]] : null;

        public TableCell FocusedCell
        {
            get
            {
                // FocusRow and FocusCol are never negative after clamping, so only the upper
                // bounds are checked here.
                return model != null && FocusRow < RowOrder.Count && FocusCol < ColOrder.Count
                    ? model.Cell(RowOrder[FocusRow], ColOrder[FocusCol]) : null;
            }
        }

        /// <summary>
        /// The cell at a position of the current order, or null where there is none.
        /// </summary>
        public TableCell CellAt(int rowPos, int colPos)
        {
            if (model == null || rowPos < 0 || colPos < 0 || rowPos >= RowOrder.Count || colPos >= ColOrder.Count)
            {
                return null;
            }
            return model.Cell(RowOrder[rowPos], ColOrder[colPos]);
        }

        /// <summary>
        /// Prints a value, or points at one that is not there.
        /// </summary>
        public string Num(double? v, TableCell c)
        {
            if (v == null)
            {
                // A missing value is shown as a dash.
                return "—";
            }
            if (c != null && c.Kind == "bool")
            {
                return Loc.Get(v.Value != 0 ? "ui.yes" : "ui.no");
            }
            // The sign is written as a true minus in front of the magnitude.
            string n = NumFmt.Number(Math.Abs(v.Value), Lang, 6);
            // For example -2.5 is formatted as 2.5 and then given a true minus sign in front.
            return v.Value < 0 ? "−" + n : n;
        }

        /// <summary>
        /// Everything a cell draws about itself, read off its state in one place.
        /// </summary>
        public CellLook Look(int rowPos, int colPos)
        {
            var l = new CellLook();
            // The cases are tried in a fixed order: calculated column, missing cell, source
            // column, and then a cell of this project's values.
            TableColumn col = colPos >= 0 && colPos < ColOrder.Count ? model.Columns[ColOrder[colPos]] : null;
            TableCell c = CellAt(rowPos, colPos);
            l.ReadOnly = col != null && col.ReadOnly;
            if (col != null && col.IsCalc)
            {
                // Calculated cells read their cached value by model indices, so a new sort does
                // not compute them again.
                double? cv = CalcCached(RowOrder[rowPos], ColOrder[colPos]);
                l.Calc = true;
                l.Missing = cv == null;
                l.Text = cv == null ? "—" : Num(cv, null);
                return l;
            }
            if (c == null)
            {
                l.Missing = true;
                // A missing cell is marked ambiguous when the model says more than one value could
                // fill it.
                l.Ambiguous = col != null && model.IsAmbiguous(RowOrder[rowPos], ColOrder[colPos]);
                l.Text = "—";
                return l;
            }
            if (col.IsSource)
            {
                string txt = TableModel.LiteralOf(col, c, P);
                l.Source = true;
                l.Shared = c.SharedBy > 1;
                // When the source gives no literal number, the cell shows the note from SourceNote
                // instead, such as absent or default.
                l.Text = txt != null ? Num(c.Display(txt), c) : SourceNote(c.Src);
                l.Untouched = c.Src != null && c.Src.Note == "untouched";
                l.SourceSet = c.Src != null && c.Src.HasNumber;
                return l;
            }

            Project p = P;
            // Edits and disabled edits are looked up only for columns of this project's values and
            // only with a project open. A cell shows the edit's value when there is one, the
            // game's otherwise.
            EditEntry mine = !col.IsMineValue || p == null ? null : (Ed.EditsByKey.ContainsKey(c.Key) ? Ed.EditsByKey[c.Key] : null);
            EditEntry off = !col.IsMineValue || p == null ? null : (Ed.DisabledByKey.ContainsKey(c.Key) ? Ed.DisabledByKey[c.Key] : null);
            double? shown = c.Display(mine == null ? c.Game : mine.Value);
            l.Text = Num(shown, c);
            l.Edited = mine != null;
            // A disabled edit shows only when no active edit stands over it.
            l.Off = mine == null && off != null;
            // Locked is only said of cells outside read-only columns, so a read-only column is not
            // also marked locked.
            l.Locked = !c.Editable && !l.ReadOnly;
            l.Shared = c.SharedBy > 1;
            l.Experimental = c.Experimental;
            if (shown != null && c.RangeMin != null && c.RangeMax != null && c.Kind != "bool")
            {
                // A rate is checked against its range in the units it is stored in, not in
                // the ones it is shown in.
                double inWhatStored =
                    c.Converter == "rpm"
                        ? (mine != null ? ValueLexer.Scalar(mine.Value) : ValueLexer.Scalar(c.Game))
                        : shown.Value;
                l.Unusual = mine != null && (inWhatStored < c.RangeMin.Value || inWhatStored > c.RangeMax.Value);
            }
            if (l.Edited && GameInCell)
            {
                // The game's value is drawn in the cell only when the cell is edited and the game
                // mode is "cell".
                l.GameText = Num(c.GameDisplay, c);
            }
            // The error look needs both the refused key and the focus, so only the cell being
            // edited shows it.
            l.Error = ErrorKey != null && ErrorKey == c.Key && rowPos == FocusRow && colPos == FocusCol;
            return l;
        }

        /// <summary>
        /// Whether one of the row's shown cells carries an edit. Asked on demand rather than
        /// bound to every row.
        /// </summary>
        public bool RowEdited(int rowPos)
        {
            if (model == null || rowPos < 0 || rowPos >= RowOrder.Count)
            {
                return false;
            }
            int r = RowOrder[rowPos];
            // Only visible columns count, so an edit that sits in a hidden column does not mark
            // its row.
            foreach (int c in ColOrder)
            {
                if (model.Columns[c].IsMineValue)
                {
                    TableCell cell = model.Cell(r, c);
                    if (cell != null && Ed.EditsByKey.ContainsKey(cell.Key))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public string RowTag(int rowPos)
        {
            TableRow r = model.Rows[RowOrder[rowPos]];
            string layer = Labels.LayerTag(r.Main.Layer);
            // Outside the regular rows the role is shown too, unless it is the regular one.
            if (!regular)
            {
                // The role is worked out against the same-named ancestor under the English names,
                // or the record itself when there is none.
                Record ancestor = Gi.SameNameAncestor(r.Main, "en");
                string xrole = Labels.Role(Gi, r.Main, ancestor);
                if (xrole != null && Roles.Of(r.Main, ancestor ?? r.Main).Key != "regular")
                {
                    // For example a layer tag and a role become "tag · role"; with no tag the role
                    // stands alone.
                    layer = layer == null ? xrole : layer + " · " + xrole;
                }
            }
            return layer;
        }

        public string RowName(int rowPos)
        {
            TableRow r = model.Rows[RowOrder[rowPos]];
            // In technical mode the row is named by its record key rather than its display name.
            return Ed.Main.Technical ? r.Main.Key : r.Name(Lang);
        }

        public string HeaderLabel(int colPos) { return model.Columns[ColOrder[colPos]].Label(Lang); }
        public string HeaderUnit(int colPos) { return model.Columns[ColOrder[colPos]].Unit(Lang); }

        /// <summary>
        /// Whether a column is to be taken with some care: it is tagged so, or most of its
        /// cells are.
        /// </summary>
        public bool HeaderExperimental(int colPos)
        {
            int c = ColOrder[colPos];
            TableColumn col = model.Columns[c];
            if (col.ReadOnly)
            {
                return false;
            }
            // A column tagged in the game's gate view is experimental as a whole, whatever its
            // cells say.
            if (TableModel.ColumnTagged(Gi == null ? null : Gi.GateView, col.Key))
            {
                return true;
            }
            int[] n = ExperimentalCells(colPos);
            // Needs more than half of the present cells. For example 6 of 10 gives 12 > 10, true;
            // 5 of 10 gives 10 > 10, false.
            return n[1] > 0 && n[0] * 2 > n[1];
        }

        /// <summary>
        /// How many of the column's cells are to be taken with care, and how many cells it
        /// has, which is what the header's note counts.
        /// </summary>
        public int[] ExperimentalCells(int colPos)
        {
            // The counts are for one model; a new instance empties them.
            if (!ReferenceEquals(expCellsFor, model))
            {
                expCells.Clear();
                expCellsFor = model;
            }
            int c = ColOrder[colPos];
            int[] hit;
            if (expCells.TryGetValue(c, out hit))
            {
                return hit;
            }
            int n = 0, with = 0;
            // Counts every row of the model, not just the filtered ones, so the header's note does
            // not change as the filter changes.
            for (int r = 0; r < model.Rows.Count; r++)
            {
                TableCell cell = model.Cell(r, c);
                if (cell != null)
                {
                    with++;
                    if (cell.Experimental)
                    {
                        n++;
                    }
                }
            }
            hit = new[] { n, with };
            expCells[c] = hit;
            return hit;
        }

        /// <summary>
        /// The name a column is drawn under: a computed column's short name where it has one,
        /// its label otherwise; other columns their header text.
        /// </summary>
        public string HeaderDraw(int colPos)
        {
            TableColumn c = model.Columns[ColOrder[colPos]];
            if (c.IsCalc)
            {
                string sk = "calc." + c.CalcId + ".short";
                // A short-name lookup that comes back equal to its key means there is no short
                // name, so the label is used.
                string mine = Loc.Get(sk);
                return mine != sk ? mine : c.Label(Lang);
            }
            return c.HeaderText(Lang);
        }

        /// <summary>
        /// Whether a column shows another source's values.
        /// </summary>
        public bool IsSourceColumn(int colPos)
        {
            return model != null && colPos >= 0 && colPos < ColOrder.Count
                && model.Columns[ColOrder[colPos]].IsSource;
        }

        /// <summary>
        /// Whether a column is under a selection that covers every row.
        /// </summary>
        public bool ColumnSelected(int colPos)
        {
            if (model == null || RowOrder.Count == 0)
            {
                return false;
            }
            foreach (SelRect r in Rects)
            {
                // The rectangle has to run from the first row to the last. In a one-row table a
                // single cell would meet that, so a one-row table needs a rectangle at least two
                // columns wide before a header reads as selected.
                if (r.R0 == 0 && r.R1 >= RowOrder.Count - 1 && colPos >= r.C0 && colPos <= r.C1 && (RowOrder.Count > 1 || r.C0 != r.C1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a row is under a selection that covers every column.
        /// </summary>
        public bool RowSelected(int rowPos)
        {
            // With a single column every cell would read as a whole row, so rows are never marked
            // selected then.
            if (model == null || ColOrder.Count < 2)
            {
                return false;
            }
            foreach (SelRect r in Rects)
            {
                if (r.C0 == 0 && r.C1 >= ColOrder.Count - 1 && rowPos >= r.R0 && rowPos <= r.R1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether what is selected covers whole rows, whole columns or both.
        /// </summary>
        public bool WholeLinesSelected
        {
            get
            {
                if (model == null || RowOrder.Count == 0 || ColOrder.Count == 0)
                {
                    return false;
                }
                foreach (SelRect r in Rects)
                {
                    // Whole rows need more than one column and whole columns need more than one
                    // row, for the same reason.
                    bool whole = r.C0 == 0 && r.C1 >= ColOrder.Count - 1 && ColOrder.Count > 1;
                    bool down = r.R0 == 0 && r.R1 >= RowOrder.Count - 1 && RowOrder.Count > 1;
                    if (whole || down)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Selects a whole column, extending the selection or adding a piece to it.
        /// </summary>
        public void SelectColumnBy(int col, bool extend, bool add)
        {
            if (model == null || RowOrder.Count == 0)
            {
                return;
            }
            // Adding pushes the current rectangle into Extra and starts a new one at this column.
            // Extending, as with Shift, keeps the anchor column. A plain click starts over.
            if (add)
            {
                Extra.Add(new SelRect(AnchorRow, AnchorCol, FocusRow, FocusCol));
                AnchorCol = col;
            }
            else if (!extend)
            {
                Extra.Clear();
                AnchorCol = col;
            }
            // Whichever of the three, the rectangle runs from the first row to the last.
            AnchorRow = 0;
            FocusRow = Math.Max(0, RowOrder.Count - 1);
            FocusCol = col;
            ErrorKey = null;
            SelectionChanged();
        }

        public ICommand GoToColumnCmd
        {
            get
            {
                // Unavailable while another dialog is open, since the dialog slot holds only one
                // sheet.
                return new Cmd(OpenGoToColumn,
                    () => model != null && Ed.Main.Dialog == null);
            }
        }

        public void OpenGoToColumn()
        {
            if (model == null || Ed.Main.Dialog != null)
            {
                return;
            }
            Ed.Main.Dialog = new GoToColumnVm(this);
        }

        /// <summary>
        /// The window brings the column into view (the grid owns the scroll position).
        /// </summary>
        public event Action<int> ScrollToColumn;

        public void GoToColumn(int colPos)
        {
            if (model == null || colPos < 0 || colPos >= ColOrder.Count)
            {
                return;
            }
            // Moves focus to the column on the current row and drops any selection, then asks the
            // window to scroll it into view.
            MoveTo(FocusRow, colPos, extend: false);
            ScrollToColumn?.Invoke(colPos);
            RequestGridFocus();
        }

        /// <summary>
        /// What the footer says: the focused cell's name, value and notes, after the status
        /// line when there is one.
        /// </summary>
        public string FocusText
        {
            get
            {
                TableRow r = FocusedRow;
                TableColumn col = FocusedColumn;
                if (r == null || col == null)
                {
                    // With no focused cell the footer is the status alone.
                    return status ?? "";
                }
                TableCell c = FocusedCell;
                string where = r.Name(Lang) + " · " + col.Label(Lang);
                // Calculated, ambiguous and source cells have their own text, used instead of the
                // report below.
                string nameSaid = SpecialText(FocusRow, FocusCol);
                if (nameSaid != null)
                {
                    return (string.IsNullOrEmpty(status) ? "" : status + " · ") + where + ": " + nameSaid;
                }
                if (c == null)
                {
                    // The missing-cell line is returned without the status in front.
                    return where + ": " + Loc.Get("tbl.cell.missing");
                }
                var bits = new List<string>();
                EditEntry mine = !col.IsMineValue ? null : P?.FindEdit(c.Key);
                double? shown = c.Display(mine != null ? mine.Value : c.Game);
                string now = where + ": " + Num(shown, c);
                if (mine != null)
                {
                    // For example a game value of 10 edited to 12 adds the game value and the
                    // change Diff.Text words.
                    string moved = c.GameDisplay.HasValue && shown != null
                        ? Diff.Text(c.GameDisplay.Value, shown.Value, Lang)
                        : null;
                    bits.Add(Loc.F("tbl.cell.game", Num(c.GameDisplay, c)) + (moved != null ? ", " + moved : ""));
                }
                EditEntry off = !col.IsMineValue || P == null ? null : P.FindDisabled(c.Key);
                if (mine == null && off != null)
                {
                    bits.Add(Loc.F("tbl.cell.off", Num(c.Display(off.Value), c)));
                }
                if (c.SharedBy > 1 && c.SharedRows != null)
                {
                    // At most three other rows are named; the rest are counted, for example "and 4
                    // more" when seven share the value.
                    var names = c.SharedRows.Take(3).Select(pos => model.Rows[pos].Name(Lang)).ToList();
                    string more = string.Join(", ", names.ToArray()) + (c.SharedRows.Count > 3
                        ? " " + Loc.F("tbl.cell.more", c.SharedRows.Count - 3) : "");
                    bits.Add(Loc.F("tbl.cell.shared", Fmt.CountOf(c.SharedBy, "ui.forms.row"), more));
                }
                if (col.ReadOnly)
                {
                    bits.Add(Loc.Get("tbl.cell.readonly"));
                }
                else if (!c.Editable)
                {
                    bits.Add(Loc.F("tbl.cell.locked", TableReport.LockText(c.Lock, Lang)));
                }
                if (c.Experimental)
                {
                    bits.Add(Loc.Get("tbl.cell.experimental"));
                }
                if (mine != null && c.RangeMin != null && c.RangeMax != null && Look(FocusRow, FocusCol).Unusual)
                {
                    // The same comparison the cell's tint makes, so the words and the colour
                    // cannot disagree about where the end is.
                    bits.Add(Loc.F("tbl.cell.unusual", Num(c.Display(Plain(c.RangeMin.Value)), c),
                        Num(c.Display(Plain(c.RangeMax.Value)), c)));
                }
                string now2 = bits.Count == 0 ? now : now + " · " + string.Join(" · ", bits.ToArray());
                return string.IsNullOrEmpty(status) ? now2 : status + " · " + now2;
            }
        }

        /// <summary>
        /// The round-trip invariant form keeps every digit and always a dot, for example 0.1
        /// becomes "0.1" whatever the user's culture, which is the text form Display is given.
        /// </summary>
        private static string Plain(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// True while the status reports a refused edit.
        /// </summary>
        public bool FocusError => statusTone == "bad";

        // ----- Selection

        /// <summary>
        /// The drag's rectangle plus any extra ones Ctrl+clicked in. Kept in full because the
        /// state bar counts cells across every rectangle, not just the last one.
        /// </summary>
        public IEnumerable<SelRect> Rects
        {
            get
            {
                // The current rectangle always comes first, then the Ctrl-added ones in the order
                // they were added.
                yield return new SelRect(AnchorRow, AnchorCol, FocusRow, FocusCol);
                foreach (SelRect x in Extra)
                {
                    yield return x;
                }
            }
        }

        public bool IsSelected(int r, int c)
        {
            foreach (SelRect x in Rects)
            {
                if (x.Has(r, c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every selected cell's position in the current order, each once.
        /// </summary>
        public List<CellPos> SelectedPositions()
        {
            // Overlapping rectangles are counted once. The key packs row and column as (row << 20)
            // | column, for example row 2, column 5 gives 2097157, which stays distinct for column
            // positions below 1,048,576.
            var seen = new HashSet<long>();
            var list = new List<CellPos>();
            if (model == null || RowOrder.Count == 0 || ColOrder.Count == 0)
            {
                return list;
            }
            foreach (SelRect r in Rects)
            {
                // The loops also stop at the ends of the current orders, so a rectangle from
                // before a filter that shrank the rows yields no positions past the end.
                for (int rr = r.R0; rr <= r.R1 && rr < RowOrder.Count; rr++)
                {
                    for (int cc = r.C0; cc <= r.C1 && cc < ColOrder.Count; cc++)
                    {
                        if (seen.Add(((long)rr << 20) | (uint)cc))
                        {
                            list.Add(new CellPos(rr, cc));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Every selected cell's original (row, column) pair.
        /// </summary>
        public List<CellPos> SelectedCells()
        {
            var list = new List<CellPos>();
            foreach (CellPos p in SelectedPositions())
            {
                // Positions become model indices here, which is what the edit planners and the
                // bulk sheet take.
                list.Add(new CellPos(RowOrder[p.Row], ColOrder[p.Col]));
            }
            return list;
        }

        /// <summary>
        /// How many cells are selected.
        /// </summary>
        public int SelectionCount => SelectedPositions().Count;

        /// <summary>
        /// The smallest and largest of the numeric cells in a selection, for the tooltip;
        /// null with fewer than two.
        /// </summary>
        public string SelTip
        {
            get
            {
                // Yes/no cells and cells without a value are left out before the smallest and
                // largest are found.
                var vals = SelectedPositions().Where(p => CellAt(p.Row, p.Col)?.Kind != "bool")
                    .Select(p => model.ValueOf(RowOrder[p.Row], ColOrder[p.Col], P))
                    .Where(v => v != null).Select(v => v.Value).ToList();
                return vals.Count < 2 ? null
                    : Loc.F("tbl.sel.tip", NumFmt.Number(vals.Min(), Lang, 4), NumFmt.Number(vals.Max(), Lang, 4));
            }
        }

        /// <summary>
        /// Count, sum and average of the numeric cells in a multi-cell selection, formatted
        /// for one line; null with nothing numeric to add or just one cell.
        /// </summary>
        public string SelText
        {
            get
            {
                // The count is every selected position, while the sum and average are over the
                // numeric ones only. For example four cells with one yes/no and one empty give a
                // count of 4 and the sum and average of the other two.
                List<CellPos> pos = SelectedPositions();
                if (pos.Count < 2 || model == null)
                {
                    return null;
                }
                var vals = new List<double>();
                foreach (CellPos p in pos)
                {
                    TableCell c = CellAt(p.Row, p.Col);
                    if (c?.Kind == "bool")
                    {
                        continue;
                    }
                    double? v = model.ValueOf(RowOrder[p.Row], ColOrder[p.Col], P);
                    if (v != null)
                    {
                        vals.Add(v.Value);
                    }
                }
                if (vals.Count < 2)
                {
                    return null;
                }
                double sum = vals.Sum();
                return Loc.F("tbl.sel", Fmt.Grouped(pos.Count),
                    NumFmt.Number(sum, Lang, 2),
                    NumFmt.Number(sum / vals.Count, Lang, 2));
            }
        }

        public bool HasSelText => SelText != null;

        /// <summary>
        /// The selection moved: the status line clears (not while editing), the focused row
        /// is remembered and the footer is raised again.
        /// </summary>
        public void SelectionChanged()
        {
            // While a cell is being edited, its error or note stays in view as the selection
            // moves.
            if (!Editing)
            {
                status = null;
                statusTone = null;
            }
            var fr = FocusedRow;
            // Remembered so a rebuild can return to the same record; with no focused row the
            // previous reference is kept.
            FocusRef = fr == null ? FocusRef : fr.Main.Ref;
            RaiseMany("FocusText", "SelText", "SelTip", "HasSelText", "Status", "HasStatus",
                "FocusError", "CanBulk");
            Cmd.Requery();
            Redraw();
        }

        /// <summary>
        /// Null for natural order, "name" for the name column, or a column's formatted key
        /// otherwise.
        /// </summary>
        private string sortKey;

        // ----- Keyboard navigation

        public void MoveTo(int row, int col, bool extend = false, bool add = false)
        {
            if (model == null || RowOrder.Count == 0 || ColOrder.Count == 0)
            {
                return;
            }
            // Positions outside the grid are pulled to its edges, so keys like Page Down cannot
            // leave it.
            row = Math.Max(0, Math.Min(RowOrder.Count - 1, row));
            col = Math.Max(0, Math.Min(ColOrder.Count - 1, col));
            // Add keeps the current rectangle in Extra and starts a new one here. Extend moves
            // only the focus, as with Shift. A plain move starts a fresh single-cell selection.
            if (add)
            {
                Extra.Add(new SelRect(AnchorRow, AnchorCol, FocusRow, FocusCol));
                AnchorRow = row;
                AnchorCol = col;
            }
            else if (!extend)
            {
                Extra.Clear();
                AnchorRow = row;
                AnchorCol = col;
            }
            FocusRow = row;
            FocusCol = col;
            // A move clears the error mark, since it was tied to the old focus.
            ErrorKey = null;
            SelectionChanged();
        }

        public void SelectAll()
        {
            Extra.Clear();
            AnchorRow = 0; AnchorCol = 0;
            // With no rows or columns the focus stays at 0.
            FocusRow = Math.Max(0, RowOrder.Count - 1);
            FocusCol = Math.Max(0, ColOrder.Count - 1);
            SelectionChanged();
        }

        /// <summary>
        /// Selects a whole column.
        /// </summary>
        public void SelectColumn(int col)
        {
            // Replaces the selection with one column from the first row to the last.
            Extra.Clear();
            AnchorRow = 0;
            AnchorCol = col;
            FocusRow = Math.Max(0, RowOrder.Count - 1);
            FocusCol = col;
            SelectionChanged();
        }

        /// <summary>
        /// Selects a whole row.
        /// </summary>
        public void SelectRow(int row)
        {
            // Replaces the selection with one row from the first column to the last.
            Extra.Clear();
            AnchorRow = row;
            AnchorCol = 0;
            FocusRow = row;
            FocusCol = Math.Max(0, ColOrder.Count - 1);
            SelectionChanged();
        }

        /// <summary>
        /// Selects a rectangle whose corners are already in order positions.
        /// </summary>
        public void SelectRect(int r0, int c0, int r1, int c1)
        {
            Extra.Clear();
            AnchorRow = r0;
            AnchorCol = c0;
            FocusRow = r1;
            FocusCol = c1;
            SelectionChanged();
        }

        // ----- Editing a single cell

        /// <summary>
        /// Whether the focused cell is a number that can be edited from here: not read-only,
        /// not locked, and the project is writable.
        /// </summary>
        public bool CanEditFocused
        {
            get
            {
                TableCell c = FocusedCell;
                TableColumn col = FocusedColumn;
                // The cell must exist, sit in a column that is not read-only, be editable, and the
                // project must be writable.
                return c != null && col != null && !col.ReadOnly && c.Editable && !ReadOnlyProject;
            }
        }

        public void BeginEdit(string initial = null)
        {
            if (!CanEditFocused)
            {
                TableCell c = FocusedCell;
                // A locked cell tells the user why in the status bar instead of silently refusing;
                // read-only columns and missing cells just return.
                if (c != null && FocusedColumn != null && !FocusedColumn.ReadOnly && !c.Editable)
                {
                    SetStatus(Loc.F("tbl.cell.locked", TableReport.LockText(c.Lock, Lang)), "caution");
                }
                return;
            }
            Editing = true;
            if (initial == null)
            {
                TableCell c = FocusedCell;
                // The editor opens on the current value as this project has it, in display units.
                double? now = c.Display(TableModel.Current(c, P));
                // Written with the decimal mark of the interface language.
                EditText = now == null ? "" : c.Kind == "bool"
                    ? now.Value != 0 ? "1" : "0"
                    : CellText.Write(now.Value, Lang == "uk" ? ',' : '.');
            }
            else
            {
                EditText = initial;
            }
            // The window opens its editor box with this text, which is the typed character when
            // editing began by typing.
            BeginEditRequest?.Invoke(EditText);
            Redraw();
        }

        /// <summary>
        /// The editor box opens with this text.
        /// </summary>
        public event Action<string> BeginEditRequest;

        public void CancelEdit()
        {
            Editing = false;
            ErrorKey = null;
            SetStatus(null);
            Redraw();
            // The keyboard goes back to the grid once the edit is given up.
            FocusGrid?.Invoke();
        }

        /// <summary>
        /// Writes the typed text through the editor, as the card's own field would. True when
        /// it went in, or when there was nothing to change.
        /// </summary>
        public bool CommitEdit(string text)
        {
            TableCell c = FocusedCell;
            TableColumn col = FocusedColumn;
            Editing = false;
            // Blank text, or no focused cell, ends the edit with nothing to change and counts as
            // success.
            if (c == null || col == null || string.IsNullOrWhiteSpace(text))
            {
                Redraw();
                return true;
            }
            string current = TableModel.Current(c, P);
            double? shown = c.Display(current);
            CellRead read = CellText.Read(text, c.Kind, Lang == "uk" ? ',' : '.');
            // A plain number that TablePlanner.Close judges equal to what is shown changes
            // nothing. A read with a Relative part always goes on to the editor.
            if (read.Ok && read.Relative == null && TablePlanner.Close(read.Value, shown, c.Kind))
            {
                Redraw();
                return true;
            }
            // Remembered so FieldError can mark this cell's key if the editor refuses the text.
            editCell = c;
            // Cleared before the call, because Ed.Apply reports back through this object's
            // FieldError and FieldNote. The result below is whatever FieldError left set during
            // the call.
            ErrorKey = null;
            SetStatus(null);
            Ed.Apply(c.Target, new List<string>(c.Path), c.FieldId, text.Trim(), this, col.Label(Lang),
                Num(shown, c), "table:" + c.Key, null);
            Redraw();
            return ErrorKey == null;
        }

        public void FieldError(string text)
        {
            if (text == null)
            {
                // A null error clears the mark. A status is cleared only when it is an error, so
                // an info note from FieldNote survives.
                ErrorKey = null;
                if (statusTone == "bad")
                {
                    SetStatus(null);
                }
                return;
            }
            // The refused cell's key comes from editCell, set by CommitEdit just before it called
            // the editor.
            ErrorKey = editCell == null ? null : editCell.Key;
            SetStatus(Loc.F("tbl.edit.error", text), "bad");
            Redraw();
        }

        public void FieldNote(string text)
        {
            // A null note leaves the status as it is.
            if (text != null)
            {
                SetStatus(text, "info");
            }
        }

        public void Revert()
        {
            Editing = false;
            ErrorKey = null;
            Redraw();
        }

        // ----- Acting on the selection

        /// <summary>
        /// Whether the selection holds a cell the bulk editor can change.
        /// </summary>
        public bool CanBulk
        {
            get
            {
                // Needs at least one selected cell that is editable and in a column that is not
                // read-only, with a writable project.
                return model != null && !ReadOnlyProject && SelectedPositions().Any(p =>
                {
                    TableCell c = CellAt(p.Row, p.Col);
                    return c != null && c.Editable && !model.Columns[ColOrder[p.Col]].ReadOnly;
                });
            }
        }

        public ICommand BulkCmd => new Cmd(() => OpenBulk(), () => CanBulk && Ed.Main.Dialog == null);

        public void OpenBulk()
        {
            if (!CanBulk)
            {
                return;
            }
            // The sheet gets model indices, so it is not affected by a later sort or filter.
            Ed.Main.Dialog = new BulkSheetVm(this, SelectedCells());
        }

        public ICommand ExportCmd =>
            new Cmd(() => Ed.Main.Dialog = new ExportSheetVm(this), () => model != null && !loading && Ed.Main.Dialog == null);

        public ICommand ImportCmd => new Cmd(() => Ed.PickTableImport(), () => Ed.Main.Dialog == null);

        public ICommand OpenCardCmd => new Cmd(() => OpenCard(), () => FocusedRow != null);

        public void OpenCard()
        {
            TableRow r = FocusedRow;
            if (r != null)
            {
                Ed.Open(r.Main);
            }
        }

        public ICommand CopyCmd => new Cmd(() => Copy(false), () => model != null);
        public ICommand CopyHeadCmd => new Cmd(() => Copy(true), () => model != null);
        public ICommand PasteCellsCmd => new Cmd(() => Paste(), () => model != null);
        public ICommand FillCmd => new Cmd(() => FillDown(), () => CanBulk);
        public ICommand ResetCmd => new Cmd(() => ResetSelected(), () => model != null && P != null && !ReadOnlyProject);
        public ICommand ProvCmd => new Cmd(() => OpenProvenance(), () => FocusedCell != null && Ed.Main.Dialog == null);

        /// <summary>
        /// Opens where the focused cell's value comes from, through the field row its card
        /// would show (the raw rows too when the plain ones do not hold it).
        /// </summary>
        public void OpenProvenance()
        {
            TableCell c = FocusedCell;
            if (c == null)
            {
                return;
            }
            try
            {
                var card = new CardVm(Ed, FocusedRow.Main);
                string path = string.Join("/", c.Path.ToArray());
                // The card's row that matches is the one showing the same target record at the
                // same field path.
                Func<FieldRowVm, bool> same = r => ReferenceEquals(r.F.Record, c.Target) && r.F.PathText == path;
                FieldRowVm row = card.AllRows().FirstOrDefault(same);
                if (row == null)
                {
                    // When the plain rows do not hold the field, the raw rows are added and
                    // searched again; when neither does, nothing opens.
                    card.EnsureRaw();
                    row = card.AllRows().FirstOrDefault(same);
                }
                if (row != null)
                {
                    Ed.Main.OpenProvenance(row);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the table carries on.
                Log.Warn("provenance from the table: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the rectangle around the selection as text, with the keyed headers when
        /// asked for.
        /// </summary>
        public void Copy(bool headers)
        {
            List<CellPos> pos = SelectedPositions();
            if (pos.Count == 0)
            {
                return;
            }
            // The bounding rectangle of all selected positions is copied, so with Ctrl rectangles
            // the cells between them are included. For example rows 1 to 2 and row 5 selected give
            // rows 1 to 5.
            int r0 = pos.Min(p => p.Row);
            int r1 = pos.Max(p => p.Row);
            int c0 = pos.Min(p => p.Col);
            int c1 = pos.Max(p => p.Col);
            var rows = new List<int>();
            for (int r = r0; r <= r1; r++)
            {
                rows.Add(RowOrder[r]);
            }
            var cols = new List<int>();
            for (int c = c0; c <= c1; c++)
            {
                cols.Add(ColOrder[c]);
            }
            char dec = CopyDecimal;
            // The header block is built only when headers are asked for, with the current time in
            // UTC.
            string meta = headers ? TableExport.MetaText(Gi, P, Ed.History, model.Set, Lang, dec, DateTime.UtcNow) : null;
            string text = TableExport.CopyText(model, P, rows, cols, dec, headers, meta, Lang);
            Clip.Set(text);
            // Kept normalised, so Paste can tell whether the clipboard still holds this copy.
            LastCopied = Normalize(text);
            Log.Info("table copy: " + rows.Count + " x " + cols.Count + (headers ? " with headers" : "") + ", decimal " + dec);
            SetStatus(Loc.F(headers ? "tbl.copied.keyed" : "tbl.copied", Fmt.Grouped(rows.Count * cols.Count)), "info");
        }

        private static string Normalize(string s)
        {
            // Line endings become LF and trailing newlines go, so "a\tb\r\n" and "a\tb" compare
            // equal.
            return (s ?? "").Replace("\r\n", "\n").TrimEnd('\n');
        }

        /// <summary>
        /// The decimal mark copies use: the one chosen in the settings, the culture's otherwise.
        /// </summary>
        public char CopyDecimal
        {
            get
            {
                string d = Ed.Main.S.Settings.Data.Str("table.copy.decimal");
                // A setting of "," or "." wins; anything else falls back to the current culture's
                // mark.
                return d == "," || d == "." ? d[0] : Dialect.DecimalOf(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Pastes the clipboard: a share or column-set code opens as such, keyed text goes
        /// through the import, and plain cells land from the focused cell on. Text from
        /// outside this table, a decimal fallback or a rounded-looking paste is shown for a
        /// check first, as is anything large.
        /// </summary>
        public void Paste()
        {
            string text = Clip.Get();
            if (string.IsNullOrEmpty(text) || model == null)
            {
                return;
            }
            // A share code opens as a share only when there is no tab in it; tabbed text is always
            // treated as cells.
            if (ModShare.LooksLikeCode(text) && text.IndexOf('\t') < 0)
            {
                Ed.Main.OpenShareCode(text);
                return;
            }
            if (ColumnPresets.LooksLikeCode(text) && text.IndexOf('\t') < 0)
            {
                Ed.Main.OpenPresetCode(text);
                return;
            }
            TableFile file;
            try
            {
                file = TableFile.FromClipboard(text);
            }
            catch (TableFileException ex)
            {
                // Text that does not parse as a table leaves a bad-tone status and changes
                // nothing.
                SetStatus(TableSheets.FileError(ex), "bad");
                return;
            }
            if (TableExport.IsKeyed(file))
            {
                // Text with keyed headers goes through the import, which places values by key
                // rather than by position.
                Ed.ImportPlan(file, "paste", null);
                return;
            }
            List<CellPos> sel = SelectedPositions();
            char dec = CopyDecimal;
            // Cells are placed from the focused cell on. With more than one cell selected, the
            // selection is passed too.
            TablePlan plan = TableEdits.Positional(model, P, RowOrder, ColOrder, FocusRow, FocusCol, file,
                sel.Count > 1 ? sel : null, dec, Lang, Names);
            plan.Source = "paste";
            // Text that differs from the last copy made in any table counts as coming from
            // outside.
            bool outside = Normalize(text) != LastCopied;
            string note = plan.DotFallback ? Loc.Get("tbl.paste.dot")
                : plan.CommaFallback ? Loc.Get("tbl.paste.comma") : null;
            if (plan.SkippedCut > 0)
            {
                note = (note == null ? "" : note + " · ") + Loc.F("tbl.paste.cut", Fmt.Grouped(plan.SkippedCut));
            }
            // At least two rounded-looking values, and at least half of the changes. For example 3
            // of 6 counts (6 >= 6); 3 of 7 does not (6 < 7).
            bool rounded = plan.RoundedLike >= 2 && plan.RoundedLike * 2 >= plan.ApplyCount;
            if (rounded)
            {
                note = (note == null ? "" : note + " · ") + Loc.F("tbl.paste.rounded", Fmt.Grouped(plan.RoundedLike));
            }
            // With nothing to change and no errors, only the notes and "nothing changed" are
            // shown.
            if (plan.ApplyCount == 0 && plan.Errors.Count == 0)
            {
                SetStatus((note == null ? "" : note + " · ") + Loc.Get("tbl.paste.none"), "info");
                return;
            }
            // Outside text of two or more rows, either decimal fallback, or a rounded-looking
            // paste always goes to the preview.
            bool preview = (outside && plan.PasteRows >= 2) || plan.DotFallback || plan.CommaFallback || rounded;
            Log.Info("table paste: " + plan.ApplyCount + " change(s), " + plan.Errors.Count + " error(s), "
                + plan.PasteRows + " row(s) " + (outside ? "from outside Studio" : "copied in Studio")
                + (preview ? ", preview" : ""));
            // Small, clean pastes apply at once: no preview reason, at most fifty changes, no
            // errors and no records inheriting the values.
            if (!preview && plan.ApplyCount <= 50 && plan.Errors.Count == 0 && !plan.HasInheritors)
            {
                Ed.ApplyTable(plan, null);
                if (note != null)
                {
                    SetStatus(note, "info");
                }
                return;
            }
            if (outside && plan.PasteRows >= 2)
            {
                note = (note == null ? "" : note + " · ") + Loc.Get("tbl.paste.check");
            }
            Ed.Main.Dialog = new ImportPreviewVm(Ed, plan, note, rounded);
        }

        public void FillDown()
        {
            if (model == null)
            {
                return;
            }
            // The planner gets model indices and RowOrder, so it can tell which cells sit below
            // which in the current order.
            TablePlan plan = TableEdits.Fill(model, P, SelectedCells(), RowOrder, Lang, Names);
            if (plan.ApplyCount == 0)
            {
                return;
            }
            // Errors or inheriting records open the preview; there is no cap on count, unlike
            // paste and take.
            if (plan.Errors.Count > 0 || plan.HasInheritors)
            {
                Ed.Main.Dialog = new ImportPreviewVm(Ed, plan, null);
                return;
            }
            Ed.ApplyTable(plan, null);
        }

        public void ResetSelected()
        {
            if (model == null || P == null)
            {
                return;
            }
            // The reset plan is applied straight away, with no preview.
            TablePlan plan = TableEdits.Reset(model, P, SelectedCells());
            if (plan.ApplyCount == 0)
            {
                return;
            }
            Ed.ApplyTable(plan, null);
        }

        /// <summary>
        /// <see cref="HeaderExperimental"/>, remembered per column for the current model.
        /// </summary>
        public bool HeaderExperimentalCached(int colPos)
        {
            // The cache belongs to one model instance and is replaced when the model changes.
            if (!ReferenceEquals(expFor, model))
            {
                expCache = new Dictionary<int, bool>();
                expFor = model;
            }
            int c = ColOrder[colPos];
            bool hit;
            if (!expCache.TryGetValue(c, out hit))
            {
                hit = HeaderExperimental(colPos);
                expCache[c] = hit;
            }
            return hit;
        }

        private Dictionary<int, bool> expCache = new Dictionary<int, bool>();

        public string TipOf(int rowPos, int colPos)
        {
            TableCell c = CellAt(rowPos, colPos);
            TableColumn col = model.Columns[ColOrder[colPos]];
            string where = model.Rows[RowOrder[rowPos]].Name(Lang) + " · " + col.Label(Lang);
            string nameSaid = SpecialText(rowPos, colPos);
            if (nameSaid != null)
            {
                // The special text's " · " separators become line breaks for the tooltip.
                return where + ":\n" + nameSaid.Replace(" · ", "\n");
            }
            if (c == null)
            {
                return where + "\n" + Loc.Get("tbl.cell.missing");
            }
            CellLook look = Look(rowPos, colPos);
            var lines = new List<string> { where + ": " + look.Text };
            if (look.Edited)
            {
                lines.Add(Loc.F("tbl.cell.game", Num(c.GameDisplay, c)));
            }
            if (look.Off)
            {
                // The disabled edit is looked up again for its value, with "?" when it cannot be
                // found.
                EditEntry off = P == null ? null : P.FindDisabled(c.Key);
                lines.Add(Loc.F("tbl.cell.off", off == null ? "?" : Num(c.Display(off.Value), c)));
            }
            if (look.Shared && c.SharedRows != null)
            {
                var got = c.SharedRows.Take(3).Select(pos => model.Rows[pos].Name(Lang)).ToList();
                lines.Add(Loc.F("tbl.cell.shared", Fmt.CountOf(c.SharedBy, "ui.forms.row"), string.Join(", ", got.ToArray())
                    + (c.SharedRows.Count > 3 ? " " + Loc.F("tbl.cell.more", c.SharedRows.Count - 3) : "")));
            }
            if (look.ReadOnly)
            {
                lines.Add(Loc.Get("tbl.cell.readonly"));
            }
            else if (look.Locked)
            {
                lines.Add(Loc.F("tbl.cell.locked", TableReport.LockText(c.Lock, Lang)));
            }
            if (look.Unusual && c.RangeMin != null && c.RangeMax != null)
            {
                lines.Add(Loc.F("tbl.cell.unusual", Num(c.Display(Plain(c.RangeMin.Value)), c),
                    Num(c.Display(Plain(c.RangeMax.Value)), c)));
            }
            if (c.Experimental)
            {
                lines.Add(Loc.Get("tbl.cell.experimental"));
            }
            return string.Join("\n", lines.ToArray());
        }

        // ----- Column identity and size

        /// <summary>
        /// The column's short reference, the name a record file stores it by.
        /// </summary>
        public string KeyOfColumn(int colPos)
        {
            return model.Columns[ColOrder[colPos]].Key.Format();
        }

        public void CopyColumnKey(int colPos)
        {
            Clip.Set(KeyOfColumn(colPos));
            SetStatus(Loc.F("tbl.menu.key", KeyOfColumn(colPos)), "info");
        }

        /// <summary>
        /// A calculated cell's value, computed once for the current model.
        /// </summary>
        public double? CalcCached(int row, int col)
        {
            // The cache belongs to one model instance; a new model empties it before use.
            if (!ReferenceEquals(calcFor, model))
            {
                calcValues.Clear();
                calcFor = model;
            }
            long id = TableModel.CellId(row, col);
            double? v;
            if (!calcValues.TryGetValue(id, out v))
            {
                v = model.ValueOf(row, col, P);
                calcValues[id] = v;
            }
            return v;
        }

        public void ForgetCalc()
        {
            // Leaves calcFor alone; the next CalcCached finds the dictionary empty and computes
            // again.
            calcValues.Clear();
        }

        public TableFilter CurrentFilter => filter;
        public List<ColumnKey> CustomKeys => customKeys;
        public string PresetName => presetName;
        public string ViewId => viewId;

        /// <summary>
        /// The saved views, read on first use.
        /// </summary>
        public ViewStore Views
        {
            get
            {
                if (views == null)
                {
                    // Loaded on first read only. A damaged file shows a caution toast, and the
                    // store that came back is used all the same.
                    views = ViewStore.Load(Ed.Main.S.Roots.DataRoot);
                    if (views.WasDamaged)
                    {
                        Ed.Main.Toast("caution", "view.bad", null, null, null, "tableviews");
                    }
                }
                return views;
            }
        }

        private void InitB()
        {
            foreach (string l in TableFilter.Layers)
            {
                string id = l;
                LayerChoices.Add(new ChoiceVm("TableLayer_" + id, () => Loc.Get("flt.layer." + id),
                    () => filter.Layer == id, () => Layer = id));
            }
            RebuildViewMenu();
            BuildActions();
        }

        public string Layer
        {
            get { return filter.Layer; }
            set
            {
                // The same layer again, or a layer TableFilter does not list, changes nothing.
                if (value == filter.Layer || Array.IndexOf(TableFilter.Layers, value) < 0)
                {
                    return;
                }
                filter.Layer = value;
                foreach (ChoiceVm l in LayerChoices)
                {
                    l.RaiseAll();
                }
                Raise("Layer");
                Filter();
            }
        }

        public bool ChangedOnly
        {
            get { return filter.Changed; }
            set
            {
                if (value == filter.Changed)
                {
                    return;
                }
                // Shows only rows with changes when on; the filter runs again at once.
                filter.Changed = value;
                Raise("ChangedOnly");
                Filter();
            }
        }

        public bool HasChips => Chips.Count > 0;

        /// <summary>
        /// Adds a condition on a column's value, up to sixteen of them.
        /// </summary>
        public void AddCondition(Condition c)
        {
            // Nulls and conditions without a key are ignored, and no more than sixteen conditions
            // are kept.
            if (c == null || c.Key == null || filter.Conditions.Count >= 16)
            {
                return;
            }
            filter.Conditions.Add(c);
            SyncChips();
            Filter();
        }

        public void RemoveCondition(Condition c)
        {
            // A condition that is not in the list changes nothing and does not refocus the grid.
            if (filter.Conditions.Remove(c))
            {
                SyncChips();
                Filter();
                RequestGridFocus();
            }
        }

        private void SyncChips()
        {
            // Chips are rebuilt whole rather than matched up, so their order is always the
            // conditions' order.
            Chips.Clear();
            foreach (Condition c in filter.Conditions)
            {
                Chips.Add(new ConditionChipVm { C = c, Owner = this });
            }
            RaiseMany("HasChips");
        }

        public TableColumn ColumnByKey(ColumnKey k)
        {
            if (model == null || k == null)
            {
                return null;
            }
            int at = model.ColumnIndex(k);
            // Looks the key up in the whole model, so a hidden column is still found.
            return at >= 0 ? model.Columns[at] : null;
        }

        /// <summary>
        /// Needs at least one visible column, since the condition sheet lists ColOrder's columns.
        /// </summary>
        public ICommand AddConditionCmd =>
            new Cmd(() => Ed.Main.Dialog = new ConditionSheetVm(this),
                () => model != null && Ed.Main.Dialog == null && ColOrder.Count > 0);

        public ICommand ColumnsCmd =>
            new Cmd(() => OpenColumns(), () => model != null && !loading && Ed.Main.Dialog == null);

        public void OpenColumns()
        {
            if (model == null)
            {
                return;
            }
            Ed.Main.Dialog = new ColumnsSheetVm(this);
        }

        /// <summary>
        /// The other mods' and saved studio values the source columns read, read once; with
        /// nothing to read from when that fails.
        /// </summary>
        public async Task<TableSources> SourcesAsync()
        {
            // Cached, so every build after the first reuses the same sources until ForgetSources.
            if (sources != null)
            {
                return sources;
            }
            try
            {
                ProvenanceSources read = await Ed.Main.ProvSourcesAsync();
                sources = TableSources.From(read, P == null ? null : P.ModName);
            }
            catch (Exception ex)
            {
                Log.Warn("table sources not read: " + ex.Message);
                // A failed read still yields sources built from nothing, and they are cached too,
                // so the read is not tried again until ForgetSources.
                sources = TableSources.From(null, P == null ? null : P.ModName);
            }
            return sources;
        }

        public void ForgetSources()
        {
            sources = null;
        }

        public TableSources LoadedSources => sources;

        /// <summary>
        /// What a source cell says when it has no number of its own.
        /// </summary>
        public static string SourceNote(SourceValue v)
        {
            if (v == null)
            {
                // A cell with no source value at all is reported unchecked for want of sources.
                return Loc.F("src.unchecked", Loc.Get("src.why.nosources"));
            }
            switch (v.Note)
            {
                case "default":
                    return Loc.Get("src.default");
                case "whole":
                    return Loc.Get("src.whole");
                case "unchecked":
                    // An unchecked value without a reason is worded with the "packed" reason.
                    return Loc.F("src.unchecked", Loc.Get("src.why." + (v.Why ?? "packed")));
                case "absent":
                    return Loc.Get("preset.absent");
                default:
                    return "—";
            }
        }

        /// <summary>
        /// The text a calculated, ambiguous or source cell has in place of the usual report;
        /// null for the other cells.
        /// </summary>
        public string SpecialText(int rowPos, int colPos)
        {
            if (model == null || rowPos < 0 || colPos < 0 || rowPos >= RowOrder.Count || colPos >= ColOrder.Count)
            {
                return null;
            }
            int r = RowOrder[rowPos];
            int c = ColOrder[colPos];
            TableColumn col = model.Columns[c];
            if (col.IsCalc)
            {
                string why;
                // CalcValue also gives a reason for a missing value; "refuses" and "notrader" have
                // their own wording and any other reason reads as none.
                double? v = model.CalcValue(r, c, P, out why);
                string tip = Loc.Get("calc." + col.CalcId + ".tip");
                string said = v == null
                    ? Loc.Get(why == "refuses" ? "calc.refuses" : why == "notrader" ? "calc.notrader" : "calc.none")
                    : Num(v, null);
                return said + " · " + Loc.Get("calc.tag") + " · " + tip;
            }
            TableCell cell = model.Cell(r, c);
            // Only a missing cell can be ambiguous; a present one goes on to the source and plain
            // reports.
            if (cell == null && model.IsAmbiguous(r, c))
            {
                return Loc.Get("tbl.cell.ambiguous");
            }
            if (col.IsSource)
            {
                if (cell == null)
                {
                    return Loc.Get("tbl.cell.missing");
                }
                string literal = TableModel.LiteralOf(col, cell, P);
                var bits = new List<string> { literal != null ? Num(cell.Display(literal), cell) : SourceNote(cell.Src) };
                if (cell.Src != null && cell.Src.Note == "untouched")
                {
                    bits.Add(Loc.Get("src.untouched"));
                }
                else if (cell.Src != null && cell.Src.Note == "default")
                {
                    bits.Add(Loc.F("src.default.tip", cell.Src.Block ?? "?"));
                }
                // The source report ends with this project's own value for the cell and the
                // read-only note.
                double? mine = cell.Display(TableModel.Current(cell, P));
                bits.Add(Loc.F("src.mine", Num(mine, cell)));
                bits.Add(Loc.Get("tbl.cell.readonly"));
                return string.Join(" · ", bits.ToArray());
            }
            return null;
        }

        /// <summary>
        /// A short note under a header: a source that is missing or cannot be read, or a
        /// positional column.
        /// </summary>
        public string HeaderNote(int colPos)
        {
            TableColumn col = model.Columns[ColOrder[colPos]];
            // Notes about sources appear only once the sources have been read. A missing mod reads
            // as absent and an unreadable one as unchecked.
            if (col.IsSource && sources != null && col.Key.Source == "mod")
            {
                PakLeavesDetailed pak = sources.Pak(col.Key.SourceArg);
                if (pak == null)
                {
                    return Loc.Get("preset.absent");
                }
                if (!pak.Readable)
                {
                    return Loc.F("src.unchecked", Loc.Get("src.why.damaged"));
                }
            }
            else if (col.IsSource && sources != null && col.Key.Source == "studio" && sources.Studio(col.Key.SourceArg) == null)
            {
                return Loc.Get("preset.absent");
            }
            // A positional column gets its own note when no source note applies.
            return col.Positional ? Loc.Get("tbl.col.position") : null;
        }

        public string HeaderTip(int colPos)
        {
            TableColumn col = model.Columns[ColOrder[colPos]];
            var lines = new List<string> { col.Label(Lang) + (string.IsNullOrEmpty(col.Unit(Lang)) ? "" : ", " + col.Unit(Lang)) };
            // The key is shown in technical mode, and always for leaf columns.
            if (Ed.Main.Technical || col.Kind == "leaf")
            {
                lines.Add(col.Key.Format());
            }
            if (col.IsCalc)
            {
                lines.Add(Loc.Get("calc.tag") + ": " + Loc.Get("calc." + col.CalcId + ".tip"));
            }
            if (col.ReadOnly)
            {
                lines.Add(Loc.Get("tbl.cell.readonly"));
            }
            if (col.Positional)
            {
                lines.Add(Loc.Get("tbl.col.position.tip"));
            }
            // A nested column that is tagged gets the nested note instead of the experimental one.
            if (col.Nested && TableModel.ColumnTagged(Gi == null ? null : Gi.GateView, col.Key))
            {
                lines.Add(Loc.Get("tbl.col.nested.tip"));
            }
            else if (HeaderExperimentalCached(colPos))
            {
                lines.Add(Loc.Get("tbl.cell.experimental"));
            }
            else if (!col.ReadOnly)
            {
                // With no majority, the tip still counts the experimental cells, for example 3 of
                // 40 rows.
                int[] n = ExperimentalCells(colPos);
                if (n[0] > 0)
                {
                    lines.Add(Loc.F("tbl.col.expcount", Fmt.Grouped(n[0]), Fmt.CountOf(n[1], "ui.forms.rowgen")));
                }
            }
            if (col.Editable)
            {
                lines.Add(Loc.Get("tbl.col.clicktip"));
            }
            string note = HeaderNote(colPos);
            // The positional note is already a line above, so it is not repeated.
            if (note != null && note != Loc.Get("tbl.col.position"))
            {
                lines.Add(note);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// The width a column asks for: what it opens at, what a saved column set remembers,
        /// and what a resize changes.
        /// </summary>
        public int WidthOf(int colPos)
        {
            if (model == null || colPos < 0 || colPos >= ColOrder.Count)
            {
                // 96 is the width used when there is no column; MakePreset and Snapshot also treat
                // 96 as the width not worth saving.
                return 96;
            }
            return model.Columns[ColOrder[colPos]].Width;
        }

        public void SetWidth(int colPos, int w)
        {
            if (model == null || colPos < 0 || colPos >= ColOrder.Count)
            {
                return;
            }
            // Kept between 40 and 600, for example 700 becomes 600 and 20 becomes 40; stored by
            // key so rebuilds keep it.
            int n = Math.Max(40, Math.Min(600, w));
            TableColumn c = model.Columns[ColOrder[colPos]];
            c.Width = n;
            widths[c.Key.Format()] = n;
            colVersion++;
            Redraw();
        }

        /// <summary>
        /// The columns as the table has them right now, hidden ones left out.
        /// </summary>
        public List<ColumnKey> CurrentKeys()
        {
            var keys = new List<ColumnKey>();
            if (model == null)
            {
                return keys;
            }
            foreach (TableColumn c in model.Columns)
            {
                // In the column mode the game twins belong to the mode, not to the set, unless
                // the custom set itself names them.
                if (gameMode == "column" && c.IsGame && customKeys == null)
                {
                    continue;
                }
                // With a custom set, a game twin stays only when the set names its key itself.
                if (gameMode == "column" && c.IsGame && customKeys != null
                    && !customKeys.Exists(k => k.Equals(c.Key)))
                {
                    continue;
                }
                if (!hidden.Contains(c.Key.Format()))
                {
                    keys.Add(c.Key);
                }
            }
            return keys;
        }

        /// <summary>
        /// Takes a saved set's columns as this table's own, with their widths, for which rows
        /// the tab is showing (so the same set reads right for weapons, attachments or perks).
        /// </summary>
        public void UseColumns(List<ColumnKey> keys, Dictionary<string, int> w = null, string name = null)
        {
            // An empty list leaves the current columns as they are.
            if (keys == null || keys.Count == 0)
            {
                return;
            }
            customKeys = new List<ColumnKey>(keys);
            // Hidden columns belonged to the old set, so none stay hidden.
            hidden.Clear();
            if (w != null)
            {
                // New widths are merged in; widths of other columns stay for later use.
                foreach (KeyValuePair<string, int> kv in w)
                {
                    widths[kv.Key] = kv.Value;
                }
            }
            presetName = name;
            // Makes setId "custom" and adds the option when it is missing.
            EnsureCustomOption();
            Reload();
        }

        /// <summary>
        /// The custom set's picker label, with the set's name when it has one.
        /// </summary>
        private string CustomLabel()
        {
            // An active custom set uses its own name. Otherwise the name remembered for this kind
            // is used, and "custom" is shown without a name when there is none.
            string name = customKeys != null ? presetName : null;
            if (customKeys == null)
            {
                lastCustomName.TryGetValue(kind, out name);
            }
            return name == null ? Loc.Get("tbl.set.custom") : Loc.F("tbl.set.preset", name);
        }

        private void AddCustomOption()
        {
            // Added once only; the label is worked out each time it is shown.
            if (!SetOptions.Any(o => o.Id == "custom"))
            {
                SetOptions.Add(new TableOptionVm("custom", () => CustomLabel()));
                setPicker?.Add("custom", () => CustomLabel());
            }
        }

        private void EnsureCustomOption()
        {
            // Nothing is done without custom keys in force.
            if (customKeys == null)
            {
                return;
            }
            AddCustomOption();
            setId = "custom";
            setPicker?.SetQuiet("custom");
            Raise("SetOption");
        }

        /// <summary>
        /// Leaving the custom set: the keys and the hidden set go back to the row type's own.
        /// </summary>
        public void LeaveCustom()
        {
            // Widths stay in the widths dictionary, so a column keeps its width if it comes back.
            customKeys = null;
            presetName = null;
            hidden.Clear();
        }

        public void ApplyPreset(ColumnPreset p)
        {
            var w = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (PresetColumn c in p.Columns)
            {
                // Only columns that carry a width are added to the widths; the rest keep what they
                // had.
                if (c.Width != null) { w[c.Key.Format()] = c.Width.Value; }
            }
            // Only the first sort entry is used. A set without a sort leaves the current sort as
            // it is.
            if (p.Sort.Count > 0)
            {
                sortKey = p.Sort[0].Key.Format();
                sortDesc = p.Sort[0].Desc;
            }
            UseColumns(p.Keys, w, p.Name(Lang));
        }

        /// <summary>
        /// The current columns as a column set under one name, with the sort when it is on
        /// one of them.
        /// </summary>
        public ColumnPreset MakePreset(string name)
        {
            // The one name is stored for both languages.
            var p = new ColumnPreset { NameUk = name, NameEn = name, Rows = kind, Class = cls };
            foreach (ColumnKey k in CurrentKeys())
            {
                TableColumn c = ColumnByKey(k);
                // A width of 96 is stored as none, so the file holds only widths that were
                // changed.
                p.Columns.Add(new PresetColumn { Key = k, Width = c == null || c.Width == 96 ? (int?)null : c.Width });
            }
            ColumnKey sk;
            // The sort is saved only when it is on a column and that column is among the saved
            // ones; a sort by name is not kept.
            if (sortKey != null && sortKey != "name" && ColumnKey.TryParse(sortKey, out sk)
                && p.Columns.Exists(x => x.Key.Equals(sk)))
            {
                p.Sort.Add(new PresetSort { Key = sk, Desc = sortDesc });
            }
            return p;
        }

        public ICommand TakeCmd => new Cmd(() => Take(), () => CanTake);

        /// <summary>
        /// Whether the selection holds a source cell whose value can be taken over.
        /// </summary>
        public bool CanTake =>
            model != null && !ReadOnlyProject && SelectedPositions().Any(p => model.Columns[ColOrder[p.Col]].IsSource);

        /// <summary>
        /// Takes the selected source cells' values as this project's own.
        /// </summary>
        public void Take()
        {
            if (model == null)
            {
                return;
            }
            TablePlan plan = TableEdits.Take(model, P, SelectedCells(), Lang, Names);
            // Cells skipped for holding only a default are reported in a note.
            string skipped = plan.SkippedDefault > 0
                ? Loc.F("timp.skip.default", Fmt.Grouped(plan.SkippedDefault)) : null;
            if (plan.ApplyCount == 0 && plan.Errors.Count == 0)
            {
                SetStatus(Loc.Get("tbl.take.none") + (skipped != null ? " · " + skipped : ""), "info");
                return;
            }
            // The same thresholds as a paste: no errors, no inheriting records and at most fifty
            // changes apply at once; anything else opens the preview.
            if (plan.Errors.Count == 0 && !plan.HasInheritors && plan.ApplyCount <= 50)
            {
                Ed.ApplyTable(plan, null);
                if (skipped != null)
                {
                    SetStatus(skipped, "info");
                }
                return;
            }
            Ed.Main.Dialog = new ImportPreviewVm(Ed, plan, skipped);
        }

        public void TakeColumn(int colPos)
        {
            // Replaces the selection with the whole column before taking it.
            SelectColumn(colPos);
            Take();
        }

        // ----- Views

        public void RebuildViewMenu()
        {
            ViewEntries.Clear();
            // The menu is built in a fixed order: the default view, this kind's saved views, then
            // update, save, rename and delete.
            ViewEntries.Add(new MenuEntryVm
            {
                Header = Loc.Get("view.default"), Id = "ViewDefault", Chosen = viewId == null,
                Run = () => UseDefaultView()
            });
            foreach (TableView v in Views.For(kind))
            {
                TableView v0 = v;
                ViewEntries.Add(new MenuEntryVm
                {
                    Header = v0.Name + (v0.Class != null ? " · " + ClassLabel(v0.Class) : ""),
                    Id = "View_" + v0.Id, Chosen = viewId == v0.Id,
                    Run = () => UseView(v0, true)
                });
            }
            ViewEntries.Add(new MenuEntryVm { IsSeparator = true, Id = "ViewSep1" });
            TableView current = viewId == null ? null : Views.Get(viewId);
            if (current != null)
            {
                // Copied so the update entry keeps pointing at this view even if viewId changes
                // before it runs.
                string vid = viewId;
                ViewEntries.Add(new MenuEntryVm
                {
                    Header = Loc.F("view.update", current.Name), Id = "ViewUpdate",
                    Enabled = ViewModified, Can = () => ViewModified, Run = () => UpdateView(vid)
                });
            }
            ViewEntries.Add(new MenuEntryVm { Header = Loc.Get("view.save"), Id = "ViewSave", Run = () => AskViewName(null) });
            ViewEntries.Add(new MenuEntryVm
            {
                Header = Loc.Get("view.rename"), Id = "ViewRename", Enabled = viewId != null,
                Run = () => AskViewName(viewId)
            });
            ViewEntries.Add(new MenuEntryVm { IsSeparator = true, Id = "ViewSep2" });
            ViewEntries.Add(new MenuEntryVm
            {
                Header = Loc.Get("view.delete"), Id = "ViewDelete", Danger = true, Enabled = viewId != null,
                Run = () => DeleteView(viewId)
            });
            RaiseMany("ViewLabel", "ViewAutomation");
        }

        public string ViewLabel
        {
            get
            {
                TableView v = viewId == null ? null : Views.Get(viewId);
                // A bullet marks a page that has moved away from its view.
                return Loc.Get("view.menu") + ": " + (v == null ? Loc.Get("view.default") : v.Name)
                    + (ViewModified ? " •" : "");
            }
        }

        /// <summary>
        /// Whether the page no longer reads as the view it was opened from.
        /// </summary>
        public bool ViewModified
        {
            get
            {
                TableView v = viewId == null ? null : Views.Get(viewId);
                // Compares a fresh snapshot with the stored view; false while loading, with no
                // model, or on the default view.
                return v != null && model != null && !loading && !ViewStore.SameState(v, Snapshot(v.Name));
            }
        }

        public void UpdateView(string id)
        {
            TableView v = id == null ? null : Views.Get(id);
            if (v == null)
            {
                return;
            }
            TableView now = Snapshot(v.Name);
            // The store reports whether it updated anything; only then are the views saved and the
            // menu rebuilt.
            if (Views.Update(id, now))
            {
                SaveViews();
                RebuildViewMenu();
                Log.Info("table view updated: " + id);
                Ed.Main.Toast("done", "view.updated", new object[] { v.Name }, null, null, "tableviews");
            }
        }

        public string ViewAutomation => ViewLabel;

        private void AskViewName(string id)
        {
            TableView v = id == null ? null : Views.Get(id);
            // A new view is offered the row type and class as its name; a rename starts from the
            // current name.
            Ed.Main.Dialog = new TableNameVm(Ed.Main, id == null ? "view.save.title" : "view.rename.title", "view.save.sub",
                v != null ? v.Name : Loc.Get("tbl.kind." + kind) + (cls != null ? " · " + ClassLabel(cls) : ""),
                "TableViewName", n =>
                {
                    if (id == null)
                    {
                        SaveView(n);
                    }
                    else
                    {
                        RenameView(id, n);
                    }
                }, null);
        }

        /// <summary>
        /// Everything the user set up about this page exactly as it reads and behaves now:
        /// which columns and in what order, where the sort sits, where the filters sit. Named
        /// by the caller, and saved only when the caller saves it.
        /// </summary>
        public TableView Snapshot(string name)
        {
            // Game mode and the regular switch are kept along with rows and class, so the view
            // brings back the same rows.
            var v = new TableView { Name = name, Rows = kind, Class = cls, Regular = regular, Game = gameMode };
            foreach (ColumnKey k in CurrentKeys())
            {
                TableColumn c = ColumnByKey(k);
                v.Columns.Add(new PresetColumn { Key = k, Width = c == null || c.Width == 96 ? (int?)null : c.Width });
            }
            ColumnKey sortk;
            // A sort by name is not stored.
            if (sortKey != null && sortKey != "name" && ColumnKey.TryParse(sortKey, out sortk))
            {
                v.Sort.Add(new PresetSort { Key = sortk, Desc = sortDesc });
            }
            // The filter is copied through JSON, so later changes to the live filter do not alter
            // the view.
            v.Filter = TableFilter.FromJson(filter.ToJson());
            return v;
        }

        /// <summary>
        /// Saves the current page as a named view, up to two hundred of them, and makes it the
        /// one this row set opens with.
        /// </summary>
        public TableView SaveView(string name)
        {
            // A blank name saves nothing and returns null.
            string n = (name ?? "").Trim();
            if (n.Length == 0)
            {
                return null;
            }
            // No more than two hundred views are kept; past that a caution toast shows and nothing
            // is saved.
            if (Views.Views.Count >= 200)
            {
                Ed.Main.Toast("caution", "view.toomany", new object[] { 200 }, null, null, "tableviews");
                return null;
            }
            // Names are cut to eighty characters.
            TableView v = Snapshot(n.Length > 80 ? n.Substring(0, 80) : n);
            Views.Add(v);
            viewId = v.Id;
            // Remembered for this row set, so coming back to it opens this view.
            Views.Last[Set.Id] = v.Id;
            SaveViews();
            Log.Info("table view saved: " + v.Id + " (" + v.Columns.Count + " column(s))");
            Ed.Main.Toast("done", "view.saved", new object[] { v.Name }, null, null, "tableviews");
            RebuildViewMenu();
            return v;
        }

        public void RenameView(string id, string name)
        {
            if (Views.Rename(id, name))
            {
                SaveViews();
                RebuildViewMenu();
            }
        }

        public void DeleteView(string id)
        {
            TableView v = id == null ? null : Views.Get(id);
            if (v == null)
            {
                return;
            }
            // The removed view's position is kept, so restoring puts it back where it was.
            int at = Views.Remove(id);
            if (viewId == id)
            {
                viewId = null;
            }
            SaveViews();
            RebuildViewMenu();
            Log.Info("table view deleted: " + id);
            // No confirmation: the toast offers the view back for a while.
            ToastVm t = Ed.Main.Toast("info", "view.deleted", new object[] { v.Name }, "view.restore",
                () =>
                {
                    Views.Restore(v, at);
                    SaveViews();
                    RebuildViewMenu();
                }, "tableviews");
            // The undo toast stays for ten seconds.
            if (t != null) { t.Seconds = 10; }
        }

        private void SaveViews()
        {
            // A failed save is logged and shown; the views in memory stay as they are.
            try { Views.Save(); }
            catch (Exception ex)
            {
                Log.Warn("table views not saved: " + ex.Message);
                Ed.Main.ShowError(ex);
            }
        }

        /// <summary>
        /// Class, the regular switch and the game mode stay as they are; set, filter, sort and
        /// custom columns go back to their defaults.
        /// </summary>
        public void UseDefaultView()
        {
            viewId = null;
            LeaveCustom();
            filter = new TableFilter();
            SyncFilterUi();
            sortKey = null;
            setId = "main";
            setPicker?.SetQuiet("main");
            // "default" is remembered, so RestoreLastView returns false for this row set until
            // another view is chosen.
            Views.Last[Set.Id] = "default";
            SaveViews();
            RebuildViewMenu();
            Raise("SetOption");
            Reload();
        }

        /// <summary>
        /// Applies a view: which table it is (its row type), its main group, its rows, its
        /// columns in their own order and widths, its sort and its filter.
        /// </summary>
        public void UseView(TableView v, bool remember)
        {
            if (v == null)
            {
                return;
            }
            // The kind is switched without the Kind setter, so nothing is remembered or reset on
            // the way, and only the options and pickers are rebuilt.
            if (v.Rows != kind)
            {
                kind = v.Rows;
                KindPicker.SetQuiet(kind);
                FillOptions();
                foreach (ChoiceVm k in Kinds) { k.RaiseAll(); }
            }
            // A class the current row type does not offer becomes every class.
            cls = v.Class != null && ClassOptions.Any(o => o.Id == v.Class) ? v.Class : null;
            classPicker?.SetQuiet(cls ?? "");
            regular = v.Regular;
            gameMode = v.Game;
            foreach (ChoiceVm m in GameModes) { m.RaiseAll(); }

            // Copied through JSON, so changes to the page's filter do not write back into the
            // stored view.
            filter = TableFilter.FromJson(v.Filter.ToJson());
            SyncFilterUi();

            viewId = v.Id;
            if (v.Sort.Count > 0)
            {
                sortKey = v.Sort[0].Key.Format();
                sortDesc = v.Sort[0].Desc;
            }
            else
            {
                sortKey = null;
            }
            // The view's columns become the custom set; a view with no columns leaves the set's
            // own columns.
            customKeys = v.Columns.Count > 0 ? v.Columns.Select(c => c.Key).ToList() : null;
            hidden.Clear();
            foreach (PresetColumn c in v.Columns)
            {
                if (c.Width != null) { widths[c.Key.Format()] = c.Width.Value; }
            }
            presetName = v.Name;
            EnsureCustomOption();
            // Restoring on arrival passes false, so reopening a view does not count as choosing it
            // again.
            if (remember)
            {
                Views.Last[Set.Id] = v.Id;
                SaveViews();
            }
            RebuildViewMenu();
            RaiseMany("Kind", "Title", "ClassOption", "Regular", "Search");
            // The view is applied as a whole and then built once.
            Reload();
        }

        private void SyncFilterUi()
        {
            // Raised after the filter object changes, so every filter control reads the new one.
            foreach (ChoiceVm c in LayerChoices) { c.RaiseAll(); }
            SyncChips();
            RaiseMany("Search", "Layer", "ChangedOnly");
        }

        /// <summary>
        /// The view remembered for the current row set (a weapons view must not open the
        /// attachments sheet): returns false on a first visit with nothing kept.
        /// </summary>
        public bool RestoreLastView()
        {
            string id;
            // No entry, or "default", means the page opens as it is.
            if (!Views.Last.TryGetValue(Set.Id, out id) || id == null || id == "default")
            {
                return false;
            }
            TableView v = Views.Get(id);
            // A remembered view for a different row type is not applied, so a weapons view never
            // opens over attachments.
            if (v == null || v.Rows != kind)
            {
                return false;
            }
            UseView(v, false);
            return true;
        }

        public void OpenPresetFile(string path)
        {
            Ed.Main.OpenPresetFile(path);
        }

        /// <summary>
        /// One entry of the actions menu.
        /// </summary>
        private void Act(string key, string gesture, string glyph, string id, Action run, Func<bool> can)
        {
            // Each entry checks its Can predicate when asked, not when built, so the menu follows
            // the table's state.
            ActionEntries.Add(new MenuEntryVm
            {
                Header = Loc.Get(key), Gesture = gesture, GlyphKey = glyph, Id = id,
                Run = run, Can = can
            });
        }

        public void BuildActions()
        {
            // Cleared and rebuilt as a whole, which Relocalize relies on to reword every entry.
            ActionEntries.Clear();
            Act("tbl.bulk", "Ctrl+E", "I.Edit", "TableActBulk", () => OpenBulk(), () => CanBulk && Ed.Main.Dialog == null);
            Act("tbl.columns", null, "I.Table", "TableActColumns", () => OpenColumns(),
                () => model != null && !loading && Ed.Main.Dialog == null);
            Act("tbl.goto", "Ctrl+G", "I.Search", "TableActGoTo", () => OpenGoToColumn(),
                () => model != null && Ed.Main.Dialog == null);
            Act("view.save", null, null, "TableActSaveView", () => AskViewName(null),
                () => model != null && Ed.Main.Dialog == null);
            ActionEntries.Add(new MenuEntryVm { IsSeparator = true, Id = "TableActSep1" });
            Act("tbl.import", "Ctrl+O", "I.Import", "TableActImport", () => Ed.PickTableImport(),
                () => Ed.Main.Dialog == null);
            Act("tbl.export", "Ctrl+Shift+S", "I.Export", "TableActExport", () => OpenExport(),
                () => model != null && !loading && Ed.Main.Dialog == null);
            Act("tbl.quickimport.short", null, "I.Import", "TableActQuickImport",
                () => Ed.ImportFile(Ed.LastTableExport),
                () => HasQuickImport && Ed.Main.Dialog == null);
            Act("tbl.menu.copyhead", "Ctrl+Alt+C", "I.Copy", "TableActCopyHead", () => Copy(true),
                () => model != null);
            ActionEntries.Add(new MenuEntryVm { IsSeparator = true, Id = "TableActSep2" });
            Act("tbl.legend", null, "I.Info", "TableActLegend", () => OpenLegend(), () => Ed.Main.Dialog == null);
        }

        public void OpenExport()
        {
            // Unavailable while loading, with no model, or while another dialog is open.
            if (model == null || loading || Ed.Main.Dialog != null)
            {
                return;
            }
            Ed.Main.Dialog = new ExportSheetVm(this);
        }

        public ICommand LegendCmd
        {
            get
            {
                return new Cmd(() => OpenLegend(), () => Ed.Main.Dialog == null);
            }
        }

        public void OpenLegend()
        {
            Ed.Main.Dialog = new TableLegendVm(Ed.Main, this);
        }

        /// <summary>
        /// The bar's quick re-import and its explorer, for the exports this window has made.
        /// </summary>
        public bool HasQuickImport =>
            Ed.LastTableExport != null && File.Exists(Ed.LastTableExport);

        public string QuickImportText => Ed.LastTableExport == null ? null
            : Loc.F("tbl.quickimport", Path.GetFileName(Ed.LastTableExport));

        public ICommand QuickImportCmd =>
            new Cmd(() => Ed.ImportFile(Ed.LastTableExport), () => HasQuickImport && Ed.Main.Dialog == null);

        public ICommand QuickExplorerCmd =>
            new Cmd(() => ZoneModStudio.App.Ui.Native.ShowInExplorer(Ed.LastTableExport), () => HasQuickImport);

        /// <summary>
        /// Tells the open tables a file was written, so their quick-action controls appear
        /// without opening each one's sheet first.
        /// </summary>
        public void ExportChanged()
        {
            // Raised for each open table when an export is written, so the quick import appears
            // without a rebuild.
            RaiseMany("HasQuickImport", "QuickImportText");
        }

        // ----- What was taken, and where it goes next

        /// <summary>
        /// What was copied last, so a paste can tell text from this table from text from
        /// outside.
        /// </summary>
        public static string LastCopied;

        /// <summary>
        /// The search box is to take the keyboard.
        /// </summary>
        public event Action FocusSearch;

        /// <summary>
        /// The keyboard goes back to the grid.
        /// </summary>
        public event Action FocusGrid;

        /// <summary>
        /// The window listens for these and moves the keyboard.
        /// </summary>
        public void RequestSearchFocus() { FocusSearch?.Invoke(); }
        public void RequestGridFocus() { FocusGrid?.Invoke(); }
    }
}
