/*
 * Turns installed-mod status records and loose paks into rows for the mods list. ModRowVm holds a
 * ModStatus plus install and last-game-run facts, which its owner fills in as public fields. Each
 * property then works out its text, tone or flag from those fields every time it is read, and
 * nothing is cached. Several flags feed each other: NotLoaded feeds State, Tone, IsWarn and
 * HasWhy, and IsOk, IsBad and IsWarn pick the Tone. OtherRowVm does the same for paks in the mods
 * folder that this program did not install, and it adds open and show commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One installed mod of this program, shaped for the mods list.</summary>
    public sealed class ModRowVm : Bindable
    {
        public ModStatus St;
        public string InstalledUtc;
        public bool CanRollback;
        public string BuildPath;
        public string ProjectPath;
        public bool Unapplied;
        public string Title;
        public Project Proj;
        public bool Technical;
        public bool Stale;
        public bool SeenInGame;
        public string LastStatus;
        public DateTime? LastStartUtc;
        public DateTime? LastEndUtc;
        public bool LastCrashed;
        /// <summary>
        /// A trial counts as undecided once St.TrialAsked reaches this number. For example,
        /// TrialAsked 3 makes TrialUndecided true, while 2 leaves it false.
        /// </summary>
        public const int TrialUndecidedAfter = 3;

        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
        public readonly ObservableCollection<CheckLineVm> Checks = new ObservableCollection<CheckLineVm>();
        public readonly ObservableCollection<OwnLineVm> OwnLines = new ObservableCollection<OwnLineVm>();

        public string Name { get { return St.ModName; } }
        public string Summary { get; set; }
        public bool OldBuild { get; set; }

        public ObservableCollection<OwnLineVm> OwnLineList { get { return OwnLines; } }
        public bool HasOwnLines { get { return OwnLines.Count > 0; } }

        public string OwnCountText
        {
            get
            {
                // A project gives its own counts. Without one, only clone and world lines are
                // counted: if there are worlds but no clones, the world text is shown, otherwise
                // the clone count (0 clones and 0 worlds still gives the clone text with 0).
                if (Proj != null) return OwnCounts.Line(Proj, Loc.I.Lang);
                int clones = OwnLines.Count(l => l.Kind == "clone");
                int worlds = OwnLines.Count(l => l.Kind == "world");
                if (clones == 0 && worlds > 0) return Loc.F("world.mods.count", worlds);
                return Loc.F("own.mods.line.count", clones);
            }
        }

        /// <summary>
        /// An empty or null Title falls back to the mod name.
        /// </summary>
        public string TitleText { get { return string.IsNullOrEmpty(Title) ? St.ModName : Title; } }
        public string FileTip { get { return St.PakFile; } }
        public string FileLine { get { return Technical ? St.PakFile : null; } }
        public bool HasSummary { get { return !string.IsNullOrEmpty(Summary); } }

        public ObservableCollection<CheckLineVm> CheckList { get { return Checks; } }
        /// <summary>
        /// A binned mod hides its checks even when the list has entries.
        /// </summary>
        public bool HasChecks { get { return Checks.Count > 0 && St.State != "binned"; } }

        public string Tone
        {
            get
            {
                // The order sets priority. A changed mod that is also unapplied reads as bad and
                // not as caution, because IsBad is tested before IsWarn.
                if (IsOk) return "good";
                if (IsBad) return "bad";
                if (IsWarn) return "caution";
                return "none";
            }
        }

        public bool Hollow { get { return St.State == "binned" || St.State == "missing"; } }

        private static bool IsMain(ActionVm c)
        {
            // A remove action counts as main even when it is not primary, so it stays out of the
            // overflow menu. The prefix match is ordinal.
            return c.IsPrimary || c.Id.StartsWith("ModRemove:", StringComparison.Ordinal);
        }

        public ObservableCollection<ActionVm> MainActions
        {
            get
            {
                // Each read builds a new collection, so a copy already bound does not see later
                // changes to Actions until the property is read again.
                ObservableCollection<ActionVm> o = new ObservableCollection<ActionVm>();
                foreach (ActionVm c in Actions) if (IsMain(c)) o.Add(c);
                return o;
            }
        }

        public ObservableCollection<ActionVm> MenuActions
        {
            get
            {
                ObservableCollection<ActionVm> o = new ObservableCollection<ActionVm>();
                foreach (ActionVm c in Actions) if (!IsMain(c)) o.Add(c);
                return o;
            }
        }

        /// <summary>
        /// This builds the whole menu list just to count it.
        /// </summary>
        public bool HasMenu { get { return MenuActions.Count > 0; } }
        public string MenuName { get { return Loc.Get("ui.act.more") + ": " + TitleText; } }

        public string PatchLine { get; set; }
        public StatusKind PatchKind { get; set; }
        public bool HasPatchLine { get { return PatchLine != null; } }

        public string CheckedLine { get; set; }
        public string CheckedTone { get; set; }
        public ICommand StartCheckCmd { get; set; }
        public bool HasChecked { get { return CheckedLine != null; } }
        public bool CanStartCheck { get { return StartCheckCmd != null && St.State != "binned"; } }

        public ICommand DecideCmd { get; set; }
        public ICommand WhyCmd { get; set; }

        /// <summary>
        /// True only for an installed, applied mod whose last game run reported "notmounted".
        /// </summary>
        public bool NotLoaded { get { return St.State == "installed" && !Unapplied && LastStatus == "notmounted"; } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the explanation is offered for "notmounted", or for
        /// "elsewhere" on an installed, applied mod.
        /// </summary>
        public bool HasWhy { get { return WhyCmd != null && (NotLoaded || St.State == "installed" && !Unapplied && LastStatus == "elsewhere"); } }

        public string State
        {
            get
            {
                // Priority runs: not loaded, then stub (unless missing or changed), then installed
                // but not yet seen in game, then unapplied, then the key "state." plus the state,
                // for example "newer" gives "state.newer".
                if (NotLoaded) return Loc.Get("state.notloaded");
                if (IsStub && St.State != "missing" && St.State != "changed") return Loc.Get("stub.state");
                if (!Unapplied && St.State == "installed" && !SeenInGame) return Loc.Get("state.installed.wait");
                return Loc.Get(Unapplied ? "state.unapplied" : "state." + St.State);
            }
        }

        /// <summary>What the last game run said about the mod, or when it was installed.</summary>
        public string StateNote
        {
            get
            {
                // Only installed, applied mods whose install time parses get a note. Last-run text
                // needs both a status and a start time, and a crash overrides the status. A status
                // outside the four known ones falls through to the install-time or in-game note.
                if (St.State != "installed" || Unapplied) return null;
                DateTime? at = MainVm.ParseUtc(InstalledUtc);
                if (!at.HasValue) return null;
                if (LastStatus != null && LastStartUtc.HasValue)
                {
                    string span = MainVm.Span(LastStartUtc, LastEndUtc);
                    if (LastCrashed) return Loc.F("ui.state.last.crash", span);
                    switch (LastStatus)
                    {
                        case "mounted":
                        case "notmounted":
                        case "elsewhere":
                        case "unknown":
                            return Loc.F("ui.state.last." + LastStatus, span);
                    }
                }
                if (!SeenInGame) return Loc.F("ui.state.installedat", Fmt.When(at.Value.ToLocalTime()));
                return Loc.Get("ui.state.ingame.note");
            }
        }

        public string StateNoteTone
        {
            get
            {
                // Caution for not loaded or crashed; info for the two uncertain statuses; good
                // otherwise, including when there is no last run.
                if (NotLoaded || HasCrash) return "caution";
                if (LastStatus == "elsewhere" || LastStatus == "unknown") return "info";
                return "good";
            }
        }

        public ICommand CrashCmd { get; set; }
        /// <summary>
        /// These are the same conditions under which StateNote shows the crash text, so the crash
        /// help appears only alongside that note.
        /// </summary>
        public bool HasCrash { get { return LastCrashed && LastStatus != null && LastStartUtc.HasValue && St.State == "installed" && !Unapplied; } }
        public bool HasCrashHelp { get { return HasCrash && CrashCmd != null; } }
        /// <summary>
        /// A trial can be decided once a game run has reported, or once it has been asked about
        /// often enough to count as undecided.
        /// </summary>
        public bool CanDecide { get { return IsTrial && (LastStatus != null || TrialUndecided); } }
        public bool HasStateNote { get { return StateNote != null; } }

        public bool IsTrial { get { return St.Trial && St.State != "binned"; } }
        public bool IsStub { get { return St.Stub && St.State != "binned"; } }
        public bool TrialUndecided { get { return IsTrial && St.TrialAsked >= TrialUndecidedAfter; } }

        public string TrialNote
        {
            get
            {
                if (!IsTrial) return null;
                return TrialUndecided ? Loc.F("trial.undecided", Fmt.Count(St.TrialAsked)) : Loc.Get("trial.note");
            }
        }

        public bool IsOk { get { return St.State == "installed" && !Unapplied && !NotLoaded; } }

        public bool IsWarn
        {
            get
            {
                // Precedence again: being a stub mutes only newer, otherbuild and unapplied.
                // Missing and not loaded warn even for stubs.
                return !IsStub && (St.State == "newer" || St.State == "otherbuild" || Unapplied)
                    || St.State == "missing" || NotLoaded;
            }
        }

        public bool IsBad { get { return St.State == "changed"; } }
        public bool IsMuted { get { return St.State == "binned"; } }

        public string Info
        {
            get
            {
                // Parts are the version if any, the size, the local install time if it formats to
                // non-empty text, and the backup count if above zero, joined by a middle dot.
                List<string> parts = new List<string>();
                if (!string.IsNullOrEmpty(St.ModVersion)) parts.Add(Loc.Get("ui.mods.version") + " " + St.ModVersion);
                parts.Add(Fmt.Bytes(St.Bytes));
                string when = Fmt.LocalTime(InstalledUtc);
                if (when.Length > 0) parts.Add(when);
                if (St.Backups > 0) parts.Add(Loc.F("ui.mods.backupcount", St.Backups));
                return string.Join(" · ", parts.ToArray());
            }
        }

        public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
    }

    /// <summary>One pak in the mods folder that this program did not install.</summary>
    public sealed class OtherRowVm : Bindable
    {
        public string Name;
        public long Bytes;
        public DateTime When;
        public string NoteRaw;
        public int PakVersion;
        public bool Technical;
        public bool LooksLikeStudio;
        public string Path;
        public List<string> Exts = new List<string>();
        /// <summary>
        /// -1 means the file count is not known, so Info falls back to the raw note.
        /// </summary>
        public int PakFiles = -1;

        public ICommand ShowCmd { get; set; }
        public ICommand OpenCmd { get; set; }

        /// <summary>
        /// A note starting with "unreadable" marks a pak that could not be read; it blocks opening
        /// and replaces the file count in Info.
        /// </summary>
        private bool Unreadable { get { return NoteRaw != null && NoteRaw.StartsWith("unreadable", StringComparison.Ordinal); } }

        public bool CanOpen
        {
            get
            {
                // Opening needs a command, a path ending in .pak (case-insensitive) and a readable
                // pak.
                return OpenCmd != null && Path != null && Path.EndsWith(".pak", StringComparison.OrdinalIgnoreCase) && !Unreadable;
            }
        }

        public string OpenName { get { return Loc.Get("imp.act.openasnew") + ": " + Name; } }
        public string Title { get { return Name + "  (" + string.Join(" ", Exts.ToArray()) + ")"; } }

        public string Info
        {
            get
            {
                // The date uses a fixed invariant pattern whatever the UI language. The pak
                // version appears only in technical mode, and the raw note only in technical mode
                // when there is no file count.
                string s = Fmt.Bytes(Bytes) + " · " + When.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                if (Unreadable) s += " · " + Loc.Get("ui.mods.unreadable");
                else if (PakFiles >= 0) s += " · " + Loc.F("ui.mods.other.files", Fmt.CountOf(PakFiles, "ui.forms.file")) + (Technical ? " · pak v" + PakVersion.ToString() : "");
                else if (NoteRaw != null && Technical) s += " · " + NoteRaw;
                if (LooksLikeStudio) s += " · " + Loc.Get("ui.mods.looksstudio");
                return s;
            }
        }
    }
}
