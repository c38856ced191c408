/*
 * Code-behind for the editor screen that turns measured control sizes into layout flags on the
 * bound EditorVm. When the DataContext changes, it moves its ScrollRequest and PropertyChanged
 * subscriptions to the new view model and reruns every sizing check. Width thresholds are compared
 * against TextScale.Damped values and set compact, narrow and inline flags. Goal-list height and
 * view-model scroll requests are deferred to Loaded priority so they read finished layout. The
 * class also rebuilds the project menu each time it opens, moves keyboard focus between the search
 * box and the results list, and applies a dirty field row when focus leaves its text box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handlers can be detached when the
    /// DataContext changes.
    /// </summary>
    EditorVm? current;

    public EditorView()
    {
        InitializeComponent();

        // Passing true means focus changes are seen even when a child control has already marked
        // the event handled.
        AddHandler(LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnLost), true);

        AddHandler(GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnGot), true);

        // Preview events arrive before the TextBox and ListBox handle arrow and Enter keys
        // themselves.
        SearchBox.PreviewKeyDown += OnSearchKey;
        Results.PreviewKeyDown += OnResultsKey;

        // Each size change reruns only the check that depends on that element's size.
        CardArea.SizeChanged += (_, _) => UpdateCompact();
        SizeChanged += (_, _) => UpdateTableCompact();
        RightPane.SizeChanged += (_, _) => UpdatePane();
        LeftPanel.SizeChanged += (_, _) => { UpdateScope(); QueueGoalHeight(); };
        GoalScroll.IsVisibleChanged += (_, _) => QueueGoalHeight();
        GoalTileGrid.LayoutUpdated += (_, _) => AlignTileTitles();

        /* Only a scrolled step collapses the card header; scrolling
           back to the top brings it back. */
        CardArea.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnCardScroll));

        ProjectMenuList.Opened += (_, _) => FillProjectMenu();

        // Detaching from the old view model first stops it from calling back into this view after
        // the switch.
        DataContextChanged += (_, args) =>
        {
            if (current is not null)
            {
                current.ScrollRequest -= OnScroll;
                current.PropertyChanged -= OnVm;
            }

            current = args.NewValue as EditorVm;
            if (current is not null)
            {
                current.ScrollRequest += OnScroll;
                current.PropertyChanged += OnVm;
            }

            // The new view model's flags may not match the current sizes, so every check reruns
            // here.
            UpdateCompact();
            UpdatePane();
            ApplyLeftWidth();
            UpdateTableCompact();
            ApplyWide();
            UpdateScope();
        };
    }

    public const double CompactTable = 1100;
    /// <summary>
    /// The last applied TableWide state, so ApplyWide acts only on a change.
    /// </summary>
    bool wideNow;

    void UpdateTableCompact()
    {
        if (current is null || ActualWidth <= 0)
            return;

        // For example, a damped width of 1000 is below 1100, so the table is compact.
        current.TableCompact = TextScale.Damped(ActualWidth) < CompactTable;
    }

    /* Wide table mode hides the left column; leaving it restores the
       width saved on entry. */
    GridLength savedLeft = new(320);

    void ApplyWide()
    {
        // A null view model counts as not wide.
        bool next = current?.TableWide == true;
        // Without this guard, a second entry into wide mode would save the zero width into
        // savedLeft.
        if (next == wideNow)
            return;

        wideNow = next;
        if (next)
        {
            savedLeft = LeftCol.Width;
            // MinWidth would otherwise hold the column at 260 even with Width set to zero.
            LeftCol.MinWidth = 0;
            LeftCol.Width = new GridLength(0);
            LeftPanel.Visibility = Visibility.Collapsed;
            LeftSplit.Visibility = Visibility.Collapsed;
        }
        else
        {
            LeftCol.MinWidth = 260;
            LeftCol.Width = savedLeft;
            LeftPanel.Visibility = Visibility.Visible;
            LeftSplit.Visibility = Visibility.Visible;
        }
    }

    /* The left column is in pixels. It scales by the square root of
       the text scale, measured from the scale last applied, so repeated
       changes do not stack. */
    double leftScale = 1;

    /// <summary>
    /// Worked example: at scale 1 with width 320, a change to 1.44 gives round(320 × 1.2) = 384.
    /// Going back to 1.0 divides 384 by 1.2, which gives 320 again. A star or auto width falls back
    /// to 320, and the result is clamped to MinWidth and MaxWidth.
    /// </summary>
    void ApplyLeftWidth()
    {
        double now = TextScale.Current;
        // Differences below 0.001 are treated as no change, so a view still at scale 1 leaves the
        // width alone.
        if (Math.Abs(now - leftScale) < 0.001)
            return;

        double basePx = LeftCol.Width.IsAbsolute
            ? LeftCol.Width.Value / Math.Sqrt(leftScale)
            : 320;

        leftScale = now;
        LeftCol.Width = new GridLength(Math.Min(LeftCol.MaxWidth, Math.Max(LeftCol.MinWidth,
            Math.Round(basePx * Math.Sqrt(now)))));
    }

    public const double CompactHome = 840;
    public const double CompactCompare = 700;

    /// <summary>
    /// For example, a damped pane width of 750 sets HomeCompact but leaves Compare.Compact false. A
    /// zero width before layout changes nothing.
    /// </summary>
    void UpdatePane()
    {
        double w = TextScale.Damped(RightPane.ActualWidth);
        if (current is null || w <= 0)
            return;

        current.HomeCompact = w < CompactHome;
        if (current.Compare is not null)
            current.Compare.Compact = w < CompactCompare;
    }

    public const double CompactGoals = 600;
    /// <summary>
    /// True only during the measure pass in UpdateGoalHeight.
    /// </summary>
    bool measuring;
    public const double ResultRow = 60;
    public const double ShortCard = 600;

    /// <summary>
    /// Measures the single-line width of text in the given control's font at this view's DPI. Null
    /// text is measured as empty, and the brush has no effect on the width.
    /// </summary>
    double TextWidth(string text, System.Windows.Controls.Control like)
    {
        FormattedText line = new(text ?? "", CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(like.FontFamily, like.FontStyle, like.FontWeight, like.FontStretch),
            like.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return line.WidthIncludingTrailingWhitespace;
    }

    void UpdateScope()
    {
        if (current is null)
            return;

        /* Inline only on a short panel at normal text size, and only
           while the search field still has room for its hint beside
           the chip. */
        bool next = LeftPanel.ActualHeight < CompactGoals
            && TextScale.Current < 1.25;

        if (next)
        {
            // A room of zero or less means the row has not been laid out yet, and inline is kept.
            double room = SearchRow.ActualWidth;
            double chipWidth = TextWidth(Loc.Get("desc.scope"), ScopeChipInline) + 32;
            double minimum = TextWidth(Loc.Get("search.hint"), SearchBox) + 90;
            // For example, room 400 with a 132 chip and a 240 minimum gives 400 − 28 − 132 = 240,
            // which fits, so the chip stays inline.
            next = room <= 0 || room - 28 - chipWidth >= minimum;
        }

        current.ScopeInline = next;
    }

    void OnVm(object? sender, PropertyChangedEventArgs args)
    {
        /* Changes raised by the measure pass in UpdateGoalHeight are
           ignored. */
        if (measuring)
            return;

        /* A refresh of all properties can change the texts the scope
           chip is measured with. */
        if (string.IsNullOrEmpty(args.PropertyName))
        {
            UpdateScope();
        }

        if (args.PropertyName == nameof(EditorVm.KindColumns))
        {
            ApplyLeftWidth();
        }
        else if (args.PropertyName == nameof(EditorVm.TableWide) ||
            args.PropertyName == nameof(EditorVm.HasTable))
        {
            ApplyWide();
        }
        else if (args.PropertyName == nameof(EditorVm.Card))
        {
            CardScroll.ScrollToTop();
            // The compact check waits for Loaded priority so it reads the new card's laid-out
            // size.
            Dispatcher.BeginInvoke(new Action(UpdateCompact), DispatcherPriority.Loaded);
        }
        else if (args.PropertyName == nameof(EditorVm.Compare))
        {
            UpdatePane();
            CompareScroll.ScrollToTop();
        }
        else if (args.PropertyName == nameof(EditorVm.HasGoals) || args.PropertyName == nameof(EditorVm.ShowSubs)
            || args.PropertyName == nameof(EditorVm.ShowTech))
        {
            // Showing or hiding goals or their parts changes the height split, and the list
            // restarts at the top.
            QueueGoalHeight();
            GoalScroll.ScrollToTop();
        }
        else if (args.PropertyName == nameof(EditorVm.HasResults) || args.PropertyName == nameof(EditorVm.ShowResultsKicker))
        {
            QueueGoalHeight();
        }
    }

    /* Deferred so the cap is computed from finished layout sizes. */
    void QueueGoalHeight() =>
        Dispatcher.BeginInvoke(new Action(UpdateGoalHeight), DispatcherPriority.Loaded);

    /* Results keep at least 30% of the room below the goal list, or
       their own minimum if that is larger; the goal list gets the rest. */
    void UpdateGoalHeight()
    {
        double panel = LeftPanel.ActualHeight;
        if (panel <= 0)
            return;

        // When the goal list is hidden, its top is assumed to be half the panel height.
        double top = GoalScroll.IsVisible ? LayoutInformation.GetLayoutSlot(GoalScroll).Top + GoalScroll.Margin.Top : panel * 0.5;
        double fillable = Math.Max(0, panel - top);
        double reservedRows = current is not null && current.HasResults
            ? (current.ShowSort ? 70 : 40)
            : 0;
        // Example with a panel of 800 and a top of 200: fillable is 600. With ShowSort, results
        // get max(70 + 60, 180) = 180 and goals get 420. Without results, goals get 600, and never
        // less than 48.
        double results = current is not null && current.HasResults ? Math.Max(reservedRows + ResultRow, Math.Floor(fillable * 0.3)) : 0;
        double goals = Math.Max(48, Math.Floor(fillable - results));

        if (current is not null)
        {
            /* Compact when the goal list in its full form would overflow
               the cap; it is measured with compact mode off, then the
               previous mode is restored. */
            bool next = panel < CompactGoals;
            // The overflow measure runs only when the list is visible, has been laid out and some
            // goal has a sub-item. Otherwise the panel-height rule stands.
            if (GoalScroll.IsVisible && GoalScroll.Content is FrameworkElement content && GoalScroll.ActualWidth > 0
                && current.Goals.Any(g => g.HasSub))
            {
                bool prevCompact = current.GoalsCompact;
                measuring = true;

                try
                {
                    current.GoalsCompact = false;
                    // The scrollbar width is subtracted so wrapping matches the width left when
                    // the scrollbar is shown.
                    double width = GoalScroll.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                    content.Measure(new Size(Math.Max(1, width), double.PositiveInfinity));
                    // A 2-pixel tolerance keeps a list that fits exactly from being made compact.
                    next = content.DesiredSize.Height > goals - 2;
                    current.GoalsCompact = prevCompact;
                }
                finally
                {
                    measuring = false;
                }
            }

            // This assignment happens after measuring is cleared, so only the final mode reaches
            // OnVm as a normal change.
            current.GoalsCompact = next;
        }

        // The cap applies even when no view model is bound.
        GoalScroll.MaxHeight = goals;
    }

    /* When any tile title wraps, all titles get the same two-line
       minimum height so their first lines line up. */
    void AlignTileTitles()
    {
        if (!GoalTileGrid.IsVisible)
            return;

        // Titles are found by automation id, not by name.
        List<TextBlock> titles = [];
        Collect(GoalTileGrid, "GoalTileTitle", titles);
        if (titles.Count == 0)
            return;

        bool wraps = false;
        double lineHeight = 0;
        foreach (TextBlock title in titles)
        {
            if (title.ActualWidth <= 0 || string.IsNullOrEmpty(title.Text))
                continue;

            FormattedText measure = new(title.Text, CultureInfo.CurrentUICulture, title.FlowDirection,
                new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch),
                title.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(title).PixelsPerDip);

            lineHeight = Math.Max(lineHeight, measure.Height);
            // A title counts as wrapping when its single-line width exceeds its actual width by
            // more than half a pixel.
            if (measure.WidthIncludingTrailingWhitespace > title.ActualWidth + 0.5)
                wraps = true;
        }

        // For example, a tallest line of 16.4 gives a minimum of 33. With no wrapping, the minimum
        // is 0.
        double minimum = wraps && lineHeight > 0 ? Math.Ceiling(lineHeight * 2) : 0;

        foreach (TextBlock title in titles)
        {
            // This runs on every LayoutUpdated, so a pass that changes nothing must not write, or
            // it would trigger layout again.
            if (Math.Abs(title.MinHeight - minimum) <= 0.5)
                continue;

            title.MinHeight = minimum;
            title.VerticalAlignment = minimum > 0 ? VerticalAlignment.Top : VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// Depth-first search. The children of a matched TextBlock are not searched.
    /// </summary>
    static void Collect(DependencyObject root, string id, List<TextBlock> into)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock tb && AutomationProperties.GetAutomationId(tb) == id)
                into.Add(tb);
            else
                Collect(child, id, into);
        }
    }

    /* A card area this short has no room for the header strip. */
    bool IsShort => CardArea.ActualHeight > 0 && CardArea.ActualHeight < ShortCard;

    void UpdateCompact()
    {
        if (current is null || current.Card is null)
            return;

        /* Two width thresholds: compact below 760, narrow below 560. */
        double view = TextScale.Damped(CardArea.ActualWidth);
        if (view > 0)
        {
            // For example, a damped width of 800 minus 60 is 740, which is compact but not narrow.
            current.Card.Compact = view - ResultRow < 760;
            current.Card.Narrow = view - ResultRow < 560;
        }

        /* A short card area always collapses the header. */
        if (IsShort)
        {
            current.Card.HeaderCollapsed = true;
            return;
        }

        /* Otherwise the header stays collapsed only while the active
           scroller is still scrolled down. */
        if (CardArea.ActualHeight > 0)
        {
            // The All tab scrolls inside the tree, and the other tabs scroll inside CardScroll.
            ScrollViewer? scroll = current.IsAllTab ? TreeScroller() : CardScroll;
            // This can keep or clear a collapse but never start one. A missing scroller or an
            // offset under 4 clears it.
            current.Card.HeaderCollapsed =
                scroll is not null && scroll.VerticalOffset >= 4
                && current.Card.HeaderCollapsed;
        }
    }

    /// <summary>
    /// Returns the first ScrollViewer inside the first TreeView in the card area, or null if either
    /// is absent.
    /// </summary>
    ScrollViewer? TreeScroller()
    {
        TreeView? tree = FindFirst<TreeView>(CardArea);
        return tree is null ? null : FindFirst<ScrollViewer>(tree);
    }

    /// <summary>
    /// Depth-first, in child order, and returns the first match found.
    /// </summary>
    static T? FindFirst<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit)
                return hit;

            T? deeper = FindFirst<T>(child);
            if (deeper is not null)
                return deeper;
        }

        return null;
    }

    /* Only the card's own scroller and a tree's scroller collapse or
       restore the header. */
    void OnCardScroll(object sender, ScrollChangedEventArgs args)
    {
        if (current is null || current.Card is null)
            return;

        // ScrollChanged bubbles up from every nested scroller, such as those in text boxes, so
        // other sources are ignored.
        if (args.OriginalSource is not ScrollViewer scroll ||
            (scroll != CardScroll && scroll.TemplatedParent is not TreeView))
        {
            return;
        }

        CardVm card = current.Card!;

        /* A short card area keeps the header collapsed. */
        if (IsShort)
        {
            card.HeaderCollapsed = true;
            return;
        }

        // The gap between the two offsets prevents flicker. Collapsing needs an offset past 48 and
        // more than 220 of scrollable height, and an offset of 30 changes neither way.
        if (!card.HeaderCollapsed && scroll.VerticalOffset > 48 && scroll.ScrollableHeight > 220)
            card.HeaderCollapsed = true;
        else if (card.HeaderCollapsed && scroll.VerticalOffset < 4)
            card.HeaderCollapsed = false;
    }

    /* Rebuilt on every open, so the recent list is always current. */
    void FillProjectMenu()
    {
        // Cleared first so items do not pile up across openings. With no view model, the menu
        // stays empty.
        ProjectMenuList.Items.Clear();

        if (current is null)
            return;

        foreach (RecentVm r in current.RecentList)
        {
            MenuItem item = new() { Header = r.Name, InputGestureText = r.Info, Command = r.OpenCmd };
            item.SetGlyph(TryFindResource("I.Package") as Geometry);
            AutomationProperties.SetName(item, r.Name);
            ProjectMenuList.Items.Add(item);
        }

        // The separator appears only when recent projects were added above it.
        if (ProjectMenuList.Items.Count > 0)
            ProjectMenuList.Items.Add(new Separator());

        MenuItem newMod = new() { Header = Loc.Get("ui.act.newmod"), Command = current.NewProjectCmd };
        newMod.SetGlyph(TryFindResource("I.Plus") as Geometry);
        AutomationProperties.SetAutomationId(newMod, "MenuNewMod");
        AutomationProperties.SetName(newMod, Loc.Get("ui.act.newmod"));
        ProjectMenuList.Items.Add(newMod);

        MenuItem open = new() { Header = Loc.Get("ui.act.open"), Command = current.OpenProjectCmd };
        open.SetGlyph(TryFindResource("I.Folder") as Geometry);
        AutomationProperties.SetAutomationId(open, "MenuOpenMod");
        AutomationProperties.SetName(open, Loc.Get("ui.act.open"));
        ProjectMenuList.Items.Add(open);

        ProjectMenuList.Items.Add(MenuOf("imp.menu", current.Main.OpenModCmd, "I.Package", "MenuImport", null));
        ProjectMenuList.Items.Add(MenuOf("timp.open", current.TableImportCmd, "I.Import", "MenuTableImport", null));
        ProjectMenuList.Items.Add(MenuOf("stash.new", current.StashCmd, "G.Stash", "MenuNewStash", null));
        ProjectMenuList.Items.Add(new Separator());
        ProjectMenuList.Items.Add(MenuOf("hist.menu", current.Main.HistoryCmd, "I.History", "MenuHistory", "Ctrl+H"));
        ProjectMenuList.Items.Add(MenuOf("share.menu", current.Main.ShareCmd, "I.Link", "MenuShare", null));
    }

    /// <summary>
    /// InputGestureText is display text only and binds no key.
    /// </summary>
    MenuItem MenuOf(string key, System.Windows.Input.ICommand command, string glyph, string id, string? keys)
    {
        MenuItem item = new() { Header = Loc.Get(key), Command = command, InputGestureText = keys };
        item.SetGlyph(TryFindResource(glyph) as Geometry);
        AutomationProperties.SetAutomationId(item, id);
        AutomationProperties.SetName(item, Loc.Get(key));
        return item;
    }

    void OnSearchKey(object sender, KeyEventArgs args)
    {
        if (current is null)
            return;

        // Down moves focus into the list and Enter selects the first result, but only when there
        // are results.
        if (args.Key == Key.Down && current.Results.Count > 0)
        {
            FocusResult(0);
            args.Handled = true;
        }
        else if (args.Key == Key.Return && current.Results.Count > 0)
        {
            /* Enter opens the first result, as a click would. */
            current.Selected = current.Results[0];
            args.Handled = true;
        }
    }

    void FocusResult(int index)
    {
        Results.SelectedIndex = index;
        // UpdateLayout generates item containers so that ContainerFromIndex can return one to
        // focus.
        Results.UpdateLayout();
        Results.ScrollIntoView(Results.SelectedItem);
        if (Results.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
            item.Focus();
    }

    void OnResultsKey(object sender, KeyEventArgs args)
    {
        if (current is null)
            return;

        ResultVm? row = Results.SelectedItem as ResultVm;

        // Right expands a collapsed group and keeps the selection at the same index.
        if (args.Key == Key.Right && row is { IsGroup: true, Expanded: false })
        {
            int at = Results.SelectedIndex;
            current.SetGroup(row, true);
            FocusResult(Math.Max(0, at));
            args.Handled = true;

        }
        else if (args.Key == Key.Left && row is not null && (row.IsChild || row.Expanded))
        {
            current.SetGroup(row, false);
            // Collapsing moves focus to the top-level row sharing the child's Root. If none is
            // found, IndexOf gives −1 and focus goes to row 0.
            int parent = current.Results.IndexOf(
                current.Results.FirstOrDefault(x => !x.IsChild && ReferenceEquals(x.Root, row.Root)));
            FocusResult(Math.Max(0, parent));
            args.Handled = true;

        }
        else if (args.Key == Key.Escape)
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            args.Handled = true;
        }
        else if (args.Key == Key.Up && Results.SelectedIndex == 0)
        {
            // Up from the first row returns focus to the search box, as Escape does.
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            args.Handled = true;
        }
    }

    void OnScroll(object target)
    {
        // Deferred so the sections of a newly shown card exist and are laid out before the search.
        Dispatcher.BeginInvoke(new Action(() => ScrollTo(target)), DispatcherPriority.Loaded);
    }

    void ScrollTo(object target)
    {
        // Forces layout so TranslatePoint uses current positions.
        CardScroll.UpdateLayout();
        FrameworkElement? element = Find(Sections, target);
        if (element is null)
            return;

        Point where = element.TranslatePoint(new Point(0, 0), CardScroll);
        // For example, offset 300 with the target 120 below the viewport top gives 404, leaving 16
        // pixels above it. The result is clamped at 0.
        double offset = CardScroll.VerticalOffset + where.Y - 16;
        CardScroll.ScrollToVerticalOffset(Math.Max(0, offset));

        /* A field row target gets a highlight pulse, and its input takes
           focus with the text selected. */
        if (target is FieldRowVm)
        {
            Border? row = FindNamed<Border>(element, "row");
            Ui.Ui.Pulse(row, TryFindResource("Pulse") as Brush, row?.Background);

            TextBox? box = FindNamed<TextBox>(element, "input");
            if (box is not null && box.IsVisible)
            {
                box.Focus();
                box.SelectAll();
            }
        }
    }

    /// <summary>
    /// Matches a ContentPresenter whose Content is this exact object, since == on object compares
    /// references.
    /// </summary>
    static FrameworkElement? Find(DependencyObject root, object item)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ContentPresenter cp && cp.Content == item)
                return cp;

            FrameworkElement? deeper = Find(child, item);
            if (deeper is not null)
                return deeper;
        }

        return null;
    }

    /// <summary>
    /// Depth-first. Returns the first element of type T with the given Name.
    /// </summary>
    static T? FindNamed<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit && hit.Name == name)
                return hit;

            T? deeper = FindNamed<T>(child, name);
            if (deeper is not null)
                return deeper;
        }

        return null;
    }

    void OnGot(object sender, KeyboardFocusChangedEventArgs args)
    {
        // Any element whose DataContext is a field row reports focus through the row's FocusCmd.
        if (args.NewFocus is FrameworkElement element && element.DataContext is FieldRowVm row)
        {
            row.FocusCmd.Execute(null);
        }
    }

    void OnLost(object sender, KeyboardFocusChangedEventArgs args)
    {
        // Only text boxes tagged "field" whose row has unapplied changes can commit.
        if (args.OriginalSource is not TextBox box || box.Tag as string != "field")
            return;

        if (box.DataContext is not FieldRowVm row || !row.Dirty)
            return;

        // Focus moving to another element of the same row does not commit.
        if (args.NewFocus is FrameworkElement element && element.DataContext == row)
            return;

        /* No commit while the box is disabled, a dialog is open, or the
           window is not active. */
        EditorVm? vm = DataContext as EditorVm;
        if (!box.IsEnabled || vm?.Main.Dialog is not null
            || (Window.GetWindow(this) is { } window && !window.IsActive))
        {
            return;
        }

        row.Apply();
    }
}
