using System.Windows;
using System.Windows.Media;

namespace ZoneModStudio.App.Ui
{
  /// <summary>
  /// High contrast: forced by the app or reported by the system, and the forced palette.
  /// </summary>
  public static class HcMode
  {
    /// <summary>The forced palette's polarity (dark or light).</summary>
    public static bool ForcedDark = true;
    public static bool Forced;
    /// <summary>
    /// A forced mode turns on the overlay even when Windows has high contrast off.
    /// </summary>
    public static bool Active { get { return Forced || SystemParameters.HighContrast; } }

    /// <summary>
    /// A dark or light high-contrast palette for the system-color keys, as an overlay dictionary.
    /// </summary>
    public static ResourceDictionary Palette(bool dark)
    {
      ResourceDictionary d = new ResourceDictionary();
      Color window = dark ? Colors.Black : Colors.White,
        windowText = dark ? Colors.White : Colors.Black,
        hilite = dark ? Color.FromRgb(26, 235, 255) : Color.FromRgb(55, 0, 110),
        hiliteText = dark ? Colors.Black : Colors.White,
        hotTrack = dark ? Color.FromRgb(255, 255, 0) : Color.FromRgb(0, 0, 159),
        grayText = dark ? Color.FromRgb(63, 242, 63) : Color.FromRgb(96, 0, 0);
      d[SystemColors.WindowColorKey] = window;
      d[SystemColors.WindowTextColorKey] = windowText;
      d[SystemColors.HighlightColorKey] = hilite;
      d[SystemColors.HighlightTextColorKey] = hiliteText;
      d[SystemColors.HotTrackColorKey] = hotTrack;
      d[SystemColors.GrayTextColorKey] = grayText;
      return d;
    }
  }
}
