/*
 * View models for three dialogs: the build-and-install result card, a field-by-field comparison of
 * two records, and the rows a record picker offers. BuildCardVm.From reads a finished build's plan
 * report once and turns it into counts, gate warnings and three actions. CompareVm builds a
 * RecordCompare model and wraps each row in a CompareRowVm, linking it to A's matching editable
 * field row. CompareRowVm reads current values from the editor's pending edits, so a row changes
 * once its notifications are raised. Taking one value or making A like B writes edits to record A,
 * then Rebuild re-runs the comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The build+install result dialog.</summary>
    public sealed class BuildCardVm : Bindable
    {
        /// <summary>
        /// Buttons shown under the card. From adds three in this order: open folder, close, then
        /// install as the primary one; NothingCard adds only a "back to editor" button.
        /// </summary>
        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();

        /// <summary>
        /// True only on the card made by NothingCard. It switches the title, hides the file line
        /// and the checked line, and forces the summary to show.
        /// </summary>
        public bool Nothing;
        public string PakName;
        public long PakBytes;
        public int Fields;
        public int Records;
        /// <summary>
        /// Folder is the directory part of the pak path; Sha is the build's SHA-256 text, copied as
        /// given.
        /// </summary>
        public string Folder, Sha;
        public bool Experimental;
        /// <summary>
        /// Family ids in order of first appearance; From checks Contains before adding, so each id
        /// appears once.
        /// </summary>
        public readonly List<string> UntestedFamilies = new List<string>();
        public readonly ObservableCollection<string> Warnings = new ObservableCollection<string>();
        /// <summary>
        /// Number of distinct edits, not fields, that hit a gate flagged as untested.
        /// </summary>
        public int Untested;
        public bool CoreStrip;
        /// <summary>The mod's own items; their names go into the shared names file.</summary>
        public int OwnItems;
        public string GameVersion;
        public bool Technical;

        /// <summary>
        /// Builds the success card from a build result. It counts each emitted report entry as one
        /// field, counts records by distinct pack|bin|root key, and checks each emitted edit
        /// against the index's gates for the project's placement.
        /// </summary>
        public static BuildCardVm From(MainVm m, ZoneModStudio.Core.Build.BuildResult r, IEnumerable<string> warnings)
        {
            var c = new BuildCardVm { PakName = System.IO.Path.GetFileName(r.PakPath), PakBytes = r.PakBytes,
                Folder = System.IO.Path.GetDirectoryName(r.PakPath), Sha = r.PakSha256, Technical = m.Technical };
            var records = new HashSet<string>();
            var gi = m.S.Index;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // With no index both gi and gate stay null; fields and records are still counted, but
            // no gate checks run, so the card is never Experimental or CoreStrip.
            var gate = gi == null ? null : gi.GatesFor(m.S.Project?.Placement);
            foreach (var p in r.Plan.Report)
            {
                // Only entries whose Result is "emitted" count; any other result is left out of
                // every total.
                if (p.Result != "emitted") continue;
                c.Fields++;
                records.Add(p.Edit.Pack + "|" + p.Edit.Bin + "|" + p.Edit.Root);
                // The record is looked up by layer, bin name without its ".cfg.bin" ending, and
                // root; for example "Foo.cfg.bin" becomes "Foo". The Bin text needs at least the
                // eight characters of that ending.
                var rec = gi == null ? null : gi.Get(ZoneModStudio.Core.Model.Packs.LayerOf(p.Edit.Pack), p.Edit.Bin.Substring(0, p.Edit.Bin.Length - ".cfg.bin".Length), p.Edit.Root);
                if (rec == null || gate == null) continue;
                // The field definition is passed only when the edit names a FieldId; otherwise the
                // gate gets null.
                var g = gate.Of(rec, p.Edit.Path, p.Edit.Kind, p.Edit.FieldId == null ? null : ZoneModStudio.Core.Edit.FieldCatalog.Get(p.Edit.FieldId, rec.Group));
                if (!g.Tag) continue;
                // Keyed by EditId, else by FieldKey, so several emitted fields of one edit add to
                // Untested only once.
                keys.Add(p.Edit.EditId ?? p.Edit.FieldKey);
                foreach (var f in g.TagFamilies) if (!c.UntestedFamilies.Contains(f)) c.UntestedFamilies.Add(f);
            }
            c.Untested = keys.Count;
            c.Experimental = keys.Count > 0;
            c.CoreStrip = gate != null && gate.CoreStrip;
            c.GameVersion = gi == null ? null : gi.ProjectVersion;
            c.Records = records.Count;
            // Own items are the project's records of the "clone" kind; with no project this is
            // zero.
            c.OwnItems = m.S.Project == null ? 0 : m.S.Project.RecordsOf("clone").Count;
            foreach (var w in warnings) c.Warnings.Add(w);
            c.Actions.Add(new ActionVm("ui.act.openfolder", () => Native.ShowInExplorer(r.PakPath), "BuildOpenFolder"));
            c.Actions.Add(new ActionVm("ui.act.close", () => m.Dialog = null, "BuildClose"));
            // The label says "update in game" when the installed copy is older than the project.
            // The action closes this dialog before it starts the install.
            c.Actions.Add(new ActionVm(m.ProjectOutdatedInGame ? "ui.act.updateingame" : "ui.act.install", () => { m.Dialog = null; m.InstallCurrent(); }, "BuildInstall", "primary"));
            return c;
        }

        /// <summary>
        /// Card for a build that wrote nothing. Every count stays zero and the only action returns
        /// to the editor.
        /// </summary>
        public static BuildCardVm NothingCard(MainVm m) => new BuildCardVm { Nothing = true,
            Actions = { new ActionVm("ui.act.toeditor", () => m.Dialog = null, "BuildToEditor", "primary") } };

        public string Title => Nothing ? Loc.Get("err.E09.title") : Loc.Get("ui.build.done");
        public bool HasOwn => OwnItems > 0;
        public string OwnText => HasOwn ? Loc.F("own.build.texts", ZoneModStudio.Core.Records.TextsPak.FileName) : null;
        /// <summary>An own-only build counts its items; any other build the values it writes.</summary>
        private bool OwnOnly => Fields == 0 && HasOwn;
        public string FieldsLabel => Loc.Get(OwnOnly ? "own.build.items" : "ui.build.fields");
        public string FieldsText => Fmt.Count(OwnOnly ? OwnItems : Fields);
        public string RecordsText => Fmt.Count(Records);
        public string SizeText => Fmt.Bytes(PakBytes);
        public string FileText => PakName;
        public bool ShowFile => Technical && !Nothing;
        public bool ShowSummary => Technical || Nothing;
        public string Summary => Nothing ? Loc.Get("ui.build.nothing")
            : Loc.F("ui.build.summary", PakName, Fmt.Bytes(PakBytes), Fields, Records);
        public string FolderText => Shown.Text(Folder);
        public string Checked => Nothing ? null : Loc.Get("ui.build.checked");
        public string ExperimentalText => Experimental
            ? Loc.F("gate.build.untested", Fmt.Changes(Untested), FamilyNames()) : null;

        /// <summary>
        /// Turns each untested family id into its label in the current language via Gates.Family,
        /// or keeps the raw id when it is unknown, adapts each for use mid-sentence, and joins them
        /// with commas.
        /// </summary>
        private string FamilyNames()
        {
            var names = new List<string>();
            foreach (var f in UntestedFamilies)
            {
                var fam = ZoneModStudio.Core.Proof.Gates.Family(f);
                names.Add(CheckWizardVm.MidSentence(fam == null ? f : fam.Label(Loc.I.Lang)));
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>Both gate sentences, joined into one natural line.</summary>
        public string GateText => ExperimentalText != null && CoreStripText != null
            ? Loc.F("gate.build.both", Fmt.Changes(Untested), FamilyNames(), GameVersion == null ? Loc.Get("gate.strip.version.unknown") : GameVersion)
            : (ExperimentalText ?? CoreStripText);
        public bool HasGateText => GateText != null;

        /// <summary>
        /// Hidden on Nothing cards. When the index has no project version, the text names an
        /// unknown version instead.
        /// </summary>
        public string CoreStripText => CoreStrip && !Nothing
            ? Loc.F("gate.strip", GameVersion == null ? Loc.Get("gate.strip.version.unknown") : GameVersion) : null;
        public bool HasCoreStrip => CoreStripText != null;

        public bool HasExperimental => Experimental;
        public bool IsOk => !Nothing;
        public bool HasWarnings => Warnings.Count > 0;
        public ObservableCollection<string> WarningList => Warnings;
        public ObservableCollection<ActionVm> ActionList => Actions;
    }

    /// <summary>
    /// One row of the main compare tab. The row reads values live from the editor's pending edits,
    /// so after an edit it needs RaiseAll, not a rebuild, to show the new value.
    /// </summary>
    public sealed class CompareRowVm : Bindable
    {
        private readonly CompareVm cmp;
        public readonly ZoneModStudio.Core.Edit.CompareRow Row;
        /// <summary>
        /// Set by CompareVm.Build when A's card has a row for the same record object and path text;
        /// stays null otherwise.
        /// </summary>
        public FieldRowVm ARow { get; set; } // A side's editable field (where there is one)
        /// <summary>The role header a group of rows starts with — only the FIRST row of a group
        /// carries one (<see cref="FirstInSection"/>); the rest of the group's headers collapse.</summary>
        public string Section { get; set; }
        public bool FirstInSection { get; set; }
        public CompareRowVm(CompareVm cmp, ZoneModStudio.Core.Edit.CompareRow row) { this.cmp = cmp; Row = row; }

        /// <summary>
        /// The value a side shows right now: the pending edit's value when one exists for that
        /// record and path, else the vanilla value; null when that side has no field.
        /// </summary>
        private string Current(ZoneModStudio.Core.Edit.CardField f)
        {
            if (f == null) return null;
            ZoneModStudio.Core.Edit.EditEntry e;
            return cmp.Ed.EditsByKey.TryGetValue(ZoneModStudio.Core.Edit.RecordCompare.KeyOf(f.Record, f.Path), out e) ? e.Value : f.Vanilla;
        }
        public string ACurrent => Current(Row.A);
        public string BCurrent => Current(Row.B);
        public bool AEdited => Row.A != null && cmp.Ed.EditsByKey.ContainsKey(ZoneModStudio.Core.Edit.RecordCompare.KeyOf(Row.A.Record, Row.A.Path));
        public bool BEdited => Row.B != null && cmp.Ed.EditsByKey.ContainsKey(ZoneModStudio.Core.Edit.RecordCompare.KeyOf(Row.B.Record, Row.B.Path));
        /// <summary>
        /// Both sides must exist. A row with only one side is never Equal, so it stays visible and
        /// shows no marker.
        /// </summary>
        public bool Equal => Row.A != null && Row.B != null && ZoneModStudio.Core.Edit.RecordCompare.SameValue(ACurrent, BCurrent);

        private string Show(ZoneModStudio.Core.Edit.CardField f, string raw)
        {
            // A missing side, or a missing value, shows as a dash.
            if (f == null || raw == null) return "—";
            return ZoneModStudio.Core.Present.ValueText.Of(f.Def, f.Kind, raw, Loc.I.Lang, true);
        }

        public string BPrefix => cmp.BTitle + ":";
        public string Label
        {
            get
            {
                var d = Row.Def.Label(Loc.I.Lang);
                if (Row.Def.IsElementField && Row.ElementKey != null)
                    return d + " · " + Element;
                return d;
            }
        }
        /// <summary>
        /// For element fields, looks for an anchor key that ends in one of the two SID names.
        /// Technical mode shows that anchor's string. Otherwise the localized element text uses the
        /// second path segment without brackets, e.g. "[2]" becomes "2", or "?" when the path has
        /// one segment. Without such a key, the raw ElementKey is used.
        /// </summary>
        public string Element
        {
            get
            {
                var e = Row.A ?? Row.B;
                if (e == null || e.Anchor == null) return Row.ElementKey;
                foreach (var k in e.Anchor.Keys)
                {
                    if (k.EndsWith("ItemGeneratorPrototypeSID", StringComparison.Ordinal) || k.EndsWith("ConditionSID", StringComparison.Ordinal))
                        return cmp.Ed.Main.Technical ? e.Anchor.Str(k)
                            : Loc.F("cmp.element", e.Path.Count > 1 ? e.Path[1].Trim('[', ']') : "?");
                }
                return Row.ElementKey;
            }
        }
        public string AText => Show(Row.A, ACurrent);
        public string BText => Show(Row.B, BCurrent);
        public bool HasA => Row.A != null && ARow != null;
        public bool NoA => !HasA;

        /// <summary>
        /// Shown only when B itself has a pending edit; it gives B's vanilla value so the edited
        /// one can be told apart.
        /// </summary>
        public string BTip => BEdited ? Loc.F("cmp.b.edited", Show(Row.B, Row.B.Vanilla)) : null;

        public string Marker => Row.A == null || Row.B == null ? "" : (Equal ? "=" : "≠");
        public string MarkerTip => Loc.Get(Equal ? "cmp.same" : "cmp.diff");
        public string Problem
        {
            get
            {
                // Problems are not reported on a read-only project, where nothing can be taken
                // anyway.
                if (cmp.ReadOnly) return null;
                switch (Row.Problem)
                {
                    case "shared": return Loc.Get("cmp.shared");
                    case "onlyA": return Loc.F("cmp.only", Labels.Quoted(cmp.ATitle));
                    case "onlyB": return Loc.F("cmp.only", Labels.Quoted(cmp.BTitle));
                    case "kind": return Loc.Get("cmp.kind");
                    case "readonly": return Loc.Get("cmp.readonly");
                    case "blocked": return Loc.Get("cmp.blocked");
                    default: return null;
                }
            }
        }
        public bool HasProblem => Problem != null;

        /// <summary>
        /// A value can be taken only with both sides present, no problem, a real difference, a
        /// writable project, and A's field row editable where one exists. DiffCount counts rows
        /// that meet all of these.
        /// </summary>
        public bool CanTake => !cmp.ReadOnly && Row.Problem == null && !Equal
            && Row.A != null && Row.B != null && (ARow == null || ARow.F.Editable);
        public string TakeTip => Loc.F("cmp.take.tip", BText, cmp.BTitle);
        public string TakeName => Loc.F("cmp.take.name", Label, cmp.BTitle);
        /// <summary>
        /// With "only differences" on, equal rows hide, but rows missing a side always show.
        /// </summary>
        public bool Visible => !cmp.OnlyDifferences || !Equal || Row.A == null || Row.B == null;
        public bool Experimental => Row.A != null && Row.A.Experimental;
        /// <summary>
        /// A new command on each read; its CanExecute re-checks CanTake every time it is asked.
        /// </summary>
        public ICommand TakeCmd => new Cmd(() => cmp.Take(this), () => CanTake);
        public string Automation => Label + ": " + AText + " / " + BText + (Equal ? " (" + MarkerTip + ")" : "");
    }

    /// <summary>One line of an "all" compare: a field shown with A's value and B's value.</summary>
    public sealed class DiffLineVm : Bindable
    {
        public string Label { get; set; }
        public string A { get; set; }          // ready text (carries the "yours" word where A is edited)
        public string B { get; set; }
        public bool AEdited { get; set; }
    }
    public sealed class DiffGroupVm : Bindable
    {
        public string Header { get; set; }
        public readonly ObservableCollection<DiffLineVm> Lines = new ObservableCollection<DiffLineVm>();
        public ObservableCollection<DiffLineVm> LineList => Lines;
    }

    /// <summary>One record compared field-by-field against another, with a keyboard-reachable "make like".</summary>
    public sealed class CompareVm : Bindable, IRelocalize
    {
        public readonly EditorVm Ed;
        public ZoneModStudio.Core.Model.Record A { get; private set; }
        public ZoneModStudio.Core.Model.Record B { get; private set; }
        public ZoneModStudio.Core.Edit.RecordCompare Model { get; private set; }
        public readonly ObservableCollection<CompareRowVm> Rows = new ObservableCollection<CompareRowVm>();
        public readonly ObservableCollection<DiffGroupVm> Groups = new ObservableCollection<DiffGroupVm>();
        private CardVm cardA;
        private bool onlyDiff, allTab, compact;

        /// <summary>
        /// Build must run first, because the default for "only differences" depends on how many
        /// rows it made. For example, 13 rows turn it on and 12 leave it off. The field is set
        /// directly, so no change event is raised.
        /// </summary>
        public CompareVm(EditorVm ed, Record a, Record b) { Ed = ed; A = a; B = b; Build(); onlyDiff = Rows.Count > 12; }

        private void Build()
        {
            Model = ZoneModStudio.Core.Edit.RecordCompare.Build(Ed.Gi, Ed.P, A, B);
            // A's card is re-created on every Build, so after a swap the editable rows belong to
            // the new A.
            cardA = new CardVm(Ed, A);   // editable rows by field (A's)

            Rows.Clear();
            string last = null;
            foreach (var r in Model.Rows)
            {
                var vm = new CompareRowVm(this, r);
                if (r.A != null)
                    vm.ARow = cardA.AllRows().FirstOrDefault(x => ReferenceEquals(x.F.Record, r.A.Record) && x.F.PathText == r.A.PathText);
                vm.Section = Loc.Get("ui.role." + r.Role);
                // A header shows whenever the section text differs from the previous row's. The
                // grouping therefore relies on Model.Rows arriving grouped by role; a role that
                // came back later would start a second section.
                vm.FirstInSection = vm.Section != last;
                last = vm.Section;
                Rows.Add(vm);
            }

            BuildGroups();
        }

        private void BuildGroups()
        {
            Groups.Clear();
            bool tech = Ed.Main.Technical;
            foreach (var g in Model.Groups)
            {
                // Technical mode adds both sides' keys to the role header.
                var grp = new DiffGroupVm { Header = Loc.Get("ui.role." + g.Role) + (tech ? " · " + g.A.Key + " ↔ " + g.B.Key : "") };
                foreach (var ln in g.Lines)
                {
                    var def = ln.Label == null ? null : ZoneModStudio.Core.Edit.FieldCatalog.Get(ln.Label);
                    if (def == null && !tech) continue; // unknown bytes are Technical's business
                    grp.Lines.Add(new DiffLineVm { Label = def == null ? ln.Path : def.Label(Loc.I.Lang),
                        A = (ln.A == null ? "—" : DiffValue(def, ln.A)) + (ln.AEdited ? " " + Loc.Get("cmp.yours") : ""),
                        B = ln.B == null ? "—" : DiffValue(def, ln.B), AEdited = ln.AEdited });
                }
                // Groups with no lines left are dropped, so NoDifferences is true when every line
                // was filtered out or none existed.
                if (grp.Lines.Count > 0) Groups.Add(grp);
            }
            // These three read Model and Groups, which were just replaced.
            RaiseMany("HiddenText", "HasHidden", "NoDifferences");
        }

        /// <summary>
        /// Without a field definition the raw text goes through Fmt.Raw; with one it is formatted
        /// for the field's kind in the current language.
        /// </summary>
        public static string DiffValue(ZoneModStudio.Core.Edit.FieldDef d, string raw)
        {
            return d == null ? Fmt.Raw(raw, null) : ZoneModStudio.Core.Present.ValueText.Of(d, d.Kind, raw, Loc.I.Lang, true);
        }

        /// <summary>Re-run the comparison (after an edit).</summary>
        public void Rebuild()
        {
            // Unlike Build, this keeps the existing row view models and their CompareRow objects
            // and only refreshes notifications. Their shown values follow the live edits through
            // EditsByKey. Only Model and the "all" tab groups are rebuilt.
            cardA.Refresh();
            foreach (var r in Rows) r.RaiseAll();
            Model = ZoneModStudio.Core.Edit.RecordCompare.Build(Ed.Gi, Ed.P, A, B);
            BuildGroups();
            RaiseMany("DiffCount", "MakeLikeTip", "CanMakeLike");
        }

        public ObservableCollection<CompareRowVm> RowList => Rows;
        public ObservableCollection<DiffGroupVm> GroupList => Groups;
        /// <summary>
        /// Read-only only when a project exists and is marked read-only; no project counts as
        /// writable.
        /// </summary>
        public bool ReadOnly => Ed.P != null && Ed.P.ReadOnly;
        public string Kicker => Loc.Get("cmp.kicker") + " · " + Labels.Kind(A.Kind);
        public string ATitle => Labels.Display(A);
        public string BTitle => Labels.Display(B);
        /// <summary>
        /// The subtitle for one record: role, then class unless it is null or "other", then layer
        /// tag when there is one, then the key in Technical mode, joined with dots.
        /// </summary>
        private string SubOf(Record r)
        {
            var g = Ed.Gi.SameNameAncestor(r, Loc.I.Lang) ?? r;     // the base record, when there is one
            var roleB = Labels.Role(Ed.Gi, r, g);
            var cls = Ed.Gi.ClassOf(r);
            var parts = new List<string> { roleB };
            if (cls != null && cls != "other") parts.Add(Loc.Get("ui.class." + cls).ToLower(Loc.Culture));
            var tag = Labels.LayerTag(r.Layer);
            if (tag != null) parts.Add(tag);
            if (Ed.Main.Technical) parts.Add(r.Key);
            return string.Join(" · ", parts.ToArray());
        }
        public string ASub => SubOf(A) + " · " + Loc.Get("cmp.youedit");
        public string BSub => SubOf(B);

        public string ClassNote => !Model.ClassesDiffer ? null : Loc.F("cmp.classes", ClassName(Model.ClassA), ClassName(Model.ClassB));
        /// <summary>
        /// Loc.Get returning the key itself counts as "not found", so the name falls back to the
        /// "class.X.name" text; either way it is lower-cased in the current culture.
        /// </summary>
        private static string ClassName(string c) { var k = "ui.class." + c; var s = Loc.Get(k); return (s != k ? s : Loc.Get("class." + c + ".name")).ToLower(Loc.Culture); }
        public bool HasClassNote => ClassNote != null;
        public string StockNote => !Model.HasStock ? null : Loc.Get("cmp.stock");
        public bool HasStockNote => Model.HasStock;
        public string ReadOnlyNote => !ReadOnly ? null : Loc.Get("cmp.readonly.mod");
        public bool HasReadOnlyNote => ReadOnly;

        /// <summary>
        /// Every row's Visible depends on this flag, so all rows are told to refresh when it
        /// changes.
        /// </summary>
        public bool OnlyDifferences { get => onlyDiff; set { if (Set(ref onlyDiff, value, "OnlyDifferences")) foreach (var r in Rows) r.RaiseAll(); } }
        /// <summary>
        /// The two tabs act as a radio pair: setting either one true switches to it, while setting
        /// one false does nothing.
        /// </summary>
        public bool IsMainTab { get => !allTab; set { if (value && allTab) { allTab = false; RaiseMany("IsMainTab", "IsAllTab"); } } }
        public bool IsAllTab { get => allTab; set { if (value && !allTab) { allTab = true; RaiseMany("IsMainTab", "IsAllTab"); } } }
        public bool Compact { get => compact; set => Set(ref compact, value, "Compact"); }
        public int DiffCount => Rows.Count(r => r.CanTake);
        /// <summary>
        /// Differences with no label are counted and mentioned outside Technical mode, where their
        /// lines are left out; Technical mode lists them instead.
        /// </summary>
        public string HiddenText => Model.Unlabelled <= 0 || Ed.Main.Technical ? null : Loc.F("cmp.hidden", Fmt.CountOf(Model.Unlabelled, "ui.forms.difference"));
        public bool HasHidden => HiddenText != null;
        public bool NoDifferences => Groups.Count == 0;
        public bool CanMakeLike => !ReadOnly && DiffCount > 0;
        public string MakeLikeLabel => Loc.F("cmp.makelike", BTitle);
        public string MakeLikeTip => ReadOnly ? Loc.Get("cmp.readonly.mod") : (DiffCount == 0 ? Loc.Get("cmp.nothing") : Loc.F("cmp.makelike.tip", BTitle));
        public string BackText => ATitle;
        public ICommand BackCmd => new Cmd(() => Ed.CloseCompare());

        /// <summary>Swap which record A and B are — what someone means by "that's not the one I want to
        /// edit", without having to back out and start the comparison again from the other end.</summary>
        public ICommand SwapCmd => new Cmd(() =>
        {
            var t = A; A = B; B = t;
            Log.Info("compare: swapped, now editing " + A.Ref);
            Build();
            RaiseAll();
        });
        /// <summary>"Make A like B": plan an edit to A for every difference and show it in a dialog.</summary>
        public ICommand MakeLikeCmd => new Cmd(() =>
        {
            if (!Ed.CommitPending()) return;
            Ed.Main.Dialog = new MakeLikeVm(this, ZoneModStudio.Core.Edit.MakeLikePlan.Build(Ed.Gi, Ed.P,
                ZoneModStudio.Core.Edit.RecordCompare.Build(Ed.Gi, Ed.P, A, B), Loc.I.Lang));
        }, () => CanMakeLike && Ed.Main.Dialog == null);

        /// <summary>
        /// With no project, one is created first and this take is retried as its callback. The
        /// value written to A is B's current one, pending edits included. The toast arguments are
        /// functions, so their texts are read when the toast is shown. Rebuild then refreshes every
        /// row.
        /// </summary>
        public void Take(CompareRowVm r)
        {
            if (Ed.P == null) { Ed.Main.NewProject(() => Take(r)); return; }
            Ed.ApplyLiteral(r.Row.A.Record, r.Row.A.Path, r.Row.FieldId, r.BCurrent,
                B.Ref, "ui.toast.takeone", new object[] { new Func<string>(() => r.Label), new Func<string>(() => Labels.Quoted(BTitle)), new Func<string>(() => r.BText) }, false);
            Rebuild();
        }

        /// <summary>
        /// Called when the language changes. Section names, group headers and diff texts are all
        /// re-localized, because each was stored as finished text.
        /// </summary>
        public void Relocalize()
        {
            cardA.Relocalize();
            foreach (var r in Rows) { r.Section = Loc.Get("ui.role." + r.Row.Role); r.RaiseAll(); }  // role group names
            BuildGroups();  // the group headers and the diff-group texts are Loc'd in BuildGroups
            RaiseAll();
        }
    }

    /// <summary>A record a picker offers: name first, then what it is.</summary>
    public sealed class PickRowVm : Bindable
    {
        /// <summary>
        /// Set by whoever creates the row; every property below reads through them, so both must be
        /// set before binding.
        /// </summary>
        public Record R; public EditorVm Ed;
        public string Name => Labels.Display(R);
        public string Line2
        {
            get
            {
                var g = Ed.Gi.SameNameAncestor(R, Loc.I.Lang) ?? R;
                var role = Labels.Role(Ed.Gi, R, g);
                // Unlike CompareVm's subtitle, the class is always shown here, "other" included.
                var cls = Loc.Get("ui.class." + Ed.Gi.ClassOf(R)).ToLower(Loc.Culture);
                var tag = Labels.LayerTag(R.Layer);
                if (tag != null && string.Equals(tag, role, StringComparison.CurrentCultureIgnoreCase)) tag = null; // don't say "additional content" twice
                return role + " · " + cls + (tag != null ? " · " + tag : "") + (Ed.Main.Technical ? " · " + R.Key : "");
            }
        }
        /// <summary>
        /// The glyph is chosen from the record's class and kind.
        /// </summary>
        public string Glyph => ZoneModStudio.Core.Index.ItemClasses.Glyph(Ed.Gi.ClassOf(R), R.Kind);
    }
}
