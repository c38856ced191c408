/*
 * Rescales the app's text-size resources and flags wrapped TextBlocks whose text needs more than a
 * set number of lines. TextScale reads the user's text scale factor from the registry. On first
 * use it snapshots the original double value of every Fs./Lh./Mh. resource in the application's
 * merged dictionaries. Apply then writes scaled copies into the top-level application resources,
 * which WPF looks up before merged dictionaries, so the originals stay intact as the base for
 * every later rescale. Clamp is an attached property: a Lines value above zero hooks size, load
 * and data-context events, re-measures the text with FormattedText and updates Overflows only when
 * the result changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZoneModStudio.Core.Present;
using Microsoft.Win32;

namespace ZoneModStudio.App.Ui
{
  /// <summary>
  /// Text size: reads the Windows text scale factor and rescales the Fs./Lh./Mh. size resources.
  /// </summary>
  public static class TextScale
  {
    /// <summary>
    /// Original sizes keyed by resource name, filled once by Ensure. It stays null until an
    /// Application exists.
    /// </summary>
    static Dictionary<string, double> bases;

    /// <summary>
    /// A missing registry key passes null to TextScaleMath.FromRegistry. Any exception while
    /// opening or reading the key falls back to 1.0, meaning no scaling.
    /// </summary>
    public static double Windows()
    {
      try
      {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Accessibility"))
          return TextScaleMath.FromRegistry(k == null ? null : k.GetValue("TextScaleFactor"));
      }
      catch (Exception)
      {
        return 1.0;
      }
    }

    /// <summary>
    /// Keeps the first value found for each key. The dictionary's own keys come first, then its
    /// merged dictionaries from last to first, matching WPF lookup where later merged dictionaries
    /// win. The kept value is therefore the one the app would resolve.
    /// </summary>
    static void Collect(ResourceDictionary d, Dictionary<string, double> into)
    {
      foreach (object key in d.Keys)
      {
        string k = key as string;
        if (k == null || (!k.StartsWith("Fs.", StringComparison.Ordinal) && !k.StartsWith("Lh.", StringComparison.Ordinal) && !k.StartsWith("Mh.", StringComparison.Ordinal)))
          continue;
        object v = d[key];
        // Non-double values under a matching prefix are skipped, so only numeric sizes are ever
        // rescaled.
        if (!(v is double))
          continue;
        double val = (double)v;
        if (!into.ContainsKey(k))
          into[k] = val;
      }
      for (int i = d.MergedDictionaries.Count - 1; i >= 0; i--)
        Collect(d.MergedDictionaries[i], into);
    }

    /// <summary>Every known Fs./Lh./Mh. key.</summary>
    public static IEnumerable<string> Keys { get { Ensure(); return bases == null ? new List<string>() : new List<string>(bases.Keys); } }
    /// <summary>
    /// Returns 0 for an unknown key, or when no Application exists yet.
    /// </summary>
    public static double Base(string key) { Ensure(); double v; return bases != null && bases.TryGetValue(key, out v) ? v : 0; }

    /// <summary>
    /// Does nothing once bases is set. Without an Application it leaves bases null, so a later call
    /// can retry.
    /// </summary>
    static void Ensure()
    {
      Application a = Application.Current;
      if (bases != null || a == null)
        return;
      Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
      for (int i = a.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
        Collect(a.Resources.MergedDictionaries[i], map);
      bases = map;
    }

    public static double Current = 1.0;

    public static void Apply(double scale)
    {
      Application a = Application.Current;
      if (a == null)
        return;
      Ensure();
      // Current keeps the clamped factor, so Damped and later readers use the same factor as the
      // written sizes.
      Current = TextScaleMath.Clamp(scale);
      // Each size is recomputed from its original base, so Apply(1.5) followed by Apply(1.0)
      // restores the originals instead of compounding.
      foreach (KeyValuePair<string, double> kv in bases)
        a.Resources[kv.Key] = TextScaleMath.Size(kv.Value, Current);
      // The wordmark hides once the clamped factor reaches 1.5; at 1.25 it stays visible.
      a.Resources["WordmarkVis"] = Current >= 1.5 ? Visibility.Collapsed : Visibility.Visible;
    }
    public static double Damped(double width) { return TextScaleMath.Damped(width, Current); }
  }
  /// <summary>
  /// Detects whether a TextBlock's (wrapped) text overflows its width×N-line box.
  /// </summary>
  public static class Clamp
  {
    /// <summary>
    /// Line budget for the text. The default of 0 turns the overflow check off.
    /// </summary>
    public static readonly DependencyProperty LinesProperty = DependencyProperty.RegisterAttached(
      "Lines", typeof(int), typeof(Clamp), new FrameworkPropertyMetadata(0, OnLines));
    public static int GetLines(DependencyObject d) { return (int)d.GetValue(LinesProperty); }
    public static void SetLines(DependencyObject d, int v) { d.SetValue(LinesProperty, v); }

    public static readonly DependencyProperty OverflowsProperty = DependencyProperty.RegisterAttached(
      "Overflows", typeof(bool), typeof(Clamp), new FrameworkPropertyMetadata(false));
    public static bool GetOverflows(DependencyObject d) { return (bool)d.GetValue(OverflowsProperty); }
    public static void SetOverflows(DependencyObject d, bool v) { d.SetValue(OverflowsProperty, v); }

    /// <summary>
    /// Every handler is removed before any is added, so setting Lines repeatedly never stacks
    /// subscriptions. A value of 0 or less leaves the handlers detached.
    /// </summary>
    static void OnLines(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      TextBlock tb = d as TextBlock;
      if (tb == null)
        return;
      tb.SizeChanged -= Changed;
      tb.Loaded -= Loaded;
      tb.TargetUpdated -= Updated;
      tb.DataContextChanged -= Context;
      if ((int)e.NewValue > 0)
      {
        tb.SizeChanged += Changed;
        tb.Loaded += Loaded;
        tb.DataContextChanged += Context;
      }
    }
    static void Changed(object sender, SizeChangedEventArgs e) { Check((TextBlock)sender); }
    static void Loaded(object sender, RoutedEventArgs e) { Check((TextBlock)sender); }
    static void Updated(object sender, System.Windows.Data.DataTransferEventArgs e) { Check((TextBlock)sender); }

    /// <summary>
    /// The check is deferred to Loaded priority so that text arriving through bindings with the new
    /// context is in place before measuring.
    /// </summary>
    static void Context(object sender, DependencyPropertyChangedEventArgs e)
    {
      TextBlock tb = (TextBlock)sender;
      tb.Dispatcher.BeginInvoke(new Action(delegate { Check(tb); }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public static void Check(TextBlock tb)
    {
      int n = GetLines(tb);
      // Before layout, ActualWidth is 0, so nothing is measured until a size or load event
      // arrives.
      if (n <= 0 || tb.ActualWidth <= 0)
        return;
      FormattedText ft = new FormattedText(tb.Text ?? "", Loc.Culture, tb.FlowDirection, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(tb).PixelsPerDip)
      {
        MaxTextWidth = Math.Max(1, tb.ActualWidth)
      };
      // Uses the explicit LineHeight when one is set, otherwise font size times the family's line
      // spacing. For example, 14 × 1.33 gives about 18.6.
      double line = !double.IsNaN(tb.LineHeight) && tb.LineHeight > 0 ? tb.LineHeight : tb.FontSize * tb.FontFamily.LineSpacing;
      if (!double.IsNaN(tb.LineHeight) && tb.LineHeight > 0)
        ft.LineHeight = tb.LineHeight;
      // The extra 1 absorbs rounding. With n = 2 and line = 20, the text overflows only when its
      // height exceeds 41.
      bool over = ft.Height > line * n + 1;
      // Writes only on change. SetCurrentValue keeps any binding or style that targets Overflows.
      if (GetOverflows(tb) != over)
        tb.SetCurrentValue(OverflowsProperty, over);
    }
  }
}
