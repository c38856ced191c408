using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;
using Path = System.IO.Path;
using OrientationType = System.Windows.Controls.Orientation;
using Diag = ZoneModStudio.Core.Diag;
using Proof = ZoneModStudio.Core.Proof;
using Text = ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>The state the UI presents: the resolved game, the loaded index, the open project,
    /// the settings.</summary>
    public sealed class Session
    {
        public AppArgs Args;
        public DataRoots Roots;
        public Settings Settings;
        public GameInstall Game;                    // the inspected install; null when none is set
        GameIndex index;
        Project project;
        RecordLabels labels;                        // loaded on first use; see Labels
        public readonly ProcessGuard Guard = new ProcessGuard();

        /// <summary>The install root from --install-root or the dev file, or null.</summary>
        public string InstallOverride;
        /// <summary>Where the override came from: "arg" or "dev".</summary>
        public string InstallOverrideSource;
        public string LastRecover;

        /// <summary>A loaded index. Setting it also applies the evidence file to it and publishes
        /// LabelFor as its name resolver.</summary>
        public GameIndex Index {
            get { return index; }
            set {
                index = value;
                // Evidence is applied only when the settings yield an effective evidence file.
                // This runs on every assignment, including assigning the same index again.
                if (index != null && Settings != null && Proof.Evidence.Effective(Settings.Data) != null) Proof.Evidence.Apply(index, Settings.Data);
                // One resolver for every reader of a record's name.
                if (index != null) { index.LabelOf = LabelFor; index.NamesChanged(); }
                // Project's setter also calls this, so the open project's placement reaches the
                // index whichever of the two is set first.
                SyncPlacement();
            }
        }

        /// <summary>Loaded on first use; an empty set when loading fails.</summary>
        public RecordLabels Labels
        {
            get
            {
                if (labels == null)
                {
                    // A failed load still leaves a non-null empty set, so the load is not retried
                    // for the rest of the session.
                    try { labels = RecordLabels.Load(Roots.DataRoot); }
                    catch (Exception ex) { Diag.Log.Warn("labels not loaded: " + ex.Message); labels = new RecordLabels(RecordLabels.DirFor(Roots.DataRoot)); }
                }
                return labels;
            }
        }
        /// <summary>A record's label in the given language, or null for no record.</summary>
        public string LabelFor(Record r, string lang) { return r == null ? null : Labels.For(r, lang); }

        /// <summary>After the labels changed: the converters re-resolve.</summary>
        public void LabelsChanged() { if (index != null) index.NamesChanged(); }

        public Project Project {
            get { return project; }
            set { project = value; SyncPlacement(); }
        }
        void SyncPlacement() { if (index != null) index.Placement = project == null ? null : project.Placement; }

        /// <summary>Resolves the data roots, opens the log, loads the settings and takes the
        /// install override from the arguments or the dev file.</summary>
        public static Session Open(AppArgs a)
        {
            Session s = new Session { Args = a };
            s.Roots = DataRoots.Resolve(a.DataRoot);
            // The data folder must exist before the log opens inside it.
            Directory.CreateDirectory(s.Roots.DataRoot);
            Diag.Log.Open(s.Roots.DataRoot);
            s.Settings = Settings.Load(s.Roots);
            // The workspace: from the arguments, else from the settings.
            string ws = a.Workspace ?? s.Settings.Data.Str("workspace");
            if (!string.IsNullOrEmpty(ws))
            {
                // A relative workspace resolves against the current directory.
                s.Roots.Workspace = Path.GetFullPath(ws);
            }
            // The argument takes precedence over the dev file. Both are normalised to full paths.
            if (!string.IsNullOrEmpty(a.InstallRoot)) { s.InstallOverride = PathRules.Full(a.InstallRoot); s.InstallOverrideSource = "arg"; }
            else if (DevConfig.Get("installGameRoot") != null) { s.InstallOverride = PathRules.Full(DevConfig.Get("installGameRoot")); s.InstallOverrideSource = "dev"; }
            Diag.Log.Info("Zone Mod Studio 0.3.1-beta started, data mode " + s.Roots.Mode);
            return s;
        }

        // --- settings convenience ---

        public string Lang { get { string v = Settings.Data.Str("language"); return v == "uk" || v == "en" ? v : Text.Strings.DefaultLang(); } set { Settings.Data["language"] = value; } }
        /// <summary>
        /// Any value other than "light" or "system", including none, reads as "dark".
        /// </summary>
        public string Theme { get { string v = Settings.Data.Str("theme"); return v == "light" || v == "system" ? v : "dark"; } set { Settings.Data["theme"] = value; } }
        /// <summary>The interface preferences, kept under "ui" in the settings; created when missing.</summary>
        public JObject UiPrefs
        {
            get
            {
                JObject u = Settings.Data.Obj("ui");
                if (u == null) { u = new JObject(); Settings.Data["ui"] = u; }
                return u;
            }
        }
        // The text size and whether interface motion plays; a command-line value
        // overrides the text size for one run without writing.
        public string TextScaleSetting { get { string v = Args.TextScale ?? UiPrefs.Str("textScale"); return string.IsNullOrEmpty(v) ? "auto" : v; } set { UiPrefs["textScale"] = value; } }
        /// <summary>
        /// Both reading and writing collapse every value other than "off" to "auto".
        /// </summary>
        public string MotionSetting { get { return UiPrefs.Str("motion") == "off" ? "off" : "auto"; } set { UiPrefs["motion"] = value == "off" ? "off" : "auto"; } }
        public bool InGameOpen { get { return UiPrefs.Bool("inGameOpen", false); } set { UiPrefs["inGameOpen"] = value; } }
        public bool FirstRunDone { get { return Settings.Data.Bool("firstRunDone", false); } set { Settings.Data["firstRunDone"] = value; } }
        /// <summary>How many backups each safety stage keeps. Default 10, range 1..100.</summary>
        public int BackupsKeep
        {
            // Reads are clamped while the setter stores the value as given. A stored 0 reads as 1
            // and a stored 250 reads as 100.
            get { long k = Settings.Data.Long("backupsKeep", 10); return k < 1 ? 1 : (k > 100 ? 100 : (int)k); }
            set { Settings.Data["backupsKeep"] = value; }
        }
        /// <summary>
        /// A failed save is only logged, and callers carry on as if it succeeded.
        /// </summary>
        public void Save() { try { Settings.Save(); } catch (Exception ex) { Diag.Log.Warn("settings not saved: " + ex.Message); } }

        public string ProjectsDir { get { return Roots.ProjectsDir; } }
        public string BuildsDir { get { return Roots.BuildsDir; } }

        /// <summary>The install override when one is set, else the inspected install's root;
        /// null when there is neither.</summary>
        public string InstallRoot {
            // The override wins even when an inspected install is set.
            get { return InstallOverride ?? (Game != null ? Game.Root : null); }
        }

        /// <summary>The loaded index belongs to another build than the inspected install.</summary>
        public bool Stale { get { return Game != null && Index != null && Index.BuildKey != Game.BuildKey; } }

        /// <summary>The game's own log folder: the argument, the smoke data folder, the dev file,
        /// then the default.</summary>
        public string GameLogDir {
            get {
                if (!string.IsNullOrEmpty(Args.GameLogDir)) return Args.GameLogDir;
                // Smoke runs must not depend on the real game's log folder.
                if (Args.Smoke != null) return Path.Combine(Roots.DataRoot, "game-logs");
                string dev = DevConfig.Get("gameLogDir");
                return dev != null ? dev : GameLog.DefaultDir();
            }
        }

        /// <summary>Inspect the current install. Also refreshes the persistent file-stamp map.</summary>
        public GameInstall Inspect(string root, string store, string buildId)
        {
            // The stamp map is reloaded from stamps.json on each inspection. A failed save is only
            // logged, and the install is still returned.
            var cache = new StampCache(Path.Combine(Roots.DataRoot, "stamps.json"));
            GameInstall g = GameInstall.Inspect(root, store, buildId, cache);
            try { cache.Save(); } catch (Exception ex) { Diag.Log.Warn("stamps not saved: " + ex.Message); }
            return g;
        }
        public GameInstall InspectSaved()
        {
            string root = Settings.GameRoot;
            if (string.IsNullOrEmpty(root)) return null;
            // The store defaults to "manual". A located install whose full path matches the saved
            // root, ignoring case, supplies the store and build id instead.
            string store = Settings.Data.Str("store") ?? "manual"; string buildId = null;
            foreach (GameCandidate c in GameLocator.Locate(new LocatorEnv()))
                if (string.Equals(PathRules.Full(c.Root), PathRules.Full(root), StringComparison.OrdinalIgnoreCase))
                { store = c.Store; buildId = c.SteamBuildId; break; }
            return Inspect(root, store, buildId);
        }
        public void RememberGame(GameInstall g)
        {
            // g must not be null. The game root and store are persisted at once.
            Game = g; Settings.GameRoot = g.Root; Settings.Data["store"] = g.Store; Save();
        }
        /// <summary>A built, complete dump for this build, or null.</summary>
        public GameIndex LoadIndexFor(GameInstall g)
        {
            string dir = CacheStore.DirFor(Roots, g.BuildKey);
            // Only a dump marked complete is loaded. Otherwise the caller gets null.
            return CacheStore.IsComplete(dir) ? CacheStore.Load(dir) : null;
        }
        public GameIndex LoadLatestIndex()
        {
            string dir = CacheStore.Latest(Roots);
            return dir == null ? null : CacheStore.Load(dir);
        }
        public Installer MakeInstaller() {
            // This throws when there is neither an override nor an inspected install.
            if (InstallRoot == null) throw new ZmsException("E01", "", null);
            // With no index loaded there is no binary set, and IsGameBin is passed as null.
            HashSet<string> bins = Index == null ? null : GameBins.Load(Index);
            // The index is captured now, so the World delegate keeps using the index from when the
            // installer was made even if Index is replaced later. WorldData.Of runs on each call.
            GameIndex world = Index;
            return new Installer(Roots.DataRoot, InstallRoot, new InstallEnv
            {
                Guard = Guard,
                BackupsKeep = BackupsKeep,
                CurrentBuildKey = Index == null ? null : Index.BuildKey,
                Decoders = () => new DecoderSet(),
                IsGameBin = bins == null ? null : GameBins.Predicate(bins, Index),
                World = () => world != null ? WorldData.Of(world) : null,
                Index = Index
            });
        }
        // --- recent projects ---

        public List<string> RecentProjects()
        {
            List<string> paths = new List<string>();
            List<object> arr = Settings.Data.Arr("recentProjects");
            // Recent entries count only while the file exists, and they keep their order. Projects
            // found in the folder scan are appended after them.
            if (arr != null) foreach (object o in arr) { string p = o as string; if (p != null && File.Exists(p) && !paths.Contains(p)) paths.Add(p); }
            if (Directory.Exists(ProjectsDir))
                foreach (string dir in Directory.GetDirectories(ProjectsDir))
                {
                    // Only one level is searched: .zmsproj files directly inside each subfolder of
                    // the projects folder.
                    string[] files = Directory.GetFiles(dir, "*.zmsproj");
                    foreach (string f in files) if (!paths.Exists(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase))) paths.Add(f);
                }
            return paths;
        }
        public void Remember(Project p)
        {
            if (p == null || p.FilePath == null) return;
            // The new path goes first, followed by at most 7 older entries with any earlier copy
            // of it dropped. With 8 old entries, the result is the new path plus the first 7
            // others, or 8 in all.
            List<object> arr = new List<object> { p.FilePath };
            List<object> old = Settings.Data.Arr("recentProjects");
            if (old != null) foreach (object o in old) { string s = o as string; if (s != null && !string.Equals(s, p.FilePath, StringComparison.OrdinalIgnoreCase) && arr.Count < 8) arr.Add(s); }
            Settings.Data["recentProjects"] = arr; Settings.Data["lastProject"] = p.FilePath; Save();
        }
        public string ProjectPathFor(string modName) { return Path.Combine(ProjectsDir, modName, modName + ".zmsproj"); }

        /// <summary>Whether another project already uses this mod name, or its folder already exists.</summary>
        public bool NameTaken(string modName, string exceptPath = null)
        {
            foreach (string p in RecentProjects())
            {
                // Skipping the project's own file lets it keep or re-case its current name.
                if (exceptPath != null && string.Equals(p, exceptPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Every listed project is loaded to compare names, ignoring case. An unreadable
                // project is skipped, but other exceptions propagate.
                try { if (string.Equals(Project.Load(p).ModName, modName, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (ZmsException) { /* unreadable; skipped */ }
            }
            // The name is also the destination folder, so a folder already there is taken -
            // except the one holding the project given by exceptPath.
            if (Directory.Exists(Path.Combine(ProjectsDir, modName)))
                return exceptPath == null || !PathRules.SameOrWithin(Path.Combine(ProjectsDir, modName), exceptPath);
            return false;
        }

        /// <summary>The build tree for a project: the builds folder plus the mod name.</summary>
        public string BuildDir(Project p) { return Path.Combine(BuildsDir, p.ModName); }
        public string BuiltPak(Project p) { string pak = Path.Combine(BuildDir(p), p.ModName + "_P.pak"); return File.Exists(pak) ? pak : null; }
        public JObject BuiltManifest(Project p)
        {
            string mf = Path.Combine(BuildDir(p), "build.json");
            if (!File.Exists(mf)) return null;
            // A manifest counts only when its projectId matches this project. Any read or parse
            // error yields null.
            try { JObject o = Json.ReadFile(mf); return o.Str("projectId") == p.Id ? o : null; }
            catch (Exception) { return null; }
        }

        /// <summary>The manifest that stands next to a pak, or null.</summary>
        public static string ManifestNextTo(string pakPath)
        {
            if (pakPath == null) return null;
            string mf = Path.Combine(Path.GetDirectoryName(pakPath), "build.json");
            return File.Exists(mf) ? mf : null;
        }
    }

}
namespace ZoneModStudio.App.Ui
{
    public static class Shots
    {
        public static void Render(FrameworkElement root, string png, int w, int h, double scale)
        {
            root.Width = w; root.Height = h;
            root.Measure(new Size(w, h)); root.Arrange(new Rect(0, 0, w, h)); root.UpdateLayout();
            // The pixel size and the DPI both scale, so the w by h layout maps onto the larger
            // bitmap. For example, 1280 by 800 at scale 1.5 gives 1920 by 1200 pixels at 144 dpi.
            int RW = (int)Math.Round(w * scale), RH = (int)Math.Round(h * scale);
            RenderTargetBitmap bmp = new RenderTargetBitmap(RW, RH, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(root);
            Save(bmp, png);
        }

        /// <summary>Paint <paramref name="overlay"/> over the page at <paramref name="at"/>, into
        /// the same PNG. Overlays such as popups and adorners never reach a render of the root.</summary>
        public static void RenderWithOverlay(FrameworkElement root, FrameworkElement overlay, Point at, string png, int w, int h)
        {
            root.Width = w; root.Height = h;
            root.Measure(new Size(w, h)); root.Arrange(new Rect(0, 0, w, h)); root.UpdateLayout();
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                Rect b = VisualTreeHelper.GetDescendantBounds(overlay);
                // The overlay may draw past its own box, so the painted size is the larger of its
                // actual size and its descendant bounds. Otherwise shadows or content spilling out
                // would be cut off.
                Size s = new Size(Math.Max(overlay.ActualWidth, b.Right), Math.Max(overlay.ActualHeight, b.Bottom));
                // With an absolute viewbox, no stretch and top-left alignment, the overlay is
                // painted 1:1 with its own top-left at the given point.
                dc.DrawRectangle(new VisualBrush(overlay) { Stretch = Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(new Point(0, 0), s) }, null, new Rect(at, s));
            }
            // This is drawn into the same bitmap after the root, so the overlay lands on top of
            // the page.
            bmp.Render(dv);
            Save(bmp, png);
        }

        /// <summary>Refuses an image that was not drawn: a transparent corner, or one colour
        /// over a 24 by 24 grid of samples.</summary>
        public static void CheckDrawn(BitmapSource bmp, string name)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            foreach (int[] c in new[] { new[] { 0, 0 }, new[] { w - 1, 0 }, new[] { 0, h - 1 }, new[] { w - 1, h - 1 } })
            {
                byte[] px = new byte[4];
                bmp.CopyPixels(new Int32Rect(c[0], c[1], 1, 1), px, 4, 0);
                if (px[3] == 0) throw new InvalidOperationException("transparent corner (" + c[0] + "," + c[1] + ") in " + name + ": the page was not drawn at (0,0)");
            }
            byte[] first = new byte[4];
            bmp.CopyPixels(new Int32Rect(0, 0, 1, 1), first, 4, 0);
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    byte[] px = new byte[4];
                    // Samples sit at the centre of each cell of a 24 by 24 grid. For a 1920 px
                    // wide image the cells are 80 px wide, so x runs 40, 120, 200 and on up to
                    // 1880. Math.Min keeps small images in range. The first sample whose colour
                    // differs from the top-left pixel ends the check, and alpha is not compared.
                    bmp.CopyPixels(new Int32Rect(Math.Min(w - 1, x * w / 24 + w / 48), Math.Min(h - 1, y * h / 24 + h / 48), 1, 1), px, 4, 0);
                    if (px[0] != first[0] || px[1] != first[1] || px[2] != first[2]) return;
                }
            throw new InvalidOperationException("single-colour image " + name + ": nothing was drawn (a locked session?)");
        }

        static void Save(RenderTargetBitmap bmp, string png)
        {
            // The check runs before the folder is created or the file written, so a refused image
            // leaves nothing on disk.
            CheckDrawn(bmp, Path.GetFileName(png));
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            using (FileStream fs = File.Create(png)) enc.Save(fs);
        }

        /// <summary>Texts and button rows that run past their container.</summary>
        public static List<string> Clipped(DependencyObject root) { var r = new List<string>(); Walk(root, r); return r; }

        /// <summary>Trimmed single-line texts and wrapped texts cut by their height.</summary>
        public static List<string> Trimmed(DependencyObject root) { var r = new List<string>(); WalkTrimmed(root, r); return r; }
        static void WalkTrimmed(DependencyObject d, List<string> res)
        {
            TextBlock t = d as TextBlock;
            // Only texts with trimming set are measured here, at 1 pixel per DIP. Single-line
            // texts get 1 px of tolerance, and wrapped texts are checked only when MaxHeight is
            // finite.
            if (t != null && t.IsVisible && t.TextTrimming != TextTrimming.None && !string.IsNullOrEmpty(t.Text) && t.ActualWidth > 0)
            {
                FormattedText f = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentUICulture, t.FlowDirection,
                    new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch), t.FontSize, Brushes.Black, 1.0);
                double needed = f.WidthIncludingTrailingWhitespace + t.Padding.Left + t.Padding.Right;
                if (t.TextWrapping == TextWrapping.NoWrap && needed > t.ActualWidth + 1)
                    res.Add(Short(t.Text) + " (" + Math.Round(needed) + ">" + Math.Round(t.ActualWidth) + ")");
                else if (t.TextWrapping != TextWrapping.NoWrap && !double.IsInfinity(t.MaxHeight))
                {
                    // The wrap width excludes padding and is at least 1, so narrow or padded
                    // blocks still measure.
                    f.MaxTextWidth = Math.Max(1, t.ActualWidth - t.Padding.Left - t.Padding.Right);
                    if (f.Height > t.ActualHeight + 1) res.Add(Short(t.Text) + " (cut at " + Math.Round(t.ActualHeight) + " px)");
                }
            }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) WalkTrimmed(VisualTreeHelper.GetChild(d, i), res);
        }
        static void Walk(DependencyObject d, List<string> res)
        {
            // Tracked texts report their own trimming, unless tagged "trim-ok".
            TrackedText tr = d as TrackedText;
            // Equals on the string means only a Tag that is exactly the string "trim-ok" opts out.
            if (tr != null && tr.IsVisible && tr.IsTrimmed && !"trim-ok".Equals(tr.Tag))
                res.Add(Short(tr.Text ?? "") + " (trimmed)");
            // Horizontal rows holding buttons whose children want more width than the row has.
            StackPanel sp = d as StackPanel;
            if (sp != null && sp.IsVisible && sp.Orientation == OrientationType.Horizontal && sp.ActualWidth > 0)
            {
                double want = 0; bool btn = false; string sample = null;
                // DesiredSize is summed over children that are not collapsed, so hidden children
                // still count. The sample is the first button's string content, else its
                // automation name.
                foreach (UIElement ch in sp.Children)
                    if (ch.Visibility != Visibility.Collapsed)
                    {
                        want += ch.DesiredSize.Width;
                        Button b = ch as Button;
                        if (b != null) { btn = true; sample = sample ?? b.Content as string ?? AutomationProperties.GetName(b); }
                    }
                if (btn && want > sp.ActualWidth + 1)
                    res.Add(Short(sample ?? "buttons") + " (button row " + Math.Round(want) + ">" + Math.Round(sp.ActualWidth) + ")");
            }
            TextBlock t = d as TextBlock;
            // Only untrimmed single-line texts are checked here. Trimmed ones are reported by
            // Trimmed.
            if (t != null && t.IsVisible && t.TextTrimming == TextTrimming.None && t.TextWrapping == TextWrapping.NoWrap && !string.IsNullOrEmpty(t.Text) && t.ActualWidth > 0)
            {
                FormattedText f = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentUICulture, t.FlowDirection,
                    new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch), t.FontSize, Brushes.Black, 1.0);
                double needed = f.WidthIncludingTrailingWhitespace + t.Padding.Left + t.Padding.Right;
                // Tabular numerals get 3 px of tolerance, every other text 1 px.
                double overhang = Typography.GetNumeralAlignment(t) == FontNumeralAlignment.Tabular ? 3d : 1d;
                // The text is measured with the block's own font, which matches a single run.
                // Blocks with several inlines go only to the parent check.
                if (needed > t.ActualWidth + overhang && t.Inlines.Count <= 1)
                    res.Add(Short(t.Text) + " (" + Math.Round(needed) + ">" + Math.Round(t.ActualWidth) + ")");
                else if (IsClippedByParent(t))
                    res.Add(Short(t.Text) + " (outside parent)");
            }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) Walk(VisualTreeHelper.GetChild(d, i), res);
        }
        // Overflow past the direct parent or outside any ancestor's layout clip; scroll
        // presenters, canvases, popups, windows and the root end the search.
        static bool IsClippedByParent(TextBlock tb)
        {
            DependencyObject walk = VisualTreeHelper.GetParent(tb);
            int steps = 0;
            try
            {
                // At most 60 ancestors are visited, and ancestors that are not FrameworkElements
                // count toward that limit.
                while (walk != null && steps < 60)
                {
                    steps++;
                    FrameworkElement fe = walk as FrameworkElement;
                    if (fe == null) { walk = VisualTreeHelper.GetParent(walk); continue; }
                    if (fe is ScrollContentPresenter || fe is System.Windows.Controls.Canvas || fe is Popup || fe is Window || VisualTreeHelper.GetParent(fe) == null)
                        return false;
                    if (fe.ActualWidth > 0)
                    {
                        // TranslatePoint throws InvalidOperationException when the two elements
                        // share no tree. That case is caught below and reported as not clipped.
                        Point end = tb.TranslatePoint(new Point(tb.ActualWidth, 0), fe);
                        // Only the nearest FrameworkElement ancestor is checked for plain
                        // overflow, with 2 px of tolerance. Further ancestors count only through
                        // their layout clip.
                        if (steps == 1 && end.X > fe.ActualWidth + 2) return true;
                        Geometry clip = LayoutInformation.GetLayoutClip(fe);
                        if (clip != null && !clip.Bounds.IsEmpty && end.X > clip.Bounds.Right + 2) return true;
                    }
                    walk = VisualTreeHelper.GetParent(fe);
                }
            }
            catch (InvalidOperationException) { return false; }
            return false;
        }
        /// <summary>
        /// Newlines become spaces, and the text is cut to 50 characters plus "...".
        /// </summary>
        static string Short(string s) { s = s.Replace("\n", " "); return s.Length <= 50 ? s : s.Substring(0, 50) + "..."; }
    }

    /// <summary>A smoke check that failed.</summary>
    public sealed class SmokeFailure : Exception { public SmokeFailure(string m) : base(m) { } }

    /// <summary>Collects binding path errors from the trace, one distinct line per missing property.</summary>
    public sealed class BindingErrors : System.Diagnostics.TraceListener
    {
        public readonly System.Collections.Generic.HashSet<string> Found = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        public override void Write(string message) { }

        public override void WriteLine(string message)
        {
            if (message == null || !message.Contains("BindingExpression path error")) return;
            int at = message.IndexOf("property not found on", System.StringComparison.Ordinal);
            string key = message.Length > 220 ? message.Substring(0, 220) : message;
            // A key ends 80 characters past "property not found on", so repeats of one missing
            // property collapse to one entry. Other messages are keyed on their first 220
            // characters.
            lock (Found) Found.Add(at > 0 ? message.Substring(0, System.Math.Min(message.Length, at + 80)) : key);
        }
    }
}
