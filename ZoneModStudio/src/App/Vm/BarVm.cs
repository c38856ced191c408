using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One bar of a gauge: the old and the new value as widths and numbers.</summary>
    public sealed class BarVm : Bindable
    {
        /// <summary>Width of a full bar.</summary>
        public const double Track = 158;

        public BarRow Row;
        public string Label { get { return Loc.Get("ingame.bar." + Row.Id); } }

        /// <summary>Fill widths, in the track's units.</summary>
        public double WasWidth { get { return System.Math.Round(BarRow.Fill(Row.Was ?? 0) * Track, 1); } }
        /// <summary>
        /// A missing value draws as 0. Width is Fill times the 158-unit track, rounded to one
        /// decimal, so a fill of 0.5 gives 79.
        /// </summary>
        public double NowWidth { get { return System.Math.Round(BarRow.Fill(Row.Now ?? 0) * Track, 1); } }

        /// <summary>
        /// A missing value is shown as the number for 0, not left blank.
        /// </summary>
        public string WasNumber { get { return "≈ " + NumFmt.Number(BarRow.Number(Row.Was ?? 0), Loc.I.Lang, 6); } }
        public string NowNumber { get { return "≈ " + NumFmt.Number(BarRow.Number(Row.Now ?? 0), Loc.I.Lang, 6); } }

        public bool Changed { get { return Row.Changed; } }

        /// <summary>Everything the bar says at once, for the person it does not show to.</summary>
        public string Automation
        {
            // The arrow and new value are added only when the row changed; otherwise only the old
            // number is read.
            get { return Label + " " + WasNumber + (Changed
                    ? " → " + NowNumber + " (" + Loc.Get("ingame.yours") + ")" : ""); }
        }
    }
}
