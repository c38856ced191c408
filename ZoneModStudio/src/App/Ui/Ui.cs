/*
 * Holds attached properties that templates bind to, and wires class-wide input handling once, in
 * the static constructor, for every TextBox and Button. Setting HoverCommand, DropCommand or
 * BlurCommand subscribes handlers on the element, and clearing it unsubscribes them. Each handler
 * reads the command back from the element when its event fires. Arrow keys, Page keys, Ctrl+wheel
 * and the StepUp/StepDown commands all end in Step calls on a data context that implements
 * IStepper, gated by the Number property and read-only state. Value converters and a template
 * selector below serve the same templates.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Attached state read by the style sheet's templates as bindings, plus the
    /// class-wide input handling for text boxes and menu buttons.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Most of these properties only store values for the style sheet's bindings, and no code
        /// here reacts when they change. Number is the exception on the read side, checked by the
        /// key and wheel handlers. Appear is the exception on the write side, since its change
        /// callback starts animations.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.RegisterAttached("Glyph", typeof(Geometry), typeof(Ui), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty TrailProperty =
            DependencyProperty.RegisterAttached("Trail", typeof(Geometry), typeof(Ui), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Defaults to "info", so a template bound to Tone gets that string on elements that never
        /// set it.
        /// </summary>
        public static readonly DependencyProperty ToneProperty =
            DependencyProperty.RegisterAttached("Tone", typeof(string), typeof(Ui), new FrameworkPropertyMetadata("info"));

        /// <summary>
        /// Inherits, so setting it once on a container gives every descendant the same value unless
        /// a descendant sets its own.
        /// </summary>
        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty ErrorProperty =
            DependencyProperty.RegisterAttached("Error", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.RegisterAttached("Unit", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CountProperty =
            DependencyProperty.RegisterAttached("Count", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty KeycapProperty =
            DependencyProperty.RegisterAttached("Keycap", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Gates NumberKeys and Wheel. Without it, a text box's arrow, Page and wheel input keeps
        /// its normal behaviour even when the data context can step.
        /// </summary>
        public static readonly DependencyProperty NumberProperty =
            DependencyProperty.RegisterAttached("Number", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty DecNameProperty =
            DependencyProperty.RegisterAttached("DecName", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IncNameProperty =
            DependencyProperty.RegisterAttached("IncName", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The callback runs only when the value actually changes. Only a change to true wires the
        /// animations, in OnAppear.
        /// </summary>
        public static readonly DependencyProperty AppearProperty =
            DependencyProperty.RegisterAttached("Appear", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(
                false, OnAppear));

        /// Runs the command with a bool: true while the element is hovered or holds
        /// keyboard focus, false once it has neither.
        public static readonly DependencyProperty HoverCommandProperty =
            DependencyProperty.RegisterAttached("HoverCommand", typeof(ICommand), typeof(Ui),
                new FrameworkPropertyMetadata(null, OnHoverCommand));

        /// A single file dropped on the element: its path goes to the command, which
        /// decides whether it accepts it.
        public static readonly DependencyProperty DropCommandProperty =
            DependencyProperty.RegisterAttached("DropCommand", typeof(ICommand), typeof(Ui),
                new FrameworkPropertyMetadata(null, OnDropCommand));

        /// On losing keyboard focus, pushes a text box's text to its source and then
        /// runs the command.
        public static readonly DependencyProperty BlurCommandProperty =
            DependencyProperty.RegisterAttached("BlurCommand", typeof(ICommand), typeof(Ui),
                new FrameworkPropertyMetadata(null, OnBlurCommand));

        /// Class-bound commands, so every text box and button carries them without
        /// attaching anything.
        public static readonly RoutedCommand Clear = new RoutedCommand("Clear", typeof(Ui));
        public static readonly RoutedCommand StepUp = new RoutedCommand("StepUp", typeof(Ui));
        public static readonly RoutedCommand StepDown = new RoutedCommand("StepDown", typeof(Ui));
        public static readonly RoutedCommand OpenMenu = new RoutedCommand("OpenMenu", typeof(Ui));

        // Global switch for the rise and pulse animations.
        public static bool Motion = true;

        // Read the live keyboard modifiers (Shift for ten-steps, Ctrl for the wheel).
        public static bool RealKeys = true;

        /// <summary>
        /// Runs once, the first time Ui is touched, and from then on the bindings and handlers
        /// apply to every TextBox or Button in the process. Until then none of the class behaviour
        /// exists, which is why Touch is there.
        /// </summary>
        static Ui()
        {
            // After emptying the text, focus moves back into the box, so typing can continue
            // there.
            CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(Clear,
                (s, e) => { TextBox t = (TextBox)s; t.Clear(); t.Focus(); }));
            // StepUp and StepDown pass one step each way. Step may turn that into ten when Shift
            // is held.
            CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(StepUp,
                (s, e) => Step((TextBox)s, 1)));
            CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(StepDown,
                (s, e) => Step((TextBox)s, -1)));
            // Opens the button's context menu above it, sharing the button's data context.
            CommandManager.RegisterClassCommandBinding(typeof(Button), new CommandBinding(OpenMenu,
                (s, e) =>
                {
                    Button b = (Button)s;
                    if (b.ContextMenu != null)
                    {
                        b.ContextMenu.PlacementTarget = b;
                        b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                        b.ContextMenu.DataContext = b.DataContext;
                        b.ContextMenu.IsOpen = true;
                    }
                }));
            // Two PreviewKeyDown handlers are registered for TextBox, NumberKeys first. The second
            // skips any key already marked handled, so a key NumberKeys consumed is not looked at
            // again for undo.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(NumberKeys));
            // Marking a passed Ctrl+Z/Y handled keeps the TextBox's own undo or redo from also
            // running.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent,
                new KeyEventHandler((s, e) => { if (!e.Handled && PassUndo((TextBox)s, e.Key, Keyboard.Modifiers)) e.Handled = true; }));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(NumberWheel));
        }

        public static void Touch() { } // Forces the static constructor to run.

        public static ICommand GetHoverCommand(DependencyObject d) { return (ICommand)d.GetValue(HoverCommandProperty); }
        public static void SetHoverCommand(DependencyObject d, ICommand v) { d.SetValue(HoverCommandProperty, v); }

        /// <summary>
        /// Unsubscribing before subscribing means that replacing one command with another leaves
        /// exactly one subscription per event. Setting null only detaches. Elements that are not
        /// UIElements are ignored.
        /// </summary>
        static void OnHoverCommand(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = d as UIElement;
            if (el == null) return;
            el.MouseEnter -= HoverIn;
            el.MouseLeave -= HoverOut;
            el.IsKeyboardFocusWithinChanged -= HoverFocus;
            if (e.NewValue != null)
            {
                el.MouseEnter += HoverIn;
                el.MouseLeave += HoverOut;
                el.IsKeyboardFocusWithinChanged += HoverFocus;
            }
        }

        /// <summary>
        /// The command is looked up at event time, so a rebound command takes effect without
        /// resubscribing. CanExecute and Execute both get the same bool.
        /// </summary>
        static void Hover(object sender, bool on)
        {
            DependencyObject d = sender as DependencyObject;
            ICommand c = d == null ? null : GetHoverCommand(d);
            if (c != null && c.CanExecute(on)) c.Execute(on);
        }

        static void HoverIn(object sender, MouseEventArgs e)
        {
            Hover(sender, true);
        }

        /// <summary>
        /// Leaving with the mouse while focus is still inside reports true again, not false. For
        /// example, tab into the element, move the mouse in and then out, and the command sees
        /// true, true.
        /// </summary>
        static void HoverOut(object sender, MouseEventArgs e)
        {
            UIElement el = sender as UIElement;
            Hover(sender, el != null && el.IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Losing focus while the pointer is still over the element also reports true. False is
        /// sent only when neither hover nor focus remains. The command can therefore receive
        /// repeated trues, not just transitions.
        /// </summary>
        static void HoverFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = sender as UIElement;
            Hover(sender, (bool)e.NewValue || (el != null && el.IsMouseOver));
        }

        public static ICommand GetDropCommand(DependencyObject d) { return (ICommand)d.GetValue(DropCommandProperty); }
        public static void SetDropCommand(DependencyObject d, ICommand v) { d.SetValue(DropCommandProperty, v); }

        /// <summary>
        /// AllowDrop follows the command, so the element accepts drags only while a command is set.
        /// Handlers are removed first, the same way as for HoverCommand.
        /// </summary>
        static void OnDropCommand(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = d as UIElement;
            if (el == null) return;
            el.DragOver -= DragOverFile;
            el.Drop -= DroppedFile;
            el.AllowDrop = e.NewValue != null;
            if (e.NewValue != null)
            {
                el.DragOver += DragOverFile;
                el.Drop += DroppedFile;
            }
        }

        /// <summary>
        /// Returns the path only when the drag carries file-drop data with exactly one entry. No
        /// files, several files or non-file data all give null.
        /// </summary>
        static string DroppedPath(DragEventArgs e)
        {
            string[] files = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            if (files == null || files.Length != 1) return null;
            return files[0];
        }

        /// <summary>
        /// Asks CanExecute with the path on every DragOver, showing Copy only on acceptance.
        /// Marking the event handled stops it bubbling, so ancestors cannot override the effect
        /// chosen here.
        /// </summary>
        static void DragOverFile(object sender, DragEventArgs e)
        {
            ICommand c = GetDropCommand((DependencyObject)sender);
            string path = DroppedPath(e);
            e.Effects = c == null || path == null || !c.CanExecute(path) ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        /// <summary>
        /// The drop is marked handled even when the command refuses it, so ancestors never receive
        /// this drop.
        /// </summary>
        static void DroppedFile(object sender, DragEventArgs e)
        {
            ICommand c = GetDropCommand((DependencyObject)sender);
            string path = DroppedPath(e);
            if (c != null && path != null && c.CanExecute(path)) c.Execute(path);
            e.Handled = true;
        }

        public static ICommand GetBlurCommand(DependencyObject d) { return (ICommand)d.GetValue(BlurCommandProperty); }
        public static void SetBlurCommand(DependencyObject d, ICommand v) { d.SetValue(BlurCommandProperty, v); }

        /// <summary>
        /// Same remove-then-add pattern, keeping a single LostKeyboardFocus subscription per
        /// element.
        /// </summary>
        static void OnBlurCommand(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = d as UIElement;
            if (el == null) return;
            el.LostKeyboardFocus -= Blurred;
            if (e.NewValue != null) el.LostKeyboardFocus += Blurred;
        }

        /// <summary>
        /// The explicit UpdateSource runs before the command, so the bound source already holds the
        /// final text when the command reads it. Elements that are not text boxes just run the
        /// command. The command parameter is always null.
        /// </summary>
        static void Blurred(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);
                if (be != null) be.UpdateSource();
            }
            ICommand c = GetBlurCommand((DependencyObject)sender);
            if (c != null && c.CanExecute(null)) c.Execute(null);
        }

        public static Geometry GetGlyph(DependencyObject d) { return (Geometry)d.GetValue(GlyphProperty); }
        public static void SetGlyph(this DependencyObject d, Geometry v) { d.SetValue(GlyphProperty, v); }

        public static Geometry GetTrail(DependencyObject d) { return (Geometry)d.GetValue(TrailProperty); }
        public static void SetTrail(DependencyObject d, Geometry v) { d.SetValue(TrailProperty, v); }

        public static string GetPlaceholder(DependencyObject d) { return (string)d.GetValue(PlaceholderProperty); }
        public static void SetPlaceholder(DependencyObject d, string v) { d.SetValue(PlaceholderProperty, v); }

        public static string GetTone(DependencyObject d) { return (string)d.GetValue(ToneProperty); }
        public static void SetTone(DependencyObject d, string v) { d.SetValue(ToneProperty, v); }

        public static bool GetCompact(DependencyObject d) { return (bool)d.GetValue(CompactProperty); }
        public static void SetCompact(DependencyObject d, bool v) { d.SetValue(CompactProperty, v); }

        public static bool GetError(DependencyObject d) { return (bool)d.GetValue(ErrorProperty); }
        public static void SetError(DependencyObject d, bool v) { d.SetValue(ErrorProperty, v); }

        public static string GetUnit(DependencyObject d) { return (string)d.GetValue(UnitProperty); }
        public static void SetUnit(DependencyObject d, string v) { d.SetValue(UnitProperty, v); }

        public static string GetCount(DependencyObject d) { return (string)d.GetValue(CountProperty); }
        public static void SetCount(DependencyObject d, string v) { d.SetValue(CountProperty, v); }

        public static string GetKeycap(DependencyObject d) { return (string)d.GetValue(KeycapProperty); }
        public static void SetKeycap(DependencyObject d, string v) { d.SetValue(KeycapProperty, v); }

        public static bool GetNumber(DependencyObject d) { return (bool)d.GetValue(NumberProperty); }
        public static void SetNumber(DependencyObject d, bool v) { d.SetValue(NumberProperty, v); }

        public static string GetDecName(DependencyObject d) { return (string)d.GetValue(DecNameProperty); }
        public static void SetDecName(DependencyObject d, string v) { d.SetValue(DecNameProperty, v); }

        public static string GetIncName(DependencyObject d) { return (string)d.GetValue(IncNameProperty); }
        public static void SetIncName(DependencyObject d, string v) { d.SetValue(IncNameProperty, v); }

        public static bool GetAppear(DependencyObject d) { return (bool)d.GetValue(AppearProperty); }
        public static void SetAppear(DependencyObject d, bool v) { d.SetValue(AppearProperty, v); }

        /// <summary>
        /// Only a change to true subscribes, and the lambdas capture fe. Loaded can fire again if
        /// the element is reloaded into the tree, rising again each time. A DataContextChanged
        /// before the first load is skipped, leaving only the first-load rise of 8 px over 160 ms.
        /// Later changes rise 6 px over 140 ms.
        /// </summary>
        static void OnAppear(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement fe = d as FrameworkElement;
            if (fe == null || !(bool)e.NewValue) return;
            // Rises on first load, and again (shorter) whenever the data context changes.
            fe.Loaded += (s, a) => Rise(fe, 8d, 160);
            fe.DataContextChanged += (s, a) => { if (fe.IsLoaded) Rise(fe, 6d, 140); };
        }

        /// Content rising through its own render transform while fading in, so
        /// layout is untouched. Eases out, no overshoot.
        public static void Rise(FrameworkElement fe, double dy, int ms)
        {
            // When skipped, the element keeps its current transform and opacity untouched.
            if (!Motion || !SystemParameters.ClientAreaAnimation) return;
            // Replaces any RenderTransform already set on the element. With dy 8 the content
            // starts 8 px low and eases up to 0.
            TranslateTransform t = new TranslateTransform(0d, dy);
            fe.RenderTransform = t;
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(dy, 0d, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
            // Both animations share duration and easing, so the slide and the fade finish
            // together. Their end values of 0 offset and opacity 1 stay held by the animation
            // afterwards.
            fe.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
        }

        /// Animates the border's background from `from` to `to`, then clears the
        /// local background again.
        public static void Pulse(Border b, Brush from, Brush to)
        {
            // A null border, motion switched off or system animation disabled leaves the
            // background exactly as it was.
            if (b == null || !Motion || !SystemParameters.ClientAreaAnimation) return;
            // Only solid colours can be interpolated here. A gradient or a null brush on either
            // side skips the pulse with no change.
            if (from as SolidColorBrush == null || to as SolidColorBrush == null) return;
            // A frozen resource brush cannot be animated, so the animating brush is a copy on the border.
            SolidColorBrush b2 = new SolidColorBrush(((SolidColorBrush)from).Color);
            b.Background = b2;
            ColorAnimation ca = new ColorAnimation(((SolidColorBrush)from).Color, ((SolidColorBrush)to).Color,
                TimeSpan.FromMilliseconds(600)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            // Clearing the local value lets the border's styled or bound background show again
            // after 600 ms. The `to` brush is only a target colour and is never assigned to the
            // border.
            ca.Completed += (s, e) => b.ClearValue(Border.BackgroundProperty);
            b2.BeginAnimation(SolidColorBrush.ColorProperty, ca);
        }

        /// <summary>
        /// Does nothing when the data context is not an IStepper. For example, StepDown with Shift
        /// held and RealKeys on calls Step(-10).
        /// </summary>
        static void Step(TextBox tb, int times)
        {
            IStepper s = tb.DataContext as IStepper;
            // Shift held multiplies the step by ten.
            if (s != null)
            {
                if (RealKeys && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
                    times *= 10;
                s.Step(times);
            }
        }

        /// <summary>
        /// Runs only on editable boxes marked Number whose data context is an IStepper. Up and Down
        /// step by 1, or by 10 with Shift. PageUp and PageDown always step by 10. Any other key
        /// leaves step at 0 and passes through untouched.
        /// </summary>
        static void NumberKeys(object sender, KeyEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            IStepper s;
            if (!GetNumber(tb) || tb.IsReadOnly || (s = tb.DataContext as IStepper) == null) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            int step = 0;
            switch (e.Key)
            {
                case Key.Up: step = shift ? 10 : 1; break;
                case Key.Down: step = shift ? -10 : -1; break;
                case Key.PageUp: step = 10; break;
                case Key.PageDown: step = -10; break;
            }
            if (step != 0)
            {
                s.Step(step);
                // After stepping, the caret goes to the end of the current text. The key is marked
                // handled so the TextBox does not also move the caret.
                tb.CaretIndex = tb.Text.Length;
                e.Handled = true;
            }
        }

        /// True on a Ctrl+Z/Y while the box holds no pending edit: the key then goes
        /// to the nearest ancestor's matching key binding instead of the box's own undo.
        public static bool PassUndo(TextBox tb, Key key, ModifierKeys mods)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+Z returns false and the box
            // handles it itself.
            if (mods != ModifierKeys.Control || (key != Key.Z && key != Key.Y))
                return false;
            IPendingText p = tb.DataContext as IPendingText;
            // Without an IPendingText data context, or with an unsaved edit pending, the box keeps
            // its own undo.
            if (p == null || p.Dirty) return false;
            // Every ancestor, first hit wins.
            for (DependencyObject o = VisualTreeHelper.GetParent(tb); o != null; o = VisualTreeHelper.GetParent(o))
            {
                UIElement ui = o as UIElement;
                if (ui != null)
                    foreach (object b in ui.InputBindings)
                    {
                        KeyBinding kb = b as KeyBinding;
                        if (kb != null && kb.Key == key && kb.Modifiers == ModifierKeys.Control && kb.Command != null)
                        {
                            // Returns true once a match is found, even if CanExecute refused. The
                            // key is then swallowed and the box's own undo does not run.
                            if (kb.Command.CanExecute(kb.CommandParameter)) kb.Command.Execute(kb.CommandParameter);
                            return true;
                        }
                    }
            }
            // No matching binding in any ancestor, so the box keeps its normal undo/redo.
            return false;
        }

        /// Ctrl+wheel on a focused, editable numeric box steps it by one.
        public static bool Wheel(TextBox tb, int delta, ModifierKeys mods)
        {
            IStepper s;
            // Unlike PassUndo, any modifier set containing Control qualifies, so Ctrl+Shift+wheel
            // still steps. The box must hold keyboard focus, so hovering over an unfocused box
            // scrolls as usual.
            if (delta == 0 || (mods & ModifierKeys.Control) == 0 || !GetNumber(tb) || tb.IsReadOnly
                || !tb.IsKeyboardFocusWithin || (s = tb.DataContext as IStepper) == null) return false;
            // Only the sign of the delta counts: 120 and 240 both step once upward.
            s.Step(delta > 0 ? 1 : -1);
            return true;
        }

        static void NumberWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the wheel handled stops it reaching a scrolling ancestor while the box is
            // being stepped.
            if (Wheel((TextBox)sender, e.Delta, RealKeys ? Keyboard.Modifiers : ModifierKeys.None)) e.Handled = true;
        }
    }

    /// <summary>
    /// Shows a string item through a TrackedText styled with TextStyle; any other
    /// item keeps its default presentation.
    /// </summary>
    public sealed class TrackedContent : DataTemplateSelector
    {
        public Style TextStyle { get; set; }
        DataTemplate made;
        /// <summary>
        /// A null return lets the container fall back to its default presentation for non-strings.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The template is built and cached on the first string. TextStyle is read only then,
            // so changing it afterwards has no effect on the cached template.
            if (!(item is string)) return null;
            // Built once in code and reused.
            if (made == null)
            {
                System.Windows.FrameworkElementFactory tb = new System.Windows.FrameworkElementFactory(typeof(TrackedText));
                // A binding with no path binds to the whole data context, which here is the string
                // item itself.
                tb.SetBinding(TrackedText.TextProperty, new System.Windows.Data.Binding());
                if (TextStyle != null) tb.SetValue(FrameworkElement.StyleProperty, TextStyle);
                made = new DataTemplate { VisualTree = tb };
                // Sealing makes the cached template read-only, so it can be handed to every
                // container.
                made.Seal();
            }
            return made;
        }
    }

    /// value == parameter, compared as invariant strings, so a number matches its text.
    public sealed class Eq : IValueConverter
    {
        /// <summary>
        /// Both sides are turned into invariant-culture strings and compared ordinally. For
        /// example, int 2 with parameter "2" gives true, and 2.5 matches "2.5" regardless of the UI
        /// culture.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                System.Convert.ToString(parameter, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
        /// <summary>
        /// These converters are one-way: a binding that writes back through any of them throws
        /// NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// String resource key, e.g. "qad-file-circle-check", to the Geometry in the app's resources.
    public sealed class GlyphOf : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string key = value as string;
            // Null or empty keys, or no running Application, give null.
            if (string.IsNullOrEmpty(key) || Application.Current == null) return null;
            // A missing resource, or one that is not a Geometry, also gives null.
            return Application.Current.TryFindResource(key) as Geometry;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// A share of the available height: the parameter is "fraction|floor|ceiling"
    /// (default "0.4|150|250"). While unmeasured it gives the ceiling, or the
    /// floor when there is none.
    public sealed class ShareHeight : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-double value, such as null or an unset binding, is treated as unmeasured.
            double available = value is double ? (double)value : double.NaN;
            return Of(available, parameter as string);
        }
        public static double Of(double available, string parameter)
        {
            // A malformed field makes double.Parse throw a FormatException. A missing floor
            // becomes 0 and a missing ceiling becomes infinity.
            string[] fields = (parameter ?? "0.4|150|250").Split('|');
            double fraction = double.Parse(fields[0], CultureInfo.InvariantCulture);
            double floor = fields.Length > 1 ? double.Parse(fields[1], CultureInfo.InvariantCulture) : 0d;
            double ceiling = fields.Length > 2 ? double.Parse(fields[2], CultureInfo.InvariantCulture) : double.PositiveInfinity;
            if (double.IsNaN(available) || available <= 0d)
                return double.IsInfinity(ceiling) ? floor : ceiling;
            // With the default "0.4|150|250": 500 gives 200, 300 gives 120 raised to 150, and 1000
            // gives 400 capped at 250. With "0.5|100" and no measurement, the result is 100.
            return Math.Max(floor, Math.Min(ceiling, available * fraction));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// The available height minus the chrome, with the parameter "chrome|ceiling"
    /// (default "48"), floored at 240. While unmeasured it gives the ceiling, or
    /// infinity when there is none.
    public sealed class FitHeight : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double available = value is double ? (double)value : double.NaN;
            return Fit(available, parameter as string);
        }
        public static double Fit(double available, string parameter)
        {
            // Only the first field, the chrome, is required. Without a second field the ceiling is
            // infinite.
            string[] fields = (parameter ?? "48").Split('|');
            double chrome = double.Parse(fields[0], CultureInfo.InvariantCulture);
            double ceiling = fields.Length > 1 ? double.Parse(fields[1], CultureInfo.InvariantCulture) : double.PositiveInfinity;
            if (double.IsNaN(available) || available <= 0d)
                return double.IsInfinity(ceiling) ? double.PositiveInfinity : ceiling;
            // The 240 floor wins over the ceiling, so a ceiling below 240 never takes effect once
            // measured. With chrome 48: 600 gives 552, and 200 gives 152 raised to 240. With
            // "48|500", 800 gives 500.
            return Math.Max(240d, Math.Min(ceiling, available - chrome));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// Uppercases a string in the app's culture; any other value passes through.
    public sealed class UpperText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value as string;
            // The culture passed in by the binding is ignored in favour of Loc.Culture. Null and
            // non-string values come back unchanged.
            return s == null ? value : Words.Upper(s, Loc.Culture);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
}
