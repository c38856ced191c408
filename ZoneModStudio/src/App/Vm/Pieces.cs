/*
 * View-model pieces the UI binds to: recent-project rows, home tiles, example entries, goal cards,
 * and a gate card made of rows, chips and test options. GoalVm builds its action buttons once, in
 * its constructor, from a GoalHit, and each button calls back into EditorVm. Most other properties
 * are computed on each read from localized strings. GateCardVm owns GateRowVm rows rebuilt by
 * Reload from the index's "top" gate view. Each row holds the card as Owner and sends its confirm,
 * reset and explain commands through it, and the card opens dialogs on MainVm. GateTestOptionVm
 * reports a pick back to its GateConfirmVm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One entry in the recent-projects list; the creator fills the public fields, and the computed
    /// properties below read them.
    /// </summary>
    public sealed class RecentVm : Bindable
    {
        public string Path, ModName;
        public string Title;
        public int Edits;
        public DateTime When;
        public string State;
        public bool Current { get; set; }
        public ICommand OpenCmd { get; set; }

        /// <summary>
        /// The display name falls back to ModName when no Title was set.
        /// </summary>
        public string Name { get { return Title ?? ModName; } }
        /// <summary>
        /// Joins the localized change count and the short date with a middle dot.
        /// </summary>
        public string Info { get { return Fmt.Changes(Edits) + " · " + Fmt.ShortDate(When); } }
        public string StateText { get { return Loc.Get(Current ? "ui.home.recent.current" : "ui.home.recent.saved"); } }
        /// <summary>
        /// The path goes through Shown.Text before it is displayed rather than being bound raw.
        /// </summary>
        public string FilePath { get { return Shown.Text(Path); } }
    }

    /// <summary>
    /// A home tile for one kind; Kind drives the label key, the glyph and the automation id, and
    /// Count feeds the count text.
    /// </summary>
    public sealed class TileVm : Bindable
    {
        public string Kind;
        public int Count;
        public ICommand Command { get; set; }

        public string Label { get { return Loc.Get("ui.kind.tile." + Kind); } }
        public string CountText { get { return Fmt.Count(Count); } }
        /// <summary>
        /// Three kinds are mapped to a representative class before the glyph lookup ("item" to
        /// "medicine", "weapon" to "rifle", "armor" stays "armor"); any other kind passes through
        /// unchanged. Kind is also passed as the second argument.
        /// </summary>
        public string Glyph { get { return ItemClasses.Glyph(Kind == "item" ? "medicine" : Kind == "armor" ? "armor" : Kind == "weapon" ? "rifle" : Kind, Kind); } }
        /// <summary>
        /// Capitalizes only the first letter, e.g. "weapon" gives "TileWeapon"; Kind must be
        /// non-empty, since Kind[0] is read.
        /// </summary>
        public string Id { get { return "Tile" + char.ToUpperInvariant(Kind[0]) + Kind.Substring(1); } }
    }

    public sealed class ExampleVm : Bindable
    {
        public string Text { get; set; }
        public ICommand Command { get; set; }
    }


    /// <summary>
    /// A card for one goal hit: a title, a sentence naming the fields and cards involved, an
    /// optional "why" line, and action buttons that steer the editor.
    /// </summary>
    public sealed class GoalVm : Bindable
    {
        public readonly GoalHit Hit;
        readonly EditorVm ed;
        public readonly System.Collections.ObjectModel.ObservableCollection<ActionVm> Actions =
            new System.Collections.ObjectModel.ObservableCollection<ActionVm>();

        /// <summary>
        /// The first group adds at most one kind of button: a mutants view, the rewards page, or up
        /// to four card buttons when the hit is not NotYet. An example button and an "instead"
        /// button may then be appended.
        /// </summary>
        public GoalVm(EditorVm ed, GoalHit hit)
        {
            this.ed = ed;
            Hit = hit;
            string lang = Loc.I.Lang;

            // A copy of the hit's fields, which every button delegate captures and passes to
            // AimAt.
            List<string> fields = new List<string>(hit.Fields);
            if (hit.Goal != null && hit.Goal.Show == "mutants")
            {
                Actions.Add(new ActionVm("ui.goal.mutants", delegate { ed.ShowMutants(); ed.AimAt(fields); }, "GoalMutants", null));
            }
            else if (hit.Goal != null && hit.Goal.Show == "rewards")
            {
                Actions.Add(new ActionVm("ui.goal.rewards", delegate { ed.Main.OpenRewards(null); }, "GoalRewards", null));
            }
            else if (!hit.NotYet)
            {
                // At most four card buttons; a hit that spans five cards gets buttons for the
                // first four only.
                foreach (string card in Enumerable.Take(hit.Cards(), 4))
                {
                    // Each delegate captures its own card value through the local c.
                    string c = card;
                    Actions.Add(new ActionVm("ui.goal.show." + c, delegate { ed.ShowKind(c); ed.AimAt(fields); }, "GoalShow:" + c, null));
                }
            }

            string example = hit.Goal == null ? null : hit.Goal.Example(lang);
            // The example button is offered only when a search of the index for the example text
            // returns at least one hit, so it never leads to an empty result.
            if (example != null && ed.Gi != null
                && ed.Gi.Find(example, "all", null, false, lang, 1).Hits.Count > 0)
            {
                Actions.Add(new ActionVm("ui.goal.example", delegate { ed.UseGoalExample(example, fields); }, "GoalExample", null, example));
            }

            // Instead names another field to use; this stays null when there is no goal, no
            // Instead id, or the catalog has no such field.
            FieldDef instead = hit.Goal == null || hit.Goal.Instead == null ? null : FieldCatalog.Get(hit.Goal.Instead);
            if (instead != null && instead.Cards.Count > 0)
            {
                // Prefers the "item" card when the field appears there, otherwise the field's
                // first card.
                string c = instead.Cards.Contains("item") ? "item" : instead.Cards[0];
                string fid = instead.Id;
                string label = "goal." + hit.Goal.Id + ".instead";
                // A goal-specific label key wins when it exists; otherwise a generic key per card
                // is used.
                Actions.Add(new ActionVm(Loc.Has(label) ? label : "ui.goal.instead." + c,
                    delegate { ed.ShowKind(c); ed.AimAt(new List<string> { fid }); }, "GoalInstead", null,
                    new Func<string>(() => instead.Label(Loc.I.Lang).ToLower(Loc.Culture))));
            }
        }

        public string Id { get { return Hit.Id; } }
        public string Title
        {
            get
            {
                // With no goal, the title is the label of the first field, so Fields must then
                // hold at least one entry.
                if (Hit.Goal == null) return FieldCatalog.Get(Hit.Fields[0]).Label(Loc.I.Lang);
                return Loc.Get("goal." + Hit.Goal.Id + ".title");
            }
        }

        public string Text
        {
            get
            {
                // Precedence: the not-yet message, then a partial goal's own text, then the built
                // sentence.
                if (Hit.NotYet) return Loc.Get("ui.goal.notyet");
                if (Hit.Goal != null && Hit.Goal.Partial) return Loc.Get("goal." + Hit.Goal.Id + ".text");

                // Names are de-duplicated after formatting; a field missing from the catalog shows
                // its raw id, otherwise its quoted label.
                List<string> named = new List<string>();
                foreach (string fid in Hit.Fields)
                {
                    FieldDef def = FieldCatalog.Get(fid);
                    string name = def == null ? fid : Labels.Quoted(def.Label(Loc.I.Lang));
                    if (!named.Contains(name)) named.Add(name);
                }
                // More than four names lists the first four and a "more" count, e.g. six names
                // give four shown plus 2.
                string list = named.Count > 4
                    ? string.Join(", ", named.Take(4).ToArray()) + " " + Loc.F("ui.inherit.more", named.Count - 4)
                    : Join(named);
                List<string> cards = Enumerable.ToList(Enumerable.Select(Hit.Cards(), c => Loc.Get("ui.goal.card." + c)));
                // The one/many key is chosen by the count of distinct names, not by the number of
                // fields.
                return Loc.F(named.Count == 1 ? "ui.goal.field.one" : "ui.goal.field.many", list, Join(cards));
            }
        }

        /// <summary>
        /// Empty gives "", one part gives itself; otherwise commas separate all but the last, and
        /// the localized "and" supplies the joiner, e.g. [a, b, c] gives "a, b" + and + "c".
        /// </summary>
        static string Join(List<string> parts)
        {
            if (parts.Count <= 1) return parts.Count == 0 ? "" : parts[0];
            return string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + Loc.Get("ui.goal.and") + parts[parts.Count - 1];
        }

        public string Sub
        {
            get
            {
                // Reads NotYet and Partial from the goal itself, not from the hit, so a goal with
                // neither flag has no "why" line.
                if (Hit.Goal == null || (!Hit.Goal.NotYet && !Hit.Goal.Partial)) return null;
                return Loc.Get("goal." + Hit.Goal.Id + ".why");
            }
        }
        public bool HasSub { get { return Sub != null; } }
        /// <summary>
        /// The line is kept but hidden while the editor's goals are compact.
        /// </summary>
        public bool ShowSub { get { return HasSub && !ed.GoalsCompact; } }
        public bool IsNotYet { get { return Hit.NotYet; } }
        public bool IsPartial { get { return Hit.Goal != null && Hit.Goal.Partial; } }
        public string Kicker { get { return Loc.Get("ui.goal.kicker"); } }
        public System.Collections.ObjectModel.ObservableCollection<ActionVm> ActionList { get { return Actions; } }
        public bool HasActions { get { return Actions.Count > 0; } }

        // What a screen reader says for this card — the title, then the plain
        // sentence, then why when there is one. The buttons carry their own names.
        public string Automation { get { return Title + ". " + Text + (HasSub ? " " + Sub : ""); } }
    }


    /// <summary>
    /// One fact shown inside a gate row; the tones used in this code are "good", "bad" and "none".
    /// </summary>
    public sealed class GateChipVm : Bindable
    {
        public string Text { get; set; }
        public string Tip { get; set; }
        public string Tone { get; set; }
    }


    /// <summary>
    /// One row per gate family. Owner must be set before HasLocal or any command is used, since
    /// they call into it.
    /// </summary>
    public sealed class GateRowVm : Bindable
    {
        public GateCardVm Owner;
        public GateFamily Family;
        public GateState State;
        public FamilyLook Look;
        public readonly System.Collections.ObjectModel.ObservableCollection<GateChipVm> Chips =
            new System.Collections.ObjectModel.ObservableCollection<GateChipVm>();

        public string Label { get { return Family.Label(Loc.I.Lang); } }
        public bool NoCheck { get { return Family.Checks.Count == 0; } }
        /// <summary>
        /// A partial look overrides the plain state in StateText, Tone and IsFailed.
        /// </summary>
        public bool IsPartial { get { return Look != null && Look.Partial; } }

        public string StateText
        {
            get
            {
                // The partial text names the failed source through a "gate.src." key.
                if (IsPartial) return Loc.F("gate.card.partial", Loc.Get("gate.src." + Look.FailedSrc));
                return GateCardVm.StateWord(State, NoCheck);
            }
        }

        public string Tone
        {
            get
            {
                if (IsPartial) return "caution";
                switch (State)
                {
                    case GateState.Proven: return "good";
                    case GateState.Inferred: return "info";
                    case GateState.Failed: return "bad";
                    default: return "none";
                }
            }
        }

        /// <summary>
        /// A partial failure does not count as failed here; IsDot is always the opposite of
        /// IsFailed.
        /// </summary>
        public bool IsFailed { get { return State == GateState.Failed && !IsPartial; } }
        public bool IsDot { get { return !IsFailed; } }
        public System.Collections.ObjectModel.ObservableCollection<GateChipVm> ChipList { get { return Chips; } }

        // The woven sentence — each fact named inside the row it belongs to.
        public string By { get { return Chips.Count == 0 ? "—" : string.Join(" · ", Chips.Select(c => c.Text).ToArray()); } }
        public string Automation { get { return Label + ": " + StateText + ", " + By; } }
        public string MenuName { get { return Loc.Get("ui.act.more") + ": " + Label; } }

        /// <summary>
        /// True when any of the family's checks has a stored evidence record for the current
        /// version.
        /// </summary>
        public bool HasLocal { get { return Owner.LocalFor(Family) != null; } }

        // Disabled with a reason rather than vanishing.
        public bool CanConfirm { get { return !NoCheck && GateCardVm.AvailableTests(Family).Count > 0; } }
        /// <summary>
        /// The tip is null while confirming is allowed, so a tip is shown only on a disabled
        /// button.
        /// </summary>
        public string ConfirmTip
        {
            get { return CanConfirm ? null : Loc.Get("gate.card.notyet.tip"); }
        }

        public ICommand WorksCmd
        {
            // A new Cmd is built on each read; pass and fail both open the confirm dialog through
            // Owner and differ only in the result string.
            get { return new Cmd(delegate { Owner.Confirm(this, "pass"); }, delegate { return CanConfirm; }); }
        }
        public ICommand FailsCmd
        {
            get { return new Cmd(delegate { Owner.Confirm(this, "fail"); }, delegate { return CanConfirm; }); }
        }
        /// <summary>
        /// Reset is enabled only when a local record exists; the explanation is disabled for
        /// families with no checks.
        /// </summary>
        public ICommand ResetCmd { get { return new Cmd(delegate { Owner.AskReset(this); }, delegate { return HasLocal; }); } }
        public ICommand WhatCmd { get { return new Cmd(delegate { Owner.ShowWhat(this); }, delegate { return !NoCheck; }); } }

        public string Id { get { return "Gate:" + Family.Id; } }
    }


    /// <summary>
    /// The settings card that lists gate families for the "top" view, with their check chips,
    /// re-enable offer, placement note and dialogs.
    /// </summary>
    public sealed class GateCardVm : Bindable
    {
        readonly MainVm main;
        public readonly System.Collections.ObjectModel.ObservableCollection<GateRowVm> Rows =
            new System.Collections.ObjectModel.ObservableCollection<GateRowVm>();

        public GateCardVm(MainVm m) { main = m; }

        /// <summary>
        /// Read through main state each time, so it is null whenever no index is loaded; Version is
        /// then null too.
        /// </summary>
        GameIndex Gi { get { return main.S.Index; } }
        public string Version { get { return Gi == null ? null : Gi.ProjectVersion; } }
        public string Header { get { return Loc.F("gate.card.header", Version ?? Loc.Get("gate.strip.version.unknown"), "0.2.3-beta"); } }
        public System.Collections.ObjectModel.ObservableCollection<GateRowVm> RowList { get { return Rows; } }

        // Void checks are shown, never offered.
        public static bool Available(GateTest t)
        {
            // A null test, a Void test, or any source besides null and the three named ones is
            // excluded; a null source counts as available.
            return t != null && !t.Void && (t.Source == null || t.Source == "ZmsProofA" || t.Source == "ZmsProofB" || t.Source == "ZmsProofW");
        }
        public static List<GateTest> AvailableTests(GateFamily f)
        {
            List<GateTest> list = new List<GateTest>();
            // Gates.Test may return null for an unknown name; Available rejects that.
            foreach (string n in f.Checks) { GateTest t = Gates.Test(n); if (Available(t)) list.Add(t); }
            return list;
        }

        public static string StateWord(GateState s, bool noCheck)
        {
            switch (s)
            {
                case GateState.Proven: return Loc.Get("gate.card.proven");
                case GateState.Inferred: return Loc.Get("gate.card.inferred");
                case GateState.Failed: return Loc.Get("gate.card.failed");
                // Every other state reads as "no check" for families without checks and as
                // "unchecked" otherwise.
                default: return Loc.Get(noCheck ? "gate.card.nocheck" : "gate.card.unchecked");
            }
        }

        // Where the check comes from — shown in its tooltip, who/when lives on the chip.
        public static string SourceText(GateTest t) { return Loc.Get("gate.what.source." + (t.Source ?? "ZmsProofA")); }

        public static string TestTip(GateTest t)
        {
            return t.Id + " · " + t.Label(Loc.I.Lang) + " · " + SourceText(t);
        }

        /// <summary>
        /// Returns the first record found, walking the checks in family order, for the current
        /// version; null when none has one.
        /// </summary>
        public JObject LocalFor(GateFamily f)
        {
            foreach (string n in f.Checks)
            {
                JObject r = Evidence.Find(main.S.Settings.Data, n, Version);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds every row from scratch. Page families are skipped, and then the re-enable count
        /// is refreshed. RaiseAll and Cmd.Requery follow so bound text and button states update.
        /// </summary>
        public void Reload()
        {
            Rows.Clear();
            if (Gi == null) { RaiseAll(); return; }
            GateView v = Gi.GatesFor("top");
            foreach (GateFamily f in Gates.Families)
            {
                if (f.Page) continue;
                FamilyLook look = v.Look(f.Id);
                GateRowVm row = new GateRowVm { Owner = this, Family = f, State = look.State, Look = look };
                foreach (GateChipVm c in ChipsOf(v, f, look)) row.Chips.Add(c);
                Rows.Add(row);
            }
            Project p = main.S.Project;
            // With no project open, the re-enable count is zero.
            reenable = p == null ? 0 : Evidence.Reenable(Gi, p).Count;
            RaiseAll();
            Cmd.Requery();
        }

        /// <summary>
        /// Credits the studio when no local record exists for the current version, otherwise the
        /// user with the record's confirmedUtc.
        /// </summary>
        string Who(string test)
        {
            JObject rec = Evidence.Find(main.S.Settings.Data, test, Version);
            if (rec == null) return Loc.Get("gate.card.bystudio");
            string when = HistoryText.When(rec.Str("confirmedUtc"), Loc.I.Lang);
            // The date part only — the hour is noise on a row.
            return Loc.F("gate.card.byyou", when.Length >= 5 ? when.Substring(0, 5) : when);
        }

        /// <summary>
        /// For each known check, the first matching case wins: pass, fail, Void, unavailable, then
        /// needs. Void and needs chips appear only while the state compares below Inferred or the
        /// look is partial. So an available, unrun check on a settled row gets no chip.
        /// </summary>
        List<GateChipVm> ChipsOf(GateView v, GateFamily f, FamilyLook look)
        {
            List<GateChipVm> ch = new List<GateChipVm>();
            foreach (string name in f.Checks)
            {
                GateTest t = Gates.Test(name);
                if (t == null) continue;
                string r = v.ResultOf(name);
                if (r == "pass")
                    ch.Add(new GateChipVm { Text = name + " ✓ " + Who(name), Tip = TestTip(t), Tone = "good" });
                else if (r == "fail")
                    ch.Add(new GateChipVm { Text = name + " ✕ " + Who(name), Tip = TestTip(t), Tone = "bad" });
                else if (t.Void && (look.State < GateState.Inferred || look.Partial))
                    // Shown only when it is in front of something — a Void check that
                    // is not the open problem is names nobody acts on.
                    ch.Add(new GateChipVm { Text = Loc.F("gate.card.void", name), Tip = TestTip(t) + "\n" + t.VoidText(Loc.I.Lang), Tone = "none" });
                else if (!Available(t))
                    ch.Add(new GateChipVm { Text = Loc.F("gate.card.notyet", name), Tip = TestTip(t), Tone = "none" });
                else if (look.State < GateState.Inferred || look.Partial)
                    ch.Add(new GateChipVm { Text = Loc.F("gate.card.needs", name, t.Label(Loc.I.Lang)), Tip = TestTip(t), Tone = "none" });
            }
            // A check the evaluation blames that is not one of this family's own.
            foreach (string n in look.BlamedBy)
            {
                // Blamed checks that already belong to the family were handled above and are
                // skipped.
                if (f.Checks.Contains(n)) continue;
                GateTest t = Gates.Test(n);
                // An unknown blamed name still gets a chip, with the bare name as its tip.
                ch.Add(new GateChipVm { Text = n + " ✕ " + Who(n), Tip = t == null ? n : TestTip(t), Tone = "bad" });
            }
            return ch;
        }

        int reenable;
        public int Reenable { get { return reenable; } }
        public bool HasReenable { get { return reenable > 0; } }
        /// <summary>
        /// Without a project, the title argument is an empty string.
        /// </summary>
        public string ReenableText { get { return Loc.F("gate.card.reenable", main.S.Project == null ? "" : MainVm.ProjectTitle(main.S.Project), reenable); } }
        public ICommand ReenableCmd
        {
            get
            {
                // Gathers the keys of the entries Evidence.Reenable reports, switches them through
                // the editor, then reloads. It does nothing without a project or an editor, and is
                // disabled while the count is zero.
                return new Cmd(delegate
                {
                    Project p = main.S.Project;
                    if (p == null || main.Editor == null) return;
                    List<string> keys = Enumerable.ToList(Enumerable.Select(Evidence.Reenable(Gi, p), e => e.Key));
                    main.Editor.SwitchKeys(keys, true, "user", null, true);
                    Reload();
                }, delegate { return reenable > 0; });
            }
        }

        // The saves folder is a profile, never a gate — but a project whose
        // definitions sit in a home that does not load is the same "why nothing
        // happens" puzzle the gates exist to answer.
        public bool ShowPlacement { get { return Gi != null && (main.Technical || PlacementHint); } }
        public bool PlacementHint
        {
            get
            {
                GateView q = Gi == null ? null : Gi.GatesFor("top");
                return q != null && q.PlacementHint;
            }
        }
        public string PlacementText
        {
            get
            {
                Project p = main.S.Project;
                // Without a project, placement is described as "top".
                string placement = p == null ? "top" : p.Placement;
                return Loc.F("gate.card.placement", Loc.Get("ui.what.placement." + placement))
                     + (PlacementHint ? " " + Loc.Get("gate.card.placement.hint") : "");
            }
        }

        // The three steps of checking in the game, shown as plain lines.
        public ICommand HowCmd { get { return new Cmd(ShowHow); } }
        /// <summary>
        /// Builds an info message with the three localized steps, a second info text and a close
        /// button that clears the dialog.
        /// </summary>
        public void ShowHow()
        {
            Log.Info("how to check in game (Settings card): opened");
            MessageVm m = new MessageVm { TitleKey = "gate.cardhow.title", TextKey = "gate.cardhow.text", Kind = "info", Id = "cardhow" };
            m.Items.Add(Loc.Get("gate.cardhow.step1"));
            m.Items.Add(Loc.Get("gate.cardhow.step2"));
            m.Items.Add(Loc.Get("gate.cardhow.step3"));
            m.Text2Key = "gate.cardhow.text2";
            m.Text2Tone = "info";
            m.Actions.Add(new ActionVm("ui.act.close", delegate { main.Dialog = null; }, "CardHowClose", "primary"));
            main.ShowMessage(m);
        }

        // ---- confirmation ----

        public void Confirm(GateRowVm row, string result) { main.Dialog = new GateConfirmVm(main, this, row.Family, result); }
        /// <summary>
        /// Opens the same dialog as Confirm with a null result, which is how a reset request is
        /// passed.
        /// </summary>
        public void AskReset(GateRowVm row) { main.Dialog = new GateConfirmVm(main, this, row.Family, null); }

        /// <summary>
        /// The family's checks that hold a record for the current version, in family order.
        /// </summary>
        public List<string> ResetTests(GateFamily f)
        {
            List<string> list = new List<string>();
            foreach (string n in f.Checks)
                if (Evidence.Find(main.S.Settings.Data, n, Version) != null) list.Add(n);
            return list;
        }

        /// <summary>
        /// Counts the records actually removed. Saving, logging, gate notification and the toast
        /// happen only when at least one went, but the card always reloads. With no changed labels,
        /// the toast names the family instead.
        /// </summary>
        public void DoReset(GateFamily f, List<string> changedLabels)
        {
            int n = 0;
            foreach (string name in f.Checks) if (Evidence.Reset(main.S.Settings.Data, name, Version)) n++;
            if (n > 0)
            {
                main.S.Save();
                Log.Info("gate evidence reset for " + f.Id + " (" + n + " record(s))");
                main.GatesChanged();
                string what = changedLabels.Count > 0 ? string.Join(", ", changedLabels.ToArray()) : f.Label(Loc.I.Lang);
                main.Toast("done", "gate.toast.reset", new object[] { what }, null, null, "gate");
            }
            Reload();
        }

        /// <summary>
        /// Lists each known test's tip, adding its void explanation where one applies, followed by
        /// the general text and a close button.
        /// </summary>
        public void ShowWhat(GateRowVm row)
        {
            MessageVm m = new MessageVm { TitleKey = "gate.what.title", TitleArgs = new object[] { row.Label }, Kind = "info", Id = "gatewhat" };
            foreach (string n in row.Family.Checks)
            {
                GateTest t = Gates.Test(n);
                if (t != null) m.Items.Add(TestTip(t) + (t.Void ? " — " + t.VoidText(Loc.I.Lang) : ""));
            }
            m.TextKey = "gate.what.text";
            m.Actions.Add(new ActionVm("ui.act.close", delegate { main.Dialog = null; }, "GateWhatClose", "primary"));
            main.ShowMessage(m);
        }
    }


    /// <summary>
    /// One selectable test in the confirm dialog; Owner must be set before Picked can become true.
    /// </summary>
    public sealed class GateTestOptionVm : Bindable
    {
        public GateTest Test;
        bool picked;
        public bool Picked
        {
            get { return picked; }
            // The owner is told only when Set reports a change and the new value is true, so
            // unpicking is silent.
            set { if (Set(ref picked, value) && value) Owner.Picked(this); }
        }
        public GateConfirmVm Owner;

        public string Label { get { return Test.Id + " · " + Test.Label(Loc.I.Lang); } }
    }
}
