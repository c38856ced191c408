/*
 * Shows the player's own pass/fail confirmations for the game-layer tests and stores them as
 * evidence in the settings. OwnChecksVm builds one OwnCheckRowVm per test, and each row reads its
 * result from the loaded index's gate view. Pass and Fail open a confirmation dialog first, while
 * Reset goes straight to OwnChecksVm.Set. Set writes or clears the evidence, saves the settings,
 * tells the main view model and makes every row re-read its state. OwnCheckVm and OwnSlotVm are
 * small holders for a delegate-backed checkbox and a slot's list of choices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One recorded confirmation in the player's own speech. The row keeps
    /// the test it belongs to and puts a dialog between the click and the record.
    /// </summary>
    public sealed class OwnCheckRowVm : Bindable
    {
        /// <summary>
        /// Rows with these test ids are hidden outside technical view; in technical view every row
        /// is shown.
        /// </summary>
        public static readonly string[] Probes = new string[] { "R2", "PA", "PB", "W5", "GM2b" };

        public OwnGateTest Test;
        public OwnChecksVm Owner;

        public string Label
        {
            get
            {
                // Player view takes a localized key built from the test id, for example
                // "own.gate.R2"; technical view uses the test's own label in the current language.
                if (!Owner.Main.Technical) return Loc.Get("own.gate." + Test.Id);
                return Test.Label(Loc.I.Lang);
            }
        }

        // A line whose own property cannot surface any more asks less.
        public bool Shown
        {
            get { return Owner.Main.Technical || Array.IndexOf(Probes, Test.Id) < 0; }
        }

        public string Id { get { return "OwnCheck:" + Test.Id; } }

        public string Result
        {
            // Without a loaded index there is no gate view, so every row reads "unknown";
            // StateText and Tone treat any value other than "pass" or "fail" the same way.
            get { return Owner.View != null ? Owner.View.ResultOf(Test.Id) : "unknown"; }
        }

        public string StateText
        {
            get
            {
                return Loc.Get(Result == "pass" ? "own.check.passed"
                    : Result == "fail" ? "own.check.failed" : "own.check.unknown");
            }
        }

        public string Tone
        {
            get
            {
                return Result == "pass" ? "good" : Result == "fail" ? "bad" : "muted";
            }
        }

        public ICommand HowCmd
        {
            get
            {
                // The help text key is also built from the id, such as "own.gate.PA.how"; closing
                // only clears the dialog.
                return new Cmd(() =>
                {
                    var m = new MessageVm { TitleKey = "own.gate.how.title",
                        TextKey = "own.gate." + Test.Id + ".how", Kind = "info", Id = "gatehow" };
                    m.Actions.Add(new ActionVm("ui.act.close", () => { Owner.Main.Dialog = null; },
                        "GateHowClose", "primary"));
                    Owner.Main.ShowMessage(m);
                });
            }
        }

        public ICommand PassCmd
        {
            get
            {
                // Needs a loaded index, and is disabled while the row already reads pass, so the
                // same result is not confirmed twice.
                return new Cmd(() => Confirm("pass"), () => Owner.CanSet && Result != "pass");
            }
        }

        public ICommand FailCmd
        {
            get
            {
                return new Cmd(() => Confirm("fail"), () => Owner.CanSet && Result != "fail");
            }
        }

        // A reset is not asked about.
        public ICommand ResetCmd
        {
            get
            {
                // Enabled only while evidence exists for this test under the current project
                // version; the null result makes Set clear it rather than record it.
                return new Cmd(() => Owner.Set(Test.Id, null),
                    () => Owner.CanSet
                        && Evidence.Find(Owner.Main.S.Settings.Data, Test.Id, Owner.Version) != null);
            }
        }

        /// <summary>
        /// Nothing is stored until the second click: cancel only clears the dialog, and confirm
        /// clears it and then records the result. A fail uses the warn kind and a danger button.
        /// </summary>
        private void Confirm(string result)
        {
            var m = new MessageVm
            {
                TitleKey = result == "pass" ? "own.check.confirm.pass" : "own.check.confirm.fail",
                TextKey = result == "pass" ? "own.check.confirm.passtext" : "own.check.confirm.failtext",
                TextArgs = new object[] { Label },
                Kind = result == "pass" ? "info" : "warn",
                Id = "gateconfirm",
            };
            m.Actions.Add(new ActionVm("ui.act.cancel", () => { Owner.Main.Dialog = null; }, "GateConfirmNo", null));
            m.Actions.Add(new ActionVm(result == "pass" ? "own.check.pass" : "own.check.fail",
                () => { Owner.Main.Dialog = null; Owner.Set(Test.Id, result); }, "GateConfirmYes",
                result == "pass" ? "primary" : "danger"));
            Owner.Main.ShowMessage(m);
        }
    }

    /// <summary>
    /// The hook-layer confirmation block on the own-content tab: one row
    /// per own-layer test, the confirmation actions per row, and the reset a
    /// wrong confirmation allows.
    /// </summary>
    public sealed class OwnChecksVm : Bindable
    {
        public readonly MainVm Main;
        public readonly ObservableCollection<OwnCheckRowVm> Rows = new ObservableCollection<OwnCheckRowVm>();

        /// <summary>
        /// Rows follow the order of the four test lists, and each row keeps this block as Owner to
        /// reach Main, View, Version and CanSet.
        /// </summary>
        public OwnChecksVm(MainVm m)
        {
            Main = m;
            // Every layer the game's own code reads shares this block rather than
            // growing a second one beside it.
            foreach (var g in OwnGates.Tests.Concat(WorldGates.Tests).Concat(WeaponGates.Tests)
                .Concat(ModelGates.Tests))
                Rows.Add(new OwnCheckRowVm { Test = g, Owner = this });
        }

        /// <summary>
        /// View, Version and CanSet all depend on Main.S.Index; with no index they give null, null
        /// and false.
        /// </summary>
        public GateView View { get { return Main.S.Index != null ? Main.S.Index.GateView : null; } }
        public string Version { get { return Main.S.Index != null ? Main.S.Index.ProjectVersion : null; } }
        public bool CanSet { get { return Main.S.Index != null; } }

        public ObservableCollection<OwnCheckRowVm> RowList { get { return Rows; } }

        public string Line
        {
            get { return Loc.Get(OwnUi.Tagged(Main) ? "own.check.sub" : "own.check.title"); }
        }

        public bool Tagged { get { return OwnUi.Tagged(Main); } }

        /// <summary>
        /// A null result resets the evidence for this version; otherwise it records the result, the
        /// shortened game executable hash (null with no game) and the source "manual". The settings
        /// are saved before the log, GatesChanged and the reload.
        /// </summary>
        public void Set(string test, string result)
        {
            if (result == null) Evidence.Reset(Main.S.Settings.Data, test, Version);
            else
            {
                var exe = Main.S.Game == null ? null : Evidence.Exe16(Main.S.Game.ExeSha256);
                Evidence.Set(Main.S.Settings.Data, test, result, Version, exe, "manual");
            }
            Main.S.Save();
            Log.Info("own-content check " + test + ": " + (result ?? "reset")
                + " for game " + Version + " (set by the player)");
            Main.GatesChanged();
            Reload();
        }

        /// <summary>
        /// Rows keep no result of their own, so raising every row and the block makes them read
        /// View again, and Requery re-checks the commands' conditions.
        /// </summary>
        public void Reload()
        {
            foreach (var r in Rows) r.RaiseAll();
            RaiseAll();
            Cmd.Requery();
        }
    }

    /// <summary>
    /// One assist block: a single checkbox, its name, and where that answer
    /// lives. The class is generic — other menus reuse it for their own
    /// switches and their own storage.
    /// </summary>
    public sealed class OwnCheckVm : Bindable
    {
        public string Label { get; set; }
        public string Meta { get; set; }
        public string Tag { get; set; }
        public string AutoId { get; set; }
        public string Tip { get; set; }
        public bool HasMeta { get { return !string.IsNullOrEmpty(Meta); } }
        public bool HasTag { get { return !string.IsNullOrEmpty(Tag); } }
        public Func<bool> Get;
        public Action<bool> SetTo;
        /// <summary>
        /// Get and SetTo must both be set before binding. The setter calls SetTo only when the
        /// value differs, but raises Checked either way so the view reads Get again.
        /// </summary>
        public bool Checked
        {
            get { return Get(); }
            set { if (value != Get()) SetTo(value); Raise("Checked"); }
        }
        public bool Enabled { get; set; } = true;

        public void Update() { RaiseAll(); }
    }

    /// <summary>
    /// One slot of review: the line's name in the player's language and the
    /// choices that position owns.
    /// </summary>
    public sealed class OwnSlotVm : Bindable
    {
        public string Slot;
        public string Title { get; set; }
        public readonly ObservableCollection<WorldChoiceVm> Choices = new ObservableCollection<WorldChoiceVm>();
        /// <summary>
        /// Keys compare by ordinal, so they are case-sensitive.
        /// </summary>
        public readonly Dictionary<string, string> Metas = new Dictionary<string, string>(StringComparer.Ordinal);
        public ObservableCollection<WorldChoiceVm> ChoiceList { get { return Choices; } }

        /// <summary>
        /// Asks every choice in this slot to refresh itself.
        /// </summary>
        public void Update()
        {
            foreach (var c in Choices) c.Update();
        }
    }
}
