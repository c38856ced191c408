using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Views;
using ZoneModStudio.Cli;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Shell;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App
{
    /// <summary>
    /// Entry point for both the command line and the window app. Outside smoke runs, only one
    /// Studio runs per session, enforced by a named mutex.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Counts dispatcher exceptions that were swallowed. It is incremented with Interlocked so
        /// it can be read from outside the UI thread.
        /// </summary>
        public static int Unhandled;
        public static Window MainWindow;

        static ResourceDictionary themeDict;
        public static Action AfterContrast;
        static ResourceDictionary paletteDict;

        public const double MinW = 960, MinH = 560;

        [STAThread]
        public static int Main(string[] argv)
        {
            // This must run before any WPF type reads its switches, because AppContext switches
            // are read once and cached. Setting it to false lets WPF rescale when a window moves
            // to a monitor with a different DPI.
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
            WpfImage.Install();
            // The command line is chosen before RunApp is ever called, so a CLI run never loads
            // the window types.
            if (CliEntry.IsCli(argv)) return RunCli(argv);
            return RunApp(argv);
        }

        // NoInlining: runs before WPF gets involved; must not drag PresentationFramework in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunCli(string[] argv)
        {
            return CliHost.Run(argv);
        }

        /// <summary>
        /// NoInlining keeps RunApp's WPF references out of Main, so the CLI path never loads
        /// PresentationFramework.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunApp(string[] argv)
        {
            // Exit codes: 0 means normal or handed off, 3 means the session failed to open, 5
            // means a smoke run was refused.
            var a = AppArgs.Parse(argv);
            // A smoke run on the real game's data folder is a bug caught before it starts.
            if (a.Smoke != null && (string.IsNullOrEmpty(a.DataRoot)
                || !GameLog.SmokeRootAllowed(a.DataRoot, SmokeForbidden())
                || !GameLog.SmokeGameAllowed(a.InstallRoot)
                || !GameLog.SmokeGameAllowed(a.GameRoot)))
                return 5;

            Mutex mutex = null;
            // Smoke runs take no mutex, so they neither block a running Studio nor get blocked by
            // one.
            if (a.Smoke == null)
            {
                // "Local\\" scopes the name to this logon session. fresh is false when another
                // instance already owns the mutex.
                mutex = new Mutex(true, "Local\\ZoneModStudio.App", out var fresh);
                if (!fresh)
                {
                    // The file goes to the live instance with a 3000 ms limit. If the handoff
                    // fails, the user sees the single-instance message instead.
                    if (a.Open != null && OpenPipe.Send(OpenPipe.Name(), a.Open, 3000)) return 0;
                    MessageBox.Show(Strings.Get(Strings.DefaultLang(), "ui.single"), "Zone Mod Studio",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return 0;
                }
            }

            try
            {
                Session s;
                // A session that cannot open stops before any window exists. The message passes
                // through Redactor.Clean before it is shown.
                try { s = Session.Open(a); }
                catch (Exception ex)
                {
                    MessageBox.Show(Redactor.Clean(ex.Message), "Zone Mod Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                    return 3;
                }
                if (a.OpenRefused)
                    Log.Warn("open from Windows: extra arguments ignored; Studio starts as usual");

                if (a.Smoke != null && !GameLog.TestLogDirAllowed(s.Roots.DataRoot, s.GameLogDir, GameLog.DefaultDir()))
                {
                    // A smoke run on the real game logs — caught at the point of damage, not at launch.
                    Log.Error("smoke refused: the game log folder must be a test folder inside the data root, never the real game logs");
                    return 5;
                }
                if (a.Smoke != null && !GameLog.SmokeGameAllowed(s.InstallRoot))
                {
                    // The game folder goes through the same rule as the data and log roots.
                    Log.Error("smoke refused: the game folder must be a synthetic fake game, never a real install");
                    return 5;
                }

                // Smoke runs shut down explicitly, so closing a window does not end them early.
                var app = new Application { ShutdownMode = a.Smoke != null ? ShutdownMode.OnExplicitShutdown : ShutdownMode.OnMainWindowClose };
                // This must be set before LoadResources, because ApplyTheme reads HcMode.Forced.
                Ui.HcMode.Forced = a.ForceHighContrast;
                LoadResources(app);
                ApplyAccess(s);
                var vm = new MainVm(s);
                app.DispatcherUnhandledException += (o, e) =>
                {
                    Log.Error("unhandled: " + e.Exception);
                    Interlocked.Increment(ref Unhandled);
                    e.Handled = true;
                    // A click that throws must stand up to the user, not only to the log:
                    // the dialog replaces whatever step was showing, and the main window
                    // stays usable underneath.
                    try { vm.Busy = null; vm.ShowError(e.Exception); }
                    catch (Exception) { }
                };
                // "window" is the only smoke mode that builds the real shell window. Every other
                // mode returns before it.
                bool screenshots = a.Smoke == "window";
                if (a.Smoke != null && !screenshots) return Smoke.Run(app, vm, a);

                var view = new ShellView { DataContext = vm };
                var win = new Window
                {
                    Content = view, Width = 1280, Height = 800,
                    MinWidth = MinW, MinHeight = MinH,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // Never white behind the shell: a theme that is still loading meant a
                // bright pane flash before Dark.xaml arrived.
                win.SetResourceReference(Control.BackgroundProperty, "Bg");
                win.SetBinding(Window.TitleProperty, new System.Windows.Data.Binding("Title") { Source = vm });
                // If the icon fails to load, the window keeps the default icon rather than failing
                // to start.
                try { win.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/ZoneModStudio;component/Assets/app.ico")); }
                catch (Exception) { }
                MainWindow = win;
                vm.Owner = win;
                // Title bar colour belongs with the window, not Application.Startup.
                win.SourceInitialized += (o, e) => Native.DarkCaption(win, IsDark);
                // The window check takes the window before the saved size, the pipe and the
                // Closing guard are attached.
                if (screenshots) return WindowCheck.Run(app, win, vm, a);
                RestoreWindow(win, s);

                // Second open-instances hand their file to the live one.
                var stopPipe = new CancellationTokenSource();
                // The pipe callback does not run on the UI thread, so the open is posted to the
                // dispatcher.
                OpenPipe.Serve(OpenPipe.Name(), arg => app.Dispatcher.BeginInvoke((Action)(() => vm.OpenFromShell(arg))), stopPipe.Token);

                app.Exit += (o, e) => stopPipe.Cancel();

                // Startup maintenance waits until the window is up: the progress overlay and the
                // theme colours are owned there.
                win.Loaded += (o, e) =>
                {
                    vm.Start();
                    vm.FocusSearch?.Invoke();
                    // A file given on the command line opens only after vm.Start has run.
                    if (a.Open != null) vm.OpenFromShell(a.Open);
                };
                vm.CloseWindow = () => win.Close();
                win.Deactivated += (o, e) => vm.WindowDeactivated();
                win.Activated += (o, e) => vm.WindowActivated();
                win.Closing += (o, e) =>
                {
                    // Unsaved edits must never vanish with the window: the guard asks first,
                    // and the choice (including Cancel) is the user's.
                    if (!vm.ReadyToClose()) { e.Cancel = true; return; }
                    // The size is saved only when the close actually goes ahead. A cancelled close
                    // saves nothing.
                    SaveWindow(win, s);
                };
                app.Run(win);
                return 0;
            }
            finally
            {
                // Releasing in finally frees the mutex even when the session fails or a smoke
                // check returns. ReleaseMutex throws if this thread does not own it, and that is
                // ignored.
                if (mutex != null)
                {
                    try { mutex.ReleaseMutex(); } catch (Exception) { }
                    mutex.Dispose();
                }
            }
        }

        // ---- Shared between normal startup and window-per-step smoke ----

        /// <summary>The folders the shipping app really owns — passed down, so a synthetic check
        /// cannot copy the test's own list and thereby guard only itself.</summary>
        public static string[] SmokeForbidden()
        {
            var list = new List<string>();
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            list.Add(Path.Combine(local, "ZoneModStudio"));                                     // Studio's home
            list.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zone Mod Studio"));
            list.Add(Path.Combine(local, "Stalker2"));                                          // where the game writes its log
            // Every game install found on this machine is forbidden too.
            try
            {
                foreach (var g in GameLocator.Locate(new LocatorEnv()))
                    list.Add(g.Root);
            }
            catch (Exception)
            {
                // The real folders still went in above; a failed scan must not take them out.
            }
            return list.ToArray();
        }

        public static void LoadResources(Application app)
        {
            Ui.Ui.Touch();
            foreach (var d in new[] { "Themes/Styles.xaml", "Views/Dialogs.xaml", "Views/Sheets.xaml", "Views/WorldSheets.xaml", "Views/ModelSheets.xaml", "Views/R2.xaml", "Views/Table.xaml", "Views/Views.xaml", "Views/ModsView.xaml" })
                app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ZoneModStudio;component/" + d) });
            // Dark applies until something calls ApplyTheme with another theme.
            ApplyTheme("dark");
            // A contrast toggle in Windows must arrive while the app is open.
            SystemParameters.StaticPropertyChanged += (s, e) =>
            {
                // The theme swap touches application resources, so it is posted to the UI
                // dispatcher.
                if (e.PropertyName == nameof(SystemParameters.HighContrast))
                    app.Dispatcher.BeginInvoke((Action)ContrastChanged);
            };
            // Colour and accessibility preference changes re-apply the theme while high contrast is on.
            UserPreferenceChangedEventHandler prefs = (s, e) =>
            {
                if (e.Category == UserPreferenceCategory.Color || e.Category == UserPreferenceCategory.Accessibility)
                    if (Ui.HcMode.Active)
                        app.Dispatcher.BeginInvoke((Action)ContrastChanged);
            };
            SystemEvents.UserPreferenceChanged += prefs;
            // SystemEvents is static and holds its handlers. Unsubscribing on Exit keeps the app
            // from staying referenced after shutdown.
            app.Exit += (s, e) => SystemEvents.UserPreferenceChanged -= prefs;
        }

        /// <summary>Access settings applied to the resources: text size by token, motion by timing.</summary>
        public static void ApplyAccess(Session s)
        {
            var f = TextScale.Windows();
            TextScale.Apply(TextScaleMath.Effective(s.TextScaleSetting, f));
            // Smoke runs never animate, whatever the motion setting says.
            Ui.Ui.Motion = s.Args.Smoke == null && s.MotionSetting != "off";
        }

        static void ContrastChanged()
        {
            ApplyTheme(LastTheme);
            AfterContrast?.Invoke();
        }

        /// <summary>Whether high contrast is active, for render checks.</summary>
        public static bool HighContrast => Ui.HcMode.Active;

        /// <summary>
        /// Accepts "system", "light" or anything else, and anything else counts as dark. LastTheme
        /// is stored so a contrast change can reapply the same choice. Without Application.Current,
        /// only IsDark and LastTheme are updated.
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            LastTheme = theme;
            var light = theme == "system" ? (Native.WindowsUsesLight() ? "light" : "dark")
                : theme == "light" ? "light" : "dark";
            var hc = Ui.HcMode.Active;
            // Under forced contrast, darkness follows the chosen theme. Under real high contrast,
            // it follows the brightness of the Windows window colour.
            IsDark = hc
                ? (Ui.HcMode.Forced ? light == "dark" : Luma(SystemColors.WindowColor) < 0.5)
                : light == "dark";
            var app = Application.Current;
            if (app == null) return;

            // Palette first, variant second: any overlap resolves to the Windows colour.
            if (paletteDict != null) { app.Resources.MergedDictionaries.Remove(paletteDict); paletteDict = null; }
            if (hc && Ui.HcMode.Forced)
            {
                paletteDict = Ui.HcMode.Palette(IsDark);
                app.Resources.MergedDictionaries.Insert(0, paletteDict);
            }
            var src = hc ? "HighContrast" : (IsDark ? "Dark" : "Light");
            var nd = new ResourceDictionary { Source = new Uri("pack://application:,,,/ZoneModStudio;component/Themes/" + src + ".xaml") };
            // The old theme dictionary is removed before the new one goes in, so only one theme is
            // ever merged.
            if (themeDict != null) app.Resources.MergedDictionaries.Remove(themeDict);
            themeDict = nd;
            // Index 1 keeps the forced palette at index 0.
            app.Resources.MergedDictionaries.Insert(paletteDict != null ? 1 : 0, nd);
            Native.DarkCaption(MainWindow, IsDark);
        }

        /// <summary>
        /// Weighted brightness from 0 to 1. White gives 1.0, and pure blue (0,0,255) gives 0.0722,
        /// which counts as dark.
        /// </summary>
        static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

        /// <summary>Work area of the monitor the cursor is on; falls back to the primary's.</summary>
        public static Rect StartWorkArea()
        {
            if (Native.CursorMonitorWorkArea(out var r)) return r;
            return SystemParameters.WorkArea;
        }

        /// <summary>Size a window to its monitor: minimums no larger than the work area, size
        /// clamped to 95% of the work area — never throws.</summary>
        public static void FitWindow(Window w, Rect work, double wantW, double wantH, bool max)
        {
            // Worked example: a 1366x728 work area gives a cap of 1297x691, so a wanted 1280x800
            // becomes 1280x691.
            double maxW = Math.Floor(work.Width * 0.95), maxH = Math.Floor(work.Height * 0.95);
            // On a work area smaller than the minimum, the minimum shrinks so the window can still
            // fit.
            w.MinWidth = Math.Min(MinW, work.Width);
            w.MinHeight = Math.Min(MinH, work.Height);
            // Max is applied last, so the minimum beats the 95% cap. A 1000 px wide area caps at
            // 950, but the width becomes 960.
            w.Width = Math.Max(w.MinWidth, Math.Min(wantW, maxW));
            w.Height = Math.Max(w.MinHeight, Math.Min(wantH, maxH));
            if (max) w.WindowState = WindowState.Maximized;
        }

        static void RestoreWindow(Window w, Session s)
        {
            var work = StartWorkArea();
            var st = s.Settings.Data.Obj("windowState");
            double wantW = 1280, wantH = 800;
            bool max = false;
            if (st != null)
            {
                // Missing keys fall back to 1280x800.
                wantW = st.Long("w", 1280); wantH = st.Long("h", 800);
                max = st.Bool("max");
                // Sizes under the minimum fall back to the defaults.
                if (wantW < MinW || wantH < MinH) { wantW = 1280; wantH = 800; }
            }
            else
                // First launch on a small monitor: 1280x800 would leave no margin, so start maximized.
                max = (work.Width < 1280 || work.Height < 800);
            FitWindow(w, work, wantW, wantH, max);
        }

        static void SaveWindow(Window w, Session s)
        {
            var st = new JObject();
            var rb = w.RestoreBounds;
            // RestoreBounds is (0,0,0,0) until the first restore from maximized.
            double szW = rb.Width > 0 && !double.IsInfinity(rb.Width) ? rb.Width : w.Width;
            double szH = rb.Height > 0 && !double.IsInfinity(rb.Height) ? rb.Height : w.Height;
            // Sizes are stored as whole numbers, with the fraction truncated.
            st["w"] = (long)szW;
            st["h"] = (long)szH;
            st["max"] = w.WindowState == WindowState.Maximized;
            s.Settings.Data["windowState"] = st;
            // Settings are written on every close that goes ahead.
            s.Save();
        }
        public static bool IsDark = true;
        public static string LastTheme = "dark";
    }
}
