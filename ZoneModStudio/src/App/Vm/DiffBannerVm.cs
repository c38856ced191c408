/*
 * Holds one numbers diff result and turns it into a banner sentence, with commands to open the
 * full diff or dismiss the banner. Both commands end in Seen, which records the diff pair in
 * settings, saves, clears the editor's banner and tells the main view model.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm
{
    public sealed class DiffBannerVm : Bindable
    {
        readonly MainVm main;
        public readonly DiffResult Diff;
        readonly List<SnapshotInfo> all;

        public DiffBannerVm(MainVm main, DiffResult d, List<SnapshotInfo> all)
        {
            this.main = main;
            Diff = d;
            this.all = all;
        }

        // A version is one token in the banner — a plain hyphen would let it wrap mid-token,
        // reading as two versions.
        static string Tight(string s) => (s ?? "").Replace('-', '‑');

        public string Text
        {
            get
            {
                // n is the localized count phrase for Diff.Numbers, used by all three sentences.
                var n = Fmt.CountOf(Diff.Numbers, "ui.forms.number");
                // The same version on both sides gets its own sentence.
                if (DiffLabels.SameVersion(Diff.Older, Diff.Newer))
                    return Loc.F("diff.banner.same", Tight(Diff.Newer.ProjectVersion ?? "?"), n);
                var o = Tight(DiffLabels.Label(Diff.Older, all, Loc.I.Lang));
                var nw = Tight(DiffLabels.Label(Diff.Newer, all, Loc.I.Lang));
                // Down selects the downgrade wording; otherwise the plain banner sentence is used.
                return Diff.Down
                    ? Loc.F("diff.banner.down", o, nw, n)
                    : Loc.F("diff.banner", o, nw, n);
            }
        }

        public string Sub => Loc.Get("diff.banner.sub");

        /// <summary>
        /// Each read builds a new command, enabled only while no dialog is open; the banner is
        /// marked seen before the diff opens.
        /// </summary>
        public ICommand OpenCmd => new Cmd(() =>
        {
            // The banner teaches once.
            Seen();
            main.OpenDiff();
        }, () => main.Dialog == null);

        public ICommand HideCmd => new Cmd(Seen);

        void Seen()
        {
            // Marking by PairId means a different older/newer pair can still show a banner.
            DiffSeen.Mark(main.S.Settings.Data, Diff.PairId);
            main.S.Save();
            Log.Info("numbers diff banner seen: " + Diff.PairId);
            if (main.Editor != null) main.Editor.DiffBanner = null;
            main.DiffBannerSeen();
        }

        public string Automation => Text + " " + Sub;
    }
}
