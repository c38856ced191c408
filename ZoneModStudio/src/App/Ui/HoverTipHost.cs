using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZoneModStudio.Core.Present;
using Win32 = Microsoft.Win32;

namespace ZoneModStudio.App.Ui
{
    // The anchored, transient help tip. HoverTip makes every decision; this class carries them out on a
    // ToolTip and a dispatcher timer. While open, the anchor follows the cell it describes. One per owner;
    // never shared.
    public sealed class HoverTipHost
    {
        public HoverTipHost(FrameworkElement owner, string automationId)
        {
            this.owner = owner;
            tip = new ToolTip { PlacementTarget = owner, Placement = PlacementMode.Bottom,
                IsHitTestVisible = false, Focusable = false };
            AutomationProperties.SetAutomationId(tip, automationId);
            timer = new DispatcherTimer(DispatcherPriority.Input, owner.Dispatcher);
            timer.Tick += (s, e) => OnTick();
            owner.IsVisibleChanged += (s, e) => { if (!owner.IsVisible) Reset(); };
            owner.Loaded += (s, e) => Hook(Window.GetWindow(owner));
            // Unhooking on unload stops Deactivated on a window this owner has left from closing
            // the tip.
            owner.Unloaded += (s, e) => { Hook(null); Reset(); };
        }

        /// <summary>
        /// One clock shared by every host; it counts elapsed milliseconds, so the times handed to
        /// HoverTip never jump when the wall clock changes.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        readonly FrameworkElement owner;
        readonly ToolTip tip;
        readonly DispatcherTimer timer;
        readonly HoverTip state = new HoverTip();            // every decision; this class only carries them out.
        string pendingText;
        Rect pendingCell = Rect.Empty;
        /// <summary>
        /// Only pendingY starts as NaN. A NaN y marks a keyboard anchor, which is placed without
        /// the pointer's reach.
        /// </summary>
        double pendingX, pendingY = double.NaN;
        public Rect Cell { get; private set; } = Rect.Empty; // what the tip describes: its anchor follows it while open.
        public Rect Anchor { get; private set; } = Rect.Empty;
        Window window;

        public static long Now { get { return Clock.ElapsedMilliseconds; } }
        public HoverTip State { get { return state; } }
        public ToolTip Tip { get { return tip; } }
        public bool IsOpen { get { return tip.IsOpen; } }
        public string Text { get { return tip.IsOpen ? tip.Content as string : null; } }
        public string ShownKey { get { return state.Shown; } }
        public Window HookedWindow { get { return window; } }
        public int Follows { get; private set; }   // retargets that took effect while open.

        // The pointer's reach past its hotspot, from the system cursor height and the user's cursor base
        // size; the base size counts as zero when it can't be read.
        public static double CursorReach
        {
            get
            {
                var baseSize = 0.0;
                try
                {
                    // A missing key, or a value that isn't an int, leaves the base size at zero.
                    using (var key = Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors", false))
                    { var v = key == null ? null : key.GetValue("CursorBaseSize"); if (v is int) baseSize = (int)v; }
                }
                catch (Exception) { baseSize = 0; }
                return HoverTip.CursorReach(SystemParameters.CursorHeight, baseSize);
            }
        }

        /// <summary>
        /// Rect.Empty has infinite position and negative-infinite size. Mapping it to -1 by -1
        /// gives HoverTip finite numbers that no arranged cell can have.
        /// </summary>
        static TipRect T(Rect r)   // an empty rect becomes a negative-sized one.
        {
            if (!r.IsEmpty) return new TipRect(r.X, r.Y, r.Width, r.Height);
            return new TipRect(0, 0, -1, -1);
        }

        // Deactivating the owner's window counts as the pointer leaving.
        void Hook(Window w)
        {
            if (window != null) window.Deactivated -= OnDeactivated;
            window = w;
            if (window != null) window.Deactivated += OnDeactivated;
        }
        void OnDeactivated(object sender, EventArgs e) { Leave(); }

        // The pointer's one entry: a cell of this owner, or null when it no longer hovers one.
        public void Pointer(string key, string text, Rect cell, Point pt, bool moved)
        {
            if (cell.IsEmpty) key = null;   // a visual with no arrangement under it is between cells.
            if (key != null) { pendingText = text; pendingCell = cell; pendingX = pt.X; pendingY = pt.Y; }
            Apply(state.Move(key, Now, moved));
            // A tip opened by focus stays on its cell while the pointer moves.
            if (tip.IsOpen && !state.FromKeyboard && state.ShouldFollow(key, T(Cell), T(cell)))
                Place(cell, pt.X, pt.Y);   // retarget while open.
        }

        // The owner's cell for this key moved or changed: an open tip follows it, and an empty cell closes
        // the tip when it is the one shown.
        public void Follow(string key, Rect cell)
        {
            if (cell.IsEmpty)
            {
                // Only the shown cell closes the tip this way; a null key never does.
                if (key != null && string.Equals(key, state.Shown, StringComparison.Ordinal)) Reset();
                return;
            }
            if (tip.IsOpen && state.ShouldFollow(key, T(Cell), T(cell))) Place(cell, cell.X, double.NaN);
        }

        void Place(Rect cell, double x, double y)   // retarget the open tip onto the cell.
        {
            // Follow passes a NaN y, so a followed tip adds no cursor reach.
            var a = HoverTip.Anchor(T(cell), x, y, double.IsNaN(y) ? 0 : CursorReach);
            Cell = cell; Anchor = new Rect(a.X, a.Y, 1, a.Height); tip.PlacementRectangle = Anchor;
            Follows++;
        }
        public void Block(bool on) { Apply(state.Block(on, Now)); }
        public void Press() { Apply(state.Press(Now)); }
        public void Key() { Apply(state.Key(Now)); }
        public void Scroll() { Apply(state.Scroll(Now)); }
        public void Leave() { Apply(state.Leave(Now)); }
        public void Reset() { Apply(state.Reset(Now)); }
        public void Focus(string key, string text, Rect cell)
        {
            if (key != null && !cell.IsEmpty) { pendingText = text; pendingCell = cell; pendingX = cell.X;
                pendingY = double.NaN; Apply(state.Focus(key, Now)); }
            else Apply(state.Key(Now));   // no key or an empty cell counts as a key press.
        }

        public void Tick() { OnTick(); }     // the same call the interval timer makes.

        void OnTick()
        {
            // Stopped first so the tick can't repeat; Arm starts it again only when HoverTip has
            // something due.
            timer.Stop();
            Apply(state.Tick(Now));
        }

        void Apply(TipStep step)
        {
            // The tip also closes when HoverTip is closed without returning Close, so the ToolTip
            // never outlives the state.
            if (step == TipStep.Close || !state.IsOpen && tip.IsOpen) { tip.IsOpen = false; Cell = Rect.Empty; Anchor = Rect.Empty; }
            if (step == TipStep.Open && state.IsOpen)
            {
                var a = HoverTip.Anchor(T(pendingCell), pendingX, pendingY, double.IsNaN(pendingY) ? 0 : CursorReach);
                Cell = pendingCell; Anchor = new Rect(a.X, a.Y, 1, a.Height);
                // A style set by the caller is kept. Otherwise the ToolTip resource style is
                // looked up and followed if it changes.
                if (tip.Style == null) tip.SetResourceReference(FrameworkElement.StyleProperty, typeof(ToolTip));
                // An open tip is closed first, so it comes up again with the new content and
                // anchor.
                if (tip.IsOpen) tip.IsOpen = false;
                tip.Content = pendingText;
                tip.PlacementRectangle = Anchor;
                tip.IsOpen = true;
            }
            Arm();
        }

        void Arm()
        {
            var due = state.NextIn(Now);
            timer.Stop();
            // A negative due means nothing is pending, and the timer stays stopped.
            if (due >= 0) { timer.Interval = TimeSpan.FromMilliseconds(due); timer.Start(); }
        }

        // Where the tip and its size are on screen right now: read, never stored.
        public Point? ScreenTopLeft()
        {
            // Without a presentation source the tip has no screen position, and PointToScreen
            // would throw.
            if (!tip.IsOpen || PresentationSource.FromVisual(tip) == null) return null;
            return tip.PointToScreen(new Point(0, 0));
        }
        public Size ScreenSize()
        {
            if (!tip.IsOpen || PresentationSource.FromVisual(tip) == null) return Size.Empty;
            var a = tip.PointToScreen(new Point(0, 0));
            // Mapping both corners gives the size in screen pixels, with display scaling applied.
            var b = tip.PointToScreen(new Point(tip.ActualWidth, tip.ActualHeight));
            return new Size(b.X - a.X, b.Y - a.Y);
        }
    }
}
