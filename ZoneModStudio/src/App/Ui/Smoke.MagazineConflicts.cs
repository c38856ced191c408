using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// Backs the «Магазини й обойми» card's review step. A mod edits magazine sizes both in general
/// setups and in a weapon's own magazine record. The notice then names both kinds of conflict.
/// Move on a now-dead row says the mod already changes the field. «Зміни» lists a weapon's own
/// magazine under the weapon instead of under the magazine's name, and the fire-rate card shows
/// its check line only where it fits.
/// </summary>
public sealed partial class Smoke
{
    private async Task MagazinesAsync()
    {
        var index = vm.S.Index;
        var gs = "WeaponData/WeaponGeneralSetupPrototypes";

        // The Phantom's linked general setup is a record apart from GunAK74_ST's.
        var nsMagItem = index.Get("base", "ItemPrototypes", "GunNightStalker_MagIncreased");
        var nsWeapon = index.Get("base", "ItemPrototypes", "GunNightStalker_HG");
        var phantom = index.Get("base", "ItemPrototypes", "GunAK74_Phantom_ST");
        var phantomGs = index.Get("base", gs, "GunAK74_ST");
        // The null guard lets the Check below report a missing Phantom instead of throwing here.
        var n12Gs = phantom == null ? null : index.Linked(phantom, "GeneralWeaponSetup");
        var koraMagItem = index.Get("base", "ItemPrototypes", "GunKora_MagDefault");
        var koraGs = index.Get("base", gs, "GunKora_HG");
        // The object casts force a reference comparison, so the check fails if both lookups return
        // the same setup record; the shared-conflict check below needs two distinct setups.
        Check(nsMagItem != null && nsWeapon != null && n12Gs != null && phantomGs != null
            && (object)n12Gs != (object)phantomGs && koraMagItem != null && koraGs != null,
            "the records of the review step are in the index");

        // Exactly five edits are written; the count check after Move relies on this number.
        var two = Project.Create("MagReviewTest", "Перевірка магазинів", "", "smoke");
        var twoPath = vm.S.ProjectPathFor("MagReviewTest");
        EditService.SetLiteral(two, index, nsMagItem!, new List<string>(Magazines.CapacityPath),
            "weapon.magazine", "14", false, null);
        EditService.SetLiteral(two, index, phantomGs!, new List<string> { "MaxAmmo" },
            "weapon.magazine", "40", false, null);
        EditService.SetLiteral(two, index, n12Gs!, new List<string> { "MaxAmmo" },
            "weapon.magazine", "45", false, null);
        EditService.SetLiteral(two, index, koraMagItem!, new List<string>(Magazines.CapacityPath),
            "weapon.magazine", "12", false, null);
        EditService.SetLiteral(two, index, koraGs!, new List<string> { "MaxAmmo" },
            "weapon.magazine", "18", false, null);
        two.Save(twoPath);
        vm.Editor.OpenProjectFile(twoPath);
        // Opening the saved file is what raises the notice, so the edits must be saved first.
        await Wait(() => vm.Dialog is MessageVm notice && notice.Id == "magnotice",
            5000, "the notice with two kinds of conflict");
        var box = (MessageVm)vm.Dialog!;
        // The mod's magazine number, not the vanilla 7; the shared conflict names the other
        // weapon and tells same-named weapons apart:
        var kora = box.Items.FirstOrDefault(x => x.Contains("Kora"));
        // The leading space keeps a 7 at the end of another number, such as 17, from failing the
        // check.
        Check(kora != null && kora.Contains("18") && kora.Contains("12") && !kora.Contains(" 7"),
            "the edited-magazine conflict names the mod's magazine number (12), not the vanilla 7: " + kora);
        var phantomName = Labels.Display(phantom);
        var shared = box.Items.Where(x => x.Contains("40") && x.Contains("45")).ToList();
        // Two lines are expected, one for each setup naming the other. The " (" tells same-named
        // weapons apart, and the lines must differ.
        Check(shared.Count == 2
            && shared.All(x => x.Contains(phantomName) && x.IndexOf(" (", StringComparison.Ordinal) > 0)
            && shared[0] != shared[1],
            "the shared conflict names the other weapon, tells same-named weapons apart and gives its number: "
                + string.Join(" | ", box.Items.ToArray()));
        // Nothing can move, so there is no Move button:
        Check(!box.Actions.Any(a => a.Id == "MagNoticeMove"),
            "nothing can move, so there is no Move button");

        await ShotLight("61c-magazine-notice-conflicts");
        await EnShot("61c-magazine-notice-conflicts");
        await Fit("61c-magazine-notice-conflicts-uk-dark-960x560", 1, 960, 560);
        // Keep closes the notice without moving anything, so all five edits stay for the steps
        // below.
        await Click("MagNoticeKeep");

        await Search("GunKora_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");

        // Move where the mod already changes the field: the now-dead row of the loaded weapon
        // record says so.
        var dead = ShadowRow("weapon.magazine");
        Check(dead != null && dead.CanMoveToMagazine, "the dead weapon-record row is there");
        await Click("FieldMoveToMagazine", b => b.DataContext == dead);
        await Idle();
        // The row still being there and the count still five show the refused Move changed neither
        // the row nor the project.
        Check(vm.Toasts.Any(t => t.TextKey == "mag.toast.conflict.edited")
            && ShadowRow("weapon.magazine") != null
                && vm.S.Project.Edits.Count == 5,
            "Move on the row says the mod already changes the magazine to 12 and changes nothing");
        await Shot("61d-magazine-conflict-toast-uk-dark", true);

        // A weapon's own standard magazine is named in the card, not vanishingly in the fine print:
        await Search("GunNightStalker_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunNightStalker_HG",
            "Night Stalker");
        var now = Row("weapon.magazine");
        Check(now.F.Record.Key == "GunNightStalker_MagIncreased" && now.Edit != null
            && now.Edit.Value == "14", "Night Stalker's «Магазин» row is its named standard magazine with the change");

        // «Зміни» names the magazine (a recognised Magazine row, attributed to its own weapon):
        await Click("WhatButton");
        await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
        // The line is found by the magazine record's key, while its Owner must be the weapon.
        var line = ((ProjectPanelVm)vm.Dialog!).Lines
            .FirstOrDefault(l => l.E.Root == "GunNightStalker_MagIncreased");
        Check(line != null && line.Owner != null && line.Owner.Key == "GunNightStalker_HG"
            && line.Name.StartsWith(Labels.Display(nsWeapon!), StringComparison.Ordinal),
            "«Зміни» lists the magazine change under Night Stalker, not under the magazine's own name: "
                + (line == null ? "-" : line.Name));
        await Shot("63-changes-named-magazine-uk-dark");
        await Click("WhatClose");

        await Search("GunM860_SG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunM860_SG", "M860");

        // The check line folds into the «Швидкострільність» card next to its number.
        var rate = Row("weapon.rpm");
        // The slow-semiauto note must be present and the honest note absent before the edit.
        Check(rate.F.Notes.Contains("semiauto.slow") && !rate.HasHonest,
            "the M860 (0.96 s) gets no 'barely noticeable' note");
        await Type("FieldInput", "30", t => t.DataContext == rate);
        await Click("FieldApply", b => b.DataContext == rate);
        await AfterApply("InheritOnly");
        Check(rate.Edit != null && rate.ShowWhen
            && rate.When!.Contains(Loc.Get("field.check.rpm.ready")),
            "the check line says to fire as soon as the weapon is ready: " + rate.When);
        // The scroll brings the card into view so the screenshot shows it.
        vm.Editor.RequestScroll(rate);
        await Idle();
        await ShotLight("64-card-m860-rate-check");

        // The tooltip's exception: 0.1 s is not an honest number.
        await Search("GunKora_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
        // Row is looked up after the new selection, so it reflects the Kora and not the M860.
        Check(Row("weapon.rpm").HasHonest && Row("weapon.rpm").When == null,
            "the Kora (0.1 s) keeps the note and hides the check line");
    }
}
