/*
 * Drives the stash screens through the shared view model `vm` and its project, throwing an
 * exception or waiting on a `Step` condition when an expected state is not reached. The
 * open-and-propose flow first checks the error shown when the stash is opened under campaign
 * "ctd". It then starts campaign "demo", tunes the stash sheet and adds one stash record. Each
 * own-record flow copies an existing stash record under a fixed id and edits the copy's group
 * tree. It registers the id with `vm`, calls `MarkAcceptedChanged` and selects the copy by setting
 * `ActiveProjectRecord` to "stash:" plus the id. The return and weapon flows then retire their
 * records and run Apply, checking that the id is gone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Pipeline;
using ZoneModStudio.App.Pipeline.Operations;
using ZoneModStudio.App.State;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Cll;
using ZoneModStudio.Core.Forge;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Auto-smoke of the stash: opens the stash, makes the proposal, creates its own
    /// items (only in the copy), then deletes its own records.
    /// </summary>
    public sealed partial class Smoke
    {
        async Task StashOpenProposeAsync()
        {
            await Task.Delay(3000);

            vm.ActiveCampaign = "ctd";
            vm.OpenStashCommand.Execute(null);
            // Campaign "ctd" is expected to refuse the stash with an error dialog whose code text
            // contains "E52".
            await Step(() => vm.Dialog is ErrorVm e && e.CodeText.Contains("E52"));

            // The error dialog is cleared first, because later conditions require `vm.Dialog` to
            // be null.
            vm.Dialog = null;
            vm.ActiveCampaign = "demo";
            await Task.Delay(2000);
            // If the command cannot execute, the start is skipped and only the following `Step`
            // conditions reveal the problem.
            if (vm.StartCampaignCommand.CanExecute(null))
                await vm.StartCampaignCommand.ExecuteAsync(null);
            await Task.Delay(500);

            if (vm.OpenStashCommand.CanExecute(null))
                vm.OpenStashCommand.Execute(null);
            await Step(() => StashSheet != null && !StashSheet.Loading);
            Shot("stash-open");

            // Indexing needs at least two entries in `Sources`, and at least two in `Kinds`
            // further down.
            StashSheet.Source = StashSheet.Sources[1];
            StashSheet.Scale = 1.5; StashSheet.CapDiameter = 60; StashSheet.CapHeight = 200;
            StashSheet.ChangeEnabled = false;
            // With changes turned off, the sheet is expected to reach a state where it has a point
            // and can auto-propose.
            await Step(() => StashSheet.HasPoint && StashSheet.CanAuto);
            Shot("stash-proposed");

            StashSheet.ChangeEnabled = true;
            await Step(() => StashSheet.CanFinish);
            // Switching to the second kind must clear `CanFinish`, and switching back must restore
            // it, so finishing depends on the chosen kind.
            StashSheet.Kind = StashSheet.Kinds[1];
            await Step(() => !StashSheet.CanFinish);
            StashSheet.Kind = StashSheet.Kinds[0];
            await Step(() => StashSheet.CanFinish);
            if (StashSheet.AddCommand.CanExecute(null))
                StashSheet.AddCommand.Execute(null);
            // Exactly one stash record is expected afterwards, so the project must hold no stash
            // records beforehand.
            await Step(() => vm.Dialog == null && vm.S.Project.RecordsOf("stash").Count == 1);
            Shot("stash-added");
        }

        async Task StashOwnAmmoAsync()
        {
            const string id = "ZMSStashSmkCostume";
            Sheet(2.0).Within = new Box(-4, -4, 0, 4, 4, 8);
            // `CreateAmmoCopy` returns null on success and an error text otherwise; when the
            // source record is not found, the failure is "source missing".
            var failure = vm.S.Project.TryFindStash("stableRustedBloodshotCostume", out var g)
                ? OwnRecord.CreateAmmoCopy(g, id, "Z", m =>
                {
                    // The callback edits only the copy, adding the path kinds → stepAmmo → step1 →
                    // selectionChange → bullets.
                    var p = m.GroupByKey("kinds").SubOrCreate("stepAmmo");
                    p.GroupByKey("step1").SubOrCreate("selectionChange")
                     .GroupByKey("bullets");
                }, out _)
                : "source missing";
            if (failure != null) throw new Exception(failure);
            vm.RememberOwnRecord(id, "stash");
            vm.MarkAcceptedChanged();
            vm.S.ActiveProjectRecord = "stash:" + id;
            // The sheet for the selected copy must report ammo and a kind step.
            await Step(() => OwnSheet != null && OwnSheet.IsAmmo && OwnSheet.IsKindStep);
            Shot("stash-own-ammo");
        }

        async Task StashOwnReturnAsync()
        {
            const string id = "ZMSStashSmkAmmoBox";
            Sheet(2.05).Within = new Box(-6, -6, 0, 6, 6, 12);
            var p = vm.S.Project;
            // A record found without a `Group` counts as missing, the same as one that is not
            // found.
            var src = p.TryFindStash("stableRustedBloodshotAmmo", out var g) && g.Group != null ? g : null;
            var box = p.TryFindStash("ammoBox", out var b) && b.Group != null ? b : null;
            // Evaluation stops at the first failure, so `AddReturnRef` runs only after the copy
            // succeeds. Its false result becomes "return merge failed", and success leaves
            // `failure` null.
            var failure = src == null || box == null ? "source missing"
                : OwnRecord.CreateAmmoCopy(src, id, "Z", m =>
                    m.GroupByKey("kinds").SubOrCreate("stepAmmo")
                     .SubOrCreate("step1").SubOrCreate("selectionChange")
                     .SetRecord("record", box)) is string error ? error
                : OwnRecord.AddReturnRef(box, src.Ref, id, p.Location, out _) ? null
                : "return merge failed";
            if (failure != null) throw new Exception(failure);

            vm.RememberOwnRecord(id, "stash");
            vm.MarkAcceptedChanged();
            vm.S.ActiveProjectRecord = "stash:" + id;
            // The copy's sheet is expected to show no return target.
            await Step(() => OwnSheet != null && OwnSheet.IsAmmo && OwnSheet.ReturnTo == null);
            Shot("stash-own-lock");

            // Retiring alone is not the check; the record has to be absent from the project after
            // Apply finishes and `IsBusy` clears.
            vm.RetireOwnRecords();
            vm.MarkAcceptedChanged();
            if (vm.ApplyCommand.CanExecute(null))
                await vm.ApplyCommand.ExecuteAsync(null);
            await Step(() => !vm.IsBusy);
            if (p.RecordsOf("stash").Any(r => r.VarId == id))
                throw new Exception("own record not deleted on Apply");
        }

        async Task StashOwnWeaponAsync()
        {
            const string id = "ZMSStashSmkWeaponCap";
            Sheet(2.1).Within = new Box(-5, -5, 0, 5, 5, 9);
            var failure = vm.S.Project.TryFindStash("sniperWeapon", out var g)
                ? OwnRecord.CreateWeaponCopy(g, id, "Z", m =>
                {
                    var kinds = m.GroupByKey("kinds");
                    // The weapon branch is extended only when the copy already has it, while the
                    // gear → weaponcapacity → LOOT path is always created.
                    if (kinds.Has("weapon"))
                        kinds.SubOrCreate("weapon")
                            .SubOrCreate("weaponCapacity").SubOrCreate("bulletCount");
                    kinds.SubOrCreate("gear").SubOrCreate("weaponcapacity")
                        .SubOrCreate("LOOT");
                }, out _)
                : "source missing";
            if (failure != null) throw new Exception(failure);
            vm.RememberOwnRecord(id, "stash");
            vm.MarkAcceptedChanged();
            vm.S.ActiveProjectRecord = "stash:" + id;
            await Step(() => OwnSheet != null && OwnSheet.IsWeapon && OwnSheet.IsGearStep);
            await Step(() => vm.Dialog == null);

            // After defaults are applied, the LOOT group of the stored copy must contain
            // `bulletCount`.
            OwnSheet.UseDefaultsCommand.Execute(null);
            if (!vm.S.Project.TryFindStash(id, out var own) || own.Group == null)
                throw new Exception("own weapon missing");
            if (!own.Group.SubGroup("kinds").SubGroup("gear")
                .SubGroup("weaponcapacity").SubGroup("LOOT").Has("bulletCount"))
                throw new Exception("gear slice was not rendered in the editor");
            Shot("stash-own-weapon");

            vm.RetireOwnRecords();
            vm.MarkAcceptedChanged();
            if (vm.ApplyCommand.CanExecute(null))
                await vm.ApplyCommand.ExecuteAsync(null);
            await Step(() => !vm.IsBusy);
            if (vm.S.Project.RecordsOf("stash").Any(r => r.VarId == id))
                throw new Exception("own record not deleted on Apply");
        }

        async Task UpgradeOwnTargetAsync(OwnRecord own)
        {
            // The button is matched by its target's `OwnId`. If no button matches, nothing runs
            // and only the following `Step` condition catches it.
            var hit = FindVisual<Button>(b => b.DataContext is UpgTargetHitVm target && target.OwnId == own.Id);
            hit?.Command?.Execute(hit.CommandParameter);
            await Step(() => vm.Dialog == null && vm.S.Project.RecordsOf("upgrade").Count == 1);
        }

        /// <summary>
        /// Either the installed dialog or no dialog is accepted, together with an idle, installed
        /// project.
        /// </summary>
        Task InstalledAsync() =>
            Step(() => (vm.Dialog is InstalledVm || vm.Dialog == null) && !vm.IsBusy && vm.ProjectInstalled);

        Task DoctorOpenAsync() =>
            Step(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy);
    }
}
