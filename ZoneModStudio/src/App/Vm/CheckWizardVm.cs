/*
 * Runs the four-step check a modder goes through after installing a mod. Load reads the installed
 * record, the manifest beside the build and the other installed mods, and has CheckRows build a
 * plan. It then restores the saved step and the manual start confirmation from a checks store,
 * keyed by project id or mod name. BuildRows, BuildPrep and Diagnose turn the plan into the bound
 * collections, and answers, step changes and log reads each write to the store and save at once.
 * The instance listens to MainVm for game-start changes until Detach, which the paths leaving the
 * page call before they navigate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    // The post install check. A modder who installed a mod needs to know what to look for, must
    // not confirm a start that never loaded the mod, and after an answer sees what to change and
    // what to look at in the game next, step by step with the log check between. The findings
    // are computed in ZoneModStudio.Core.Check; this class decides which of them to show and
    // answers them. Answers live in checks.json and stand across sessions.
    public sealed class CheckWizardVm : Bindable, IRelocalize
    {
        public readonly MainVm Main;
        public readonly string ModName;
        /// <summary>
        /// Installed-mod record for ModName; null when no such mod is listed, and then the page
        /// holds only an empty plan.
        /// </summary>
        private JObject mod;
        private Project project;
        public CheckPlan Plan { get; private set; }
        private ChecksStore store;
        /// <summary>
        /// Key into checks.json: the record's project id when it has one, otherwise its mod name.
        /// </summary>
        private string storeId;

        public readonly ObservableCollection<NoteVm> PrepNotes = new ObservableCollection<NoteVm>();
        public readonly ObservableCollection<CheckSectionVm> Sections = new ObservableCollection<CheckSectionVm>();
        public readonly ObservableCollection<CheckRowVm> Hard = new ObservableCollection<CheckRowVm>();
        public readonly ObservableCollection<DiagLineVm> Diagnosis = new ObservableCollection<DiagLineVm>();
        /// <summary>
        /// A view model for every plan row, hard ones included, whether or not it is shown.
        /// </summary>
        private readonly List<CheckRowVm> all = new List<CheckRowVm>();
        /// <summary>
        /// False shows only the first six ordinary rows; ShowAllCmd sets it and AgainCmd resets it.
        /// </summary>
        private bool showAll;
        private bool hardOpen;
        /// <summary>
        /// Persisted as startConfirmed = "manual" in the store.
        /// </summary>
        private bool manualStart;

        public CheckWizardVm(MainVm main, string modName)
        {
            Main = main; ModName = modName;
            Load();
            // The start state refreshes on game writes while this page is open, and a seen
            // start takes the manual confirmation away.
            main.PropertyChanged += OnMain;
        }

        private void OnMain(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // An empty property name means every property changed, so it is handled like the named
            // ones.
            if (e.PropertyName == "GameRunning" || e.PropertyName == "GameSeenAfterInstall"
                || e.PropertyName == "InstalledStateText" || string.IsNullOrEmpty(e.PropertyName))
                RaiseMany("StartLine", "StartSeen", "StartTone", "ShowManual", "StartBefore");
        }

        /// <summary>
        /// Without this, MainVm keeps a reference to this page through the handler and keeps
        /// raising into it.
        /// </summary>
        public void Detach() { Main.PropertyChanged -= OnMain; }

        private void Load()
        {
            mod = InstalledMods.Mod(Main, ModName);
            // True both when the record is missing and when it exists in another state; GoneText
            // tells the two apart.
            gone = mod == null || mod.Str("state") != "installed";
            // With no record there is nothing to check: an empty plan keeps the bound properties
            // readable, and store stays null, so answers and steps are not persisted.
            if (mod == null) { Plan = new CheckPlan { ModName = ModName }; RaiseAll(); return; }
            project = InstalledMods.ProjectOf(Main, mod);
            JObject manifestRaw = null;
            // The manifest is optional; a missing or unreadable one leaves manifestRaw null and
            // the plan is built without it.
            var next = Session.ManifestNextTo(mod.Str("buildPath"));
            if (next != null) try { manifestRaw = Json.ReadFile(next); } catch (Exception) { }
            // Every other mod in the installed state, compared by name without regard to case,
            // goes to the plan builder.
            var others = InstalledMods.Mods(Main)
                .Where(m => !string.Equals(m.Str("modName"), ModName, StringComparison.OrdinalIgnoreCase)
                    && m.Str("state") == "installed").ToList();
            Plan = CheckRows.Build(Main.S.Index, mod, manifestRaw, project, others, Loc.I.Lang);
            storeId = mod.Str("projectId") ?? mod.Str("modName");
            store = ChecksStore.Load(Main.S.Roots.DataRoot);
            var saved = store.Begin(storeId, Plan);
            store.Apply(storeId, Plan);
            // Clamped to 1..4 and written to the field rather than the Step property, so loading
            // neither writes the store nor reads the log; a saved 7 becomes 4, a saved 0 becomes
            // 1.
            step = (int)Math.Max(1, Math.Min(4, saved.Long("step", 1)));
            manualStart = saved.Str("startConfirmed") == "manual";
            SaveStore();
            Log.Info("check wizard: " + ModName + ", " + Plan.Rows.Count + " row(s) from " + Plan.Leaves
                + " leaf(s)" + (Plan.UsedBuildJson ? " (build.json matched)" : " (registry only)") + ", step " + step);
            // Rows first, then the notes, then the diagnosis, which reads StartConfirmed and the
            // rows' answers.
            BuildRows();
            BuildPrep();
            Diagnose();
        }

        private void SaveStore()
        {
            // A failed save is logged and the in-memory state kept, so the page carries on.
            if (store == null) return;
            try { store.Save(); }
            catch (Exception e) { Log.Warn("checks.json not saved: " + e.Message); }
        }

        private void BuildRows()
        {
            // Rebuilds from scratch, so it can run again after ShowAllCmd, AgainCmd or a language
            // change.
            all.Clear(); Sections.Clear(); Hard.Clear();
            var shown = Plan.FirstShown(6);
            foreach (var r in Plan.Rows)
            {
                var vm = new CheckRowVm(this, r);
                all.Add(vm);
                // Hard rows always go to the separate Hard list and never into a section, whatever
                // showAll says.
                if (r.Hard) { Hard.Add(vm); continue; }
                if (!showAll && !shown.Contains(r)) continue;
                // Rows are grouped by VisibleWhen; sections appear in the order their first row
                // comes in Plan.Rows.
                var section = Sections.FirstOrDefault(x => x.Key == r.VisibleWhen);
                if (section == null) { section = new CheckSectionVm { Key = r.VisibleWhen }; Sections.Add(section); }
                section.Rows.Add(vm);
            }
            RaiseMany("ShowAllText", "CanShowAll", "HardHeader", "HasHard", "Counts", "SectionList", "HardList");
        }

        private void BuildPrep()
        {
            // Notes are added in a fixed order: cautions first, then the two info notes, then the
            // experimental note.
            PrepNotes.Clear();
            if (Plan.ProjectChanged)
                PrepNotes.Add(new NoteVm { Kind = "caution", TextKey = "check.prep.changed", Args = new object[] { Plan.ProjectPending } });
            // Warns when the mod's recorded build key differs from the current index; with no
            // index or no recorded key nothing is said.
            if (mod != null && Main.S.Index != null && mod.Str("buildKey") != null
                && mod.Str("buildKey") != Main.S.Index.BuildKey)
                PrepNotes.Add(new NoteVm { Kind = "caution", TextKey = "check.prep.otherbuild" });
            // A failure in the cheats check or the conflict scan is logged and skips only this
            // block; the trainer and save notes below are still added.
            try
            {
                // Say so when the cheats settings file would actually load alongside the mod.
                if (mod != null && project != null
                    && CheckLines.ZoneCheatsMatters(project, Main.S.InstallRoot))
                    PrepNotes.Add(new NoteVm { Kind = "caution", TextKey = "ui.installed.zonecheats" });
                // Names of other mods set against this one by a foreign record or folder conflict,
                // without duplicates; a conflict with no ModA counts as this mod's.
                var against = new List<string>();
                foreach (var c in Main.S.MakeInstaller().Conflicts())
                    if (c.Foreign && string.Equals(c.ModA ?? ModName, ModName, StringComparison.OrdinalIgnoreCase)
                        && !against.Contains(c.ModB)
                        && (c.Kind == "record" || c.Kind == "folder")) against.Add(c.ModB);
                // At most three are named, each by its file name without extension.
                foreach (var other in against.Take(3))
                    PrepNotes.Add(new NoteVm { Kind = "caution", TextKey = "check.prep.foreign", Args = new object[] { Labels.Quoted(Path.GetFileNameWithoutExtension(other)) } });
            }
            catch (Exception e) { Log.Warn("check wizard conflicts: " + e.Message); }
            PrepNotes.Add(new NoteVm { Kind = "info", TextKey = "check.prep.trainer" });
            PrepNotes.Add(new NoteVm { Kind = "info", TextKey = "check.prep.save" });
            // Tag families of the tagged rows, each once.
            var fams = Plan.Rows.Where(r => r.Tagged).SelectMany(r => r.TagFamilies).Distinct().ToList();
            // The argument is a delegate, so the family names are built from Gates and Loc.I.Lang
            // when it is called, not now; an unknown family shows its raw key.
            if (fams.Count > 0)
                PrepNotes.Add(new NoteVm { Kind = "flask", TextKey = "check.prep.experimental",
                    Args = new object[] { new Func<string>(() => string.Join(", ", fams.Select(f => Gates.Family(f) == null ? f : MidSentence(Gates.Family(f).Label(Loc.I.Lang))).ToArray())) } });
        }

        // A sentence reads "build a mod of ZoneScript", so a label like "ZoneScript" that begins
        // with a capital folds to lower case, but only when its second letter is lower case: the
        // acronym "UI" stays as it is, since folded it becomes "uI" and shouts the opposite
        // mistake. Language independent, from the data's own spelling.
        public static string MidSentence(string label)
        {
            // Null, empty and one-letter labels come back unchanged; "ZoneScript" becomes
            // "zoneScript".
            if (string.IsNullOrEmpty(label) || label.Length < 2 || !char.IsUpper(label[0]) || !char.IsLower(label[1])) return label;
            return char.ToLower(label[0], Loc.Culture) + label.Substring(1);
        }

        private bool gone;
        public bool IsGone { get { return gone; } }
        public string GoneText
        {
            get
            {
                // A record that exists but is not installed gets a different message from one that
                // is missing.
                if (mod != null) return Loc.Get("check.notinstalled");
                return Loc.Get("check.gone");
            }
        }
        public ObservableCollection<NoteVm> PrepList { get { return PrepNotes; } }
        public ObservableCollection<CheckSectionVm> SectionList { get { return Sections; } }
        public ObservableCollection<CheckRowVm> HardList { get { return Hard; } }
        public ObservableCollection<DiagLineVm> DiagnosisList { get { return Diagnosis; } }

        public string Title { get { return InstalledMods.TitleOf(Main, mod) ?? ModName; } }
        public string Kicker
        {
            // Parts are joined with " · "; the version part is left out when the plan has none.
            get { return Loc.Get("check.kicker") + " · " + Title + (Plan.ModVersion != null ? " · " + Plan.ModVersion : ""); }
        }

        // ------- the four screens, and the order between them ---------------------------------
        private int step = 1;
        public int Step
        {
            get { return step; }
            set
            {
                // Clamped so no caller leaves 1..4; Set reports whether the value changed, and
                // nothing below runs when the step is the same.
                value = Math.Max(1, Math.Min(4, value));
                if (Set(ref step, value, "Step"))
                {
                    if (store != null) store.Set(storeId, "step", value);
                    SaveStore();
                    Log.Info("check wizard: step " + value + " for " + ModName);
                    // Entering the summary recomputes the diagnosis from the answers given so far;
                    // answering alone does not.
                    if (value == 4) Diagnose();
                    // The log is read automatically only the first time step 2 is reached; LogCmd
                    // reads it again on request.
                    if (value == 2 && log == null) ReadLog();   // the additional check is part of the path
                    RaiseMany("IsStep1", "IsStep2", "IsStep3", "IsStep4", "Tone1", "Tone2", "Tone3", "Tone4", "NextLabel", "CanBack", "StepTitle");
                    // Makes commands re-evaluate their can-execute tests, so Next and Back follow
                    // the new step.
                    Cmd.Requery();
                }
            }
        }
        public bool IsStep1 { get { return step == 1; } }
        public bool IsStep2 { get { return step == 2; } }
        public bool IsStep3 { get { return step == 3; } }
        public bool IsStep4 { get { return step == 4; } }
        // The steps read as a sequence: a mark if you have been there, the emphasised one if you
        // are, and plain if you have not.
        private string Tone(int n) { return n < step ? "done" : (n == step ? "current" : "next"); }
        /// <summary>
        /// With step 3, Tone1 and Tone2 are "done", Tone3 "current" and Tone4 "next".
        /// </summary>
        public string Tone1 { get { return Tone(1); } }
        public string Tone2 { get { return Tone(2); } }
        public string Tone3 { get { return Tone(3); } }
        public string Tone4 { get { return Tone(4); } }
        /// <summary>
        /// Key built from the step number, check.step1.title through check.step4.title.
        /// </summary>
        public string StepTitle { get { return Loc.Get("check.step" + step + ".title"); } }
        public string InstalledLine
        {
            get
            {
                if (mod == null) return null;
                // A missing or unparsable install time prints as "?"; the count shown is the
                // plan's leaves.
                var inst = MainVm.ParseUtc(mod.Str("installedUtc"));
                return Loc.F("check.prep.installed", inst == null ? "?" : Fmt.When(inst.Value.ToLocalTime()),
                    Fmt.CountOf(Plan.Leaves, "ui.forms.change"));
            }
        }

        // ------- the game start, read from the debug log --------------------------------------
        // Only a start that began after this mod was installed counts. A game left running from
        // yesterday proves nothing about today's mod.
        public DateTime? InstalledUtc { get { return mod != null ? MainVm.ParseUtc(mod.Str("installedUtc")) : null; } }
        /// <summary>
        /// The comparison against the install time happens in MainVm.SeenAfter.
        /// </summary>
        public bool StartSeen { get { return Main.SeenAfter(InstalledUtc); } }
        /// <summary>
        /// The game is running but no start after the install has been seen.
        /// </summary>
        public bool StartBefore { get { return Main.GameRunning && !StartSeen; } }
        public string StartLine
        {
            get
            {
                // Shows both the start time and the install time, converted to local time.
                if (StartSeen)
                    return Loc.F("check.start.seen", Fmt.When(Main.GameStartSeenUtc.Value.ToLocalTime()),
                        InstalledUtc == null ? "?" : Fmt.When(InstalledUtc.Value.ToLocalTime()));
                if (StartBefore) return Loc.Get("check.start.before");
                return Loc.Get("check.start.wait");
            }
        }
        /// <summary>
        /// "good" for a seen start, "caution" for a game running since before the install, "none"
        /// while waiting.
        /// </summary>
        public string StartTone { get { return StartSeen ? "good" : (StartBefore ? "caution" : "none"); } }
        // Offered only while nothing has been seen: a modder whose game writes no debug log
        // (released builds) still has to be able to proceed, and says so.
        public bool ShowManual { get { return !StartSeen; } }
        public bool ManualStart
        {
            get { return manualStart; }
            set
            {
                if (Set(ref manualStart, value, "ManualStart"))
                {
                    // Unchecking stores null rather than false.
                    if (store != null) store.Set(storeId, "startConfirmed", value ? "manual" : null);
                    SaveStore();
                    Log.Info("check wizard: the player " + (value ? "confirms" : "withdraws") + " a game start after the install");
                }
            }
        }
        /// <summary>
        /// Either proof is enough; Diagnose copies this into its input.
        /// </summary>
        public bool StartConfirmed { get { return StartSeen || manualStart; } }

        // ------- the additional check: the game log -------------------------------------------
        // Read here, in the middle of the path, so the modder sees what the runtime decided
        // before answering.
        private LogCheckResult log;
        public void ReadLog()
        {
            try
            {
                log = InstalledMods.ReadLog(Main);
                if (store != null)
                {
                    var keep = new JObject();
                    // Only a condensed record goes to the store: the log state, whether this mod's
                    // pak counts as mounted, and the session start.
                    var ours = log.Mod(Plan.PakFile);
                    keep["state"] = log.State;
                    // True only when an entry for Plan.PakFile exists, reports "mounted" and is
                    // not older than the install.
                    keep["mounted"] = ours != null && ours.Status == "mounted" && !ours.OlderThanInstall;
                    // Invariant culture keeps digits and separators fixed whatever the user's
                    // locale.
                    keep["sessionStartUtc"] = log.SessionStartUtc == null ? null : log.SessionStartUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    store.Set(storeId, "log", keep);
                    SaveStore();
                }
            }
            catch (Exception e) { Log.Warn("check wizard log: " + e.Message); }
            // Raised after a failure too; the previous result, if any, stays in log.
            RaiseMany("LogLine", "LogTone", "HasLog");
        }
        public bool HasLog { get { return log != null; } }
        public string LogLine
        {
            get
            {
                if (log == null) return null;
                // LogLine and LogTone each build a fresh LogCheckVm and use only its first line; a
                // sub-line goes on a second text line.
                var line = new LogCheckVm(Main, ModName, log).Lines.FirstOrDefault();
                return line == null ? null : line.Text + (line.Sub != null ? "\n" + line.Sub : "");
            }
        }
        public string LogTone
        {
            get
            {
                if (log == null) return "info";
                var line = new LogCheckVm(Main, ModName, log).Lines.FirstOrDefault();
                return line == null ? "info" : line.Tone;
            }
        }
        /// <summary>
        /// Each read of these properties creates a new command object.
        /// </summary>
        public ICommand LogCmd { get { return new Cmd(delegate { ReadLog(); }); } }
        public ICommand OpenLogSheetCmd { get { return new Cmd(delegate { Main.Dialog = new LogCheckVm(Main, ModName); }); } }

        // ------- answering --------------------------------------------------------------------
        public void Answer(CheckRowVm r, string answer)
        {
            if (store == null) return;
            // The row's seen text is stored only with a "no"; any other answer stores none.
            store.Answer(storeId, r.Row, answer, answer == "no" ? r.Row.Seen : null, DateTime.UtcNow);
            SaveStore();
            Log.Info("check wizard: " + ModName + " " + r.Row.Key + " = " + answer);
            r.RaiseAnswer();
            // Counts are recomputed from the rows' answers; the diagnosis waits until step 4 is
            // entered.
            RaiseMany("Counts", "YesCount", "NoCount", "UnknownCount", "NoneCount");
        }
        public void Seen(CheckRowVm r, string seen)
        {
            // Seen text applies only to a row answered "no"; the "no" is stored again with the new
            // text and a new time.
            if (store == null || r.Row.Answer != "no") return;
            store.Answer(storeId, r.Row, "no", seen, DateTime.UtcNow);
            SaveStore();
        }
        public string Counts
        {
            // Arguments in order: yes, no, not found, total rows, and answered rows.
            get { return Loc.F("check.counts", YesCount, NoCount, UnknownCount, Plan.Rows.Count, YesCount + NoCount + UnknownCount); }
        }
        /// <summary>
        /// With 10 rows, 4 yes, 2 no and 1 unknown, NoneCount is 3 and Counts reports 7 answered.
        /// </summary>
        public int NoneCount { get { return Plan.Rows.Count - YesCount - NoCount - UnknownCount; } }
        public int YesCount { get { return Plan.Rows.Count(r => r.Answer == "yes"); } }
        public int NoCount { get { return Plan.Rows.Count(r => r.Answer == "no"); } }
        public int UnknownCount { get { return Plan.Rows.Count(r => r.Answer == "unknown"); } }
        /// <summary>
        /// With 9 ordinary rows and six shown first, the button appears; once showAll is set it
        /// stays hidden.
        /// </summary>
        public bool CanShowAll { get { return !showAll && Plan.Rows.Count(r => !r.Hard) > Plan.FirstShown(6).Count; } }
        public string ShowAllText { get { return Loc.F("check.showall", Plan.Rows.Count(r => !r.Hard)); } }
        public ICommand ShowAllCmd { get { return new Cmd(delegate { showAll = true; BuildRows(); }); } }
        /// <summary>
        /// Label names in the header are deduplicated, so several hard rows of one kind read once.
        /// </summary>
        public bool HasHard { get { return Hard.Count > 0; } }
        public string HardHeader
        {
            // The header must still say what to confirm in the game, or the listing is gone
            // before the player has looked at it.
            get { return Loc.F("check.hard", Hard.Count, string.Join(" · ", Hard.Select(h => h.Label).Distinct().ToArray())); }
        }
        public bool HardOpen { get { return hardOpen; } set { Set(ref hardOpen, value, "HardOpen"); } }

        // ------- the diagnosis ----------------------------------------------------------------
        private void Diagnose()
        {
            // Recomputed from scratch when step 4 is entered, at load and on relocalization.
            Diagnosis.Clear();
            // Names come in as delegates, so the findings use the same wording as the rows on
            // screen, in the current language.
            var input = new DiagnosisInput
            {
                StartConfirmed = StartConfirmed,
                Log = log,
                PakFile = Plan.PakFile,
                Lang = Loc.I.Lang,
                RowName = r => new CheckRowVm(this, r).Name,
                FamilyName = f => Gates.Family(f) == null ? f : Gates.Family(f).Label(Loc.I.Lang)
            };
            // Each action keyword becomes a button; keywords not handled in the switch produce
            // none.
            foreach (var line in CheckDiagnosis.Run(Plan.Rows, input))
            {
                var vm = new DiagLineVm { Line = line, W = this };
                foreach (var a in line.Actions)
                {
                    switch (a)
                    {
                        case "mods":
                            vm.Actions.Add(new ActionVm("ui.act.mymods", delegate { Finish(false); }, "DiagMods")); break;
                        case "field":
                            // Dropped unless the row has an owning record and a project is known
                            // to open it in.
                            if (line.Row != null && line.Row.Owner != null && project != null)
                            {
                                // Copied to a local so each button's delegate keeps its own row.
                                var row = line.Row;
                                vm.Actions.Add(new ActionVm("check.act.field", delegate { OpenField(row); }, "DiagField",
                                    null, new Func<string>(() => new CheckRowVm(this, row).Label)));
                            }
                            break;
                        case "log":
                            vm.Actions.Add(new ActionVm("check.act.log", delegate { Main.Dialog = new LogCheckVm(Main, ModName); }, "DiagLog")); break;
                        case "step2":
                            vm.Actions.Add(new ActionVm("check.act.step2", delegate { Step = 2; }, "DiagStep2")); break;
                        case "settings":
                            // Settings and bisect leave this page, so they detach from MainVm
                            // before navigating.
                            vm.Actions.Add(new ActionVm("check.act.settings", delegate { Detach(); Main.GoSettings(); }, "DiagSettings")); break;
                        case "report":
                            vm.Actions.Add(new ActionVm("check.act.report", delegate { CopyReport(); }, "DiagReport")); break;
                    }
                }
                // A finding that points at a record can also start a bisect of this project.
                if (line.Actions.Contains("field") && project != null && project.FilePath != null
                    && !vm.Actions.Any(a => a.Id == "DiagBisect"))
                {
                    var path = project.FilePath;
                    vm.Actions.Add(new ActionVm("bisect.fromcheck", delegate { Detach(); Main.StartBisect(path); }, "DiagBisect"));
                }
                Diagnosis.Add(vm);
            }
            // Logs the pattern of every finding, in order.
            Log.Info("check wizard: diagnosis " + string.Join(", ", Diagnosis.Select(x => x.Line.Pattern).ToArray()));
            RaiseMany("HasDiagnosis", "NoAnswers");
        }
        public bool HasDiagnosis { get { return Diagnosis.Count > 0; } }
        /// <summary>
        /// Also true when the plan has no rows.
        /// </summary>
        public bool NoAnswers { get { return Plan.Rows.All(r => r.Answer == null); } }

        private void OpenField(CheckRow row)
        {
            // Detach first, then leave for the record sheet.
            Detach();
            // The project file is opened only when the editor has no project or a different one;
            // otherwise the loaded one is kept.
            if (project != null && (Main.S.Project == null || Main.S.Project.Id != project.Id)
                && project.FilePath != null)
                Main.Editor.OpenProjectFile(project.FilePath);
            // The editor is shown, aimed at the row's definition when it has one, and then the
            // owning record is opened.
            Main.GoEditor();
            if (row.Def != null) Main.Editor.AimAt(new List<string> { row.Def.Id });
            Main.Editor.Open(row.Owner);
        }

        // ------- the report, for a support conversation ---------------------------------------
        private string copied;
        public string Copied { get { return copied; } set { Set(ref copied, value, "Copied"); } }
        public string ReportText()
        {
            // The index's project version is passed when an index exists, otherwise null; rows are
            // named by their short names.
            return CheckReport.Text(Plan, Plan.Rows, Labels.Quoted(Title),
                Main.S.Index == null ? null : Main.S.Index.ProjectVersion, log, Loc.I.Lang, Main.Technical,
                r => new CheckRowVm(this, r).ShortName);
        }
        public void CopyReport()
        {
            // A clipboard failure is swallowed; Copied is set only when the copy succeeded.
            try { Clipboard.SetText(ReportText()); Copied = Loc.Get("check.copied"); Log.Info("check wizard: report copied for " + ModName); }
            catch (Exception) { }
        }
        public ICommand CopyReportCmd { get { return new Cmd(() => CopyReport()); } }

        // ------- finishing --------------------------------------------------------------------
        public ICommand AgainCmd
        {
            get
            {
                // Answers are cleared with both answer and seen text null, the list collapses to
                // the first six rows, and the page returns to step 2.
                return new Cmd(delegate
                {
                    // Every answer is cleared: re-checking is a deliberate choice.
                    foreach (var r in Plan.Rows)
                        if (r.Answer != null) store.Answer(storeId, r, null, null, DateTime.UtcNow);
                    // Removes the done stamp that Finish(true) wrote.
                    store.Set(storeId, "doneUtc", null);
                    SaveStore();
                    showAll = false;
                    BuildRows();
                    // Reads the log only if it was never read; when the step is already 2 the
                    // setter does nothing.
                    Step = 2;
                    Log.Info("check wizard: started again for " + ModName);
                });
            }
        }

        public void Finish(bool done)
        {
            // Only a finished check writes doneUtc; leaving early keeps the answers but no stamp.
            if (done && store != null)
            {
                store.Set(storeId, "doneUtc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                SaveStore();
                Log.Info("check wizard: done for " + ModName + ": yes " + YesCount + ", no " + NoCount + ", not found " + UnknownCount);
            }
            // Both ways out detach before showing the mods list.
            Detach();
            Main.GoMods();
        }
        public ICommand DoneCmd { get { return new Cmd(delegate { Finish(true); }); } }
        public ICommand BackToModsCmd { get { return new Cmd(delegate { Finish(false); }); } }
        /// <summary>
        /// NextCmd stops at 4 and BackCmd at 1, and the Step setter clamps as well.
        /// </summary>
        public ICommand NextCmd { get { return new Cmd(delegate { Step = step + 1; }, delegate { return step < 4; }); } }
        public ICommand BackCmd { get { return new Cmd(delegate { Step = step - 1; }, delegate { return step > 1; }); } }
        public bool CanBack { get { return step > 1; } }
        /// <summary>
        /// From step 3 the next screen is the summary, so the button says so.
        /// </summary>
        public string NextLabel { get { return Loc.Get(step == 3 ? "check.act.summary" : "ui.act.next"); } }

        public void Relocalize()
        {
            // All three lists are rebuilt, then every property is raised, so bound text picks up
            // the new language.
            BuildRows(); BuildPrep(); Diagnose();
            RaiseAll();
        }
    }

    /// <summary>
    /// An action offered beside a finding: a localized label, a kind and the command it runs.
    /// </summary>
    public sealed class ActionVm : Bindable
    {
        private readonly string key;
        private readonly object[] args;
        /// <summary>
        /// kind defaults to "normal"; args, when given, are formatting arguments for the label key,
        /// as in the field action that passes a delegate for the row label.
        /// </summary>
        public ActionVm(string labelKey, Action run, string id, string kind = null, params object[] args)
        {
            key = labelKey; this.args = args; Id = id; Kind = kind ?? "normal";
            Command = new Cmd(run);
        }
        /// <summary>
        /// Evaluated on each read, so it follows the current language; with no args the key is
        /// looked up without formatting.
        /// </summary>
        public string Label { get { return args == null || args.Length == 0 ? Loc.Get(key) : Loc.F(key, args); } }
        public string Id { get; private set; }
        public string Kind { get; private set; }
        /// <summary>
        /// Exactly one of the three flags is true for the three known kinds; any other kind sets
        /// none.
        /// </summary>
        public bool IsPrimary { get { return Kind == "primary"; } }
        public bool IsDanger { get { return Kind == "danger"; } }
        public bool IsNormal { get { return Kind == "normal"; } }
        public ICommand Command { get; private set; }
    }
}
