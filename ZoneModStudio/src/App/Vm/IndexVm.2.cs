/*
 * Drives the indexing screen. Run executes IndexBuilder.OpenOrBuild on a worker thread; each
 * progress line it reports is stamped with the stopwatch time and posted back to the UI thread.
 * Lines starting with "N/8 " move the eight step rows forward through Advance, and two other
 * recognized prefixes change the detail text. On success the session receives the index and saves
 * its settings, steps get timings and counts, tiles are filled per kind and the cache folder size
 * is measured. Cancellation or an exception marks the running step failed. The phase string is the
 * single state that every Is* property and command reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
  public sealed class IndexVm : Bindable, IRelocalize
  {
    readonly MainVm main;
    readonly GameInstall game;
    public readonly ObservableCollection<StepVm> Steps = new ObservableCollection<StepVm>();
    public readonly ObservableCollection<TileVm> Tiles = new ObservableCollection<TileVm>();
    readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// Passed as IndexOptions.Force and also makes the screen a re-read.
    /// </summary>
    readonly bool force;

    /// <summary>
    /// A new source is created on each Run; CancelCmd cancels the current one.
    /// </summary>
    CancellationTokenSource cts;
    string phase = "idle";
    int current;
    /// <summary>
    /// Stopwatch seconds at which the current step began, used to time that step.
    /// </summary>
    double stepStart;
    string detailKey;
    object[] detailArgs;
    string failCode;
    int records, named;
    long cacheBytes;
    string cacheDir;
    double total;
    bool detailsOpen;
    readonly bool reread;

    public IndexVm(MainVm m, GameInstall g, bool force)
    {
      main = m;
      game = g;
      this.force = force;
      // True when forced, when an index is already loaded, or after the first run. In that case
      // the step list is hidden and the re-read title is used.
      reread = force || m.S.Index != null || m.S.FirstRunDone;
      // Eight rows numbered 1 to 8, matching the "n/8" step reports.
      for (int n = 1; n <= 8; n++)
        Steps.Add(new StepVm { N = n });
    }

    public ObservableCollection<StepVm> StepList { get { return Steps; } }
    public ObservableCollection<TileVm> TileList { get { return Tiles; } }
    public bool ReRead { get { return reread; } }
    public bool ShowSteps { get { return !ReRead; } }
    public string TitleText { get { return Loc.Get(ReRead ? "ui.index.title.reread" : "ui.index.title2"); } }
    /// <summary>
    /// Failure or cancellation forces the details open whatever the stored flag says.
    /// </summary>
    public bool DetailsOpen { get { return detailsOpen || IsFailed; } set { Set(ref detailsOpen, value, "DetailsOpen"); } }
    public string DoneTitle { get { return Loc.F("ui.index.done.title", Fmt.Seconds(total)); } }
    public string DoneWord { get { return Words.Upper(Loc.Get("ui.index.done.word"), Loc.Culture) + " "; } }
    public string DoneTime { get { return Fmt.Seconds(total); } }
    public string LocalText { get { return Loc.F("ui.index.local", Fmt.Bytes(cacheBytes)); } }
    public string RecordsText { get { return Loc.F("ui.index.done.records", Fmt.Count(records), Fmt.Count(named)); } }
    public string CurrentStep
    {
      get
      {
        if (phase == "done")
          return DoneTitle;
        if (current <= 0 || Detail.Length <= 0)
          return Loc.Get("ui.index.reading");
        return Detail;
      }
    }
    public string GameLine { get { return Loc.Get("ui.store.name." + game.Store) + " · " + Shown.Text(game.Root); } }

    /// <summary>
    /// Each completed step adds 12.5: step 1 shows 0, step 5 shows 50, step 8 shows 87.5, and done
    /// shows 100.
    /// </summary>
    public double Progress { get { return phase == "done" ? 100 : Math.Max(0, (current - 1) * 12.5); } }
    public string ProgressText { get { return Fmt.Number(Math.Round(Progress)) + " " + "%"; } }
    public string Detail { get { return detailKey == null ? "" : (detailArgs == null ? Loc.Get(detailKey) : Loc.F(detailKey, detailArgs)); } }

    public bool IsRunning { get { return phase == "running"; } }
    public bool IsDone { get { return phase == "done"; } }
    public bool IsFailed { get { return phase == "failed" || phase == "cancelled"; } }
    /// <summary>
    /// True only for the failure codes E03 and E19.
    /// </summary>
    public bool NeedsDll { get { return phase == "failed" && (failCode == "E03" || failCode == "E19"); } }
    public string FailText
    {
      get
      {
        if (phase == "cancelled")
          return Loc.Get("ui.index.cancelled");
        if (failCode == null)
          return "";
        if (failCode == "E00")
          return Loc.Get("ui.err.internal.title") + ". " + Loc.Get("ui.err.internal.why");
        return Loc.Get("err." + failCode + ".title") + ". " + Loc.Get("err." + failCode + ".why");
      }
    }
    public string DoneText { get { return Loc.F("ui.index.done", Fmt.Count(records), Fmt.Count(named), Fmt.Seconds(total)); } }
    public string DiskText { get { return Loc.F("ui.index.disk", Fmt.Bytes(cacheBytes), cacheDir ?? ""); } }

    /// <summary>
    /// Cmd.Requery in SetPhase re-evaluates these can-execute checks whenever the phase changes.
    /// </summary>
    public ICommand CancelCmd { get { return new Cmd(delegate { if (cts != null) cts.Cancel(); }, delegate { return phase == "running"; }); } }
    public ICommand OpenEditorCmd { get { return new Cmd(delegate
    {
      // Read before EnterApp; FirstLanding is set only on a first run, not a re-read.
      bool worlds = !ReRead;
      main.EnterApp();
      if (worlds && main.Editor != null)
        main.Editor.FirstLanding = true;
    }, delegate { return phase == "done"; }); } }
    public ICommand RetryCmd { get { return new Cmd(Run, delegate { return phase == "failed" || phase == "cancelled"; }); } }
    public ICommand BackCmd { get { return new Cmd(delegate { main.GoFindGame(main.S.Index != null); }, delegate { return phase != "running"; }); } }
    public ICommand PickDllCmd { get { return new Cmd(delegate
    {
      string p = Native.PickFile(
        main.Owner,
        Loc.Get("ui.oodle.pick.title"),
        "oo2core / oo2ext (*.dll)|oo2core*.dll;oo2ext*.dll|DLL (*.dll)|*.dll",
        null);
      if (p != null)
      {
        // Run reads this path into opt.OodleDll if the file exists. It is removed only after a
        // successful run, so a retry after a failure keeps it.
        main.S.Settings.Data["oodlePick"] = p;
        Run();
      }
    }, null); } }

    void SetPhase(string p)
    {
      phase = p;
      // Every property whose value depends on phase is raised here.
      RaiseMany("IsRunning", "IsDone", "IsFailed", "NeedsDll", "FailText", "Progress", "ProgressText",
        "DoneText", "DiskText", "Detail", "DoneTitle", "LocalText", "RecordsText", "DetailsOpen", "CurrentStep", "DoneWord", "DoneTime");
      Cmd.Requery();
    }

    // Progress reports carry the time they were made, not the time the UI gets to them.
    static readonly Regex StepRx = new Regex(@"^(\d)/8 ", RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs on the UI thread. A step number below current, or any step report after the phase has
    /// left running, is ignored so a late report cannot move steps back. For example, with current
    /// = 3, "2/8 …" is dropped, while "5/8 …" marks steps 3 and 4 done.
    /// </summary>
    void OnProgress(string text, double at)
    {
      Match m = StepRx.Match(text);
      if (m.Success)
      {
        int n = int.Parse(m.Groups[1].Value);
        if (n >= current && phase == "running")
          Advance(n, at);
        return;
      }
      if (text.StartsWith("searching for an Oodle", StringComparison.Ordinal))
      {
        detailKey = "ui.index.oodlesearch";
        detailArgs = null;
      }
      else if (text.StartsWith("decompressor: ", StringComparison.Ordinal))
      {
        detailKey = "ui.index.oodleuse";
        detailArgs = new object[] { text.Substring("decompressor: ".Length) };
      }
      RaiseMany("Detail", "CurrentStep");
    }

    sealed class TimedProgress : IProgress<string>
    {
      readonly Stopwatch clock;
      readonly Action<string, double> act;
      /// <summary>
      /// Captures the context of the constructing thread; Run builds this on the UI thread.
      /// </summary>
      readonly SynchronizationContext ctx = SynchronizationContext.Current;
      public TimedProgress(Stopwatch clock, Action<string, double> act) { this.clock = clock; this.act = act; }
      public void Report(string value)
      {
        // The time is taken on the reporting thread before posting, so delay in the UI queue does
        // not lengthen step durations.
        double at = clock.Elapsed.TotalSeconds;
        ctx.Post(delegate { act(value, at); }, null);
      }
    }

    /// <summary>
    /// Marks every earlier step done. Only the step that was current gets its elapsed time; skipped
    /// steps get 0. For example, with step 3 started at 10 s, Advance(5, 14) gives step 3 4 s, step
    /// 4 0 s, and step 5 runs from 14.
    /// </summary>
    void Advance(int n, double now = -1)
    {
      if (now < 0)
        now = clock.Elapsed.TotalSeconds;
      for (int i = 0; i < Steps.Count; i++)
      {
        StepVm s = Steps[i];
        if (s.N < n && s.State != "done")
        {
          s.Seconds = s.N == current ? now - stepStart : 0;
          s.State = "done";
        }
      }
      // Calling Advance with the current step again only refreshes the progress texts.
      if (n != current)
      {
        current = n;
        stepStart = now;
        Steps[n - 1].State = "running";
        detailKey = "ui.index.detail" + n;
        detailArgs = null;
      }
      RaiseMany("Progress", "ProgressText", "Detail", "CurrentStep");
    }

    public async void Run()
    {
      // Guards against a second run while one is in progress.
      if (phase == "running")
        return;
      foreach (StepVm s in Steps)
      {
        s.State = "pending";
        s.CountText = null;
      }
      current = 0;
      failCode = null;
      cts = new CancellationTokenSource();
      clock.Restart();
      SetPhase("running");
      Advance(1, -1);

      IndexOptions opt = new IndexOptions { Force = force, Progress = new TimedProgress(clock, OnProgress), Cancel = cts.Token };
      // the Oodle DLL chosen by hand
      string pick = main.S.Settings.Data.Str("oodlePick");
      if (pick != null && File.Exists(pick))
        opt.OodleDll = pick;
      Session ses = main.S;
      try
      {
        GameIndex result = await Task.Run(delegate { bool fresh; return IndexBuilder.OpenOrBuild(game, ses.Roots, ses.Settings, opt, out fresh); });
        // Re-posts the continuation, so progress reports already queued on the UI thread run
        // before the final step states are written.
        await Task.Yield();
        ses.Index = result;
        ses.Game = game;
        ses.Settings.Data.Remove("oodlePick");
        ses.Settings.Data["lastCache"] = result.Dir;
        ses.Save();
        double now = clock.Elapsed.TotalSeconds;
        // Advance(8) closes steps 1 to 7; step 8 is then finished by hand because no later step
        // closes it.
        Advance(8, now);
        Steps[7].Seconds = now - stepStart;
        Steps[7].State = "done";
        total = now;
        detailKey = null;
        records = result.Records.Count;
        // A record counts as named if it has either name.
        named = 0;
        foreach (Record r in result.Records)
          if (r.NameUk != null || r.NameEn != null)
            named++;
        // Steps[3] is step 4 and Steps[1] is step 2, since the list is 0-based.
        JObject c = result.Meta.Obj("counts");
        if (c != null)
          Steps[3].SetCount("ui.index.count.records", c.Long("records", 0));
        Steps[1].SetCount("ui.index.count.paks", game.Paks.Count);
        Tiles.Clear();
        SearchResult counts = result.KindCounts(false, Loc.I.Lang);
        foreach (string k in GameIndex.Kinds)
          Tiles.Add(new TileVm { Kind = k, Count = counts.GroupCount(k) });
        cacheDir = result.Dir;
        // Measured off the UI thread. DirSize returns whatever it summed before any error.
        cacheBytes = await Task.Run(delegate { return DirSize(result.Dir); });
        SetPhase("done");
        main.SetStatus("ui.status.indexed");
      }
      catch (OperationCanceledException)
      {
        MarkFailed();
        SetPhase("cancelled");
      }
      catch (Exception ex)
      {
        MarkFailed();
        // Any exception that is not a ZmsException is reported as E00.
        failCode = (ex as ZmsException)?.Code ?? "E00";
        SetPhase("failed");
        // Only failures show the error; cancellation just sets its phase.
        main.ShowError(ex);
      }
    }

    /// <summary>
    /// Only the step that was running turns failed; steps already done keep their state.
    /// </summary>
    void MarkFailed()
    {
      foreach (StepVm s in Steps)
        if (s.State == "running")
          s.State = "failed";
    }

    static long DirSize(string dir)
    {
      long sum = 0;
      try
      {
        string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
          sum += new FileInfo(files[i]).Length;
      }
      catch (Exception)
      {
      }
      return sum;
    }

    /// <summary>
    /// All displayed texts come from Loc, so every property on this model, its steps and its tiles
    /// is raised again.
    /// </summary>
    public void Relocalize()
    {
      RaiseAll();
      foreach (StepVm s in Steps)
        s.RaiseAll();
      foreach (TileVm t in Tiles)
        t.RaiseAll();
    }
  }
}
