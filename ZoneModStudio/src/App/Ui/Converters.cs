/*
 * Provides two WPF helpers for the column-picking screens. The Room converter turns an available
 * viewport size into a clamped size. The ColumnListKeys attached property wires keyboard handling
 * into a ListBox, and adds drag reordering when the list is marked "chosen". Drag state lives in
 * two static fields that DragStart fills, DragMove consumes and clears, and DragDrop then resolves
 * into a sheet.MoveTo call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Globalization;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Returns viewport minus a reserved room, capped and floored at 72, e.g. parameter "200|600"
    /// with viewport 1000 gives min(600, 800) = 600 and viewport 250 gives max(72, 50) = 72.
    /// </summary>
    public sealed class Room : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is "room" or "room|cap" in invariant-culture numbers, and a malformed
            // number makes double.Parse throw; without a parameter the room is 200 and there is no
            // cap.
            var cfg = parameter as string ?? "200";
            var parts = cfg.Split('|');
            var room = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var cap = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : double.PositiveInfinity;
            var viewport = value is double d ? d : double.NaN;
            // Before layout the viewport is unknown or zero, so the cap is returned, which is
            // positive infinity when no cap was given.
            if (double.IsNaN(viewport) || viewport <= 0) return cap;
            return Math.Max(72, Math.Min(cap, viewport - room));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// <summary>Keyboard for the descriptor lists.</summary>
    public static class ColumnListKeys
    {
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.RegisterAttached("Mode", typeof(string), typeof(ColumnListKeys),
            new PropertyMetadata(null, OnMode));
        public static string GetMode(DependencyObject d) => (string)d.GetValue(ModeProperty);
        public static void SetMode(DependencyObject d, string v) => d.SetValue(ModeProperty, v);

        /// <summary>
        /// Every handler is detached first so that setting Mode again never subscribes twice; null
        /// leaves the list with no handlers, and only "chosen" gets the drag handlers.
        /// </summary>
        private static void OnMode(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox lb) return;
            lb.PreviewKeyDown -= Key;
            lb.PreviewMouseLeftButtonDown -= DragStart;
            lb.PreviewMouseMove -= DragMove;
            lb.Drop -= DragDrop;
            lb.DragOver -= DragOver;
            if (e.NewValue == null) return;
            lb.PreviewKeyDown += Key;
            if ((string)e.NewValue == "chosen")
            {
                lb.AllowDrop = true;
                lb.PreviewMouseLeftButtonDown += DragStart;
                lb.PreviewMouseMove += DragMove;
                lb.Drop += DragDrop;
                lb.DragOver += DragOver;
            }
        }

        // --- drag to reorder the chosen list (custom order by drag) ---------------------------

        static Point dragFrom;
        /// <summary>
        /// Static, so shared by every list using this property; holds the item under the press
        /// until the pointer has moved far enough to start a drag.
        /// </summary>
        static ChosenColVm dragItem;

        /// <summary>
        /// Walks up the visual tree from the hit element to its ListBoxItem; returns null for empty
        /// space, for anything outside an item, or for a press on a button inside an item.
        /// </summary>
        private static ChosenColVm ItemAt(ListBox lb, Point p)
        {
            var element = lb.InputHitTest(p) as DependencyObject;
            while (element != null && element is not ListBoxItem)
            {
                if (element is ButtonBase) return null;   // the move buttons do not start a drag
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }
            return (element as ListBoxItem)?.DataContext as ChosenColVm;
        }

        private static void DragStart(object sender, MouseButtonEventArgs e)
        {
            var lb = (ListBox)sender;
            dragFrom = e.GetPosition(lb);
            dragItem = ItemAt(lb, dragFrom);
        }

        private static void DragMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var lb = (ListBox)sender;
            // No drag without a pressed item, e.g. after the press fell on a move button or empty
            // space.
            if (dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(lb);
            if (Math.Abs(p.X - dragFrom.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - dragFrom.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var item = dragItem;
            // Cleared before the drag starts so the same press cannot start a second drag.
            dragItem = null;
            System.Windows.DragDrop.DoDragDrop(lb, new DataObject(typeof(ChosenColVm), item), DragDropEffects.Move);
        }

        private static void DragOver(object sender, DragEventArgs e)
        {
            // Only ChosenColVm payloads are accepted; any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(typeof(ChosenColVm)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private static void DragDrop(object sender, DragEventArgs e)
        {
            var lb = (ListBox)sender;
            var src = e.Data.GetData(typeof(ChosenColVm)) as ChosenColVm;
            var sheet = lb.DataContext as ColumnsSheetVm;
            if (src == null || sheet == null) return;
            var p = e.GetPosition(lb);
            var target = ItemAt(lb, p);
            // dropping below the last row puts the column at the end
            var idx = target == null ? sheet.ChosenCount : sheet.IndexOf(target);
            if (target != null && lb.ItemContainerGenerator.ContainerFromItem(target) is ListBoxItem container)
                if (e.GetPosition(container).Y > container.ActualHeight / 2) idx++;   // lower half -> after
            sheet.MoveTo(src.Key, idx);
            e.Handled = true;
        }

        private static void Key(object sender, KeyEventArgs e)
        {
            var lb = (ListBox)sender;
            var mode = GetMode(lb);
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so this
            // unwrapping is what lets Alt+Up/Down match.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

            if (mode == "available" && (key == System.Windows.Input.Key.Space || key == System.Windows.Input.Key.Return)
                && lb.SelectedItem is ColLineVm line)
            {
                // Headers fold or unfold their group, source lines add their source only when the
                // command allows it, and plain column lines get checked.
                if (line.IsHeader) line.ToggleGroupCmd.Execute(null);
                else if (line.IsSource) { if (line.AddSourceCmd.CanExecute(null)) line.AddSourceCmd.Execute(null); }
                else line.IsChecked = key == System.Windows.Input.Key.Return || !line.IsChecked;   // Space toggles, Enter checks
                e.Handled = true;
            }
            else if (mode == "chosen" && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 &&
                     (key == System.Windows.Input.Key.Up || key == System.Windows.Input.Key.Down) && lb.SelectedItem is ChosenColVm chosen)
            {
                var cmd = key == System.Windows.Input.Key.Up ? chosen.UpCmd : chosen.DownCmd;
                // Handled is set only when the move ran, so Alt+Up at the top or Alt+Down at the
                // bottom falls through to default handling.
                if (cmd.CanExecute(null))
                {
                    var keep = chosen.Key;
                    cmd.Execute(null);
                    // re-find the moved column in the rebuilt chosen list and keep its focus
                    foreach (var item in lb.Items)
                        if (item is ChosenColVm c && c.Key.Equals(keep))
                        {
                            lb.SelectedItem = c;
                            lb.ScrollIntoView(c);
                            // Forces layout so the container for the re-found item exists before
                            // ContainerFromItem is asked for it.
                            lb.UpdateLayout();
                            if (lb.ItemContainerGenerator.ContainerFromItem(c) is ListBoxItem container)
                                container.Focus();
                            break;
                        }
                    e.Handled = true;
                }
            }
        }
    }
}
