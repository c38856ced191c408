using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZoneModStudio.App.Ui
{
	/// <summary>
	/// Attached properties, class-wide command bindings and key and wheel handlers shared by the
	/// studio's controls; the static constructor wires the class handlers, so something must touch
	/// this class before the first text box is made.
	/// </summary>
	public static class Ui
	{
		public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached("Glyph", typeof(Geometry), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty TrailProperty = DependencyProperty.RegisterAttached("Trail", typeof(Geometry), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		// The tone the menu says an item is in: a severity colour and wording are one contract.
		public static readonly DependencyProperty ToneProperty = DependencyProperty.RegisterAttached("Tone", typeof(string), typeof(Ui), new FrameworkPropertyMetadata("info"));
		public static readonly DependencyProperty CompactProperty = DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty ErrorProperty = DependencyProperty.RegisterAttached("Error", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty UnitProperty = DependencyProperty.RegisterAttached("Unit", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty CountProperty = DependencyProperty.RegisterAttached("Count", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty KeycapProperty = DependencyProperty.RegisterAttached("Keycap", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty NumberProperty = DependencyProperty.RegisterAttached("Number", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty DecNameProperty = DependencyProperty.RegisterAttached("DecName", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		public static readonly DependencyProperty IncNameProperty = DependencyProperty.RegisterAttached("IncName", typeof(string), typeof(Ui), new FrameworkPropertyMetadata(null));
		// A panel that arrives rises a few pixels and fades in under one easing -- also behind a first-run dialogue,
		// so a person opening the studio sees it settle rather than appear: Windows' own motion setting decides whether.
		public static readonly DependencyProperty AppearProperty = DependencyProperty.RegisterAttached("Appear", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false, OnAppear));
		// A command run when the element loses keyboard focus, after a text box has posted its text.
		public static readonly DependencyProperty BlurCommandProperty = DependencyProperty.RegisterAttached("BlurCommand", typeof(ICommand), typeof(Ui), new FrameworkPropertyMetadata((object)null, OnBlurCommand));

		public static readonly RoutedCommand Clear = new RoutedCommand("Clear", typeof(Ui));
		public static readonly RoutedCommand StepUp = new RoutedCommand("StepUp", typeof(Ui));
		public static readonly RoutedCommand StepDown = new RoutedCommand("StepDown", typeof(Ui));
		public static readonly RoutedCommand OpenMenu = new RoutedCommand("OpenMenu", typeof(Ui));

		// On by default; a check turns it off so a screenshot is still.
		public static bool Motion = true;

		// And the keys are off in that check, so a simulated wheel click counts once and the check can prove it.
		public static bool RealKeys = true;

		// One command on every text box: empty it (and put the typist back in it). Bound in code because a style
		// setter holds XAML, and the target has to exist as a control for the command resolver to find it.
		static Ui()
		{
			// Registered on the TextBox class, so every text box in the process answers Clear
			// without a binding in XAML.
			CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(Clear, delegate(object s, ExecutedRoutedEventArgs e)
			{
				TextBox ctl = (TextBox)s;
				// Focus is given back after clearing so typing can carry on in the same box.
				ctl.Clear();
				ctl.Focus();
			}));
			// A numeric box counts when the typist counts: up and down step by one, with shift by ten.
			// Ctrl is deliberately spoken for by the host's undo/redo, so ctrl is not a step key here.
			CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(StepUp, delegate(object s, ExecutedRoutedEventArgs e) { Step((TextBox)s, 1); }));
			// Up and down share one Step, which applies the shift-times-ten rule; the sign of the
			// argument alone sets the direction.
			CommandManager.RegisterClassCommandBinding(typeof(TextBox), new CommandBinding(StepDown, delegate(object s, ExecutedRoutedEventArgs e) { Step((TextBox)s, -1); }));
			// A menu-carrying button opens its menu with the keys that open a menu everywhere else, placed above
			// the button.
			CommandManager.RegisterClassCommandBinding(typeof(Button), new CommandBinding(OpenMenu, delegate(object s, ExecutedRoutedEventArgs e)
			{
				Button ctl = (Button)s;
				if (ctl.ContextMenu != null)
				{
					// Placement is set on each open because a context menu opened by command has
					// no mouse position to use, and without a target it would place against
					// nothing.
					ctl.ContextMenu.PlacementTarget = ctl;
					ctl.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
					// The menu lives outside the button's visual tree, so it would not inherit the
					// button's DataContext; its bindings would resolve against nothing without
					// this copy.
					ctl.ContextMenu.DataContext = ctl.DataContext;
					ctl.ContextMenu.IsOpen = true;
				}
			}));
			// Registered before the undo handler, so an arrow or page key a numeric box consumes
			// is already marked handled when that handler checks.
			EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(NumberKeys));
			// Where a box holds no unposted work, the host's undo and redo take ctrl+Z and ctrl+Y; where it does,
			// the box sees the key first.
			EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(delegate(object s, KeyEventArgs e)
			{
				// The Handled check keeps a key already used by NumberKeys from also running the
				// host's undo.
				if (!e.Handled && PassUndo((TextBox)s, e.Key, Keyboard.Modifiers)) { e.Handled = true; }
			}));
			// The mouse wheel steps a numeric box, ctrl only.
			EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(NumberWheel));
		}

		// Reference this to trigger the class constructor at startup.
		public static void Touch() { }

		public static Geometry GetGlyph(DependencyObject d) { return (Geometry)d.GetValue(GlyphProperty); }
		public static void SetGlyph(DependencyObject d, Geometry v) { d.SetValue(GlyphProperty, v); }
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

		public static ICommand GetBlurCommand(DependencyObject d) { return (ICommand)d.GetValue(BlurCommandProperty); }
		public static void SetBlurCommand(DependencyObject d, ICommand v) { d.SetValue(BlurCommandProperty, v); }
		static void OnBlurCommand(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			UIElement el = d as UIElement;
			if (el == null) { return; }
			// Removing first means setting a new command never attaches the handler twice, and
			// clearing it to null leaves it detached.
			el.LostKeyboardFocus -= Blurred;
			if (e.NewValue != null) { el.LostKeyboardFocus += Blurred; }
		}
		static void Blurred(object sender, KeyboardFocusChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			if (tb != null)
			{
				// The text is pushed to its source before the command runs, so a command reading
				// the view model sees what was typed even when the binding updates only on lost
				// focus.
				BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);
				if (be != null) { be.UpdateSource(); }
			}
			ICommand cmd = GetBlurCommand((DependencyObject)sender);
			// The command is run with a null parameter, and only when it says it can run.
			if (cmd != null && cmd.CanExecute(null)) { cmd.Execute(null); }
		}

		public static bool GetAppear(DependencyObject d) { return (bool)d.GetValue(AppearProperty); }
		public static void SetAppear(DependencyObject d, bool v) { d.SetValue(AppearProperty, v); }
		static void OnAppear(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FrameworkElement fe = d as FrameworkElement;
			// Setting Appear back to false adds no handlers, and those added before stay attached.
			if (fe == null || !(bool)e.NewValue) { return; }
			// Loaded once, and again on every new DataContext: a page swapped in keeps its element alive, so
			// Loaded alone (which fires once, on first attach) would leave every later reveal to snap.
			fe.Loaded += delegate(object s, RoutedEventArgs a) { Rise(fe, 8, 160); };
			// IsLoaded keeps a DataContext set during construction from starting a second
			// animation on top of the Loaded one.
			fe.DataContextChanged += delegate(object s, DependencyPropertyChangedEventArgs a) { if (fe.IsLoaded) { Rise(fe, 6, 140); } };
		}

		// A few pixels and a fade, one easing.
		public static void Rise(FrameworkElement fe, double dy, int ms)
		{
			// With motion off, no transform or animation is set, so the element keeps its own
			// transform and full opacity.
			if (!Motion || !SystemParameters.ClientAreaAnimation) { return; }
			TranslateTransform t = new TranslateTransform(0, dy);
			// This replaces any RenderTransform the element already had.
			fe.RenderTransform = t;
			CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
			t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
			fe.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
		}

		// A border changes its background from one solid brush to the next in 600 ms: the undo-and-redo
		// moment, and the found badge. At the end the border's own background comes back.
		public static void Pulse(Border b, Brush from, Brush to)
		{
			if (b == null) { return; }
			SolidColorBrush from2 = from as SolidColorBrush, to2 = to as SolidColorBrush;
			if (!Motion || !SystemParameters.ClientAreaAnimation || from2 == null || to2 == null) { return; }
			// A fresh brush is animated because a brush from resources may be frozen, and
			// animating a frozen brush throws.
			SolidColorBrush cur = new SolidColorBrush(from2.Color);
			b.Background = cur;
			ColorAnimation a = new ColorAnimation(from2.Color, to2.Color, TimeSpan.FromMilliseconds(600)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
			// ClearValue drops the local animated brush, so the border falls back to its styled or
			// inherited background.
			a.Completed += delegate { b.ClearValue(Border.BackgroundProperty); };
			cur.BeginAnimation(SolidColorBrush.ColorProperty, a);
		}

		// One click of the shared step, on a box the counter rule governs. With real keys held (the studio) the
		// shift key makes ten; the checks turns the keys off by a flag so a simulated wheel click still counts
		// one -- SendInput keeps the modifiers of whatever is held in the real world.
		static void Step(TextBox tb, int times)
		{
			IStepper s = tb.DataContext as IStepper;
			if (s != null)
			{
				// Shift multiplies after the sign is set, so StepDown with shift gives -10.
				if (RealKeys && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) { times *= 10; }
				s.Step(times);
			}
		}
		static void NumberKeys(object sender, KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			// Read-only boxes and boxes without the Number flag keep their normal arrow and page
			// key behaviour.
			if (!GetNumber(tb) || tb.IsReadOnly) { return; }
			IStepper s = tb.DataContext as IStepper;
			if (s == null) { return; }
			// No ctrl here, and never: ctrl is reserved for the undo window while a box holds unposted typing.
			bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
			int times = 0;
			switch (e.Key)
			{
				// Shift changes only the arrows; PageUp and PageDown always step by ten.
				case Key.Up: times = shift ? 10 : 1; break;
				case Key.Down: times = shift ? -10 : -1; break;
				case Key.PageUp: times = 10; break;
				case Key.PageDown: times = -10; break;
			}
			// The caret goes to the end because the stepped value replaces the text, which would
			// otherwise leave the caret in the middle.
			if (times != 0) { s.Step(times); tb.CaretIndex = tb.Text.Length; e.Handled = true; }
		}

		// Whether ctrl+Z or ctrl+Y goes to the host's undo and redo. While the box holds unposted typing of its
		// own the key stays with the box. With nothing unposted, the nearest host key binding for the key is
		// run (when it can execute) and the key counts as handled.
		public static bool PassUndo(TextBox tb, Key key, ModifierKeys mods)
		{
			// The modifiers must be exactly Control, so ctrl+shift+Z stays with the box.
			if (mods != ModifierKeys.Control || (key != Key.Z && key != Key.Y)) { return false; }
			IPendingText p = tb.DataContext as IPendingText;
			// A box whose DataContext is not IPendingText never passes undo on, and neither does
			// one with unposted typing, which keeps the text box's own undo.
			if (p == null || p.Dirty) { return false; }
			// The walk runs from the box outward, so the nearest ancestor with a matching binding
			// wins.
			for (DependencyObject d = VisualTreeHelper.GetParent(tb); d != null; d = VisualTreeHelper.GetParent(d))
			{
				UIElement el = d as UIElement;
				if (el == null) { continue; }
				foreach (InputBinding ib in el.InputBindings)
				{
					KeyBinding kb = ib as KeyBinding;
					if (kb != null && kb.Key == key && kb.Modifiers == ModifierKeys.Control && kb.Command != null)
					{
						if (kb.Command.CanExecute(kb.CommandParameter)) { kb.Command.Execute(kb.CommandParameter); }
						// A matching binding counts as handled even when it cannot execute, so the
						// text box's own undo does not run in its place.
						return true;
					}
				}
			}
			return false;
		}

		// The deciding body of the wheel rule, callable without a wheel event so a check can prove it.
		// True when the wheel steps: the rule is ctrl, the swing sets the direction's sign, and one click is one.
		public static bool Wheel(TextBox tb, int delta, ModifierKeys mods)
		{
			// The box must hold keyboard focus, so scrolling over an unfocused numeric field never
			// changes it.
			if ((mods & ModifierKeys.Control) == 0 || delta == 0 || !GetNumber(tb) || tb.IsReadOnly || !tb.IsKeyboardFocusWithin) { return false; }
			IStepper s = tb.DataContext as IStepper;
			if (s == null) { return false; }
			// Only the sign of delta counts: one wheel notch of 120, or a fine 30, each steps by
			// exactly one.
			s.Step(delta > 0 ? 1 : -1);
			return true;
		}

		static void NumberWheel(object sender, MouseWheelEventArgs e)
		{
			// With RealKeys off the modifiers read as none, so the ctrl rule never lets the wheel
			// step in the check.
			if (Wheel((TextBox)sender, e.Delta, RealKeys ? Keyboard.Modifiers : ModifierKeys.None)) { e.Handled = true; }
		}
	}

	// Text content is shown through one shared template of TrackedText, made once and sealed.
	public sealed class TrackedContent : DataTemplateSelector
	{
		public Style TextStyle { get; set; }
		DataTemplate made;

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Non-string content gets null, which leaves template choice to the default lookup.
			if (!(item is string)) { return null; }
			if (made == null)
			{
				FrameworkElementFactory f = new FrameworkElementFactory(typeof(TrackedText));
				f.SetBinding(TrackedText.TextProperty, new System.Windows.Data.Binding());
				if (TextStyle != null) { f.SetValue(FrameworkElement.StyleProperty, TextStyle); }
				made = new DataTemplate { VisualTree = f };
				// Sealing makes the cached template safe to share across every container that asks
				// for it.
				made.Seal();
			}
			return made;
		}
	}

	// Equal to a constant given as the converter parameter, compared as invariant text.
	public sealed class Eq : IValueConverter
	{
		/// <summary>
		/// Both sides turn into invariant text, so a number 1 matches the parameter "1" whatever
		/// the UI culture.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{ return string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture), System.Convert.ToString(parameter, CultureInfo.InvariantCulture), StringComparison.Ordinal); }
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
	}

	// A resource geometry, by key.
	public sealed class GlyphOf : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string path = value as string;
			// No Application, as in a designer or a bare test, yields null instead of throwing.
			if (string.IsNullOrEmpty(path) || Application.Current == null) { return null; }
			return Application.Current.TryFindResource(path) as Geometry;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
	}

	public sealed class FitHeight : IValueConverter
	{
		// What the window gives the page for height, less the parameter -- a row has to stand in what is left --
		// and the parameter's cap when there is no height yet: the controls sit inside a scroll viewer, which
		// says the page is infinite, and an infinite height under a min size is the fault.
		public static double Fit(double available, string parameter)
		{
			// The parameter is "rows" or "rows|cap", as invariant numbers; "100|600" on 900
			// available gives min(600, 800) = 600.
			string[] parts = (parameter ?? "48").Split('|');
			double rows = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
			double cap = parts.Length > 1 ? double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : double.PositiveInfinity;
			if (double.IsNaN(available) || available <= 0) { return double.IsInfinity(cap) ? double.PositiveInfinity : cap; }
			// Never below 240: with 200 available and rows 48 the result is 240, not 152.
			return Math.Max(240, Math.Min(cap, available - rows));
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything other than a double, such as an unset value, counts as no height yet.
			return Fit(value is double ? (double)value : double.NaN, parameter as string);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{ throw new NotSupportedException(); }
	}

	public sealed class UpperText : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string s = value as string;
			if (s == null) { return value; }
			return ZoneModStudio.Core.Present.Words.Upper(s, Loc.Culture);
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
	}
}
