/*
 * Runs the step-by-step sheet that creates or edits one of the mod's own items cloned from a game
 * base record. It searches bases, holds an OwnDraft whose step, texts and field values it exposes
 * as bindings, and rebuilds every field group whenever the base changes. Weapons and ammo take
 * their own path through the methods ending in D, with caliber, ammo, magazine, part, pre-fitted
 * upgrade and ammo-kind choices; each pick writes into Draft.Rec and then re-raises the properties
 * that depend on it. A weapon sheet can open a nested ammo sheet through ReturnTo, which hears
 * back through Returned. Finish commits the draft under one editor snapshot, together with a
 * pending stash placement, a picked 3D model and ammo-sale or fits-own changes, while RemoveCmd
 * takes the item and its references out under one snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    // The step-by-step item sheet: base, names, numbers, gear and where it is sold. The whole
    // form rebuilds when the base changes, because the fields can and do.
    public sealed class OwnSheetVm : Bindable, IRelocalize, IEscape
    {
        /// <summary>
        /// The shell that owns the shown dialog, the project state and the editor; most commands
        /// here check main.Dialog == this so they only act while this sheet is the one on screen.
        /// </summary>
        private readonly MainVm main;
        /// <summary>
        /// The game index taken from m.S.Index when the sheet is built; every lookup of base
        /// records, trees and catalogs goes through it.
        /// </summary>
        public readonly GameIndex Gi;
        /// <summary>
        /// Replaced by Rebind inside Finish when the draft moves to another project, so read Draft
        /// each time and do not keep a copy of it.
        /// </summary>
        public OwnDraft Draft;
        // The model picked for this item, not yet saved with it.
        public JObject ModelPending;
        /// <summary>
        /// True while the base search list is shown in place of the form; a new item starts here,
        /// an existing one does not.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Already localized text, set by Pick and Finish through SetProblem and shown through
        /// Problem and HasProblem.
        /// </summary>
        private string problem;
        private string baseFilter;                // null = all bases; else "weapon" or "ammo"
        private string baseQuery = "";
        /// <summary>
        /// The sheet to go back to when this one closes or finishes. MakeAmmoCmd sets it on a
        /// nested ammo sheet, which then calls ReturnTo.Returned.
        /// </summary>
        public OwnSheetVm ReturnTo;
        /// <summary>
        /// Whether the weapon's traders should also sell its ammo; AfterCommitD reads it together
        /// with sellWas when saving.
        /// </summary>
        private bool sellAmmo;
        /// <summary>
        /// Guards the one-time read of the sale state and of openedGear, so a later RebuildD does
        /// not overwrite the player's choice.
        /// </summary>
        private bool sellInit;
        /// <summary>
        /// The sale state the mod already had when an existing weapon was opened. AfterCommitD uses
        /// it so that unticking can take a sale away again.
        /// </summary>
        private bool sellWas;
        /// <summary>
        /// Set by any write to SellAmmo; once set, WhereChangedD never turns the sale on by itself.
        /// </summary>
        private bool sellTouched;
        /// <summary>
        /// The player opened the pre-fitted upgrade section by hand; PreShown also counts as open
        /// whenever upgrades are already set.
        /// </summary>
        private bool preShown;
        /// <summary>
        /// The player asked to see the caliber choices; CaliberOpen also counts as open while a
        /// caliber other than the base is set.
        /// </summary>
        private bool caliberOpen;
        /// <summary>
        /// The gear key (magazine, caliber, built-in parts) from the first build; a later different
        /// GearKey on a frozen record brings up the saved-parts note.
        /// </summary>
        private string openedGear;
        /// <summary>
        /// Files of the picked model, each listed once; CommitModel clears the list.
        /// </summary>
        private readonly List<string> modelFiles = new List<string>();
        /// <summary>
        /// Rows that report invalid input. While any is here Draft.Problem is "own.f.bad" and
        /// CanFinish stays false; a HashSet so one row counts once.
        /// </summary>
        private readonly HashSet<OwnFieldRowVm> badRows = new HashSet<OwnFieldRowVm>();
        /// <summary>
        /// Search results for the base picker, refilled by Search; the other collections below are
        /// the form and gear-step lists bound by the view and emptied by ClearD.
        /// </summary>
        public readonly ObservableCollection<OwnBaseHitVm> Hits = new ObservableCollection<OwnBaseHitVm>();
        public readonly ObservableCollection<OwnGroupVm> Groups = new ObservableCollection<OwnGroupVm>();
        public readonly ObservableCollection<NoteVm> Notes = new ObservableCollection<NoteVm>();
        public readonly ObservableCollection<WorldChoiceVm> CaliberChoices = new ObservableCollection<WorldChoiceVm>();
        public readonly ObservableCollection<OwnCheckVm> AmmoRows = new ObservableCollection<OwnCheckVm>();
        public readonly ObservableCollection<WorldChoiceVm> MagChoices = new ObservableCollection<WorldChoiceVm>();
        public readonly ObservableCollection<OwnSlotVm> Slots = new ObservableCollection<OwnSlotVm>();
        public readonly ObservableCollection<OwnCheckVm> PreRows = new ObservableCollection<OwnCheckVm>();
        public readonly ObservableCollection<NoteVm> GearNotes = new ObservableCollection<NoteVm>();
        public readonly ObservableCollection<NoteVm> CaliberNotes = new ObservableCollection<NoteVm>();
        public readonly ObservableCollection<NoteVm> PreNotes = new ObservableCollection<NoteVm>();
        public readonly ObservableCollection<WorldChoiceVm> KindChoices = new ObservableCollection<WorldChoiceVm>();
        public readonly ObservableCollection<WorldChoiceVm> ShotChoices = new ObservableCollection<WorldChoiceVm>();
        public readonly ObservableCollection<OwnFieldRowVm> MagRows = new ObservableCollection<OwnFieldRowVm>();
        public WhereListVm Where { get; private set; }
        /// <summary>
        /// Null means no placement is waiting; Finish reads it once the record exists.
        /// </summary>
        public string PendingStash { get; private set; }   // "new", or a stash id: put the new item here on save
        /// <summary>
        /// How many of the item go into PendingStash; written with it in SetPending and zeroed by
        /// ClearPendingCmd.
        /// </summary>
        public int PendingCount { get; private set; }

        // ---- own 3D model ---------------------------------------------------

        public bool ShowModelRow { get { return IsWeapon && HasDonor; } }
        /// <summary>
        /// Null hides the line. Otherwise it names the model file, taking the pending asset when
        /// its id matches the record's ModelAssetId, then the project's saved asset, and the bare
        /// id when neither is found.
        /// </summary>
        public string ModelLine
        {
            get
            {
                if (!ShowModelRow) return null;
                string id = Draft.Rec.ModelAssetId;
                if (id == null) return Loc.Get("wmodel.hasnone");
                JObject asset = ModelPending != null && ModelPending.Str("id") == id ? ModelPending
                    : main.S.Project == null ? null : main.S.Project.FindAsset(id);
                return Loc.F("wmodel.has", asset == null ? id : RightsGate.FileOf(asset));
            }
        }
        /// <summary>
        /// True only when the row is shown and the record points at a model asset; drives the
        /// button wording and ModelDropCmd.
        /// </summary>
        public bool HasModel { get { return ShowModelRow && Draft.Rec.ModelAssetId != null; } }
        public string ModelButton { get { return Loc.Get(HasModel ? "wmodel.change" : "wmodel.open"); } }
        public string ModelTip
        {
            get
            {
                // Asked only when the row shows; a refusal key from main becomes the tooltip, and
                // null means the model can be opened.
                string why = ShowModelRow ? main.ModelRefusal(Draft.Rec) : null;
                return why == null ? null : Loc.Get(why);
            }
        }
        /// <summary>
        /// Enabled only when the row shows, main gives no refusal and this sheet is the visible
        /// dialog; the pending asset is passed on so reopening starts from the model already
        /// picked.
        /// </summary>
        public ICommand ModelCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    Log.Info("own weapon sheet: own model for " + Draft.Rec.Sid);
                    main.OpenModel(Draft.Rec, this, ModelPending);
                }, () => ShowModelRow && main.ModelRefusal(Draft.Rec) == null && main.Dialog == this);
            }
        }
        /// <summary>
        /// After ModelDraft.Drop on the record the model bindings are re-raised; ModelPending is
        /// left as it is here.
        /// </summary>
        public ICommand ModelDropCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    ModelDraft.Drop(Draft.Rec);
                    Log.Info("own weapon sheet: own model removed for " + Draft.Rec.Sid);
                    RaiseModel();
                }, () => HasModel && main.Dialog == this);
            }
        }
        /// <summary>
        /// The asset stays pending until Finish saves it with the record. Its files are added
        /// without repeats, and the forks, magazine choices and gear notes are refreshed before the
        /// toast.
        /// </summary>
        public void ModelAdded(JObject asset)
        {
            ModelPending = asset;
            foreach (string file in AssetFiles.FilesOf(asset))
                if (!modelFiles.Contains(file)) modelFiles.Add(file);
            GearChangedModel();
            RaiseModel();
            main.Toast("done", "wmodel.added.pending", null, null, null, "model");
        }
        // Closing asks first when a picked model would otherwise be forgotten in silence.
        public bool AskBeforeClose { get { return ModelPending != null; } }
        /// <summary>
        /// With no pending model the sheet simply goes away by setting main.Dialog to null.
        /// Otherwise a warning takes the dialog's place: Back and Escape put this sheet back, and
        /// Close puts it back and then runs CloseNow.
        /// </summary>
        public void Escape()
        {
            if (!AskBeforeClose)
            {
                main.Dialog = null;
                return;
            }
            // Captured so every closure below puts back this exact sheet.
            var self = this;
            var ask = new MessageVm { TitleKey = "wmodel.close.weapon.title", TextKey = "wmodel.close.weapon.text", Kind = "warn", Id = "weaponclose", EqualActions = true };
            ask.Actions.Add(new ActionVm("wmodel.close.back", () => { main.Dialog = self; }, "WeaponCloseBack", "primary"));
            // The sheet is shown again first, then CloseNow throws the draft away and hands the
            // dialog to ReturnTo, which is null for a sheet that was not nested.
            ask.Actions.Add(new ActionVm("wmodel.close.do", () => { main.Dialog = self; CloseNow(); }, "WeaponCloseDo", null));
            ask.OnEscape = () => { main.Dialog = self; };
            Log.Info("own weapon sheet: asked before closing with a model not yet saved");
            main.Dialog = ask;
        }
        public void ModelReturned() { RaiseModel(); }
        /// <summary>
        /// Only a weapon with a base has forks, magazine choices and gear notes to refresh after a
        /// model is added.
        /// </summary>
        private void GearChangedModel()
        {
            if (!IsWeapon || !HasDonor) return;
            UpdateForks();
            foreach (var c in MagChoices) c.Update();
            FillGearNotes();
        }
        /// <summary>
        /// Re-raises every model binding and re-queries the commands, since their can-execute
        /// checks read the same state.
        /// </summary>
        private void RaiseModel()
        {
            RaiseMany("ModelLine", "HasModel", "ModelButton", "ModelTip", "ShowModelRow");
            Cmd.Requery();
        }
        /// <summary>
        /// The pending asset is stored only if the saved record still points at it; a model picked
        /// and then dropped is not saved. The pending asset and file list are cleared in every
        /// case, and ModelDraft.Prune then runs on the project.
        /// </summary>
        private void CommitModel(ZoneModStudio.Core.Edit.Project p, OwnRecord r)
        {
            if (ModelPending != null && r.ModelAssetId == ModelPending.Str("id"))
            {
                p.UpsertAsset(ModelPending);
                Log.Info("own model " + ModelPending.Str("id") + " saved with " + r.Sid);
            }
            ModelPending = null;
            modelFiles.Clear();
            ModelDraft.Prune(p);
        }
        /// <summary>
        /// Removes copied files only for an asset the project does not know yet, so a model already
        /// saved with an item keeps its files.
        /// </summary>
        private void CancelModel()
        {
            var p = main.S.Project;
            if (ModelPending == null || p == null) return;
            string id = ModelPending.Str("id");
            if (p.FindAsset(id) == null)
            {
                AssetFiles.RemoveAll(p, id);
                Log.Info("own model " + id + " was not saved: its copied files were removed");
            }
            ModelPending = null;
        }

        /// <summary>
        /// Both are false while Draft is null, which keeps bindings read during construction from
        /// failing.
        /// </summary>
        public bool IsWeapon { get { return Draft != null && Draft.IsWeapon; } }
        public bool IsAmmo { get { return Draft != null && Draft.IsAmmo; } }

        /// <summary>
        /// IsFive and IsFour choose the step layout: weapon sheets use five steps and all others
        /// four, matching "05" and "04" in WhereNoneLine.
        /// </summary>
        public bool IsFive { get { return IsWeapon; } }
        /// <summary>
        /// Step 4 is the gear step only for weapons, and step 3 is the kind step only for ammo.
        /// </summary>
        public bool IsGearStep { get { return IsWeapon && Step == 4; } }
        public bool IsKindStep { get { return IsAmmo && Step == 3; } }
        public bool IsFour { get { return !IsWeapon; } }
        /// <summary>
        /// The where-to-sell step is always the last of Draft.Steps.
        /// </summary>
        public bool IsWhereStep { get { return Step == Draft.Steps; } }
        /// <summary>
        /// When editing, every step counts as last, so Save is offered from any step.
        /// </summary>
        public bool IsLast { get { return Step == Draft.Steps || IsEdit; } }
        public bool NotLast { get { return Step < Draft.Steps; } }
        public bool IsStep1 { get { return Step == 1; } }
        public bool IsStep2 { get { return Step == 2; } }
        public bool IsStep3 { get { return Step == 3; } }
        public bool IsStep4 { get { return Step == 4; } }
        /// <summary>
        /// Step 3 gives "done" for Tone1 and Tone2, "current" for Tone3 and "" for Tone4 and Tone5.
        /// </summary>
        private string Tone(int n) { return n == Step ? "current" : (n < Step ? "done" : ""); }
        public string Tone1 { get { return Tone(1); } }
        public string Tone2 { get { return Tone(2); } }
        public string Tone3 { get { return Tone(3); } }
        public string Tone4 { get { return Tone(4); } }
        public string Tone5 { get { return Tone(5); } }
        public string FinishLabel { get { return Loc.Get(IsEdit ? "own.save" : "own.add"); } }
        /// <summary>
        /// Goes through Escape's question only when a picked model would be lost; otherwise it
        /// discards the draft straight away.
        /// </summary>
        public ICommand CancelCmd { get { return new Cmd(() => { if (AskBeforeClose) Escape(); else CloseNow(); }, null); } }
        public string Title { get { return Loc.Get(IsWeapon ? "wpn.title" : IsAmmo ? "ammo.title" : "own.title"); } }
        /// <summary>
        /// A plain item, or the unfiltered picker with no base yet, shows the package glyph. A
        /// picked weapon or ammo shows the base's glyph, and a filtered picker with no base shows
        /// the filter's glyph, such as OwnOps.Glyph("ammo").
        /// </summary>
        public string TitleGlyph
        {
            get
            {
                if (!IsWeapon && !IsAmmo && (HasDonor || baseFilter == null)) return "I.Package";
                return HasDonor ? DonorGlyph : OwnOps.Glyph(baseFilter);
            }
        }
        public bool TitleKind { get { return TitleGlyph != "I.Package"; } }   // shown only when the filter says something
        /// <summary>
        /// Before a base is picked the filter decides the title: "weapon" gives wpn.title and
        /// "ammo" gives ammo.title. With a base, or with no filter, Title follows the draft's own
        /// kind.
        /// </summary>
        public string SheetTitle
        {
            get { return HasDonor || baseFilter != "weapon" ? (HasDonor || baseFilter != "ammo" ? Title : Loc.Get("ammo.title")) : Loc.Get("wpn.title"); }
        }
        /// <summary>
        /// Lists the ammo kinds of this caliber already used by other records (this record's own id
        /// is left out), each localized and quoted. Null when none are taken, which hides the line.
        /// </summary>
        public string KindTakenLine
        {
            get
            {
                if (!IsAmmo || !HasDonor) return null;
                string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
                var taken = WeaponSpec.TakenTypes(Gi, Draft.P, Draft.Universe, cal, Draft.Rec.Id);
                return taken.Count == 0 ? null : Loc.F("ammo.kind.taken", string.Join(", ", taken.Select(t => Quotes.Q(Loc.Get(WeaponKinds.TypeKey(t)), Lang)).ToArray()));
            }
        }
        /// <summary>
        /// Ammo cannot change caliber, so this only states the caliber that the base gives.
        /// </summary>
        public string AmmoCaliberLine
        {
            get { return IsAmmo && HasDonor ? Loc.F("ammo.cal.fixed", WeaponKinds.CaliberLabel(WeaponSpec.EffectiveCaliber(Gi, Draft.Rec), Lang)) : ""; }
        }
        // An empty choice list is a dead end, so say it while the row IS empty instead of leaving a blank step.
        public bool NoFreeKind { get { return IsAmmo && KindChoices.Count == 0; } }
        /// <summary>
        /// Only stores the choice; AfterCommitD applies it to new ammo, and Finish passes it to
        /// ReturnTo.Returned.
        /// </summary>
        public bool FitsOwn
        {
            get { return fitsOwn; }
            set { Set(ref fitsOwn, value, "FitsOwn"); }
        }
        /// <summary>
        /// When the sheet was opened from a weapon of the same caliber, only that weapon is named.
        /// Otherwise the project's own weapons of the caliber are listed, or own-none when there
        /// are none.
        /// </summary>
        public string FitsOwnLine
        {
            get
            {
                if (!IsAmmo || !HasDonor) return "";
                var parent = ParentWeapon;
                if (parent != null) return Loc.F("ammo.fits.draft", Quotes.Inner(parent.Display(Lang), Lang));
                var owned = WeaponSpec.OwnWeaponsOf(Gi, main.S.Project, WeaponSpec.EffectiveCaliber(Gi, Draft.Rec));
                return owned.Count == 0 ? Loc.Get("ammo.fits.ownnone")
                    : Loc.F("ammo.fits.own", string.Join(", ", owned.Select(w => Quotes.Q(w.Display(Lang), Lang)).ToArray()));
            }
        }
        /// <summary>
        /// Same condition as FitsOwnLine's two named cases, so the fits-own choice only appears
        /// when some own weapon could take the round.
        /// </summary>
        public bool HasOwnWeapons
        {
            get { return IsAmmo && HasDonor && (ParentWeapon != null || WeaponSpec.OwnWeaponsOf(Gi, main.S.Project, WeaponSpec.EffectiveCaliber(Gi, Draft.Rec)).Count > 0); }
        }
        /// <summary>
        /// The setter writes straight into the draft record. The DLC warning and both step gates
        /// depend on this flag and are re-raised with it.
        /// </summary>
        public bool FitsVanilla
        {
            get { return IsAmmo && HasDonor && WeaponSpec.FitsVanilla(Draft.Rec); }
            set
            {
                if (!IsAmmo || !HasDonor) return;
                WeaponEdit.SetFitsVanilla(Draft.Rec, value);
                Log.Info("own ammo sheet: fits game weapons " + (value ? "on" : "off"));
                RaiseMany("FitsVanilla", "FitsVanillaDlc", "CanNext", "CanFinish");
                Cmd.Requery();
            }
        }
        /// <summary>
        /// The text carries the caliber label and the number of game weapons the catalog lists for
        /// that caliber.
        /// </summary>
        public string FitsVanillaLine
        {
            get
            {
                if (!IsAmmo || !HasDonor) return "";
                string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
                return Loc.F("ammo.fits.vanilla", WeaponKinds.CaliberLabel(cal, Lang), WeaponCatalog.Of(Gi).WeaponsFor(Gi, cal).Count);
            }
        }
        /// <summary>
        /// Warns only when the ammo fits game weapons, the base itself is not DLC, and at least one
        /// setup of the caliber is DLC-only.
        /// </summary>
        public bool FitsVanillaDlc
        {
            get
            {
                if (!FitsVanilla || DonorDlc) return false;
                string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
                return WeaponCatalog.Of(Gi).SetupsOf(cal).Any(s => WeaponKinds.DlcOnly(Gi, s));
            }
        }
        /// <summary>
        /// Incendiary is flagged until the gate view records that incendiary ammo has been checked.
        /// </summary>
        public bool KindUntested
        {
            get { return IsAmmo && HasDonor && WeaponSpec.AmmoType(Draft.Rec) == "Incendiary" && !WeaponGates.IncendiaryChecked(Gi.GateView); }
        }
        // Weapons only: make a round for the caliber without leaving the window, then come back and take it.
        public bool CanMakeAmmo { get { return IsWeapon && main.S.Project != null && !main.S.Project.ReadOnly; } }
        /// <summary>
        /// The base for the new round is the catalog's "Default" pair for the caliber, then the
        /// first game ammo of that caliber; when neither exists nothing happens. The nested sheet
        /// takes the dialog with ReturnTo pointing back here.
        /// </summary>
        public ICommand MakeAmmoCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
                    var cat = WeaponCatalog.Of(Gi);
                    AmmoRec made;
                    cat.Pairs.TryGetValue(WeaponCatalog.PairKey(cal, "Default"), out made);
                    var donor = made ?? cat.Ammo.FirstOrDefault(a => a.Caliber == cal);
                    if (donor == null) return;
                    Log.Info("own weapon sheet: own ammo for " + cal);
                    var nested = new OwnSheetVm(main, donor.R) { ReturnTo = this };
                    nested.RaiseAll();
                    main.Dialog = nested;
                }, () => CanMakeAmmo && Main.Dialog == this);
            }
        }
        /// <summary>
        /// Gives the can-execute lambda the same shell as main.
        /// </summary>
        private MainVm Main { get { return main; } }
        // Back from a nested window: what was made (null when cancelled) and whether it now counts here.
        public void Returned(OwnRecord made, bool take)
        {
            // A made round is recorded in NestedAmmo even when it is not taken, so CancelD can
            // later say that it stays in the mod. It is switched on for this weapon only when
            // taking was asked for and its effective caliber equals the weapon's.
            if (made != null && WeaponSpec.IsAmmo(made))
            {
                NestedAmmo.Add(made.Id);
                if (take && HasDonor && IsWeapon
                    && WeaponSpec.EffectiveCaliber(Gi, made) == WeaponSpec.EffectiveCaliber(Gi, Draft.Rec))
                {
                    WeaponEdit.ToggleType(Gi, main.S.Project, Draft.Rec, WeaponSpec.OwnRef(made.Id), true);
                    Log.Info("own weapon sheet: takes the new own ammo " + made.Sid);
                }
            }
            // Rebuilt even after a cancel, because a new own round of the caliber must now show as
            // a row.
            BuildAmmoRows();
            GearChanged();
            RaiseMany("SellAmmoLabel");
        }
        /// <summary>
        /// Sets an own magazine with the given count and then refreshes in the same way a magazine
        /// pick does.
        /// </summary>
        public void SetOwnMagazine(int count)
        {
            WeaponEdit.SetMagOwn(Gi, Draft.Rec, count);
            UpdateForks();
            foreach (var c in MagChoices) c.Update();
            FillGearNotes();
            RaiseGear();
        }

        /// <summary>
        /// The new-item entry with no base filter.
        /// </summary>
        public OwnSheetVm(MainVm m, Record donor) : this(m, donor, null) { }
        private string Lang { get { return Loc.I.Lang; } }
        // Own ammo made from this weapon's sheet.
        public readonly List<string> NestedAmmo = new List<string>();

        /// <summary>
        /// Any filter other than "weapon" or "ammo" counts as no filter. Without a project the
        /// draft lives on a Placeholder project until Finish rebinds it to a real one.
        /// </summary>
        public OwnSheetVm(MainVm m, Record donor, string filter) { main = m; Gi = m.S.Index; baseFilter = filter == "weapon" || filter == "ammo" ? filter : null; Filtered = baseFilter != null;
            Draft = new OwnDraft(Gi, m.S.Project ?? Placeholder(), donor);
            picking = donor == null;   // a new item picks a base; opening an existing one goes to the form
            // Rebuild builds the form first, then Search fills the picker for the current filter
            // and query.
            Rebuild();
            Search();
            Log.Info("own item sheet opened" + (donor == null ? "" : " on " + donor.Ref) + (baseFilter == null ? "" : ", bases: " + baseFilter));
        }

        /// <summary>
        /// Set only by this constructor; true when the sheet opened on one kind of base.
        /// </summary>
        public bool Filtered { get; private set; }

        /// <summary>
        /// Radio-style setters: only a true value acts, so unchecking one option does not reset the
        /// filter.
        /// </summary>
        public bool FilterWeapon { get { return baseFilter == "weapon"; } set { if (value) SetFilter("weapon"); } }
        public bool FilterAmmo { get { return baseFilter == "ammo"; } set { if (value) SetFilter("ammo"); } }
        public bool FilterAll { get { return baseFilter == null; } set { if (value) SetFilter(null); } }
        /// <summary>
        /// Changing the filter re-raises the title bindings that read baseFilter and runs the
        /// search again.
        /// </summary>
        private void SetFilter(string f)
        {
            if (baseFilter == f) return;
            baseFilter = f;
            Log.Info("own item sheet: bases " + (f ?? "all"));
            RaiseMany("FilterWeapon", "FilterAmmo", "FilterAll", "SheetTitle", "TitleGlyph", "TitleKind");
            Search();
        }

        /// <summary>
        /// A throwaway project so OwnDraft always has a project to reserve ids in before the real
        /// one exists.
        /// </summary>
        private static ZoneModStudio.Core.Edit.Project Placeholder()
        {
            return ZoneModStudio.Core.Edit.Project.Create("OwnDraft", "", "", "");
        }

        // Editing an existing item: resume at any step.
        public OwnSheetVm(MainVm m, OwnRecord existing, int step)
        {
            // The edit path uses m.S.Project directly, leaves picking false and the filter null,
            // and does not run Search.
            main = m; Gi = m.S.Index;
            Draft = new OwnDraft(Gi, m.S.Project, existing, step);
            Rebuild();
            Log.Info("own item sheet opened for " + existing.Id);
        }

        /// <summary>
        /// Editing any existing record, not building a new one.
        /// </summary>
        public bool IsEdit { get { return !Draft.IsNew; } }   // editing a mod item, not assembling a new one — drives the Save wording
        public bool IsNew { get { return Draft.IsNew; } }
        public int Step { get { return Draft.Step; } }

        public bool Technical { get { return main.Technical; } }
        /// <summary>
        /// Both the base and the cloned record must exist; most gear and preview bindings return
        /// empty values until then.
        /// </summary>
        public bool HasDonor { get { return Draft.Donor != null && Draft.Rec != null; } }
        public string DonorName { get { return HasDonor ? Draft.Donor.Display(Loc.I.Lang) : ""; } }
        public string DonorGlyph { get { return OwnOps.Glyph(Gi, Draft.Donor, Draft.Class); } }
        public string DonorKind { get { return Loc.Get(IsWeapon ? "own.kicker.weapon" : IsAmmo ? "own.kicker.ammo" : "own.kicker.item"); } }
        public string DonorText
        {
            get { return HasDonor ? DonorLine(Draft.Donor) : ""; }
        }
        public string DonorTech { get { return HasDonor ? Draft.Donor.Ref : ""; } }
        /// <summary>
        /// True when the draft says the base record comes from DLC.
        /// </summary>
        public bool DonorDlc { get { return HasDonor && Draft.DonorIsDlc; } }

        // The one summary line of a base: its class, then price and weight.
        public string DonorLine(Record r)
        {
            // A tree that cannot be read leaves tree null, and cost, weight and coupons then show
            // "—".
            CfgNode tree = null; try { tree = Gi.Tree(r); } catch (ZmsException) { }
            string cls = OwnDonors.ClassOfTree(tree);
            // Plain items show cost as a number; the weapon and ammo lines show it in coupon form.
            string cost = tree == null || tree.Leaf("Cost") == null ? "—" : OwnOps.Num(ValueLexer.Scalar(tree.Leaf("Cost")));
            string weight = tree == null || tree.Leaf("Weight") == null ? "—" : OwnOps.Num(ValueLexer.Scalar(tree.Leaf("Weight")));
            string coupons = tree == null || tree.Leaf("Cost") == null ? "—" : NumFmt.Coupons(ValueLexer.Scalar(tree.Leaf("Cost")), Loc.I.Lang);
            // Weapon lines add the caliber and rounds, with "—" and 0 when the weapon info or its
            // caliber is missing.
            if (cls == "weapon")
            {
                var w = WeaponInfo.Of(Gi, r);
                return Loc.F("wpn.base.line", OwnOps.ClassLabel(cls), w == null || w.Caliber == null ? "—" : WeaponKinds.CaliberLabel(w.Caliber, Loc.I.Lang), w == null ? 0 : w.RoundsIn, coupons, weight);
            }
            if (cls == "ammo")
                return Loc.F("ammo.base.line", WeaponKinds.CaliberLabel(WeaponKinds.Short(tree.Leaf("Caliber")), Loc.I.Lang), coupons, weight);
            // Plain items report how many effects the base carries.
            int effects = OwnDonors.EffectSids(tree).Count;
            return Loc.F("own.base.line", OwnOps.ClassLabel(cls), cost, weight, effects);
        }

        /// <summary>
        /// Going into picking refreshes the hits, so the list matches the current query and filter.
        /// </summary>
        public bool Picking { get { return picking; } set { if (Set(ref picking, value, "Picking")) { if (value) Search(); Raise("NotPicking"); } } }
        public bool NotPicking { get { return !picking; } }

        /// <summary>
        /// Null is stored as "", so Search can always trim it.
        /// </summary>
        public string BaseQuery
        {
            get { return baseQuery; }
            set { if (Set(ref baseQuery, value ?? "", "BaseQuery")) Search(); }
        }
        public ObservableCollection<OwnBaseHitVm> HitList { get { return Hits; } }
        public bool HasHits { get { return Hits.Count > 0; } }

        /// <summary>
        /// Scans item prototypes only. Records refused as the wrong kind never appear, and template
        /// refusals appear only in technical mode; other refusals stay in the list as refused hits.
        /// Names match on normalized display text; technical mode also matches the raw key without
        /// regard to case.
        /// </summary>
        public void Search()
        {
            Hits.Clear();
            if (Gi == null) return;
            var found = new List<OwnBaseHitVm>();
            string wn = GameIndex.Normalize(baseQuery.Trim());
            foreach (var r in Gi.Records)
            {
                if (r.Group != "ItemPrototypes") continue;
                string why = OwnDraft.Refusal(Gi, r);
                // && binds tighter than ||, so a kind refusal is always skipped and a template
                // refusal only outside technical mode.
                if (why == "own.refuse.kind" || why == "own.refuse.template" && !Technical) continue;
                if (baseFilter != null)
                {
                    var tree = WeaponKinds.Tree(Gi, r);
                    // The base's Type leaf must match the filter; a base without a tree is dropped
                    // whenever a filter is set.
                    if ((tree == null ? null : tree.Leaf("Type")) != (baseFilter == "weapon" ? "EItemType::Weapon" : "EItemType::Ammo")) continue;
                }
                string name = r.Display(Lang);
                // An empty query matches every record that passed the checks above.
                if (wn.Length == 0 || GameIndex.Normalize(name).IndexOf(wn, StringComparison.Ordinal) >= 0
                    || Technical && r.Key.IndexOf(baseQuery.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(new OwnBaseHitVm(this, r, why));
            }
            // Usable bases first, by name; refused ones after them, fewer of each.
            var usable = found.Where(h => !h.IsRefused).OrderBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase).Take(50);
            // With 120 usable and 30 refused matches the list holds 50 usable ones and then 10
            // refused ones.
            var refused = found.Where(h => h.IsRefused).OrderBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase).Take(10);
            foreach (var h in usable.Concat(refused)) Hits.Add(h);
            Raise("HasHits");
        }

        /// <summary>
        /// A refused hit only explains why. SetDonor can still refuse, using Draft.Problem or a
        /// default key; on success the problem clears, picking ends and the whole form is rebuilt
        /// for the new base.
        /// </summary>
        public void Pick(OwnBaseHitVm h)
        {
            if (h.Refusal != null)
            {
                SetProblem(Loc.F("own.refuse.why", h.Name, Loc.Get(h.Refusal)));
                return;
            }
            if (!Draft.SetDonor(h.R))
            {
                SetProblem(Loc.Get(Draft.Problem ?? "own.refuse.kind"));
                return;
            }
            SetProblem(null);
            Picking = false;
            Log.Info("own item base: " + h.R.Ref);
            Rebuild();   // picking a base rebuilds the form
        }

        /// <summary>
        /// Disabled once the record is frozen; a null record counts as not frozen.
        /// </summary>
        public ICommand ChangeBaseCmd { get { return new Cmd(() => Picking = !Picking, () => Draft.Rec?.Frozen != true); } }

        // Names and descriptions, per language, with the live count and the overflow flag.
        public string NameUk { get { return Draft.Text("uk", true); } set { SetText("uk", true, value); } }
        /// <summary>
        /// Every text setter goes through SetText, which stores null as "" and re-raises all
        /// text-related bindings together.
        /// </summary>
        public string NameEn { get { return Draft.Text("en", true); } set { SetText("en", true, value); } }
        public string DescUk { get { return Draft.Text("uk", false); } set { SetText("uk", false, value); } }
        public string DescEn { get { return Draft.Text("en", false); } set { SetText("en", false, value); } }
        private void SetText(string lang, bool name, string value)
        {
            Draft.SetText(lang, name, value ?? "");
            RaiseTexts();
        }

        /// <summary>
        /// Counts, problems, preview, keys and both step gates all derive from the four texts, so
        /// one list raises them all.
        /// </summary>
        private void RaiseTexts()
        {
            RaiseMany("NameUk", "NameEn", "DescUk", "DescEn", "NameUkCount", "NameEnCount", "DescUkCount", "DescEnCount",
                "NameUkProblem", "NameEnProblem", "DescUkProblem", "DescEnProblem", "HasRuLetters", "NeedsTranslate",
                "PreviewName", "PreviewDesc", "KeysLine", "CanNext", "CanFinish");
            Cmd.Requery();
        }

        /// <summary>
        /// A 12-character name gives the arguments 12 and 48; descriptions are shown against 600.
        /// </summary>
        private string Count(string lang, bool name) { return Loc.F("own.text.count", Draft.Text(lang, name).Length, name ? 48 : 600); }
        public string NameUkCount { get { return Count("uk", true); } }
        public string NameEnCount { get { return Count("en", true); } }
        public string DescUkCount { get { return Count("uk", false); } }
        public string DescEnCount { get { return Count("en", false); } }
        /// <summary>
        /// An empty text is not shown as an error here; CanNext blocks it instead. Any other
        /// problem key is localized.
        /// </summary>
        private string TextProblem(string lang, bool name)
        {
            string p = Draft.TextProblem(lang, name);
            if (p == "own.text.empty" && Draft.Text(lang, name).Length == 0) return null;   // empty is shown by CanNext, not as an error
            return p == null ? null : Loc.Get(p);
        }
        public string NameUkProblem { get { return TextProblem("uk", true); } }
        public string NameEnProblem { get { return TextProblem("en", true); } }
        public string DescUkProblem { get { return TextProblem("uk", false); } }
        public string DescEnProblem { get { return TextProblem("en", false); } }
        /// <summary>
        /// Checks only the Ukrainian name and description.
        /// </summary>
        public bool HasRuLetters { get { return OwnText.HasNonUkrainianLetters(NameUk) || OwnText.HasNonUkrainianLetters(DescUk); } }
        /// <summary>
        /// True while the English name still equals the transliteration just filled in; typing any
        /// other English name turns it off.
        /// </summary>
        public bool NeedsTranslate { get { return translitShown && NameEn == translitValue; } }
        private bool translitShown;
        private string translitValue;
        /// <summary>
        /// Offered only when a Ukrainian name exists and the English one is empty; it remembers the
        /// filled value for NeedsTranslate.
        /// </summary>
        public ICommand TranslitCmd { get { return new Cmd(() => { Draft.FillTranslit(); translitShown = true; translitValue = NameEn; RaiseTexts(); }, () => NameUk.Trim().Length > 0 && NameEn.Trim().Length == 0); } }

        /// <summary>
        /// Upper-cased in the UI culture, falling back to the generic title while the name is
        /// empty.
        /// </summary>
        public string PreviewName { get { return (NameUk.Length > 0 ? NameUk : Loc.Get("own.title")).ToUpper(Loc.Culture); } }
        public string PreviewDesc { get { return DescUk; } }
        /// <summary>
        /// Reads the record's current Weight value and adds the kilogram unit; empty when there is
        /// no base or no value.
        /// </summary>
        public string PreviewWeight { get { var v = HasDonor ? OwnEdit.Current(Gi, Draft.Rec, "item", "Weight") : null; return v == null ? "" : OwnOps.Num(ValueLexer.Scalar(v)) + " " + Loc.Get("own.unit.kg"); } }
        public string PreviewPrice
        {
            get
            {
                var v = HasDonor ? OwnEdit.Current(Gi, Draft.Rec, "item", "Cost") : null;
                return v == null ? "" : NumFmt.Coupons(ValueLexer.Scalar(v), Loc.I.Lang);
            }
        }
        /// <summary>
        /// Before the first save the sid is previewed as "Z" + OwnSid.Hex6 of the project id + "_"
        /// + a slug of the names. The first two preview keys are shown, plus a quest-key remark
        /// when the draft has that prefix.
        /// </summary>
        public string KeysLine
        {
            get
            {
                if (!HasDonor) return "";
                string sid = Draft.Rec.Sid ?? "Z" + OwnSid.Hex6(Draft.P.Id) + "_" + OwnSid.Slug(NameEn, NameUk);
                var keys = Draft.PreviewKeys(sid);
                string line = Loc.F("own.text.keys", keys[0] + ", " + keys[1]);
                return Draft.QuestPrefix ? line + " · " + Loc.Get("own.text.questkey") : line;
            }
        }

        public ObservableCollection<OwnGroupVm> GroupList { get { return Groups; } }
        public ObservableCollection<NoteVm> NoteList { get { return Notes; } }

        // ---- where: traders and stashes ------------------------------------

        public void SetPending(string stashId, int count)
        {
            // Only remembered here; Finish writes the placement after the record is committed.
            PendingStash = stashId;
            PendingCount = count;
            Log.Info("own item sheet: put " + count + " in " + (stashId == "new" ? "a new stash" : "stash " + stashId) + " when saved");
            RaiseWhere();
        }
        /// <summary>
        /// Enabled only while a placement is waiting.
        /// </summary>
        public ICommand ClearPendingCmd
        {
            get { return new Cmd(() => { PendingStash = null; PendingCount = 0; RaiseWhere(); }, () => PendingStash != null); }
        }
        /// <summary>
        /// Opens the stash picker, which can call SetPending on this sheet.
        /// </summary>
        public ICommand PickStashCmd
        {
            get { return new Cmd(() => { main.Dialog = new StashPickVm(main, this); }, () => HasDonor); }
        }
        /// <summary>
        /// Existing stashes holding the record come first, each with the sum of its entries for
        /// this record; two entries of 3 and 2 give 5. The pending placement follows: "new" uses
        /// the new-stash label without its trailing ellipsis, and a stash id the project cannot
        /// find gives an empty StashRecord.
        /// </summary>
        public List<string> StashLines
        {
            get
            {
                var lines = new List<string>();
                var p = main.S.Project;
                if (p != null && Draft.Rec != null)
                {
                    foreach (StashRecord s in StashOps.Holding(p, Draft.Rec.Id))
                    {
                        int n = s.Items.Where(i => i.RecordId == Draft.Rec.Id).Sum(i => i.Count);
                        lines.Add(Loc.F("own.where.stashcount", s.Title(Lang), n));
                    }
                }
                if (PendingStash != null)
                {
                    StashRecord pending = PendingStash == "new" || p == null ? null : new StashRecord(p.FindRecord(PendingStash) ?? new JObject());
                    string title = pending == null ? Loc.Get("own.where.newstash").TrimEnd('…') : pending.Title(Lang);
                    lines.Add(Loc.F("own.where.stashcount", title, PendingCount));
                }
                return lines;
            }
        }
        public bool HasStashLines { get { return StashLines.Count > 0; } }
        public bool NoStashLines { get { return !HasStashLines; } }
        /// <summary>
        /// True when there are no trader rows and no stash lines to show.
        /// </summary>
        public bool WhereNone { get { return (Where == null || Where.NoRows) && !HasStashLines; } }
        /// <summary>
        /// Names the step that holds the traders, 05 for weapons and 04 for others.
        /// </summary>
        public string WhereNoneLine { get { return Loc.F("own.where.none", IsFive ? "05" : "04"); } }
        public bool HasTraders { get { return Where != null && Where.HasRows; } }
        /// <summary>
        /// Weapon and ammo sheets also count as tagged when the gate view says so.
        /// </summary>
        public bool Tagged
        {
            get
            {
                if (OwnUi.Tagged(main)) return true;
                return (IsWeapon || IsAmmo) && WeaponGates.Tagged(main.S.Index == null ? null : main.S.Index.GateView);
            }
        }
        /// <summary>
        /// Also runs WhereChangedD, which may switch on the ammo sale once traders exist.
        /// </summary>
        private void RaiseWhere()
        {
            RaiseMany("StashLines", "HasStashLines", "NoStashLines", "WhereNone", "HasTraders", "Where");
            WhereChangedD();
            Cmd.Requery();
        }

        // ---- the form --------------------------------------------------------

        private void Rebuild()
        {
            // The picture of the form is dropped completely, including row problems, since the new
            // base may declare other fields.
            Groups.Clear();
            badRows.Clear();
            // The where list is built only with a base; its lambdas read Draft.P and the cost each
            // time they are called.
            WhereListVm where = null;
            if (HasDonor)
            {
                where = new WhereListVm(main, Draft.Rec.Raw, () => Draft.P, () => WhereOps.CostOf(Gi, Draft.Rec.Raw));
                where.Changed = RaiseWhere;
                where.Back = this;
            }
            Where = where;
            // Weapons and ammo build their own groups and gear and return here, skipping the
            // plain-item groups and notes.
            if (HasDonor && (IsWeapon || IsAmmo))
            {
                RebuildD();
                UpdateForks();
                RaiseAll();
                Cmd.Requery();
                return;
            }
            // Plain items keep no gear or kind lists.
            ClearD();
            if (HasDonor)
            {
                var item = new OwnGroupVm { Title = Loc.Get("own.group.item") };
                OwnGroupVm protection = null;
                // Only fields the base declares (a non-null vanilla value) get rows; the
                // protection group is made only when a protection field appears.
                foreach (OwnFieldDef f in OwnFields.ItemFieldsFor(Draft.Class))
                {
                    if (OwnEdit.Vanilla(Gi, Draft.Rec, "item", f.Path) == null) continue;
                    if (f.Group == "protection")
                    {
                        if (protection == null) protection = new OwnGroupVm { Title = Loc.Get("own.group.protection") };
                        protection.Rows.Add(new OwnFieldRowVm(this, f, "item"));
                    }
                    else item.Rows.Add(new OwnFieldRowVm(this, f, "item"));
                }
                Groups.Add(item);
                if (protection != null) Groups.Add(protection);
                var effectFields = OwnFields.EffectFieldsFor(Draft.Class);
                if (effectFields.Count > 0)
                {
                    // Each effect with a tree gets its own group, titled by its label when its
                    // name key resolves to non-empty text, else by number: index 0 reads as 1.
                    foreach (OwnPart part in OwnEdit.Effects(Gi, Draft.Rec))
                    {
                        if (part.Tree == null) continue;
                        var g = new OwnGroupVm
                        {
                            Title = part.NameKey != null && !string.IsNullOrEmpty(Gi.Loc(Lang).Get(part.NameKey))
                                ? Loc.F("own.group.effect", Draft.EffectLabel(part, Lang))
                                : Loc.F("own.group.effect.n", part.Index + 1)
                        };
                        // Duration and charges are only asked for when the effect has either of them.
                        bool idle = ValueLexer.Scalar(part.Tree.Leaf("Duration") ?? "0") == 0d && ValueLexer.Scalar(part.Tree.Leaf("Charges") ?? "0") == 0d;
                        foreach (OwnFieldDef f in effectFields)
                        {
                            // Duration and charges rows are left out when both are 0 or missing on
                            // the effect.
                            if ((f.Id == "effect.duration" || f.Id == "effect.charges") && idle) continue;
                            if (part.Tree.Find(f.Path) != null) g.Rows.Add(new OwnFieldRowVm(this, f, part.Rec));
                        }
                        // An effect that offers no declared field adds no empty group.
                        if (g.Rows.Count > 0) Groups.Add(g);
                    }
                }
                // The explosion group appears only when the class has explosion fields and the
                // base has an explosion part.
                var explosionFields = OwnFields.ExplosionFieldsFor(Draft.Class);
                OwnPart explosion = explosionFields.Count > 0 ? OwnEdit.Explosion(Gi, Draft.Rec) : null;
                if (explosion != null)
                {
                    var g = new OwnGroupVm { Title = Loc.Get("own.group.explosion") };
                    foreach (OwnFieldDef f in explosionFields)
                        if (explosion.Tree.Find(f.Path) != null) g.Rows.Add(new OwnFieldRowVm(this, f, "explosion"));
                    Groups.Add(g);
                }
            }
            // Forks are marked once all the groups exist.
            UpdateForks();
            Notes.Clear();
            // Every plain item gets the shared note; class-specific and DLC notes follow.
            Notes.Add(new NoteVm { Kind = "info", TextKey = "own.shared" });
            if (Draft.Class == "grenade") Notes.Add(new NoteVm { Kind = "info", TextKey = "own.grenade.wheel" });
            else if (Draft.Class == "armour") Notes.Add(new NoteVm { Kind = "caution", TextKey = "own.armour.tech" });
            else if (Draft.Class == "artifact") Notes.Add(new NoteVm { Kind = "info", TextKey = "own.artifact.noanomaly" });
            if (DonorDlc) Notes.Add(new NoteVm { Kind = "info", TextKey = "own.needs.dlc1" });
            RaiseAll();
            Cmd.Requery();
        }

        /// <summary>
        /// Plain items: a group is forked when its first row edits a non-item record that is in the
        /// active forks list. The note names the explosion or the matching effect by its label.
        /// </summary>
        private void UpdateForks()
        {
            if (!HasDonor) return;
            List<string> active = OwnEdit.ActiveForks(Draft.Rec);
            if (IsWeapon || IsAmmo)
            {
                UpdateForksD(active);
                return;
            }
            foreach (var g in Groups)
            {
                var first = g.Rows.FirstOrDefault();
                bool forked = first != null && first.Rec != "item" && active.Contains(first.Rec);
                g.SetFork(forked ? Loc.F("own.forked", first.Rec == "explosion"
                    ? Loc.Get("own.group.explosion").ToLower(Loc.Culture)
                    : Draft.EffectLabel(OwnEdit.Effects(Gi, Draft.Rec).First(e => e.Rec == first.Rec), Lang)) : null);
            }
        }

        /// <summary>
        /// Re-checks forks, price and weight previews and both step gates after a field value
        /// changes.
        /// </summary>
        public void FieldsChanged()
        {
            UpdateForks();
            RaiseMany("PreviewPrice", "PreviewWeight", "CanNext", "CanFinish");
            Cmd.Requery();
        }

        /// <summary>
        /// Adding a bad row twice still counts once, and removing a row that was never bad changes
        /// nothing.
        /// </summary>
        public void RowProblem(OwnFieldRowVm row, bool bad)
        {
            if (bad) badRows.Add(row);
            else badRows.Remove(row);
            Draft.Problem = badRows.Count > 0 ? "own.f.bad" : null;
            RaiseMany("CanNext", "CanFinish");
            Cmd.Requery();
        }

        public string Problem { get { return problem; } }
        public bool HasProblem { get { return problem != null; } }
        /// <summary>
        /// Null clears the message and hides it.
        /// </summary>
        private void SetProblem(string p)
        {
            problem = p;
            RaiseMany("Problem", "HasProblem");
        }

        public bool CanNext { get { return Draft.CanNext; } }
        /// <summary>
        /// A read-only project blocks saving; a missing project does not, because Finish can create
        /// one first.
        /// </summary>
        public bool CanFinish { get { return Draft.CanFinish && badRows.Count == 0 && main.S.Project?.ReadOnly != true; } }

        /// <summary>
        /// Disabled on the last step, while the draft cannot advance, and while the base picker is
        /// open.
        /// </summary>
        public ICommand NextCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    if (Draft.Next())
                    {
                        Log.Info("own item sheet: step " + Draft.Step);
                        Picking = false;
                        RaiseSteps();
                    }
                }, () => Step < Draft.Steps && Draft.CanNext && !Picking);
            }
        }
        /// <summary>
        /// Draft.Back decides whether a step back happened; bindings are raised only then.
        /// </summary>
        public ICommand BackCmd
        {
            get { return new Cmd(() => { if (Draft.Back()) RaiseSteps(); }, () => Step > 1); }
        }
        /// <summary>
        /// Jumps directly to a step, as when an edit resumes.
        /// </summary>
        public void GoTo(int step)
        {
            Draft.GoTo(step);
            RaiseSteps();
        }
        /// <summary>
        /// Clears the one-off gear note so a message from an earlier pick does not carry over to
        /// another step.
        /// </summary>
        private void RaiseSteps()
        {
            gearNote = null;
            RaiseMany("Step", "IsStep1", "IsStep2", "IsStep3", "IsStep4", "Tone1", "Tone2", "Tone3", "Tone4", "Tone5",
                "SellAmmoLabel", "WhereNoSellLine", "HasWhereNoSell", "IsGearStep", "IsWhereStep", "IsKindStep",
                "GearProblemText", "HasGearProblem", "CanNext", "CanFinish", "IsLast", "NotLast", "PreviewPrice", "PreviewWeight", "KeysLine");
            Cmd.Requery();
        }

        /// <summary>
        /// Rebuilding re-reads every localized label, and Search refreshes the display names in the
        /// hits.
        /// </summary>
        public void Relocalize()
        {
            Rebuild();
            Search();
        }

        /// <summary>
        /// Step 3 is the kind step for ammo and the numbers step for everything else.
        /// </summary>
        public string Step3Label { get { return Loc.Get(IsAmmo ? "ammo.step.kind" : "own.step.numbers"); } }
        public string ExpText { get { return Loc.Get(IsWeapon || IsAmmo ? "wpn.exp" : "own.exp"); } }

        // ---- gear step bindings ----------------------------------------------

        public string GearProblemText
        {
            get
            {
                // Shown only on the gear or kind step; a one-off gearNote wins over the draft's
                // own gear problem.
                if (!IsGearStep && !IsKindStep) return null;
                if (gearNote != null) return Loc.Get(gearNote);
                string p = HasDonor ? Draft.GearProblem : null;
                return p == null ? null : Loc.Get(p);
            }
        }
        public bool HasGearProblem { get { return GearProblemText != null; } }
        public ObservableCollection<WorldChoiceVm> CaliberList { get { return CaliberChoices; } }
        public ObservableCollection<OwnCheckVm> AmmoList { get { return AmmoRows; } }
        public ObservableCollection<WorldChoiceVm> MagList { get { return MagChoices; } }
        public ObservableCollection<OwnFieldRowVm> MagRowList { get { return MagRows; } }
        public ObservableCollection<OwnSlotVm> SlotList { get { return Slots; } }
        public ObservableCollection<OwnCheckVm> PreList { get { return PreRows; } }
        public ObservableCollection<NoteVm> GearNoteList { get { return GearNotes; } }
        public ObservableCollection<NoteVm> CaliberNoteList { get { return CaliberNotes; } }
        public ObservableCollection<NoteVm> PreNoteList { get { return PreNotes; } }
        public ObservableCollection<WorldChoiceVm> KindList { get { return KindChoices; } }
        public ObservableCollection<WorldChoiceVm> ShotList { get { return ShotChoices; } }
        /// <summary>
        /// True only for the caliber that offers shot or slug choices.
        /// </summary>
        public bool HasShot { get { return ShotChoices.Count > 0; } }
        /// <summary>
        /// Shown only after a shot or slug pick moved the ammo onto another base.
        /// </summary>
        public string ShotBaseLine
        {
            get
            {
                if (!HasDonor || !IsAmmo || Draft.ShotRebased == null) return null;
                return Loc.F("ammo.shot.rebase", Quotes.Inner(Draft.Donor.Display(Lang), Lang));
            }
        }
        /// <summary>
        /// Both are false without weapon info, so neither magazine layout shows.
        /// </summary>
        public bool HasMag { get { return Info != null && Info.HasMag; } }
        public bool NoMag { get { return Info != null && !Info.HasMag; } }
        /// <summary>
        /// The count row shows for a weapon with no magazine, or when its magazine is set to own.
        /// </summary>
        public bool ShowMagRow { get { return Info != null && (!Info.HasMag || WeaponSpec.MagMode(Draft.Rec) == "own"); } }
        public bool HasSlots { get { return Slots.Count > 0; } }
        public bool HasTree { get { return Info != null && Info.Tree.Count > 0; } }
        /// <summary>
        /// Recomputed on every read; null unless the sheet holds a weapon with a base.
        /// </summary>
        private WeaponInfo Info { get { return !HasDonor || !IsWeapon ? null : WeaponSpec.Info(Gi, Draft.Rec); } }
        public string CaliberSame
        {
            get { return Info != null ? Loc.F("wpn.cal.same", WeaponKinds.CaliberLabel(Info.Caliber, Lang)) : ""; }
        }
        /// <summary>
        /// True once a caliber other than the base's is set on the record.
        /// </summary>
        public bool CaliberOther { get { return HasDonor && IsWeapon && WeaponSpec.Caliber(Draft.Rec) != null; } }
        public string CaliberLine
        {
            get
            {
                if (Info == null) return "";
                string cal = WeaponSpec.Caliber(Draft.Rec);
                return Loc.F("wpn.cal.pick", cal == null ? CaliberSame : WeaponKinds.CaliberLabel(cal, Lang));
            }
        }
        /// <summary>
        /// Stays open while another caliber is chosen, whatever caliberOpen holds.
        /// </summary>
        public bool CaliberOpen
        {
            get { return caliberOpen || CaliberOther; }
            set { caliberOpen = value; RaiseMany("CaliberOpen", "CaliberClosed"); }
        }
        public bool CaliberClosed { get { return !CaliberOpen; } }
        public ICommand CaliberOtherCmd { get { return new Cmd(() => { CaliberOpen = true; }, () => HasDonor && IsWeapon); } }
        /// <summary>
        /// The setter writes the flag into the record and re-raises through FieldsChanged, as a
        /// field edit does.
        /// </summary>
        public bool UiBars
        {
            get { return HasDonor && IsWeapon && WeaponSpec.UiBars(Draft.Rec); }
            set
            {
                if (!HasDonor || !IsWeapon) return;
                WeaponEdit.SetUiBars(Gi, Draft.Rec, value);
                Log.Info("own weapon sheet: tooltip bars " + (value ? "on" : "off"));
                FieldsChanged();
                Raise("UiBars");
            }
        }
        /// <summary>
        /// Unchecking with upgrades already set clears them from the record and their notes as
        /// well; checking only opens the section.
        /// </summary>
        public bool PreShown
        {
            get { return preShown || HasDonor && IsWeapon && WeaponSpec.PreUpgrades(Draft.Rec).Count > 0; }
            set
            {
                preShown = value;
                if (!value && HasDonor && IsWeapon && WeaponSpec.PreUpgrades(Draft.Rec).Count > 0)
                {
                    WeaponEdit.SetPreUpgrades(Gi, Draft.Rec, null);
                    PreNotes.Clear();
                    GearChanged();
                }
                Raise("PreShown");
            }
        }
        /// <summary>
        /// Any write marks the choice as the player's, even one that does not change the value.
        /// </summary>
        public bool SellAmmo
        {
            get { return sellAmmo; }
            set
            {
                sellTouched = true;
                if (Set(ref sellAmmo, value, "SellAmmo"))
                {
                    Log.Info("own weapon sheet: sell ammo too " + (value ? "on" : "off"));
                    RaiseMany("WhereNoSellLine", "HasWhereNoSell");
                }
            }
        }

        /// <summary>
        /// Falls back to the generic label when the ammo name cannot be found.
        /// </summary>
        public string SellAmmoLabel
        {
            get
            {
                // The ammo's own name, so the sheet says WHICH round it decides about.
                string ammo = IsWeapon && HasDonor ? WeaponSales.AmmoName(Gi, main.S.Project, Draft.Rec, Lang) : null;
                return ammo != null ? Loc.F("wpn.where.ammo.named", Quotes.Inner(ammo, Lang), 30, 90) : Loc.Get("wpn.where.ammo");
            }
        }

        // Nobody carries the caliber: no game weapon takes it and no trader sells it.
        private bool NoSeller
        {
            get
            {
                // Only weapons with a base can lack a seller.
                if (!IsWeapon || !HasDonor) return false;
                string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
                return !WeaponCatalog.Of(Gi).HasWeaponFor(cal) && !WeaponCatalog.Sold(Gi, cal);
            }
        }
        /// <summary>
        /// The warning goes away once the player sells the ammo too and at least one trader exists.
        /// </summary>
        public string WhereNoSellLine
        {
            get { return NoSeller && !(SellAmmo && HasTraders) ? Loc.F("wpn.where.nosell", WeaponKinds.CaliberLabel(WeaponSpec.EffectiveCaliber(Gi, Draft.Rec), Lang)) : null; }
        }
        public bool HasWhereNoSell { get { return WhereNoSellLine != null; } }
        /// <summary>
        /// Runs on each where-list change and re-raises the sale bindings even when nothing flips.
        /// </summary>
        private void WhereChangedD()
        {
            // Only when the player hasn't decided either way; the player's choice always wins.
            if (IsWeapon && NoSeller && HasTraders && !sellTouched && !sellAmmo)
            { sellAmmo = true; Log.Info("own weapon sheet: nobody sells this caliber, the ammo is sold too"); }
            RaiseMany("SellAmmo", "SellAmmoLabel", "WhereNoSellLine", "HasWhereNoSell");
        }

        /// <summary>
        /// Empties every weapon and ammo list so a rebuild or a plain item starts from nothing.
        /// </summary>
        private void ClearD()
        { CaliberChoices.Clear(); AmmoRows.Clear(); MagChoices.Clear(); MagRows.Clear(); Slots.Clear(); PreRows.Clear(); GearNotes.Clear(); CaliberNotes.Clear(); KindChoices.Clear(); ShotChoices.Clear(); }

        /// <summary>
        /// Makes a group of the listed field ids, with a row only for fields the base declares.
        /// Some ids get a hint, and the cost row on ammo gets its own label.
        /// </summary>
        private OwnGroupVm Group(string titleKey, params string[] ids)
        {
            var g = new OwnGroupVm { Title = Loc.Get(titleKey) };
            foreach (string id in ids)
            {
                OwnFieldDef f = OwnFields.Get(id);
                if (f == null || OwnEdit.Vanilla(Gi, Draft.Rec, f.Rec, f.Path) == null) continue;   // not declared by the base, no row
                var row = new OwnFieldRowVm(this, f, f.Rec);
                if (id == "weapon.recoil") row.Hint = Loc.Get("wpn.f.recoil.hint");
                else if (id == "weapon.spread") row.Hint = Loc.Get("wpn.f.spread.hint");
                else if (id == "item.durability") row.Hint = Loc.Get("wpn.f.durability.hint");
                else if (id == "weapon.armorPiercing" || id == "ammo.pierce") row.Hint = Loc.Get("wpn.f.pierce.hint");
                else if (id == "item.cost" && IsAmmo) row.LabelKey = "own.f.ammo.cost";
                g.Rows.Add(row);
            }
            return g;
        }

        /// <summary>
        /// Ammo needs the mods' universe to tell free kinds from taken ones. A read failure is
        /// logged and leaves Universe null; the form is still built.
        /// </summary>
        private void RebuildD()
        {
            ClearD();
            if (IsAmmo && Draft.Universe == null && main.S.Index != null)
                try { Draft.Universe = OwnOps.Universe(main.S); }
                catch (ZmsException e) { Log.Warn("own ammo sheet: the code check could not read the mods: " + e.Message); }
            if (IsWeapon)
            {
                // Only on the first build: whether the weapon's ammo is sold comes from the mod when editing.
                if (!sellInit)
                {
                    sellInit = true;
                    // New weapons start with the sale off; an existing weapon starts from what the
                    // mod already sells.
                    sellWas = IsEdit && main.S.Project != null && WeaponSales.Selling(Gi, main.S.Project, Draft.Rec);
                    sellAmmo = sellWas;
                    // Taken before any gear edit, as the reference for the saved-parts note.
                    openedGear = GearKey();
                }
                Groups.Add(Group("own.group.item", "item.cost", "item.weight", "item.durability"));
                Groups.Add(Group("wpn.group.shoot", "weapon.damage", "weapon.armorPiercing", "weapon.rpm", "weapon.recoil", "weapon.spread"));
                Groups.Add(Group("wpn.group.more", "weapon.wear"));
                BuildGear();
            }
            else
            {
                Groups.Add(Group("own.group.item", "item.cost", "item.weight"));
                Groups.Add(Group("wpn.ammo", "ammo.damage", "ammo.pierce", "ammo.wear", "ammo.recoil", "ammo.spread", "ammo.pack"));
                BuildKinds();
            }
            Notes.Clear();
            Notes.Add(new NoteVm { Kind = "info", TextKey = IsWeapon ? "wpn.shared" : "own.shared" });
            // Names up to four distinct other weapons that share this one's item model and mesh.
            var wi = Info;
            if (wi != null)
            {
                var takers = WeaponCatalog.Of(Gi).SameModel(wi.Item, wi.Mesh).Select(r => WeaponNames.Plain(r, Lang)).Where(n => !String.IsNullOrEmpty(n)).Distinct().Take(4).ToList();
                if (takers.Count > 0) Notes.Add(new NoteVm { Kind = "info", TextKey = "wpn.samemodel", Args = new object[] { string.Join(", ", takers.Select(n => Quotes.Q(n, Lang)).ToArray()) } });
            }
            if (DonorDlc) Notes.Add(new NoteVm { Kind = "info", TextKey = "own.needs.dlc1" });
        }

        /// <summary>
        /// Joins magazine key, caliber and sorted built-in keys with "|", such as
        /// "own|&lt;caliber&gt;|a,b"; sorting makes part order irrelevant.
        /// </summary>
        private string GearKey()
        {
            if (!HasDonor || !IsWeapon) return null;
            return MagKey() + "|" + WeaponSpec.Caliber(Draft.Rec) + "|" + string.Join(",", WeaponSpec.Builtins(Draft.Rec).Select(b => b.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray());
        }

        // ---- ammo kind ---------------------------------------------------------

        private void BuildKinds()
        {
            // Starts from the free kinds. The record's own kind is added at the front only when it
            // is neither free nor taken by another record.
            string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
            var kinds = WeaponSpec.FreeTypes(Gi, Draft.P, Draft.Universe, cal, Draft.Rec.Id);
            string kind = WeaponSpec.AmmoType(Draft.Rec);
            if (kind != null && !kinds.Contains(kind) && !WeaponSpec.TakenTypes(Gi, Draft.P, Draft.Universe, cal, Draft.Rec.Id).Contains(kind)) kinds.Insert(0, kind);   // the prototype's own kind is always offerable
            foreach (string k in kinds)
            {
                // Each pick writes the kind, refreshes every choice so only one shows as current,
                // and re-raises the gear bindings.
                KindChoices.Add(new WorldChoiceVm { Key = k, Group = "AmmoKind", Label = Loc.Get(WeaponKinds.TypeKey(k)) + (k == "Incendiary" ? " · " + Loc.Get("ammo.kind.untested") : ""), Current = () => WeaponSpec.AmmoType(Draft.Rec), Pick = k2 => { WeaponEdit.SetAmmoType(Gi, Draft.Rec, k2); Log.Info("own ammo sheet: kind " + k2); foreach (var kc in KindChoices) kc.Update(); RaiseGear(); } });
            }
            // Shot or slug for the A012 caliber.
            if (cal == "A012")
            foreach (string[] o in new[] { new[] { "P012", "ammo.shot" }, new[] { "P012F", "ammo.slug" } })
            { string proj = o[0]; ShotChoices.Add(new WorldChoiceVm { Key = proj, Group = "AmmoShot", Label = Loc.Get(o[1]), Current = () => WeaponSpec.AmmoProjectile(Draft.Rec), Pick = p => PickShot(p) }); }
        }

        /// <summary>
        /// Compares the base key before and after SetShot, because choosing shot or slug can move
        /// the ammo onto another base.
        /// </summary>
        private void PickShot(string projectile)
        {
            string donor0 = Draft.Donor == null ? null : Draft.Donor.Key;
            bool ok = Draft.SetShot(projectile);
            Log.Info("own ammo sheet: " + (projectile == "P012" ? "buckshot" : "slug") + (ok ? "" : " refused: " + Draft.Problem)
                + (Draft.Donor != null && Draft.Donor.Key != donor0 ? ", the base is now " + Draft.Donor.Key : ""));
            // A new base means the whole form comes back from it.
            if (Draft.Donor != null && Draft.Donor.Key != donor0) { Rebuild(); return; }
            foreach (var c in ShotChoices) c.Update();
            RaiseGear();
        }

        // ---- step 4: the weapon's caliber, ammo, magazine, parts and pre-fitted upgrades ----

        private void BuildGear()
        {
            // No weapon info means no gear step lists at all.
            var wi = Info;
            if (wi == null) return;
            string cur = WeaponNames.Plain(wi.Item, Lang);
            // The first caliber choice, with key "", stands for the base caliber and clears any
            // override.
            CaliberChoices.Add(new WorldChoiceVm { Key = "", Group = "WpnCal", Label = CaliberSame, Current = () => WeaponSpec.Caliber(Draft.Rec) ?? "", Pick = k => PickCaliber(null) });
            var cat = WeaponCatalog.Of(Gi);
            foreach (string cal in WeaponSpec.CalibersOffered(Gi))
            {
                // The base caliber is skipped because the first choice already covers it.
                if (cal == wi.Caliber) continue;
                string label = WeaponKinds.CaliberLabel(cal, Lang);
                // Calibers no game weapon uses are marked, and also marked unsold when no trader
                // sells them.
                if (!cat.HasWeaponFor(cal)) label += " · " + Loc.Get("wpn.cal.nogun") + (WeaponCatalog.Sold(Gi, cal) ? "" : "; " + Loc.Get("wpn.cal.nosell"));
                CaliberChoices.Add(new WorldChoiceVm { Key = cal, Group = "WpnCal", Label = label, Current = () => WeaponSpec.Caliber(Draft.Rec) ?? "", Pick = k => PickCaliber(k) });
            }
            BuildAmmoRows();
            MagChoices.Clear();
            MagRows.Clear();
            // Magazine choices are keep-base, own, then each game magazine keyed "game:" + its
            // attach; PickMag strips the 5-character prefix again.
            if (wi.HasMag)
            {
                string baseMag = WeaponNames.Magazine(wi.Mag, cur, Lang, Technical);
                MagChoices.Add(new WorldChoiceVm { Key = "base", Group = "WpnMag", Label = Loc.F("wpn.mag.keep", baseMag + " · " + wi.MagCount.ToString(CultureInfo.InvariantCulture)), Current = MagKey, Pick = k => PickMag(k) });
                MagChoices.Add(new WorldChoiceVm { Key = "own", Group = "WpnMag", Label = Loc.Get("wpn.mag.own").TrimEnd(':') + " (" + Loc.F("wpn.mag.base", wi.MagCount) + ")", Current = MagKey, Pick = k => PickMag(k) });
                foreach (WElem m in WeaponSpec.Magazines(Gi, wi))
                {
                    var r = WeaponKinds.Find(Gi, m.FromLayer, "ItemPrototypes", m.Attach);
                    string from = ItemName(m.FromItem, m.FromLayer);
                    string label = Loc.Get("wpn.mag.game") + " " + WeaponNames.Magazine(r, m.Donor ? cur : from, Lang, Technical) + " · " + m.MaxAmmo.ToString(CultureInfo.InvariantCulture) + (m.Donor ? "" : " · " + Loc.F("wpn.part.from", from)) + (m.DlcOnly && !wi.DlcOnly(Gi) ? " · DLC1" : "");
                    MagChoices.Add(new WorldChoiceVm { Key = "game:" + m.Attach, Group = "WpnMag", Label = label, Current = MagKey, Pick = k => PickMag(k) });
                }
                MagRows.Add(new OwnFieldRowVm(this, OwnFields.Get("weapon.magazine"), "mag"));
            }
            else MagRows.Add(new OwnFieldRowVm(this, OwnFields.Get("weapon.maxammo"), "setup"));
            // Slots with no offered alternative are left out.
            var offered = WeaponSpec.Offered(Gi, wi);
            foreach (string slot in WeaponKinds.BuiltinSlots)
            {
                var choices = offered.Where(e => e.Slot == slot).ToList();
                if (choices.Count == 0) continue;   // no alternative offered → nothing to ask
                var grp = new OwnSlotVm { Slot = slot, Title = Loc.Get(WeaponKinds.SlotKey(slot)) };
                string ownedAttach = WeaponSpec.BaseBuiltin(Gi, wi, slot);
                var baseR = ownedAttach == null ? null : WeaponKinds.Find(Gi, wi.Setup.Layer, "ItemPrototypes", ownedAttach);
                string slot2 = slot;
                // The first slot choice, with key "", means the base's part or no part; it clears
                // the built-in for the slot.
                grp.Choices.Add(new WorldChoiceVm { Key = "", Group = "WpnSlot" + slot, Label = ownedAttach == null ? Loc.Get("wpn.part.none") : Loc.Get("wpn.part.base") + " (" + WeaponNames.Part(baseR, slot, 1, Lang, Technical) + ")", Current = () => SlotKey(slot2), Pick = k => PickPart(slot2, null) });
                // Numbering starts at 1 for the base part, so the first alternative reads as 2.
                int n = 1;
                foreach (var e in choices)
                {
                    // The base's own attachment is already the first choice and is not repeated.
                    if (e.Attach == ownedAttach) continue;
                    n++;
                    var r = WeaponKinds.Find(Gi, e.FromLayer, "ItemPrototypes", e.Attach);
                    var notes = new List<string>();
                    if (!e.Donor) notes.Add(Loc.F("wpn.part.from", ItemName(e.FromItem, e.FromLayer)));
                    if (e.Gated) notes.Add(Loc.Get("wpn.part.gated"));
                    if (WeaponSpec.RailPartner(Gi, e) != null) notes.Add(Loc.Get("wpn.part.rail"));
                    if (e.DlcOnly && !wi.DlcOnly(Gi)) notes.Add("DLC1");
                    WElem e2 = e;
                    grp.Choices.Add(new WorldChoiceVm { Key = e.Key, Group = "WpnSlot" + slot, Label = WeaponNames.Part(r, slot, n, Lang, Technical) + (notes.Count == 0 ? "" : " · " + string.Join(" · ", notes.ToArray())), Current = () => SlotKey(slot2), Pick = k => PickPart(slot2, e2) });
                }
                Slots.Add(grp);
            }
            PreRows.Clear();
            // Upgrades are numbered from 1 in tree order so unnamed ones stay distinct.
            int t = 0;
            foreach (string sid in wi.Tree)
            {
                string s = sid;
                t++;
                PreRows.Add(new OwnCheckVm { Label = UpgradeName(s, t), AutoId = "WpnPre:" + s, Tip = Technical ? s : null, Get = () => WeaponSpec.PreUpgrades(Draft.Rec).Contains(s), SetTo = on => PickPre(s, on) });
            }
            FillGearNotes();
        }

        // A part's or a magazine's name: the card's own name, else its key in technical mode,
        // else the generic weapon word.
        private string ItemName(string key, string layer)
        {
            // Looks in the given layer, "base" when it is null, then falls back to the base layer.
            var r = key == null ? null : Gi.Get(layer ?? "base", "ItemPrototypes", key) ?? Gi.Get("base", "ItemPrototypes", key);
            string n = WeaponNames.Plain(r, Lang);
            return Quotes.Inner(n ?? (Technical ? key : null) ?? Loc.Get("wpn.nice.weapon"), Lang);
        }

        // An upgrade's name from its card Text through the game's own tables; `index` is its place
        // in the weapon's tree, so two unnamed upgrades read as two.
        public string UpgradeName(string sid)
        {
            var wi = Info;
            // An sid not found in the tree gets index 0, since IndexOf returns -1.
            int index = wi == null ? 0 : wi.Tree.IndexOf(sid) + 1;
            return UpgradeName(sid, index);
        }
        private string UpgradeName(string sid, int index)
        {
            // Upgrade records are always read from the base layer.
            var r = Gi.Get("base", "UpgradePrototypes", sid);
            var node = WeaponKinds.Tree(Gi, r);
            string text = node == null ? null : node.Leaf("Text");
            return WeaponNames.Upgrade(text == null ? null : Gi.Loc(Lang).Get(text), sid, index, Lang, Technical);
        }

        // Ammo rows: the game's rounds of the weapon's caliber, then the mod's own rounds of it.
        private void BuildAmmoRows()
        {
            // Rows are keyed by ammo type for game rounds and by OwnSid reference for own rounds;
            // a box reads as checked when that key is among the weapon's entries.
            AmmoRows.Clear();
            string cal = WeaponSpec.EffectiveCaliber(Gi, Draft.Rec);
            var cat = WeaponCatalog.Of(Gi);
            foreach (string type in cat.VanillaTypes(cal))
            {
                string key = type;
                AmmoRec a;
                cat.Pairs.TryGetValue(WeaponCatalog.PairKey(cal, type), out a);
                AmmoRows.Add(new OwnCheckVm { Label = WeaponNames.Ammo(a == null ? null : a.R, cal, type, Lang, Technical), Meta = Loc.Get(WeaponKinds.TypeKey(type)), AutoId = "WpnAmmo:" + type, Get = () => WeaponEdit.Entries(Gi, main.S.Project, Draft.Rec).Contains(key), SetTo = on => PickAmmo(key, on) });
            }
            foreach (var r in main.S.Project == null ? new List<JObject>() : main.S.Project.Records)
            {
                var own = new OwnRecord(r);
                // Only the project's cloned ammo whose effective caliber equals the weapon's is
                // listed.
                if (own.Kind != "clone" || !WeaponSpec.IsAmmo(own) || WeaponSpec.EffectiveCaliber(Gi, own) != cal) continue;
                string key = WeaponSpec.OwnRef(own.Id);
                AmmoRows.Add(new OwnCheckVm { Label = Loc.F("wpn.ammo.own", own.Display(Lang)), Meta = Loc.Get(WeaponKinds.TypeKey(WeaponSpec.AmmoType(own))), AutoId = "WpnAmmo:own:" + own.Id, Get = () => WeaponEdit.Entries(Gi, main.S.Project, Draft.Rec).Contains(key), SetTo = on => PickAmmo(key, on) });
            }
        }

        private void FillGearNotes()
        {
            // Both note lists are rebuilt from scratch each time.
            GearNotes.Clear();
            CaliberNotes.Clear();
            var wi = Info;
            if (wi == null) return;
            // Caliber cautions appear only when the caliber differs from the base's.
            string effCal = WeaponSpec.Caliber(Draft.Rec);
            if (effCal != null)
            {
                CaliberNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.cal.look" });
                foreach (string sid in WeaponSpec.CaliberUpgrades(Gi, wi))
                    CaliberNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.upg.caliber", Args = new object[] { Quotes.Inner(UpgradeName(sid), Lang) } });
                if (!WeaponCatalog.Of(Gi).HasWeaponFor(effCal) && !WeaponCatalog.Sold(Gi, effCal))
                    CaliberNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.cal.nosell.note", Args = new object[] { WeaponKinds.CaliberLabel(effCal, Lang) } });
            }
            if (!wi.DlcOnly(Gi))   // a DLC1-only weapon needs no DLC1 note on each part
            {
                var all = WeaponSpec.Offered(Gi, wi);
                foreach (WBuiltin b in WeaponSpec.Builtins(Draft.Rec))
                {
                    var e = WeaponSpec.Find(all, b.Attach, b.Socket);
                    if (e != null && e.DlcOnly) GearNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.part.dlc1", Args = new object[] { Quotes.Inner(WeaponNames.Part(WeaponKinds.Find(Gi, e.FromLayer, "ItemPrototypes", e.Attach), e.Slot, 1, Lang, Technical), Lang) } });
                }
                if (WeaponSpec.MagMode(Draft.Rec) == "game")
                {
                    var g = WeaponSpec.Find(WeaponSpec.Magazines(Gi, wi), WeaponSpec.MagGame(Draft.Rec), null);
                    if (g != null && g.DlcOnly) GearNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.part.dlc1", Args = new object[] { Quotes.Inner(WeaponNames.Magazine(WeaponKinds.Find(Gi, g.FromLayer, "ItemPrototypes", g.Attach), ItemName(g.FromItem, g.FromLayer), Lang, Technical), Lang) } });
                }
            }
            // Shown when a frozen record being edited now has gear that differs from the gear it
            // opened with.
            if (IsEdit && Draft.Rec.Frozen && openedGear != null && GearKey() != openedGear)
                GearNotes.Add(new NoteVm { Kind = "caution", TextKey = "wpn.saved.parts" });
            // Part notes appear only when some slot offers choices.
            if (Slots.Count > 0) { GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.part.only" }); GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.part.free" }); }
            if (WeaponSpec.MagMode(Draft.Rec) == "own") GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.mag.builtin" });
            if (!wi.HasMag) GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.mag.none" });
            if (wi.Tree.Count == 0) GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.notree" });
            else if (wi.Setup.Layer != "base") GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.upg.dlc1" });
            GearNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.note.fitting" });
        }

        /// <summary>
        /// Gives "game:&lt;attach&gt;" for a game magazine, otherwise the mode itself, such as
        /// "base" or "own", matching the MagChoices keys.
        /// </summary>
        private string MagKey() { string m = WeaponSpec.MagMode(Draft.Rec); return m == "game" ? "game:" + WeaponSpec.MagGame(Draft.Rec) : m; }

        // ---- pick handlers -----------------------------------------------------

        private string SlotKey(string slot)
        {
            // "" when the slot has no built-in, which matches the base choice's key.
            var b = WeaponSpec.Builtins(Draft.Rec).FirstOrDefault(x => x.Slot == slot);
            return b == null ? "" : b.Key;
        }

        /// <summary>
        /// The caliber is set first, since the ammo rows, notes and the ammo name in the sale label
        /// all read the new caliber.
        /// </summary>
        private void PickCaliber(string cal)
        {
            WeaponEdit.SetCaliber(Gi, Draft.Rec, cal);
            Log.Info("own weapon sheet: caliber " + (cal ?? "as the base"));
            foreach (var c in CaliberChoices) c.Update();
            BuildAmmoRows();
            FillGearNotes();
            GearChanged();
            RaiseMany("CaliberLine", "CaliberOpen", "CaliberClosed", "SellAmmoLabel");
        }

        /// <summary>
        /// Writes the entry and refreshes the checks through GearChanged.
        /// </summary>
        private void PickAmmo(string entry, bool on)
        {
            WeaponEdit.ToggleType(Gi, main.S.Project, Draft.Rec, entry, on);
            Log.Info("own weapon sheet: ammo " + entry + (on ? " on" : " off"));
            GearChanged();
            RaiseMany("SellAmmoLabel");
        }

        /// <summary>
        /// "own" starts from the base magazine's count. A game key whose magazine is no longer
        /// found changes nothing.
        /// </summary>
        private void PickMag(string key)
        {
            var wi = Info;
            if (key == "base") WeaponEdit.SetMagBase(Gi, Draft.Rec);
            else if (key == "own") WeaponEdit.SetMagOwn(Gi, Draft.Rec, wi.MagCount);
            else if (key.StartsWith("game:", StringComparison.Ordinal))
            {
                WElem m = WeaponSpec.Find(WeaponSpec.Magazines(Gi, wi), key.Substring(5), null);
                if (m != null) WeaponEdit.SetMagGame(Gi, Draft.Rec, m);
            }
            Log.Info("own weapon sheet: magazine " + key);
            foreach (var c in MagChoices) c.Update();
            // The magazine rows re-read their value for the new mode.
            foreach (var r in MagRows) r.Relocalize();
            FillGearNotes();
            GearChanged();
        }

        /// <summary>
        /// A null part puts the slot back to the base's part.
        /// </summary>
        private void PickPart(string slot, WElem e)
        {
            WeaponEdit.SetBuiltin(Gi, Draft.Rec, slot, e);
            Log.Info("own weapon sheet: " + slot + " = " + (e == null ? "as the base" : e.Key));
            foreach (var c in Slots) c.Update();
            FillGearNotes();
            GearChanged();
        }

        /// <summary>
        /// Unchecking takes away every picked upgrade whose closure needs the unchecked one: with B
        /// needing A, unchecking A removes B as well. The closure of what is left becomes "after",
        /// and pair reports a clashing couple.
        /// </summary>
        private void PickPre(string sid, bool on)
        {
            var picked = new List<string>(WeaponSpec.PreUpgrades(Draft.Rec));
            List<string> after;
            string why, pair;
            if (on) picked.Add(sid);
            else
            {
                picked.Remove(sid);
                // Whatever needs the unchecked upgrade goes with it.
                foreach (string p in new List<string>(picked))
                    if (WeaponSpec.PreClosure(Gi, Info, new[] { p }, out _).Contains(sid)) picked.Remove(p);
            }
            after = WeaponSpec.PreClosure(Gi, Info, picked, out pair);
            var before = WeaponSpec.PreUpgrades(Draft.Rec);
            why = WeaponEdit.SetPreUpgrades(Gi, Draft.Rec, picked);
            Log.Info("own weapon sheet: pre-fitted " + sid + (on ? " on" : " off") + (why == null ? "" : " refused: " + why));
            PreNotes.Clear();
            // On a successful check, notes name each upgrade the closure pulled in that was
            // neither set before nor picked directly.
            if (why == null && on)
            {
                foreach (string u in after.Where(x => x != sid && !before.Contains(x) && !picked.Contains(x)))
                    PreNotes.Add(new NoteVm { Kind = "info", TextKey = "wpn.preupg.added", Args = new object[] { Quotes.Inner(UpgradeName(u), Lang), Quotes.Inner(UpgradeName(sid), Lang) } });
            }
            else if (why == "wpn.preupg.bad" && pair != null)
            {
                // pair reads "x / y"; when it holds one name, the checked sid fills the second
                // place.
                var pr = pair.Split(new[] { " / " }, StringSplitOptions.None);
                PreNotes.Add(new NoteVm { Kind = "bad", TextKey = "wpn.preupg.pair", Args = new object[] { Quotes.Inner(UpgradeName(pr[0]), Lang), Quotes.Inner(UpgradeName(pr.Length > 1 ? pr[1] : sid), Lang) } });
            }
            else if (why == "wpn.preupg.slot")
            {
                // A deep JSON copy, so the clash check runs on a copy of the record.
                var proj = new OwnRecord((JObject)Json.Parse(Json.Compact(Draft.Rec.Raw)));
                var clash = WeaponSpec.PreSlotClash(Gi, Info, proj, after);
                string held = clash == null ? null : clash[1] == "own" ? Loc.Get("wpn.mag.own").TrimEnd(':') : WeaponNames.Part(WeaponKinds.Find(Gi, Info.Setup.Layer, "ItemPrototypes", clash[1]), clash[2], 1, Lang, Technical);
                PreNotes.Add(new NoteVm { Kind = "bad", TextKey = clash == null ? "wpn.preupg.slot" : "wpn.preupg.slot.named", Args = clash == null ? null : new object[] { Quotes.Inner(UpgradeName(clash[0]), Lang), Quotes.Inner(held, Lang) } });
            }
            else if (why != null) PreNotes.Add(new NoteVm { Kind = "bad", TextKey = why });
            foreach (var c in PreRows) c.Update();   // the whole set can move on one tick
            GearChanged();
        }

        /// <summary>
        /// No one-off note.
        /// </summary>
        private void GearChanged() { GearChanged(null); }

        private string gearNote;
        /// <summary>
        /// The note is shown once by GearProblemText until RaiseSteps or the next call clears it.
        /// </summary>
        private void GearChanged(string note)
        {
            gearNote = note;
            UpdateForks();
            foreach (var c in AmmoRows) c.Update();
            // Keep the "saved parts" note in step with the gear without waiting for a rebuild.
            if (IsWeapon && openedGear != null && IsEdit)
            {
                // Adds or removes the saved-parts note only when it no longer matches the gear.
                bool want = Draft.Rec.Frozen && GearKey() != openedGear;
                bool shown = GearNotes.Any(n => n.TextKey == "wpn.saved.parts");
                if (want != shown) FillGearNotes();
            }
            RaiseGear();
        }
        /// <summary>
        /// Raises every binding that reads the gear state and re-queries the commands.
        /// </summary>
        private void RaiseGear()
        {
            RaiseMany("GearProblemText", "HasGearProblem", "CaliberOther", "PreShown", "KindUntested", "KindTakenLine", "NoFreeKind", "ShowMagRow", "CanNext", "CanFinish", "ShotBaseLine");
            Cmd.Requery();
        }

        // ---- weapon behaviour forks ------------------------------------------------

        private void UpdateForksD(List<string> active)
        {
            // Any forked setup, damage or magazine record marks every group that edits a non-item
            // record; the technical mode lists which ones are forked.
            var lost = new List<string>();
            if (active.Contains("setup")) lost.Add(Loc.Get("wpn.forked.setup"));
            if (active.Contains("playerDmg")) lost.Add(Loc.Get("wpn.forked.dmg"));
            if (active.Contains("mag")) lost.Add(Loc.Get("wpn.forked.mag"));
            string donor = HasDonor ? Draft.Donor.Display(Lang) : "";
            string head = lost.Count == 0 ? null : Loc.F("wpn.forked", Quotes.Inner(donor, Lang)) + (Technical ? " " + Loc.F("wpn.forked.tech", string.Join(", ", lost.ToArray())) : "");
            foreach (var g in Groups)
            {
                bool forked = g.Rows.Any(r => r.Rec != "item");
                g.SetFork(forked ? head : null);
            }
        }

        // ---- save / finish -------------------------------------------------

        private bool fitsOwn = true;   // the mod's own weapons of the caliber take the new ammo
        // The weapon sheet this ammo sheet was opened from, when it has the same caliber.
        private OwnRecord ParentWeapon
        {
            get
            {
                // Null unless the parent is a weapon sheet with a record and this ammo has the
                // same effective caliber.
                var parent = ReturnTo;
                if (parent == null || !parent.HasDonor || !parent.IsWeapon || parent.Draft.Rec == null) return null;
                if (!IsAmmo || !HasDonor || WeaponSpec.EffectiveCaliber(Gi, parent.Draft.Rec) != WeaponSpec.EffectiveCaliber(Gi, Draft.Rec)) return null;
                return parent.Draft.Rec;
            }
        }

        /// <summary>
        /// Notes own ammo left behind, removes files of an unsaved model, then gives the dialog
        /// back to ReturnTo and tells it nothing was made.
        /// </summary>
        private void CloseNow()
        {
            Log.Info("own item sheet closed without saving");
            CancelD();
            CancelModel();
            main.Dialog = ReturnTo;
            if (ReturnTo != null) ReturnTo.Returned(null, false);
        }

        /// <summary>
        /// Also disabled while the base picker is open.
        /// </summary>
        public ICommand FinishCmd { get { return new Cmd(Finish, () => CanFinish && !Picking); } }

        /// <summary>
        /// Without a project it asks main to make one, then rebinds the draft to it, shows this
        /// sheet again and runs Finish once more.
        /// </summary>
        public void Finish()
        {
            if (main.S.Project == null)
            {
                var keep = this;
                main.EnsureProject(() =>
                {
                    keep.Draft = Rebind(keep.Draft, main.S.Project);
                    main.Dialog = keep;
                    keep.Finish();
                });
                return;
            }
            var p = main.S.Project;
            // A read-only project or missing editor ends here without a message.
            if (p.ReadOnly || main.Editor == null) return;
            // A draft begun on the placeholder or on another project is moved onto the current one
            // first.
            if (Draft.P != p) Draft = Rebind(Draft, p);
            // Taken before anything changes, so one editor commit covers the record, stash, model
            // and sale changes.
            var snapshot = Snapshot.Of(p);
            OwnRecord r;
            try { r = Draft.Commit(OwnOps.Universe(main.S)); }
            catch (ZmsException e)
            {
                Log.Info("own item refused: " + e.Message);
                // The "E40" error is shown as a taken sid with its detail; other errors use their
                // own description.
                SetProblem(e.Code == "E40" ? Loc.F("own.sid.taken", e.Detail) : e.Describe(Lang));
                return;
            }
            string stash = PendingStash;
            int count = PendingCount;
            // An existing entry's count is replaced, not added to: 3 held with a pending 5 gives
            // 5. A stash id the project cannot find is skipped.
            if (stash != null && stash != "new")
            {
                JObject raw = p.FindRecord(stash);
                if (raw != null)
                {
                    var s = new StashRecord(raw);
                    var held = s.Items.FirstOrDefault(i => i.RecordId == r.Id);
                    if (held != null) held.Raw["count"] = (long)count;
                    else s.AddItem(r.Id, null, count);
                    StashOps.Commit(p, raw);
                    p.UpsertRecord(raw);
                    Log.Info("own item " + r.Sid + " put in stash " + s.Id + " ×" + count);
                }
            }
            // The model is stored before the sale and fits-own changes.
            CommitModel(p, r);
            AfterCommitD(p, r);
            var info = new JObject();
            info["name"] = r.Display(Lang);
            info["sid"] = r.Sid;
            main.Editor.Commit(snapshot, IsNew ? "addrecord" : "changerecord", info, null);
            Log.Info((IsNew ? "own item added: " : "own item saved: ") + r.Sid + " based on " + r.DonorLayer + ":" + r.DonorRoot
                + ", sold by " + WhereOps.Traders(r.Raw).Count + " trader(s)");
            // A nested sheet returns to its parent with the saved record and FitsOwn and shows no
            // toast of its own.
            main.Dialog = ReturnTo;
            if (ReturnTo != null)
            {
                ReturnTo.Returned(r, FitsOwn);
                main.ProjectChanged();
                return;
            }
            main.Toast("done", IsNew ? "own.added" : "own.saved", new object[] { r.Display(Lang) }, null, null, "own");
            main.ProjectChanged();
            // A placement into a new stash opens the stash editor after the save.
            if (stash == "new") main.OpenStash(null, r.Id, count);
        }

        // The draft moved onto another project: a fresh draft with the same texts, values and trader rows.
        private static OwnDraft Rebind(OwnDraft d, ZoneModStudio.Core.Edit.Project p)
        {
            // A deep copy of the old record, given an id reserved in the new project.
            var old = new OwnRecord((JObject)Json.Parse(Json.Compact(d.Rec.Raw)));
            old.Raw["id"] = p.ReserveRecordId();
            // The fresh draft receives the texts, field values, the weapon, ammo and visual
            // blocks, and the trader rows.
            var fresh = new OwnDraft(d.Gi, p, d.Donor);
            fresh.SetText("uk", true, old.Name("uk"));
            fresh.SetText("en", true, old.Name("en"));
            fresh.SetText("uk", false, old.Desc("uk"));
            fresh.SetText("en", false, old.Desc("en"));
            foreach (OwnFieldValue v in old.Fields)
                fresh.Rec.Raw.Arr("fields").Add(Json.Parse(Json.Compact(v.Raw)));
            foreach (string key in new[] { "weapon", "ammo", "visual" })
                if (old.Raw.Obj(key) != null) fresh.Rec.Raw[key] = Json.Parse(Json.Compact(old.Raw.Obj(key)));
            // The ammo block's "elem" value is dropped from the copy.
            if (fresh.Rec.Raw.Obj("ammo") != null) fresh.Rec.Raw.Obj("ammo").Remove("elem");
            foreach (WhereEntry w in WhereOps.Entries(old.Raw))
            {
                var copy = (JObject)Json.Parse(Json.Compact(w.Raw));
                // Each trader row gets an elem allocated in the new project.
                copy["elem"] = WhereOps.AllocElem(p);
                fresh.Rec.Raw.Arr("where").Add(copy);
            }
            // Forks are re-synced to the copied values and the step is restored.
            OwnEdit.SyncForks(d.Gi, fresh.Rec);
            fresh.GoTo(d.Step);
            return fresh;
        }

        private void CancelD()
        {
            // Only weapon sheets can have made own ammo; rounds still in the project get an info
            // toast each.
            if (!IsWeapon || main.S.Project == null) return;
            foreach (string id in NestedAmmo)
            {
                JObject raw = main.S.Project.FindRecord(id);
                if (raw == null) continue;
                main.Toast("info", "ammo.left", new object[] { new OwnRecord(raw).Display(Lang) }, null, null, "own");
                Log.Info("own weapon sheet closed: the own ammo " + id + " made from it stays in the mod");
            }
        }

        private void AfterCommitD(ZoneModStudio.Core.Edit.Project p, OwnRecord r)
        {
            // Fits-own is applied only to new ammo; editing leaves it as it is.
            if (WeaponSpec.IsAmmo(r))
            {
                if (fitsOwn && IsNew)
                {
                    WeaponEdit.SetFitsOwn(Gi, p, r, true);
                    Log.Info("own ammo " + r.Sid + ": own weapons of its caliber take it");
                }
                return;
            }
            // Weapons change their sale when selling now or selling before, so unticking on an
            // edit can take the ammo off the traders.
            if (!WeaponSpec.IsWeapon(r) || !sellAmmo && !sellWas) return;
            WeaponSales.Apply(Gi, p, r, sellAmmo);
            Log.Info("own weapon " + r.Sid + ": its traders " + (sellAmmo ? "also sell " + (WeaponSales.AmmoName(Gi, p, r, "en") ?? "?") : "no longer sell its ammo"));
        }

        // ---- remove --------------------------------------------------------

        public ICommand RemoveCmd
        {
            // Asks first; on confirm, one snapshot covers removing the record, dropping it from
            // weapons that take it, clearing upgrade targets that point at it and emptying stash
            // entries that hold it.
            get
            {
                return new Cmd(() =>
                {
                    string name = Draft.Rec.Display(Lang);
                    string id = Draft.Rec.Id;
                    var ask = new MessageVm { TitleKey = "own.remove", TextKey = "own.remove.confirm", TextArgs = new object[] { name }, Kind = "warn", Id = "ownremove" };
                    ask.Text2Key = IsWeapon || IsAmmo ? "wpn.remove" : "own.remove.items";
                    ask.Text2Tone = "caution";
                    // Ammo that fits game weapons adds an extra line to the question.
                    if (IsAmmo && WeaponSpec.FitsVanilla(Draft.Rec)) ask.Items.Add(Loc.Get("wpn.remove.vanilla"));
                    ask.Actions.Add(new ActionVm("ui.act.cancel", () => { main.Dialog = this; }, "OwnRemoveNo", null));
                    ask.Actions.Add(new ActionVm("own.remove", () =>
                    {
                        var p = main.S.Project;
                        var snapshot = Snapshot.Of(p);
                        p.RemoveRecord(id);
                        // Own weapons listing the removed ammo drop it from their entries.
                        foreach (OwnRecord w in WeaponSpec.WeaponsListing(Gi, p, id))
                        {
                            WeaponEdit.ToggleType(Gi, p, w, WeaponSpec.OwnRef(id), false);
                            p.UpsertRecord(w.Raw);
                            Log.Info("own weapon " + w.Sid + " no longer takes the removed ammo " + id);
                        }
                        // Upgrades aimed at the removed weapon lose their own target.
                        foreach (JObject u in p.RecordsOf("upgrade"))
                        {
                            JObject target = u.Obj("target");
                            if (target != null && target.Str("own") == id)
                            {
                                target.Remove("own");
                                Log.Info("own upgrade " + u.Str("id") + " now goes to the base again: its weapon was removed");
                            }
                        }
                        foreach (StashRecord s in StashOps.Holding(p, id))
                        {
                            s.Raw.Arr("items").RemoveAll(o =>
                            {
                                var item = o as JObject;
                                return item != null && item.Str("record") == id;
                            });
                            StashOps.Commit(p, s.Raw);
                            Log.Info("own item " + id + " taken out of stash " + s.Id);
                        }
                        // Prepare runs on the project after all the references are removed, before
                        // the commit.
                        OwnEdit.Prepare(p, Gi);
                        var info = new JObject();
                        info["name"] = name;
                        main.Editor.Commit(snapshot, "removerecord", info, null);
                        Log.Info("own item removed: " + id);
                        main.Dialog = null;
                        main.Toast("done", "own.removed", new object[] { name }, null, null, "own");
                        main.ProjectChanged();
                    }, "OwnRemoveYes", "danger"));
                    main.ShowMessage(ask);
                }, () => IsEdit && main.S.Project != null && !main.S.Project.ReadOnly);
            }
        }
    }
}
