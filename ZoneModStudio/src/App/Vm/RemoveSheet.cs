/*
 * Builds two confirmation dialogs for the mods screen. RemoveSheetVm fills one list of lines
 * before a mod is removed: first cautions about its cloned weapons and ammo, then one line per
 * removal effect, naming the earlier mods that records fall back to. Its commands close the dialog
 * through MainVm and then hand the removal to ModsVm. The doctor classes take a DoctorReport and
 * wrap each finding in a DoctorRowVm. They sort the rows into fix, info and good groups, and can
 * build a redacted text report for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.World;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Present;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Vm {
    /// <summary>What removing a mod will and will not undo, shown before the user confirms the removal.</summary>
    public sealed class RemoveSheetVm : Bindable, IRelocalize, IFocusFirst {
        private readonly MainVm main;
        private readonly ModsVm mods;
        /// <summary>
        /// The mod's name, matched case-insensitively against ModsVm rows to look the mod up again;
        /// shown is the display form used in the title and passed on to the remove calls.
        /// </summary>
        private readonly string name;
        private readonly string shown;

        /// <summary>
        /// Filled only by Fill, which clears it first, so refilling after a language change does
        /// not duplicate lines.
        /// </summary>
        public readonly System.Collections.ObjectModel.ObservableCollection<LineVm> Lines = new System.Collections.ObjectModel.ObservableCollection<LineVm>();

        public RemoveSheetVm(MainVm m, ModsVm mods, string name, string shown, List<RemoveEffect> effects,
                             Project proj = null) {
            main = m; this.mods = mods; this.name = name; this.shown = shown; this.effects = effects; this.proj = proj;
            // Fill reads effects and proj, so both are assigned on the line above before it runs.
            Fill();
            Log.Info("remove sheet for " + name + ": " + effects.Count + " line(s), known " + effects.Count(x => x.Known));
        }
        /// <summary>Which earlier mod a record will come back to — the owner, not who redefined it after. Falls back
        /// to nothing when its own name would only repeat its key.</summary>
        private static string Names(MainVm main, List<string> roots) {
            // With no MainVm or no loaded index, no layer lookups happen, and each key can only be
            // named by its id in technical mode.
            var eng = main == null ? null : main.S.Index;
            var shown = new List<string>();
            foreach (var k in roots) {
                // Keys have the form "category|id", so "weapon|w12" splits into "weapon" and
                // "w12"; a key with no bar, or one starting with the bar, is skipped.
                int b = k.IndexOf('|'); if (b <= 0) continue;
                var cat = k.Substring(0, b); var id = k.Substring(b + 1);
                string named = null;
                // Layers are tried in the order the index gives them, and the loop stops at the
                // first layer holding the record, even if that record gives no usable name.
                if (eng != null) foreach (var layer in eng.Layers()) {
                    var rec = eng.Get(layer, cat, id); if (rec == null) continue;
                    var owner = ProjectPanelVm.OwnerOf(eng, rec) ?? rec;
                    var n = Labels.Display(owner);
                    // A display name that is empty or equal to the owner's key gives nothing
                    // readable, so named stays null and the id fallback below can apply.
                    named = string.IsNullOrEmpty(n) || string.Equals(n, owner.Key, StringComparison.Ordinal) ? null : Labels.Quoted(n);
                    break;
                }
                named = named ?? (main != null && main.Technical ? id : null);
                // The same name coming from several keys is listed once.
                if (named != null && !shown.Contains(named)) shown.Add(named);
            }
            if (shown.Count == 0) return null;
            string names = string.Join(", ", shown.Take(NamesShown).ToArray());
            // With NamesShown at 2 and three distinct names, the result is "A, B" plus the "more"
            // text with a count of 1.
            return shown.Count <= NamesShown ? names : names + " " + Loc.F("ui.inherit.more", Fmt.Count(shown.Count - NamesShown));
        }
        /// <summary>How many names the sentence carries before counting the rest.</summary>
        public const int NamesShown = 2;

        /// <summary>The labels a line touches, each with its count when there is more than one.</summary>
        private static string LabelList(RemoveLine l) {
            var parts = new List<string>();
            for (int i = 0; i < l.Labels.Count; i++) {
                // Each label is lower-cased because the list is placed mid-sentence in the
                // unknown-effect line.
                var s = l.Labels[i].ToLower(Loc.Culture);
                parts.Add(l.LabelCounts[i] > 1 ? s + " (" + Fmt.Count(l.LabelCounts[i]) + ")" : s);
            }
            if (l.Other > 0) parts.Add(Loc.Get("summary.other") + " (" + Fmt.Count(l.Other) + ")");
            return string.Join(", ", parts.ToArray());
        }
        /// <summary>
        /// Appends to any collection, so callers other than this sheet can reuse the same wording;
        /// known lines name the likely cause, and unknown ones list the labels with the reason the
        /// effect can't be told.
        /// </summary>
        public static void Lines4(MainVm main, List<RemoveEffect> effects, System.Collections.Generic.ICollection<LineVm> into) {
            foreach (var l in Removal.Lines(effects)) {
                var who = Names(main, l.Roots);
                if (l.Known) {
                    // Lower-cased because it goes into the middle of a sentence.
                    var cause = l.Text.Length > 1 && char.IsUpper(l.Text[0]) && !char.IsUpper(l.Text[1]) ? char.ToLower(l.Text[0], Loc.Culture) + l.Text.Substring(1) : l.Text;
                    var claim = string.Join(", ", l.Labels.Select(x => x.ToLower(Loc.Culture)).ToArray());
                    into.Add(new LineVm { Text = Loc.F("remove.likely", cause),
                                         Sub = Loc.F("remove.applies", claim + (who == null ? "" : " · " + who)) + (l.Basis == "community" ? " " + Loc.Get("remove.community") : ""),
                                         Tone = "info" });
                } else into.Add(new LineVm { Text = Loc.F("remove.unknownfor", LabelList(l)),
                                           Sub = who == null ? Loc.Get("remove.unknown.why")
                                                             : Loc.F("remove.applies", who) + ". " + Loc.Get("remove.unknown.why"),
                                           Tone = "info" });
            }
        }

        /// <summary>
        /// Weapon cautions come before the effect lines, so they head the list.
        /// </summary>
        private void Fill() { Lines.Clear(); WeaponLines(proj, Lines); Lines4(main, effects, Lines); }
        /// <summary>What removing this one will and will not undo for its cloned weapons and ammo, said before the user commits.</summary>
        public static void WeaponLines(Project p, System.Collections.Generic.ICollection<LineVm> into) {
            if (p == null) return;
            // Only records of kind "clone" that are weapons or ammo count; an absent project or
            // none of these adds no lines.
            var own = p.Records.Select(r => new OwnRecord(r)).Where(r => r.Kind == "clone" && (WeaponSpec.IsWeapon(r) || WeaponSpec.IsAmmo(r))).ToList();
            if (own.Count == 0) return;
            into.Add(new LineVm { Text = Loc.Get("wpn.remove"), Tone = "caution" });
            // The second caution is added once, however many cloned ammo records fit vanilla
            // weapons.
            if (own.Any(r => WeaponSpec.IsAmmo(r) && WeaponSpec.FitsVanilla(r)))
                into.Add(new LineVm { Text = Loc.Get("wpn.remove.vanilla"), Tone = "caution" });
        }
        /// <summary>
        /// Not readonly because Relocalize replaces the list with one worded in the new language.
        /// </summary>
        private System.Collections.Generic.List<RemoveEffect> effects;
        private readonly Project proj;
        public System.Collections.ObjectModel.ObservableCollection<LineVm> LineList { get { return Lines; } }
        public bool HasLines { get { return Lines.Count > 0; } }
        /// <summary>
        /// Uses the display name, not the lookup name.
        /// </summary>
        public string Title { get { return Loc.F("remove.title", shown); } }
        public string FocusId { get { return "RemoveCancel"; } }
        public ICommand CancelCmd { get { return new Cmd(() => { main.Dialog = null; }); } }
        /// <summary>
        /// The dialog is cleared before RemoveNow runs, so the removal proceeds with this sheet
        /// already closed.
        /// </summary>
        public ICommand YesCmd { get { return new Cmd(() => { main.Dialog = null; mods.RemoveNow(name, shown, null); }); } }

        /// <summary>The installed project behind this name — with all its records — looked up fresh so the offer is never from a row gone stale.</summary>
        private Project SafeProj {
            // Reads mods.Ours on every access, so a mod removed or reinstalled since the sheet
            // opened is seen as it is now, or as null.
            get { var row = mods.Ours.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); return row == null ? null : row.Proj; }
        }
        public bool CanSafe {
            // Needs a loaded index as well as the project; this also serves as the enabling
            // condition of SafeCmd.
            get { var p = SafeProj; return p != null && main.S.Index != null && SafeRemoval.Needed(p); }
        }
        public string SafeLine {
            // Null whenever the safe removal is not offered, so a binding can hide the line.
            get { var p = SafeProj; return p != null && CanSafe ? Loc.F("stub.line", SafeRemoval.Line(p, Loc.I.Lang)) : null; }
        }
        public ICommand SafeCmd {
            // Closes this sheet first.
            get { return new Cmd(() => { var p = SafeProj; main.Dialog = null; mods.SafeRemove(name, shown, p); }, () => CanSafe); }
        }
        /// <summary>
        /// An empty effect list is kept as it is; otherwise the effects are recomputed, and then
        /// lines and all bindings are refreshed.
        /// </summary>
        public void Relocalize() { effects = effects.Count == 0 ? effects : RelocalizedEffects(); Fill(); RaiseAll(); }

        /// <summary>Re-runs what this removal would undo, in the current language: a label stored at open time stays
        /// in the old language after the language changes.</summary>
        private System.Collections.Generic.List<RemoveEffect> RelocalizedEffects() {
            var row = mods.Ours.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            // If the mod is no longer among ModsVm's rows, the effects from open time are kept,
            // even though their wording is in the old language.
            return row != null ? mods.Effects(row) : effects;
        }
    }

    public sealed class DoctorRowVm : Bindable {
        public DoctorFinding F;
        public string ModsDir;
        public DateTime? LogUtc;
        public ICommand ShowCmd { get; set; }

        /// <summary>
        /// The text key is built from the finding's kind, so a kind "x" reads "doctor.x.title".
        /// </summary>
        public string Title { get { return Loc.Get("doctor." + F.Kind + ".title"); } }
        /// <summary>
        /// Lists every file in the finding; when it has none, this is empty.
        /// </summary>
        public string Files { get { return string.Join(", ", F.Files.ToArray()); } }
        /// <summary>
        /// Shown on screen with the display form of the mods folder; Report calls FixWith with a
        /// relative path instead.
        /// </summary>
        public string Fix { get { return FixWith(Shown.Text(ModsDir)); } }

        /// <summary>The fix line, made from the given text for the mods folder — so the copied report can name it as
        /// the user saw it, without the files' real location.</summary>
        public string FixWith(string dirShown) {
            // When a finding has its own arguments, they fill its own key, or the kind's fix key
            // if it has none; the folder and log time are then not used.
            if (F.Args.Count > 0) return Loc.F(F.FixKey ?? ("doctor." + F.Kind + ".fix"), F.Args.Cast<object>().ToArray());
            // Otherwise the kind's fix text gets the folder and the log start in local time, or
            // "?" when no log time is known.
            return Loc.F("doctor." + F.Kind + ".fix", dirShown, !LogUtc.HasValue ? "?" : Fmt.When(LogUtc.Value.ToLocalTime()));
        }
        public ICommand ActionCmd { get; set; }
        public bool HasAction { get { return F.Action != null && ActionCmd != null; } }
        public string ActionLabel { get { return F.Action != null ? Loc.Get("doctor.act." + F.Action) : null; } }
        public string Folder {
            get {
                if (F.Folder == null) return null;
                // A finding in the mods folder itself gets no folder line: "C:\Mods\" and
                // "c:\mods" compare equal once trailing slashes are trimmed and case is ignored.
                if (ModsDir != null && string.Equals(F.Folder.TrimEnd('\\', '/'), ModsDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;
                return Loc.F("doctor.folder", Shown.Text(F.Folder));
            }
        }
        public string Tone { get { return F.Tone; } }

        /// <summary>A finding read aloud — the kind of thing noticed and what it touches.</summary>
        public string Automation { get { return Title + ": " + Files; } }
    }

    public sealed class ModsDoctorVm : Bindable, IRelocalize, IFocusFirst {
        private readonly MainVm main;
        public readonly DoctorReport R;
        public readonly System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> Rows = new System.Collections.ObjectModel.ObservableCollection<DoctorRowVm>();
        public readonly System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> FixRows = new System.Collections.ObjectModel.ObservableCollection<DoctorRowVm>();
        public readonly System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> InfoRows = new System.Collections.ObjectModel.ObservableCollection<DoctorRowVm>();
        public readonly System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> GoodRows = new System.Collections.ObjectModel.ObservableCollection<DoctorRowVm>();

        public ModsDoctorVm(MainVm m, DoctorReport r) {
            main = m; R = r;
            foreach (var f in r.Findings) {
                var ff = f;
                // Aims at the finding's first file when it lists any, else at its folder.
                var at = ff.Files.Count > 0 ? Path.Combine(ff.Folder, ff.Files[0]) : ff.Folder;
                var row = new DoctorRowVm { F = ff, ModsDir = r.ModsDir, LogUtc = r.LogStartUtc,
                                            ShowCmd = new Cmd(() => { Native.ShowInExplorer(File.Exists(at) ? at : ff.Folder); }) };
                if (ff.Action == "texts") {
                    row.ActionCmd = new Cmd(async () => {
                        Core.Records.TextsResult res = null;
                        // The operation's result is kept in res, so the completion step can choose
                        // the toast; a null result counts as failure.
                        await main.RunModOp("ui.busy.installing", ins => { res = ins.RebuildTexts(); return null; },
                            st => { main.Dialog = null; main.Toast(res != null && res.Error == null ? "done" : "caution",
                                res != null && res.Error == null ? "doctor.texts.done" : "own.texts.failed", null, null, null, "texts"); });
                    });
                }
                // Same pattern as "texts" for guide reindexing, judged by res.Ok; findings with
                // any other action get no ActionCmd, so HasAction stays false.
                if (ff.Action == "guides") row.ActionCmd = new Cmd(async () => {
                    Core.World.GuideCheck res = null;
                    await main.RunModOp("ui.busy.installing", ins => { res = ins.ReindexGuides(); return null; },
                        st => { main.Dialog = null; main.Toast(res != null && res.Ok ? "done" : "caution",
                            res != null && res.Ok ? "doctor.guides.done" : "doctor.guides.failed", null, null, null, "guides"); });
                });
                // Any group other than "fix" or "info" goes to the good rows.
                Rows.Add(row); (ff.Group == "fix" ? FixRows : ff.Group == "info" ? InfoRows : GoodRows).Add(row);
            }
            // All rows in group order: what needs fixing, then information, then what is fine.
            Rows.Clear();
            // Rebuilt only after every finding is sorted; within a group, rows keep the report's
            // order.
            foreach (var x in FixRows.Concat(InfoRows).Concat(GoodRows)) Rows.Add(x);
        }
        public System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> RowList { get { return Rows; } }
        /// <summary>Three groups in this order at all times.</summary>
        public System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> FixList { get { return FixRows; } }
        public System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> InfoList { get { return InfoRows; } }
        public System.Collections.ObjectModel.ObservableCollection<DoctorRowVm> GoodList { get { return GoodRows; } }
        public bool HasFix { get { return FixRows.Count > 0; } }
        public bool HasInfo { get { return InfoRows.Count > 0; } }
        public bool HasGood { get { return GoodRows.Count > 0; } }
        public string FixHeader { get { return Loc.F("doctor.group.fix", Fmt.Count(FixRows.Count)); } }
        public string InfoHeader { get { return Loc.F("doctor.group.info", Fmt.Count(InfoRows.Count)); } }
        public string GoodHeader { get { return Loc.F("doctor.group.good", Fmt.Count(GoodRows.Count)); } }
        /// <summary>
        /// Null unless the report was capped, so the binding can hide the line.
        /// </summary>
        public string CappedText { get { return R.Capped ? Loc.F("doctor.capped", Fmt.Count(5000L)) : null; } }
        public bool HasRows { get { return Rows.Count > 0; } }
        /// <summary>
        /// True when the folder exists and nothing needs fixing, even if info or good rows exist.
        /// </summary>
        public bool NoRows { get { return FixRows.Count == 0 && R.ModsDirExists; } }
        public bool NoFolder { get { return !R.ModsDirExists; } }
        public string Title { get { return Loc.Get("doctor.title"); } }
        public string Sub { get { return Loc.F("doctor.sub", Fmt.Count(R.Files), Fmt.Count(R.Paks)); } }
        public string FolderLine { get { return Loc.F("doctor.modsfolder", Shown.Text(R.ModsDir)); } }
        public string FoundText { get { return Loc.F("doctor.found", Fmt.Count(Rows.Count)); } }
        public string LogLine { get { return R.LogStartUtc == null ? Loc.Get("doctor.nolog") : Loc.F("doctor.log", Fmt.When(R.LogStartUtc.Value.ToLocalTime())); } }
        public string PluginsLine { get { return R.Plugins > 0 ? Loc.F("doctor.plugins", Fmt.Count(R.Plugins)) : null; } }
        /// <summary>
        /// Set by CopyCmd to the success or failure text; it is the only setter.
        /// </summary>
        string copied; public string Copied { get { return copied; } set { Set(ref copied, value, "Copied"); } }
        public string FocusId { get { return "DoctorClose"; } }

        /// <summary>The same findings as the screen, not a second wording of them — redacted before it leaves,
        /// because the folder and the file names are the whole point and also the whole privacy risk.</summary>
        public string Report() {
            var b = new System.Text.StringBuilder();
            // Opens with the title and the file and pak counts, like the screen header.
            b.Append(Title).Append('\n').Append(Sub).Append('\n');
            // The all-clear or missing-folder sentence is written only when no fix rows exist,
            // matching NoRows and NoFolder.
            if (FixRows.Count == 0) b.Append(Loc.Get(R.ModsDirExists ? "doctor.ok" : "doctor.nomods")).Append('\n');
            foreach (var g in new[] { new { H = FixHeader, L = FixRows }, new { H = InfoHeader, L = InfoRows }, new { H = GoodHeader, L = GoodRows } }) {
                if (g.L.Count == 0) continue;
                b.Append('\n').Append(g.H).Append('\n');
                foreach (var row in g.L) {
                    // Folders and the mods directory go in relative to the report's base, so full
                    // paths stay out even before redaction.
                    b.Append("- ").Append(row.Title).Append(": ").Append(row.Files).Append(" (").Append(R.Relative(row.F.Folder)).Append(")\n")
                     .Append("  ").Append(row.FixWith(R.Relative(R.ModsDir))).Append('\n');
                }
            }
            if (R.Capped) b.Append(CappedText).Append('\n');
            b.Append(LogLine).Append('\n');
            // Redactor.Clean runs over the whole text once, after every part is added.
            return Core.Diag.Redactor.Clean(b.ToString());
        }
        /// <summary>
        /// Clip.Set's boolean result chooses the message, so a failed copy is reported instead of
        /// ignored.
        /// </summary>
        public ICommand CopyCmd { get { return new Cmd(() => { Copied = Clip.Set(Report()) ? Loc.Get("doctor.copied") : Loc.Get("ui.err.copyfailed"); }); } }
        public ICommand CloseCmd { get { return new Cmd(() => { main.Dialog = null; }); } }

        public void Relocalize() {
            // Rows rebuild their text from keys on every read, so raising their properties again
            // is enough; they aren't recreated.
            foreach (var r in Rows) r.RaiseAll();
            RaiseAll();
        }
    }
}
