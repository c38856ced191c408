/*
 * Builds a four-step sheet that creates an upgrade record for a stock weapon or armour, or for a
 * project's own cloned weapon, and keeps every choice in the record Rec held by the base
 * WorldSheetVm. Once data is available, AfterData reads the other projects and Retarget rebuilds
 * the effect catalogue, the section grid, the technicians and the neighbour lists from the
 * record's current target. Setters write straight into Rec, raise change notices for the bound
 * properties and call Refresh, which rebuilds the notes. PickTarget and PickCell clear record
 * fields that named upgrades of the previous tree or section. CanNextAt lets each step advance
 * only when its part of the record is complete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm {
    /// <summary>"New upgrade": which weapon or armour it upgrades, which cell of that target's tree
    /// it takes, what it changes, what it is called, what it costs, who fits it and which icon it
    /// wears.</summary>
    public sealed class UpgradeSheetVm : WorldSheetVm {
        /// <summary>
        /// Effect kinds that fit the current target. Retarget replaces it, and it is empty while Gi
        /// is null; AddEffectCmd takes its first entry as the default for a new row.
        /// </summary>
        public List<UpgEffectKind> Catalog = new List<UpgEffectKind>();
        private UpgTarget target;
        /// <summary>
        /// Cells taken by other upgrades, as string arrays whose second element is matched against
        /// this record's id. UpgradeGrid.Cells and the OtherCells override both read it.
        /// </summary>
        private List<string[]> others = new List<string[]>();
        public readonly ObservableCollection<UpgSectionVm> Sections = new ObservableCollection<UpgSectionVm>();
        public readonly ObservableCollection<UpgEffectRowVm> EffectRows = new ObservableCollection<UpgEffectRowVm>();
        public readonly ObservableCollection<UpgTechVm> Techs = new ObservableCollection<UpgTechVm>();
        public readonly ObservableCollection<UpgTargetHitVm> TargetHits = new ObservableCollection<UpgTargetHitVm>();
        public readonly ObservableCollection<KeyValuePair<string, string>> Neighbours =
            new ObservableCollection<KeyValuePair<string, string>>();
        public readonly ObservableCollection<WorldChoiceVm> EitherChoices = new ObservableCollection<WorldChoiceVm>();
        public readonly ObservableCollection<WorldChoiceVm> IconChoices = new ObservableCollection<WorldChoiceVm>();
        /// <summary>
        /// One option per Catalog entry, in the same order, rebuilt whenever Catalog is.
        /// </summary>
        public List<UpgEffectOption> Options = new List<UpgEffectOption>();

        /// <summary>
        /// The factory handed to the base falls back to the "weapon" kind when kind is null.
        /// </summary>
        public UpgradeSheetVm(MainVm m, Core.Text.JObject existing, string kind, string id)
            : base(m, existing, p => UpgradeOps.New(p, kind ?? "weapon", id)) {
            // Price text comes from the record's price, or 500 when it has none, and is formatted
            // with the invariant culture so the digits do not depend on the user's locale.
            priceText = Rec.Long("price", 500).ToString(CultureInfo.InvariantCulture);
            // Each effect arrives as a pair: element 0 is the donor and element 1 is the value.
            foreach (var d in UpgradeOps.Effects(Rec)) EffectRows.Add(new UpgEffectRowVm(this, d[0], d[1]));
            // Start runs last, after the price text and the effect rows already exist.
            Start();
        }
        public override string Kind { get { return "upgrade"; } }
        public override int Steps { get { return 4; } }

        /// <summary>
        /// LoadOthers must run first, because Retarget reuses the projects it collected instead of
        /// reading the disk again.
        /// </summary>
        protected override void AfterData() { LoadOthers(); Retarget(); base.AfterData(); }

        /// <summary>The cells that upgrades of the other projects occupy are set aside, this record's
        /// own excepted.</summary>
        private void LoadOthers() {
            var projects = new List<Core.Edit.Project>();
            var root = main.S.ProjectsDir;
            // Project files are searched recursively. The current project is left out by Id, and
            // any file whose load throws ZmsException or IOException is skipped without notice.
            if (root != null && Directory.Exists(root))
                foreach (var f in Directory.GetFiles(root, "*.zmsproj", SearchOption.AllDirectories))
                    try {
                        var o = Core.Edit.Project.Load(f);
                        if (main.S.Project == null || o.Id != main.S.Project.Id) projects.Add(o);
                    } catch (Core.Diag.ZmsException) { } catch (IOException) { }
            // Entries whose second element ends with ":" plus this record's id are dropped, so the
            // record never blocks its own cell. With id "scope2", "p:scope2" is dropped but
            // "p:xscope2" is kept.
            others = UpgradeOps.OtherCells(Gi, projects, main.S.Project,
                    UpgradeOps.TargetKind(Rec), UpgradeOps.TargetId(Rec))
                .Where(x => !x[1].EndsWith(":" + Rec.Str("id"), StringComparison.Ordinal)).ToList();
            // Stored so that Retarget can recompute the occupied cells for a new target without
            // reloading any files.
            otherProjects = projects;
        }
        private List<Core.Edit.Project> otherProjects = new List<Core.Edit.Project>();

        private void Retarget() {
            // Target is null when no tree is found for the record's kind and id. Every later step
            // checks for null before using it.
            target = UpgradeGrid.Target(Gi, UpgradeOps.TargetKind(Rec), UpgradeOps.TargetId(Rec));
            // The catalogue call receives true for any target kind other than "weapon".
            Catalog = Gi == null ? new List<UpgEffectKind>()
                : UpgEffects.Catalog(Gi, UpgradeOps.TargetKind(Rec) != "weapon");
            Options = Catalog.Select(k => new UpgEffectOption { Effect = k }).ToList();
            // CatalogList returns Options, so the binding must be told that the list object itself
            // has been replaced.
            Raise("CatalogList");
            // The occupied cells are recomputed here because the target kind and id may have
            // changed since LoadOthers ran.
            others = UpgradeOps.OtherCells(Gi, otherProjects, main.S.Project,
                    UpgradeOps.TargetKind(Rec), UpgradeOps.TargetId(Rec))
                .Where(x => !x[1].EndsWith(":" + Rec.Str("id"), StringComparison.Ordinal)).ToList();
            Sections.Clear();
            if (target != null) {
                var cells = UpgradeGrid.Cells(Gi, target, others);
                // Sections appear in UpgradeGrid.Sections order, and a section with no cells for
                // this target gets no row at all.
                foreach (var s in UpgradeGrid.Sections) {
                    var row = cells.Where(c => c.Section == s).ToList();
                    if (row.Count == 0) continue;
                    var sec = new UpgSectionVm { Section = s, Owner = this };
                    // Within a section, cells are sorted by column. A row of "Top" goes to the top
                    // strip and any other row goes to the bottom strip.
                    foreach (var c in row.OrderBy(c => c.Column))
                        (c.Row == "Top" ? sec.Top : sec.Down).Add(new UpgCellVm { C = c, Owner = this });
                    Sections.Add(sec);
                }
            }
            Techs.Clear();
            if (target != null)
                foreach (var r in UpgradeGrid.Technicians(Gi, target))
                    Techs.Add(new UpgTechVm { R = r, Owner = this });
            FillNeighbours();
            // These computed properties depend on target, so they are refreshed together here.
            RaiseMany("HasTarget", "NoTarget", "TargetLine", "AlsoLine", "TechAllLabel", "NoTechs");
        }

        /// <summary>Neighbours are the target's placed upgrades in the same section as this one's
        /// cell; they feed both "either/or" and "same icon as".</summary>
        private void FillNeighbours() {
            // All three lists are rebuilt together so their entries stay aligned.
            Neighbours.Clear(); EitherChoices.Clear(); IconChoices.Clear();
            // The empty key means "none". In the icon list the same entry is relabelled as
            // automatic.
            Neighbours.Add(new KeyValuePair<string, string>("", Loc.Get("upg.none")));
            var cell = UpgradeOps.Cell(Rec);
            if (target != null && cell != null)
                foreach (var iKey in target.Tree) {
                    string sec, row; int col; bool free;
                    var shape = UpgradeGrid.Tree(Gi, Gi.Get("base", "UpgradePrototypes", iKey));
                    // A tree entry is skipped when it cannot be placed or when Place reports it as
                    // free.
                    if (!UpgradeGrid.Place(shape, out sec, out col, out row, out free) || free) continue;
                    // Only upgrades in the same section as this record's cell count as neighbours;
                    // with no cell chosen, the list holds only the empty entry.
                    if (sec != cell.Section) continue;
                    Neighbours.Add(new KeyValuePair<string, string>(iKey, UpgradeName(iKey)));
                }
            // Each neighbour becomes one either/or choice and one icon choice. Their Current and
            // Pick delegates go through the properties, so the selection lives in Rec.
            foreach (var n in Neighbours) {
                var pair = n;
                EitherChoices.Add(new WorldChoiceVm { Key = pair.Key, Group = "UpgEither", Label = pair.Value,
                    Current = () => EitherOr, Pick = k => EitherOr = k });
                IconChoices.Add(new WorldChoiceVm { Key = pair.Key, Group = "UpgIcon",
                    Label = pair.Key.Length == 0 ? Loc.Get("upg.icon.auto") : pair.Value,
                    Current = () => IconLike, Pick = k => IconLike = k });
            }
        }

        public ObservableCollection<WorldChoiceVm> EitherList { get { return EitherChoices; } }
        public ObservableCollection<WorldChoiceVm> IconList { get { return IconChoices; } }

        public bool HasTarget { get { return target != null; } }
        public bool NoTarget { get { return target == null; } }

        /// <summary>The project's own weapon when the target names one; otherwise the target's first
        /// item, or its id.</summary>
        public string TargetLine {
            get {
                var own = UpgradeOps.TargetOwn(Rec);
                // The own id is resolved only inside the current project. When it is found, the
                // line names that clone instead of the stock item.
                var o = own == null || main.S.Project == null ? null : main.S.Project.FindRecord(own);
                if (o != null) return Loc.F("wpn.upg.own", RecordLayer.Inner(new OwnRecord(o).Display(Loc.I.Lang)));
                return target != null && target.Items.Count > 0
                    ? target.Items[0].Display(Loc.I.Lang) : UpgradeOps.TargetId(Rec);
            }
        }
        public string AlsoLine {
            get {
                // Nothing is listed for an own-weapon target or when there is no target.
                if (target == null || UpgradeOps.TargetOwn(Rec) != null) return null;
                // Lists at most six stock items after the first one, which TargetLine already
                // shows.
                var also = target.Items.Skip(1).Take(6).Select(r => r.Display(Loc.I.Lang)).ToList();
                // Project weapons whose setup key equals the target id are appended without any
                // cap.
                foreach (var r in main.S.Project == null ? new List<Core.Text.JObject>() : main.S.Project.Records) {
                    var o = new OwnRecord(r);
                    var w = WeaponSpec.IsWeapon(o) ? WeaponSpec.Info(Gi, o) : null;
                    if (w != null && w.Setup != null && w.Setup.Key == UpgradeOps.TargetId(Rec)) also.Add(o.Display(Loc.I.Lang));
                }
                return also.Count > 0 ? Loc.F("upg.also", string.Join(", ", also.ToArray())) : null;
            }
        }

        private string targetQuery = "";
        public string TargetQuery {
            get { return targetQuery; }
            // Set returns true only when the value actually changes, so the search runs only on
            // real edits.
            set { if (Set(ref targetQuery, value ?? "", "TargetQuery")) SearchTargets(); }
        }
        public ObservableCollection<UpgTargetHitVm> TargetHitList { get { return TargetHits; } }

        private void SearchTargets() {
            TargetHits.Clear();
            var q = Core.Index.GameIndex.Normalize(targetQuery.Trim());
            // A query shorter than two characters after normalising produces no hits.
            if (Gi == null || q.Length < 2) return;
            // Project clones are listed first, with no limit. Only weapons whose normalised
            // display name contains the query are included.
            foreach (var r in main.S.Project == null ? new List<Core.Text.JObject>() : main.S.Project.Records) {
                var o = new OwnRecord(r);
                if (o.Kind != "clone") continue;
                if (!WeaponSpec.IsWeapon(o) ||
                    Core.Index.GameIndex.Normalize(o.Display(Loc.I.Lang)).IndexOf(q, StringComparison.Ordinal) < 0) continue;
                var w = WeaponSpec.Info(Gi, o);
                var s = w == null || w.Setup == null ? null : UpgradeGrid.Target(Gi, "weapon", w.Setup.Key);
                // A setup outside the "base" layer marks the hit as belonging to a download pack.
                var dlc = w != null && w.Setup != null && w.Setup.Layer != "base";
                TargetHits.Add(new UpgTargetHitVm { R = w == null ? null : w.Item, Kind = "weapon",
                    Id = w == null || w.Setup == null ? null : w.Setup.Key, OwnId = o.Id, Owner = this,
                    Name = o.Display(Loc.I.Lang),
                    Line = dlc ? Loc.Get("wpn.upg.dlc1")
                        : s == null || s.Tree.Count == 0 ? Loc.Get("wpn.notree")
                        : Loc.F("wpn.upg.own", RecordLayer.Inner(o.Display(Loc.I.Lang))),
                    Refused = dlc || s == null || s.Tree.Count == 0 });
            }
            foreach (var r in Gi.Records)
                if (r.Group == "ItemPrototypes" && r.Layer == "base" && TargetHits.Count < 30) {
                    var name = r.Display(Loc.I.Lang);
                    // In Technical mode, a case-insensitive match of the raw trimmed query against
                    // the record key also counts.
                    if (Core.Index.GameIndex.Normalize(name).IndexOf(q, StringComparison.Ordinal) < 0 &&
                        !(Technical && r.Key.IndexOf(targetQuery.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    string kind, id;
                    if (!UpgradeTargetOf(Gi, r, out kind, out id)) continue;
                    TargetHits.Add(new UpgTargetHitVm { R = r, Kind = kind, Id = id, Owner = this, Name = name,
                        Line = Technical ? id : Loc.Get(kind == "weapon" ? "upg.kind.weapon" : "upg.kind.armour") });
                }
        }

        /// <summary>What a stock item upgrades: a weapon - the one it carries - or an armour of its own.
        /// Armour keys no weapon, so it is looked up by its own key; either way only a target with a
        /// tree counts.</summary>
        public static bool UpgradeTargetOf(Core.Index.GameIndex gi, Core.Model.Record r, out string kind, out string id) {
            // Both outputs are set to null first, so every false return leaves them null.
            kind = null; id = null;
            if (gi == null || r == null || r.Group != "ItemPrototypes") return false;
            var shape = UpgradeGrid.Tree(gi, r);
            var ref_ = shape == null ? null : shape.Leaf("GeneralWeaponSetup");
            // When the item carries a weapon setup and that weapon has no tree, the method returns
            // false without trying armour.
            if (!string.IsNullOrEmpty(ref_)) {
                var t = UpgradeGrid.Target(gi, "weapon", ref_);
                if (t == null || t.Tree.Count == 0) return false;
                kind = "weapon"; id = ref_; return true;
            }
            // Armour targets are looked up by the item's own key.
            var armour = UpgradeGrid.Target(gi, "armour", r.Key);
            if (armour == null || armour.Tree.Count == 0) return false;
            kind = "armour"; id = r.Key; return true;
        }
        public void PickTarget(UpgTargetHitVm h) {
            var tg = Rec.Ensure("target");
            tg["kind"] = h.Kind; tg["id"] = h.Id;
            // "own" is kept only for project clones and is removed when a stock item is picked.
            if (h.OwnId != null) tg["own"] = h.OwnId; else tg.Remove("own");
            // The old cell belonged to the previous tree, so it is cleared.
            Rec.Remove("cell");
            // Either/or partner and icon source named upgrades of the previous tree as well.
            Rec.Remove("eitherOr"); Rec.Remove("base"); Rec.Remove("iconLike");
            // Clearing a non-empty query runs the search again, which leaves the hit list empty.
            TargetQuery = "";
            // Retarget runs before Refresh so the notes and the step checks see the new tree.
            Retarget();
            Log.Info("upgrade sheet: target " + h.Kind + " " + h.Id);
            Refresh();
        }

        public ObservableCollection<UpgSectionVm> SectionList { get { return Sections; } }

        public string UpgradeName(string sid) {
            // Returns an empty string for null, and the raw id whenever no localised text is
            // found.
            if (sid == null) return "";
            var rec = Gi == null ? null : Gi.Get("base", "UpgradePrototypes", sid);
            var shape = rec == null ? null : UpgradeGrid.Tree(Gi, rec);
            var key = shape == null ? null : shape.Leaf("Text");
            var t = key == null ? null : Gi.Loc(Loc.I.Lang).Get(key);
            return string.IsNullOrEmpty(t) ? sid : t;
        }

        public void PickCell(UpgCellVm c) {
            // The cell is written first, and only then is the icon source checked against the
            // neighbour list.
            UpgradeOps.SetCell(Rec, c.C.Section, c.C.Column, c.C.Row);
            // "Same icon as" no longer names a neighbour: drop it.
            if (IconLike.Length > 0 && !Neighbours.Any(n => n.Key == IconLike)) {
                Rec.Remove("base"); Rec.Remove("iconLike");
            }
            // Neighbours depend on the cell's section, so they are rebuilt after every cell
            // change.
            FillNeighbours();
            // Each section refreshes its cells so the new selection is shown.
            foreach (var s in Sections) s.Update();
            Log.Info("upgrade sheet: cell " + c.C.Key);
            RaiseMany("CellLine"); Refresh();
        }
        public string CellLine {
            get {
                var c = UpgradeOps.Cell(Rec);
                return c == null ? Loc.Get("upg.cell.pick")
                    : Loc.F(
                    "upg.cell.free", Loc.Get("upg.sec." + c.Section),
                    (c.Column + 1).ToString(CultureInfo.InvariantCulture),
                    Loc.Get("upg.row." + c.Row));
            }
        }

        public ObservableCollection<UpgEffectRowVm> EffectList { get { return EffectRows; } }
        public List<UpgEffectOption> CatalogList { get { return Options; } }
        public ICommand AddEffectCmd {
            get {
                return new Cmd(() => {
                    var k = Catalog.FirstOrDefault();
                    if (k == null) return;
                    // A new row starts from the first catalogue donor with the value "-10".
                    EffectRows.Add(new UpgEffectRowVm(this, k.Donor, "-10"));
                    EffectsChanged();
                }, () => Catalog.Count > 0 && EffectRows.Count < 10);
            }
        }
        public void RemoveEffect(UpgEffectRowVm r) { EffectRows.Remove(r); EffectsChanged(); }
        public void EffectsChanged() {
            // The whole effect list is rewritten from the rows, in row order, as donor and value
            // pairs.
            UpgradeOps.SetEffects(Rec, EffectRows.Select(r => new[] { r.Donor, r.Value }).ToList());
            Refresh();
        }

        public bool NeedsLeft {
            get { return Rec.Bool("needsLeft", false); }
            set { Rec["needsLeft"] = value; Raise("NeedsLeft"); Refresh(); }
        }
        /// <summary>The either/or partner among the neighbours; empty for none.</summary>
        public string EitherOr {
            get { return Rec.Str("eitherOr") ?? ""; }
            set {
                // An empty choice removes the key instead of storing an empty string.
                if (string.IsNullOrEmpty(value)) Rec.Remove("eitherOr"); else Rec["eitherOr"] = value;
                Raise("EitherOr");
                // Every choice refreshes its checked state, since only one of them can match.
                foreach (var n in EitherChoices) n.Update();
                Refresh();
            }
        }
        public string IconLike {
            get { return UpgradeWriter.IconSource(Rec) ?? ""; }
            set {
                // "base" is removed on every assignment, whether a neighbour or automatic is
                // chosen.
                Rec.Remove("base");
                if (string.IsNullOrEmpty(value)) Rec.Remove("iconLike"); else Rec["iconLike"] = value;
                Raise("IconLike");
                foreach (var n in IconChoices) n.Update();
                Refresh();
            }
        }

        /// <summary>
        /// Each setter rewrites both the name and the description of its language, passing back the
        /// current value of the one it does not change.
        /// </summary>
        public string NameUk { get { return UpgradeOps.Text(Rec, "uk", "name"); } set { UpgradeOps.SetText(Rec, "uk", value, UpgradeOps.Text(Rec, "uk", "desc")); Raise("TextProblem"); Refresh(); } }
        public string NameEn { get { return UpgradeOps.Text(Rec, "en", "name"); } set { UpgradeOps.SetText(Rec, "en", value, UpgradeOps.Text(Rec, "en", "desc")); Raise("TextProblem"); Refresh(); } }
        public string DescUk { get { return UpgradeOps.Text(Rec, "uk", "desc"); } set { UpgradeOps.SetText(Rec, "uk", UpgradeOps.Text(Rec, "uk", "name"), value); Raise("TextProblem"); Refresh(); } }
        public string DescEn { get { return UpgradeOps.Text(Rec, "en", "desc"); } set { UpgradeOps.SetText(Rec, "en", UpgradeOps.Text(Rec, "en", "name"), value); Raise("TextProblem"); Refresh(); } }
        public string TextProblem {
            get {
                // Ukrainian is checked before English and names before descriptions; the first
                // problem found wins, and empty texts are skipped.
                foreach (var l in new[] { "uk", "en" }) {
                    var t = UpgradeOps.Text(Rec, l, "name");
                    // The second argument to Problem is true for names and false for descriptions.
                    if (t.Length > 0) { var p = OwnText.Problem(t, true); if (p != null) return Loc.Get(p); }
                    var d = UpgradeOps.Text(Rec, l, "desc");
                    if (d.Length > 0) { var p = OwnText.Problem(d, false); if (p != null) return Loc.Get(p); }
                }
                return null;
            }
        }

        private string priceText;
        public string PriceText {
            get { return priceText; }
            // The typed text is kept exactly as entered. An unparseable price is stored as -1,
            // which PriceProblem then flags.
            set { if (Set(ref priceText, value ?? "", "PriceText")) { bool ok; var v = OwnUi.ParseInt(priceText, out ok); Rec["price"] = ok ? v : (long)-1; Raise("PriceProblem"); Refresh(); } }
        }
        public string PriceProblem {
            // Prices from 0 to 1000000 inclusive are accepted, and a missing price reads as -1. So
            // "abc" and "1000001" are both rejected.
            get { var v = Rec.Long("price", -1); return v >= 0 && v <= 1000000 ? null : Loc.Get("upg.price.bad"); }
        }

        public ObservableCollection<UpgTechVm> TechList { get { return Techs; } }
        public bool NoTechs { get { return target != null && Techs.Count == 0; } }
        /// <summary>
        /// The label key depends on the target kind, and the count is the number of technicians
        /// shown.
        /// </summary>
        public string TechAllLabel { get { return Loc.F(UpgradeOps.TargetKind(Rec) == "weapon" ? "upg.techs.auto" : "upg.techs.auto.armour", Fmt.Count(Techs.Count)); } }
        public bool TechAuto {
            // Technicians are automatic when the field holds the string "auto" or holds no array
            // at all.
            get { return Rec.Str("technicians") == "auto" || Rec.Arr("technicians") == null; }
            set {
                // Nobody yet is not the same as everybody: switching a choice off writes down what
                // is checked right now, so the tick on screen is not lost.
                if (value) Rec["technicians"] = "auto";
                else if (TechAuto) Rec["technicians"] = Techs.Select(t => (object)t.R.Key).ToList();
                RaiseMany("TechAuto", "TechPick");
                foreach (var t in Techs) t.Update();
                Refresh();
            }
        }
        public bool TechPick { get { return !TechAuto; } set { TechAuto = !value; } }
        public bool TechPicked(Core.Model.Record r) {
            if (TechAuto) return true;
            // A listed name matches either the technician's key or its Ref.
            return Rec.Arr("technicians").Any(o => (o as string) == r.Key || (o as string) == r.Ref);
        }
        public void SetTech(Core.Model.Record r, bool on) {
            // Starting from automatic, the list begins with every shown technician. With A, B and
            // C shown, unticking B stores [A, C].
            var names = TechAuto ? Techs.Select(t => t.R.Key).ToList()
                : Rec.Arr("technicians").OfType<string>().ToList();
            // Removing before adding keeps each key at most once.
            names.Remove(r.Key);
            if (on) names.Add(r.Key);
            Rec["technicians"] = names.Cast<object>().ToList();
            RaiseMany("TechAuto", "TechPick");
            foreach (var t in Techs) t.Update();
            Refresh();
        }
        public string TechName(Core.Model.Record r) {
            var shape = UpgradeGrid.Tree(Gi, r);
            var key = shape == null ? null : shape.Leaf("NameTextKey");
            var t = key == null || Gi == null ? null : Gi.Loc(Loc.I.Lang).Get(key);
            // In Technical mode the key is appended after the localised name.
            return string.IsNullOrEmpty(t) ? r.Key : (t + (Technical ? " · " + r.Key : ""));
        }

        /// <summary>
        /// The base class receives the same occupied-cell list that the grid uses.
        /// </summary>
        protected override IList<string[]> OtherCells() { return others; }

        protected override bool CanNextAt(int s) {
            switch (s) {
                case 1: {
                        var c = UpgradeOps.Cell(Rec);
                        // Step one needs a cell that is not a non-free cell with the same key in
                        // the target's grid.
                        return target != null && c != null
                            && !UpgradeGrid.Cells(Gi, target, others).Any(x => x.Key == c.Key && !x.Free);
                    }
                // Step two needs at least one effect, and no row may report a problem.
                case 2: return EffectRows.Count > 0 && EffectRows.All(r => r.Problem == null);
                // Step three needs clean texts, a valid price and at least one non-blank name in
                // either language.
                case 3: return TextProblem == null && PriceProblem == null
                    && (NameUk.Trim().Length + NameEn.Trim().Length) > 0;
            }
            return true;
        }
        protected override bool IgnoredWhile(string why) {
            if (base.IgnoredWhile(why)) return true;
            // Before step three, text and effect-count notes are ignored; the missing-cell note is
            // ignored at every step.
            if (step < 3 && (why == "upg.text.bad" || why == "upg.effects.count")) return true;
            return why == "upg.cell.none";
        }

        public override void Refresh() {
            var tips = new List<WorldNote>();
            tips.Add(WorldNote.Of("upg.layout", "info"));
            // A target with no technicians adds a "bad" note.
            if (target != null && Techs.Count == 0) tips.Add(WorldNote.Of("upg.techs.none", "bad"));
            tips.Add(WorldNote.Of("upg.note.save", "info"));
            tips.Add(WorldNote.Of("upg.note.remove", "caution"));
            // The notes are filled before base.Refresh runs.
            FillNotes(tips); base.Refresh();
        }
        public override void Relocalize() {
            // Retarget rebuilds every list label in the new language, and each effect row
            // re-raises its own bindings.
            Retarget();
            foreach (var r in EffectRows) r.RaiseAll();
            base.Relocalize();
        }
    }
}
