using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZoneModStudio.App;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Views;

public partial class EditorView : System.Windows.Controls.UserControl
{
    EditorVm? current;

    // Widths below which the home, compare and goals views switch to their compact layout.
    public const double CompactHome = 840;
    public const double CompactCompare = 700;
    public const double CompactGoals = 600;

    // True while a growth is being measured, so the size handlers that fire from the measurement back off
    // until the decision is made, rather than reacting to the value the measurement itself set.
    bool measuring;

    public const double ResultRow = 60;
    public const double ShortCard = 600; // below this height the card header stays collapsed

    public EditorView()
    {
        InitializeComponent();
        // Both handlers pass true so they still run when a child has already marked the focus
        // event handled.
        AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnLost), true);
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGot), true);
        SearchBox.PreviewKeyDown += OnSearchKey;
        Results.PreviewKeyDown += OnResultsKey;
        CardArea.SizeChanged += (s, e) => UpdateCompact();
        RightPane.SizeChanged += (s, e) => UpdatePane();
        LeftPanel.SizeChanged += (s, e) =>
        {
            // The scope stays inline only on a short panel with text scaled below 125%.
            if (current != null) current.ScopeInline = e.NewSize.Height < ShortCard && TextScale.Current < 1.25;
            QueueGoalHeight();
        };
        GoalScroll.IsVisibleChanged += (s, e) => QueueGoalHeight();
        GoalTileGrid.LayoutUpdated += (s, e) => AlignTileTitles();
        CardArea.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnCardScroll));
        ProjectMenuList.Opened += (s, e) => FillProjectMenu();
        DataContextChanged += (s, e) =>
        {
            // Detaching from the previous view model first stops a replaced one from still driving
            // this view.
            if (current != null) { current.ScrollRequest -= OnScroll; current.PropertyChanged -= OnVm; }
            current = e.NewValue as EditorVm;
            if (current != null) { current.ScrollRequest += OnScroll; current.PropertyChanged += OnVm; }
            UpdateCompact(); UpdatePane(); ApplyLeftWidth();
        };
    }

    // The grid column is stored at 100%, so rescale it when the global text size changes.
    double leftScale = 1;
    void ApplyLeftWidth()
    {
        var s = TextScale.Current;
        if (Math.Abs(s - leftScale) < 0.001) return;
        // The stored width is divided by the square root of the previous scale to recover the 100%
        // width, then multiplied by the square root of the new one. Going from 1 to 1.44, a 320
        // column becomes 384, clamped to MinWidth and MaxWidth.
        var baseW = LeftCol.Width.IsAbsolute ? LeftCol.Width.Value / Math.Sqrt(leftScale) : 320;
        leftScale = s;
        LeftCol.Width = new GridLength(Math.Min(LeftCol.MaxWidth, Math.Max(LeftCol.MinWidth, Math.Round(baseW * Math.Sqrt(s)))));
    }

    void UpdatePane()
    {
        var pane = TextScale.Damped(RightPane.ActualWidth);
        if (current == null || pane <= 0) return;
        current.HomeCompact = pane < CompactHome;
        if (current.Compare != null) current.Compare.Compact = pane < CompactCompare;
    }

    void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (measuring) return;
        if (e.PropertyName == nameof(EditorVm.KindColumns)) ApplyLeftWidth();
        if (e.PropertyName == nameof(EditorVm.Card))
        {
            CardScroll.ScrollToTop();
            // Re-run the compact check once the new card has been laid out.
            Dispatcher.BeginInvoke(new Action(UpdateCompact), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        if (e.PropertyName == nameof(EditorVm.Compare))
        {
            UpdatePane();
            CompareScroll.ScrollToTop();
        }

        // Goal subtitles appear and drop out, so the goals can shrink or grow.
        if (e.PropertyName == nameof(EditorVm.HasGoals) || e.PropertyName == nameof(EditorVm.ShowSubs) || e.PropertyName == nameof(EditorVm.ShowTech)) {
            QueueGoalHeight();
            GoalScroll.ScrollToTop();
        }

        if (e.PropertyName == nameof(EditorVm.HasResults) || e.PropertyName == nameof(EditorVm.ShowResultsKicker)) QueueGoalHeight();
    }

    /// <summary>
    /// Deferred to Loaded priority so the layout slot and sizes read in UpdateGoalHeight come from
    /// the finished layout.
    /// </summary>
    void QueueGoalHeight() => Dispatcher.BeginInvoke(new Action(UpdateGoalHeight), System.Windows.Threading.DispatcherPriority.Loaded);

    // The goals take the pane space below them. While results show, the results keep 30% of that space,
    // or at least enough for their header and one row.
    void UpdateGoalHeight()
    {
        var h = LeftPanel.ActualHeight;
        if (h <= 0) return;
        // When the goals are hidden their slot cannot be read, so half the panel height stands in
        // as their top.
        var top = GoalScroll.IsVisible ? System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(GoalScroll).Top + GoalScroll.Margin.Top : h * 0.5;
        var below = Math.Max(0, h - top);
        var resultH = (current == null || !current.HasResults) ? 0d : (current.ShowSort ? 70d : 40d);
        // Results keep 30% of the space below the goals' top, but never less than their header
        // plus one row. With 500 below and a sort bar, the result area is max(130, 150) = 150, and
        // the cap is 350.
        var resultArea = current != null && current.HasResults ? Math.Max(resultH + ResultRow, Math.Floor(below * 0.3)) : 0;
        // The cap never drops below 48, even when results take nearly all the space.
        var cap = Math.Max(48, Math.Floor(below - resultArea));
        if (current != null) {
            // A short pane is compact by default. Where goals carry subtitles, measure them with every
            // subtitle expanded and go compact only if that overflows the height cap.
            bool compact = h < ShortCard;
            if (GoalScroll.IsVisible && GoalScroll.Content is FrameworkElement content && GoalScroll.ActualWidth > 0 && current.Goals.Any(g => g.HasSub)) {
                var wasCompact = current.GoalsCompact;
                measuring = true;
                try {
                    current.GoalsCompact = false;
                    var viewport = GoalScroll.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                    content.Measure(new Size(Math.Max(1, viewport), double.PositiveInfinity));
                    // The candidate is measured with GoalsCompact off so every subtitle counts;
                    // the previous value is put back before the real assignment below, and the
                    // measuring flag keeps OnVm from queuing another pass off these temporary
                    // changes.
                    compact = content.DesiredSize.Height > cap - 2;
                    current.GoalsCompact = wasCompact;
                } finally { measuring = false; }
            }
            current.GoalsCompact = compact;
        }
        GoalScroll.MaxHeight = cap;
    }

    // If any goal tile title would wrap at its current width, give every title a two-line minimum height
    // so the tiles stay level; otherwise clear the minimum and centre the titles.
    void AlignTileTitles()
    {
        if (!GoalTileGrid.IsVisible) return;
        var titles = new System.Collections.Generic.List<TextBlock>();
        Collect(GoalTileGrid, "GoalTileTitle", titles);
        if (titles.Count == 0) return;

        var clipped = false; double lineH = 0;
        foreach (var t in titles) {
            if (t.ActualWidth <= 0 || string.IsNullOrEmpty(t.Text)) continue;
            var fit = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentUICulture, t.FlowDirection,
                new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch), t.FontSize, Brushes.Black,
                VisualTreeHelper.GetDpi(t).PixelsPerDip);
            lineH = Math.Max(lineH, fit.Height);
            if (fit.WidthIncludingTrailingWhitespace > t.ActualWidth + 0.5) clipped = true;
        }
        // The two-line floor is rounded up so both lines fit. With no clipped title it becomes 0,
        // which clears the minimum.
        var floor = clipped && lineH > 0 ? Math.Ceiling(lineH * 2) : 0;
        // Titles are only touched when their minimum height changes by more than 0.5. Writing it
        // every time would set off another LayoutUpdated and call this method again.
        foreach (var t in titles) if (Math.Abs(t.MinHeight - floor) > 0.5) {
            t.MinHeight = floor;
            t.VerticalAlignment = floor > 0 ? VerticalAlignment.Top : VerticalAlignment.Center;
        }
    }

    static void Collect(DependencyObject root, string id, System.Collections.Generic.List<TextBlock> into)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            // A matching TextBlock is not searched further, because a title holds no nested
            // titles.
            if (c is TextBlock tb && AutomationProperties.GetAutomationId(tb) == id) into.Add(tb);
            else Collect(c, id, into);
        }
    }

    bool IsShort => CardArea.ActualHeight > 0 && CardArea.ActualHeight < ShortCard;

    void UpdateCompact()
    {
        if (current == null || current.Card == null) return;
        // Compact and Narrow read the card width less the result row allowance.
        var card = TextScale.Damped(CardArea.ActualWidth);
        if (card > 0) {
            // At scale 1 a card 800 wide gives 740, which is compact but not narrow.
            current.Card.Compact = card - ResultRow < 760;
            current.Card.Narrow = card - ResultRow < 560;
        }
        if (IsShort) { current.Card.HeaderCollapsed = true; return; }
        if (CardArea.ActualHeight > 0) {
            var sv = current.IsAllTab ? TreeScroller() : CardScroll;
            // Outside a short area the header only stays collapsed while it is already collapsed
            // and the active scroller sits at least 4 below the top. A missing tree scroller on
            // the All tab expands it.
            current.Card.HeaderCollapsed = sv != null && sv.VerticalOffset >= 4 && current.Card.HeaderCollapsed;
        }
    }

    ScrollViewer? TreeScroller()
    {
        var t = FindFirst<TreeView>(CardArea);
        return t != null ? FindFirst<ScrollViewer>(t) : null;
    }

    static T? FindFirst<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t) return t;
            var d = FindFirst<T>(c);
            if (d != null) return d;
        }
        return null;
    }

    // Scrolling back to the top brings the header back; scrolling down a long card collapses it.
    void OnCardScroll(object? sender, ScrollChangedEventArgs e)
    {
        if (current == null || current.Card == null || e.OriginalSource is not ScrollViewer sv) return;
        // Only the card's own scroller or a tree view's template scroller counts; nested scrollers
        // inside the card are ignored.
        if (sv != CardScroll && !(sv.TemplatedParent is TreeView)) return;
        var vm = current.Card;
        // Below ShortCard the header stays collapsed and the card scrolls as one.
        if (IsShort) { vm.HeaderCollapsed = true; return; }
        // Collapsing needs more than 48 of scroll and more than 220 of scrollable height, while
        // expanding needs under 4. This gap keeps the header from toggling back and forth near the
        // top.
        if (!vm.HeaderCollapsed && sv.VerticalOffset > 48 && sv.ScrollableHeight > 220) vm.HeaderCollapsed = true;
        else if (vm.HeaderCollapsed && sv.VerticalOffset < 4) vm.HeaderCollapsed = false;
    }

    void FillProjectMenu()
    {
        ProjectMenuList.Items.Clear();
        if (current == null) return;
        foreach (var r in current.RecentList)
        {
            var mi = new MenuItem { Header = r.Name, InputGestureText = r.Info, Command = r.OpenCmd };
            Ui.Ui.SetGlyph(mi, TryFindResource("I.Package") as Geometry);
            AutomationProperties.SetName(mi, r.Name);
            ProjectMenuList.Items.Add(mi);
        }
        // The separator is added only when recent projects came before it.
        if (ProjectMenuList.Items.Count > 0) ProjectMenuList.Items.Add(new Separator());
        var create = new MenuItem { Header = Loc.Get("ui.act.newmod"), Command = current.NewProjectCmd };
        Ui.Ui.SetGlyph(create, TryFindResource("I.Plus") as Geometry);
        AutomationProperties.SetAutomationId(create, "MenuNewMod");
        AutomationProperties.SetName(create, Loc.Get("ui.act.newmod"));
        ProjectMenuList.Items.Add(create);
        var open = new MenuItem { Header = Loc.Get("ui.act.open"), Command = current.OpenProjectCmd };
        Ui.Ui.SetGlyph(open, TryFindResource("I.Folder") as Geometry);
        AutomationProperties.SetAutomationId(open, "MenuOpenMod");
        AutomationProperties.SetName(open, Loc.Get("ui.act.open"));
        ProjectMenuList.Items.Add(open);
        ProjectMenuList.Items.Add(MenuOf("imp.menu", current.Main.OpenModCmd, "I.Package", "MenuImport", null));
        ProjectMenuList.Items.Add(new Separator());
        ProjectMenuList.Items.Add(MenuOf("hist.menu", current.Main.HistoryCmd, "I.History", "MenuHistory", "Ctrl+H"));
        ProjectMenuList.Items.Add(MenuOf("share.menu", current.Main.ShareCmd, "I.Link", "MenuShare", null));
    }

    MenuItem MenuOf(string key, ICommand cmd, string glyph, string id, string? keys)
    {
        var mi = new MenuItem { Header = Loc.Get(key), Command = cmd, InputGestureText = keys };
        Ui.Ui.SetGlyph(mi, TryFindResource(glyph) as Geometry);
        AutomationProperties.SetAutomationId(mi, id);
        AutomationProperties.SetName(mi, Loc.Get(key));
        return mi;
    }

    // Down moves into the results, Enter opens the first one.
    void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (current == null) return;
        if (e.Key == Key.Down && current.Results.Count > 0) { FocusResult(0); e.Handled = true; }
        else if (e.Key == Key.Return && current.Results.Count > 0) { current.Selected = current.Results[0]; e.Handled = true; }
    }

    void FocusResult(int index)
    {
        Results.SelectedIndex = index;
        // Layout runs first so the container at the given index exists before it is scrolled to
        // and focused.
        Results.UpdateLayout();
        Results.ScrollIntoView(Results.SelectedItem);
        (Results.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
    }

    void OnResultsKey(object sender, KeyEventArgs e)
    {
        if (current == null) return;
        var row = Results.SelectedItem as ResultVm;
        if (e.Key == Key.Right && row != null && row.IsGroup && !row.Expanded)
        {
            // The selected index is captured before SetGroup changes the list, so focus lands back
            // on the same group.
            int keep = Results.SelectedIndex;
            current.SetGroup(row, true);
            FocusResult(Math.Max(0, keep));
            e.Handled = true;
        }
        else if (e.Key == Key.Left && row != null && (row.IsChild || row.Expanded))
        {
            current.SetGroup(row, false);
            // Collapsing moves focus to the row for the same root that is not a child. If none is
            // found, IndexOf gives -1 and the first result is used instead.
            var idx = current.Results.IndexOf(current.Results.FirstOrDefault(x => !x.IsChild && x.Root == row.Root));
            FocusResult(Math.Max(0, idx));
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SearchBox.Focus(); Keyboard.Focus(SearchBox); e.Handled = true;
        }
        else if (e.Key == Key.Up && Results.SelectedIndex == 0)
        {
            SearchBox.Focus(); Keyboard.Focus(SearchBox); e.Handled = true;
        }
    }

    // Once layout has run, scroll the card to the requested item.
    void OnScroll(object target)
    {
        Dispatcher.BeginInvoke(new Action(() => ScrollTo(target)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void ScrollTo(object target)
    {
        CardScroll.UpdateLayout();
        var host = Find(Sections, target);
        if (host == null) return;
        var p = host.TranslatePoint(new Point(0, 0), CardScroll);
        // Leave a little room above the target.
        double y = CardScroll.VerticalOffset + p.Y - 16;
        CardScroll.ScrollToVerticalOffset(Math.Max(0, y));
        if (target is FieldRowVm)
        {
            var border = FindNamed<Border>(host, "row");
            // Flash the row, returning to its own background afterwards.
            Ui.Ui.Pulse(border, TryFindResource("Pulse") as System.Windows.Media.Brush, border == null ? null : border.Background);
            var input = FindNamed<System.Windows.Controls.TextBox>(host, "input");
            // Focus the input only where the row shows it.
            if (input != null && input.IsVisible) { input.Focus(); input.SelectAll(); }
        }
    }

    static FrameworkElement? Find(DependencyObject root, object item)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            // The match is the ContentPresenter whose content is the item itself, compared by
            // reference.
            if (c is System.Windows.Controls.ContentPresenter cp && cp.Content == item) return cp;
            var d = Find(c, item);
            if (d != null) return d;
        }
        return null;
    }

    static T? FindNamed<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t && t.Name == name) return t;
            var d = FindNamed<T>(c, name);
            if (d != null) return d;
        }
        return null;
    }

    // Focusing anything that belongs to a field row tells that row.
    void OnGot(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not FrameworkElement el) return;
        if (el.DataContext is FieldRowVm vm) vm.FocusCmd.Execute(null);
    }

    // Applies an edited field when it loses focus, unless focus stays within the same row, the field is
    // disabled, a dialog is open, or the user is switching to another app.
    void OnLost(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.Controls.TextBox tb) return;
        if (tb.Tag as string is not ("field") || tb.DataContext is not FieldRowVm vm || !vm.Dirty) return;
        // Focus moving to another element bound to the same row keeps the edit pending.
        if (e.NewFocus is FrameworkElement el && el.DataContext == vm) return;
        if (!tb.IsEnabled || (DataContext is EditorVm root && root.Main.Dialog != null)) return;
        // When the window is inactive the edit stays pending, so switching to another app does not
        // apply it.
        if (System.Windows.Window.GetWindow(this) is Window w && !w.IsActive) return; // moving to another app
        vm.Apply();
    }
}
