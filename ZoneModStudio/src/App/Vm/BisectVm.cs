/*
 * Runs a step-by-step hunt for the project changes behind a game problem by switching sets of them
 * off, one round per game start. The run's state, log and install helpers live on MainVm; this
 * view model keeps only the start options, a busy flag and the off-list expander, and derives
 * every page flag, text and button from the state's Phase, Round and Finished. Start commits
 * pending edits, can make a history checkpoint, builds the state through Bisect.Start and has main
 * put the first round's set in place. Each answer records whether a game start was seen after that
 * set was installed (or, on round 0, after the mod was removed). It then saves and sets up the
 * next round.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    // the bisect wizard, one page at a time; copy and buttons follow the state
    public sealed class BisectVm : Bindable, IRelocalize, IFocusFirst
    {
        /// <summary>
        /// Shared owner of the run: State, BisectLog and BisectRemovedUtc are read through it on
        /// every get, so nothing about the run is cached here.
        /// </summary>
        private readonly MainVm main;
        private bool offOpen;
        private bool busy;       // starting or install is running, buttons wait
        private string note = "";
        /// <summary>
        /// Start option that also changes the estimate, so its setter re-raises Intro.
        /// </summary>
        private bool roundZero = true;
        /// <summary>
        /// Start option: when set, Start makes a history checkpoint whose id is passed to
        /// Bisect.Start.
        /// </summary>
        private bool makePoint = true;

        public BisectVm(MainVm m)
        {
            main = m;
            // reopened while a run is in place: read where it stands right away
            if (m.Bisect != null) m.BisectRefreshLog();
        }

        public ICommand RecheckCmd
        { get { return new Cmd(delegate { main.BisectRefreshLog(); RaiseAll(); }, null); } }

        // where the keyboard starts: the note on the start page, or Close once a run is in place
        public string FocusId
        {
            get { return (State == null ? "BisectNote" : "BisectClose"); }
        }

        private Project P { get { return main.S.Project; } }

        public BisectState State { get { return main.Bisect; } }

        // page choice
        public bool IsStart { get { return State == null; } }
        /// <summary>
        /// Any unfinished run shows the round page, including the round0 and rest0 phases.
        /// </summary>
        public bool IsRound { get { return State != null && !State.Finished; } }
        public bool IsFound { get { return State != null && State.Phase == "found"; } }
        public bool IsNotInMod { get { return State != null && State.Phase == "notinmod"; } }
        /// <summary>
        /// Three end phases share one end page; EndText picks the wording.
        /// </summary>
        public bool IsSeveral
        {
            get
            {
                return State != null &&
                    (State.Phase == "several" || State.Phase == "done" || State.Phase == "combo");
            }
        }
        // another hunt may follow the one that ended
        public bool CanContinue
        { get { return Bisect.CanContinue(State); } }
        /// <summary>
        /// Split per page so the found page and the end page each bind their own continue button.
        /// </summary>
        public bool CanContinueFound
        { get { return IsFound && CanContinue; } }
        public bool CanContinueEnd
        { get { return IsSeveral && CanContinue; } }

        // every page has a short title
        public string Title
        {
            get
            {
                string name = (P == null ? "" : MainVm.ProjectTitle(P));
                // The start page quotes the project name, or an empty name when no project is
                // open.
                if (State == null)
                    return Loc.F("bisect.title.start", Labels.Quoted(name));
                if (IsFound)
                    return Loc.Get("bisect.title.found");
                // A finished run that is not on the found phase gets the generic end title.
                if (State.Finished) return Loc.Get("bisect.title.end");
                // The total is current round plus rounds left minus one: round 2 with 3 rounds
                // left reads as round 2 of 4.
                return Loc.F("bisect.title.round", State.Round,
                    State.Round + State.RoundsLeft - 1);
            }
        }
        // opener text: changes and estimate
        public string Intro
        {
            get
            {
                // Units are groups of change keys; cs counts every change across groups.
                var gs = (P == null ? new List<List<string>>() : Bisect.Units(P));
                int cs = gs.Sum(x => x.Count);
                // When every group holds one change the counts match and a plain count is shown; 5
                // changes in 3 groups use the grouped wording instead.
                string what = cs == gs.Count ? Fmt.Changes(cs)
                    : Loc.F("bisect.grouped", Fmt.Changes(cs), Fmt.CountOf(gs.Count, "bisect.forms.group"));
                return Loc.F("bisect.intro", what, Bisect.EstimateStarts(gs.Count, roundZero));
            }
        }

        /// <summary>
        /// Recomputed through Bisect.Units on each read, so it follows edits without any refresh.
        /// </summary>
        private int Units { get { return (P == null ? 0 : Bisect.Units(P).Count); } }

        public string Note
        { get { return note; } set { Set(ref note, value ?? ""); } }

        public bool RoundZero
        {
            get { return roundZero; }
            set { if (Set(ref roundZero, value)) Raise("Intro"); }
        }

        public bool MakePoint
        { get { return makePoint; } set { Set(ref makePoint, value); } }

        /// <summary>
        /// Needs an open, writable project with at least one unit, and no answer in progress.
        /// </summary>
        public bool CanStart
        { get { return P != null && !P.ReadOnly && Units >= 1 && !busy; } }

        /// <summary>
        /// Null unless an open project has no units, so the tip only explains why Start is
        /// disabled.
        /// </summary>
        public string StartTip
        { get { return (P == null || Units != 0 ? null : Loc.Get("bisect.nochanges")); } }

        public ICommand StartCmd
        { get { return new Cmd(Start, delegate { return CanStart; }); } }

        private async void Start()
        {
            // Pending edits must commit first; if that fails the run is not started.
            if (!main.CommitPending() || P == null) return;
            string pt = null;
            // The checkpoint needs both the option and an editor history; otherwise pt stays null
            // and the log shows "-".
            if (makePoint && main.Editor != null && main.Editor.History != null)
            {
                var hp = main.Editor.History.Make("bisect-start", Loc.Get("bisect.point"), null,
                    PointNameVm.GameOf(main));
                pt = (hp == null ? null : hp.Id);
                main.HistoryChanged();   // the new timeline point catches up with the record
            }
            var s = Bisect.Start(P, roundZero, pt, note.Trim());
            Log.Info("bisect started: " + s.Units.Count + " unit(s), round 0 " +
                (roundZero ? "on" : "off") + ", checkpoint " + (pt == null ? "-" : pt));
            // Assigned before configuring, so State and the page flags already describe the new
            // run.
            main.Bisect = s;
            await main.BisectConfigure(this);   // the start round's own set right away
            RaiseAll();
        }

        // top line shows the progress of the hunt
        public string SuspectsLine
        {
            get
            {
                // Suspect units are expanded to their change keys via KeysOf, so both counts are
                // in changes, not units.
                return (State == null ? null
                    : Loc.F("bisect.suspects", Fmt.Changes(KeysOf(State.Suspects).Count), Fmt.Changes(State.OffKeys().Count)));
            }
        }

        public bool RoundZeroNow { get { return State != null && State.Phase == "round0"; } }
        public bool OnSearchNow { get { return State != null && State.OnSearch; } }
        public bool Rest0Now { get { return State != null && State.Phase == "rest0"; } }

        public string KeepOffText
        {
            get { return (State == null ? Loc.Get("bisect.keepoff")
                : Loc.Get(Bisect.CulpritKeys(State).Count > 1 ? "bisect.keepoff.many" : "bisect.keepoff")); }
        }

        // the keys of every unit among these indexes
        private List<string> KeysOf(IEnumerable<int> units)
        {
            var keys = new List<string>();
            // Reads State without a null check, so callers need a run in place; out-of-range
            // indexes are skipped.
            foreach (int i in units)
                if (i >= 0 && i < State.Units.Count) keys.AddRange(State.Units[i]);
            return keys;
        }

        private JObject ModEntry
        { get { return (P == null ? null : InstalledMods.Mod(main, P.ModName)); } }

        // Install/Remove state of this round's set on disk
        public StatusKind InstallKind
        {
            get
            {
                // Round 0 has the mod removed, so it is done once a removal time is recorded;
                // other rounds need an install of the current content.
                if (RoundZeroNow) return (main.BisectRemovedUtc == null ? StatusKind.NotYet : StatusKind.Yes);
                return (InstalledThisRound ? StatusKind.Yes : StatusKind.NotYet);
            }
        }

        // installed now with this project's current content
        private bool InstalledThisRound
        {
            get
            {
                var m = ModEntry;
                // Comparing editsHash with the project's current hash makes an install made before
                // the content changed count as not installed.
                return (m != null && m.Str("state") == "installed" &&
                    m.Str("editsHash") == (P == null ? null : P.EditsHash()));
            }
        }

        public string InstallLine
        {
            get
            {
                if (State == null) return null;
                // Round 0 reports the removal moment in local time, or that removal has not
                // happened.
                if (RoundZeroNow)
                    return (main.BisectRemovedUtc == null ? Loc.Get("bisect.notremoved")
                        : Loc.F("bisect.removed", Fmt.Time(main.BisectRemovedUtc.Value.ToLocalTime())));
                var m = ModEntry;
                var when = (m == null ? null : MainVm.ParseUtc(m.Str("installedUtc")));
                // The installed line needs both a matching install and a parseable install time;
                // anything else reads as not installed.
                return (InstalledThisRound && when != null
                    ? Loc.F("bisect.installed", Fmt.Time(when.Value.ToLocalTime()), Fmt.Changes(State.OffKeys().Count))
                    : Loc.Get("bisect.notinstalled"));
            }
        }

        public bool NeedsInstall { get { return IsRound && InstallKind != StatusKind.Idle; } }

        public ICommand InstallCmd
        {
            get
            {
                // Lets the user put this round's set in place again on demand.
                return new Cmd(async delegate { await main.BisectConfigure(this); },
                    delegate { return NeedsInstall && !busy; });
            }
        }

        // UTC instant the mod set was put in place, on round 0 the removal moment
        private System.DateTime? RoundUtc
        {
            get
            {
                // Null when no matching install exists, which turns off the start evidence below.
                if (RoundZeroNow) return main.BisectRemovedUtc;
                var m = ModEntry;
                return (InstalledThisRound && m != null ? MainVm.ParseUtc(m.Str("installedUtc")) : null);
            }
        }

        // game starts seen after that moment: watcher fact in this session, or the log's own start stamp
        public bool StartedAfter
        {
            get
            {
                var after = RoundUtc;
                // No moment means nothing to compare against, so no start counts.
                if (after == null) return false;
                // A start seen by this session's watcher is checked first; the log's session start
                // stamp must be strictly later than the moment to count.
                if (main.SeenAfter(after)) return true;
                var r = main.BisectLog;
                return (r != null && r.SessionStartUtc != null && r.SessionStartUtc.Value > after.Value);
            }
        }

        // evidence the game ran under this set; yellow until proven
        public StatusKind StartedKind
        { get { return (StartedAfter ? StatusKind.Yes : StatusKind.Caution); } }

        public string StartedLine
        { get { return Loc.Get(StartedAfter ? "bisect.started" : "bisect.notstarted"); } }

        /// <summary>
        /// The start-evidence row stays hidden until the round's set has a known moment.
        /// </summary>
        public bool ShowStarted { get { return IsRound && RoundUtc != null; } }

        public ICommand StaysCmd
        { get { return new Cmd(async delegate { await Answer("stays"); }, delegate { return IsRound && !busy; }); } }
        public ICommand GoneCmd
        { get { return new Cmd(async delegate { await Answer("gone"); }, delegate { return IsRound && !busy; }); } }

        // not actually seen in action: ask again with the same set
        public ICommand AgainCmd
        {
            get { return new Cmd(async delegate { await Answer("again"); },
                delegate { return IsRound && !busy; }); }
        }

        private async Task Answer(string a)
        {
            // busy disables every round button while the answer and the next configuration run;
            // finally clears it even if one of them throws.
            busy = true;
            try
            {
                // Captured before Bisect.Answer, which moves the phase on; RoundUtc and
                // StartedAfter read afterwards would describe the next round.
                var after = RoundUtc;
                bool starts = StartedAfter;
                // The moment goes out as a UTC text in invariant culture, so the saved record does
                // not depend on the user's locale.
                Bisect.Answer(State, a, (after == null ? null :
                    after.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)), starts);
                Log.Info("bisect round " + State.Round + ": " + a + (starts ? "" : " (no game start seen after this round)") + " -> " + State.Phase);
                // Saved before configuring, so the answer is kept even if putting the next set in
                // place fails.
                main.BisectSave();
                // another round gets its installed set; again keeps the just-worked one
                if (!State.Finished && a != "again") await main.BisectConfigure(this);
            }
            finally { busy = false; }
            // Reached only on normal completion; an exception skips the refresh.
            RaiseAll();
            ZoneModStudio.App.Ui.Cmd.Requery();
        }

        public System.Collections.Generic.List<string> OffNames
        {
            get
            {
                var names = new System.Collections.Generic.List<string>();
                if (State == null) return names;
                // Each off key is shown by the display name main gives it.
                foreach (var key in State.OffKeys()) names.Add(main.BisectName(key));
                return names;
            }
        }

        public bool OffOpen
        { get { return offOpen; } set { Set(ref offOpen, value); } }

        public string OffHeader
        { get { return Loc.F("bisect.offlist", OffNames.Count); } }

        // one unit's label: several member changes of the same record become "Record: A + B"
        private string UnitText(System.Collections.Generic.List<string> keys)
        {
            // An ordered list rather than a dictionary keeps records in first-seen order; keys for
            // record R with parts A and B plus a partless key of record Q give "R: A + B; Q".
            var order = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,
                System.Collections.Generic.List<string>>>();
            foreach (string key in keys)
            {
                string record, part;
                main.BisectNameParts(key, out record, out part);
                int at = order.FindIndex(delegate(System.Collections.Generic.KeyValuePair<string,
                    System.Collections.Generic.List<string>> p) { return p.Key == record; });
                if (at < 0)
                {
                    order.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>(
                        record, new System.Collections.Generic.List<string>()));
                    at = order.Count - 1;
                }
                // Duplicate parts are dropped, and a key with no part only adds its record.
                if (part != null && !order[at].Value.Contains(part)) order[at].Value.Add(part);
            }
            return string.Join("; ", order.Select(delegate(System.Collections.Generic.KeyValuePair<string,
                System.Collections.Generic.List<string>> p)
            { return (p.Value.Count == 0 ? p.Key : p.Key + ": " + string.Join(" + ", p.Value.ToArray())); }).ToArray());
        }

        public string CulpritText
        {
            get
            {
                if (State == null) return null;
                var cs = State.Culprits();
                // Null rather than empty when no culprit is known, so the bound text stays blank.
                if (cs.Count == 0) return null;
                return string.Join("; ", cs.Select(delegate(int u) { return UnitText(State.Units[u]); }).ToArray());
            }
        }

        public string FoundLine
        {
            get
            {
                // Plural template when more than one change key is a culprit; the start count
                // fills the second slot.
                return Loc.F(State != null && Bisect.CulpritKeys(State).Count > 1 ? "bisect.found.lines" : "bisect.found.line",
                    CulpritText, State == null ? 0 : State.Starts);
            }
        }

        public string FoundSub
        {
            get
            {
                if (State == null) return null;
                bool many = Bisect.CulpritKeys(State).Count > 1;
                // Four templates: whether it was found alone, crossed with one or many change
                // keys; a dirty run appends a note.
                return Loc.F(State.FoundAlone ? (many ? "bisect.found.alone.many" : "bisect.found.alone") : (many ? "bisect.found.subs" : "bisect.found.sub"),
                    State.Starts) +
                    (State.Dirty ? " " + Loc.Get("bisect.dirty") : "");
            }
        }

        // a unit of several changes can be searched inside; a lone change cannot
        public bool CanSearchInside
        {
            get
            {
                // Culprit is bounds-checked against Units before indexing.
                return IsFound && State.Culprit >= 0 && State.Culprit < State.Units.Count &&
                    State.Units[State.Culprit].Count > 1;
            }
        }

        public string InsideText
        {
            get
            {
                return (CanSearchInside
                    ? Loc.F("bisect.inside", Fmt.Grouped(State.Units[State.Culprit].Count)) : null);
            }
        }

        public ICommand InsideCmd
        {
            get
            {
                return new Cmd(async delegate
                {
                    // Save comes before configuring, so the narrowed hunt is kept even if
                    // configuring fails.
                    Bisect.SearchInside(State);
                    main.BisectSave();
                    await main.BisectConfigure(this);   // the first part's own set right away
                    RaiseAll();
                }, delegate { return CanSearchInside && !busy; });
            }
        }

        // continue the hunt with the rest
        public ICommand ContinueCmd
        {
            get
            {
                return new Cmd(async delegate
                {
                    // Continuing may finish the run immediately, so configuring is skipped then.
                    Bisect.ContinueWithRest(State);
                    main.BisectSave();
                    // the run may end right away; the end page then shows
                    if (!State.Finished) await main.BisectConfigure(this);
                    RaiseAll();
                }, delegate { return CanContinue && !busy; });
            }
        }

        public string EndText
        {
            get
            {
                if (IsNotInMod) return Loc.Get("bisect.notinmod");
                if (State != null && State.Phase == "done") return Loc.Get("bisect.done");
                if (State != null && State.Phase == "combo") return Loc.Get("bisect.combo");
                // Phase "several" and any other end phase fall through to this text.
                return Loc.Get("bisect.several");
            }
        }

        public ICommand KeepOffCmd
        { get { return new Cmd(delegate { main.BisectFinish(true); }, delegate { return IsFound && !busy; }); } }
        public ICommand RestoreCmd
        { get { return new Cmd(delegate { main.BisectFinish(false); }, delegate { return State != null && !busy; }); } }
        public ICommand StopCmd
        { get { return new Cmd(delegate { main.BisectFinish(false); }, delegate { return State != null && !busy; }); } }
        public ICommand CloseCmd
        { get { return new Cmd(delegate { main.Dialog = null; }, null); } }

        public void Relocalize() { RaiseAll(); }
    }
}
