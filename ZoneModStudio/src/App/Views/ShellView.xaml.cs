/*
 * Code-behind for the shell that links window-level input to the MainVm it receives as
 * DataContext: the mouse back button, key presses, file drops and a compact layout toggle driven
 * by width. Each time the DataContext changes, it unhooks the old view model, hooks the new one
 * and hands it callbacks for focusing search, refocusing the dialog and revealing an element. When
 * the view model's Dialog property changes, it remembers the focus from outside the dialog layer,
 * moves focus into the dialog after layout, and restores the earlier focus once the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public ShellView()
        {
            InitializeComponent();
            SizeChanged += (s, e) =>
            {
                // Damped: inside the drag window the toggle only fires once the cold width has
                // held still, so a resize does not repaint each step of a long drag.
                Ui.Ui.SetCompact(Root, TextScale.Damped(e.NewSize.Width) < 1100);
            };
            // The mouse's back button steps back in the editor.
            PreviewMouseDown += (s, e) =>
            {
                // The back step runs only when no dialog is open and the command allows it;
                // marking the event handled keeps the click from reaching controls below.
                if (e.ChangedButton == MouseButton.XButton1 && current != null && current.Dialog == null
                    && current.EditorBackCmd.CanExecute(null))
                {
                    current.EditorBackCmd.Execute(null);
                    e.Handled = true;
                }
            };
            // Preview events tunnel from this control down, so the view model sees each key before
            // the focused control handles it.
            PreviewKeyDown += (s, e) => current?.NoteKey();
            PreviewDragOver += (s, e) =>
            {
                // Copy is offered only for file drops while the view model is in the app and no
                // dialog is open; the event is marked handled either way so child controls cannot
                // change the effect.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && current != null && current.InApp
                            && current.Dialog == null ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (s, e) =>
            {
                // Only a string array under FileDrop is passed on; any other payload is ignored.
                if (current != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                    && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                {
                    current.DropFiles(paths);
                    e.Handled = true;
                }
            };
            DataContextChanged += (s, e) =>
            {
                // Detaching from the previous view model first stops a replaced DataContext from
                // still calling OnVm on this view.
                if (current != null) current.PropertyChanged -= OnVm;
                current = e.NewValue as MainVm;
                if (current != null)
                {
                    current.FocusSearch = FocusSearch;
                    // The callback queues FocusDialog at Loaded priority so it runs after the
                    // dialog content has been laid out.
                    current.RefocusDialog = () => Dispatcher.BeginInvoke((Action)FocusDialog, DispatcherPriority.Loaded);
                    current.Reveal = RevealElement;
                    current.PropertyChanged += OnVm;
                }
            };
        }

        MainVm current;
        /// <summary>
        /// Element that had focus before the current dialog opened, or null.
        /// </summary>
        IInputElement beforeDialog;

        void OnVm(object sender, PropertyChangedEventArgs e)
        {
            // Only Dialog changes matter here; every other property change is ignored.
            if (e.PropertyName != "Dialog" || current == null) return;
            if (current.Dialog != null)
            {
                var was = Keyboard.FocusedElement;
                // Remember only a focus from outside the dialog layer; a focus already inside
                // it is not worth returning to.
                if (was is DependencyObject dinto && !IsInside(DialogLayer, dinto))
                    beforeDialog = was;
                Dispatcher.BeginInvoke((Action)FocusDialog, DispatcherPriority.Loaded);
            }
            else
            {
                // The saved element is copied and cleared at once, so a later dialog does not
                // start with a stale target.
                var back = beforeDialog;
                beforeDialog = null;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // While the dialog was open, the old element may have been hidden, disabled or
                    // detached from its window, so focus returns only if it is still visible,
                    // enabled and attached to a presentation source.
                    if (back is UIElement el && el.IsVisible && el.IsEnabled
                        && PresentationSource.FromVisual(el) != null)
                        Keyboard.Focus(el);
                }), DispatcherPriority.Loaded);
            }
        }

        // Walks up visual parents, or logical ones for elements that are not visuals.
        static bool IsInside(DependencyObject root, DependencyObject d)
        {
            // The root itself counts as inside; the loop ends when a parent lookup returns null.
            for (; d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (DependencyObject.ReferenceEquals(d, root)) return true;
            return false;
        }

        public void FocusDialog()
        {
            if (current?.Dialog == null) return;
            // Forcing layout builds the dialog's templates so the walks below find its controls
            // with current IsVisible values.
            DialogHost.UpdateLayout();
            Control target = null;

            // A dialog that knows where its work starts names that control; the first text box is
            // the fallback, then the primary button, then any button.
            if (current.Dialog is IFocusFirst pick && pick.FocusId != null)
                foreach (var c in Walk<Control>(DialogHost))
                    if (c.IsVisible && c.IsEnabled && AutomationProperties.GetAutomationId(c) == pick.FocusId)
                    { target = c; break; }
            if (target == null)
                foreach (var c in Walk<Control>(DialogHost))
                    if (c is TextBox tb && tb.IsVisible && tb.IsEnabled && !tb.IsReadOnly) { target = tb; break; }
            // Primary means either the button's IsDefault or an ActionVm context marked IsPrimary.
            if (target == null)
                foreach (var b in Walk<Button>(DialogHost))
                    if (b.IsVisible && b.IsEnabled && (b.IsDefault || b.DataContext is ActionVm av && av.IsPrimary))
                    { target = b; break; }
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
        /// Depth-first over the visual tree with each parent before its children, so "first" in the
        /// searches above means first in this order.
        /// </summary>
        static IEnumerable<T> Walk<T>(DependencyObject root) where T : DependencyObject
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(root, i);
                if (c is T t) yield return t;
                foreach (T d in Walk<T>(c)) yield return d;
            }
        }

        public Grid RootGrid => Root;

        static void Hover(object sender)
        {
            // A toast counts as hovered while the mouse is over it or keyboard focus is inside it;
            // both handlers recompute this from the element's current state.
            if (sender is FrameworkElement fe && fe.DataContext is ToastVm t)
                t.Hovered = fe.IsMouseOver || fe.IsKeyboardFocusWithin;
        }
        void ToastHover(object sender, MouseEventArgs e) => Hover(sender);
        void ToastFocus(object sender, DependencyPropertyChangedEventArgs e) => Hover(sender);


        void OnDrawerBackdrop(object sender, MouseButtonEventArgs e)
        {
            // Clicking the backdrop closes the drawer by clearing it on the view model.
            if (current != null) current.Drawer = null;
        }

        public void FocusSearch()
        {
            // Queued on the dispatcher so the search box is focused after the current handler
            // returns.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var box = Find<TextBox>(this, "SearchBox");
                if (box != null)
                {
                    box.Focus();
                    Keyboard.Focus(box);
                    // Selecting all lets typing replace the previous query.
                    box.SelectAll();
                }
            }));
        }

        // Brings the first visible element with this automation id (and, when given, this
        // accessible name) into view and focuses it.
        public void RevealElement(string id, string name)
        {
            // Layout is updated so IsVisible is current before the walk.
            UpdateLayout();
            foreach (var el in Walk<FrameworkElement>(this))
            {
                if (!el.IsVisible) continue;
                if (AutomationProperties.GetAutomationId(el) != id) continue;
                // A null name matches any accessible name.
                if (name != null && AutomationProperties.GetName(el) != name) continue;
                el.BringIntoView();
                if (el.Focusable) el.Focus();
                return;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree by element Name; returns the first match, or null
        /// when nothing matches or root is null.
        /// </summary>
        public static TE Find<TE>(DependencyObject root, string name) where TE : FrameworkElement
        {
            if (root == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is TE hit && hit.Name == name) return hit;
                var deep = Find<TE>(c, name);
                if (deep != null) return deep;
            }
            return null;
        }
    }
}
