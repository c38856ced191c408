/*
 * Starts the process either as a separate Oodle host, chosen by a leading "--oodle-host" argument,
 * or as the WPF application. On the application path it takes a per-session named mutex (not in
 * smoke runs) and opens a Session. It then merges the resource dictionaries and theme, builds
 * MainVm and the shell window, restores the window size from the session settings, and saves it
 * again on close. Theme state (LastTheme, IsDark and the current theme and palette dictionaries)
 * lives in static fields, so ApplyTheme can run again when system high-contrast or colour
 * preferences change. ApplyTheme puts its dictionaries at the front of the merged list, with the
 * palette first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ZoneModStudio.App.Vm;
using ZoneModStudio.App.Ui;
using ZoneModStudio.App.Views;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App {
    public static class Program {
        /// <summary>Runs as the Oodle host process when asked to, else as the application.</summary>
        [STAThread]
        public static int Main(string[] argv) {
            // This check runs first, so the host process returns Run's exit code without parsing
            // application arguments or touching the single-instance mutex.
            if (argv.Length > 0 && argv[0] == "--oodle-host") {
                return ZoneModStudio.Core.Archive.OodleHost.Run(argv);
            }
            return RunApp(argv);
        }

        /// <summary>Kept separate so the Oodle host process never loads the application code.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunApp(string[] argv) {
            AppArgs a = AppArgs.Parse(argv);
            Mutex mutex = null;
            // Smoke runs skip the single-instance mutex and can run beside a normal instance;
            // mutex then stays null and the finally block below does nothing.
            if (a.Smoke == null) {
                bool fresh;
                // Because initiallyOwned is true, this process owns the mutex when fresh comes
                // back true and releases it in the finally; the Local\ prefix scopes the name to
                // the current Windows session.
                mutex = new Mutex(true, @"Local\ZoneModStudio.App", out fresh);
                // Another instance already holds the mutex, so the localized single-instance
                // message is shown and the process exits with code 0.
                if (!fresh) {
                    MessageBox.Show(Strings.Get(Strings.DefaultLang(), "ui.single"),
                        "Zone Mod Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                    return 0;
                }
            }
            try {
                Session s;
                // If the session fails to open, the process exits with code 3 after showing the
                // message run through Redactor.Clean; the outer finally still releases the mutex.
                try {
                    s = Session.Open(a);
                } catch (Exception e) {
                    MessageBox.Show(Redactor.Clean(e.Message), "Zone Mod Studio",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return 3;
                }
                // Smoke runs shut down only when told to, since they may never show a main window;
                // normal runs end when the main window closes.
                var app = new Application { ShutdownMode =
                    a.Smoke != null ? ShutdownMode.OnExplicitShutdown : ShutdownMode.OnMainWindowClose };
                // This is set before LoadResources because ApplyTheme reads HcMode.Forced when it
                // decides whether to insert the forced palette.
                ZoneModStudio.App.Ui.HcMode.Forced = a.ForceHighContrast;
                LoadResources(app);
                ApplyAccess(s);
                var vm = new MainVm(s);
                // Dispatcher exceptions are logged and marked handled so the application keeps
                // running. The busy state is then cleared and the error shown, and any failure
                // while doing that is swallowed.
                app.DispatcherUnhandledException += (_, e) => {
                    Log.Error("unhandled: " + e.Exception);
                    e.Handled = true;
                    try { vm.Busy = null; vm.ShowError(e.Exception); } catch (Exception) { }
                };
                // Smoke mode "window" goes on to build the real window for WindowCheck; any other
                // smoke mode hands off to Smoke.Run before a window exists.
                bool win = a.Smoke == "window";
                if (a.Smoke != null && !win) {
                    return Smoke.Run(app, vm, a);
                }
                var shell = new ShellView { DataContext = vm };
                var w = new Window {
                    Content = shell, Width = 1280, Height = 800,
                    MinWidth = MinW, MinHeight = MinH,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // A resource reference is used instead of a fixed brush, so the background follows
                // ApplyTheme when it swaps the theme dictionary.
                w.SetResourceReference(Control.BackgroundProperty, "Bg");
                w.SetBinding(Window.TitleProperty, new System.Windows.Data.Binding("Title") { Source = vm });
                // A missing or unreadable icon is ignored and the window keeps its default icon.
                try {
                    w.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/ZoneModStudio;component/Assets/app.ico"));
                } catch (Exception) { }
                // MainWindow is stored so that later ApplyTheme calls can recolour this window's
                // caption; the call made during LoadResources ran while it was still null.
                MainWindow = w;
                vm.Owner = w;
                // Applies the caption colour once the native window exists, using the IsDark value
                // that the current theme set.
                w.SourceInitialized += (o, ev) => { Native.DarkCaption(w, IsDark); };
                // The window check returns before size restoring and before the close and save
                // handlers are attached.
                if (win) return WindowCheck.Run(app, w, vm, a);
                RestoreWindow(w, s);
                w.Loaded += (o, ev) => { vm.Start(); vm.FocusSearch?.Invoke(); };
                vm.CloseWindow = () => w.Close();
                w.Deactivated += (o, ev) => vm.WindowDeactivated();
                w.Activated += (o, ev) => vm.WindowActivated();
                // The view model is asked first; if it refuses, the close is cancelled and the
                // window size is not saved.
                w.Closing += (_, ev) => {
                    if (!vm.ReadyToClose()) { ev.Cancel = true; return; }
                    SaveWindow(w, s);
                };
                app.Run(w);
                return 0;
            } finally {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // ignored and the handle is still disposed.
                if (mutex != null) { try { mutex.ReleaseMutex(); } catch (Exception) { } mutex.Dispose(); }
            }
        }

        /// <summary>
        /// Merges the fixed list of XAML dictionaries in order, applies the dark theme, and
        /// subscribes to system contrast and colour changes so the theme can be applied again.
        /// </summary>
        public static void LoadResources(Application app) {
            ZoneModStudio.App.Ui.Ui.Touch();
            var keys = new[] {
                "Themes/Styles.xaml", "Views/Dialogs.xaml", "Views/Sheets.xaml", "Views/R2.xaml", "Views/Views.xaml", "Views/ModsView.xaml"
            };
            foreach (var k in keys) {
                app.Resources.MergedDictionaries.Add(new ResourceDictionary {
                    Source = new Uri("pack://application:,,,/ZoneModStudio;component/" + k)
                });
            }
            // Always starts with "dark"; this also sets LastTheme, which ContrastChanged reuses.
            ApplyTheme("dark");
            // A high-contrast toggle applies the theme again; BeginInvoke queues that work on the
            // application's dispatcher.
            SystemParameters.StaticPropertyChanged += (_, ev) => {
                if (ev.PropertyName != "HighContrast") return;
                app.Dispatcher.BeginInvoke((Action)ContrastChanged);
            };
            UserPreferenceChangedEventHandler prefs = (_, ev) => {
                if (ev.Category != UserPreferenceCategory.Color &&
                    ev.Category != UserPreferenceCategory.Accessibility) return;
                // Colour and accessibility preference changes matter only while high contrast is
                // active, because only then does ApplyTheme read the system window colour.
                if (!ZoneModStudio.App.Ui.HcMode.Active) return;
                app.Dispatcher.BeginInvoke((Action)ContrastChanged);
            };
            SystemEvents.UserPreferenceChanged += prefs;
            // SystemEvents is a static event source, so the handler is detached when the
            // application exits.
            app.Exit += (o, ev) => SystemEvents.UserPreferenceChanged -= prefs;
        }

        public static void ApplyAccess(Session s) {
            // The effective text scale combines the session setting with the Windows scale; motion
            // is off for smoke runs or when the setting is "off".
            TextScale.Apply(ZoneModStudio.Core.Present.TextScaleMath.Effective(
                s.TextScaleSetting, TextScale.Windows()));
            ZoneModStudio.App.Ui.Ui.Motion = s.Args.Smoke == null && s.MotionSetting != "off";
        }

        /// <summary>
        /// Applies the last theme again, then lets any registered AfterContrast callback refresh
        /// dependent UI.
        /// </summary>
        private static void ContrastChanged() {
            ApplyTheme(LastTheme);
            AfterContrast?.Invoke();
        }

        public static Window MainWindow;
        public static bool IsDark = true;
        public static bool HighContrast => ZoneModStudio.App.Ui.HcMode.Active;
        private static ResourceDictionary themeDict;
        private static ResourceDictionary paletteDict;
        public static Action AfterContrast;
        public static string LastTheme = "dark";

        public static void ApplyTheme(string theme) {
            LastTheme = theme;
            // "system" follows the Windows light or dark setting, "light" gives light, and any
            // other value is treated as dark.
            string windows = theme == "system"
                ? (Native.WindowsUsesLight() ? "light" : "dark")
                : (theme == "light" ? "light" : "dark");
            bool hc = ZoneModStudio.App.Ui.HcMode.Active;
            if (hc) {
                // Forced high contrast keeps the chosen light or dark. System high contrast judges
                // darkness from the system window colour instead: a black window colour has luma
                // 0, so IsDark is true.
                IsDark = ZoneModStudio.App.Ui.HcMode.Forced ? windows == "dark" : Luma(SystemColors.WindowColor) < 0.5;
            } else {
                IsDark = windows == "dark";
            }
            Application app = Application.Current;
            // With no running Application, only LastTheme and IsDark are updated.
            if (app == null) return;
            // The forced palette is rebuilt on every call and goes in at index 0, so the theme
            // dictionary then lands at index 1.
            if (paletteDict != null) { app.Resources.MergedDictionaries.Remove(paletteDict); paletteDict = null; }
            if (hc && ZoneModStudio.App.Ui.HcMode.Forced) {
                paletteDict = ZoneModStudio.App.Ui.HcMode.Palette(IsDark);
                app.Resources.MergedDictionaries.Insert(0, paletteDict);
            }
            // High contrast loads HighContrast.xaml whether it is forced or comes from the system;
            // the forced palette is the only difference.
            string name = hc ? "HighContrast" : (IsDark ? "Dark" : "Light");
            var fresh = new ResourceDictionary {
                Source = new Uri("pack://application:,,,/ZoneModStudio;component/Themes/" + name + ".xaml")
            };
            // The previous theme dictionary is removed before the new one is inserted, so only one
            // theme dictionary is ever merged.
            if (themeDict != null) {
                app.Resources.MergedDictionaries.Remove(themeDict);
            }
            themeDict = fresh;
            app.Resources.MergedDictionaries.Insert(paletteDict != null ? 1 : 0, fresh);
            Native.DarkCaption(MainWindow, IsDark);
        }

        private static double Luma(System.Windows.Media.Color c) {
            // Relative luminance with Rec. 709 weights on 0–255 channels, scaled to 0–1: white
            // gives 1.0 and pure green about 0.715.
            return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
        }

        /// <summary>
        /// Start screen working area: the monitor under the mouse, else the system work area.
        /// </summary>
        public static Rect StartWorkArea() {
            Rect r;
            return Native.CursorMonitorWorkArea(out r) ? r : SystemParameters.WorkArea;
        }

        /// <summary>
        /// Size the window within the work area: the minimum size is capped to the screen and the
        /// requested size to 95% of it.
        /// </summary>
        public static void FitWindow(Window w, Rect work, double wantW, double wantH, bool max) {
            // For example, a 1366×728 work area gives a 1297×691 limit, so a requested 1600×900
            // becomes 1297×691, while the 960×560 minimum fits and stays.
            double maxW = Math.Floor(work.Width * 0.95);
            double maxH = Math.Floor(work.Height * 0.95);
            w.MinWidth = Math.Min(MinW, work.Width);
            w.MinHeight = Math.Min(MinH, work.Height);
            // Max with the minimum is applied last, so on a small screen the minimum (already
            // capped to the screen) wins over the 95% limit: a 900-wide area gives width 900, not
            // 855.
            w.Width = Math.Max(w.MinWidth, Math.Min(wantW, maxW));
            w.Height = Math.Max(w.MinHeight, Math.Min(wantH, maxH));
            if (max) w.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// These minimums are used both when the window is created and by FitWindow.
        /// </summary>
        public const double MinW = 960, MinH = 560;

        private static void RestoreWindow(Window w, Session s) {
            Rect work = StartWorkArea();
            // Stored sizes below either minimum fall back to 1280×800 as a pair.
            JObject ws = s.Settings.Data.Obj("windowState");
            double rw = 1280, rh = 800;
            bool max = false;
            if (ws != null) {
                rw = ws.Long("w", 1280);
                rh = ws.Long("h", 800);
                max = ws.Bool("max");
                if (rw < MinW || rh < MinH) { rw = 1280; rh = 800; }
            }
            // Without saved state, a work area smaller than 1280×800 starts maximized; with saved
            // state, only the stored max flag maximizes.
            FitWindow(w, work, rw, rh, max || (ws == null && (work.Width < 1280 || work.Height < 800)));
        }

        private static void SaveWindow(Window w, Session s) {
            JObject ws = new JObject();
            // RestoreBounds holds the normal size even while maximized; an empty or infinite value
            // falls back to the current Width and Height.
            Rect r = w.RestoreBounds;
            // Sizes are stored truncated to whole numbers.
            ws["w"] = (long)(r.Width > 0 && !double.IsInfinity(r.Width) ? r.Width : w.Width);
            ws["h"] = (long)(r.Height > 0 && !double.IsInfinity(r.Height) ? r.Height : w.Height);
            ws["max"] = w.WindowState == WindowState.Maximized;
            s.Settings.Data["windowState"] = ws;
            // The session is saved right away, during Closing.
            s.Save();
        }
    }
}
