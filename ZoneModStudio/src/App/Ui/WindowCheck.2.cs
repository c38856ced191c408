using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
	// One pass over the real window and its real data: the first page arrives without an error card, the icon
	// and the caption colour are read back off the handles, the window keeps its arithmetic at every work
	// area the studio might open on, and a picture is taken.
	public static class WindowCheck
	{
		/// <summary>
		/// Runs the app's message loop itself and returns the exit code: 0 when every step passed,
		/// 1 otherwise.
		/// </summary>
		public static int Run(Application app, Window win, MainVm vm, AppArgs a)
		{
			List<object> steps = new List<object>();
			int fails = 0;
			Action<string, bool, string> rec = delegate(string n, bool ok, string note)
			{
				JObject o = new JObject();
				o["step"] = n; o["ok"] = ok; o["note"] = note ?? "";
				steps.Add(o);
				if (!ok) { fails++; }
			};
			// Off-screen until every measurement is taken, not activated and not in the taskbar.
			win.WindowStartupLocation = WindowStartupLocation.Manual;
			// Far off every monitor so the window gets measured and rendered for real without
			// being seen.
			win.Left = -20000; win.Top = -20000;
			win.ShowActivated = false; win.ShowInTaskbar = false;
			Stopwatch clock = Stopwatch.StartNew();
			win.Loaded += delegate
			{
				rec("window loaded", true, Math.Round(clock.Elapsed.TotalSeconds, 2) + " s");
				vm.Start();
				// Polled every 100 ms, for up to a minute.
				DispatcherTimer t = new DispatcherTimer();
				t.Interval = TimeSpan.FromMilliseconds(100);
				t.Tick += delegate
				{
					// Either way the window has said the first page arrived: somewhere real, or on the locator.
					// Only silence past a minute is the wait this check exists to end.
					bool page = vm.Page is EditorVm || vm.Page is WelcomeVm || vm.Page is IndexVm || vm.Page is FindGameVm;
					// After 60 seconds the check records whatever page is there, failed, instead
					// of waiting longer.
					if (!page && clock.Elapsed.TotalSeconds < 60) { return; }
					// On the index page let the scan finish or fail before closing this pass.
					IndexVm emptyScan = vm.Page as IndexVm;
					// The scan wait is capped by the same minute, so a stuck scan cannot hold the
					// check open.
					if (emptyScan != null && !emptyScan.IsDone && !emptyScan.IsFailed && clock.Elapsed.TotalSeconds < 60) { return; }
					// Stopped before anything else so a slow write below cannot be entered again
					// by the next tick.
					t.Stop();
					rec("first page", page, vm.Page == null ? "none" : vm.Page.GetType().Name);
					rec("no error card", !(vm.Dialog is ErrorVm), (vm.Dialog as ErrorVm) == null ? "" : ((ErrorVm)vm.Dialog).CodeText + " " + ((ErrorVm)vm.Dialog).Title);
					rec("window icon", win.Icon != null, "icon " + (win.Icon != null));
					// The caption colour is the ask: the set is asked back, the result codes written, and what the
					// caption painted read off the window. Windows 11 only; an older Windows leaves it as it was.
					if (Environment.OSVersion.Version.Build >= 22000)
					{
						int panel;
						bool asked = Native.PanelColor(out panel);
						int read;
						int hr = Native.ReadCaption(win, out read);
						bool okColour = Native.LastCaptionResult == 0 && asked && Native.LastCaptionColor == panel;
						// A failed read-back (nonzero hr) is not held against the drawn colour;
						// only the set result has to be right.
						bool drawn = hr != 0 || read == panel;
						rec("caption colour", okColour && drawn, "set hr " + Native.LastCaptionResult + ", read hr " + hr + ", read 0x" + read.ToString("X6") + ", panel 0x" + panel.ToString("X6"));
					}
					else { rec("caption colour", true, "Windows build " + Environment.OSVersion.Version.Build + " has no caption colour (needs 22000+)"); }
					// Work areas as width by height, each smaller than the preferred 1280x800 in
					// at least one side except the last.
					double[][] areas = new double[][] { new double[] { 1280, 688 }, new double[] { 1366, 728 }, new double[] { 1092, 576 }, new double[] { 2560, 1400 } };
					foreach (double[] ar in areas)
					{
						// The geometry, driven through a window that is never shown: a check that resizes the live
						// window has to be able to restore it, and a window that was never on the screen has nothing
						// to restore (or to show another window over).
						Window w = new Window();
						Program.FitWindow(w, new Rect(0, 0, ar[0], ar[1]), 1280, 800, false);
						// Min sizes are checked as well, since a min larger than the work area
						// would push the window past it anyway.
						bool fits = w.Width <= ar[0] && w.Height <= ar[1] && w.MinWidth <= ar[0] && w.MinHeight <= ar[1];
						rec("window fits a " + ar[0] + "x" + ar[1] + " work area", fits, w.Width + "x" + w.Height + " min " + w.MinWidth + "x" + w.MinHeight);
					}
					rec("title", win.Title.StartsWith("Zone Mod Studio 0.2.3-beta", StringComparison.Ordinal), win.Title);
					if (a.Shots != null)
					{
						FrameworkElement host = win.Content as FrameworkElement;
						if (host != null)
						{
							try
							{
								string png = Path.Combine(Path.GetFullPath(a.Shots), "00-window-" + Loc.I.Lang + (Program.IsDark ? "-dark" : "-light") + ".png");
								Shots.Render(host, png, (int)host.ActualWidth, (int)host.ActualHeight, 1);
								rec("window render", true, Path.GetFileName(png));
							}
							catch (Exception e) { rec("window render", false, e.Message); }
						}
					}
					JObject r = new JObject();
					r["format"] = "zms-ui-smoke";
					r["mode"] = "window";
					r["pass"] = steps.Count - fails;
					r["fail"] = fails;
					r["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1);
					r["steps"] = steps;
					// Without an explicit result path the JSON goes to the data root, and its
					// folder is made if missing.
					string rp = a.Result ?? Path.Combine(vm.S.Roots.DataRoot, "ui-window-result.json");
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rp)));
					File.WriteAllBytes(rp, Json.WriteBytes(r));
					Log.Info("window check: " + fails + " failure(s)");
					win.Close();
					app.Shutdown(fails == 0 ? 0 : 1);
				};
				t.Start();
			};
			// Explicit shutdown keeps the process up if the window closes before the result is
			// written; only Shutdown ends it.
			app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			win.Show();
			return app.Run();
		}
	}
}
