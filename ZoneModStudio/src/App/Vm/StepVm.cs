namespace ZoneModStudio.App.Vm;

using Ui;

/// <summary>One numbered step of the build, ticking off as it goes.</summary>
public sealed class StepVm : Bindable
{
    private string state = "pending";
    private double seconds;

    public int N;
    public long Count;
    public string CountKey;   // re-read on language change
    private string countText;

    public string Label => Loc.Get("ui.index.step" + N);

    public string State
    {
        get { return state; }
        // Time depends on the state, because seconds appear only once done.
        set { if (Set(ref state, value)) RaiseMany(nameof(IsPending), nameof(IsRunning), nameof(IsDone), nameof(IsFailed), nameof(Time)); }
    }

    public bool IsPending => state == "pending";
    public bool IsRunning => state == "running";
    public bool IsDone => state == "done";
    public bool IsFailed => state == "failed";

    public double Seconds
    {
        get { return seconds; }
        // Raised on every set, even with an unchanged value.
        set { seconds = value; Raise(nameof(Time)); }
    }

    public string CountText
    {
        // A key outranks plain text and is formatted afresh on each read.
        get { return CountKey != null ? Loc.F(CountKey, Fmt.Count(Count)) : countText; }
        // Plain text drops the key, so this count is no longer re-translated.
        set { countText = value; CountKey = null; Raise(nameof(Time)); }
    }

    /// <summary>A count as a composed key plus its number — re-worded and re-translated on every draw, so a
    /// language change reaches a finished step too, not only the ones still running.</summary>
    public void SetCount(string key, long n)
    {
        CountKey = key;
        Count = n;
        Raise(nameof(Time));
    }

    public string Time
    {
        get
        {
            var c = CountText;
            // When done: "count · time", or the time alone without a count. Otherwise the count
            // text, which may be null.
            return state == "done" ? (c == null ? "" : c + " · ") + Fmt.Seconds(seconds) : c;
        }
    }
}
