using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Shell;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    public sealed partial class MainVm : Bindable
    {
        public int DiffChecks; // how many times a check for a numbers diff banner finished
        private string pendingOpen; // a file or share code from Windows, waiting for a safe moment to be opened
        private bool sessionBusy;
        public ZoneModStudio.Core.Check.SessionReport LastSession;
        public int SessionChecks; // how many after-session reads finished
        public const int SummaryForeignMax = 64;
        /// <summary>
        /// 512L &lt;&lt; 20 is 536,870,912 bytes, that is 512 MiB.
        /// </summary>
        public const long SummaryForeignBytesMax = 512L << 20;
        public readonly Session S;
        public Window Owner; // the main window, brought to the front when a file or share code comes from Windows
        public Action FocusSearch;
        private object page;
        private object dialog;
        private BusyVm busy;
        private bool inApp;
        private object[] statusArgs;
        private bool gameRunning;
        private readonly DispatcherTimer poll;

        private EditorVm editor;
        private ModsVm mods;
        private SettingsVm prefs;
        private DateTime? savedAt;
        private Project unsavedNew;
        // the change that waits for the game to close
        private QueuedOp queued;
        private bool closeConfirmed;
        private DateTime? installedAtUtc;
        public int Flashes;
        public Action CloseWindow;
        private object drawer;
        private bool recoverPending;
        private bool otherBuildSeen;
        private string installedEditsHash;
        private string installedRecordsHash;
        private bool installedHere;
        private string queuedBanner;
        private bool resuming;
        public BuildResult LastBuild;
        private bool rebuildAsked;
        private ProvenanceSources provSources;
        public Action RefocusDialog;
        public Action<string, string> Reveal;
        // the finding in progress
        public BisectState Bisect;
        public DateTime? BisectRemovedUtc;
        public LogCheckResult BisectLog;
        private string bisectHash;
        private string bisectProject;
        private System.IO.FileSystemWatcher textWatcher;
        private DispatcherTimer textTimer;
        private string textHash;
        private string textProjectHash;
        private string textProject;
        private string textBanner;
        private int textBannerErrors;
        private int textBannerRemoved;
        private bool textWriting;
        private object returnDialog;
        private ZoneModStudio.Stats.StatsClient stats;
        private DispatcherTimer statsTimer;
        private bool statsAsked;
        private bool statsAskWaiting;
        public static Func<ZoneModStudio.Stats.StatsClient, ZoneModStudio.Stats.StatsClient> StatsHook;
        public const double StatsIdleSeconds = 3;

        public void OpenDiff()
        {
            if (S.Index == null) return;
            Log.Info("numbers diff page opened");
            Dialog = new DiffPageVm(this);
        }

        public void DiffBannerSeen()
        {
            otherBuildSeen = true;
            UpdateBanners();
        }

        // keep the number history and snapshots in step with the index, then offer the numbers diff banner
        // for this build when it has not been seen yet
        private async void AfterSnapshots()
        {
            var gi = S.Index; if (gi == null) return;
            var roots = S.Roots;
            DiffResult d = null; List<SnapshotInfo> all = null;
            try
            {
                await Task.Run(() =>
                {
                    NumberHistory.Ensure(roots);
                    all = NumberSnapshots.List(roots);
                    var older = BuildDiff.Pair(all, gi.BuildKey);
                    if (older.HasValue) d = DiffCache.Get(roots, older.Value.Key, older.Value.Value); });
            }
            catch (Exception ex) { Log.Warn("numbers diff: " + ex.Message); }
            Prefs?.RaiseNumbers();
            // The diff tools are only offered once there are at least two snapshots to compare.
            if (Editor != null) { Editor.RaiseDiffTools(all != null && all.Count >= 2); Editor.Card?.ForgetHistory(); }
            // The banner needs changed numbers, an unseen pair and an open editor. A failed diff
            // leaves d null, so no banner appears.
            if (d != null && d.Numbers > 0 && !DiffSeen.Has(S.Settings.Data, d.PairId) && Editor != null)
            { Log.Info("numbers diff banner: " + d.PairId + ", " + d.Numbers + " number(s)"); Editor.DiffBanner = new DiffBannerVm(this, d, all); UpdateBanners(); }
            // The counter also grows when the work above failed, since that failure is caught.
            DiffChecks++;
        }

        // the start of the last session that was looked at, so the next look can say what changed
        public DateTime? AfterSessionSeenUtc => ParseUtc(S.Settings.Data.Str("afterSessionUtc"));

        // the game closed: the log tells what happened in the session
        public void GameClosed() { NoteGameLog(); AfterSessionCheck(0); }

        // at start: the log of the last session is read at once, unless the game is still running
        public void StartupSession()
        {
            // If the game still runs, GameClosed reads the log later. If the check itself fails,
            // nothing is read at start.
            try { if (S.Guard.Running().Count > 0) return; } // the game is open
            catch (System.Exception) { return; }
            AfterSessionCheck(0, true);
        }

        public void AfterSessionCheck(int attempt) { AfterSessionCheck(attempt, false); }

        public async void AfterSessionCheck(int attempt, bool startup)
        {
            // A call while another read is running is dropped, not queued.
            if (!inApp || sessionBusy || S.InstallRoot == null || GameLocator.FolderCheck(S.InstallRoot) == null) return;
            // The last seen start is read before this run overwrites "afterSessionUtc", because
            // RepeatCrash and the span below must compare against the previous session, not this
            // one.
            sessionBusy = true; var seen = AfterSessionSeenUtc;
            SessionReport r;
            try
            {
                var logFile = System.IO.Path.Combine(S.GameLogDir, "Stalker2.log");
                var ins = S.MakeInstaller();
                r = await Task.Run(() => AfterSession.Analyze(logFile, ins));
            }
            catch (Exception ex) { Log.Warn("after session: " + ex.Message); sessionBusy = false; return; }
            // Clearing the flag before the retry matters: the retry calls this method again, and
            // with the flag still set it would return at once and the session would never be
            // reported.
            sessionBusy = false;

            // right after the game closes the log may not be written out yet; a crashed or cut-short one is read again
            if (!startup && r.State == "ok" && (r.Crashed || r.CutShort) && attempt < 2 && S.Args.Smoke == null)
            {
                Log.Info("after session: the log has no exit lines yet; reading it again in 2 s");
                // Attempt counts up from 0, so a crashed or cut-short log is read at most three
                // times, about 4 s in all; after that the report is taken as it stands.
                await System.Threading.Tasks.Task.Delay(2000);
                AfterSessionCheck(attempt + 1, false);
                return;
            }

            SessionChecks++;
            LastSession = r;
            Log.Info((startup ? "at start, " : "") + r.Describe());
            // A failed read or one without a start time leaves "afterSessionUtc" as it was, so the
            // same session is looked at again next time.
            if (r.State != "ok" || r.StartUtc == null) return;
            RememberSession(r);

            // at start, a session that ended too long ago gets no toast; the rows show it and its trial questions still come
            var endUtc = r.EndUtc ?? r.StartUtc.Value;
            if (startup && System.DateTime.UtcNow - endUtc > StartupReportAge)
            {
                Log.Info("after session: the last session ended more than 24 h ago; no toast, only the rows show it" + (r.Trials.Count > 0 ? "; a trial question is still a pending decision" : ""));
                S.Settings.Data["afterSessionUtc"] = r.StartUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                // The result is not used here, but the call still has to run so the stored crash
                // set and its start time stay current for the next session.
                RepeatCrash(r, seen); // keeps the "crashed again" state up to date
                S.Save();
                QueueTrials(r, Span(r));
                Mods?.RaiseRows();
                return;
            }

            S.Settings.Data["afterSessionUtc"] = r.StartUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var repeat = RepeatCrash(r, seen);
            S.Save();

            // A session that started at or before the last one seen gets no time in its toast.
            // When nothing was seen yet, the lifted comparison with null is false, so the span is
            // shown.
            Func<string> span = () => r.StartUtc.Value <= seen ? "" : ": " + Span(r.StartUtc.Value, r.EndUtc);
            // This check comes after the settings are saved but before QueueTrials, so the session
            // is still recorded while a bisect runs, yet no trial question is queued for it.
            if (Bisect != null && !Bisect.Finished)
            {
                // a running bisect asks its own question after the session
                Log.Info("after session: a bisect is running; it asks its own question");
                Mods?.RaiseRows();
                return;
            }
            switch (r.Toast)
            {
                case "crash":
                    {
                        // With no mods in the session, the title is "?" and there is no project,
                        // so no search can be offered.
                        var m = CulpritMod(r); var title = m == null ? "?" : ModTitleOf(m.ModName, m.ProjectId); string p = m == null ? null : ProjectPathOf(m.ProjectId);
                        var many = r.ModCount > 1; var args = new object[] { span, title, Fmt.Count(r.ModCount) };
                        // Without a known project file, a repeated crash falls through to the
                        // plain crash toast.
                        if (repeat && p != null)  // the same mods crashed again: offer to look for the change
                        { Log.Info("after session: the second crash in a row with the same mods; offering to look for the change in " + m.ModName); Toast("caution", many ? "session.crash.again.many" : "session.crash.again", args, "session.act.find", () => StartBisect(p), "session"); break; }
                        Toast("caution", many ? "session.crash.many" : "session.crash", args, "session.act.what", () => ShowCrashHelp(m), "session");
                        break;
                    }
                // Indexing the first entry requires NotMounted to be non-empty whenever Toast is
                // "notmounted"; the same holds for Elsewhere below.
                case "notmounted":
                    { var m = r.NotMounted[0]; var title = ModTitleOf(m.ModName, m.ProjectId); Toast("caution", "session.notmounted", new object[] { span, title }, "session.act.why", () => NotMountedHelp(m), "session"); break; }
                case "elsewhere":
                    { var m = r.Elsewhere[0]; var title = ModTitleOf(m.ModName, m.ProjectId); Toast("info", "session.elsewhere", new object[] { span, title }, "session.act.why", () => ElsewhereHelp(m), "session"); break; }
                case "mounted":
                    {
                        var announced = r.Announced; bool mods = page != null && page == Mods; // on the page itself the rows carry the list; elsewhere the toast offers the way there
                        if (announced.Count == 1) Toast("done", "session.mounted.one", new object[] { span, ModTitleOf(announced[0].ModName, announced[0].ProjectId) }, mods ? null : "ui.act.mymods", mods ? null : (Action)GoMods, "session");
                        else Toast("done", "session.mounted.many", new object[] { span, Fmt.Count(announced.Count) }, mods ? null : "ui.act.mymods", mods ? null : (Action)GoMods, "session");
                        break;
                    }
                default: Log.Info("after session: no toast" + (r.NoPakLines ? " (the log does not say which mods were loaded)" : r.ModCount > 0 ? " (nothing new; the rows show the session)" : "")); break;
            }
            QueueTrials(r, Span(r));
            Mods?.RaiseRows();
        }

        // what the session says about each mod, kept in the settings
        private void RememberSession(SessionReport r)
        {
            var s = new JObject();
            s["startUtc"] = r.StartUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            if (r.EndUtc.HasValue) s["endUtc"] = r.EndUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            s["crashed"] = r.Crashed;
            var mods = new JObject();
            // Later lists overwrite earlier ones for the same mod name, so a name in several lists
            // is stored with the last status: unknown wins over elsewhere, notmounted and mounted.
            foreach (var m in r.Mounted) mods[m.ModName] = "mounted";
            foreach (var m in r.NotMounted) mods[m.ModName] = "notmounted";
            foreach (var m in r.Elsewhere) mods[m.ModName] = "elsewhere";
            foreach (var m in r.Unknown) mods[m.ModName] = "unknown";
            s["mods"] = mods;
            S.Settings.Data["lastSession"] = s;
        }

        // one key over the session's set of mods and their install times, so the same set can be recognised again
        public string SessionSetKey(SessionReport r)
        {
            var keys = new System.Collections.Generic.List<string>();
            foreach (var m in r.Mounted.Concat(r.NotMounted).Concat(r.Elsewhere).Concat(r.Unknown))
                keys.Add((m.PakFile ?? m.ModName).ToLowerInvariant() + "@" + m.InstalledUtc);
            // Ordinal sorting keeps the key independent of list order. Changing this format makes
            // every stored "lastCrashSet" stop matching, so the next crash counts as a first one.
            keys.Sort(StringComparer.Ordinal);
            return string.Join("|", keys);
        }

        private bool RepeatCrash(SessionReport r, DateTime? seenBefore)
        {
            var key = SessionSetKey(r);
            var prev = ParseUtc(S.Settings.Data.Str("lastCrashStartUtc"));
            // A repeat needs three things: this session crashed, its set key equals the stored
            // one, and AfterSession.RepeatCrash accepts the gap. With no stored crash time,
            // MaxValue is passed so no log backups count as newer.
            var band = r.Crashed && S.Settings.Data.Str("lastCrashSet") == key && AfterSession.RepeatCrash(prev, seenBefore, GameLog.BackupsAfter(S.GameLogDir, prev ?? DateTime.MaxValue));
            if (r.Crashed && S.Settings.Data.Str("lastCrashSet") == key && !band) Log.Info("after session: a crash with the same mods, but other sessions ran in between; treated as a first crash");
            // A crash always replaces the stored set, and a session without a crash clears it, so
            // crash, clean session, crash with the same mods is never a repeat.
            if (r.Crashed) { S.Settings.Data["lastCrashSet"] = key; S.Settings.Data["lastCrashStartUtc"] = r.StartUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture); }
            else { S.Settings.Data.Remove("lastCrashSet"); S.Settings.Data.Remove("lastCrashStartUtc"); }
            return band;
        }

        /// <summary>Why a mod was not loaded, or another copy was: the game's log says it, for that mod.</summary>
        public void NotMountedHelp(SessionMod m) { OpenLogCheck(m == null ? null : m.ModName); }
        public void ElsewhereHelp(SessionMod m) { OpenLogCheck(m == null ? null : m.ModName); }

        // Help when a session crashed; with a known project the search for the change can start right away
        public void ShowCrashHelp() { ShowCrashHelp(null); }
        public void ShowCrashHelp(SessionMod m)
        {
            var crashHelp = new MessageVm { TitleKey = "session.crash.title", TextKey = "session.crash.text", Kind = "info", Id = "crashhelp" };
            string p = m == null ? null : ProjectPathOf(m.ProjectId);
            if (p != null)
            {
                string title = ModTitleOf(m.ModName, m.ProjectId);
                crashHelp.Actions.Add(new ActionVm("session.act.findin", () => { Dialog = null; StartBisect(p); }, "CrashHelpFind", null, title));
            }
            crashHelp.Actions.Add(new ActionVm("ui.act.ok", () => Dialog = null, "CrashHelpOk", "primary"));
            ShowMessage(crashHelp);
        }

        // the newest mod of the session whose project is known, otherwise the newest mod at all
        private SessionMod CulpritMod(SessionReport r)
        {
            var all = new List<SessionMod>(r.Mounted); all.AddRange(r.NotMounted); all.AddRange(r.Elsewhere); all.AddRange(r.Unknown);
            // This sorts newest first by comparing the install-time strings ordinally, which only
            // orders them by time if they share one sortable format. A missing time becomes "" and
            // sorts last, and equal times keep no fixed order.
            all.Sort((a, b) => string.CompareOrdinal(b.InstalledUtc ?? "", a.InstalledUtc ?? ""));
            foreach (var m in all) if (ProjectPathOf(m.ProjectId) != null) return m;
            return all.Count > 0 ? all[0] : null;
        }

        // "since 11:52", or the span both ends reached
        public static string Span(SessionReport r) { return Span(r.StartUtc, r.EndUtc); }
        public static string Span(System.DateTime? startUtc, System.DateTime? endUtc)
        {
            string a = startUtc == null ? "?" : Fmt.Time(startUtc.Value.ToLocalTime());
            if (endUtc == null) return Loc.F("session.from", a);
            return a + "–" + Fmt.Time(endUtc.Value.ToLocalTime());
        }

        // the project file for a mod's project id, among the recent projects; a file that no longer loads is skipped
        public string ProjectPathOf(string projectId)
        {
            if (projectId == null) return null;
            // The open project is used as it is when its path matches, case-insensitively. Any
            // other project is read from disk, so one call may read every recent project file.
            foreach (var p in S.RecentProjects())
                try { var pr = S.Project != null && string.Equals(S.Project.FilePath, p, StringComparison.OrdinalIgnoreCase) ? S.Project : Project.Load(p); if (pr.Id == projectId) return p; }
                catch (Exception) { /* unreadable project file; skip it */ }
            return null;
        }

        public string ModTitleOf(string modName, string projectId)
        {
            var p = ProjectPathOf(projectId);
            if (p != null) try { return ProjectTitle(S.Project != null && string.Equals(S.Project.FilePath, p, StringComparison.OrdinalIgnoreCase) ? S.Project : Project.Load(p)); } catch (Exception) { /* no readable title; the mod name below */ }
            return modName;
        }

        // the trial questions waiting to be asked (one per mod; at most one on screen at a time)
        public int TrialQueued => trialQueue.Count;

        public void QueueTrials(SessionReport r, string span)
        {
            foreach (var m in r.Trials)
            {
                if (m.Status != "mounted") continue;
                // Names match case-insensitively, so one mod gets at most one queued question.
                if (trialQueue.Any(x => string.Equals(x.Mod.ModName, m.ModName, StringComparison.OrdinalIgnoreCase))) continue;
                if (HasQueuedOpFor(m.ModName)) { Log.Info("trial: " + m.ModName + " has an operation waiting for the game to close; no question for it"); continue; }
                // This limit matches AskTrial: with 0 or 1 earlier asks the question is normal,
                // with 2 it is the ".last" one, and from 3 on it is not queued at all.
                if (m.TrialAsked >= 3) { Log.Info("trial: " + m.ModName + " was asked about " + m.TrialAsked + " times without an answer; only the row asks now"); continue; }  // a player who never answers is not asked again and again
                trialQueue.Enqueue(new TrialAsk { Mod = m, Span = span, Crashed = r.Crashed });
            }
            NextTrial();
        }

        // the question opened from a row; not when another dialog is up
        public void DecideTrialNow(string modName)
        {
            JObject e = null;
            try { e = S.MakeInstaller().RegistryEntry(modName); } catch (Exception ex) { Log.Warn("trial: " + ex.Message); }
            // The question only opens for a registry entry still marked trial, and only while no
            // dialog is shown.
            if (e == null || !e.Bool("trial", false) || dialog != null) return;
            Log.Info("trial: the player opens the question for " + modName + " from the row");
            AskTrial(new SessionMod { ModName = modName, PakFile = e.Str("pakFile"), ProjectId = e.Str("projectId"), Trial = true, InstalledUtc = e.Str("installedUtc"), Status = "mounted" }, null);
        }

        public void NextTrial()
        {
            // While a dialog is up or the game runs, the queue just waits; TrialClosed starts it
            // again when the dialog closes.
            if (dialog != null || gameRunning || trialQueue.Count == 0) return;
            var q = trialQueue.Dequeue();
            // Each skip removes one entry before recursing, so the depth never exceeds the queue
            // length.
            if (HasQueuedOpFor(q.Mod.ModName)) { Log.Info("trial: " + q.Mod.ModName + " got a waiting operation; its question is dropped"); NextTrial(); return; }
            AskTrial(q.Mod, q.Span, q.Crashed);
        }

        // a remove or rebuild still waiting for the game to close
        public bool HasQueuedOpFor(string modName)
        {
            return queued != null && queued.ModName != null && string.Equals(queued.ModName, modName, StringComparison.OrdinalIgnoreCase);
        }

        private void TrialClosed(object old, object value)
        {
            if (!(old is MessageVm m) || m.Id != "trialask" || old == value) return;
            // a close without a decision counts as a question asked
            if (!m.Answered && m.Subject != null && m.TextKey != "trial.ask.now")
            {
                try { S.MakeInstaller().TrialAsked(m.Subject); }
                catch (Exception ex) { Log.Warn("trial question count not saved: " + ex.Message); }
                Mods?.Refresh();
            }
            // Posting at Background priority lets the current dialog change finish before the next
            // question sets Dialog. The next question only comes when the dialog closed to
            // nothing, not when another one replaced it.
            if (value == null && trialQueue.Count > 0) Application.Current?.Dispatcher.BeginInvoke(new Action(NextTrial), DispatcherPriority.Background);
        }

        // the lines for the trial question: what removing the mod would undo
        private System.Collections.Generic.IEnumerable<string> TrialEffects(SessionMod m)
        {
            var res = new System.Collections.Generic.List<string>();
            try
            {
                var pp = ProjectPathOf(m.ProjectId);
                var pr = pp == null ? null : (S.Project != null && string.Equals(S.Project.FilePath, pp, StringComparison.OrdinalIgnoreCase) ? S.Project : Project.Load(pp));
                var effects = InstalledEffects(m.ModName, pr);
                var lines = new System.Collections.Generic.List<LineVm>();
                RemoveSheetVm.Lines4(this, effects, lines);
                foreach (var l2 in lines) res.Add(l2.HasSub ? l2.Text + " " + l2.Sub : l2.Text);
            }
            catch (Exception ex) { Log.Warn("trial effects: " + ex.Message); }
            return res;
        }

        // whether to remove or keep a mod on trial; the third unanswered question is the last
        public void AskTrial(SessionMod m, string span) { AskTrial(m, span, false); }
        public void AskTrial(SessionMod m, string span, bool crashed)
        {
            var title = ModTitleOf(m.ModName, m.ProjectId);
            // A question opened from a row has no span, so it is never the last one, and
            // TrialClosed does not count it as asked either.
            var last = span != null && m.TrialAsked + 1 >= 3;
            var key = span == null ? "trial.ask.now" : (crashed ? "trial.ask.crash" : "trial.ask.text") + (last ? ".last" : "");
            var msg = new MessageVm { TitleKey = "trial.ask.title", TextKey = key, TextArgs = new object[] { title, span ?? "" }, Kind = "info", Id = "trialask", Subject = m.ModName, EqualActions = true };
            // The list is built again each time ItemsSource is read, so it shows the registry as
            // it is at that moment.
            if (TrialEffects(m).Any()) { msg.Text2Key = "trial.ask.note"; msg.Text2Tone = "info"; msg.ItemsSource = () => TrialEffects(m); }
            else Log.Info("trial: no removal lines for " + m.ModName + "; the question has no list");
            msg.Relocalize();
            msg.Actions.Add(new ActionVm("trial.act.remove", () =>
            {
                msg.Answered = true;  // so the trial closer counts only the questions without a choice
                Dialog = null;
                Log.Info("trial: the player removes " + m.ModName + " after the session");
                Mods?.RemoveNow(m.ModName, title, () => Log.Info("trial: " + m.ModName + " was not removed; it stays on trial and the question comes back after the next session"));
            }, "TrialRemove", null));
            msg.Actions.Add(new ActionVm("trial.act.keep", () =>
            {
                msg.Answered = true;
                Dialog = null;
                try
                {
                    if (HasQueuedOpFor(m.ModName) && queued.BusyKey == "ui.busy.removing") CancelQueued("the player keeps the mod");  // a waiting removal is cancelled; a waiting rebuild stays
                    var inst = S.MakeInstaller();
                    var e = inst.RegistryEntry(m.ModName);
                    // The flag is only cleared on a mod still in the "installed" state; anything
                    // else, or SetTrial returning false, leaves no toast.
                    if (e != null && e.Str("state") == "installed" && inst.SetTrial(m.ModName, false))
                    {
                        Log.Info("trial: the player keeps " + m.ModName);
                        Toast("done", "trial.kept", new object[] { title }, null, null, "trial");
                    }
                    else Log.Info("trial: keep for " + m.ModName + " changed nothing (state " + (e == null ? "none" : e.Str("state")) + "); no toast");
                }
                catch (Exception ex) { ShowError(ex); }
                Mods?.Refresh();
            }, "TrialKeep", null));
            ShowMessage(msg);
        }

        // the effects a mod still has in the game: from the touches its install recorded, otherwise from
        // the project's edits, otherwise none
        public System.Collections.Generic.List<ZoneModStudio.Core.Present.RemoveEffect> InstalledEffects(string modName, Project proj)
        {
            System.Collections.Generic.List<object> touches = null;
            try { var e = S.MakeInstaller().RegistryEntry(modName); touches = e == null ? null : e.Arr("touches"); }
            catch (Exception ex) { Log.Warn("remove effects: " + ex.Message); }
            // Recorded touches take precedence; an empty touch list falls through to the project's
            // edits.
            if (touches != null && touches.Count > 0) return ZoneModStudio.Core.Present.Removal.ForTouches(touches, Loc.I.Lang);
            if (proj != null && proj.Edits.Count > 0) return ZoneModStudio.Core.Present.Removal.For(proj.Edits, Loc.I.Lang);
            return new System.Collections.Generic.List<ZoneModStudio.Core.Present.RemoveEffect>();
        }

        // a file or share code handed over by Windows; it is only opened while nothing is changing and no dialog is up,
        // otherwise it waits for a safe moment (pendingOpen)
        public void OpenFromShell(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return;
            // Only the latest argument is kept, so a second file or code arriving while one waits
            // replaces it. Before the game index is read, the wait shows no toast.
            if (!inApp || S.Index == null || IsBusy || dialog != null) { pendingOpen = arg; Log.Info("open from Windows: waits " + (dialog != null ? "for the open window to close" : IsBusy ? "until the current work ends" : "until the game is read")); if (inApp && (dialog != null || IsBusy)) Toast("info", "links.open.wait", null, null, null, "open"); return; }
            var parsed = ShellOpen.Parse(arg);
            Log.Info("open from Windows: " + parsed.Kind);
            try { Owner?.Activate(); } catch (Exception) { /* optional: bring the window to front */ }
            if (parsed.Kind == "bad") { Toast("caution", "links.open.bad", null, null, null, "open"); return; }
            // The origin is set only if opening the code actually put an import dialog up.
            if (parsed.Kind == "code") { OpenShareCode(parsed.Code); var ci = Dialog as ShareImportVm; if (ci != null) { ci.OriginKey = "links.origin.link"; ci.RaiseAll(); } return; }
            if (!System.IO.File.Exists(parsed.Path)) { Toast("caution", "links.open.missing", new object[] { Path.GetFileName(parsed.Path) }, null, null, "open"); return; }
            if (parsed.Kind == "labels") { OpenLabelsFile(parsed.Path); return; }
            OpenModFile(parsed.Path); var fi = Dialog as ShareImportVm;
            if (fi != null) { fi.OriginKey = "links.origin.file"; fi.OriginArg = Path.GetFileName(parsed.Path); fi.RaiseAll(); }
        }

        public void OpenLabelsFile(string path)
        {
            var labels = new LabelsOpenVm(this, Prefs);
            labels.Load(path);
            Dialog = labels;
        }

        public void TakePendingOpen()
        {
            // The field is cleared first, so if the moment is still not safe OpenFromShell stores
            // the argument again instead of losing it.
            var p = pendingOpen; pendingOpen = null; if (p != null) OpenFromShell(p);
        }

        /// <summary>
        /// Snapshots for the current build are only made with an index, while seeding always runs.
        /// A failure in the number history is logged without stopping the snapshots, and
        /// AfterSnapshots runs once they are done.
        /// </summary>
        public async void StartSnapshots()
        { try { var roots = S.Roots; var gi = S.Index; var made = await Task.Run(() => { var m = new List<SnapshotInfo>(); if (gi != null) m.AddRange(NumberSnapshots.Ensure(gi, roots)); m.AddRange(NumberSnapshots.Seed(roots)); try { NumberHistory.Ensure(roots); } catch (Exception e) { Log.Warn("number history: " + e.Message); } return m; }); foreach (var m in made) Log.Info("numbers snapshot: " + m.BuildKey); AfterSnapshots(); } catch (Exception ex) { Log.Warn("numbers snapshot: " + ex.Message); } }
    }
}
