using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;
using NMouse = System.Windows.Input.Mouse;
using NMouseEventArgs = System.Windows.Input.MouseEventArgs;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {

		#region hover tips

		/// <summary>Real routed events on the real visual tree go through OnPreviewMouseDown /
		/// OnMouseLeave themselves; a lost capture without a mouse up, and a column to the left of
		/// the hovered cell that changes width.</summary>
		async Task R5DRealEvents() { await Soft("r5 148: real routed events, a lost capture, the cut-off bottom row and a cell that moves", async () => {
			var t = await OpenTableHome("weapon"); ResetFilters(t);
			var s = TS; var h = s.Tips;
			int cost = ColPos(t, "f:item.cost"), weight = ColPos(t, "f:item.weight");
			Check(h.HookedWindow == Window.GetWindow(s) && h.HookedWindow != null, "the tip host listens to its own window's Deactivated");
			// click / press: a REAL preview event through OnPreviewMouseDown
			var p1 = s.CellPoint(0, cost, 0.4, 0.4); s.SimHover(p1);
			await TipOpens(h, 2000, "before a routed press");
			// The simulated pointer is cleared so the routed event raised next is the only input
			// the grid sees.
			s.SimPointer = null;
			s.RaiseEvent(new MouseButtonEventArgs(NMouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = NMouse.PreviewMouseDownEvent });
			await Idle();
			// A press closes the tip but keeps its target and does not start a new wait; this is
			// why hovering the same cell afterwards stays quiet.
			Check(!h.IsOpen && h.State.Target != null && !h.State.Waiting, "a routed PreviewMouseDown goes through OnPreviewMouseDown and dismisses the tip");
			// the OS keeps the hover going at the pressed cell: nothing reopens it
			s.SimHover(new Point(p1.X + 2, p1.Y));
			await TipStaysClosed(h, 600, "the pressed cell stays quiet after a routed press");
			// the mouse leaves: a REAL MouseLeave goes through OnMouseLeave
			var p2 = s.CellPoint(1, weight, 0.4, 0.4); s.SimHover(p2);
			await TipOpens(h, 2000, "before a routed leave");
			s.SimPointer = null;
			s.RaiseEvent(new NMouseEventArgs(NMouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = NMouse.MouseLeaveEvent });
			await Idle();
			// A leave, unlike a press, drops the target entirely.
			Check(!h.IsOpen && h.State.Target == null, "a routed MouseLeave goes through OnMouseLeave and closes the tip");
			// a pressed left button without a mouse up (capture lost): the drag state goes with the capture
			var p3 = s.CellPoint(1, cost, 0.5, 0.5);
			bool down = s.SimDown(p3);
			Check(down && s.Dragging, "a press on a cell starts a drag with the mouse captured");
			s.ReleaseMouseCapture();				// the OS takes the capture away
			await Idle();
			Check(!s.Dragging, "losing the capture without a mouse up ends the drag");
			// …and the tip is not blocked: the same place opens again
			var p4 = s.CellPoint(2, weight, 0.5, 0.5); s.SimHover(p4);
			await TipOpens(h, 2000, "after a lost capture");
			TipOn(t, 2, weight, p4, "after a lost capture");
			// the column to the left of the cell changes width: the open tip moves with its cell
			s.SimLeave(); await Idle();
			var p5 = s.CellPoint(0, weight, 0.5, 0.2);
			s.SimHover(p5); await TipOpens(h, 2000, "before a column to the left changes width");
			var h0rect = h.Cell;
			// When the hovered column is the first one there is no column to its left, and the
			// branch stays "no column to the left".
			int left = weight > 0 ? weight - 1 : -1;
			string branch = "no column to the left";
			if (left >= 0) {
				int w0 = t.WidthOf(left);
				t.SetWidth(left, w0 + 8);
				// Bars, redraw, idle and a short delay let the new width reach layout before the
				// hit test below.
				TGrid().SyncBars(); s.InvalidateVisual(); await Idle(); await Task.Delay(50); await Idle();
				s.Hit(p5, out int gr, out int gc);
				// Both outcomes are accepted; the branch taken is recorded in extra.
				if (h.IsOpen) {
					Check(gr == 0 && gc == weight, "the same cell is still under the pointer");
					Check(h.Cell == s.TipCell(0, weight) && h.Cell != h0rect && h.Tip.PlacementRectangle == h.Anchor, $"the open tip moved with its cell: {h0rect} → {h.Cell}");
					branch = $"followed {Math.Round(h0rect.X)} → {Math.Round(h.Cell.X)} ({h.Follows} moves)";
				} else {
					Check(gr != 0 || gc != weight || s.TipCell(0, weight) != h0rect, "a closed tip means another cell or a new layout");
					branch = $"closed ({gr}/{gc})";
				}
				// The width is put back so later steps see the original layout.
				t.SetWidth(left, w0); TGrid().SyncBars(); await Idle();
			}
			extra["r5TipFollow"] = branch;
			// the host alone: the cell rect changed, the tip follows it
			s.SimLeave(); await Idle();
			s.SimHover(p5); await TipOpens(h, 2000, "host follow");
			var c1 = h.Cell; var c2 = new Rect(c1.X + 12, c1.Y + 17, c1.Width, c1.Height);
			// Calls the host directly with the cell rect shifted by 12,17, so the follow is tested
			// without the grid.
			h.Pointer(h.ShownKey, h.Text, c2, new Point(p5.X + 12, p5.Y + 17), false);
			Check(h.IsOpen && h.Cell == c2 && h.Tip.PlacementRectangle == h.Anchor && Math.Abs(h.Anchor.Y - c2.Y) < 0.5, "the host moves an open tip when its cell moves: " + h.Anchor);
			// Same rect c2 with the pointer moved 2,1: the cell has not moved, so the tip must
			// stay where it is.
			h.Pointer(h.ShownKey, h.Text, c2, new Point(p5.X + 14, p5.Y + 18), true);
			Check(h.IsOpen && h.Cell == c2, "the same cell in the same place does not move the tip");
			s.SimLeave(); await Idle();
		}); }

		/// <summary>A big synthetic table: the scroll wheel closes the tip (the row moves under the
		/// still pointer), the vertical scroll bar closes it too, re-opening on a sweep is bounded,
		/// and a cell cut off at the bottom gets a clipped tip rect.</summary>
		async Task R5DBig() {
			var t = await OpenTableHome("weapon");
			t.UseModel(Synthetic(2000, 100)); await Idle();
			var g = TGrid(); var s = TS; var h = s.Tips;
			Check(g.VBar.Maximum > 0 && g.HBar.Maximum > 0, "the big table scrolls both ways");
			var p1 = s.CellPoint(2, 3, 0.5, 0.5);
			s.SimHover(p1); await TipOpens(h, 2000, "big table");
			TipOn(t, 2, 3, p1, "big table");
			int opens0 = h.State.Opens;
			// Each -120 is one wheel notch downward; the pointer stays still while the rows move
			// under it.
			for (int i = 0; i < 4; i++) { s.SimWheel(-120, false); await Idle(); }
			Check(t.TopRow > 0 && !h.IsOpen, "four wheel notches scroll the rows and close the tip: top " + t.TopRow);
			await TipStaysClosed(h, 500, "a still pointer after the wheel");
			var p2 = new Point(p1.X + 2, p1.Y);
			s.Hit(p2, out int r2, out int c2);
			// The pointer was over row 2 with the top at 0; at the same screen point it is now
			// over TopRow + 2.
			Check(r2 == t.TopRow + 2, "the pointer is over another row now: " + r2);
			s.SimHover(p2); await TipOpens(h, 2000, "after the wheel");
			TipOn(t, r2, c2, p2, "after the wheel, the new row under the pointer");
			// the vertical scroll bar closes the tip too
			g.VBar.Value = Math.Min(g.VBar.Maximum, g.VBar.Value + 50); await Idle();
			Check(!h.IsOpen, "the vertical scroll bar closes the tip");
			var p3 = new Point(p1.X + 5, p1.Y + 1);
			s.Hit(p3, out int r3, out int c3);
			s.SimHover(p3); await TipOpens(h, 2000, "after the scroll bar");
			TipOn(t, r3, c3, p3, "after the scroll bar");
			// a sweep over several cells: the delay restarts, only the final cell opens
			int sweepOpens = h.State.Opens;
			// Row cycles through i % 4 and column runs 1 to 6, with 40 ms on each cell.
			for (int i = 0; i < 6; i++) { s.SimHover(s.CellPoint(t.TopRow + i % 4, 1 + i, 0.5, 0.5)); await Task.Delay(40); await Idle(); }
			var rest = s.CellPoint(t.TopRow + 1, 6, 0.5, 0.5);
			s.SimHover(rest); await TipOpens(h, 2000, "after a sweep");
			s.Hit(rest, out int rr, out int rc);
			TipOn(t, rr, rc, rest, "a sweep ends on the cell it rests on");
			// At most two opens are allowed over the whole sweep and the final rest.
			Check(h.State.Opens - sweepOpens <= 2, "a quick sweep does not flash a tip on every cell: " + (h.State.Opens - sweepOpens) + " opens");
			extra["r5TipBig"] = "top " + t.TopRow + ", opens " + (h.State.Opens - opens0);
			// the cell hanging below the grid: if less than 6 px of it shows, grow the window a little
			int w0 = width, h0 = height; bool grown = false;
			// Pixels left below the fully shown rows: 575 - 24 - 25 × 22 = 1, which is under 6, so
			// the window grows by 13.
			double rem = s.ActualHeight - s.HeaderHeight - s.VisibleRows * s.RowHeight;
			if (rem < 6) { await Resize(width, height + 13); await Idle(); grown = true; rem = s.ActualHeight - s.HeaderHeight - s.VisibleRows * s.RowHeight; }
			try {
				// TopRow + VisibleRows is the first row that is not fully shown, the cut-off one.
				int last = t.TopRow + s.VisibleRows;
				Check(rem >= 6 && last < t.RowOrder.Count, "a cut-off bottom row is drawn: " + Math.Round(rem, 1) + " px of row " + last);
				var rect = s.TipCell(last, 2);
				// The clipped rect must stop at the control's bottom edge and be shorter than a
				// full row.
				Check(!rect.IsEmpty && rect.Height < s.RowHeight && Math.Abs(rect.Bottom - s.ActualHeight) < 0.5, "the cut-off row has a clipped tip rect: " + rect);
				var pb = s.CellPoint(last, 2, 0.5, 0.3);
				s.Hit(pb, out int rb, out int cb);
				Check(rb == last && cb == 2, "the pointer is on the cut-off row: " + rb + "/" + cb);
				s.SimHover(pb); await TipOpens(h, 2000, "the cut-off bottom row");
				TipOn(t, last, 2, pb, "the cut-off bottom row");
				// Column -1 is the one the checks call the frozen name.
				var pb2 = s.CellPoint(last, -1, 0.5, 0.3);
				s.SimHover(pb2); await TipOpens(h, 2000, "the cut-off bottom row, frozen name");
				TipOn(t, last, -1, pb2, "the cut-off bottom row, frozen name");
				extra["r5TipBottomRow"] = "row " + last + ", " + Math.Round(rem, 1) + " of " + s.RowHeight + " px shown";
			} finally { if (grown) { await Resize(w0, h0); } }
			s.SimLeave(); vm.Editor.CloseTable(); await Idle();
		}

		/// <summary>The plot's points as tip targets: the canvas has no element-wide tooltip, the tip
		/// moves from point to point, a click closes it, and after the «only changed» switch or a
		/// narrower plot the tip is closed or still on its point.</summary>
		async Task R5DPlot() {
			vm.Editor.CloseTable(); await Idle();
			await OpenRecord("base:ItemPrototypes:FakeRifle");
			await ClickIn("CardMenuPlot", "CardMore", _ => true);
			await Wait(() => vm.Dialog is PlotVm, 5000, "class plot");
			var pv = (PlotVm)vm.Dialog;
			pv.XPicker.Select("item.cost");
			pv.YPicker.Select("item.weight");
			await Idle();
			var pc = this.Need<PlotCanvas>("PlotCanvas");
			Check(pc.ToolTip == null, "the plot has no element-wide tooltip any more");
			// Same filter the plot uses; a NaN X means the point has no place on the canvas.
			var pts = pv.Model.Points.Where(p => !pv.OnlyChanged || p.Changed)
				.Select(p => new { P = p, At = pc.PointAt(p) }).Where(x => !double.IsNaN(x.At.X)).ToList();
			// Points more than 40 apart, so hovering B is not also over A.
			var pair = pts.SelectMany(x => pts.Select(y => new { A = x, B = y })).FirstOrDefault(q => (q.A.At - q.B.At).Length > 40);
			Check(pair != null, "two plot points apart: " + pts.Count);
			var h = pc.Tips;
			pc.SimHover(pair.A.At); await TipOpens(h, 2000, "the first point");
			Check(h.Text == pv.TipFor(pair.A.P), "the first point's text");
			var ra = h.Cell;
			// moving to the other point closes the old tip; the new one opens on that point
			pc.SimHover(pair.B.At);
			// Moving to another point closes the old tip at once, before any delay.
			Check(!h.IsOpen, "moving to another point closes the old tip");
			await TipOpens(h, 2000, "the second point");
			Check(h.Text == pv.TipFor(pair.B.P) && h.Cell != ra && h.Cell.Contains(pair.B.At), "the tip moved to the second point: " + h.Cell);
			// a click is a new act
			h.Press();
			Check(!h.IsOpen, "a click closes it");
			pc.SimHover(pair.A.At); await TipOpens(h, 2000, "another point after the click");
			Check(h.Cell == pc.PointRect(pair.A.P), "on the first point again");
			// the "only changed" switch: the canvas redraws, a point under the still pointer is
			// untouched, one whose point vanished closes its tip rather than sit on a place that
			// is no longer where it said
			bool onlyBefore = pv.OnlyChanged;
			pv.OnlyChanged = !onlyBefore;
			await Idle(); await Task.Delay(30); await Idle();
			// A point stays drawn when the filter is off or the point has changed.
			bool visible = !pc.OnlyChanged || pair.A.P.Changed;
			Check(pc.OnlyChanged == !onlyBefore, "the plot follows the «only changed» switch");
			Check(visible ? (!h.IsOpen || h.Cell == pc.PointRect(pair.A.P)) : !h.IsOpen,
				"after the «only changed» switch the tip is closed or on a visible point (point visible: " + visible + ", open: " + h.IsOpen + ")");
			string toggled = h.IsOpen ? "kept on a visible point" : "closed";
			pv.OnlyChanged = onlyBefore; await Idle();
			pc.SimLeave();
			// a narrower plot: the point moves, the open tip closes or follows it
			pc.SimHover(pair.A.At); await TipOpens(h, 2000, "before a resize");
			double w0 = pc.ActualWidth;
			// Never narrower than 260; a 700 wide plot becomes 560.
			pc.Width = Math.Max(260, w0 - 140); await Idle(); await Task.Delay(30); await Idle();
			Check(pc.ActualWidth < w0 - 50, "the plot got narrower: " + w0 + " → " + pc.ActualWidth);
			Check(!h.IsOpen || h.Cell == pc.PointRect(pair.A.P), "after a resize the tip is closed or moved with its point: " + h.Cell + " vs " + pc.PointRect(pair.A.P));
			extra["r5PlotTip"] = "only changed: " + toggled + "; resize: " + (h.IsOpen ? "followed (" + h.Follows + ")" : "closed");
			// NaN gives the width back to layout.
			pc.Width = double.NaN; await Idle();
			pc.SimLeave();
			await Click("PlotClose");
		}
		#endregion

		#region window copies and the stats hooks

		/// <summary>The host window alone, copied with PrintWindow, with the tip's popup window
		/// composited at its offset; a black copy is not saved.</summary>
		string WindowShot(string file, HoverTipHost h) {
			var src = PresentationSource.FromVisual(host) as System.Windows.Interop.HwndSource;
			var pst = PresentationSource.FromVisual(h.Tip) as System.Windows.Interop.HwndSource;
			if (src == null) return "no window handle";
			GetWindowRect(src.Handle, out var wr);
			int w = wr.Right - wr.Left, ht = wr.Bottom - wr.Top;
			IntPtr scr = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(scr), bmp = CreateCompatibleBitmap(scr, w, ht);
			IntPtr old = SelectObject(mem, bmp), pmem = IntPtr.Zero, pbmp = IntPtr.Zero, pold = IntPtr.Zero;
			try {
				if (!PrintWindow(src.Handle, mem, 2)) return "PrintWindow failed";
				string pinfo = "no popup window";
				// The tip's popup is a window of its own, so the host's copy lacks it; it is drawn
				// in only while that window is visible.
				if (pst != null && IsWindowVisible(pst.Handle)) {
					GetWindowRect(pst.Handle, out var pr);
					int pw = pr.Right - pr.Left, ph = pr.Bottom - pr.Top;
					pmem = CreateCompatibleDC(scr); pbmp = CreateCompatibleBitmap(scr, pw, ph); pold = SelectObject(pmem, pbmp);
					if (PrintWindow(pst.Handle, pmem, 2)) {
						// Screen coordinates minus the window's top-left give the popup's place in
						// the copy: a window at 100,50 and a popup at 340,210 put the popup at
						// 240,160.
						BitBlt(mem, pr.Left - wr.Left, pr.Top - wr.Top, pw, ph, pmem, 0, 0, 0xCC0020);
						pinfo = "popup " + pw + "x" + ph + " at " + (pr.Left - wr.Left) + "," + (pr.Top - wr.Top) + " in the window";
					} else pinfo = "popup PrintWindow failed";
				}
				// The bitmap is taken out of the memory DC before WPF reads it; the finally block
				// selects the old object again, which is harmless.
				SelectObject(mem, old);
				var b = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				var f = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
				var px = new byte[w * ht * 4]; f.CopyPixels(px, w * 4, 0);
				// Sums blue, green and red of every 64th byte, which is every 16th pixel because
				// 64 is a multiple of 4; alpha is left out. Only a copy whose sampled pixels are
				// all black gives 0.
				long sum = 0; for (int i = 0; i < px.Length; i += 64) sum += px[i] + px[i + 1] + px[i + 2];
				if (sum == 0) return "the window copy is black (session not drawing); not saved";
				var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
				enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
				using (var dst = File.Create(file)) enc.Save(dst);
				return Path.GetFileName(file) + " " + w + "x" + ht + " (window copy, " + pinfo + ")";
			} finally {
				SelectObject(mem, old);
				DeleteObject(bmp); DeleteDC(mem);
				// The popup DC exists only when a visible popup was found, so it is freed only
				// then.
				if (pmem != IntPtr.Zero) { SelectObject(pmem, pold); DeleteObject(pbmp); DeleteDC(pmem); }
				ReleaseDC(IntPtr.Zero, scr);
			}
		}

		string ScreenShot(string file) {
			var origin = host.PointToScreen(new Point(0, 0));
			var end = host.PointToScreen(new Point(host.ActualWidth, host.ActualHeight));
			int x = (int)Math.Round(origin.X), y = (int)Math.Round(origin.Y);
			// Both corners are taken in screen pixels, so display scaling is included: 800 wide at
			// 150% gives 1200.
			int w = (int)Math.Round(end.X - origin.X), ht = (int)Math.Round(end.Y - origin.Y);
			IntPtr scr = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(scr), bmp = CreateCompatibleBitmap(scr, w, ht);
			IntPtr old = SelectObject(mem, bmp);
			try {
				if (!BitBlt(mem, 0, 0, w, ht, scr, x, y, 0x40CC0020)) return "screen copy failed";		// CAPTUREBLT: the layered popup included
				SelectObject(mem, old);
				var b = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				var f = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
				var px = new byte[w * ht * 4]; f.CopyPixels(px, w * 4, 0);
				long sum = 0; for (int i = 0; i < px.Length; i += 64) sum += px[i] + px[i + 1] + px[i + 2];		// sparse sum
				if (sum == 0) return "the screen copy is black (session not drawing); not saved";
				var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
				enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
				using (var dst = File.Create(file)) enc.Save(dst);
				return Path.GetFileName(file) + " " + w + "x" + ht;
			} finally {
				SelectObject(mem, old);
				DeleteObject(bmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, scr);
			}
		}

		/// <summary>Moves the fake worker's clock ten minutes on.</summary>
		void StatsLater() { statsSkew += 600; }

		/// <summary>Starts a fake stats worker on its own clock, points the stats client at it and
		/// records the URLs the program opens.</summary>
		void StatsSetUp() {
			statsWorker = FakeWorker.Start();
			// The lambda reads statsSkew on every call, so StatsLater moves the fake clock forward
			// for later requests without restarting the worker.
			statsWorker.Now = () => DateTime.UtcNow.AddSeconds(statsSkew);
			string url = statsWorker.Url;
			MainVm.StatsHook = c => { c.Transport = new HttpTransport(new Uri(url)); return c; };
			Native.UrlHook = u => { lock (openedUrls) openedUrls.Add(u); };
			extra["statsEndpoint"] = new Uri(url).Host;
		}

		void StatsTearDown() {
			// The request count is read before Dispose, while the worker still holds it.
			if (statsWorker != null) { extra["statsRequests"] = statsWorker.Requests.Count; statsWorker.Dispose(); }
			MainVm.StatsHook = null; Native.UrlHook = null;
		}

		/// <summary>
		/// Uses the same lock as the URL hook, so a URL added during the read is not half seen.
		/// </summary>
		string LastUrl() { lock (openedUrls) return openedUrls.Count == 0 ? null : openedUrls[openedUrls.Count - 1]; }

		int Beats => statsWorker.Count("/api/beat");

		#endregion

		#region focus, size and contrast helpers
		static string IdOf(object o) { var d = o as DependencyObject; return d == null ? "(none)" : AutomationProperties.GetAutomationId(d); }
		string FocusedId() { return IdOf(FocusManager.GetFocusedElement(host)); }
		async Task<string> TabFrom(UIElement e) { e.Focus(); await Idle(); e.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); await Idle(); return FocusedId(); }
		async Task AtSize(int w, int h, double scale, Func<Task> body) {
			// Width, height and text scale are restored even when the body throws; the scale is
			// reset only if it was changed.
			int ow = width, oh = height;
			try { width = w; height = h; await Resize(w, h); if (scale != 1) TextScale.Apply(scale); await Idle(); await body(); }
			finally { if (scale != 1) TextScale.Apply(1); width = ow; height = oh; await Resize(ow, oh); await Idle(); }
		}
		async Task InHighContrast(Func<Task> body) {
			// The theme is applied again after the forced flag changes so the brushes match the
			// contrast state; the finally block undoes both in the same order.
			HcMode.Forced = true; Program.ApplyTheme(vm.S.Theme); vm.ContrastChanged();
			try { await Idle(); await body(); }
			finally { HcMode.Forced = false; Program.ApplyTheme(vm.S.Theme); vm.ContrastChanged(); await Idle(); }
		}
		void AnswersInside(string where) {
			var out1 = OutsideWindow(new[] { "StatsNo", "StatsYes", "StatsConsentX", "StatsUpdateNo", "StatsUpdateClose" });
			Check(out1.Count == 0, "the answers and the close button stay inside the window on " + where + ": " + string.Join(" | ", out1.ToArray()));
			var cut = Shots.Clipped(this.Need<Border>("StatsConsent"));
			Check(cut.Count == 0, "nothing clipped on the question on " + where + ": " + string.Join(" | ", cut.ToArray()));
		}
		#endregion
	}
}
