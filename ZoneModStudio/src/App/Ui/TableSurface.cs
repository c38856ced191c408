/*
 * Paints a spreadsheet-style table straight onto a DrawingContext and turns mouse, wheel, keyboard
 * and simulated pointer input on it into calls on the owner's TableVm. Layout is derived on
 * demand. The font-size properties give the row and header heights, EnsureHeaderLines picks the
 * header line count from the pane height and the titles, and Offsets caches prefix sums of the
 * column widths that rendering, hit-testing and tip placement all read. OnRender draws cells, then
 * headers, then the name column, then the focus ring, so each later layer sits on top. Pointer
 * input passes through Hit and EdgeAt into Down, OnMouseMove and Up, which share the drag and
 * resize fields, while Hover feeds a HoverTipHost and is re-run after every painted frame.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Table;
using static ZoneModStudio.Core.Present.Words;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// The element has no children: text, icons, grid lines and badges are all drawn in OnRender, so
/// any visual change needs InvalidateVisual or a property registered with AffectsRender.
/// </summary>
public sealed class TableSurface : FrameworkElement
{
    /// <summary>
    /// Each brush is a dependency property that the constructor binds to a theme resource, so a
    /// theme switch changes the value and, through AffectsRender, repaints the surface.
    /// </summary>
    public static readonly DependencyProperty CellBgProperty = Reg("CellBg");
    public static readonly DependencyProperty PanelBgProperty = Reg("PanelBg");
    public static readonly DependencyProperty Panel2BgProperty = Reg("Panel2Bg");
    public static readonly DependencyProperty ChangedBgProperty = Reg("ChangedBg");
    public static readonly DependencyProperty GoldProperty = Reg("GoldB");
    public static readonly DependencyProperty TextProperty = Reg("TextB");
    public static readonly DependencyProperty MutedProperty = Reg("MutedB");
    public static readonly DependencyProperty DisabledProperty = Reg("DisabledB");
    public static readonly DependencyProperty SelProperty = Reg("SelB");
    public static readonly DependencyProperty FocusBProperty = Reg("FocusB");
    public static readonly DependencyProperty HairProperty = Reg("HairB");
    public static readonly DependencyProperty CautionProperty = Reg("CautionB");
    public static readonly DependencyProperty BadProperty = Reg("BadB");
    public static readonly DependencyProperty InfoProperty = Reg("InfoB");
    public static readonly DependencyProperty HiBgProperty = Reg("HiBgB");
    public static readonly DependencyProperty HiFgProperty = Reg("HiFgB");
    public static readonly DependencyProperty GrayProperty = Reg("GrayB");
    public static readonly DependencyProperty SelEdgeProperty = Reg("SelEdgeB");
    /// <summary>
    /// The two font sizes also affect measure, because row height, header height, name width and
    /// column widths are all derived from them.
    /// </summary>
    public static readonly DependencyProperty FsCellProperty = DependencyProperty.Register("FsCell", typeof(double), typeof(TableSurface),
        new FrameworkPropertyMetadata(13.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty FsSmallProperty = DependencyProperty.Register("FsSmall", typeof(double), typeof(TableSurface),
        new FrameworkPropertyMetadata(11.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// Registers a Brush property that stays gray until the constructor's resource reference
    /// resolves.
    /// </summary>
    private static DependencyProperty Reg(string name)
        => DependencyProperty.Register(name, typeof(Brush), typeof(TableSurface), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Width kept free at the right of every header. Header wrapping, title drawing and AutoFit all
    /// subtract this same amount, so their widths agree.
    /// </summary>
    public const double HeadReserve = 36;

    private readonly TableGrid owner;
    private bool dragging;
    /// <summary>
    /// dragRow and dragCol record the cell where a drag-select began. resizeCol is the column being
    /// resized, or -1, and resizeFrom and resizeStart hold the pointer x and the unscaled width at
    /// the press.
    /// </summary>
    private int dragRow = -1, dragCol = -1, resizeCol = -1;
    private double resizeFrom, resizeStart;
    /// <summary>
    /// -3 means no header is hovered, -1 means the corner, and a column position means that header.
    /// It decides where an unsorted column shows the neutral sort mark.
    /// </summary>
    private int hoverCol = -3;
    private readonly HoverTipHost tips;
    /// <summary>
    /// NaN means no pointer reading yet, so the next Hover counts as a fresh move.
    /// </summary>
    private Point lastPointer = new(double.NaN, double.NaN);
    private bool recheckQueued;
    /// <summary>
    /// Signature of the inputs the last header measurement ran with. headerLines and showUnit are
    /// only recomputed when it changes.
    /// </summary>
    private string? linesSig;
    private bool showUnit = true;
    private int headerLines = 2;
    /// <summary>
    /// Set by the simulator. While it has a value, real mouse moves no longer drive the tips, and
    /// Hover skips its stale-button check.
    /// </summary>
    public Point? SimPointer;
    /// <summary>
    /// Timing figures are written at the end of each OnRender that gets past the early return, and
    /// cleared by ResetStats. Frames that only paint the background are not counted.
    /// </summary>
    public long LastRenderMs;
    public double LastRenderExact;
    public double MaxRenderMs;
    public int Frames;
    public double TotalRenderMs;

    public HoverTipHost Tips => tips;

    public TableSurface(TableGrid g)
    {
        // The focused cell's ring is painted by OnRender itself, so the default focus visual is
        // turned off. ClipToBounds keeps partly visible cells inside the element.
        owner = g; Focusable = true; FocusVisualStyle = null; ClipToBounds = true; SnapsToDevicePixels = true;
        // SetResourceReference follows the resource dynamically, so a replaced resource dictionary
        // reaches these properties without re-creating the surface.
        SetResourceReference(CellBgProperty, "Raised"); SetResourceReference(PanelBgProperty, "Panel");
        SetResourceReference(Panel2BgProperty, "Panel2"); SetResourceReference(ChangedBgProperty, "ChangedRow");
        SetResourceReference(GoldProperty, "GoldText"); SetResourceReference(TextProperty, "Text");
        SetResourceReference(MutedProperty, "Muted"); SetResourceReference(DisabledProperty, "Disabled");
        SetResourceReference(SelProperty, "Sel"); SetResourceReference(FocusBProperty, "Focus");
        SetResourceReference(HairProperty, "Hairline"); SetResourceReference(CautionProperty, "Caution");
        SetResourceReference(BadProperty, "Bad"); SetResourceReference(InfoProperty, "Info");
        // The system highlight brushes are used for selection under high contrast.
        SetResourceReference(HiBgProperty, SystemColors.HighlightBrushKey);
        SetResourceReference(HiFgProperty, SystemColors.HighlightTextBrushKey);
        SetResourceReference(GrayProperty, SystemColors.GrayTextBrushKey);
        SetResourceReference(SelEdgeProperty, "SelEdge");
        // The font sizes also come from resources, so changing them relayouts rows, headers and
        // column widths.
        SetResourceReference(FsCellProperty, "Fs.13"); SetResourceReference(FsSmallProperty, "Fs.11");
        tips = new HoverTipHost(this, "TableTip");
    }

    private TableVm? Vm => owner.Vm;
    private Brush B(DependencyProperty p) => (Brush)GetValue(p);
    public double FsCell => (double)GetValue(FsCellProperty);
    public double FsSmall => (double)GetValue(FsSmallProperty);
    /// <summary>
    /// Never below 1: a cell font of 13 gives 1.0 and 19.5 gives 1.5. Most callers clamp it
    /// further, to 1.6 or 1.8.
    /// </summary>
    private double Scale => Math.Max(1.0, FsCell / 13.0);
    /// <summary>
    /// Example: a font of 13 gives 13 × 2.15 = 27.95, so the 28 floor applies. A font of 20 has a
    /// scale of about 1.54, above 1.4, so it gives 20 × 1.9 = 38.
    /// </summary>
    public double RowHeight => Math.Round(Math.Max(28, FsCell * (Scale > 1.4 ? 1.9 : 2.15)));
    public double HeadFont => Math.Round(FsSmall + 1, 1);
    /// <summary>
    /// Example: FsSmall 11 gives HeadFont 12 and a line height of ceil(16.08) = 17.
    /// </summary>
    private double HeadLine => Math.Ceiling(HeadFont * 1.34);
    public double HeaderHeight
    {
        // Example with HeadLine 17 and FsSmall 11: with the unit line and two lines, 34 + 15.4 +
        // 18 rounds to 67. With one line and no unit line, 17 + 14 = 31.
        get { EnsureHeaderLines(); return showUnit ? Math.Round(Math.Max(46, HeadLine * headerLines + FsSmall * 1.4 + 18)) : Math.Round(Math.Max(30, HeadLine * headerLines + 14)); }
    }
    public bool ShowUnitLine { get { EnsureHeaderLines(); return showUnit; } }
    public int HeaderLines { get { EnsureHeaderLines(); return headerLines; } }
    /// <summary>the longest header decides how many lines the header gets, within what the height band allows --
    /// not one constant for every title.</summary>
    private void EnsureHeaderLines()
    {
        var vm = Vm;
        // Without a model, the previous line count and unit flag stay as they are.
        if (vm is null || vm.Model is null) { return; }
        double scale = Math.Min(1.8, Scale);
        long widths = 0;
        // Folds every width and column id, in display order, into one number, so that a reorder or
        // a width change alters the signature.
        for (int i = 0; i < vm.ColOrder.Count; i++) { widths = widths * 31 + vm.WidthOf(i) + vm.ColOrder[i]; }
        double height = ActualHeight;
        // Bands: 0 below 250 px, 1 below 360, 2 otherwise. Band 3 stands for a height not laid out
        // yet; like band 2, it keeps the unit line and leaves the line cap untouched.
        int band = height <= 0 ? 3 : height < 250 ? 0 : (height < 360 ? 1 : 2);
        string sig = vm.Model.GetHashCode().ToString(CultureInfo.InvariantCulture) + "|" + vm.ColOrder.Count.ToString(CultureInfo.InvariantCulture)
            + "|" + widths.ToString(CultureInfo.InvariantCulture) + "|" + scale.ToString("0.###", CultureInfo.InvariantCulture) + "|" + vm.Lang
            + "|" + HeadFont.ToString(CultureInfo.InvariantCulture) + "|" + band.ToString(CultureInfo.InvariantCulture);
        // HeaderHeight calls this on every read, and the measuring below builds a FormattedText
        // per column. So the work only runs when the signature differs.
        if (sig == linesSig) { return; }
        // a low pane gives the header fewer lines and drops the unit line; resizing down
        // releases them the moment the band no longer fits.
        int wanted = Scale > 1.4 ? 2 : 3;
        if (band == 1) { wanted = Math.Min(wanted, 2); } else if (band == 0) { wanted = 1; }
        showUnit = band != 0;
        linesSig = sig;
        var face = Face(false, FontWeights.SemiBold);
        // Height of one line of header text, used as the unit when counting how many lines a
        // wrapped title takes.
        double line = Text("Ag", face, HeadFont, Brushes.Black, 0, 1).Height;
        int needed = 1;
        // The loop stops as soon as any title needs three lines, since no more are ever granted.
        for (int i = 0; i < vm.ColOrder.Count && needed < 3; i++)
        {
            // Same budget as DrawHeader's title: the scaled width minus 16 px of padding and
            // HeadReserve. A width of 150 at scale 1 leaves 150 − 16 − 36 = 98 px. The 8 px floor
            // keeps narrow columns measurable.
            double tw = Math.Max(8, Math.Round(vm.WidthOf(i) * scale) - 16 - HeadReserve);
            var ft = new FormattedText(vm.HeaderDraw(i) ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, HeadFont, Brushes.Black, Dip) { MaxTextWidth = tw };
            // The 0.2 tolerance stops a slight overshoot from adding a line. With a line of 17, a
            // height of 35 gives ceil(2.06 − 0.2) = 2, while 34 gives exactly 2.
            int lines = line <= 0 ? 1 : (int)Math.Ceiling(ft.Height / line - 0.2);
            needed = Math.Max(needed, Math.Min(3, lines));
        }
        // The result is never below 1 and never above the band's cap.
        headerLines = Math.Min(needed, wanted);
    }
    /// <summary>
    /// A width of zero, before layout, counts as not compact.
    /// </summary>
    public bool Compact => ActualWidth > 0 && ActualWidth < 760;
    /// <summary>the label column: narrower in the compact layout, scaled with the font.</summary>
    public double NameWidth => Math.Round((Compact ? 180 : 240) * Math.Min(1.6, Scale));
    /// <summary>
    /// Base column width, scaled up to 1.8×. It serves as the fallback width and as the step for
    /// sideways scrolling.
    /// </summary>
    public double ColWidth => Math.Round(96 * Math.Min(1.8, Scale));

    /// <summary>cumulative column offsets in content space; column i covers
    /// [off[i], off[i+1]) and off[Count] is the total width. Columns carry their own
    /// width, so x / size / hit-test are a lookup, not i*ColWidth. Recomputed only
    /// when the model, the column set, a width or the scale changes.</summary>
    private double[] xs = new double[1];
    private TableModel? xsModel;
    private int xsVersion = -1;
    private double xsScale;
    private int xsCount = -1;
    /// <summary>
    /// Callers get the cached array itself and must treat it as read-only. Without a model, a fresh
    /// single-entry array holding 0 is returned.
    /// </summary>
    public double[] Offsets()
    {
        var vm = Vm;
        if (vm is null || vm.Model is null) { return new double[1]; }
        double scale = Math.Min(1.8, Scale);
        if (!ReferenceEquals(xsModel, vm.Model) || xsVersion != vm.ColVersion || xsScale != scale || xsCount != vm.ColOrder.Count)
        {
            double[] next = new double[vm.ColOrder.Count + 1];
            // Each width is rounded before summing, so every offset stays a whole pixel. Widths
            // 100 and 96 at scale 1.5 give offsets 0, 150, 294.
            for (int i = 0; i < vm.ColOrder.Count; i++) { next[i + 1] = next[i] + Math.Round(vm.WidthOf(i) * scale); }
            xs = next; xsModel = vm.Model; xsVersion = vm.ColVersion; xsScale = scale; xsCount = vm.ColOrder.Count;
        }
        return xs;
    }
    /// <summary>left edge of a column, content space</summary>
    public double ColX(int colPos) { double[] o = Offsets(); return colPos > 0 ? o[Math.Min(colPos, o.Length - 1)] : 0; }
    /// <summary>this column's width</summary>
    public double WidthAt(int colPos) { double[] o = Offsets(); return colPos >= 0 && colPos + 1 < o.Length ? o[colPos + 1] - o[colPos] : ColWidth; }
    /// <summary>the column whose span contains this content x (binary search, not a scan of every column)</summary>
    public int ColAt(double contentX)
    {
        double[] o = Offsets();
        // -1 means a negative x or a table without columns.
        if (contentX < 0 || o.Length < 2) { return -1; }
        int lo = 0, hi = o.Length - 2;                 // answer lies in [0, o.Length-2]
        while (lo < hi)
        {
            // Rounding the midpoint up guarantees that lo = mid makes progress. With offsets 0,
            // 100, 196, 300 and x = 150: mid 1 moves lo to 1, mid 2 moves hi to 1, and the answer
            // is 1. With x = 300 the search ends at 2, but x is not below 300, so the result is
            // -2.
            int mid = (lo + hi + 1) / 2;
            if (o[mid] <= contentX) { lo = mid; } else { hi = mid - 1; }
        }
        return contentX < o[o.Length - 1] ? lo : -2;   // -2: beyond the last column
    }
    /// <summary>
    /// Counts only whole rows below the header. A height of 400 with a 67 header and 28 rows gives
    /// floor(333 / 28) = 11.
    /// </summary>
    public int VisibleRows => ActualHeight <= HeaderHeight ? 0 : (int)Math.Floor((ActualHeight - HeaderHeight) / RowHeight);
    public double ContentWidth => Vm is null || Vm.Model is null ? 0 : Offsets()[Offsets().Length - 1];

    public Rect CellRect(int rowPos, int colPos)
    {
        if (Vm is null) { return Rect.Empty; }
        double cw = WidthAt(colPos);
        double y = HeaderHeight + (rowPos - Vm.TopRow) * RowHeight;
        double x = NameWidth + ColX(colPos) - Vm.OffsetX;
        // Empty when the row lies above the header or is cut off at the bottom, with half a pixel
        // of tolerance, or when the column is fully hidden left or right.
        if (y < HeaderHeight - 0.5 || y + RowHeight > ActualHeight + 0.5 || x + cw < NameWidth || x > (double)ActualWidth) { return Rect.Empty; }
        double left = Math.Max(x, NameWidth);
        // A partly scrolled column is clipped at the name column's edge and at the surface's right
        // side, so the focus ring never overlaps the name column.
        return new Rect(left, y, Math.Max(0, Math.Min(x + cw, ActualWidth) - left), RowHeight);
    }

    private Typeface Face(bool display, FontWeight w)
    {
        // Theme font families come first, with fixed fallback families when the resource is
        // missing.
        var fam = TryFindResource(display ? "F.Display" : "F.Text") as FontFamily
                  ?? new FontFamily(display ? "Bahnschrift, Segoe UI" : "Segoe UI");
        return new Typeface(fam, FontStyles.Normal, w, FontStretches.Normal);
    }

    /// <summary>measure and draw at the window's real scale, not 1.0.</summary>
    private double Dip
    {
        // Any exception from GetDpi falls back to a scale of 1.0.
        get { try { DpiScale d = VisualTreeHelper.GetDpi(this); return d.PixelsPerDip; } catch (Exception) { return 1.0; } }
    }
    private FormattedText Text(string s, Typeface tf, double size, Brush b, double maxWidth, int lines = 1)
    {
        var ft = new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, b, Dip);
        // A maxWidth of 1 or less means unbounded: no trimming and no line cap. Marks and AutoFit
        // measurements pass 0 for this reason.
        if (maxWidth > 1) { ft.MaxTextWidth = maxWidth; ft.MaxLineCount = lines; ft.Trimming = TextTrimming.CharacterEllipsis; }
        return ft;
    }

    private void Glyph(DrawingContext dc, string key, double x, double y, double size, Brush b)
    {
        // A missing resource, or one that is not a Geometry, draws nothing.
        if (TryFindResource(key) is not Geometry g) { return; }
        // The geometry is scaled about its origin, from a 24-unit box to size, and then moved to
        // (x, y).
        dc.PushTransform(new TransformGroup { Children = { new ScaleTransform(size / 24, size / 24), new TranslateTransform(x, y) } });
        // The thickness reduces to 48 / 14 ≈ 3.43 geometry units whatever the size. After the size
        // / 24 scale, the stroke is size / 7, about 1.7 px for a 12 px icon.
        dc.DrawGeometry(null, new Pen(b, 48.0 / size * (size / 14)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, g);
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double w = ActualWidth, h = ActualHeight;
        // The background is painted first, so even a frame that returns early covers the old
        // content.
        dc.DrawRectangle(B(CellBgProperty), null, new Rect(0, 0, w, h));
        // Queued before the early return, so the tips still recheck the pointer while loading or
        // applying.
        QueueRecheck();
        var vm = Vm;
        if (vm is null || vm.Model is null || vm.Loading || vm.Applying) { return; }

        double rowH = RowHeight, headerH = HeaderHeight, nameW = NameWidth;
        // One frozen pen is shared by every grid line in the frame.
        var hair = new Pen(B(HairProperty), 1); if (hair.CanFreeze) { hair.Freeze(); }
        var bodyT = Face(false, FontWeights.Normal);
        var semiT = Face(false, FontWeights.SemiBold);
        var dispT = Face(true, FontWeights.SemiBold);
        double fs = FsCell, fsm = FsSmall;

        int r0 = vm.TopRow;
        // One extra row covers the partly visible row at the bottom. r1 is then clamped to the
        // last row.
        int visible = VisibleRows + 1;
        int r1 = Math.Min(vm.RowOrder.Count - 1, r0 + visible);
        // prefix offsets -- no per-cell Sum, so a frame is linear in the visible window
        double[] off = Offsets();
        // binary search both ends of the visible column range
        int c0 = Math.Max(0, ColAt(vm.OffsetX));
        // The right end is searched at OffsetX plus the width of the cell area. A negative result
        // means the view reaches past the last column, so the range runs to the last column.
        int c1s = ColAt(vm.OffsetX + w - nameW);
        int c1 = c1s < 0 ? vm.ColOrder.Count - 1 : Math.Min(vm.ColOrder.Count - 1, c1s);

        // The clip keeps horizontally scrolled cells and headers from painting over the name
        // column.
        dc.PushClip(new RectangleGeometry(new Rect(nameW, 0, Math.Max(0, w - nameW), h)));
        for (int p = r0; p <= r1; p++)
        {
            double y = headerH + (p - r0) * rowH;
            for (int q = c0; q <= c1; q++)
            {
                double x = nameW + off[q] - vm.OffsetX;
                DrawCell(dc, vm, p, q, new Rect(x, y, off[q + 1] - off[q], rowH), bodyT, semiT, fs, fsm);
            }
            // row separator: show boundaries behind the highlight, not only in idle cells
            dc.DrawLine(hair, new Point(nameW, y + rowH - 0.5), new Point(w, y + rowH - 0.5));
        }
        // Runs one past c1 to draw the right edge of the last visible column, capped at Count
        // because off has Count + 1 entries.
        for (int q = c0; q <= Math.Min(c1 + 1, vm.ColOrder.Count); q++)
        {
            double x = nameW + off[q] - vm.OffsetX;
            // Vertical lines stop at the bottom of the last drawn row or at the surface bottom.
            dc.DrawLine(hair, new Point(x - 0.5, headerH), new Point(x - 0.5, Math.Min(h, headerH + (r1 - r0 + 1) * rowH)));
        }
        // The header strip gets its own background. Each visible header then draws on it, with a
        // divider inset 6 px at top and bottom.
        dc.DrawRectangle(B(PanelBgProperty), null, new Rect(nameW, 0, w - nameW, headerH));
        for (int q = c0; q <= c1; q++)
        {
            double x = nameW + off[q] - vm.OffsetX;
            DrawHeader(dc, vm, q, new Rect(x, 0, off[q + 1] - off[q], headerH), dispT, bodyT, fsm);
            dc.DrawLine(hair, new Point(x + off[q + 1] - off[q] - 0.5, 6), new Point(x + off[q + 1] - off[q] - 0.5, headerH - 6));
        }
        dc.DrawLine(hair, new Point(nameW, headerH - 0.5), new Point(w, headerH - 0.5));
        // After the pop, drawing is unclipped. The name column painted next covers anything left
        // at x < nameW.
        dc.Pop();
        dc.DrawRectangle(B(PanelBgProperty), null, new Rect(0, 0, nameW, h));
        for (int p = r0; p <= r1; p++)
        {
            double y = headerH + (p - r0) * rowH;
            DrawName(dc, vm, p, new Rect(0, y, nameW, rowH), semiT, bodyT, fs, fsm);
            // the separator reads on its own background, not on a transparent ground
            dc.DrawLine(hair, new Point(0, y + rowH - 0.5), new Point(nameW, y + rowH - 0.5));
        }
        // The corner title leaves 48 px free on the right for the corner sort mark.
        var corner = Text(Loc.Get("tbl.name"), Face(false, FontWeights.SemiBold), HeadFont, B(TextProperty), nameW - 48, 1);
        dc.DrawText(corner, new Point(16, 7));
        // Down tests the same corner rectangle, so the drawn mark and the clickable zone coincide.
        var cornerSort = SortZone(new Rect(0, 0, nameW - 4, headerH));
        // The corner shows the direction when the table is sorted by row name (SortColumn -1), and
        // the neutral mark when the corner is only hovered.
        if (vm.SortColumn == -1 || hoverCol == -1)
        {
            var cs = Text(vm.SortColumn == -1 ? (vm.SortDesc ? "↓" : "↑") : "↕", bodyT, fsm + 1,
                vm.SortColumn == -1 ? B(GoldProperty) : B(MutedProperty), 0, 1);
            dc.DrawText(cs, new Point(cornerSort.X + (cornerSort.Width - cs.Width) / 2, 7));
        }
        dc.DrawLine(hair, new Point(0, headerH - 0.5), new Point(nameW, headerH - 0.5));

        var sep = new Pen(B(HairProperty), 2);
        // A 2-px separator marks the right edge of the name column.
        dc.DrawLine(sep, new Point(nameW - 1, 0), new Point(nameW - 1, h));

        // The ring is drawn last so nothing covers it. It is skipped while editing and whenever
        // CellRect reports the focused cell out of view.
        Rect focusRect = CellRect(vm.FocusRow, vm.FocusCol);
        if (!focusRect.IsEmpty && !vm.Editing)
        {
            bool err = vm.FocusError && vm.ErrorKey is not null;
            dc.DrawRectangle(null, new Pen(err ? B(BadProperty) : B(FocusBProperty), 2),
                new Rect(focusRect.X + 1, focusRect.Y + 1, Math.Max(0, focusRect.Width - 2), Math.Max(0, focusRect.Height - 2)));
        }
        sw.Stop();
        // LastRenderExact keeps the fractional milliseconds, and LastRenderMs the whole
        // milliseconds.
        LastRenderExact = sw.Elapsed.TotalMilliseconds;
        LastRenderMs = sw.ElapsedMilliseconds;
        MaxRenderMs = Math.Max(MaxRenderMs, LastRenderExact);
        TotalRenderMs += LastRenderExact; Frames++;
    }
    /// <summary>
    /// Only the running figures are cleared. The last frame's times stay.
    /// </summary>
    public void ResetStats() { MaxRenderMs = 0; Frames = 0; TotalRenderMs = 0; }

    /// <summary>the right edge of the column header: the clickable sort zone</summary>
    public Rect SortZone(Rect header)
        => new(Math.Max(header.X, header.Right - 22), header.Y,
               Math.Min(22, header.Width), Math.Min(header.Height, HeadLine + 12));

    /// <summary>the bottom-right corner of the column header: the bulk-change pencil.</summary>
    public Rect EditZone(Rect header)
    {
        // A square of up to 22 px, inset 2 px from the header's bottom-right corner.
        double s = Math.Min(header.Width, 22);
        return new Rect(header.Right - s - 2, header.Bottom - s - 2, s, s);
    }

    /// <summary>under high contrast, selection switches to the system highlight colours instead of a
    /// tint that depends on a colour difference.</summary>
    private bool HighContrast => HcMode.Active;

    private void DrawHeader(DrawingContext dc, TableVm vm, int q, Rect r, Typeface kick, Typeface body, double fsm)
    {
        // q is a display position; ColOrder maps it to the model's column index, which is also
        // what SortColumn is compared against.
        var col = vm.Model!.Columns[vm.ColOrder[q]];
        bool selected = vm.ColumnSelected(q);
        bool hc = HighContrast;
        if (selected) { dc.DrawRectangle(hc ? B(HiBgProperty) : B(SelProperty), null, r); }
        // fg is non-null only for a selected header under high contrast. Every brush below uses fg
        // ?? its normal brush, so that state draws in one highlight colour.
        Brush? fg = selected && hc ? B(HiFgProperty) : null;
        double right = r.Right - 6, left = r.X + 8;
        var sort = SortZone(r);
        bool sorted = vm.SortColumn == vm.ColOrder[q];
        // the direction mark sits in the header's sort zone
        if (sorted || hoverCol == q)
        {
            var m = Text(sorted ? (vm.SortDesc ? "↓" : "↑") : "↕", body, fsm + 1, fg ?? (sorted ? B(GoldProperty) : B(MutedProperty)), 0, 1);
            dc.DrawText(m, new Point(sort.X + (sort.Width - m.Width) / 2, 7));
        }
        // The space left for the title moves left past the sort zone, then by 15 px for each icon.
        right = sort.X - 2;
        // A calculated column gets the info icon and otherwise a read-only one gets the lock,
        // never both.
        if (col.IsCalc) { Glyph(dc, "I.Info", right - 12, 9, 12, fg ?? B(InfoProperty)); right -= 15; }
        else if (col.ReadOnly) { Glyph(dc, "I.Lock", right - 12, 9, 12, fg ?? B(MutedProperty)); right -= 15; }
        // When the header carries the flask, DrawCell leaves it off that column's cells.
        if (!col.ReadOnly && vm.HeaderExperimentalCached(q))
        { Glyph(dc, "I.Flask", right - 12, 9, 12, fg ?? B(InfoProperty)); right -= 15; }
        var tf = Face(false, FontWeights.SemiBold);
        var tb = fg ?? (col.ReadOnly && !col.IsCalc ? B(MutedProperty) : B(TextProperty));
        // The title ends at the icons or at HeadReserve from the right edge, whichever is further
        // left, with an 8 px floor.
        double maxw = Math.Max(8, Math.Min(right, r.Right - HeadReserve) - left);
        // HeaderLines (1-3) lets a long title keep its words instead of ellipsising
        var head = Text(vm.HeaderDraw(q), tf, HeadFont, tb, maxw, HeaderLines);
        dc.DrawText(head, new Point(left, 7));

        // unit and note share one second line
        string? unit = col.Unit(vm.Lang);
        // Calculated columns show the localized upper-case tag in place of a note.
        string? note = col.IsCalc ? Upper(Loc.Get("calc.tag"), Loc.Culture) : vm.HeaderNote(q);
        // With unit "s" and note "x" the line reads "s · x". With only one of them present, that
        // one is shown alone.
        string? second = string.IsNullOrEmpty(unit) ? note : note == null ? unit : unit + " · " + note;
        // The pencil appears only on an editable column of a writable project while hovered, the
        // same condition Down checks before opening a bulk change.
        bool hoverThis = hoverCol == q && col.Editable && !vm.ReadOnlyProject;
        if (!string.IsNullOrEmpty(second) && ShowUnitLine)
        {
            var ft = Text(second, body, fsm, fg ?? (col.IsCalc ? B(InfoProperty) : B(MutedProperty)),
                Math.Max(8, r.Width - 16 - (hoverThis ? 24 : 0)), 1);
            // The second line is anchored to the bottom of the header, whatever the title's line
            // count.
            dc.DrawText(ft, new Point(left, r.Bottom - ft.Height - 5));
        }
        if (hoverThis)
        {
            Rect z = EditZone(r);
            Glyph(dc, "I.Edit", z.X + (z.Width - 13) / 2, z.Y + (z.Height - 13) / 2, 13, fg ?? B(GoldProperty));
        }
    }

    private void DrawName(DrawingContext dc, TableVm vm, int p, Rect r, Typeface semi, Typeface body, double fs, double fsm)
    {
        bool edited = vm.RowEdited(p);
        // The focus row counts as selected even when the selection is elsewhere.
        bool rowSel = p == vm.FocusRow || vm.RowSelected(p);
        bool hc = HighContrast;
        if (rowSel) { dc.DrawRectangle(hc ? B(HiBgProperty) : B(SelProperty), null, r); }
        Brush? fg = rowSel && hc ? B(HiFgProperty) : null;
        // A gold dot at the left edge marks a row with edits.
        if (edited) { dc.DrawEllipse(fg ?? B(GoldProperty), null, new Point(r.X + 8, r.Y + r.Height / 2), 3, 3); }
        string? tag = vm.RowTag(p);
        double tw = 0; FormattedText? tagT = null;
        // The tag is capped at 110 px or 45% of the column. tw reserves its width plus an 8 px gap
        // in the name's budget.
        if (tag != null) { tagT = Text(tag, body, fsm, fg ?? B(MutedProperty), Math.Min(110, r.Width * 0.45), 1); tw = tagT.WidthIncludingTrailingWhitespace + 8; }
        var nameT = Text(vm.RowName(p), semi, fs, fg ?? B(TextProperty), Math.Max(10, r.Width - 26 - tw), 1);
        dc.DrawText(nameT, new Point(r.X + 16, r.Y + (r.Height - nameT.Height) / 2));
        // The tag is placed after the name's measured width, so a short name pulls the tag left.
        if (tagT != null) { dc.DrawText(tagT, new Point(r.X + 16 + nameT.WidthIncludingTrailingWhitespace + 8, r.Y + (r.Height - tagT.Height) / 2 + 1)); }
    }

    private void DrawCell(DrawingContext dc, TableVm vm, int p, int q, Rect r, Typeface body, Typeface semi, double fs, double fsm)
    {
        CellLook look = vm.Look(p, q);
        bool sel = vm.IsSelected(p, q);
        bool hc = HighContrast;

        Brush? fill = null;
        // Fill precedence is read-only, then locked, then edited. Selection below overrides all
        // three.
        if (look.ReadOnly) { fill = B(PanelBgProperty); }
        else if (look.Locked) { fill = B(Panel2BgProperty); }
        else if (look.Edited) { fill = B(ChangedBgProperty); }

        // selected cells are a different filled surface; under high contrast with highlight text
        if (sel) { fill = hc ? B(HiBgProperty) : B(SelProperty); }
        if (fill != null) { dc.DrawRectangle(fill, null, r); }
        Brush? fg = sel && hc ? B(HiFgProperty) : null;

        // under high contrast, read-only, locked, calculated and source cells carry a dotted stripe
        if (hc && !sel)
        {
            if (look.ReadOnly || look.Locked || look.Calc || look.Source)
            {
                dc.PushClip(new RectangleGeometry(r));
                var stripe = new Pen(B(GrayProperty), 1) { DashStyle = new DashStyle(new[] { 1.0, 3.0 }, 0) };
                // Diagonals every 9 px, starting one cell height left of the cell so the first
                // stripes still enter at the left edge. Each rises r.Height over r.Height, and the
                // clip trims the ends.
                for (double x = -r.Height; x < r.Width; x += 9) { dc.DrawLine(stripe, new Point(r.X + x, r.Bottom), new Point(r.X + x + r.Height, r.Y)); }
                dc.Pop();
            }
        }

        // a changed cell carries a solid inset edge on the left
        if (look.Edited)
        {
            // The bar is 4 px wide under high contrast and 3 px otherwise.
            dc.DrawRectangle(fg ?? B(GoldProperty), null, new Rect(r.X, r.Y + 1, hc ? 4 : 3, r.Height - 2));
        }
        // The per-cell flask appears only when the column's header does not already show one.
        if (look.Experimental && !vm.HeaderExperimentalCached(q)) { Glyph(dc, "I.Flask", r.X + 4, r.Y + 3, 9, fg ?? B(InfoProperty)); }

        // The text's right edge moves left as each badge is added.
        double right = r.Right - 8;
        if (look.Unusual)
        {
            // The badge diameter is fsm + 3, so 14 for a small font of 11, and the text edge then
            // moves by 18.
            double d = Math.Round(fsm + 3);
            var dc2 = new Point(right - d / 2, r.Y + r.Height / 2);
            dc.DrawEllipse(null, new Pen(fg ?? B(CautionProperty), 1.4), dc2, d / 2, d / 2);
            var mark = Text("!", Face(false, FontWeights.Bold), fsm - 1, fg ?? B(CautionProperty), 0, 1);
            dc.DrawText(mark, new Point(dc2.X - mark.Width / 2, dc2.Y - mark.Height / 2));
            right -= d + 4;
        }
        if (look.Shared) { Glyph(dc, "I.Link", right - 12, r.Y + (r.Height - 12) / 2, 12, fg ?? B(MutedProperty)); right -= 15; }
        if (look.Locked) { Glyph(dc, "I.Lock", r.X + 6, r.Y + (r.Height - 12) / 2, 12, fg ?? B(MutedProperty)); }

        Brush tb = fg ?? (look.Missing ? B(DisabledProperty)
            : look.SourceSet ? B(TextProperty)
            : (look.Locked || look.ReadOnly ? B(MutedProperty) : B(TextProperty)));
        // A locked cell keeps 22 px at the left for its lock icon.
        var ft = Text(look.Text, body, fs, tb, Math.Max(8, right - r.X - (look.Locked ? 22 : 8)), 1);
        // Values are right-aligned against the edge left after the badges.
        double tx = right - ft.WidthIncludingTrailingWhitespace;
        dc.DrawText(ft, new Point(tx, r.Y + (r.Height - ft.Height) / 2));

        if (look.GameText != null)
        {
            var bt = Text(look.GameText + " →", body, fsm, fg ?? B(MutedProperty), 0, 1);
            double bx = tx - bt.Width - 4;
            // The game text is drawn only if it still clears the cell's left edge by 6 px;
            // otherwise it is left out.
            if (bx > r.X + 6) { dc.DrawText(bt, new Point(bx, r.Y + (r.Height - bt.Height) / 2 + 1)); }
        }
        // The off ring sits 9 px left of where the value starts.
        if (look.Off) { dc.DrawEllipse(null, new Pen(fg ?? B(GoldProperty), 1.5), new Point(tx - 9, r.Y + r.Height / 2), 4, 4); }

        if (look.Error)
        {
            // a border marks an invalid value; under high contrast it is dashed and carries a "!"
            var pen = new Pen(B(BadProperty), 2);
            if (hc)
            {
                pen.DashStyle = new DashStyle(new[] { 2.0, 1.5 }, 0);
                var x = Text("!", Face(false, FontWeights.Bold), fs, fg ?? B(BadProperty), 0, 1);
                dc.DrawText(x, new Point(r.X + 5, r.Y + (r.Height - x.Height) / 2));
            }
            // Inset by 1 px so the 2-px border stays inside the cell.
            dc.DrawRectangle(null, pen, new Rect(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2));
        }
        // the focused-cell ring is drawn once over the visible window (in OnRender), not once per cell
    }

    // ----- mouse / keyboard -----
    public bool Hit(Point pt, out int rowPos, out int colPos)
    {
        // rowPos is -1 in the header and -2 below the last row. colPos is -1 in the name column
        // and -2 past the last column.
        rowPos = -1; colPos = -1;
        var vm = Vm;
        if (vm is null || vm.Model is null) { return false; }
        if (pt.Y >= HeaderHeight) { rowPos = vm.TopRow + (int)Math.Floor((pt.Y - HeaderHeight) / RowHeight); if (rowPos >= vm.RowOrder.Count) { rowPos = -2; } }
        if (pt.X >= NameWidth)
        {
            colPos = ColAt(pt.X - NameWidth + vm.OffsetX);
            // A -1 from ColAt is also mapped to -2, so -1 only ever means the name column.
            if (colPos >= vm.ColOrder.Count || colPos < 0) { colPos = -2; }
        }
        // Returns true whenever a model exists, even if the point lies outside both areas.
        return true;
    }
    /// <summary>which header boundary the pointer is on (resizable column), by exact boundary rather than a
    /// rounded column index. Returns the left column, or −1.</summary>
    public int EdgeAt(Point pt)
    {
        var vm = Vm;
        // Only the header strip to the right of the name column can hold a resize edge.
        if (vm is null || vm.Model is null || pt.Y >= HeaderHeight || pt.X < NameWidth) { return -1; }
        double[] off = Offsets();
        double ox = pt.X - NameWidth + vm.OffsetX;
        for (int b = 1; b < off.Length; b++)
        {
            // Any boundary within 4 px counts, including the right edge of the last column; the
            // left edge of the first is never tested. With offsets 0, 100, 196, a pointer at
            // content x 98 returns column 0.
            if (Math.Abs(off[b] - ox) <= 4) { return b - 1; }
        }
        return -1;
    }
    // a new press says the old tip is beside the point
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e) { base.OnPreviewMouseDown(e); tips.Press(); }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The event is marked handled only when Down acted on the press.
        if (Down(e.GetPosition(this), e.ClickCount)) { e.Handled = true; }
    }
    /// <summary>the press's consequence, shared with the simulator: focus, hit, then resize/select/open/sort.
    /// A header press is taken by where the pointer is.</summary>
    private bool Down(Point pt0, int clicks)
    {
        // A running edit is committed before anything else, so the press acts on committed values.
        // The surface then takes keyboard focus.
        owner.CommitIfEditing();
        Focus();
        Keyboard.Focus(this);
        var vm = Vm;
        if (vm is null || !Hit(pt0, out int row, out int col)) { return false; }
        int edge = EdgeAt(pt0);
        // Edges are tested before the header logic, so a press near a boundary resizes instead of
        // sorting or selecting.
        if (edge >= 0)
        {
            // A double-click on a boundary fits the column instead of starting a resize.
            if (clicks >= 2) { AutoFit(edge); return true; }
            // resizeStart is the unscaled width. OnMouseMove divides the pointer's travel by the
            // scale before adding it.
            resizeCol = edge; resizeFrom = pt0.X; resizeStart = vm.WidthOf(edge);
            // Capturing keeps the resize going when the pointer leaves the surface.
            CaptureMouse();
            return true;
        }
        if (row == -1 && col >= 0)
        {
            // the sort zone or a double-click sorts, the pencil opens a bulk change of an editable
            // column, anywhere else selects the column (shift extends, ctrl toggles)
            var headerRect = HeaderRect(col);
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Ctrl toggles only when shift is not also held.
            if (SortZone(headerRect).Contains(pt0) || clicks >= 2) { vm.SortBy(col); }
            else if (EditZone(headerRect).Contains(pt0) && vm.Model.Columns[vm.ColOrder[col]].Editable && !vm.ReadOnlyProject)
            { vm.SelectColumn(col); vm.OpenBulk(); }
            else { vm.SelectColumnBy(col, shift, ctrl && !shift); owner.EnsureVisible(); }
            return true;
        }
        if (row == -1 && col == -1)
        {
            // The corner sorts by row name from its sort zone or on a double-click; any other
            // corner press selects everything.
            if (SortZone(new Rect(0, 0, NameWidth - 4, HeaderHeight)).Contains(pt0) || clicks >= 2) { vm.SortBy(-1); } else { vm.SelectAll(); }
            return true;
        }
        // A press below the last row or past the last column is not handled.
        if (row < 0 || col == -2) { return false; }
        if (col == -1)
        {
            // the row header: one press selects the row, a double-click opens it
            if (clicks >= 2) { vm.MoveTo(row, vm.FocusCol, false, false); vm.OpenCard(); }
            else { vm.SelectRow(row); }
            return true;
        }
        bool shiftSel = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrlSel = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // the click count decides: the second press of a double-click edits
        if (clicks >= 2)
        {
            vm.MoveTo(row, col, false, false);
            vm.BeginEdit();
            return true;
        }
        // As with headers, ctrl toggles only without shift.
        vm.MoveTo(row, col, shiftSel, ctrlSel && !shiftSel);
        // The drag state lets OnMouseMove extend the selection while the button is held.
        dragging = true; dragRow = row; dragCol = col;
        CaptureMouse();
        owner.EnsureVisible();
        return true;
    }

    /// <summary>where a hover tip sits: the header strip for a header, the cell for a cell, the row's
    /// name cell for a row header, empty for the corner or outside the table.</summary>
    public Rect TipCell(int r, int c)
    {
        var vm = Vm;
        if (vm is null) { return Rect.Empty; }
        // a header tip stays right of the name column
        if (r == -1 && c >= 0)
        {
            // The header strip is clipped to its visible part between the name column and the
            // surface's right edge.
            Rect h = HeaderRect(c);
            double left = Math.Max(h.X, NameWidth);
            double right = Math.Min(h.Right, ActualWidth);
            return right <= left ? Rect.Empty : new Rect(left, 0, right - left, HeaderHeight);
        }
        // Row-header tips span the name column, limited to the surface width, and HoverTip.ClipRow
        // handles the vertical placement against the header and the bottom.
        if (r >= 0 && c == -1) { return TipClip(HoverTip.ClipRow(HeaderHeight + (r - vm.TopRow) * RowHeight, RowHeight, HeaderHeight, ActualHeight, 0, Math.Min(NameWidth, ActualWidth))); }
        if (r >= 0 && c >= 0)
        {
            double sx = NameWidth + ColX(c) - vm.OffsetX;
            double left = Math.Max(sx, NameWidth);
            // The cell's span is clipped between the name column and the surface edge before
            // ClipRow gets it.
            double right = Math.Min(sx + WidthAt(c), ActualWidth);
            return TipClip(HoverTip.ClipRow(HeaderHeight + (r - vm.TopRow) * RowHeight, RowHeight, HeaderHeight, ActualHeight, left, right));
        }
        return Rect.Empty;
    }
    /// <summary>
    /// A result with no positive width or height becomes Rect.Empty.
    /// </summary>
    private static Rect TipClip(TipRect t) => t.Width <= 0 || t.Height <= 0 ? Rect.Empty : new Rect(t.X, t.Y, t.Width, t.Height);

    /// <summary>true while a drag-select or a column resize is in progress</summary>
    public bool Dragging => dragging || resizeCol >= 0;

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // only an abort ends the drag here: the normal release clears the state before it releases the capture
        if (!dragging && resizeCol < 0) { return; }
        dragging = false; resizeCol = -1;
        // The recheck lets Hover lift the tip block that the drag had set.
        Recheck();
    }
    /// <summary>the hover logic only, off a recorded position: it never moves the focus and never
    /// touches the selection.</summary>
    private void Hover(Point pt)
    {
        var vm = Vm;
        // A move of more than half a pixel, or the first reading after leaving, counts as fresh.
        bool fresh = double.IsNaN(lastPointer.X) || (pt - lastPointer).Length > 0.5;
        lastPointer = pt;
        // a drag whose button is already up (a release this surface never saw) ends here
        if ((dragging || resizeCol >= 0) && !SimPointer.HasValue && Mouse.LeftButton != MouseButtonState.Pressed)
        {
            dragging = false; resizeCol = -1;
            if (IsMouseCaptured) { ReleaseMouseCapture(); }
        }
        // no tip while editing, loading, applying or dragging
        tips.Block(vm is null || vm.Model is null || vm.Editing || vm.Loading || vm.Applying || dragging || resizeCol >= 0);
        string? key = null, text = null;
        Rect target = Rect.Empty;
        // No tip appears on a resize boundary or outside the surface's bounds.
        if (vm is not null && vm.Model is not null && pt.X >= 0 && pt.Y >= 0 && pt.X < ActualWidth && pt.Y < ActualHeight && Hit(pt, out int row, out int col) && EdgeAt(pt) < 0)
        {
            text = TipAt(vm, row, col);
            target = TipCell(row, col);
            // The key combines a kind letter ('h' header, 'n' name, 'c' cell), the row, the column
            // and the tip text.
            key = HoverTip.CellKey(row == -1 ? "h" : col == -1 ? "n" : "c", row, col, text);
        }
        // With nothing under the pointer, a null key and an empty target are passed on.
        tips.Pointer(key, text, target, pt, fresh);
    }
    /// <summary>a frame painted while the pointer or a tip is engaged re-reads the pointer once, after the pass</summary>
    private void QueueRecheck()
    {
        // Engaged means the real pointer is over the surface, the simulator holds a pointer, or a
        // tip is open or waiting.
        bool engaged = IsMouseOver || SimPointer.HasValue || tips.IsOpen || tips.State.Waiting;
        // The flag keeps at most one recheck pending, however many frames are painted.
        if (recheckQueued || !engaged) { return; }
        recheckQueued = true;
        // Queued on the dispatcher at input priority rather than run inside the render pass.
        Dispatcher.BeginInvoke(new Action(Recheck), System.Windows.Threading.DispatcherPriority.Input);
    }
    private void Recheck()
    {
        recheckQueued = false;
        // A simulated pointer takes precedence over the real mouse.
        if (SimPointer.HasValue) { Hover(SimPointer.Value); return; }
        if (IsMouseOver)
        {
            Hover(Mouse.GetPosition(this));
            return;
        }
        // With no pointer left, the last position is forgotten so the next reading counts as
        // fresh.
        lastPointer = new Point(double.NaN, double.NaN);
        tips.Leave();
    }
    /// <summary>scrolling moves the table under a still pointer -- a tip left where it opened would
    /// point at a different value, so it goes.</summary>
    public void Scrolled() => tips.Scroll();

    /// <summary>a point inside a cell on this surface, or NaN when the cell is out of view;
    /// fx/fy pick where inside the cell.</summary>
    public Point CellPoint(int rowPos, int colPos, double fx = 0.5, double fy = 0.5)
    {
        Rect r = TipCell(rowPos, colPos);
        // fx and fy are fractions of the visible cell: 0.5, 0.5 is its centre, and 0, 0 is its
        // top-left corner.
        return r.IsEmpty ? new Point(double.NaN, double.NaN) : new Point(r.X + r.Width * fx, r.Y + r.Height * fy);
    }
    /// <summary>the simulator's pointer: hover, press and release as the real mouse would.</summary>
    public void SimHover(Point pt) { SimPointer = pt; Hover(pt); }
    public void SimPress(Point pt, int clicks = 1)
    {
        SimPointer = pt;
        Hover(pt);
        tips.Press();
        Down(pt, clicks);
        // Up releases any capture Down took, so a simulated click leaves no drag or resize behind.
        Up();
        Hover(pt);
    }
    // a press without release, so a simulated drag can follow; true when the surface captured the mouse
    public bool SimDown(Point pt) { SimPointer = pt; Hover(pt); tips.Press(); Down(pt, 1); return IsMouseCaptured; }
    public void SimWheel(int delta, bool sideways = false) => Wheel(delta, sideways);
    /// <summary>
    /// Clearing SimPointer hands hover back to the real mouse.
    /// </summary>
    public void SimLeave() { SimPointer = null; lastPointer = new Point(double.NaN, double.NaN); tips.Leave(); }
    /// <summary>a typed key closes the open tip</summary>
    public void SimKey() => tips.Key();

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var vm = Vm;
        Point pt = e.GetPosition(this);
        // Without a model or view model, the move only updates the tip.
        if (vm is null || !Hit(pt, out int row, out int col))
        {
            if (!SimPointer.HasValue) { Hover(pt); }
            return;
        }
        if (resizeCol >= 0)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double scale = Math.Min(1.8, Scale);
                // Example: a start width of 100 at scale 1.5 and a 30 px drag give 100 + 20 = 120.
                int width = (int)Math.Round(resizeStart + (pt.X - resizeFrom) / scale);
                // Clamped to 56–480, the same range AutoFit uses.
                vm.SetWidth(resizeCol, Math.Max(56, Math.Min(480, width)));
                owner.SyncBars();
                return;
            }
            // A move without the button means the release was missed, so the resize ends here.
            resizeCol = -1;
            ReleaseMouseCapture();
            return;
        }
        Cursor = EdgeAt(pt) >= 0 ? Cursors.SizeWE : null;
        // -1: the corner, a column index: that header, -3: not over a header
        int hover = row != -1 ? -3 : col >= 0 ? col : col == -1 ? -1 : -3;
        // Repaints only when the hovered header changes, so plain moves over cells cost no frame.
        if (hover != hoverCol) { hoverCol = hover; InvalidateVisual(); }
        // The selection is extended only when the pointer reaches a cell other than the focused
        // one, so small moves inside a cell do nothing.
        if (dragging && e.LeftButton == MouseButtonState.Pressed && row >= 0 && col >= 0
            && (row != vm.FocusRow || col != vm.FocusCol))
        {
            vm.MoveTo(row, col, true, false);
            owner.EnsureVisible();
        }
        if (!SimPointer.HasValue) { Hover(pt); }
    }
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving clears the header hover so the neutral sort mark disappears.
        if (hoverCol != -3) { hoverCol = -3; InvalidateVisual(); }
        if (!SimPointer.HasValue)
        {
            lastPointer = new Point(double.NaN, double.NaN);
            tips.Leave();
        }
    }

    /// <summary>a column's header strip on this surface</summary>
    public Rect HeaderRect(int colPos)
    {
        var vm = Vm;
        // The strip is not clipped; it may extend under the name column or past the right edge.
        return new Rect(NameWidth + ColX(colPos) - (vm is null ? 0 : vm.OffsetX), 0, WidthAt(colPos), HeaderHeight);
    }

    /// <summary>sizes a column to its header's longest word and the widest of up to 400 values around the visible rows</summary>
    public void AutoFit(int colPos)
    {
        var vm = Vm;
        if (vm is null || vm.Model is null || colPos < 0 || colPos >= vm.ColOrder.Count) { return; }
        double scale = Math.Min(1.8, Scale);
        var bodyT = Face(false, FontWeights.Normal);
        var headT = Face(false, FontWeights.SemiBold);
        double widest = 0;
        string title = vm.HeaderDraw(colPos) ?? "";
        // The header wraps at spaces, so its longest single word sets a lower bound on the width.
        foreach (string word in title.Split(' '))
        {
            widest = Math.Max(widest, Text(word, headT, HeadFont, Brushes.Black, 0, 1).WidthIncludingTrailingWhitespace);
        }
        // the header wraps over up to three lines
        widest = Math.Max(widest, Text(title, headT, HeadFont, Brushes.Black, 0, 1).WidthIncludingTrailingWhitespace / 3);
        int count = Math.Min(vm.RowOrder.Count, 400);
        // The sample window starts at the top row but is shifted back to fit. With 1000 rows and
        // TopRow 900, it covers rows 600–999.
        int first = Math.Max(0, Math.Min(vm.TopRow, vm.RowOrder.Count - count));
        for (int p = first; p < first + count; p++)
        {
            CellLook look = vm.Look(p, colPos);
            // The additions mirror the space DrawCell reserves for game text, the link icon, the
            // unusual badge and the lock.
            double need = Text(look.Text ?? "", bodyT, FsCell, Brushes.Black, 0, 1).WidthIncludingTrailingWhitespace
                + (look.GameText != null ? Text(look.GameText + " →", bodyT, FsSmall, Brushes.Black, 0, 1).Width + 6 : 0)
                + (look.Shared ? 15 : 0)
                + (look.Unusual ? FsSmall + 7 : 0)
                + (look.Locked ? 22 : 0);
            widest = Math.Max(widest, need);
        }
        // The padding matches the header budget. Example: widest 80 at scale 1.5 gives ceil(132 /
        // 1.5) = 88.
        int width = (int)Math.Ceiling((widest + 16 + HeadReserve) / scale);
        vm.SetWidth(colPos, Math.Max(56, Math.Min(480, width)));
        owner.SyncBars();
    }

    /// <summary>scrolls the table sideways by a wheel-style delta (120 per column width)</summary>
    public void ScrollSideways(double delta)
    {
        var vm = Vm;
        if (vm is null) { return; }
        tips.Scroll();
        // 120 units move one ColWidth, and a positive delta scrolls right. OffsetX never goes
        // below 0 here.
        vm.OffsetX = Math.Max(0, vm.OffsetX + delta / 120 * ColWidth);
        owner.SyncBars();
        InvalidateVisual();
    }

    /// <summary>what the focused cell says, for automation</summary>
    public string AutomationStatus => Vm?.FocusText ?? "";

    private sealed class TableSurfacePeer : FrameworkElementAutomationPeer
    {
        public TableSurfacePeer(TableSurface s) : base(s) { }
        // a grid of editable cells is a DataGrid to UI Automation; Table is for read-only content
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.DataGrid;
        protected override string GetClassNameCore() => "TableGrid";
        protected override string GetNameCore() => Loc.Get("tbl.grid");
        /// <summary>
        /// ItemStatus returns the focused cell's text, read from the view model at the time of the
        /// request.
        /// </summary>
        protected override string? GetItemStatusCore() => ((TableSurface)Owner).AutomationStatus;
        protected override bool IsKeyboardFocusableCore() => true;
    }
    /// <summary>ItemStatus carries the focused cell's text, so automation reads it without painting anything.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new TableSurfacePeer(this);
    private string? TipAt(TableVm vm, int r, int c) => r == -1 && c >= 0 ? vm.HeaderTip(c)
        : r >= 0 && c == -1 ? vm.RowName(r) + (vm.RowTag(r) != null ? " · " + vm.RowTag(r) : "")
        : r >= 0 && c >= 0 ? vm.TipOf(r, c) : null;

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    { base.OnMouseLeftButtonUp(e); if (Up()) { e.Handled = true; } }
    /// <summary>releasing ends the drag or the resize; true when a resize ended.</summary>
    private bool Up()
    {
        if (resizeCol >= 0)
        { resizeCol = -1; ReleaseMouseCapture(); return true; }
        if (dragging) { dragging = false; ReleaseMouseCapture(); }
        return false;
    }
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        var vm = Vm;
        if (vm is null || !Hit(e.GetPosition(this), out int row, out int col)) { return; }
        if (row == -1 && col >= 0) { OpenHeaderMenu(col); }
        else if (row >= 0 && col >= 0)
        {
            if (!vm.IsSelected(row, col)) { vm.MoveTo(row, col); }
            OpenCellMenu();
        }
        e.Handled = true;
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // shift turns the wheel sideways
        if (Wheel(e.Delta, (Keyboard.Modifiers & ModifierKeys.Shift) != 0)) { e.Handled = true; }
    }
    private bool Wheel(int delta, bool sideways)
    {
        var vm = Vm;
        if (vm is null) { return false; }
        // the moved table may have left the pointer over a different row -- a tip still open then
        // names the cell under a pointer that is now elsewhere
        tips.Scroll();
        // Subtracting the delta makes a positive wheel delta scroll left.
        if (sideways) { vm.OffsetX = Math.Max(0, vm.OffsetX - delta / 120.0 * ColWidth); }
        else { vm.TopRow = Math.Max(0, vm.TopRow - delta / 40); }
        owner.SyncBars();
        InvalidateVisual();
        return true;
    }

    private MenuItem Item(string key, Action run, string id, string? gesture = null, bool enabled = true, params object[] args)
    {
        // Arguments switch the header from a plain lookup to a formatted string.
        var m = new MenuItem { Header = args.Length == 0 ? Loc.Get(key) : Loc.F(key, args), InputGestureText = gesture ?? "", IsEnabled = enabled };
        AutomationProperties.SetAutomationId(m, id);
        // The automation name is the visible header text.
        AutomationProperties.SetName(m, (string)m.Header);
        m.Click += (_, _) => run();
        return m;
    }

    public ContextMenu HeaderMenu(int c)
    {
        // The menu assumes a view model is present.
        var vm = Vm!;
        var menu = new ContextMenu();
        menu.Items.Add(Item("tbl.menu.asc", () => vm.SortBy(c, false), "TableSortAsc"));
        menu.Items.Add(Item("tbl.menu.desc", () => vm.SortBy(c, true), "TableSortDesc"));
        menu.Items.Add(Item("tbl.menu.selectcol", () => vm.SelectColumn(c), "TableSelectCol", "Ctrl+Space"));
        menu.Items.Add(Item("tbl.menu.autofit", () => AutoFit(c), "TableAutoFit"));
        menu.Items.Add(Item("tbl.menu.changecol", () => { vm.SelectColumn(c); vm.OpenBulk(); }, "TableChangeCol",
            null, !vm.Model!.Columns[vm.ColOrder[c]].ReadOnly));
        // the last visible column cannot be hidden
        menu.Items.Add(Item("tbl.menu.hide", () => vm.HideColumn(c), "TableHideCol", null, vm.ColOrder.Count > 1));
        if (vm.IsSourceColumn(c)) { menu.Items.Add(Item("tbl.menu.take", () => vm.TakeColumn(c), "TableTakeCol", null, !vm.ReadOnlyProject)); }
        menu.Items.Add(Item("tbl.columns", () => vm.OpenColumns(), "TableColsMenu"));
        menu.Items.Add(new Separator());
        // The column's key is passed as a format argument into the item's header.
        menu.Items.Add(Item("tbl.menu.key", () => vm.CopyColumnKey(c), "TableColKey", null, true, vm.KeyOfColumn(c)));
        return menu;
    }
    private void OpenHeaderMenu(int c) { var m = HeaderMenu(c); m.PlacementTarget = this; m.IsOpen = true; }

    public ContextMenu CellMenu()
    {
        var vm = Vm!;
        var menu = new ContextMenu();
        // The plain copy passes whether whole lines are selected, the same flag the next item sets
        // to true.
        menu.Items.Add(Item("tbl.menu.copy", () => vm.Copy(vm.WholeLinesSelected), "TableCopy", "Ctrl+C"));
        // copies with the column headers
        menu.Items.Add(Item("tbl.menu.copyhead", () => vm.Copy(true), "TableCopyHead", "Ctrl+Alt+C"));
        menu.Items.Add(Item("tbl.menu.paste", () => vm.Paste(), "TablePaste", "Ctrl+V", !vm.ReadOnlyProject));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("tbl.bulk", () => vm.OpenBulk(), "TableBulkMenu", "Ctrl+E", vm.CanBulk));
        menu.Items.Add(Item("tbl.menu.fill", () => vm.FillDown(), "TableFill", "Ctrl+D", vm.CanBulk));
        menu.Items.Add(Item("tbl.menu.reset", () => vm.ResetSelected(), "TableReset", "Delete", vm.P != null && !vm.ReadOnlyProject));
        // Take appears only when the view model reports it possible.
        if (vm.CanTake) { menu.Items.Add(Item("tbl.menu.take", () => vm.Take(), "TableTake")); }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("prov.title", () => vm.OpenProvenance(), "TableProv", "Ctrl+I", vm.FocusedCell != null));
        menu.Items.Add(Item("tbl.menu.card", () => vm.OpenCard(), "TableCard", "Ctrl+Enter"));
        return menu;
    }
    private void OpenCellMenu() { var m = CellMenu(); m.PlacementTarget = this; m.IsOpen = true; }

    // ----- keyboard, spreadsheet style -----
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Any key closes the tip, even while editing. The early return then leaves keys to the
        // editor.
        tips.Key();
        var vm = Vm; if (vm is null || vm.Model is null || vm.Editing) { return; }
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // an Alt chord reaches PreviewKeyDown as Key.System with the real key in SystemKey
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Paging keeps one row of overlap: 20 visible rows page by 19, and never by less than 1.
        int page = Math.Max(1, VisibleRows - 1);
        bool handled = true;
        switch (key)
        {
            case Key.Up: vm.MoveTo(vm.FocusRow - 1, vm.FocusCol, shift); break;
            case Key.Down: vm.MoveTo(vm.FocusRow + 1, vm.FocusCol, shift); break;
            case Key.Left: vm.MoveTo(vm.FocusRow, vm.FocusCol - 1, shift); break;
            case Key.Right: vm.MoveTo(vm.FocusRow, vm.FocusCol + 1, shift); break;
            // Tab never extends the selection; shift only reverses the direction.
            case Key.Tab: vm.MoveTo(vm.FocusRow, vm.FocusCol + (shift ? -1 : 1), false); break;
            // Ctrl+Home jumps to the first row as well as the first column.
            case Key.Home: vm.MoveTo(ctrl ? 0 : vm.FocusRow, 0, shift); break;
            case Key.End: vm.MoveTo(ctrl ? vm.RowOrder.Count - 1 : vm.FocusRow, vm.ColOrder.Count - 1, shift); break;
            case Key.PageUp: vm.MoveTo(vm.FocusRow - page, vm.FocusCol, shift); break;
            case Key.PageDown: vm.MoveTo(vm.FocusRow + page, vm.FocusCol, shift); break;
            case Key.A when ctrl: vm.SelectAll(); break;
            case Key.G when ctrl: vm.OpenGoToColumn(); break;
            // spreadsheet selection: Ctrl+Space picks the focused column and Shift+Space the focused row
            case Key.Space when ctrl: vm.SelectColumn(vm.FocusCol); break;
            case Key.Space when shift: vm.SelectRow(vm.FocusRow); break;
            case Key.F2: vm.BeginEdit(); break;
            // Guarded cases are tried in order, so Ctrl+Enter opens the card before the plain
            // Enter case can start an edit.
            case Key.Enter when ctrl: vm.OpenCard(); break;
            case Key.Enter: vm.BeginEdit(); break;
            case Key.Delete: vm.ResetSelected(); break;
            // Ctrl+Alt+C copies with headers, like the menu's second copy item.
            case Key.C when ctrl: vm.Copy(alt || vm.WholeLinesSelected); break;
            case Key.V when ctrl: vm.Paste(); break;
            case Key.D when ctrl: vm.FillDown(); break;
            case Key.E when ctrl: vm.OpenBulk(); break;
            case Key.I when ctrl && !shift: vm.OpenProvenance(); break;
            case Key.F when ctrl: vm.RequestSearchFocus(); break;
            // When export cannot run, the key falls through to default and stays unhandled.
            case Key.S when ctrl && shift && vm.ExportCmd.CanExecute(null): vm.ExportCmd.Execute(null); break;
            case Key.O when ctrl && vm.ImportCmd.CanExecute(null): vm.ImportCmd.Execute(null); break;
            case Key.Apps: OpenCellMenu(); break;
            case Key.F10 when shift: OpenCellMenu(); break;    // the conventional context-menu twin of the Apps key
            default: handled = false; break;
        }
        // After any handled key, the focused cell is scrolled into view.
        if (handled) { e.Handled = true; owner.EnsureVisible(); }
    }
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
        // Chords with Alt or Ctrl are left to shortcuts and never start an edit.
        var vm = Vm; if (vm is null || vm.Editing || string.IsNullOrEmpty(e.Text) || (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0) { return; }
        // typing starts an edit only for a character that can begin a number or an expression
        char ch = e.Text[0];
        // Only the first character is tested; the whole text is passed on to seed the edit.
        if (!char.IsDigit(ch) && "-−,.×*/+÷xх".IndexOf(ch) < 0) { return; }
        // The flag is raised only for the duration of the BeginEdit call.
        vm.EditFromTyping = true;
        vm.BeginEdit(e.Text);
        vm.EditFromTyping = false;
        e.Handled = true;
    }
}
