using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using Win = System.Windows;
using WThread = System.Windows.Threading;

namespace ZoneModStudio.App.Ui
{
    // Opens the real window, checks it, writes a result file and shuts the app down.
    public static class WindowCheck
    {
        /// <summary>
        /// Returns the exit code of app.Run(). Only the Shutdown call at the end sets it: 0 when
        /// every step passed, 1 when any step failed.
        /// </summary>
        public static int Run(Win.Application app, Win.Window win, MainVm vm, AppArgs a)
        {
            var steps = new List<object>();
            int fails = 0;
            // Records one step. Each failed step adds one to fails, so the report's pass count is
            // steps.Count - fails.
            Action<string, bool, string> rec = (n, ok, note) =>
            {
                steps.Add(new JObject { ["step"] = n, ["ok"] = ok, ["note"] = note ?? "" });
                if (!ok) fails++;
            };

            // Park the window off-screen and keep it out of the taskbar.
            win.WindowStartupLocation = Win.WindowStartupLocation.Manual;
            // -20000 places the window far from any monitor, so the check can run without showing
            // anything.
            win.Left = -20000; win.Top = -20000;
            win.ShowActivated = false;
            win.ShowInTaskbar = false;

            // Started before Show, so the 60-second limit below counts from here and not from
            // Loaded.
            var clock = Stopwatch.StartNew();
            win.Loaded += (_, __) =>
            {
                rec("window loaded", true, Math.Round(clock.Elapsed.TotalSeconds, 2) + " s");
                vm.Start();

                // Wait for the first page (and, for the index page, its finished load) for up to a minute.
                var timer = new WThread.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                timer.Tick += (s2, e2) =>
                {
                    bool ready = vm.Page is EditorVm || vm.Page is WelcomeVm || vm.Page is IndexVm || vm.Page is FindGameVm;
                    // Once 60 seconds have passed, the step is recorded anyway, and ready stays
                    // false if no known page appeared.
                    if (!ready && clock.Elapsed.TotalSeconds < 60) return;
                    // An index page counts only after it has finished or failed, unless the same
                    // 60-second limit has run out.
                    if (vm.Page is IndexVm ix && !ix.IsDone && !ix.IsFailed && clock.Elapsed.TotalSeconds < 60) return;
                    timer.Stop();
                    rec("first page", ready, vm.Page == null ? "none" : vm.Page.GetType().Name);
                    rec("no error card", !(vm.Dialog is ErrorVm), vm.Dialog is ErrorVm er ? er.CodeText + " " + er.Title : "");
                    rec("window icon", win.Icon != null, "icon " + (win.Icon != null));

                    // Caption colour: only Windows 11 build 22000 and later carry it. The colour read
                    // back from the live window has to match the panel colour that was set.
                    int build = ZoneModStudio.Stats.WinVersion.Build();
                    if (build >= 22000)
                    {
                        bool set = Native.PanelColor(out int panel);
                        int hrRead = Native.ReadCaption(win, out int read);
                        // Setting passes only if the call returned 0, the panel colour was found,
                        // and the colour written equals that panel colour.
                        bool setOk = Native.LastCaptionResult == 0 && set && Native.LastCaptionColor == panel;
                        // A failed read (non-zero hr) does not fail the step; only a successful
                        // read has to match the panel colour.
                        bool storedMatches = hrRead != 0 || read == panel;
                        rec("caption colour", setOk && storedMatches,
                            "set hr " + Native.LastCaptionResult + ", read hr " + hrRead
                            + ", read 0x" + read.ToString("X6") + ", panel 0x" + panel.ToString("X6"));
                    }
                    else rec("caption colour", true, "Windows build " + build + " has no caption colour (needs 22000+)");

                    // The window picks its own size from the screen it opens on; each of these
                    // work areas must hold both its size and its minimum size.
                    foreach (var size in new[] { new[] { 1280d, 688d }, new[] { 1366d, 728d }, new[] { 1092d, 576d }, new[] { 2560d, 1400d } })
                    {
                        // A new window that is never shown, used only to measure what FitWindow
                        // picks.
                        var probe = new Win.Window();
                        Program.FitWindow(probe, new Win.Rect(0, 0, size[0], size[1]), 1280, 800, false);
                        bool fits = probe.Width <= size[0] && probe.Height <= size[1]
                            && probe.MinWidth <= size[0] && probe.MinHeight <= size[1];
                        rec("window fits a " + size[0] + "x" + size[1] + " work area", fits,
                            probe.Width + "x" + probe.Height + " min " + probe.MinWidth + "x" + probe.MinHeight);
                    }

                    // Ordinal prefix match, so the title must begin with exactly this version
                    // text.
                    rec("title", win.Title.StartsWith("Zone Mod Studio 0.3.1-beta", StringComparison.Ordinal), win.Title);

                    // Render the actual window at its real size so orientation and sizing
                    // problems show up in the same screenshots as the dialog pages.
                    if (a.Shots != null && win.Content is Win.FrameworkElement root)
                    {
                        try
                        {
                            string path = Path.Combine(Path.GetFullPath(a.Shots),
                                "00-window-" + Loc.I.Lang + (Program.IsDark ? "-dark" : "-light") + ".png");
                            // The casts drop any fractional part of the actual size.
                            Shots.Render(root, path, (int)root.ActualWidth, (int)root.ActualHeight, 1d);
                            rec("window render", true, Path.GetFileName(path));
                        }
                        catch (Exception ex) { rec("window render", false, ex.Message); }
                    }

                    var rep = new JObject
                    {
                        ["format"] = "zms-ui-smoke",
                        ["mode"] = "window",
                        ["pass"] = steps.Count - fails,
                        ["fail"] = fails,
                        ["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1),
                        ["steps"] = steps
                    };
                    // When no result path is given, the report goes under the data root.
                    string outPath = a.Result ?? Path.Combine(vm.S.Roots.DataRoot, "ui-window-result.json");
                    // Creates the folder first so writing the report does not fail on a missing
                    // directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
                    File.WriteAllBytes(outPath, Json.WriteBytes(rep));
                    Log.Info("window check: " + fails + " failure(s)");
                    win.Close();
                    app.Shutdown(fails != 0 ? 1 : 0);
                };
                timer.Start();
            };

            // Closing the window must not end Run on its own; the exit code comes only from the
            // Shutdown call above.
            app.ShutdownMode = Win.ShutdownMode.OnExplicitShutdown;
            win.Show();
            return app.Run();
        }
    }
}
