/*
 * Handles five jobs for the main view model: bisect banners, keeping a project and an outside mod
 * text file in step, the relations and quest reward dialogs, the anonymous statistics client with
 * its one-time consent question, and opening the world record sheets. Text sync works from a
 * baseline shared by these methods: the file's last accepted hash (textHash), whether that file
 * matched the mod (textSynced), and a snapshot hash of the project taken at the same moment
 * (textProjectHash, textProject). TextLink sets the baseline. A watcher and a 400 ms timer lead to
 * TextFileChanged, which compares the file with the baseline. Edits to the mod go the other way,
 * through TextSyncWrite. When both the file and the mod have changed, the code never merges them;
 * it sets textBanner and waits for the player. The flag textWriting is set around every write
 * Studio makes, so the watcher ignores the change events those writes cause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Vm
{
    public sealed partial class MainVm : Bindable
    {
        /// <summary>
        /// While true, TextSyncWrite and the same-project path of TextProjectChanged do not write
        /// the mod back to the linked file.
        /// </summary>
        public bool TextApplying { get; set; }

        /// <summary>
        /// Adds at most one bisect banner. Nothing is added when there is no bisect, when it has
        /// finished, or while the bisect dialog itself is open. A dirty bisect shows a warning
        /// whose first action is Stop, and it returns early so the resume banner is not added as
        /// well.
        /// </summary>
        private void AddBisectBanners()
        {
            if (Bisect == null || Bisect.Finished)
                return;
            if (Dialog is BisectVm)
                return;
            if (Bisect.Dirty)
            {
                BannerVm dirty = new BannerVm { Id = "bisectdirty", Kind = "warn", TextKey = "bisect.banner.dirty" };
                dirty.Actions.Add(new ActionVm("bisect.act.stop", delegate { BisectFinish(false); }, "BannerBisectStop", null));
                dirty.Actions.Add(new ActionVm("bisect.act.continue", new Action(ResumeBisect), "BannerBisectResume", "primary"));
                Banners.Add(dirty);
                return;
            }
            // The current round number goes in as the banner's text argument.
            BannerVm b = new BannerVm { Id = "bisect", Kind = "info", TextKey = "bisect.banner.resume", TextArgs = new object[] { Bisect.Round } };
            b.Actions.Add(new ActionVm("bisect.act.continue", new Action(ResumeBisect), "BannerBisectResume", "primary"));
            b.Actions.Add(new ActionVm("bisect.act.stop", delegate { BisectFinish(false); }, "BannerBisectStop", null));
            Banners.Add(b);
        }

        /// <summary>A short line that says what kind of change arrived; empty when nothing was found wrong.</summary>
        public string TextBanner { get { return textBanner; } }

        /// <summary>modText per project under settings.json; ids removed by reinstalling are dropped.</summary>
        private JObject TextLinks
        {
            get
            {
                // The links object is created and stored in the settings on first use, so callers
                // can always assign into it. Each entry is keyed by project id.
                JObject m = S.Settings.Data.Obj("modText");
                if (m == null) { m = new JObject(); S.Settings.Data["modText"] = m; }
                return m;
            }
        }

        private JObject CurrentLink
        {
            // Null when there is no project or when the project has no entry.
            get { return S.Project == null ? null : TextLinks.Obj(S.Project.Id); }
        }

        /// <summary>The file this project is linked to; null when not linked.</summary>
        public string TextLinkPath
        {
            get { JObject l = CurrentLink; return l == null ? null : l.Str("path"); }
        }

        /// <summary>Whether the link watches the file for changes; only kept when linked.</summary>
        public bool TextWatch
        {
            // A link without a "watch" key counts as watching. A project that is not linked always
            // reads false.
            get { JObject l = CurrentLink; return l != null && l.Bool("watch", true); }
            set
            {
                // Setting the value does nothing when the project is not linked. Otherwise the
                // value is saved and the watcher is restarted, so the new value takes effect at
                // once.
                JObject l = CurrentLink;
                if (l == null)
                    return;
                l["watch"] = value;
                S.Save();
                StartTextWatch();
            }
        }

        public ICommand ModTextCmd
        {
            get
            {
                // A new command object is built on every read. It is enabled only with a project
                // and an index and when no dialog is open. The null text tells the dialog it was
                // not opened from a file; TextTakeFile passes the file's text instead.
                return new Cmd(
                    delegate { Dialog = new ModTextDialogVm(this, null); },
                    delegate { return S.Project != null && S.Index != null && Dialog == null; });
            }
        }

        public ICommand BisectCmd
        {
            get
            {
                // Bisect also needs the project to have a file path, besides having no dialog
                // open.
                return new Cmd(
                    delegate { StartBisect(null); },
                    delegate { return S.Project != null && S.Project.FilePath != null && Dialog == null; });
            }
        }

        /// <summary>The dialog asked for a file and keeps it mirrored; writeText is null when the file was taken.</summary>
        public void TextLink(string path, string writeText, bool watch)
        {
            if (S.Project == null)
                return;
            // The path is stored in full form because QueueTextRead compares watcher paths against
            // it.
            string full = Path.GetFullPath(path);
            string text = writeText;
            if (writeText != null)
            {
                // The flag stays set for the whole write, so the watcher ignores the events it
                // raises.
                textWriting = true;
                try { ModTextSync.WriteText(full, writeText); }
                finally { textWriting = false; }
            }
            else
            {
                text = ModTextSync.ReadShared(full);
            }
            // This hash becomes the baseline. Later, a file whose hash still equals it is treated
            // as unchanged.
            textHash = ModText.Hash(text);
            // Without an index the file is recorded as not in step.
            textSynced = S.Index != null && ModText.InSync(text, S.Project, S.Index, Loc.I.Lang, S.LabelFor);
            textBanner = null;
            JObject l = new JObject();
            l["path"] = full;
            l["hash"] = textHash;
            l["synced"] = textSynced;
            l["watch"] = watch;
            // Any earlier link for this project is replaced with the new entry.
            TextLinks[S.Project.Id] = l;
            S.Save();
            // The project snapshot is taken together with the file hash, so TextFileChanged can
            // later tell whether the mod was edited since.
            textProjectHash = Snapshot.Of(S.Project).Hash;
            textProject = S.Project.Id;
            Log.Info("mod text linked to a file" + (watch ? ", watching it" : "") + (textSynced ? "" : "; the file has lines that are not applied yet"));
            StartTextWatch();
            UpdateBanners();
        }

        public void TextUnlink()
        {
            if (S.Project == null)
                return;
            // Removes the link entry, stops the watcher and clears the banner. The file itself is
            // left untouched.
            TextLinks.Remove(S.Project.Id);
            S.Save();
            StopTextWatch();
            textBanner = null;
            UpdateBanners();
        }

        private void StopTextWatch()
        {
            if (textWatcher != null)
            {
                // Events are switched off before disposal so no further callbacks arrive.
                textWatcher.EnableRaisingEvents = false;
                textWatcher.Dispose();
                textWatcher = null;
            }
        }

        /// <summary>A watcher on the file's folder; smoke runs other than r2text go without it.</summary>
        private void StartTextWatch()
        {
            // The old watcher is always stopped first, so at most one watcher exists.
            StopTextWatch();
            string path = TextLinkPath;
            // There is no watch when the project is unlinked or watching is off, or during a smoke
            // run other than "r2text".
            if (path == null || !TextWatch ||
                (S.Args.Smoke != null && S.Args.Smoke != "r2text"))
                return;
            // The folder is watched rather than the file, so the file being created or renamed
            // into place is seen too. The folder has to exist.
            string dir = Path.GetDirectoryName(path);
            if (dir == null || !Directory.Exists(dir))
                return;
            try
            {
                textWatcher = new FileSystemWatcher(dir);
                // FileName covers creations and renames; Size and LastWrite cover saves made in
                // place.
                textWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                textWatcher.IncludeSubdirectories = false;
                // Changed and Created share one handler. Renamed passes the new path, so a
                // temporary file renamed onto the linked name is matched.
                FileSystemEventHandler h = delegate(object s, FileSystemEventArgs e) { QueueTextRead(e.FullPath); };
                textWatcher.Changed += h;
                textWatcher.Created += h;
                textWatcher.Renamed += delegate(object s, RenamedEventArgs e) { QueueTextRead(e.FullPath); };
                textWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // On failure only a warning is logged; the link stays, but without a watcher.
                Log.Warn("mod text watch: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread. Events for other files in the folder are dropped by
        /// comparing full paths without regard to case, and so are events that arrive while Studio
        /// is writing.
        /// </summary>
        private void QueueTextRead(string path)
        {
            string link = TextLinkPath;
            if (link == null || !string.Equals(Path.GetFullPath(path), link, StringComparison.OrdinalIgnoreCase) || textWriting)
                return;
            Application app = Application.Current;
            if (app == null)
                return;
            // Editors save in more than one step; the timer waits for the file to settle.
            app.Dispatcher.BeginInvoke(new Action(delegate
            {
                // The timer is created once on the UI dispatcher and reused. Stopping and
                // restarting it pushes the read back on each event. For example, events at 0, 150
                // and 300 ms give one read at about 700 ms.
                if (textTimer == null)
                {
                    textTimer = new DispatcherTimer();
                    textTimer.Interval = TimeSpan.FromMilliseconds(400);
                    textTimer.Tick += delegate { textTimer.Stop(); TextFileChanged(); };
                }
                textTimer.Stop();
                textTimer.Start();
            }));
        }

        /// <summary>Reads the linked file and decides once whether it applies by itself or waits for the player.</summary>
        public void TextFileChanged()
        {
            // Quietly does nothing without a link, a project, an index, or an existing file.
            string path = TextLinkPath;
            if (path == null || S.Project == null || S.Index == null || !File.Exists(path))
                return;
            string text;
            string hash;
            try
            {
                text = ModTextSync.ReadShared(path);
            }
            catch (Exception e)
            {
                Log.Warn("mod text file not read: " + e.Message);
                // A failed read leaves the baseline and the banner as they were.
                return;
            }
            hash = ModText.Hash(text);
            // An unchanged hash ends here. This also covers Studio's own writes, because each of
            // them moves textHash to the hash it wrote.
            if (hash == textHash)
                return;
            // The mod counts as edited only if the snapshot was taken for this same project and
            // the project's hash has moved since.
            bool moddedSince = textProject == S.Project.Id && textProjectHash != null && Snapshot.Of(S.Project).Hash != textProjectHash;
            TextPlan plan;
            try
            {
                plan = ModText.Plan(ModText.Parse(text, S.Index, Loc.I.Lang, S.LabelFor), S.Project, S.Index);
            }
            catch (Exception e)
            {
                Log.Warn("mod text file not understood: " + e.Message);
                // Text that cannot be parsed or planned shows the changed banner with one error
                // and no removals.
                textBanner = "changed";
                textBannerErrors = 1;
                textBannerRemoved = 0;
                UpdateBanners();
                return;
            }
            // Both sides changed: a difference waits for the player; a clean combination applies.
            if (moddedSince && (!plan.Ok || !plan.Empty))
            {
                textBanner = "conflict";
                Log.Info("mod text: the file and the mod both changed; waiting for the player");
                UpdateBanners();
                return;
            }
            // A clean plan with no removals is accepted. The baseline moves to the new hash, the
            // plan is applied through the editor when it is not empty, and the snapshot is retaken
            // so the applied change is not mistaken for an edit to the mod.
            if (plan.Ok && !plan.HasRemovals)
            {
                textHash = hash;
                textSynced = true;
                SaveTextHash();
                textBanner = null;
                if (!plan.Empty && Editor != null)
                    Editor.ApplyText(plan, true);
                textProjectHash = Snapshot.Of(S.Project).Hash;
                UpdateBanners();
                return;
            }
            // Any other plan waits for the player. Removals count the plan's "removed" entries
            // plus its "off" entries; for example, 2 removed and 1 off show as 3.
            textBanner = "changed";
            textBannerErrors = plan.Errors.Count;
            textBannerRemoved = plan.Count("removed") + plan.Count("off");
            Log.Info("mod text file changed: " + textBannerErrors + " error(s), " + textBannerRemoved + " removal(s); not applied automatically");
            UpdateBanners();
        }

        private void SaveTextHash()
        {
            // Writes the in-memory hash and synced flag into the link and saves. Does nothing when
            // the project is unlinked.
            JObject l = CurrentLink;
            if (l == null)
                return;
            l["hash"] = textHash;
            l["synced"] = textSynced;
            S.Save();
        }

        /// <summary>Called after a text was applied by other means (Apply, undo, redo).</summary>
        public void TextApplied(string text, string origin)
        {
            // The origin parameter is compared with a ModText.Hash value, so it must be the hash
            // of the text the apply began from.
            string path = TextLinkPath;
            if (path == null || S.Project == null || S.Index == null)
                return;
            try
            {
                // The file is brought along only if the applied text matches the project and the
                // file still holds either the applied text or the origin text. In the origin case
                // the file is rewritten, so an apply, undo or redo started from the file's
                // contents moves the file with it.
                if (File.Exists(path) && ModText.InSync(text, S.Project, S.Index, Loc.I.Lang, S.LabelFor))
                {
                    string current = ModText.Hash(ModTextSync.ReadShared(path));
                    string applied = ModText.Hash(text);
                    if (current == applied || (origin != null && current == origin))
                    {
                        if (current != applied)
                        {
                            textWriting = true;
                            try { ModTextSync.WriteText(path, text); }
                            finally { textWriting = false; }
                            Log.Info("mod text: the applied text was written to its file");
                        }
                        textHash = applied;
                        textSynced = true;
                        SaveTextHash();
                        textProjectHash = Snapshot.Of(S.Project).Hash;
                        textProject = S.Project.Id;
                        textBanner = null;
                        UpdateBanners();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("mod text file not checked: " + e.Message);
                // When the check throws, the method returns without falling back to a write.
                return;
            }
            // Anything else falls back to the normal write-back, unless a banner is already
            // waiting for the player.
            if (textBanner == null)
                TextSyncWrite();
        }

        /// <summary>Writes the mod to its file, but only if the file has nothing Studio has not applied.</summary>
        public void TextSyncWrite()
        {
            string path = TextLinkPath;
            // Skipped during Studio's own writes and while a text is being applied.
            if (path == null || S.Project == null || S.Index == null || textWriting || TextApplying)
                return;
            try
            {
                bool hadFile = File.Exists(path);
                // A missing file is treated as empty text.
                string old = hadFile ? ModTextSync.ReadShared(path) : "";
                // SyncBack decides from the old file, the saved baseline and the current project
                // whether the mod may pass on to the file or the two conflict.
                TextSync passOn = ModText.SyncBack(hadFile, old, textHash, textSynced, S.Project, S.Index, Loc.I.Lang, S.LabelFor);
                if (passOn.Conflict)
                {
                    // The mod changed too; the file is left to the player.
                    textBanner = "conflict";
                    Log.Info("mod text: the file has lines Studio has not applied; the mod changed too; waiting for the player");
                    UpdateBanners();
                    return;
                }
                string text = passOn.Text;
                string hash = ModText.Hash(text);
                // The file is written only when its content would change. The baseline below is
                // updated either way.
                if (hash != ModText.Hash(old))
                {
                    textWriting = true;
                    try { ModTextSync.WriteText(path, text); }
                    finally { textWriting = false; }
                }
                textHash = hash;
                textSynced = true;
                SaveTextHash();
                textProjectHash = Snapshot.Of(S.Project).Hash;
                textProject = S.Project.Id;
            }
            catch (Exception e)
            {
                Log.Warn("mod text file not updated: " + e.Message);
            }
        }

        /// <summary>Project switches re-link or drop the watcher; edits keep the file in step while idle.</summary>
        private void TextProjectChanged()
        {
            // With no project, the watcher stops and the project id is forgotten, so the next
            // project counts as a switch.
            if (S.Project == null)
            {
                StopTextWatch();
                textProject = null;
                return;
            }
            // On a switch, the new project's saved hash and synced flag are loaded. Synced
            // defaults to true when there is no link or no saved flag. The snapshot is taken
            // before TextFileChanged runs, so that check cannot see the mod as edited. It picks up
            // any file change made while this project was not being watched.
            if (textProject != S.Project.Id)
            {
                textProject = S.Project.Id;
                textBanner = null;
                JObject link = CurrentLink;
                textHash = link == null ? null : link.Str("hash");
                textSynced = link == null || link.Bool("synced", true);
                textProjectHash = Snapshot.Of(S.Project).Hash;
                StartTextWatch();
                if (link != null)
                    TextFileChanged();
                return;
            }
            // Within the same project, an edit writes back only when the project is linked, no
            // banner is waiting and no text is being applied.
            if (TextLinkPath != null && textBanner == null && !TextApplying)
                TextSyncWrite();
        }

        public void TextTakeFile()
        {
            // The banner is cleared before the file is read. An exception from the read is not
            // caught here.
            string path = TextLinkPath;
            if (path == null || !File.Exists(path))
                return;
            textBanner = null;
            UpdateBanners();
            Dialog = new ModTextDialogVm(this, ModTextSync.ReadShared(path));
        }

        public void TextOverwriteFile()
        {
            string path = TextLinkPath;
            if (path == null || S.Project == null || S.Index == null)
                return;
            try
            {
                // The whole mod is written out as text and replaces the file, whatever lines the
                // file held.
                string text = ModText.Write(S.Project, S.Index, Loc.I.Lang, S.LabelFor);
                textWriting = true;
                try { ModTextSync.WriteText(path, text); }
                finally { textWriting = false; }
                textHash = ModText.Hash(text);
                textSynced = true;
                SaveTextHash();
                textProjectHash = Snapshot.Of(S.Project).Hash;
                textBanner = null;
                Log.Info("mod text file rewritten from the mod");
                UpdateBanners();
            }
            catch (Exception e)
            {
                // Errors here are shown to the player, not only logged, because this is an action
                // the player chose.
                ShowError(e);
            }
        }

        private void AddTextBanners()
        {
            // Builds one banner from textBanner. A conflict offers taking the file, which is the
            // primary action, or overwriting it. Any other value gives the changed banner.
            if (textBanner == null || TextLinkPath == null)
                return;
            string name = Path.GetFileName(TextLinkPath);
            if (textBanner == "conflict")
            {
                BannerVm conflict = new BannerVm { Id = "modtextconflict", Kind = "warn", TextKey = "modtext.banner.conflict", TextArgs = new object[] { name } };
                conflict.Actions.Add(new ActionVm("modtext.act.takefile", TextTakeFile, "BannerTextTake", "primary"));
                conflict.Actions.Add(new ActionVm("modtext.act.overwrite", TextOverwriteFile, "BannerTextOverwrite", null));
                Banners.Add(conflict);
                return;
            }
            // The changed banner is marked "bad" when there are parse errors and "warn" otherwise.
            // Its text argument is the TextBannerWhat method itself, not its result, so the
            // wording is built each time the delegate is called.
            BannerVm changed = new BannerVm
            {
                Id = "modtextchanged",
                Kind = textBannerErrors > 0 ? "bad" : "warn",
                TextKey = "modtext.banner.changed",
                TextArgs = new object[] { name, (Func<string>)TextBannerWhat }
            };
            changed.Actions.Add(new ActionVm("modtext.act.show", TextTakeFile, "BannerTextShow", "primary"));
            Banners.Add(changed);
        }

        private string TextBannerWhat()
        {
            // Joins an error count and a removal count with " · ". For example, 2 errors and 3
            // removals give two parts; zero of both gives an empty string.
            List<string> parts = new List<string>();
            if (textBannerErrors > 0)
                parts.Add(Fmt.CountOf(textBannerErrors, "modtext.forms.error"));
            if (textBannerRemoved > 0)
                parts.Add(Loc.F("modtext.banner.removed", Fmt.Changes(textBannerRemoved)));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>The checks that follow the project: the bisect and mod text sync.</summary>
        private void ProjectChangedR2()
        {
            // Bisect is handled before text sync on each project change.
            BisectProjectChanged();
            TextProjectChanged();
        }

        /// <summary>The checks' banners: a dirty mod wins over the resume offer.</summary>
        private void AddR2Banners()
        {
            AddBisectBanners();
            AddTextBanners();
        }

        public void OpenRelations()
        {
            if (S.Index == null)
                return;
            Log.Info("relations view opened (read only)");
            Dialog = new RelationsVm(this);
        }

        public void OpenRewards(string prefix)
        {
            if (S.Index == null)
                return;
            Log.Info("quest rewards page opened" + (prefix == null ? "" : " at " + prefix));
            // With no prefix, the page opens at the quest saved under "rewards.lastQuest", which
            // may be null.
            Dialog = new RewardsPageVm(this, prefix ?? S.Settings.Data.Str("rewards.lastQuest"));
        }

        /// <summary>Questions about reward names and inheritors leave a mounted page; this is where it comes back.</summary>
        public void ReturnAfterQuestion(object page)
        {
            returnDialog = page;
        }

        /// <summary>
        /// Called with the previous and the new dialog. When the "inheritors" message closes to no
        /// dialog, the remembered page is reopened at Background priority, but only if nothing else
        /// has opened in the meantime, and it is then told AfterQuestion.
        /// </summary>
        private void ReturnDialog(object old, object value)
        {
            if (returnDialog == null)
                return;
            if (value == null)
            {
                MessageVm m = old as MessageVm;
                if (m != null && m.Id == "inheritors")
                {
                    // Once the question has closed, so opening the page does not race a pending change.
                    object back = returnDialog;
                    returnDialog = null;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (Dialog == null)
                        {
                            Dialog = back;
                            (back as IAfterQuestion)?.AfterQuestion();
                        }
                    }), DispatcherPriority.Background);
                    return;
                }
            }
            // The remembered page is kept only while the inheritors message or the page itself is
            // showing. Any other dialog makes it forgotten.
            MessageVm shown = value as MessageVm;
            if (!(shown != null && shown.Id == "inheritors") && !ReferenceEquals(value, returnDialog))
                returnDialog = null;
        }

        /// <summary>The page is told after every change so rows drop, move or turn quiet at once, on every open page.</summary>
        public void RewardsChanged()
        {
            // The remembered page is told separately only when it is not also the open dialog, so
            // no page is told twice.
            RewardsPageVm p = Dialog as RewardsPageVm;
            if (p != null)
                p.Changed();
            RewardsPageVm back = returnDialog as RewardsPageVm;
            if (back != null && !ReferenceEquals(back, Dialog))
                back.Changed();
        }

        /// <summary>One pass at startup; every quest then sees its reward root by name and prefix.</summary>
        private async void StartRewards()
        {
            // The index is captured once, so both steps work on the same index even if S.Index
            // changes during the await.
            GameIndex gi = S.Index;
            if (gi == null)
                return;
            try
            {
                // The full pass runs on the thread pool. Attach runs after the await, on the
                // context that started the method. Both steps sit inside the try because an
                // exception escaping an async void method is raised on that context.
                await System.Threading.Tasks.Task.Run(() => Rewards.All(gi));
                int named = Rewards.Attach(gi);
                Log.Info("quest rewards: " + named + " reward root(s) named after their quest for the search");
            }
            catch (Exception e)
            {
                Log.Warn("quest rewards: " + e.Message);
            }
        }

        /// <summary>The app's anonymous statistics client; made once and carried across switches.</summary>
        public StatsClient Stats
        {
            get
            {
                // Created on first read and then reused.
                if (stats == null)
                    stats = MakeStats();
                return stats;
            }
        }

        private StatsClient MakeStats()
        {
            // The client's store is backed by the settings data, and the hooks below connect it to
            // the app.
            StatsClient c = new StatsClient(new StatsStore(S.Settings.Data));
            // Null unless an endpoint is available.
            c.Transport = StatsEndpoint.Choose(S.Args.StatsEndpoint, S.Args.Smoke != null, DevConfig.Present,
                DevConfig.Get("statsEndpoint"), n => Log.Info(n));
            // Background work goes to the thread pool. Work for the UI is posted to the dispatcher
            // and dropped when no application exists.
            c.Background = a => System.Threading.Tasks.Task.Run(a);
            c.ToUi = a => { Dispatcher d = Application.Current == null ? null : Application.Current.Dispatcher; if (d != null) d.BeginInvoke(a); };
            c.Save = S.Save;
            c.Changed = StatsChanged;
            c.Note = n => Log.Info(n);
            // The game key and the language are read each time through delegates, so they follow
            // later switches.
            c.GameKey = () => StatsKey.Of(S.Game);
            c.Lang = () => Loc.I.Lang;
            c.DiskKill = S.Settings.PullKill;
            c.Binding = StatsBinding.Of();
            // An unreadable settings file still gives up the install number and a waiting delete request.
            if (S.Settings.BrokenText != null && c.Store.Recover(S.Settings.BrokenText, c.Binding))
            { Log.Info("stats: the install number and a waiting delete request were taken over from the unreadable settings file"); S.Save(); }
            Log.Info("stats: " + (c.Store.Killed ? "turned off in settings.json" : c.Transport == null ? "no endpoint in this run" : "endpoint " + c.Transport.Where) + ", consent " + (c.Store.Consent ?? "not asked yet"));
            // StatsHook, when set, gets the finished client and may return a different one.
            return StatsHook != null ? StatsHook(c) : c;
        }

        public void StartStats()
        {
            // Start runs on every call, but the timer is created only once. Every 5 seconds it
            // ticks the client and retries a question that is waiting.
            Stats.Start();
            if (statsTimer == null)
            {
                statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                statsTimer.Tick += delegate { Stats.Tick(); if (statsAskWaiting) ShowAskNow(); };
                statsTimer.Start();
            }
        }

        /// <summary>Tests only: turns the five second timer on or off.</summary>
        public bool StatsTimerOn
        {
            get { return statsTimer != null && statsTimer.IsEnabled; }
            // Has no effect before StartStats has created the timer.
            set { if (statsTimer != null) statsTimer.IsEnabled = value; }
        }

        /// <summary>A keypress is activity; the idle clock for the picker question.</summary>
        public void NoteKey() { lastKeyUtc = DateTime.UtcNow; }

        /// <summary>
        /// True once 3 seconds have passed since the last key that was noted.
        /// </summary>
        public bool KeysIdle { get { return (DateTime.UtcNow - lastKeyUtc).TotalSeconds >= 3; } }

        public bool StatsAskWaiting { get { return statsAskWaiting; } }

        /// <summary>The state moved; every surface that shows it reads the same client again.</summary>
        public void StatsChanged()
        {
            // Refreshes the preferences, the stats-sent dialog when it is open, and command
            // states, so every surface shows the same client state.
            Prefs?.RaiseStats();
            if (dialog is StatsSentVm s)
                s.Refresh();
            Cmd.Requery();
        }

        /// <summary>True when a question should appear: no answer yet, or newer terms that need one.</summary>
        private bool WantsAsk { get { return Stats.NeedsAsk || Stats.ShowUpdate; } }

        /// <summary>One notice, after the first screen exists; never again once it was shown, however it ended.</summary>
        public void AskStats()
        {
            // Shown at Background priority so the first screen finishes before the question.
            // Without a dispatcher it is shown at once.
            if (statsAsked || !WantsAsk)
                return;
            Dispatcher d = Application.Current == null ? null : Application.Current.Dispatcher;
            if (d == null)
            {
                ShowAskNow();
                return;
            }
            d.BeginInvoke(new Action(ShowAskNow), DispatcherPriority.Background);
        }

        private void ShowAskNow()
        {
            // Checked again, because the answer or the terms can change between scheduling and
            // running.
            if (statsAsked || !WantsAsk)
            {
                statsAskWaiting = false;
                return;
            }
            // Never on top of another window or work; remembered, and shown once they close.
            if (dialog != null || IsBusy || !inApp || !KeysIdle)
            {
                statsAskWaiting = true;
                return;
            }
            // Marked as asked before the dialog opens, so a retry cannot show it twice.
            statsAsked = true;
            statsAskWaiting = false;
            Log.Info(Stats.ShowUpdate ? "stats: telling once that the new terms need a newer Studio" : "stats: asking once whether app statistics may be sent");
            Dialog = new StatsConsentVm(this);
        }

        private void DialogClosedForStats(object old, object now)
        {
            // Only a consent dialog that closed without an answer is handled here.
            StatsConsentVm gone = old as StatsConsentVm;
            if (gone != null && !gone.Answered)
            {
                if (now == null)
                    gone.Closed();                              // the X is also No
                else
                {
                    statsAsked = false;                         // it comes back once the other window closes
                    statsAskWaiting = true;
                    Log.Info("stats: the question gave way to another window and comes back after it");
                }
            }
            // Whenever no dialog is left and a question is waiting, it is retried after the
            // current work.
            if (dialog == null && statsAskWaiting)
                Application.Current?.Dispatcher.BeginInvoke(new Action(ShowAskNow), DispatcherPriority.Background);
        }

        /// <summary>The Settings link, in the active language.</summary>
        public void OpenPrivacy()
        {
            Native.OpenUrl(StatsInfo.PrivacyUrl(Loc.I.Lang));
        }

        /// <summary>The toast's link: the card said exactly this; show it there and move the screen to it.</summary>
        public void RevealStats()
        {
            // Switches to Settings first. Then, at Loaded priority, once the page has been laid
            // out, it finds the visible "StatsCard" element and scrolls it into view. Nothing
            // happens when it is not found.
            GoSettings();
            Dispatcher d = Application.Current == null ? null : Application.Current.Dispatcher;
            if (d == null)
                return;
            d.BeginInvoke(new Action(delegate
            {
                FrameworkElement card = FindById(Application.Current.MainWindow, "StatsCard");
                card?.BringIntoView();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first visible element whose
        /// automation id matches. It returns null when the root is null or nothing matches.
        /// </summary>
        private static FrameworkElement FindById(DependencyObject root, string id)
        {
            if (root == null)
                return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                FrameworkElement fe = child as FrameworkElement;
                if (fe != null && fe.IsVisible && AutomationProperties.GetAutomationId(fe) == id)
                    return fe;
                FrameworkElement deep = FindById(child, id);
                if (deep != null)
                    return deep;
            }
            return null;
        }

        /// <summary>An answer the toast is about; on Settings the page's own controls already are the answer.</summary>
        public void StatsAnswered(bool yes)
        {
            // No toast on the Settings page. Yes and No each get their own text, and both link to
            // RevealStats.
            if (Page is SettingsVm)
                return;
            if (yes)
                Toast("info", "stats.toast.on", null, "stats.toast.settings", RevealStats, "stats");
            else
                Toast("info", "stats.toast.off", null, "stats.toast.change", RevealStats, "stats");
        }

        /// <summary>Support diagnostics: the stats state in one line.</summary>
        public string StatsDiagnostics()
        {
            StatsClient c = Stats;
            // Server pv appears only when it is newer than the local pv. The delete request and
            // endpoint parts appear only when they apply.
            return "stats: " + c.State + ", consent " + (c.Store.Consent ?? "-")
                + ", pv " + c.Store.Pv
                + (c.Store.ServerPv > c.Store.Pv ? ", server pv " + c.Store.ServerPv : "")
                + (c.Store.ForgetPending != null ? ", delete request waiting" : "")
                + (c.Store.ForgetRefused != null ? ", delete request refused" : "")
                + (c.Inert ? ", no endpoint" : "");
        }

        /// <summary>World editors need an index and a writable project; a pending edit is committed first.</summary>
        private bool CanOpenWorld()
        {
            // A read-only project blocks world editing; having no project at all does not. When
            // the editor holds a pending edit that cannot be committed, nothing opens.
            if (S.Index == null || (S.Project != null && S.Project.ReadOnly))
                return false;
            return Editor == null || Editor.CommitPending();
        }

        /// <summary>Opens the editor on the record of any supported kind.</summary>
        public void OpenWorld(string id)
        {
            // The record is looked up first, so a pending edit is committed only when the record
            // exists. A kind not listed opens nothing.
            JObject r = id == null || S.Project == null ? null : S.Project.FindRecord(id);
            if (r == null || !CanOpenWorld())
                return;
            switch (r.Str("kind"))
            {
                case "guidepoint": Dialog = new GuideSheetVm(this, r); break;
                case "zone": Dialog = new ZoneSheetVm(this, r); break;
                case "relations": Dialog = new RelationsSheetVm(this, r); break;
                case "faction": Dialog = new FactionSheetVm(this, r, null); break;
                case "scene": Dialog = new SceneSheetVm(this, r); break;
                case "upgrade": Dialog = new UpgradeSheetVm(this, r, null, null); break;
            }
        }

        public void OpenGuide() { if (CanOpenWorld()) Dialog = new GuideSheetVm(this, null); }
        public void OpenZone() { if (CanOpenWorld()) Dialog = new ZoneSheetVm(this, null); }

        public void OpenWorldRelations()
        {
            if (!CanOpenWorld())
                return;
            // Opens the first relations record when there is one, or a new sheet otherwise.
            JObject existing = S.Project == null ? null : S.Project.RecordsOf("relations").FirstOrDefault();
            Dialog = new RelationsSheetVm(this, existing);
        }

        public void OpenFaction(string id, RelationsSheetVm from)
        {
            // No CanOpenWorld check here. A null or unknown id opens an empty sheet, and the
            // relations sheet it came from is passed along.
            JObject r = id == null || S.Project == null ? null : S.Project.FindRecord(id);
            Dialog = new FactionSheetVm(this, r, from);
        }

        public void OpenScene() { if (CanOpenWorld()) Dialog = new SceneSheetVm(this, null); }

        /// <summary>The item an upgrade record extends, found by its real index path; the key and row address fill its sheet.</summary>
        public void OpenUpgrade(Record item)
        {
            if (!CanOpenWorld())
                return;
            string key = null, row = null;
            // Without an item, the key and the row stay null and the sheet opens empty.
            if (item != null)
                UpgradeSheetVm.UpgradeTargetOf(S.Index, item, out key, out row);
            Dialog = new UpgradeSheetVm(this, null, key, row);
        }

        /// <summary>The staleness window for the startup report: a session of up to a day counts as the last one.</summary>
        public static readonly TimeSpan StartupReportAge = TimeSpan.FromHours(24);

        /// <summary>How long a premature summary waits for a session that never comes.</summary>
        public static readonly TimeSpan SummaryForeignTime = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Holds a session mod together with a span string and a crashed flag.
        /// </summary>
        private sealed class TrialAsk
        {
            public SessionMod Mod;
            public string Span;
            public bool Crashed;
        }
    }
}
