using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm;

/// <summary>What a game report holds: the parsed log report and an explanation for each conflicting file. Decoders open
/// at most once across all of the report's files.</summary>
public sealed class GameReportData
{
    public GameConflictReport Report;
    public readonly List<ConflictExplanation> Explained = new();
    public DateTime? LatestStartUtc;
    public JObject Game;

    /// <summary>Reads the report from the log folder and explains each conflicting file against the mods. Decoders open
    /// here, at most once, and only when a row needs them.</summary>
    public static GameReportData Load(string logDir, string modsDir, JObject game, Func<DecoderSet> decoders)
    {
        var d = new GameReportData { Game = game };
        d.Report = GameConflicts.Read(logDir);
        d.LatestStartUtc = GameLog.LatestStartUtc(logDir);
        // Any state other than "ok" returns with Explained empty and no decoders opened.
        if (d.Report.State != "ok") return d;
        DecoderSet dec = null;
        // Opens the decoders on the first call only and hands the same set to every later row;
        // with no factory each call yields null.
        Func<DecoderSet> shared = () => dec ?? (decoders != null ? dec = decoders() : null);
        try
        {
            foreach (GameConflictRow r in d.Report.Rows)
                d.Explained.Add(GameConflicts.Explain(r, m =>
                    GameConflicts.SideOf(modsDir, m, game, r.Scope, shared)));
        }
        finally
        {
            // Disposed here, before the log is read, and only if some row opened them; an
            // exception from Explain still releases them.
            dec?.Dispose();
        }
        // Only when a file is missing: read the game log to tell what kind of missing it is
        if (d.Explained.Exists(x => x.Verdict == "missing"))
        {
            LogCheckResult logResult = null;
            try
            {
                logResult = LogCheck.ReadFile(Path.Combine(logDir, "Stalker2.log"), new List<LogWatch>(), null);
            }
            catch (Exception ex)
            {
                // A log that fails to read is only logged, and the missing rows are then
                // classified with a null log result.
                Log.Warn("game conflict report: log not read: " + ex.Message);
            }
            // A log result whose state isn't "ok" is passed as null, the same as one that failed
            // to read.
            foreach (ConflictExplanation x in d.Explained)
                if (x.Verdict == "missing")
                    x.MissingKind = GameConflicts.MissingKind(d.Report,
                        logResult != null && logResult.State == "ok" ? logResult : null, x.Missing);
        }
        Log.Info(d.Report.Summary() + "; " + string.Join("; ",
            d.Explained.Select(x => x.Row.ShortFile + " " + x.Verdict +
                (x.MissingKind != null ? "/" + x.MissingKind : "") + " shared " + x.Shared.Count +
                " differing " + x.Differing.Count)));
        return d;
    }
}

/// <summary>One row of the game report's table.</summary>
public sealed class GameConflictRowVm : Ui.Bindable
{
    public string Title { get; set; }
    public string Mods { get; set; }
    public string Last { get; set; }
    public string Verdict { get; set; }
    public string Example { get; set; }
    public string Tone { get; set; }

    /// <summary>The conflicting file's text for the row.</summary>
    public string FileText { get; set; }
    public bool HasExample => !string.IsNullOrEmpty(Example);
    public bool HasFile => !string.IsNullOrEmpty(FileText);

    /// <summary>The line a screen reader speaks for the row.</summary>
    public string Automation => Title + ". " + Last + " " + Verdict;
}
