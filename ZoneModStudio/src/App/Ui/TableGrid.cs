/*
 * Hosts a table view made of a custom-drawn TableSurface, a non-scrolling Canvas overlay carrying
 * an inline TextBox editor, and two scrollbars in a 2×2 grid. It attaches to the TableVm found in
 * DataContext and reacts to its events. The VM's TopRow and OffsetX hold the scroll position, and
 * the bars and the surface both read and write them; the syncing flag keeps bar updates made by
 * SyncBars from feeding back into the VM. Editing runs from the VM's BeginEditRequest through the
 * editor's key handling and focus loss to Commit, after which focus returns to the surface through
 * the dispatcher. Horizontal wheel messages are taken from a window hook that is installed on
 * Loaded and removed on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>The cell grid (a virtual DataGrid): rendering surface, scrollbars, inline editor.</summary>
    public sealed class TableGrid : Grid
    {
        readonly TableSurface surface;
        readonly ScrollBar vbar, hbar;
        readonly Canvas overlay;
        readonly TextBox editor;
        TableVm vm;
        bool syncing;

        public TableGrid()
        {
            // Star cell (0,0) holds the surface and overlay; the Auto column and row hold the
            // vertical and horizontal bars.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            surface = new TableSurface(this);
            System.Windows.Automation.AutomationProperties.SetAutomationId(surface, "TableGrid");
            Children.Add(surface);
            overlay = new Canvas { ClipToBounds = true };              // editor overlay, no scrolling
            // Added after the surface so the editor is drawn on top of the cells.
            Children.Add(overlay);

            editor = new TextBox
            {
                Visibility = Visibility.Hidden, BorderThickness = new Thickness(2), Padding = new Thickness(4, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };
            editor.SetResourceReference(Control.BackgroundProperty, "Input");
            editor.SetResourceReference(Control.ForegroundProperty, "Text");
            editor.SetResourceReference(Control.BorderBrushProperty, "Focus");
            editor.SetResourceReference(Control.FontSizeProperty, "Fs.13");
            System.Windows.Automation.AutomationProperties.SetAutomationId(editor, "TableCellEditor");
            editor.PreviewKeyDown += EditorKey;
            // Leaving the editor while an edit is open commits it in place, with no cursor
            // movement.
            editor.LostKeyboardFocus += (_, _) => { if (vm != null && vm.Editing && !editor.IsKeyboardFocusWithin) Commit(0, 0); };
            overlay.Children.Add(editor);

            vbar = new ScrollBar { Orientation = Orientation.Vertical, SmallChange = 1, LargeChange = 10, Minimum = 0 };
            hbar = new ScrollBar { Orientation = Orientation.Horizontal, SmallChange = 40, LargeChange = 400, Minimum = 0 };
            SetColumn(vbar, 1);
            SetRow(hbar, 1);
            Children.Add(vbar);
            Children.Add(hbar);
            // The bar value is rounded to a whole row, e.g. 12.6 becomes TopRow 13.
            vbar.ValueChanged += (_, _) => { if (syncing || vm == null) return; surface.Scrolled(); vm.TopRow = (int)Math.Round(vbar.Value); surface.InvalidateVisual(); PlaceEditor(); };
            hbar.ValueChanged += (_, _) => { if (syncing || vm == null) return; surface.Scrolled(); vm.OffsetX = hbar.Value; surface.InvalidateVisual(); PlaceEditor(); };

            DataContextChanged += (_, e) => Attach(e.NewValue as TableVm);
            SizeChanged += (_, _) => SyncBars();
            Loaded += (_, _) =>
            {
                Attach(DataContext as TableVm);
                FocusSurface();
                // horizontal wheel (tilt / universal drivers) via the window hook
                hwnd = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                hwnd?.AddHook(Wheel);
            };
            Unloaded += (_, _) => { Attach(null); if (hwnd != null) { hwnd.RemoveHook(Wheel); hwnd = null; } };
        }

        System.Windows.Interop.HwndSource hwnd;
        public const int WmMouseHWheel = 0x020E;

        private System.IntPtr Wheel(System.IntPtr h, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (msg == WmMouseHWheel && vm != null && surface.IsMouseOver)
            {
                // The high word of wParam holds the signed wheel delta; the cast to short restores
                // its sign, so 0xFF88 becomes -120.
                short z = (short)((wParam.ToInt64() >> 16) & 0xFFFF);     // positive = right
                surface.ScrollSideways(z);
                PlaceEditor();
                handled = true;
            }
            // Zero is returned in every case; only the handled flag marks the message as consumed,
            // and only when the pointer is over the surface.
            return System.IntPtr.Zero;
        }

        /// <summary>Test hook: simulate a horizontal wheel (tilt / hwheel drivers).</summary>
        public void SimulateHWheel(int delta)
        {
            bool handled = false;
            // Scrolls the surface directly by the given delta.
            surface.ScrollSideways(delta);
            Wheel(System.IntPtr.Zero, 0, System.IntPtr.Zero, System.IntPtr.Zero, ref handled);
        }

        public TableVm Vm => vm;
        public TableSurface Surface => surface;
        public TextBox Editor => editor;
        public ScrollBar VBar => vbar;
        public ScrollBar HBar => hbar;

        private void Attach(TableVm v)
        {
            // Old VM handlers are removed before new ones are added so no VM keeps calling a
            // detached grid; OnChanged then resets the bars even when detaching to null.
            if (ReferenceEquals(v, vm)) return;
            if (vm != null)
            {
                vm.Changed -= OnChanged;
                vm.BeginEditRequest -= OnBeginEdit;
                vm.FocusGrid -= FocusSurface;
                vm.FocusSearch -= FocusSearchBox;
                vm.ScrollToColumn -= OnScrollTo;
            }
            vm = v;
            if (vm != null)
            {
                vm.Changed += OnChanged;
                vm.BeginEditRequest += OnBeginEdit;
                vm.FocusGrid += FocusSurface;
                vm.FocusSearch += FocusSearchBox;
                vm.ScrollToColumn += OnScrollTo;
            }
            OnChanged();
        }

        /// <summary>Called by the VM after it put the column at FocusCol (scroll/hide resolved).</summary>
        private void OnScrollTo(int colPos) { EnsureVisible(); }

        private void OnChanged()
        {
            // An edit ended on the VM side, such as a cancel or a switch of cell, hides the editor
            // here.
            if (vm != null && !vm.Editing && editor.Visibility == Visibility.Visible)
                editor.Visibility = Visibility.Hidden;
            SyncBars();
            surface.InvalidateVisual();
            PlaceEditor();
        }

        /// <summary>The TableView's own search box (search matches only the current table).</summary>
        private void FocusSearchBox()
        {
            // Climbs to the ancestor whose automation id is "TableView" so that only this table's
            // search box is found; with no such ancestor nothing is focused.
            DependencyObject view = this;
            while (view != null && !(view is FrameworkElement fe &&
                   System.Windows.Automation.AutomationProperties.GetAutomationId(fe) == "TableView"))
                view = System.Windows.Media.VisualTreeHelper.GetParent(view);
            var box = view == null ? null : FindBox(view);
            if (box != null) { box.Focus(); Keyboard.Focus(box); box.SelectAll(); }
        }

        /// <summary>
        /// Depth-first search returning the first visible box with either search id, so whichever
        /// of the normal and compact boxes is currently shown wins.
        /// </summary>
        private static TextBox FindBox(DependencyObject root)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is TextBox tb && tb.IsVisible &&
                    (System.Windows.Automation.AutomationProperties.GetAutomationId(tb) == "TableSearch" ||
                     System.Windows.Automation.AutomationProperties.GetAutomationId(tb) == "TableSearchCompact"))
                    return tb;
                var deeper = FindBox(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        public void FocusSurface()
        {
            // Dispatcher: after a row switch the previous table's editor is not rendered yet right
            // at this moment; focusing before the render errors (InvalidOperationException) and the
            // destination stays with the now hidden editor.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible) return;                       // table master closed: nothing to focus
                // While an edit is open the editor keeps focus.
                if (vm == null || !vm.Editing) { surface.Focus(); Keyboard.Focus(surface); }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public void SyncBars()
        {
            if (vm == null || vm.Model == null) { vbar.Maximum = 0; hbar.Maximum = 0; return; }
            // Stops the ValueChanged handlers from writing back into the VM while the bars are set
            // here.
            syncing = true;
            int vis = Math.Max(1, surface.VisibleRows);
            int total = vm.RowOrder.Count;
            // For example, 100 rows with 20 visible gives maximum 80, and a page step of 19 keeps
            // one row of overlap.
            vbar.Maximum = Math.Max(0, total - vis);
            vbar.ViewportSize = vis;
            vbar.LargeChange = Math.Max(1, vis - 1);
            // Clamps the VM's top row to the new range, e.g. after rows were filtered away.
            vm.TopRow = Math.Max(0, Math.Min(vm.TopRow, (int)vbar.Maximum));
            vbar.Value = vm.TopRow;

            double content = surface.ContentWidth;
            // The visible width excludes the name column: content 1500, surface 900 and names 200
            // give view 700, maximum 800 and page step 640.
            double view = Math.Max(1, surface.ActualWidth - surface.NameWidth);
            hbar.Maximum = Math.Max(0, content - view);
            hbar.ViewportSize = view;
            hbar.LargeChange = Math.Max(40, view - 60);
            vm.OffsetX = Math.Max(0, Math.Min(vm.OffsetX, hbar.Maximum));
            hbar.Value = vm.OffsetX;

            // Bars collapse when there is nothing to scroll.
            vbar.Visibility = vbar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
            hbar.Visibility = hbar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
            syncing = false;
        }

        /// <summary>Make the active cell visible (scrolls rows/columns).</summary>
        public void EnsureVisible()
        {
            if (vm == null || vm.Model == null) return;
            int vis = Math.Max(1, surface.VisibleRows);
            if (vm.FocusRow < vm.TopRow) vm.TopRow = vm.FocusRow;
            else if (vm.FocusRow >= vm.TopRow + vis) vm.TopRow = vm.FocusRow - vis + 1;

            double cx = surface.ColX(vm.FocusCol);
            double cw = surface.WidthAt(vm.FocusCol);
            double view = Math.Max(1, surface.ActualWidth - surface.NameWidth);
            if (cx < vm.OffsetX) vm.OffsetX = cx;
            else if (cx + cw > vm.OffsetX + view) vm.OffsetX = cx + cw - view;

            SyncBars();
            surface.InvalidateVisual();
        }

        // --- editor ---------------------------------------------------------------------------

        private void OnBeginEdit(string text)
        {
            // Scrolls first so that CellRect gives a visible rectangle when the editor is placed.
            EnsureVisible();
            editor.Text = text ?? "";
            editor.Visibility = Visibility.Visible;
            PlaceEditor();
            editor.Focus();
            Keyboard.Focus(editor);
            editor.CaretIndex = editor.Text.Length;
            // Selects everything only for the cell's current value, so the next keystroke replaces
            // it; an edit started by typing keeps the caret after the typed text.
            if (text != null && vm.EditText == text && !vm.EditFromTyping) editor.SelectAll();
        }

        private void PlaceEditor()
        {
            if (vm == null || !vm.Editing || editor.Visibility != Visibility.Visible) return;
            var r = surface.CellRect(vm.FocusRow, vm.FocusCol);
            // An empty rectangle means the focused cell is out of view, so the editor is hidden
            // rather than left floating.
            if (r.IsEmpty) { editor.Visibility = Visibility.Hidden; return; }
            Canvas.SetLeft(editor, r.X);
            Canvas.SetTop(editor, r.Y);
            editor.Width = Math.Max(40, r.Width);
            editor.Height = r.Height;
        }

        private void EditorKey(object sender, KeyEventArgs e)
        {
            if (vm == null) return;
            // Enter commits and moves one row down; Tab moves one column right, or left with
            // Shift.
            if (e.Key == Key.Return) { e.Handled = true; Commit(1, 0); return; }
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                Commit(0, shift ? -1 : +1);
                return;
            }
            // Escape discards the text, leaves the cursor where it is and returns focus to the
            // grid.
            if (e.Key == Key.Escape) { e.Handled = true; editor.Visibility = Visibility.Hidden; vm.CancelEdit(); FocusSurface(); }
        }

        /// <summary>Commit with movement (dr/dc = cell steps).</summary>
        private void Commit(int dr, int dc)
        {
            string text = editor.Text;
            // Hidden before CommitEdit so that the Changed event raised by the VM sees the editor
            // already closed.
            editor.Visibility = Visibility.Hidden;
            // The cursor moves only when CommitEdit returns true and vm.Ed.Main.Dialog is null;
            // otherwise it stays on the edited cell.
            if (vm.CommitEdit(text) && vm.Ed.Main.Dialog == null)
            {
                if (dr != 0 || dc != 0) { vm.MoveTo(vm.FocusRow + dr, vm.FocusCol + dc); EnsureVisible(); }
            }
            FocusSurface();
        }

        /// <summary>For the tests/the grid: commit an open edit.</summary>
        public void CommitIfEditing()
        {
            if (vm != null && vm.Editing) Commit(0, 0);
        }

        /// <summary>Tests: type into the current cell + Enter.</summary>
        public void TypeAndCommit(string text)
        {
            // Opens the edit through the VM, which raises BeginEditRequest, then overwrites the
            // editor text and commits without moving.
            vm.BeginEdit(text);
            editor.Text = text;
            Commit(0, 0);
        }
    }
}
