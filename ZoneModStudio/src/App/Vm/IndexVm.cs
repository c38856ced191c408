/*
 * Drives the wizard that opens or builds a game index. Run resets the eight step rows, restarts a
 * stopwatch and runs IndexBuilder.OpenOrBuild on a background task. A TimedProgress reporter
 * stamps each core message with the elapsed time and posts it back to the creating context, where
 * OnProgress reads the "N/8 " prefix and Advance moves the step rows forward. On success the
 * session takes the new index and is saved, counts fill the steps and tiles, and the cache size is
 * measured; cancellation or an error marks the running step failed. The phase string drives nearly
 * every visible property, so SetPhase raises them together and requeries the commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The first-run wizard.
    /// It does not block the screen, reports progress and cancels safely.
    /// Each step shows how long it took, and the total is summed up in the end.
    /// Re-reading uses the same wizard with a different headline.</summary>
    public sealed class IndexVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly GameInstall game;
        private readonly bool force;
        private CancellationTokenSource cts;
        private int current;         // current stage 1-8. 0 — not yet.
        private double stepStart;
        private string detailKey;    // i18n key of the current stage
        private object[] detailArgs;
        private string failCode;     // "E00"/"E02"/..., then a typed Failed card.
        private int records;
        private int named;
        private long cacheBytes;
        private string cacheDir;
        private double total;
        private bool detailsOpen;
        private bool reread;

        public readonly ObservableCollection<StepVm> Steps = new ObservableCollection<StepVm>();
        public readonly ObservableCollection<TileVm> Tiles = new ObservableCollection<TileVm>();
        private readonly Stopwatch clock = new Stopwatch();

        public IndexVm(MainVm m, GameInstall g, bool force)
        {
            main = m;
            game = g;
            this.force = force;                      // "Build again" — the cache is thrown out
            // Fixed at construction, so the headline and the hidden stage list are decided once
            // even if a later run changes the session.
            reread = force || m.S.Index != null || m.S.FirstRunDone;
            // Step rows are numbered 1 to 8, so Steps[n - 1] always holds the row with N == n;
            // Advance and Run rely on that.
            for (var i = 1; i <= 8; i++) Steps.Add(new StepVm { N = i });
        }

        public ObservableCollection<StepVm> StepList => Steps;
        public ObservableCollection<TileVm> TileList => Tiles;
        public bool ReRead => reread;
        public bool ShowSteps => !ReRead;            // re-reading shows no stages
        public string TitleText => Loc.Get(ReRead ? "ui.index.title.reread" : "ui.index.title2");

        /// <summary>The details report, hidden by default; always open when the run failed or was cancelled.</summary>
        public bool DetailsOpen { get => detailsOpen || IsFailed; set => Set(ref detailsOpen, value); }

        public string DoneTitle =>
            Loc.F("ui.index.done.title", Fmt.Seconds(total));
        public string DoneWord => Words.Upper(Loc.Get("ui.index.done.word"), Loc.Culture) + " ";
        public string DoneTime => Fmt.Seconds(total);
        public string LocalText =>
            Loc.F("ui.index.local", Fmt.Bytes(cacheBytes));
        public string RecordsText =>
            Loc.F("ui.index.done.records", Fmt.Count(records), Fmt.Count(named));
        /// <summary>The heading above the progress bar: the current stage, or the done title.</summary>
        public string CurrentStep => phase == "done" ? DoneTitle :
            current <= 0 ? Loc.Get("ui.index.reading") :
            string.IsNullOrEmpty(Detail) ? Loc.Get("ui.index.reading") : Detail;
        public string GameLine => Loc.Get("ui.store.name." + game.Store) + " · " + Shown.Text(game.Root);

        /// <summary>
        /// Each finished stage is worth 12.5 of 100: stage 1 running gives 0, stage 4 running gives
        /// 37.5, stage 8 running gives 87.5, and only the done phase reaches 100.
        /// </summary>
        public double Progress => phase == "done" ? 100 : Math.Max(0, (current - 1) * 12.5);
        public string ProgressText => Fmt.Number(Math.Round(Progress)) + " %";
        /// <summary>
        /// Returns an empty string once Run clears detailKey on success, which makes CurrentStep
        /// fall back to its other texts.
        /// </summary>
        public string Detail => detailKey == null ? "" :
            detailArgs == null ? Loc.Get(detailKey) : Loc.F(detailKey, detailArgs);

        private string phase = "idle"; // idle | running | done | failed | cancelled

        public bool IsRunning => phase == "running";
        public bool IsDone => phase == "done";
        public bool IsFailed => phase == "failed" || phase == "cancelled";
        /// <summary>
        /// Cancellation wins over any code; E00 uses the internal-error keys, and any other code
        /// builds "err.&lt;code&gt;.title" and "err.&lt;code&gt;.why".
        /// </summary>
        public string FailText => phase == "cancelled" ? Loc.Get("ui.index.cancelled") :
            failCode == null ? "" :
            failCode == "E00" ? Loc.Get("ui.err.internal.title") + ". " + Loc.Get("ui.err.internal.why") :
            Loc.Get("err." + failCode + ".title") + ". " + Loc.Get("err." + failCode + ".why");
        public string DoneText => Loc.F("ui.index.done",
            Fmt.Count(records), Fmt.Count(named), Fmt.Seconds(total));
        public string DiskText => Loc.F("ui.index.disk", Fmt.Bytes(cacheBytes), cacheDir ?? "");

        /// <summary>
        /// Only one digit followed by "/8 " at the very start counts as a stage message, so "3/8
        /// reading paks" yields 3.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex StepRx =
            new System.Text.RegularExpressions.Regex(@"^(\d)/8 ", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Each get builds a new command whose CanExecute reads phase, so SetPhase calling
        /// Cmd.Requery is what refreshes the buttons.
        /// </summary>
        public ICommand CancelCmd => new Cmd(
            () => cts?.Cancel(), () => phase == "running");
        /// <summary>
        /// ReRead is read before EnterApp, and FirstLanding is set only after a first-run wizard
        /// and only when an editor exists.
        /// </summary>
        public ICommand OpenEditorCmd => new Cmd(
            () => { var first = !ReRead; main.EnterApp(); if (first && main.Editor != null) main.Editor.FirstLanding = true; },
            () => phase == "done");
        public ICommand RetryCmd => new Cmd(Run,
            () => phase == "failed" || phase == "cancelled");
        /// <summary>
        /// Disabled while running; passes whether the session already holds an index.
        /// </summary>
        public ICommand BackCmd => new Cmd(
            () => main.GoFindGame(main.S.Index != null), () => phase != "running");

        private void SetPhase(string p)
        {
            phase = p;
            RaiseMany(nameof(IsRunning), nameof(IsDone), nameof(IsFailed),
                nameof(FailText), nameof(Progress), nameof(ProgressText),
                nameof(DoneText), nameof(DiskText), nameof(Detail), nameof(DoneTitle),
                nameof(LocalText), nameof(RecordsText), nameof(DetailsOpen),
                nameof(CurrentStep), nameof(DoneWord), nameof(DoneTime));
            Cmd.Requery();
        }

        /// <summary>
        /// Called on the captured context with the time the core sent the message, not the time it
        /// is handled here.
        /// </summary>
        private void OnProgress(string text, double at)
        {
            var m = StepRx.Match(text);                       // the core reports "N/8 what it does"
            if (m.Success)
            {
                var n = int.Parse(m.Groups[1].Value);
                // The n >= current test drops late or repeated messages so progress never moves
                // back, and the phase test drops messages that arrive after a cancel or failure.
                if (n >= current && phase == "running") Advance(n, at);
                return;
            }
            // The text of a non-stage message is not stored; only Detail and CurrentStep are
            // re-raised.
            RaiseMany(nameof(Detail), nameof(CurrentStep));
        }

        private void Advance(int n, double now = -1)
        {
            // Without a timestamp the stopwatch is read now, as Run does for stage 1.
            if (now < 0) now = clock.Elapsed.TotalSeconds;
            for (var i = 0; i < Steps.Count; i++)
            {
                var s = Steps[i];
                if (s.N < n && s.State != "done")
                {
                    // Only the row that was current gets a measured duration; skipped rows get 0.
                    // Example: stage 2 started at 1.5 s and "5/8" arrives at 4.0 s, so step 2 gets
                    // 2.5 s, steps 3 and 4 get 0, and step 5 becomes running.
                    s.Seconds = s.N == current ? now - stepStart : 0;
                    s.State = "done";
                }
            }
            // A repeated stage number changes nothing here and only re-raises the bindings.
            if (n != current)
            {
                current = n;
                stepStart = now;
                Steps[n - 1].State = "running";
                detailKey = "ui.index.detail" + n;
                detailArgs = null;
            }
            RaiseMany(nameof(Progress), nameof(ProgressText), nameof(Detail), nameof(CurrentStep));
        }

        public async void Run()
        {
            // Prevents a second concurrent run; RetryCmd is only enabled after a failure or
            // cancel.
            if (phase == "running") return;
            foreach (var s in Steps)
            {
                s.State = "pending";
                // Clearing counts keeps a retry from showing figures from the earlier run.
                s.CountText = null;
            }
            // Resetting to 0 lets Advance(1) pass its n != current test and start stage 1 at time
            // 0.
            current = 0;
            failCode = null;
            // A fresh token source per run; CancelCmd always cancels the latest one.
            cts = new CancellationTokenSource();
            clock.Restart();
            SetPhase("running");
            Advance(1);

            var opt = new IndexOptions
            {
                Force = force,
                Progress = new TimedProgress(clock, OnProgress),
                Cancel = cts.Token,
            };
            // indexing runs in the background; results come back through the SynchronizationContext
            var ses = main.S;
            double indexedAt;
            JObject counts;
            SearchResult sr;
            GameIndex index;
            try
            {
                // The token in opt makes a cancel surface as OperationCanceledException, caught
                // below; the out value is discarded.
                index = await System.Threading.Tasks.Task.Run(() =>
                    IndexBuilder.OpenOrBuild(game, ses.Roots, ses.Settings, opt, out _));
                var built = index;
                await System.Threading.Tasks.Task.Yield();
                // The session is updated and saved before any wizard field, and lastCache records
                // the cache directory.
                ses.Index = built;
                ses.Game = game;
                ses.Settings.Data["lastCache"] = built.Dir;
                ses.Save();

                indexedAt = clock.Elapsed.TotalSeconds;
                // Advance(8) closes stages 1 to 7 but only opens stage 8, so the next two lines
                // close it by hand with its own duration.
                Advance(8, indexedAt);
                Steps[7].Seconds = indexedAt - stepStart;
                Steps[7].State = "done";
                // The total is taken when indexing ends, so the cache-size scan below is not
                // counted in it.
                total = indexedAt;
                detailKey = null;

                records = built.Records.Count;
                named = 0;
                // A record counts as named when it has either name.
                foreach (var r in built.Records) if (r.NameUk != null || r.NameEn != null) named++;
                counts = built.Meta.Obj("counts");
                // Steps[3] is stage 4 and Steps[1] is stage 2; when the meta has no counts object,
                // stage 4 shows no count.
                if (counts != null) Steps[3].SetCount("ui.index.count.records", counts.Long("records", 0));
                Steps[1].SetCount("ui.index.count.paks", game.Paks.Count);

                Tiles.Clear();
                sr = built.KindCounts(false, Loc.I.Lang);
                // One tile per kind in GameIndex.Kinds, with its count from KindCounts.
                foreach (var k in GameIndex.Kinds) Tiles.Add(new TileVm { Kind = k, Count = sr.GroupCount(k) });
                cacheDir = built.Dir;
                // The size scan runs off the interface thread, and SetPhase("done") follows it so
                // the disk texts are raised with their final values.
                cacheBytes = await System.Threading.Tasks.Task.Run(() => DirSize(built.Dir));
                SetPhase("done");
                main.SetStatus("ui.status.indexed");
            }
            catch (OperationCanceledException)
            {
                // The running row is marked before the phase changes, so the failed card appears
                // with the stage list already updated.
                MarkFailed();
                SetPhase("cancelled");
            }
            catch (Exception ex)
            {
                MarkFailed();
                // An exception without a ZmsException code, or with a null code, falls back to
                // E00.
                failCode = (ex as ZmsException)?.Code ?? "E00";
                SetPhase("failed");
                main.ShowError(ex);
            }
        }

        private void MarkFailed()
        {
            // Only the row still running is marked; finished and pending rows keep their state.
            foreach (var s in Steps) if (s.State == "running") s.State = "failed";
        }

        private static long DirSize(string dir)
        {
            // If the scan throws, the sizes summed so far are returned, and 0 if nothing was read.
            long total = 0;
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    total += new FileInfo(f).Length;
            }
            catch (Exception)
            {
                // A part of the cache may have disappeared
            }
            return total;
        }

        public void Relocalize()
        {
            // Re-raising every binding makes all localized texts recompute in the new language,
            // including those of each step and tile.
            RaiseAll();
            foreach (var s in Steps) s.RaiseAll();
            foreach (var tile in Tiles) tile.RaiseAll();
        }

        /// <summary>A progress reporter: it remembers WHEN the message came and posts it
        /// to the interface thread.</summary>
        private sealed class TimedProgress : IProgress<string>
        {
            private readonly Stopwatch clock;
            private readonly Action<string, double> act;
            /// <summary>
            /// Captured when the reporter is constructed, which Run does before Task.Run, so posts
            /// go to the context Run was called on.
            /// </summary>
            private readonly System.Threading.SynchronizationContext ctx = System.Threading.SynchronizationContext.Current;

            public TimedProgress(Stopwatch clock, Action<string, double> act)
            {
                this.clock = clock;
                this.act = act;
            }

            public void Report(string value)
            {
                // The time is read on the reporting thread, so step durations reflect when the
                // core sent the message rather than when the interface handled it.
                var t = clock.Elapsed.TotalSeconds;
                ctx.Post(_ => act(value, t), null);
            }
        }
    }
}
