using System;
using System.Globalization;

namespace ZoneModStudio.Core.Present
{
    /// <summary>A plain rectangle, for the one thing here that has to be measured without a window:
    /// where a tooltip would land if it opened now, and where it is standing.</summary>
    public struct TipRect
    {
        public TipRect(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; }
        public double X, Y, Width, Height;
        public double Bottom { get { return Y + Height; } }
        public double Right { get { return X + Width; } }
    }

    /// <summary>When a hover brings up a tooltip, and what a click does to one.
    ///
    /// The decision lives here and nowhere else, so it can be proven without a window. The interface
    /// owns the clock and the places that can put a tooltip on one — this owns what they add up to.
    ///
    /// Two things it is not allowed to get wrong:
    /// · Hovering must not arm a tooltip while something else is using the mouse — a resize, a drag,
    ///   a drop.
    /// · A click means the person has what they came for. The cursor does not move afterwards, and
    ///   left to itself the tooltip would simply find them a moment later. A press has to take the
    ///   hint down, and leave it down until the mouse enters a different cell or leaves the area.</summary>
    public sealed class HoverTip
    {
        /// <summary>
        /// All delays are in the same units as the now values passed in. The first open waits
        /// InitialDelay. An open within QuickWindow of a close waits BetweenDelay instead.
        /// ShowDuration is how long an open tooltip stands before it closes itself.
        /// </summary>
        public int InitialDelay = 400;
        public int BetweenDelay = 100;
        public int QuickWindow = 600;
        public int ShowDuration = 20000;

        /// <summary>
        /// The key of a cell that must not reopen until the pointer reaches another cell or leaves
        /// the area.
        /// </summary>
        private string dismissed;
        private bool armed, keyboard;
        private long shownAt;
        /// <summary>
        /// The end of the quick window after a close. MinValue means no window. Press, Key, Scroll,
        /// Block and the timeout clear it, so only ordinary closes speed up the next open.
        /// </summary>
        private long quickUntil = long.MinValue;

        /// <summary>What is under the mouse right now — null when the cell holds nothing to say.</summary>
        public string Target { get; private set; }
        /// <summary>What the tooltip is open on; null when it is closed.</summary>
        public string Shown { get; private set; }
        /// <summary>
        /// While set, nothing is scheduled and a due open is dropped.
        /// </summary>
        public bool Blocked { get; private set; }

        public int Opens { get; private set; }
        public int Closes { get; private set; }

        /// <summary>When the open is due, or -1 when nothing is waiting.</summary>
        public long DueAt { get; private set; } = -1;

        public bool IsOpen { get { return Shown != null; } }
        public bool Waiting { get { return DueAt >= 0; } }

        /// <summary>Opened by the keyboard rather than by a hover — for an owner that has to announce
        /// such a bubble instead of letting it appear silently.</summary>
        public bool FromKeyboard { get { return Shown != null && keyboard; } }

        /// <summary>The mouse is over a cell. Coming to another cell closes what is open and starts
        /// over; <paramref name="moved"/> says whether the pointer itself moved, which is what arms
        /// the tooltip — a cell that comes under a still pointer does not.</summary>
        public TipStep Move(string key, long now, bool moved)
        {
            if (!moved && keyboard && Shown != null)
            {
                // Keyboard focus is not a resting place: arrowing between cells under a still mouse
                // must neither retarget nor restart the bubble — it stays on the focused cell.
                return TipStep.None;
            }
            TipStep changed = TipStep.None;
            if (!string.Equals(key, Target, StringComparison.Ordinal))
            {
                // This close starts the quick window. A close at 1000 followed by a schedule at
                // 1000 makes the next cell due at 1100.
                changed = CloseNow(now);
                Target = key;
                DueAt = -1;
                // A dismissal lasts only while the pointer stays on that cell.
                if (!string.Equals(key, dismissed, StringComparison.Ordinal)) dismissed = null;
                // A cell that slides under a still pointer is not armed.
                armed = moved;
            }
            else if (moved)
            {
                armed = true;
                if (keyboard && Shown != null)
                {
                    // A mouse move over the cell the keyboard put the bubble on hands the anchor back:
                    // the caption becomes transient again until the mouse itself moves somewhere.
                    keyboard = false;
                }
            }
            // A pending open is not pushed back by further movement over the same cell.
            if (armed && DueAt < 0 && Shown == null) Schedule(now);
            return changed;
        }

        /// <summary>The mouse went down. Whatever was open closes and stays closed until it has been
        /// seen somewhere else — the action it was standing over may already have happened.</summary>
        public TipStep Press(long now)
        {
            TipStep began = CloseNow(now);
            // CloseNow just opened a quick window. It is cleared so the next tooltip after a press
            // waits the full InitialDelay.
            quickUntil = long.MinValue;
            dismissed = Target;
            armed = false;
            DueAt = -1;
            return began;
        }

        /// <summary>The keyboard acted — a cell was entered, toggled, a value committed — and the mouse
        /// did not move to say anything about it. Not a single event comes, so the tooltip would keep
        /// standing on the very thing that was just done; it closes here and waits for the mouse to
        /// move again.</summary>
        public TipStep Key(long now)
        {
            // The focus's own bubble is not chrome being in the way — Tab raised it and arrows keep
            // moving it, one cell to the next, so clearing it here would blink it during a scan.
            if (keyboard && Shown != null) return TipStep.None;
            TipStep began = CloseNow(now);
            quickUntil = long.MinValue;
            armed = false;
            DueAt = -1;
            return began;
        }

        /// <summary>Scrolling moved the cells out from under the cursor without it moving at all, so
        /// the place it stopped counts for nothing — the thing it stopped on is gone, and what is
        /// under it now is found by moving again, not given.</summary>
        public TipStep Scroll(long now)
        {
            TipStep closed = CloseNow(now);
            quickUntil = long.MinValue;
            // dismissed is kept, so moving back onto the clicked cell after a scroll still does
            // not reopen it.
            Target = null;
            armed = false;
            DueAt = -1;
            return closed;
        }

        /// <summary>The mouse left the area entirely. What was dismissed is forgotten, so coming back
        /// to the same cell can show it again.</summary>
        public TipStep Leave(long now)
        {
            TipStep closed = CloseNow(now);
            Target = null;
            dismissed = null;
            armed = false;
            DueAt = -1;
            return closed;
        }

        /// <summary>The surface the tooltips belong to was torn off, redocked or replaced. Nothing on it
        /// is being hovered any more: close what is open and forget both the cell and what was
        /// dismissed. The next event finds the cell again.</summary>
        public TipStep Reset(long now)
        {
            TipStep closed = CloseNow(now);
            quickUntil = long.MinValue;
            Target = null;
            dismissed = null;
            armed = false;
            DueAt = -1;
            return closed;
        }

        /// <summary>Something else is using the mouse. Dragging, resizing, or a drop being shown.</summary>
        public TipStep Block(bool on, long now)
        {
            if (on == Blocked) return TipStep.None;
            Blocked = on;
            if (on)
            {
                TipStep closed = CloseNow(now);
                quickUntil = long.MinValue;
                armed = false;
                DueAt = -1;
                return closed;
            }
            // Unblocking does not arm: the pointer has to move first.
            armed = false;
            return TipStep.None;
        }

        /// <summary>The keyboard put the focus on a cell. The bubble opens there at once, without
        /// waiting, after whatever was open is taken down; with no cell, or while blocked, this acts
        /// as a key press.</summary>
        public TipStep Focus(string key, long now)
        {
            if (key == null || Blocked) return Key(now);
            // The close starts a quick window, which Focus leaves standing.
            CloseNow(now);
            Target = key;
            // Keyboard focus shows even a cell a click had dismissed.
            dismissed = null;
            armed = false;
            DueAt = -1;
            Shown = key;
            keyboard = true;
            shownAt = now;
            Opens++;
            return TipStep.Open;
        }

        /// <summary>Time moved. What is due opens, and what has been open for long enough goes away
        /// on its own — with <see cref="ShowDuration"/> it goes and what was under it is not opened
        /// again, for the same reason a press does not open it.</summary>
        public TipStep Tick(long now)
        {
            if (Shown != null)
            {
                // Keyboard bubbles time out too.
                if (now - shownAt >= ShowDuration)
                {
                    // The timed-out cell counts as dismissed, so it does not reopen under the
                    // still pointer.
                    dismissed = Shown;
                    armed = false;
                    TipStep closed = CloseNow(now);
                    quickUntil = long.MinValue;
                    return closed;
                }
                return TipStep.None;
            }
            if (DueAt >= 0 && now >= DueAt)
            {
                DueAt = -1;
                // Checked again when due. An open that finds these unmet is dropped, not retried.
                if (Blocked || !armed || Target == null || string.Equals(Target, dismissed, StringComparison.Ordinal))
                    return TipStep.None;
                Shown = Target;
                keyboard = false;
                shownAt = now;
                Opens++;
                return TipStep.Open;
            }
            return TipStep.None;
        }

        /// <summary>How long until something happens on its own — so the owner can be told when to come
        /// back, and is not either polling or asleep past the moment.</summary>
        public long NextIn(long now)
        {
            // Never less than 1, so an overdue owner is called back at once rather than handed
            // zero or a negative wait. -1 means nothing will happen on its own.
            if (Shown != null) return Math.Max(1, shownAt + ShowDuration - now);
            if (DueAt >= 0) return Math.Max(1, DueAt - now);
            return -1;
        }

        private void Schedule(long now)
        {
            DueAt = -1;
            if (Blocked || Target == null || string.Equals(Target, dismissed, StringComparison.Ordinal)) return;
            // The boundary is inclusive. After a close at 5000 the window lasts until 5600; a
            // schedule at 5300 is due at 5400, and one at 5700 is due at 6100.
            DueAt = now + (now <= quickUntil ? BetweenDelay : InitialDelay);
        }

        private TipStep CloseNow(long now)
        {
            if (Shown == null) return TipStep.None;
            Shown = null;
            keyboard = false;
            // Every close opens a quick window; the callers that must not have one clear it
            // afterwards.
            quickUntil = now + QuickWindow;
            Closes++;
            return TipStep.Close;
        }

        /// <summary>Whether the open caption has to be moved — the key is the one shown, and its cell
        /// now stands somewhere else.</summary>
        public bool ShouldFollow(string key, TipRect shownCell, TipRect cell)
        {
            return Shown != null && key != null && string.Equals(key, Shown, StringComparison.Ordinal)
                && Differs(shownCell, cell);
        }

        public static bool Differs(TipRect a, TipRect b)
        {
            // Half a pixel of slack, so rounding jitter does not move the caption.
            return Math.Abs(a.X - b.X) > 0.5 || Math.Abs(a.Y - b.Y) > 0.5
                || Math.Abs(a.Width - b.Width) > 0.5 || Math.Abs(a.Height - b.Height) > 0.5;
        }

        /// <summary>Where the caption should stand for a cell, in the owner's own pixels — at the
        /// pointer's own horizontal position inside the cell, with the ordinary zero-width rectangle
        /// that makes it the caption's to flip or clamp. Use the variant that measures how far the
        /// cursor reaches to keep the caption clear of it.</summary>
        public static TipRect Anchor(TipRect cell, double pointerX)
        {
            return Anchor(cell, pointerX, double.NaN, 0);
        }

        /// <summary>As above, with the underside pushed down past the cursor when the pointer's height
        /// and the cursor's reach below it are known; NaN or no reach leaves it at the cell's bottom.</summary>
        public static TipRect Anchor(TipRect cell, double pointerX, double pointerY, double cursorReach)
        {
            // Clamped to [X, Right − 1]. For a cell at 100 with width 50 and the pointer at 180, x
            // is 149. A cell with no width anchors at its left edge.
            double x = cell.Width > 0
                ? Math.Max(cell.X, Math.Min(cell.Right - 1, pointerX))
                : cell.X;
            // A negative height counts as none.
            double underEdge = cell.Y + Math.Max(0, cell.Height);
            // The cursor hangs below the tip of the arrow, and a caption under the cell would find it
            // standing over the caption's first line — so the underside is where the cursor stops being.
            double bottom = double.IsNaN(pointerY) || cursorReach <= 0 ? underEdge : Math.Max(underEdge, pointerY + cursorReach);
            // Width 0 at the cell's top, reaching down to the chosen underside.
            return new TipRect(x, cell.Y, 0, bottom - cell.Y);
        }

        /// <summary>How far below the pointer the cursor runs, in the owner's own pixels, from the size of
        /// its bitmap and the size it is drawn at (32 is assumed when the height could not be read).</summary>
        public static double CursorReach(double cursorHeight, double baseSize)
        {
            double size = cursorHeight > 0 ? cursorHeight : 32;
            double baseline = baseSize > 0 ? baseSize : 0;
            // A 32-pixel cursor with no base size gives 32 × 0.66 + 2 = 23.12, rounded to 23.1.
            // With a base size of 48: 33.7.
            return Math.Round(Math.Max(size, baseline) * 0.66 + 2, 1);
        }

        /// <summary>A row as it stands over a scrolling area: from its top to its bottom clipped to
        /// the part that actually shows (under the header, above the foot of the area), and to the
        /// part of its width this tooltip cares about. An empty rectangle (Width &lt;= 0) when the row
        /// is off the top or bottom of the viewport, or its own strip is empty.</summary>
        public static TipRect ClipRow(double y, double rowHeight, double headerHeight, double viewHeight, double left, double right)
        {
            // Touching the edges counts as outside: y equal to viewHeight, or a bottom equal to
            // headerHeight.
            if (rowHeight <= 0 || y >= viewHeight || y + rowHeight <= headerHeight || right <= left)
                return new TipRect(0, 0, -1, -1);
            double top = Math.Max(y, headerHeight);
            // A row at y = 10, 24 high, under a 20-pixel header in a 300-pixel view gives top 20
            // and height 14.
            return new TipRect(left, top, right - left, Math.Min(y + rowHeight, viewHeight) - top);
        }

        /// <summary>A cell's place and its text both go into what identifies it — moving between two
        /// cells on one row is as much a move as moving to another row is.</summary>
        public static string CellKey(string area, int row, int col, string text)
        {
            // Empty text gives a null key, which never schedules an open. Because the text is part
            // of the key, a cell whose text changes counts as a new cell.
            return string.IsNullOrEmpty(text) ? null
                : area + ":" + row.ToString(CultureInfo.InvariantCulture) + ":" + col.ToString(CultureInfo.InvariantCulture) + "|" + text;
        }
    }
}
