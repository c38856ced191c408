using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The stats consent modal.</summary>
    public sealed class StatsConsentVm : Bindable, IFocusFirst
    {
        private readonly MainVm main;
        private bool showSample;
        public StatsConsentVm(MainVm m)
        {
            main = m;
            // Both flags are read once here and never raised again. A store change while the
            // dialog is open does not switch the wording.
            IsUpdate = m.Stats.NeedsUpdate;
            // A decided user is being asked again: show what would still be
            // sent and remembered.
            Again = !IsUpdate && m.Stats.Store.Consent == "yes" && !m.Stats.Mismatch;
        }

        public bool Again { get; private set; }

        /// <summary>True when the question repeated because the message changed.
        /// A new message cannot count as yes until the person reads it again.</summary>
        public bool IsUpdate { get; private set; }

        /// <summary>True when only the two real choices are offered.</summary>
        public bool IsAsk => !IsUpdate;

        /// <summary>True on a first ask, neither repeated nor updated.</summary>
        public bool PlainPrivacy => !Again && !IsUpdate;

        /// <summary>True when asking again or after the message changed.</summary>
        public bool StrongPrivacy => Again || IsUpdate;

        /// <summary>Set once a choice is made: the answer has been decided even if
        /// saving it failed, so a later close must not be read as No.</summary>
        public bool Answered { get; private set; }

        public string FocusId => "StatsConsentBody";
        public string Title => Loc.Get(IsUpdate ? "stats.ask.update.title" : Again ? "stats.ask.again.title" : "stats.ask.title");
        public string CloseTip => Loc.Get(IsUpdate ? "ui.act.close" : "stats.ask.close");
        public bool ShowSample
        {
            get => showSample;
            // Set returns true only on a real change. SampleLabel and Sample both depend on
            // showSample, so they are raised with it.
            set { if (Set(ref showSample, value)) RaiseMany(nameof(SampleLabel), nameof(Sample)); }
        }
        public string SampleLabel => Loc.Get(showSample ? "stats.ask.what.hide" : "stats.ask.what");

        /// <summary>The exact JSON a beat can carry, to anyone who asks. The id
        /// is replaced by a placeholder pattern.</summary>
        public string SampleJson
        {
            get
            {
                var beat = main.Stats.Next();
                // Serialized with the mask in place of the real id, so the shown sample never
                // carries it.
                beat.Id = "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx";
                return beat.Json();
            }
        }
        public string Sample => StatsText.Pretty(SampleJson);

        /// <summary>
        /// The button is disabled on an update, and Answer checks again, so a direct call cannot
        /// turn a changed message into a yes.
        /// </summary>
        public ICommand YesCmd => new Cmd(() => Answer(true), () => !IsUpdate);
        public ICommand NoCmd => new Cmd(() => Answer(false));
        public ICommand CloseCmd => new Cmd(() => main.Dialog = null);
        public ICommand SampleCmd => new Cmd(() => ShowSample = !ShowSample);
        public ICommand PrivacyCmd => new Cmd(() => main.OpenPrivacy());

        private void Answer(bool yes)
        {
            // No changed message can count as yes: a button press while untranslated
            // text is showing must not turn that consent on.
            if (Answered || yes && IsUpdate)
                return;
            // Marked answered before anything is written or the dialog is cleared, so if clearing
            // the dialog leads to Closed, Closed returns at once and does not record a No over
            // this choice.
            Answered = true;
            // Closing the dialog after a failed write is right: nothing is left
            // to try now, and the answer is only reported when it was saved.
            var wrote = yes ? main.Stats.Yes() : true;
            if (!yes)
                main.Stats.No();
            main.Dialog = null;
            if (wrote)
                main.StatsAnswered(yes);
        }

        /// <summary>Closing the window without a choice: treated as No, unless
        /// the message changed, in which case it is only marked as seen.</summary>
        public void Closed()
        {
            if (Answered)
                return;
            Answered = true;
            if (IsUpdate)
            {
                // Closing a changed message only moves it out of the way: the
                // standing answer applies to the new text once it is read.
                main.Stats.UpdateSeen();
                return;
            }
            main.Stats.No();
            main.StatsAnswered(false);
        }
    }

    /// <summary>One field of the beat, with its note.</summary>
    public sealed class StatsFieldVm
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// The note and its brackets appear only when the note is non-empty.
        /// </summary>
        public string Automation => Label + ": " + Value + (string.IsNullOrEmpty(Note) ? "" : " (" + Note + ")");
    }

    /// <summary>The "what is kept / what was sent" window. Reads the store it
    /// reports, so it always shows what is true now.</summary>
    public sealed class StatsSentVm : Bindable, IFocusFirst
    {
        private readonly MainVm main;
        public StatsSentVm(MainVm m) { main = m; }

        public string FocusId => "StatsSentClose";
        private Stats.StatsClient C { get => main.Stats; }

        public bool HasId => C.Store.Id != null;
        public bool NoId => !HasId;
        /// <summary>Exactly what is sent now — one object, so the JSON and the
        /// notes below it can never disagree about a field.</summary>
        public Stats.StatsBeat NextBeat => StatsText.Preview(C);
        public string NextJson => NextBeat.Json();
        public string NextShown => StatsText.Pretty(NextJson);
        public string NextWhen
        {
            get
            {
                if (!C.On)
                    return Loc.Get("stats.sent.next.off");
                if (C.InFlight)
                    return Loc.Get("stats.sent.next.now");
                if (C.Due.HasValue)
                    return Loc.F("stats.sent.next.at", StatsText.Local(C.Due));
                return "";
            }
        }
        public ObservableCollection<StatsFieldVm> Fields
        {
            get
            {
                // All rows read from this one beat, so the table cannot mix two previews.
                var b = NextBeat;
                return new ObservableCollection<StatsFieldVm>
                {
                    new StatsFieldVm { Label = Loc.Get("stats.f.id"), Value = b.Id, Note = Loc.Get("stats.f.id.d") },
                    new StatsFieldVm { Label = Loc.Get("stats.f.app"), Value = b.App },
                    // "none" gets its own note instead of the general one.
                    new StatsFieldVm { Label = Loc.Get("stats.f.game"), Value = b.Game, Note = b.Game == "none" ? Loc.Get("stats.f.game.none") : Loc.Get("stats.f.game.d") },
                    new StatsFieldVm { Label = Loc.Get("stats.f.lang"), Value = b.Lang },
                    new StatsFieldVm { Label = Loc.Get("stats.f.win"), Value = b.Win },
                    new StatsFieldVm { Label = Loc.Get("stats.f.ev"), Value = "build: " + b.Build + ", install: " + b.Install,
                        Note = Loc.F("stats.f.ev.d", b.Build, b.Install) },
                };
            }
        }

        public bool HasLast => C.Store.LastPayload != null;
        public bool NoLast => !HasLast;
        /// <summary>
        /// A recorded deletion takes precedence over the plain "nothing sent" text.
        /// </summary>
        public string NoLastText => C.Store.DeletedUtc != null
            ? Loc.F("stats.lastok.deleted", StatsText.Date(C.Store.DeletedUtc)) + "."
            : Loc.Get("stats.sent.last.none");

        /// <summary>The last stored payload, word for word.</summary>
        public string LastJson => C.Store.LastPayload ?? "";
        public string LastShown => StatsText.Pretty(LastJson);
        public string LastWhen => HasLast ? StatsText.Date(C.Store.LastAtUtc) + " · " + StatsText.Result(C.Store.LastKind, C.Store.LastStatus) : "";

        /// <summary>"Keep N last attempts here" — the same wording the settings
        /// box uses next to the same number, from the same place.</summary>
        public string KeptLine => SettingsVm.Kept(C);

        /// <summary>The one place these go.</summary>
        public string Where => Loc.F("stats.sent.where", (Shown.Public || C.Transport == null ? "https://stats.example" : C.Transport.Where) + "/api/beat");
        private string copied;
        public string Copied { get => copied; set => Set(ref copied, value); }
        /// <summary>
        /// Copies the compact JSON, not the pretty form. The message reflects whether the copy
        /// succeeded.
        /// </summary>
        public ICommand CopyCmd => new Cmd(() => Copied = Loc.Get(StatsText.Copy(NextJson) ? "ui.err.copied" : "ui.err.copyfailed"));
        public ICommand PrivacyCmd => new Cmd(() => main.OpenPrivacy());
        public ICommand CloseCmd => new Cmd(() => main.Dialog = null);

        /// <summary>
        /// Every property is computed from the store when read, so raising all of them is enough to
        /// show the current state.
        /// </summary>
        public void Refresh() => RaiseAll();
    }

    /// <summary>The one confirmation behind "Forget my statistics". Nothing is
    /// deleted until the person presses the button in here; the states after
    /// that say exactly what was and wasn't removed.</summary>
    public sealed class StatsForgetVm : Bindable, IFocusFirst
    {
        private readonly MainVm main;
        private int deleted;
        private string failText;
        private string copied;
        private readonly string id;

        public StatsForgetVm(MainVm m)
        {
            main = m;
            // Uses the current id, then a pending forget id, then empty. It is captured once, so
            // every later phase shows the same id even if the store changes underneath.
            id = m.Stats.Store.Id ?? m.Stats.Store.ForgetPending ?? "";
        }

        /// <summary>
        /// During confirm, focus starts on Cancel, not on the delete button.
        /// </summary>
        public string FocusId => Phase == "confirm" ? "StatsForgetCancel" : "StatsForgetClose";
        private string phase = "confirm";
        /// <summary>
        /// Every Is* flag, Title, FocusId and CanClose derive from the phase, so one change raises
        /// them all.
        /// </summary>
        public string Phase { get => phase; private set { if (Set(ref phase, value)) RaiseAll(); } }

        public string Id => id;

        public bool IsConfirm => Phase == "confirm";
        public bool IsWorking => Phase == "working";
        public bool IsDone => Phase == "done";
        public bool IsFailed => Phase == "failed";
        public bool IsRefused => Phase == "refused";
        public bool IsOver => IsDone || IsFailed || IsRefused;
        public bool CanClose => !IsWorking;
        public bool ShowCopy => IsFailed || IsRefused;
        public string Title => Loc.Get(IsDone ? "stats.forget.done.title" : IsFailed ? "stats.forget.fail.title" : IsRefused ? "stats.forget.refused.title" : "stats.forget.title");
        public string ConfirmText => Loc.F("stats.forget.confirm", id);
        /// <summary>
        /// Splits the template around "{0}" so the id can be shown as its own run. "Delete {0} now"
        /// gives "Delete " here and " now" below. With no placeholder, the whole text comes before
        /// and nothing after.
        /// </summary>
        public string ConfirmBefore { get { var s = Loc.Get("stats.forget.confirm"); var i = s.IndexOf("{0}", StringComparison.Ordinal); return i < 0 ? s : s.Substring(0, i); } }
        /// <summary>
        /// Skips the three characters of "{0}" itself.
        /// </summary>
        public string ConfirmAfter { get { var s = Loc.Get("stats.forget.confirm"); var i = s.IndexOf("{0}", StringComparison.Ordinal); return i < 0 ? "" : s.Substring(i + 3); } }
        public string DoneText => Loc.F("stats.forget.done", Fmt.Count(deleted));
        public string FailText => failText ?? Loc.Get("stats.forget.fail");
        public string FailSub => Loc.F("stats.forget.fail.sub", id);
        public string RefusedText => Loc.F("stats.forget.refused", id);
        public int Deleted => deleted;
        public string Copied { get => copied; set => Set(ref copied, value); }

        public ICommand CopyIdCmd => new Cmd(() => Copied = Loc.Get(StatsText.Copy(id) ? "ui.err.copied" : "ui.err.copyfailed"));
        public ICommand PrivacyCmd => new Cmd(() => main.OpenPrivacy());

        public ICommand YesCmd => new Cmd(() =>
        {
            // Moving to working first makes YesCmd (IsConfirm) and CloseCmd (CanClose) false, so a
            // second press or a close cannot happen while the request is out.
            Phase = "working";
            main.Stats.Forget(ans =>
            {
                // The checks run in this order: Ok first, then refusal, and anything else is a
                // failure. A null answer also counts as a failure, and FailText receives that
                // null.
                if (ans != null && ans.Kind == Stats.StatsKind.Ok)
                {
                    // Stored before the phase changes, because the Phase setter raises every
                    // property and DoneText reads this count during that raise.
                    deleted = ans.Deleted;
                    Phase = "done";
                }
                // The server refused the request — a different outcome from
                // a failure.
                else if (ans != null && ans.Refusal)
                {
                    Phase = "refused";
                }
                else
                {
                    // Set before the phase for the same reason: FailText is re-read when the phase
                    // raises everything.
                    failText = StatsText.FailText(ans);
                    Phase = "failed";
                }
                // Runs after every outcome, including a failure, so other views re-read the store
                // whatever happened.
                main.StatsChanged();
            });
        }, () => IsConfirm);
        public ICommand CloseCmd => new Cmd(() => main.Dialog = null, () => CanClose);
    }

    /// <summary>A table busy on something possibly slow: says what, keeps the
    /// workspace closed until it is done. A network fetch passes a cancel, so
    /// the person can get back to the menu while the transfer finishes on its
    /// own; a local step passes none, because there is nothing to switch to.</summary>
    public sealed class TableBusyVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        private readonly Action cancel;
        private string key;
        public TableBusyVm(MainVm m, string key, string what, Action cancel)
        {
            main = m;
            this.key = key;
            this.what = what;
            this.cancel = cancel;
        }

        /// <summary>The cancel button only exists on a fetch, so Escape may close
        /// the window only then; focus otherwise stays where it was, as required.</summary>
        public string FocusId => cancel != null ? "TableBusyCancel" : null;

        public string Text => Loc.Get(key);

        /// <summary>What is being opened, named separately from the step: "Still
        /// working on Party Pro.mfo" is steadier to re-read than a new sentence
        /// that strings the same name in mid-way. Empty for a template.</summary>
        private readonly string what;
        public string What => what;
        public bool HasWhat => !string.IsNullOrEmpty(what);

        /// <summary>A fetch can be given up on from here — the work already done
        /// under the lock is kept; only the finishing step is not taken.</summary>
        public bool CanCancel => cancel != null;

        /// <summary>The thread doing the work only reports, and the window
        /// belongs to the UI thread, so the step is taken there — same shape as
        /// <see cref="SetupVm.Apply"/>.</summary>
        public void Step(string k)
        {
            // The key is changed and raised on the UI thread. Without a current Application, the
            // step is dropped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => { key = k; Raise(nameof(Text)); }));
        }

        /// <summary>
        /// Cannot execute on a local step, which passes no cancel.
        /// </summary>
        public ICommand CancelCmd => new Cmd(() => cancel?.Invoke(), () => cancel != null);

        public void Relocalize() => RaiseAll();
    }

    /// <summary>The shared parts of the table pages: one place that turns a
    /// file error into a message, a number into its text and a record into its name.</summary>
    public static class TableSheets
    {
        /// <summary>Where the manager lists the MFO/MRFO files it will take, under
        /// the same folder the rest of the workspace uses.</summary>
        public static string TablesDir(DataRoots roots)
        {
            return Path.Combine(roots.Workspace, "Tables");
        }

        public static string FileError(TableFileException e)
        {
            switch (e.Code)
            {
                case "toobig":
                    // A null argument becomes empty, so formatting never receives null.
                    return Loc.F("timp.err.toobig", e.Arg ?? "");
                case "format":
                    return Loc.Get("timp.err.format");
                case "encoding":
                    return Loc.Get("timp.err.encoding");
                case "onecol":
                    return Loc.Get("timp.err.onecol");
                case "locked":
                    return Loc.Get("exp.locked");
                case "busy":
                    return Loc.Get("timp.err.busy");
                case "notable":
                    return Loc.Get("timp.err.notable");
                case "newer":
                    return Loc.Get("timp.err.newer");
                default:
                    // Unknown codes still show, with the raw code in a generic read message.
                    return Loc.F("timp.err.read", e.Code);
            }
        }

        /// <summary>How a number is shown back in an edit box — the same culture
        /// the codec reads it with, so what is typed and what must round-trip agree.</summary>
        public static string Num(double? v, TableCell c)
        {
            // Uses the current UI language, so the shown text matches what the codec parses back.
            return TableReport.Value(v, c, Loc.I.Lang);
        }

        /// <summary>Which record is meant, by its name — and, when another record
        /// carries the same name, which one. Several records legitimately share a
        /// name (the per-platform siblings of an item), and a menu naming two rows
        /// identically makes the target a guess; adding where the record is filed
        /// (Zone/Base, or a base-game record) answers which record was picked.
        /// Falls back to the plain name when the index cannot tell, so nothing is
        /// hidden and nothing guesses.</summary>
        public static string RecordName(GameIndex gi, Record r)
        {
            var name = Labels.Display(r);
            if (gi == null)
                return name;
            string where = null;
            // Any exception from the index lookups is swallowed, and the layer tag is used
            // instead. If that tag is null too, the plain name is returned.
            try
            {
                var baseRec = gi.SameNameAncestor(r, "en");
                where = Labels.Role(gi, r, baseRec);
            }
            catch (Exception) { where = null; }
            if (where == null)
                where = Labels.LayerTag(r.Layer);
            // Gives "name (where)" only when something is known.
            return where != null ? name + " (" + where + ")" : name;
        }
    }

    /// <summary>One row of a sheet, for any of the three mods. A warning watch
    /// row leaves Body empty; a value change is a field's readable label and
    /// its value; an error spans the row. Chip is the word the codec gave.</summary>
    public sealed class SheetLineVm : Bindable
    {
        public string Name { get; set; }
        public string Body { get; set; }
        public string Chip { get; set; }
        /// <summary>
        /// Rows without a tone use neutral.
        /// </summary>
        public string ChipTone { get; set; } = "neutral";
        public string Note { get; set; }
        /// <summary>Which record, when the row is about a record: "Zone" or
        /// "Base".</summary>
        public string Where { get; set; }
        public bool IsHeader { get; set; }
        public bool IsError { get; set; }
        public bool IsSub { get; set; }
        public bool Mine { get; set; }
        public string Group { get; set; }
        /// <summary>What the sheet's find box matches against: the row's own text.</summary>
        public string Search { get; set; }
        /// <summary>Declared weight: a heading is larger than its rows.</summary>
        public double Size { get; set; }
        /// <summary>Document position, so a data template that reuses containers
        /// can still put the rows back in the order the file has them.</summary>
        public int Order { get; set; }
        public ObservableCollection<ChoiceVm> Choices { get; set; }

        public bool HasChip => !string.IsNullOrEmpty(Chip);
        public bool HasNote => !string.IsNullOrEmpty(Note);
        public bool HasWhere => !string.IsNullOrEmpty(Where);
        public bool HasChoices => Choices != null && Choices.Count > 0;
        /// <summary>True on any row that is not a heading.</summary>
        public bool IsLine => !IsHeader;
        /// <summary>
        /// Null parts leave out their separators as well. An empty string still adds its separator.
        /// </summary>
        public string Automation => (Where != null ? Where + " · " : "")
                                    + Name + (Body != null ? ": " + Body : "")
                                    + (Chip != null ? " " + Chip : "")
                                    + (Note != null ? " · " + Note : "");
    }

    /// <summary>One editable column of the bulk add dialog: the step a person
    /// types is that column's, and its name is that column's — never anyone
    /// else's, so a silent skip in the middle of a row cannot leave a hole that
    /// lines up a new variant against the wrong predecessor.</summary>
    public sealed class StepColumnVm : Bindable
    {
        private string step;
        private readonly Action changed;
        public StepColumnVm(int col, string label, string step, Action changed)
        {
            Col = col;
            Label = label;
            // The initial value is stored directly, so construction does not call changed.
            this.step = step;
            this.changed = changed;
        }
        public int Col { get; private set; }
        public string Label { get; private set; }
        public string Step
        {
            get => step;
            // Null is stored as empty. changed fires only when the text actually differs, so
            // setting the same step again does nothing.
            set { if (Set(ref step, value ?? "")) changed?.Invoke(); }
        }
        public string Automation => Loc.F("bulk.step.col", Label);
    }
}
