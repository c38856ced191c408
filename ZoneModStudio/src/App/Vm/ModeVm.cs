namespace ZoneModStudio.App.Vm;

using Ui;
using Ui = ZoneModStudio.App.Ui;   // Ui.Loc and Ui.Native name the namespace, not the class Ui.Ui

/// <summary>One line of the legend.</summary>
public sealed class LegendLineVm
{
    public string Mark { get; set; }
    public string GlyphKey { get; set; }
    public string Text { get; set; }
    public string Tone { get; set; }

    /// <summary>
    /// TryFindResource gives null for an unknown key, so a missing icon draws nothing instead of
    /// throwing.
    /// </summary>
    public System.Windows.Media.Geometry Glyph => GlyphKey == null || System.Windows.Application.Current == null ? null
        : System.Windows.Application.Current.TryFindResource(GlyphKey) as System.Windows.Media.Geometry;

    /// <summary>
    /// Exactly one of the two shows: a line with a GlyphKey hides its Mark even if one is set.
    /// </summary>
    public bool HasGlyph => GlyphKey != null;
    public bool HasMark => GlyphKey == null;
}

/// <summary>The table's legend, opened from a ⓘ.</summary>
public sealed class TableLegendVm : Bindable, IRelocalize, IFocusFirst
{
    private readonly MainVm main;
    private readonly TableVm table;

    public System.Collections.ObjectModel.ObservableCollection<LegendLineVm> Lines { get; } = new();

    public TableLegendVm(MainVm m, TableVm t) { main = m; table = t; Build(); }

    private void Build()
    {
        // Cleared first so a Relocalize rebuilds the lines instead of appending duplicates. The
        // order of the adds is the order on screen.
        Lines.Clear();
        Lines.Add(new LegendLineVm { Mark = "▌", Tone = "gold", Text = Ui.Loc.Get("tbl.legend.changed") });
        Lines.Add(new LegendLineVm { Mark = "●", Tone = "gold", Text = Ui.Loc.Get("tbl.legend.rowdot") });
        Lines.Add(new LegendLineVm { Mark = "○", Tone = "gold", Text = Ui.Loc.Get("tbl.legend.off") });
        Lines.Add(new LegendLineVm { GlyphKey = "I.Link", Tone = "muted", Text = Ui.Loc.Get("tbl.legend.shared") });
        Lines.Add(new LegendLineVm { GlyphKey = "I.Lock", Tone = "muted", Text = Ui.Loc.Get("tbl.legend.locked") });
        Lines.Add(new LegendLineVm { Mark = "!", Tone = "caution", Text = Ui.Loc.Get("tbl.legend.unusual") });
        Lines.Add(new LegendLineVm { GlyphKey = "I.Flask", Tone = "info", Text = Ui.Loc.Get("tbl.legend.flask") });
        Lines.Add(new LegendLineVm { GlyphKey = "I.Info", Tone = "info", Text = Ui.Loc.Get("tbl.legend.calc") });
        Lines.Add(new LegendLineVm { Mark = "—", Tone = "muted", Text = Ui.Loc.Get("tbl.legend.missing") });
        Lines.Add(new LegendLineVm { Mark = "3,3 →", Tone = "muted", Text = Ui.Loc.Get("tbl.legend.game") });
        Lines.Add(new LegendLineVm { Mark = "↑ ↓", Tone = "gold", Text = Ui.Loc.Get("tbl.legend.sort") });
        Lines.Add(new LegendLineVm { GlyphKey = "I.Edit", Tone = "gold", Text = Ui.Loc.Get("tbl.legend.edit") });
        Lines.Add(new LegendLineVm { Mark = "▭", Tone = "bad", Text = Ui.Loc.Get("tbl.legend.error") });
    }

    public string Title => Ui.Loc.Get("tbl.legend");

    public System.Windows.Input.ICommand CloseCmd => new Cmd(() =>
    {
        // The dialog is closed before focus goes back to the grid. A null table just skips the
        // focus.
        main.Dialog = null;
        table?.RequestGridFocus();
    });

    // IFocusFirst — what the dialog reclaims the keyboard for when it opens.
    public string FocusId => "LegendClose";

    /// <summary>
    /// Declared with new, so it hides the base member. A call through a Bindable-typed reference
    /// runs the base version.
    /// </summary>
    public new void Relocalize()
    {
        Build();
        RaiseAll();
    }
}

/// <summary>The "go to column" search — a modal find-as-you-type over the columns.</summary>
public sealed class GoToColumnVm : Bindable, IRelocalize, IFocusFirst
{
    /// <summary>
    /// Starts empty so the first Filter lists every column.
    /// </summary>
    private string query = "";

    public System.Collections.ObjectModel.ObservableCollection<GoToLineVm> Lines { get; } = new();

    public GoToColumnVm(TableVm table)
    {
        // Must be set before Filter, which reads it.
        t = table;
        Filter();
    }

    public string Title => Ui.Loc.Get("tbl.goto");

    public string Query
    {
        get => query;
        // Null becomes "", so Filter's Trim never meets null. Filter runs only when the text
        // actually changed.
        set { if (Set(ref query, value ?? "")) Filter(); }
    }

    private readonly TableVm t;

    /// <summary>The columns matching the query, in the table's current order — as rows.</summary>
    private void Filter()
    {
        // Query and haystack go through the same Normalize, so an ordinal search compares like
        // with like.
        var q = Core.Index.GameIndex.Normalize(query.Trim());
        var found = new System.Collections.Generic.List<GoToLineVm>();
        for (var pos = 0; pos < t.ColOrder.Count; pos++)
        {
            var col = t.Model.Columns[t.ColOrder[pos]];
            t.HeaderDraw(pos);
            // Found by its name in either language, or by its raw key.
            var title = col.Label(Loc.I.Lang);
            // The second label is English when the interface is Ukrainian, and Ukrainian for any
            // other language.
            var hay = Core.Index.GameIndex.Normalize(title + " " + col.Label(Loc.I.Lang == "uk" ? "en" : "uk") + " " + col.Key.Format());
            // An empty query matches every column.
            if (q.Length > 0 && hay.IndexOf(q, System.StringComparison.Ordinal) < 0) continue;
            // A copy per iteration. A lambda capturing pos itself would share the loop variable
            // and see its final value.
            var i = pos;
            var unit = col.Unit(Loc.I.Lang);
            found.Add(new GoToLineVm
            {
                Title = title,
                Sub = string.IsNullOrEmpty(unit) ? null : unit,
                Pick = () => Go(i)
            });
            // At most 400 rows; further matching columns are not listed.
            if (found.Count >= 400) break;
        }

        Lines.Clear();
        foreach (var l in found) Lines.Add(l);
        // HasNone follows Lines.Count and is raised nowhere else.
        RaiseMany(nameof(HasNone));
    }

    public bool HasNone => Lines.Count == 0;

    public void Go(int colPos)
    {
        // The dialog is closed before moving, so the grid is in front when it scrolls.
        t.Ed.Main.Dialog = null;
        t.GoToColumn(colPos);
    }

    /// <summary>
    /// Enter picks the top match. It is disabled when nothing matches.
    /// </summary>
    public System.Windows.Input.ICommand FirstCmd => new Cmd(
        () => { if (Lines.Count > 0) Lines[0].Pick(); },
        () => Lines.Count > 0);

    public System.Windows.Input.ICommand CloseCmd => new Cmd(() =>
    {
        t.Ed.Main.Dialog = null;
        t.RequestGridFocus();
    });

    // IFocusFirst — the keyboard goes to the search box when the dialog opens.
    public string FocusId => "GoToSearch";

    public new void Relocalize()
    {
        Filter();   // the rows' titles re-read in the new language
        RaiseAll();
    }
}

/// <summary>One match in the go-to-column list.</summary>
public sealed class GoToLineVm
{
    public System.Action Pick;
    public string Title { get; set; }
    public string Sub { get; set; }

    public System.Windows.Input.ICommand PickCmd => new Cmd(() => Pick?.Invoke());

    /// <summary>What a screen reader announces for the row: its title, then its unit, if it has one.</summary>
    public string Automation => Title + (string.IsNullOrEmpty(Sub) ? "" : " · " + Sub);
}
