/*
 * Two bindable row models for a mod list. OtherRowVm describes a plain file by its name, size,
 * time, extensions and an optional note, and it can offer to open that file as a new project.
 * ModRowVm wraps a ModStatus together with flags that the caller sets, such as Unapplied,
 * SeenInGame and Technical. It turns them into state wording, tone flags, an info line, and two
 * action lists split from one collection. Nearly every getter is computed from the public fields
 * each time it is read, and most of ModRowVm reads St, so St must be set before binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    public sealed class OtherRowVm : Bindable
    {
        public string Name;
        public long Bytes;
        public DateTime When;
        public List<string> Exts = new List<string>();
        public string NoteRaw;
        public bool LooksLikeStudio;
        public string Path;
        public ICommand ShowCmd { get; set; }
        public ICommand OpenCmd { get; set; }
        public bool CanOpen
        {
            get
            {
                // Opening needs a command, a path ending in ".pak" in any letter case, and a note
                // that is null or does not begin with "unreadable". For example, "x.PAK" with a
                // null note can be opened, but the same file with the note "unreadable: header"
                // cannot.
                return OpenCmd != null && Path != null
                    && Path.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)
                    && (NoteRaw == null || !NoteRaw.StartsWith("unreadable", StringComparison.Ordinal));
            }
        }
        public string OpenName { get { return Loc.Get("imp.act.openasnew") + ": " + Name; } }
        /// <summary>
        /// Extensions are joined with single spaces, so a file named "a" with extensions pak and
        /// sig gives "a  (pak sig)". An empty list gives "a  ()".
        /// </summary>
        public string Title { get { return Name + "  (" + string.Join(" ", Exts.ToArray()) + ")"; } }
        public string Info
        {
            get
            {
                // The invariant culture keeps the day.month.year layout the same in every locale.
                // A note beginning with "unreadable" is replaced by localized text, and any other
                // note is shown raw.
                string s = Fmt.Bytes(Bytes) + " · " + When.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                if (NoteRaw != null) s += " · " + (NoteRaw.StartsWith("unreadable", StringComparison.Ordinal) ? Loc.Get("ui.mods.unreadable") : NoteRaw);
                if (LooksLikeStudio) s += " · " + Loc.Get("ui.mods.looksstudio");
                return s;
            }
        }
    }

    public sealed class ModRowVm : Bindable
    {
        public ModStatus St;
        public string InstalledUtc;
        public bool CanRollback;
        public string BuildPath;
        public string ProjectPath;
        public bool Unapplied;
        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
        public string Title;
        public Project Proj;
        public bool Technical;       // shows the pak file name
        public bool SeenInGame;      // the game launched since the last install

        public string Name { get { return St.ModName; } }
        public string Summary { get; set; }
        /// <summary>
        /// A null or empty Title falls back to the mod name.
        /// </summary>
        public string TitleText { get { return !string.IsNullOrEmpty(Title) ? Title : St.ModName; } }
        public string FileTip { get { return St.PakFile; } }
        public string FileLine { get { return Technical ? St.PakFile : null; } }
        public bool HasSummary { get { return !string.IsNullOrEmpty(Summary); } }

        // Checks live on the row so state updates keep CheckBoxes bound
        public readonly ObservableCollection<CheckLineVm> Checks = new ObservableCollection<CheckLineVm>();
        public ObservableCollection<CheckLineVm> CheckList { get { return Checks; } }
        /// <summary>
        /// Checks stay hidden for binned mods even when the collection has lines in it.
        /// </summary>
        public bool HasChecks { get { return Checks.Count > 0 && St.State != "binned"; } }

        // State is a four-word vocabulary everywhere on screen: good when the patch is in, caution when it is not there or waits, bad when the game changed.
        public string Tone { get { return IsOk ? "good" : IsBad ? "bad" : IsWarn ? "caution" : "none"; } }

        // Missing and binned mods stay as a trace: hollow dot.
        public bool Hollow { get { return St.State == "binned" || St.State == "missing"; } }
        // what is offered right here, on the mod's own page
        public ObservableCollection<ActionVm> MainActions
        {
            get
            {
                ObservableCollection<ActionVm> res = new ObservableCollection<ActionVm>();
                // Each read builds a new collection, so actions added later to Actions appear only
                // when the property is read again.
                foreach (ActionVm a in Actions)
                    if (a.IsPrimary || a.Id.StartsWith("ModRemove:", StringComparison.Ordinal)) res.Add(a);
                return res;
            }
        }
        public ObservableCollection<ActionVm> MenuActions
        {
            get
            {
                ObservableCollection<ActionVm> res = new ObservableCollection<ActionVm>();
                // This filter is the exact complement of MainActions, so every action lands in
                // exactly one of the two lists.
                foreach (ActionVm a in Actions)
                    if (!a.IsPrimary && !a.Id.StartsWith("ModRemove:", StringComparison.Ordinal)) res.Add(a);
                return res;
            }
        }
        /// <summary>
        /// This builds the whole menu list only to count it.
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

        // installed ≠ in use: the game needs a start to read the files, so the wording asks for the launch until the game has run
        public string State
        {
            get
            {
                // An applied, installed mod that the game has not run yet gets the wait text.
                // Otherwise Unapplied wins over St.State, and any other state maps to the key
                // "state." plus the state, for example "state.missing".
                if (!Unapplied && St.State == "installed" && !SeenInGame) return Loc.Get("state.installed.wait");
                return Loc.Get(Unapplied ? "state.unapplied" : "state." + St.State);
            }
        }
        public string StateNote
        {
            get
            {
                if (St.State != "installed" || Unapplied) return null;
                // No note is shown when the install time is missing or cannot be parsed. Once the
                // game has run, the note drops the time.
                DateTime? at = MainVm.ParseUtc(InstalledUtc);
                if (!at.HasValue) return null;
                return SeenInGame
                    ? Loc.Get("ui.state.ingame.note")
                    : Loc.F("ui.state.installedat", Fmt.When(at.Value.ToLocalTime()));
            }
        }
        public bool HasStateNote { get { return StateNote != null; } }
        /// <summary>
        /// IsOk excludes Unapplied, and IsWarn includes it, so an installed but unapplied mod gets
        /// the tone caution rather than good.
        /// </summary>
        public bool IsOk { get { return St.State == "installed" && !Unapplied; } }
        public bool IsWarn { get { return St.State == "newer" || St.State == "otherbuild" || St.State == "missing" || Unapplied; } }
        public bool IsBad { get { return St.State == "changed"; } }
        public bool IsMuted { get { return St.State == "binned"; } }

        // version · size · installed on · backups
        public string Info
        {
            get
            {
                List<string> p = new List<string>();
                if (!string.IsNullOrEmpty(St.ModVersion)) p.Add(Loc.Get("ui.mods.version") + " " + St.ModVersion);
                p.Add(Fmt.Bytes(St.Bytes));
                // An empty local time string is skipped, as are an empty version and a backup
                // count of zero. With version "1.2", no install time and 2 backups, the line is
                // the version text, then the size, then the backup text.
                string inst = Fmt.LocalTime(InstalledUtc);
                if (inst.Length > 0) p.Add(inst);
                if (St.Backups > 0) p.Add(Loc.F("ui.mods.backupcount", (object)St.Backups));
                return string.Join(" · ", p.ToArray());
            }
        }

        /// <summary>
        /// This returns the same Actions collection, not a filtered copy.
        /// </summary>
        public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
    }
}
