/*
 * Connects the shell control to whichever MainVm is its data context. It routes the mouse back
 * button, file drag-and-drop and drawer backdrop clicks to that view model, and switches a compact
 * layout by width. When the view model's Dialog becomes non-null, it remembers the focused element
 * outside the dialog layer and, once layout runs, focuses a chosen control in the dialog. When
 * Dialog is cleared it returns focus to the remembered element if that element can still take it.
 * Walk and Find search the visual tree depth-first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Views
{
    public partial class ShellView : UserControl
    {
        /// <summary>
        /// Holds the element that had keyboard focus before a dialog opened. It is recorded only if
        /// it lies outside DialogLayer, and it is cleared when the dialog closes.
        /// </summary>
        private IInputElement? beforeDialog;
        /// <summary>
        /// Holds the data context when it is a MainVm and its PropertyChanged is hooked to OnVm; it
        /// is null for any other data context.
        /// </summary>
        private MainVm? current;

        public ShellView()
        {
            InitializeComponent();
            // Compact mode is on whenever TextScale.Damped of the new width is below 1100.
            SizeChanged += (s, e) => Ui.Ui.SetCompact(Root, Ui.TextScale.Damped(e.NewSize.Width) < 1100);
            PreviewMouseDown += (s, e) =>
            {
                // Being a preview handler, this runs before child controls see XButton1. The back
                // command runs only when no dialog is open and the command can execute.
                if (e.ChangedButton == MouseButton.XButton1 && current != null && current.Dialog == null
                    && current.EditorBackCmd.CanExecute(null))
                {
                    current.EditorBackCmd.Execute(null);
                    e.Handled = true;
                }
            };
            PreviewDragOver += (s, e) =>
            {
                // Copy is offered only for file drops while InApp is true and no dialog is shown;
                // every other drag gets None.
                e.Effects = (e.Data.GetDataPresent(DataFormats.FileDrop) && current != null && current.InApp && current.Dialog == null)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (s, e) =>
            {
                if (current != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                    && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                {
                    current.DropFiles(paths);
                    e.Handled = true;
                }
            };
            DataContextChanged += (s, e) =>
            {
                // Unhooking the old view model first stops a replaced MainVm from still calling
                // OnVm.
                if (current != null) current.PropertyChanged -= OnVm;
                current = e.NewValue as MainVm;
                if (current != null)
                {
                    current.FocusSearch = FocusSearch;
                    current.PropertyChanged += OnVm;
                }
            };
        }

        private void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Dialog matter here.
            if (e.PropertyName != "Dialog" || current == null) return;
            if (current.Dialog != null)
            {
                var f = Keyboard.FocusedElement;
                // Focus already inside the dialog layer is not recorded, so going from one dialog
                // straight to another keeps the focus from before the first.
                if (f is DependencyObject d && !IsInside(DialogLayer, d)) beforeDialog = f;

                // Loaded priority lets the dialog's visuals be built before FocusDialog searches
                // them.
                Dispatcher.BeginInvoke(new Action(FocusDialog), DispatcherPriority.Loaded);
            }
            else
            {
                // Copying and clearing the field now means the next dialog starts with no leftover
                // element.
                var back = beforeDialog;
                beforeDialog = null;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Focus is restored only if the element is still visible, enabled and attached
                    // to a presentation source; otherwise it stays where it is.
                    if (back is UIElement el && el.IsVisible && el.IsEnabled &&
                        PresentationSource.FromVisual(el) != null)
                        Keyboard.Focus(el);
                }), DispatcherPriority.Loaded);
            }
        }

        private static bool IsInside(DependencyObject root, DependencyObject? d)
        {
            // Visual and Visual3D nodes climb by visual parent; any other node, such as a content
            // element, climbs by logical parent.
            for (; d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d))
                if (d == root) return true;
            return false;
        }

        public void FocusDialog()
        {
            if (current == null || current.Dialog == null) return;
            // Forcing layout makes IsVisible reflect the newly shown dialog.
            DialogHost.UpdateLayout();

            Control? target = null;
            // Candidates are tried in order: the IFocusFirst automation id, then the first
            // editable TextBox, then a default or primary button, then any usable button.
            if (current.Dialog is IFocusFirst foc && foc.FocusId != null)
                foreach (var c in Walk<Control>(DialogHost))
                    if (c.IsVisible && c.IsEnabled && AutomationProperties.GetAutomationId(c) == foc.FocusId)
                    { target = c; break; }

            // First typeable field: the dialog opens ready to type, never
            // on a button you will not notice.
            if (target == null)
                foreach (var c in Walk<Control>(DialogHost))
                    if (c is TextBox tb && tb.IsVisible && tb.IsEnabled && !tb.IsReadOnly)
                    { target = tb; break; }

            // Otherwise prefer the flagged primary action over a destructive
            // Cancel.
            if (target == null)
                foreach (var b in Walk<Button>(DialogHost))
                    if (b.IsVisible && b.IsEnabled &&
                        (b.IsDefault || (b.DataContext is ActionVm av && av.IsPrimary)))
                    { target = b; break; }

            // The last resort is the first visible, enabled button in tree order.
            if (target == null)
                foreach (var b in Walk<Button>(DialogHost))
                    if (b.IsVisible && b.IsEnabled) { target = b; break; }

            if (target != null)
            {
                target.Focus();
                Keyboard.Focus(target);
            }
        }

        /// <summary>
        /// Depth-first pre-order: a match is yielded before its own descendants, which are still
        /// searched.
        /// </summary>
        private static IEnumerable<T> Walk<T>(DependencyObject root) where T : DependencyObject
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t) yield return t;
                foreach (var x in Walk<T>(c)) yield return x;
            }
        }

        public Grid RootGrid => Root;

        private void OnDrawerBackdrop(object sender, MouseButtonEventArgs e)
        {
            // Clearing Drawer closes the drawer when its backdrop is clicked.
            if (current != null) current.Drawer = null;
        }

        public void FocusSearch()
        {
            // Deferring the lookup lets a search box that is not in the tree yet be created first.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (Find<TextBox>(this, "SearchBox") is { } sb)
                {
                    sb.Focus();
                    Keyboard.Focus(sb);
                    sb.SelectAll();
                }
            }));
        }

        /// <summary>
        /// Returns the first depth-first element of the given type whose Name matches, or null when
        /// root is null or nothing matches.
        /// </summary>
        public static TE? Find<TE>(DependencyObject? root, string name) where TE : FrameworkElement
        {
            if (root == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is TE fe && fe.Name == name) return fe;
                var found = Find<TE>(c, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
