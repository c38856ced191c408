/*
 * Drives the dialog that records a player's pass or fail for one gate test, or resets a gate
 * family's recorded tests. The constructor fills the test options and marks a default. Picked and
 * Compute turn Evidence.Effect's forecast into localized effect lines. OkCmd writes the evidence
 * through Evidence.Set, saves, closes the dialog and refreshes the main view and the owning card.
 * A reset instead hands the family labels gathered by Compute to owner.DoReset. Relocalize reruns
 * Compute, so the lines follow the current language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm
{
    public sealed class GateConfirmVm : Bindable, IRelocalize
    {
        // The proof the player is holding and the change it wants — NEVER written until they confirm. Opening this and pressing Cancel leaves everything exactly as it was.
        private readonly MainVm main;
        /// <summary>
        /// The card that opened the dialog; it supplies the game version and the tests to reset,
        /// and it is reloaded or reset on confirm.
        /// </summary>
        private readonly GateCardVm owner;
        public readonly GateFamily Family;
        public readonly string Result;   // null means reset
        /// <summary>
        /// Set only through Picked; until then it is null, and OkCmd stays disabled unless this is
        /// a reset.
        /// </summary>
        private GateTestOptionVm picked;
        /// <summary>
        /// The forecast from the last Compute, replaced on every recompute.
        /// </summary>
        private EvidenceEffect effect;
        public readonly ObservableCollection<GateTestOptionVm> Tests = new ObservableCollection<GateTestOptionVm>();
        public readonly ObservableCollection<string> Effects = new ObservableCollection<string>();
        /// <summary>
        /// Family labels listed by the last Compute; a copy is handed to DoReset so the reset names
        /// what the player was shown.
        /// </summary>
        private readonly List<string> changedLabels = new List<string>();

        public GateConfirmVm(MainVm m, GateCardVm owner, GateFamily f, string result)
        {
            main = m; this.owner = owner; Family = f; Result = result;
            // A reset needs no test choice: Tests stays empty, so ManyTests is false and the
            // preview is computed at once.
            if (IsReset) { Compute(); return; }
            foreach (var t in GateCardVm.AvailableTests(f)) Tests.Add(new GateTestOptionVm { Test = t, Owner = this });
            // Default to a test that is not already recorded — offering the same test again is noise; if all are recorded, default to the first.
            var fresh = Tests.FirstOrDefault(o => Evidence.Find(main.S.Settings.Data, o.Test.Id, owner.Version) == null) ?? Tests.FirstOrDefault();
            // With no available tests nothing is marked, and Effects stays empty.
            if (fresh != null) fresh.Picked = true;
        }

        public bool IsReset { get { return Result == null; } }

        /// <summary>
        /// Keeps exactly one option marked: every other marked option is cleared by identity, then
        /// the preview is rebuilt for the new choice.
        /// </summary>
        public void Picked(GateTestOptionVm o)
        {
            picked = o;
            foreach (var t in Tests) if (!ReferenceEquals(t, o) && t.Picked) t.Picked = false;
            Compute();
        }

        private string EditName(EditEntry e)
        {
            var index = main.S.Index;
            // A throwaway line view model is built only to reuse its Name and FieldLabel; without
            // a loaded index it gets no named owner.
            var vm = new EditLineVm { E = e, Owner = index == null ? null : ProjectPanelVm.NamedOwner(index, e), Technical = main.Technical };
            return vm.Name + " · " + vm.FieldLabel;
        }

        /// <summary>
        /// Lists what confirming would change. It writes nothing; the game stands, the project stands.
        /// </summary>
        private void Compute()
        {
            // Both lists are cleared first so a recompute never appends to stale lines.
            Effects.Clear(); changedLabels.Clear();
            var index = main.S.Index;
            // Without an index, or with no test picked outside a reset, the lists stay empty, but
            // bindings are still refreshed.
            if (index == null || (!IsReset && picked == null)) { RaiseAll(); return; }
            var changes = new List<KeyValuePair<string, string>>();
            // A reset pairs every test id from ResetTests with null; a result pairs only the
            // picked test with Result.
            if (IsReset) foreach (var id in owner.ResetTests(Family)) changes.Add(new KeyValuePair<string, string>(id, null));
            else changes.Add(new KeyValuePair<string, string>(picked.Test.Id, Result));
            effect = Evidence.Effect(index, main.S.Settings.Data, changes, main.S.Project);
            var untagged = new List<string>();
            foreach (var fc in effect.Families)
            {
                var gf = Gates.Family(fc.Family);
                if (gf == null || gf.Page) continue;   // a page family is not listed
                var name = gf.Label(Loc.I.Lang);
                changedLabels.Add(name);
                // Three cases per family: fully unknown and not partial gives a locked line; newly
                // partial names the failed source; anything else shows before → after, with either
                // side written as partial text when it is partial.
                if ((LookState)fc.AfterLook.State == LookState.Unknown && !fc.AfterLook.Partial) Effects.Add(Loc.F("gate.confirm.fx.locked", name));
                else if (fc.AfterLook.Partial && !fc.BeforeLook.Partial) Effects.Add(Loc.F("gate.confirm.fx.partial", name, Loc.Get("gate.src." + fc.AfterLook.FailedSrc)));
                else
                {
                    var before = fc.BeforeLook.Partial ? Loc.F("gate.card.partial", Loc.Get("gate.src." + fc.BeforeLook.FailedSrc)) : GateCardVm.StateWord(fc.Before, gf.Checks.Count == 0);
                    var after = fc.AfterLook.Partial ? Loc.F("gate.card.partial", Loc.Get("gate.src." + fc.AfterLook.FailedSrc)) : GateCardVm.StateWord(fc.After, gf.Checks.Count == 0);
                    Effects.Add(Loc.F("gate.confirm.fx.state", name, before, after));
                }
                // Families that lose their tag are gathered and reported in one joined line after
                // the loop.
                if (fc.TagBefore && !fc.TagAfter) untagged.Add(name);
            }
            if (untagged.Count > 0) Effects.Add(Loc.F("gate.confirm.fx.untag", string.Join(", ", untagged.ToArray())));
            // Strip: whether it goes away, comes back, or stays waiting on further tests.
            if (effect.StripBefore && !effect.StripAfter && Result == "pass") Effects.Add(Loc.Get("gate.confirm.fx.strip.gone"));
            else if (!effect.StripBefore && effect.StripAfter && IsReset) Effects.Add(Loc.Get("gate.confirm.fx.strip.back"));
            else if (effect.StripAfter && !IsReset && Result == "pass")
            {
                var waits = new List<string>();
                // A waiting test id is shown bare when Gates.Test has no entry for it, otherwise
                // with its label.
                foreach (var id in effect.StripWaits) { var t = Gates.Test(id); waits.Add(t == null ? id : id + " (" + t.Label(Loc.I.Lang) + ")"); }
                if (waits.Count > 0) Effects.Add(Loc.F("gate.confirm.fx.strip.stays", string.Join(", ", waits.ToArray())));
            }
            // Tests still unanswered after this pass, named so the player knows what the family still needs.
            if (!IsReset && Result == "pass")
            {
                // Evaluates the gates as if this pass were already recorded, to find the family's
                // tests that would still be unknown. The family-look test does not depend on t, so
                // either every unknown other test is listed or none is.
                var after = Gates.For(owner.Version, "top", Evidence.With(main.S.Settings.Data, picked.Test.Id, Result, owner.Version));
                var rest = new List<string>();
                foreach (var t in GateCardVm.AvailableTests(Family))
                    if (t.Id != picked.Test.Id && after.ResultOf(t.Id) == "unknown" && (LookState)after.Look(Family.Id).State < LookState.Consistent)
                        rest.Add(t.Id + " (" + t.Label(Loc.I.Lang) + ")");
                if (rest.Count > 0) Effects.Add(Loc.F("gate.confirm.fx.needs", Family.Label(Loc.I.Lang), string.Join(", ", rest.ToArray())));
            }
            // The "none" line is judged before the locked-edit, re-enable and placement lines, so
            // it can appear alongside them.
            if (Effects.Count == 0) Effects.Add(Loc.Get("gate.confirm.fx.none"));
            if (effect.LockedEdits.Count > 0)
            {
                var names = effect.LockedEdits.Take(3).Select(EditName).ToList();
                // For example, five locked edits show three names, followed by the "more" text
                // with 2.
                var more = effect.LockedEdits.Count > 3 ? " " + Loc.F("ui.inherit.more", effect.LockedEdits.Count - 3) : "";
                Effects.Add(Loc.F("gate.confirm.fx.switchoff", effect.LockedEdits.Count, string.Join(", ", names.ToArray()) + more));
            }
            if (effect.Unlocked > 0) Effects.Add(Loc.F("gate.confirm.fx.reenable", effect.Unlocked));
            if (effect.PlacementHint) Effects.Add(Loc.Get("gate.confirm.fx.placement"));
            RaiseAll();
        }

        public ObservableCollection<GateTestOptionVm> TestList { get { return Tests; } }
        public bool ManyTests { get { return Tests.Count > 1; } }
        public ObservableCollection<string> EffectList { get { return Effects; } }
        public string Title { get { return Loc.Get(IsReset ? "gate.reset.title" : Result == "pass" ? "gate.confirm.title.pass" : "gate.confirm.title.fail"); } }
        public string Sub { get { return Loc.F("gate.confirm.sub", Family.Label(Loc.I.Lang), owner.Version ?? "?"); } }
        /// <summary>
        /// Null when not resetting and no test is picked yet.
        /// </summary>
        public string TestLine { get { return IsReset ? Loc.F("gate.reset.line", string.Join(", ", owner.ResetTests(Family).ToArray())) : picked == null ? null : Loc.F(Result == "pass" ? "gate.confirm.saw.pass" : "gate.confirm.saw.fail", picked.Test.Label(Loc.I.Lang)); } }
        public bool IsFail { get { return Result == "fail"; } }
        public string Local { get { return Loc.F(IsReset ? "gate.reset.local" : "gate.confirm.local", owner.Version ?? "?"); } }
        public string OkLabel { get { return Loc.Get(IsReset ? "gate.reset.ok" : "gate.confirm.ok"); } }

        public ICommand OkCmd
        {
            get
            {
                return new Cmd(delegate {
                    if (IsReset)
                    {
                        // The dialog is closed before the reset runs, and DoReset receives its own
                        // copy of the labels.
                        main.Dialog = null;
                        owner.DoReset(Family, new List<string>(changedLabels));
                        return;
                    }
                    var index = main.S.Index;
                    // The exe fingerprint is null when no game is loaded.
                    var exe = main.S.Game == null ? null : Evidence.Exe16(main.S.Game.ExeSha256);
                    // The index is not checked here; the command's can-execute already requires
                    // main.S.Index to be non-null.
                    Evidence.Set(main.S.Settings.Data, picked.Test.Id, Result, index.ProjectVersion, exe, "manual");
                    main.S.Save();
                    Log.Info("gate evidence: " + picked.Test.Id + " " + Result + " for game " + index.ProjectVersion + " (confirmed by the player)");
                    // Order matters: close, notify gates, reload the card, then read the locked
                    // edits from the updated state.
                    main.Dialog = null;
                    main.GatesChanged();
                    owner.Reload();
                    var project = main.S.Project;
                    var locked = Gates.LockedEdits(project, index);
                    // A fail that locks edits, with an editor open, offers a toast action to
                    // switch those keys off. The test id is captured for that delegate.
                    if (Result == "fail" && locked.Count > 0 && main.Editor != null)
                    {
                        var test = picked.Test.Id;
                        main.Toast("caution", "gate.toast.locked", new object[] { locked.Count }, "gate.act.switchoff", delegate { main.Editor.SwitchKeys(locked.Select(e => e.Key).ToList(), false, "gate", test, true); owner.Reload(); }, "gate");
                    }
                    else main.Toast("done", "gate.toast.saved", new object[] { Family.Label(Loc.I.Lang) }, null, null, "gate");
                }, delegate { return main.S.Index != null && (IsReset || picked != null); });
            }
        }
        /// <summary>
        /// Cancel only clears the dialog; this class writes nothing before OkCmd.
        /// </summary>
        public ICommand CancelCmd { get { return new Cmd(delegate { main.Dialog = null; }); } }

        /// <summary>
        /// Recomputing rebuilds every effect line from localized text in the new language.
        /// </summary>
        public void Relocalize() { Compute(); }
    }
}
