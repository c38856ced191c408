using System;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Everything the pages share: the data roots, settings, the backend objects.
    /// </summary>
    public sealed class Session
    {
        public AppArgs Args;
        public DataRoots Roots;
        public Settings Settings;

        public readonly ProcessGuard Guard = new ProcessGuard();
        public GameInstall Game;

        private GameIndex index;
        public GameIndex Index
        {
            get { return index; }
            set
            {
                // Evidence is applied before labels are bound, so the names resolved next see the
                // index as the evidence leaves it.
                index = value;
                // Saved evidence, if any, is applied to the index.
                if (index != null && Settings != null && Evidence.Effective(Settings.Data) != null)
                    Evidence.Apply(index, Settings.Data);
                // Labels come from the saved label files, in the language asked for.
                if (index != null) { index.LabelOf = LabelFor; index.NamesChanged(); }
                // A new index takes the placement of the current project; without this it would
                // keep none until the project changes.
                SyncPlacement();
            }
        }
        public string LabelFor(Record r, string lang) { return r == null ? null : Labels.For(r, lang); }

        private RecordLabels labels;
        public RecordLabels Labels
        {
            get
            {
                // Built on first read, so the data root has its directory by then.
                if (labels != null) return labels;
                // A failed load is logged and replaced by an empty set over the same folder, so
                // reading Labels never throws and later saves still go to that folder.
                try { labels = RecordLabels.Load(Roots.DataRoot); }
                catch (Exception e) { Log.Warn("labels not loaded: " + e.Message); labels = new RecordLabels(RecordLabels.DirFor(Roots.DataRoot)); }
                return labels;
            }
        }
        /// <summary>The Labels folder was saved or emptied from a page: the index is rebound to the files as they are now.</summary>
        public void LabelsChanged() { if (index != null) index.NamesChanged(); }

        private Project project;
        public Project Project { get { return project; } set { project = value; SyncPlacement(); } }

        /// <summary>
        /// Setting either the index or the project calls this, so the two stay in step whichever is
        /// assigned first.
        /// </summary>
        private void SyncPlacement() { if (index != null) index.Placement = project == null ? null : project.Placement; }

        public static Session Open(AppArgs a)
        {
            var s = new Session { Args = a };
            s.Roots = DataRoots.Resolve(a.DataRoot);
            // The data root must exist before the log and the settings are opened in it.
            Directory.CreateDirectory(s.Roots.DataRoot);
            Log.Open(s.Roots.DataRoot);

            s.Settings = Settings.Load(s.Roots);
            // A workspace given as an argument wins over the saved one; it is kept as a full path.
            string ws = a.Workspace ?? s.Settings.Data.Str("workspace");
            if (!string.IsNullOrEmpty(ws)) s.Roots.Workspace = Path.GetFullPath(ws);

            // The game install can be overridden from the command line, else from the dev config.
            if (!string.IsNullOrEmpty(a.InstallRoot))
            {
                s.InstallOverride = PathRules.Full(a.InstallRoot);
                s.InstallOverrideSource = "arg";
            }
            else if (DevConfig.Get("installGameRoot") != null)
            {
                s.InstallOverride = PathRules.Full(DevConfig.Get("installGameRoot"));
                s.InstallOverrideSource = "dev";
            }

            Log.Info("Zone Mod Studio 0.2.3-beta started, data mode " + s.Roots.Mode);
            return s;
        }

        // --- Settings the pages mutate and persist ---
        public string Lang
        {
            // Only "uk" and "en" are kept; any other saved value, or none, falls back to the
            // default language.
            get { string l = Settings.Data.Str("language"); return l == "uk" || l == "en" ? l : Strings.DefaultLang(); }
            set { Settings.Data["language"] = value; }
        }
        public string Theme
        {
            // Anything other than "light" or "system", including nothing saved, counts as "dark".
            get { string t = Settings.Data.Str("theme"); return t == "light" || t == "system" ? t : "dark"; }
            set { Settings.Data["theme"] = value; }
        }
        public JObject UiPrefs
        {
            // The "ui" object is created and stored on first read, so the setters below always
            // have an object to write into.
            get { var u = Settings.Data.Obj("ui"); if (u == null) { u = new JObject(); Settings.Data["ui"] = u; } return u; }
        }
        public string TextScaleSetting
        {
            // The argument overrides the saved preference for this run only; the setter writes the
            // preference and does not touch the argument.
            get { string s = Args.TextScale ?? UiPrefs.Str("textScale"); return !string.IsNullOrEmpty(s) ? s : "auto"; }
            set { UiPrefs["textScale"] = value; }
        }
        public string MotionSetting
        {
            get { return UiPrefs.Str("motion") == "off" ? "off" : "auto"; }
            // Any value other than "off" is stored as "auto", so only two values are ever saved.
            set { UiPrefs["motion"] = value == "off" ? "off" : "auto"; }
        }
        /// <summary>Show file paths opened from inside the game instead of the path the game keeps them under. Off by default; remembered like the language.</summary>
        public bool InGameOpen
        {
            get { return UiPrefs.Bool("inGameOpen", false); }
            set { UiPrefs["inGameOpen"] = value; }
        }
        public bool FirstRunDone
        {
            get { return Settings.Data.Bool("firstRunDone", false); }
            set { Settings.Data["firstRunDone"] = value; }
        }
        public int BackupsKeep
        {
            // The count is clamped to 1..100 on read, so a saved 0 reads as 1 and a saved 500
            // reads as 100; the setter stores the value unclamped.
            get { long n = Settings.Data.Long("backupsKeep", 10); return n < 1 ? 1 : (n > 100 ? 100 : (int)n); }
            set { Settings.Data["backupsKeep"] = value; }
        }

        public void Save()
        {
            // A failed save is only logged, so pages can call Save without handling errors.
            try { Settings.Save(); }
            catch (Exception e) { Log.Warn("settings not saved: " + e.Message); }
        }

        // --- Paths ---
        public string ProjectsDir { get { return Roots.ProjectsDir; } }
        public string BuildsDir { get { return Roots.BuildsDir; } }

        public string InstallOverrideSource;
        public string LastRecover;

        /// <summary>The game install in use: the override, else the remembered game, or null.</summary>
        public string InstallRoot
        {
            // An override from the argument or dev config wins over the remembered game, even when
            // that game is set.
            get { return InstallOverride != null ? InstallOverride : (Game != null ? Game.Root : null); }
        }
        public string InstallOverride;

        /// <summary>Where the game keeps its logs: the argument, the smoke run's own folder, the dev config, or the game's default.</summary>
        public string GameLogDir
        {
            get
            {
                if (!string.IsNullOrEmpty(Args.GameLogDir)) return Args.GameLogDir;
                // A smoke run keeps its game logs under the data root, apart from the real game's
                // folder.
                if (Args.Smoke != null) return Path.Combine(Roots.DataRoot, "game-logs");
                return DevConfig.Get("gameLogDir") ?? GameLog.DefaultDir();
            }
        }

        /// <summary>True if the saved index is not of the install now on disk.</summary>
        public bool Stale { get { return Game != null && Index != null && Index.BuildKey != Game.BuildKey; } }

        public GameInstall Inspect(string root, string store, string buildId)
        {
            // Stamps are read and written per call; a failure to write them is logged and the
            // inspected install is still returned.
            var stamps = new StampCache(Path.Combine(Roots.DataRoot, "stamps.json"));
            var g = GameInstall.Inspect(root, store, buildId, stamps);
            try { stamps.Save(); } catch (Exception e) { Log.Warn("stamps not saved: " + e.Message); }
            return g;
        }

        /// <summary>Re-inspect the install this remembers, even if the locator no longer finds it.</summary>
        public GameInstall InspectSaved()
        {
            string saved = Settings.GameRoot;
            if (string.IsNullOrEmpty(saved)) return null;
            // The store saved in the settings, unless the locator finds the same root in one.
            string store = Settings.Data.Str("store") ?? "manual", buildId = null;
            foreach (var c in GameLocator.Locate(new LocatorEnv()))
                if (string.Equals(PathRules.Full(c.Root), PathRules.Full(saved), StringComparison.OrdinalIgnoreCase))
                { store = c.Store; buildId = c.SteamBuildId; break; }
            return Inspect(saved, store, buildId);
        }

        // --- Game (re)selection. Called from the game picker with a user-chosen root. ---
        public void RememberGame(GameInstall g)
        {
            Game = g;
            Settings.GameRoot = g.Root;
            Settings.Data["store"] = g.Store;
            Save();
        }

        public GameIndex LoadIndexFor(GameInstall g)
        {
            string dir = CacheStore.DirFor(Roots, g.BuildKey);
            // An incomplete cache folder gives null instead of a half-read index.
            return CacheStore.IsComplete(dir) ? CacheStore.Load(dir) : null;
        }

        public GameIndex LoadLatestIndex()
        {
            string dir = CacheStore.Latest(Roots);
            return dir == null ? null : CacheStore.Load(dir);
        }

        public Installer MakeInstaller()
        {
            // Without an install root there is nothing to install into, so this fails before any
            // installer state is built.
            if (InstallRoot == null) throw new ZmsException("E01", "", null);
            var env = new InstallEnv
            {
                Guard = Guard,
                BackupsKeep = BackupsKeep,
                CurrentBuildKey = Index == null ? null : Index.BuildKey,
            };
            string oodle = Settings.Oodle.Str("path");
            // The decoder delegate captures the path read now; later changes to the setting are
            // not seen by this installer.
            env.Decoders = delegate { return ZoneModStudio.Core.Archive.LazyOodle.With(oodle); };
            return new Installer(Roots.DataRoot, InstallRoot, env);
        }

        /// <summary>Projects with an existing .zmsproj, from the recent list plus a folder scan.</summary>
        public System.Collections.Generic.List<string> RecentProjects()
        {
            var found = new System.Collections.Generic.List<string>();
            var recent = Settings.Data.Arr("recentProjects");
            // Recent entries keep their order, skip files that no longer exist, and skip exact
            // duplicates; the folder scan then adds any project file not already listed, with case
            // ignored.
            if (recent != null) foreach (var o in recent) { string p = o as string; if (p != null && File.Exists(p) && !found.Contains(p)) found.Add(p); }
            if (Directory.Exists(ProjectsDir))
                foreach (string dir in Directory.GetDirectories(ProjectsDir))
                    foreach (string f in Directory.GetFiles(dir, "*.zmsproj"))
                        if (!found.Exists(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase))) found.Add(f);
            return found;
        }

        public void Remember(Project p)
        {
            if (p == null || p.FilePath == null) return;
            var list = new System.Collections.Generic.List<object> { p.FilePath };
            var old = Settings.Data.Arr("recentProjects");
            // The list is capped at 8: the new path first, then up to 7 older ones, minus any
            // earlier copy of this path.
            if (old != null) foreach (var o in old) { string s = o as string; if (s != null && !string.Equals(s, p.FilePath, StringComparison.OrdinalIgnoreCase) && list.Count < 8) list.Add(s); }
            Settings.Data["recentProjects"] = list;
            Settings.Data["lastProject"] = p.FilePath;
            Save();
        }

        public string ProjectPathFor(string modName)
        {
            return Path.Combine(ProjectsDir, modName, modName + ".zmsproj");
        }

        /// <summary>True if any other project already takes this mod name.</summary>
        public bool NameTaken(string modName, string exceptPath)
        {
            foreach (string p in RecentProjects())
            {
                // The project being saved is skipped so it does not collide with its own name.
                if (exceptPath != null && string.Equals(p, exceptPath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    if (string.Equals(Project.Load(p).ModName, modName, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (ZmsException) { /* unreadable: leave it out rather than block saving */ }
            }
            // And a Mods folder left by a project whose file has gone.
            if (Directory.Exists(Path.Combine(ProjectsDir, modName)))
                return exceptPath == null || !PathRules.SameOrWithin(Path.Combine(ProjectsDir, modName), exceptPath);
            return false;
        }

        // --- The local build ---

        public string BuildDir(Project p)
        {
            return Path.Combine(BuildsDir, p.ModName);
        }

        /// <summary>The built .pak for this project, or null.</summary>
        public string BuiltPak(Project p)
        {
            string pak = Path.Combine(BuildDir(p), p.ModName + "_P.pak");
            return File.Exists(pak) ? pak : null;
        }

        /// <summary>The build.json of this project's last build, or null. It is only the record of what
        /// was built, so it describes the current state only while the project has not changed since.</summary>
        public JObject BuiltManifest(Project p)
        {
            string m = Path.Combine(BuildDir(p), "build.json");
            if (!File.Exists(m)) return null;
            try
            {
                var j = Json.ReadFile(m);
                // A build record of another project with the same mod name is not returned.
                return j.Str("projectId") == p.Id ? j : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The build.json next to a built mod, or null.</summary>
        public static string ManifestNextTo(string pakPath)
        {
            if (pakPath == null) return null;
            string m = Path.Combine(Path.GetDirectoryName(pakPath), "build.json");
            return File.Exists(m) ? m : null;
        }
    }
}
