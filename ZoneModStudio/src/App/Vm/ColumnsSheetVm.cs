using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm;

/// <summary>The column chooser: every column a kind of row offers, grouped and searchable, and the columns
/// the table uses, in order (drag to reorder, the check to remove). The list starts as the table's current
/// columns.</summary>
public sealed class ColumnsSheetVm : Bindable, IRelocalize, IFocusFirst
{
    private readonly TableVm t;
    private readonly string kind;
    private readonly List<ColumnKey> chosen;
    private readonly Dictionary<string, TableColumn> columns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> open = new(StringComparer.Ordinal);
    private bool inAll;
    private List<ColLineVm> all = new();
    private string query = "";
    private string status;
    private int total, rowCount;
    private bool loading = true;
    private string savedName;
    /// <summary>The line a shift-click range starts from.</summary>
    public ColLineVm Anchor;

    public ColumnsSheetVm(TableVm table)
    {
        t = table; kind = table.Kind; chosen = table.CurrentKeys();
        foreach (var c in table.Model.Columns) columns[c.Key.Format()] = c;
        // Only the main group starts open; the others stay collapsed until toggled or searched.
        open["main"] = true; RebuildChosen(); Load();
    }

    public TableVm Table => t;
    public ObservableCollection<ColLineVm> Lines { get; } = new();
    public ObservableCollection<ChosenColVm> Chosen { get; } = new();
    public string FocusId => "ColsSearch";
    public string Title => Loc.F("cols.title", Loc.Get("tbl.kind." + kind));
    public bool Loading => loading;
    public string Status => status;
    public bool HasStatus => !string.IsNullOrEmpty(status);
    /// <summary>Say what just happened, in the sheet's own status line.</summary>
    private void Say(string text) { status = text; RaiseMany(nameof(Status), nameof(HasStatus)); }

    public string Query { get => query; set { if (Set(ref query, value ?? "")) Filter(); } }
    /// <summary>With All on, the file's columns are offered only where every row has them.</summary>
    public bool InAll { get => inAll; set { if (Set(ref inAll, value)) Filter(); } }
    /// <summary>
    /// The total never drops below the chosen count, since chosen may hold keys the list doesn't
    /// offer, such as source twins. Example: 40 offered and 45 chosen reads 45 of 45.
    /// </summary>
    public string CountText => Loc.F("cols.count", Fmt.Grouped(chosen.Count), Fmt.Grouped(Math.Max(total, chosen.Count)));
    public int ChosenCount => chosen.Count;
    public List<ColumnKey> ChosenKeys => new(chosen);
    public bool IsOpen(string g) => g != null && open.TryGetValue(g, out var o) && o;
    public bool Has(ColumnKey k) => chosen.Exists(x => x.Equals(k));
    /// <summary>Whether a chosen column is the table's own and not a computed one.</summary>
    public bool HasEditableChosen => chosen.Exists(k => k.IsMine && k.Kind != "c");
    public int IndexOf(ChosenColVm c) => Chosen.IndexOf(c);

    /// <summary>What a chosen column is called: the known column's label, else the key as written.</summary>
    private string LabelOf(ColumnKey k)
    {
        if (!columns.TryGetValue(k.Format(), out var c))
        {
            c = TableModel.FromKey(k, t.LoadedSources);
            // A column made from a key is cached, so later rebuilds don't make it again.
            if (c != null) columns[k.Format()] = c;
        }
        return c != null ? c.Label(Loc.I.Lang) : k.Format();
    }

    private async void Load()
    {
        var gi = t.Gi;
        var rows = t.Model.Rows;
        rowCount = rows.Count;
        var src = await t.SourcesAsync();
        List<LeafInfo> leaves;
        try
        { leaves = await Task.Run(() => LeafPaths.Collect(gi, rows, kind, null, new TreeCache(gi), false)); }
        catch (Exception e) { Log.Warn("column chooser: leaves not collected: " + e.Message); leaves = new(); }
        leavesFound = leaves;
        sourcesFound = src == null ? new() : src.Options();
        BuildLines();
        // Loading stays true until the lines exist, which keeps Done disabled and the found count
        // at zero.
        loading = false;
        // The list is rebuilt after BuildLines, because BuildLines fills the known columns and
        // labels can now be found for keys that first showed as raw keys.
        RebuildChosen();
        Filter();
        RaiseMany(nameof(Loading), nameof(CountText));
        Log.Info($"column chooser: {total} column(s) offered for {kind} ({leaves.Count(l => l.Nested)} nested or array)");
    }

    private List<LeafInfo> leavesFound = new();
    private List<SourceOption> sourcesFound = new();

    private void BuildLines()
    {
        var gi = t.Gi; var lang = Loc.I.Lang;
        var leaves = leavesFound;
        var list = new List<ColLineVm>();

        /* Studio's own columns: what this kind uses, described by the model */
        var main = TableModel.MainColumns(kind);
        Header(list, "main", Loc.Get("tbl.set.main"), main.Count);
        foreach (var c in main)
        {
            columns[c.Key.Format()] = c;
            list.Add(new ColLineVm(this) { Group = "main", Key = c.Key, Title = c.Label(lang), Sub = c.Unit(lang),
                Search = GameIndex.Normalize(c.Label("uk") + " " + c.Label("en") + " " + c.Key.Format()) });
        }

        /*
         * The columns the rows really use, grouped by their role.
         */
        foreach (var g in leaves.GroupBy(l => l.Role))
        {
            var group = g.ToList();
            var id = "role:" + g.Key;
            Header(list, id, TableModel.RoleLabel(g.Key, lang), group.Count);
            var tagged = false;
            foreach (var leaf in group)
            {
                var col = TableModel.LeafColumn(leaf.Key, leaf.ValueKind);
                columns[col.Key.Format()] = col;
                var flask = TableModel.ColumnTagged(gi.GateView, leaf.Key);
                tagged |= flask;
                var where = LeafPaths.Label(leaf.Key.Path, lang);
                list.Add(new ColLineVm(this) { Group = id, Key = leaf.Key, Title = where,
                    Sub = Loc.F("cols.rows", Fmt.Grouped(leaf.Rows), Fmt.Grouped(rowCount))
                          + (leaf.Positional ? " · " + Loc.Get("tbl.col.position") : ""),
                    Flask = flask,
                    Search = GameIndex.Normalize(col.Label("uk") + " " + col.Label("en") + " " + leaf.Key.Format()),
                    Count = leaf.Rows });
            }
        }

        /* The computed columns this kind offers next to its own. */
        var calcs = TableCalc.For(kind);
        if (calcs.Count > 0)
        {
            Header(list, "calc", Loc.Get("cols.calc"), calcs.Count);
            foreach (var name in calcs)
            {
                var col = TableCalc.Column(name);
                columns[col.Key.Format()] = col;
                list.Add(new ColLineVm(this) { Group = "calc", Key = col.Key,
                    Title = col.Label(lang),
                    Sub = Loc.Get("calc.tag"),
                    Search = GameIndex.Normalize(col.Label("uk") + " " + col.Label("en") + " " + col.Key.Format()) });
            }
        }

        /*
         * Where a column's values come from: the game, and each source on its own.
         */
        var sources = sourcesFound;
        // The extra one is the game line added below, ahead of the sources.
        Header(list, "sources", Loc.Get("cols.sources"), sources.Count + 1);
        list.Add(new ColLineVm(this) { Group = "sources", IsSource = true, SourceKind = "game",
            Title = Loc.Get("tbl.game"), Sub = Loc.Get("cols.sources.all"),
            Search = GameIndex.Normalize(Loc.Get("tbl.game")) });
        foreach (var s in sources)
        {
            var where = s.Source == "mod" ? Loc.F("cols.source.mod", s.Arg) : Loc.Get("cols.source.studio");
            if (!s.Readable) where += " · " + Loc.F("src.unchecked", Loc.Get("src.why." + (s.Why ?? "damaged")));
            list.Add(new ColLineVm(this) { Group = "sources", IsSource = true, SourceKind = s.Source,
                SourceArg = s.Arg, Title = s.Title, Sub = where,
                Search = GameIndex.Normalize(s.Title + " " + s.Arg) });
        }

        all = list;
        // Headers and source lines carry no key and are not columns, so they are left out of the
        // total.
        total = list.Count(l => l.Key != null);
    }

    private void Header(List<ColLineVm> lines, string id, string title, int n) => lines.Add(new ColLineVm(this)
    { IsHeader = true, Group = id, Title = title, Sub = Fmt.Grouped(n) });

    public void ToggleGroup(string g) { open[g] = !IsOpen(g); Filter(); }

    private void Filter()
    {
        var q = GameIndex.Normalize(query.Trim());
        Lines.Clear();
        foreach (var l in all)
        {
            // Headers are always listed, even when none of their lines match, so a group can still
            // be opened.
            if (l.IsHeader)
            {
                Lines.Add(l);
                l.Refresh();
                continue;
            }
            if (q.Length > 0 && (l.Search == null || l.Search.IndexOf(q, StringComparison.Ordinal) < 0)) continue;
            // Main and computed columns always pass the All filter; only the file's columns must
            // be present in every row. Source lines have no key and also pass.
            if (inAll && l.Key != null && l.Group != "main" && l.Group != "calc" && !(l.Count >= rowCount)) continue;
            // A search shows matches from collapsed groups too; groups only hide their lines when
            // nothing is typed.
            if (q.Length == 0 && !IsOpen(l.Group)) continue;
            Lines.Add(l);
            l.Refresh();
        }
        RaiseMany(nameof(FoundCount), nameof(AddFoundText));
        // Commands depend on the found count, so their enabled state is checked again.
        Cmd.Requery();
    }

    /// <summary>Tick a range of rows on the file-column list to <paramref name="on"/>, from the row the
    /// last toggle ended on (shift-click). Only rows already on screen, in their current order;
    /// returns false when there is nothing to range from, so the caller can fall back to a plain toggle.</summary>
    public bool ToggleRange(ColLineVm to, bool on)
    {
        // Both ends must be on screen, because the range is taken from the visible order, not from
        // all lines.
        if (Anchor == null || !Lines.Contains(Anchor) || !Lines.Contains(to)) return false;
        int i = Lines.IndexOf(Anchor), j = Lines.IndexOf(to);
        int lo = Math.Min(i, j), hi = Math.Max(i, j);
        var keys = new List<ColumnKey>();
        for (int k = lo; k <= hi; k++)
            if (Lines[k].IsItem && Lines[k].Key != null) keys.Add(Lines[k].Key);
        SetMany(keys, on);
        // The next shift-click ranges from here.
        Anchor = to;
        return true;
    }

    /// <summary>The columns the search matches (every one, with nothing typed), within All only those
    /// every row has. Shared by the count and by <see cref="AddFoundCmd"/>; loading is answered by the
    /// callers.</summary>
    private List<ColLineVm> Found()
    {
        var q = GameIndex.Normalize(query.Trim());
        return all.Where(l => l.IsItem && l.Key != null
            && (q.Length == 0
                || l.Search != null && l.Search.IndexOf(q, StringComparison.Ordinal) >= 0)
            && (!inAll || l.Group == "main" || l.Group == "calc" || !(l.Count < rowCount))).ToList();
    }

    /// <summary>What the button adds right now: the matching columns, minus the ones already in the table.</summary>
    public int FoundCount => loading ? 0 : Found().Count(l => !Has(l.Key));
    public string AddFoundText => Loc.F("cols.addfound", Fmt.Grouped(FoundCount));
    /// <summary>
    /// Found may include columns already chosen; SetMany leaves those as they are.
    /// </summary>
    public ICommand AddFoundCmd => new Cmd(() => SetMany(Found().Select(l => l.Key).ToList(), true),
        () => !loading && FoundCount > 0);
    public ICommand RemoveAllCmd => new Cmd(() =>
    {
        chosen.Clear();
        Say(Loc.Get("cols.cleared"));
        RebuildChosen(); RefreshLines();
    }, () => chosen.Count > 0);
    /// <summary>A group has columns left to add; a header offers +Add all only then.</summary>
    public bool GroupHasItems(string g) => all.Any(l => l.Group == g && l.IsItem && l.Key != null && !Has(l.Key));
    public void AddGroup(string g) => SetMany(all.Where(l => l.Group == g && l.IsItem && l.Key != null)
        .Select(l => l.Key).ToList(), true);

    /// <summary>Add or remove a set of columns at once, with one line saying how many. The last column can
    /// not go (a table with none is no table); the cap is 512 across the whole table.</summary>
    public void SetMany(List<ColumnKey> keys, bool on)
    {
        int did = 0, skipped = 0, cut = 0;
        foreach (var k in keys)
        {
            var i = chosen.FindIndex(x => x.Equals(k));
            if (on && i < 0)
            {
                // Keys over the cap are counted rather than added, so the message can say how many
                // were cut.
                if (chosen.Count >= 512) { cut++; continue; }
                chosen.Add(k); did++;
            }
            else if (!on && i >= 0 && chosen.Count > 1) { chosen.RemoveAt(i); skipped++; }
        }
        var msg = on ? Loc.F("cols.added", Fmt.CountOf(did, "ui.forms.column"))
                     : Loc.F("cols.removed", Fmt.CountOf(skipped, "ui.forms.column"));
        if (cut > 0) msg += " · " + Loc.F("cols.max.cut", 512, Fmt.Grouped(cut));
        Say(msg);
        Log.Info($"column chooser: {(on ? did + " added" : skipped + " removed")}" + (cut > 0 ? $", {cut} over the limit" : ""));
        RebuildChosen(); RefreshLines();
    }

    /// <summary>Move a column to this place in the order (dragging in the chosen list).</summary>
    public void MoveTo(ColumnKey key, int index)
    {
        var a = chosen.FindIndex(x => x.Equals(key));
        if (a < 0) return;
        var k = chosen[a];
        chosen.RemoveAt(a);
        // Removing the column first shifts every later position down by one, so a target past the
        // old place is stepped back. Example: [A,B,C,D], moving A to 3 (before D) leaves [B,C,D],
        // inserts at 2 and gives [B,C,A,D]. The result is clamped to 0..Count.
        index = Math.Max(0, Math.Min(chosen.Count, index > a ? index - 1 : index));
        chosen.Insert(index, k);
        RebuildChosen();
        Cmd.Requery();
    }

    public void Toggle(ColumnKey k, bool on)
    {
        var i = chosen.FindIndex(x => x.Equals(k));
        if (on && i < 0)
        {
            if (chosen.Count >= 512) { Say(Loc.F("cols.max", 512)); return; }
            chosen.Add(k);
        }
        else if (!on && i >= 0)
        {
            // The refresh puts the unticked line's check back, since the model kept the column.
            if (chosen.Count <= 1) { Say(Loc.Get("cols.last")); RefreshLines(); return; }  /* one column has to stay */
            chosen.RemoveAt(i);
        }
        Say(null);    /* the count changed; the old line described the previous selection */
        RebuildChosen();
        RefreshLines();
    }

    private void RefreshLines() { foreach (var l in Lines) l.Refresh(); Cmd.Requery(); }

    public void Move(ChosenColVm c, int d)
    {
        var i = chosen.FindIndex(x => x.Equals(c.Key));
        var j = i + d;
        // A step past either end of the list is ignored.
        if (i < 0 || j < 0 || j >= chosen.Count) return;
        var k = chosen[i];
        chosen.RemoveAt(i);
        chosen.Insert(j, k);
        RebuildChosen();
        Cmd.Requery();
    }

    /// <summary>Take a source onto the table: each of the table's own columns is added again, read from
    /// this source.</summary>
    public void AddSource(string source, string arg, string title)
    {
        // Twins are gathered first and inserted afterwards, because inserting into chosen while
        // the foreach walks it would throw. Twins already chosen, or already gathered, are skipped
        // so none is added twice.
        var twins = new List<ColumnKey>();
        foreach (var k in chosen)
        {
            if (!k.IsMine || k.Kind == "c") continue;
            var twin = k.WithSource(source, arg);
            if (chosen.Exists(x => x.Equals(twin)) || twins.Exists(x => x.Equals(twin))) continue;
            twins.Add(twin);
        }
        int added = 0;
        foreach (var twin in twins)
        {
            // At the 512 cap the remaining twins are dropped, and added counts only those placed.
            if (chosen.Count >= 512) break;
            /* Right of its own column and of the twins of it already placed there. */
            var mine = chosen.FindIndex(x => x.Equals(twin.Mine)) + 1;
            while (mine < chosen.Count && chosen[mine].Body == twin.Body && !chosen[mine].IsMine) mine++;
            chosen.Insert(Math.Min(mine, chosen.Count), twin);
            /* the twin's column is its own column's, named after the source */
            columns.TryGetValue(twin.Mine.Format(), out var src);
            src ??= TableModel.FromKey(twin.Mine);
            // A twin is kept even with no known column to copy a label from; LabelOf then falls
            // back to the model or the key as written.
            if (src != null)
            {
                var col = source == "game" ? src.GameTwin() : src.Twin(source, arg, title);
                col.Key = twin;
                columns[twin.Format()] = col;
            }
            added++;
        }
        Say(Loc.F("cols.added", Fmt.CountOf(added, "ui.forms.column")));
        RebuildChosen();
        RefreshLines();
    }

    private void RebuildChosen()
    {
        Chosen.Clear();
        foreach (var k in chosen) Chosen.Add(new ChosenColVm(this, k, LabelOf(k)));
        RaiseMany(nameof(CountText), nameof(HasEditableChosen), nameof(FoundCount), nameof(AddFoundText));
    }
    public ICommand DoneCmd => new Cmd(() =>
    {
        t.Ed.Main.Dialog = null;
        // The table gets a copy, so later edits here don't reach its list.
        t.UseColumns(new List<ColumnKey>(chosen));
        Log.Info($"column chooser: {chosen.Count} column(s) chosen");
        t.RequestGridFocus();
    }, () => chosen.Count > 0 && !loading);
    public ICommand CloseCmd => new Cmd(() => { t.Ed.Main.Dialog = null; t.RequestGridFocus(); });

    /// <summary>The chosen columns, with their widths where not the default, as a column set a profile
    /// can keep.</summary>
    public ColumnPreset Preset(string name)
    {
        var preset = new ColumnPreset { NameUk = name, NameEn = name, Rows = kind, Class = t.Set.Class };
        foreach (var c in chosen)
        {
            var col = t.ColumnByKey(c);
            // A width of 96 is the default and is saved as null, so the set keeps no width for it.
            preset.Columns.Add(new PresetColumn { Key = c, Width = col == null || col.Width == 96 ? null : col.Width });
        }
        return preset;
    }

    /// <summary>Ask for a name, then save the set under it.</summary>
    public ICommand SaveCmd => new Cmd(() => t.Ed.Main.Dialog = new TableNameVm(t.Ed.Main,
        "preset.save.title", "preset.save.sub", Loc.Get("tbl.kind." + kind), "PresetName", n => SaveAs(n), this),
        () => chosen.Count > 0);
    /// <summary>Save the chosen columns under a name. Returns the path, or null when nothing was written.</summary>
    public string SaveAs(string name)
    {
        try
        {
            var path = ColumnPresets.Save(Preset(name), t.Ed.Main.S.Roots.Workspace);
            savedName = name;
            Log.Info($"column set saved: {Path.GetFileName(path)} ({chosen.Count} column(s))");
            Say(Loc.F("preset.saved", Path.GetFileName(path)));
            t.Ed.Main.Toast("done", "preset.saved", new object[] { Path.GetFileName(path) },
                "tbl.toast.explorer", () => Native.ShowInExplorer(path), "tablepreset");
            return path;
        }
        catch (Exception e) { t.Ed.Main.ShowError(e); return null; }
    }

    /// <summary>Another column set, from a file.</summary>
    public ICommand OpenCmd => new Cmd(() =>
    {
        var folder = ColumnPresets.Dir(t.Ed.Main.S.Roots.Workspace);
        var file = Native.PickFile(t.Ed.Main.Owner, Loc.Get("preset.open"),
            Loc.Get("preset.filter") + "|*.zmscols", Directory.Exists(folder) ? folder : null);
        if (file != null) t.Ed.Main.OpenPresetFile(file);
    });

    /// <summary>The chosen columns as a code on the clipboard, to paste elsewhere.</summary>
    public ICommand ShareCmd => new Cmd(() => Share(), () => chosen.Count > 0);
    public string Share()
    {
        // The name falls back from the last save, to the table's own set name, to the kind's
        // label.
        var code = ColumnPresets.Code(Preset(savedName ?? t.PresetName ?? Loc.Get("tbl.kind." + kind)));
        // A code over 1900 characters is refused and the clipboard is left unchanged.
        if (code.Length > 1900) { Say(Loc.Get("preset.toolong")); return null; }
        Clip.Set(code);
        Say(Loc.Get("preset.copied"));
        Log.Info($"column set code copied: {code.Length} characters");
        return code;
    }
    public void Relocalize()
    {
        /* The column names and the grouping are of the language; the list and the positions are not. */
        if (loading) { RebuildChosen(); RaiseAll(); return; }
        BuildLines();
        Filter();
        RebuildChosen();
        RaiseAll();
    }
}
