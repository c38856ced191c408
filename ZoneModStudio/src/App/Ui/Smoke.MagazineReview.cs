/*
 * Smoke-test step that runs against the live view model. It writes five magazine-capacity edits to
 * a new project, saves it and reopens it, and then checks the resulting conflict notice. It then
 * checks the toast from the Move action on a shadow row, and that the project panel files a
 * magazine change under its weapon. Last, it checks the rate-of-fire notes and check lines for a
 * slow weapon and a fast one. The steps run in order and share state: the project opened here
 * stays loaded, so later checks still count its five edits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    /// <summary>Magazines.</summary>
    async Task MagazineReview()
    {
        // The `!` operators only silence nullability warnings; the combined Check below is what
        // catches a record missing from the index.
        var index = vm.S.Index;
        const string DirPath = "WeaponData/WeaponGeneralSetupPrototypes";
        var nsMag = index.Get("base", "ItemPrototypes", "GunNightStalker_MagIncreased")!;
        var nsRec = index.Get("base", "ItemPrototypes", "GunNightStalker_HG")!;
        var phantom = index.Get("base", "ItemPrototypes", "GunAK74_Phantom_ST")!;
        var phantomDir = index.Get("base", DirPath, "GunAK74_ST")!;
        // The Check below requires this linked setup record to be a different object from
        // phantomDir, so the two MaxAmmo edits land on two records and can disagree.
        var phantomSetup = phantom == null ? null : index.Linked(phantom, "GeneralWeaponSetup");
        var korMag = index.Get("base", "ItemPrototypes", "GunKora_MagDefault")!;
        var korDir = index.Get("base", DirPath, "GunKora_HG")!;
        Check(nsMag != null && nsRec != null && phantomSetup != null && phantomDir != null && !ReferenceEquals(phantomSetup, phantomDir)
            && korMag != null && korDir != null, "the records of the review step are in the index");

        // both caps over vanilla make one notice: one Keep, not three
        var project = Project.Create("MagReviewTest", "Перевірка магазинів", "", "smoke");
        var projectPath = vm.S.ProjectPathFor("MagReviewTest");
        // The edits are Night Stalker magazine 14, phantom directory 40, phantom setup 45, Kora
        // magazine 12 and Kora directory 18. The later Edits.Count == 5 check depends on exactly
        // these five.
        EditService.SetLiteral(project, index, nsMag, [.. Magazines.CapacityPath], "weapon.magazine", "14", false, null);
        EditService.SetLiteral(project, index, phantomDir, ["MaxAmmo"], "weapon.magazine", "40", false, null);
        EditService.SetLiteral(project, index, phantomSetup, ["MaxAmmo"], "weapon.magazine", "45", false, null);
        EditService.SetLiteral(project, index, korMag, [.. Magazines.CapacityPath], "weapon.magazine", "12", false, null);
        EditService.SetLiteral(project, index, korDir, ["MaxAmmo"], "weapon.magazine", "18", false, null);
        project.Save(projectPath);

        // Reopening the saved file is what raises the notice; Wait polls for up to 5000 ms for a
        // dialog whose Id is "magnotice".
        vm.Editor.OpenProjectFile(projectPath);
        await Wait(() => vm.Dialog is MessageVm m && m.Id == "magnotice", 5000, "the notice with two kinds of conflict");
        var msg = (MessageVm)vm.Dialog!;
        // The Kora line must cite 18 and 12; the leading space in " 7" keeps digits inside other
        // numbers from matching.
        var korLine = msg.Items.FirstOrDefault(x => x.Contains("Kora"));
        Check(korLine != null && korLine.Contains("18") && korLine.Contains("12") && !korLine.Contains(" 7"),
            $"the edited-magazine conflict names the mod's magazine number (12), not the vanilla 7: {korLine}");
        var phantomName = Labels.Display(phantom);
        // Lines holding both 40 and 45 are the phantom pair. Exactly two distinct lines are
        // expected, each with the display name followed by a " (" code suffix.
        var rows = msg.Items.Where(x => x.Contains("40") && x.Contains("45")).ToList();
        // a name with its game code after it ("...Phantom» (GameID: …)") — so that same-named weapons stay apart
        Check(rows.Count == 2 && rows.All(x => x.Contains(phantomName) && x.IndexOf(" (", StringComparison.Ordinal) > 0)
            && rows[0] != rows[1], $"the shared conflict names the other weapon, tells same-named weapons apart and gives its number: {string.Join(" | ", msg.Items)}");
        // Both conflicts are between values the mod itself sets, so no Move action should be
        // offered.
        Check(!msg.Actions.Any(a => a.Id == "MagNoticeMove"), "nothing can move, so there is no Move button");
        await ShotLight("61c-magazine-notice-conflicts");
        await EnShot("61c-magazine-notice-conflicts");
        await Fit("61c-magazine-notice-conflicts-uk-dark-960x560", 1.0, 960, 560);
        // Keep closes the notice and leaves the edits as they are.
        await Click("MagNoticeKeep");

        await Search("GunKora_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
        // The weapon record's own capacity field must still appear as a shadow row that offers
        // moving to the magazine.
        var dead = ShadowRow("weapon.magazine")!;
        Check(dead != null && dead.CanMoveToMagazine, "the dead weapon-record row is there");
        // Only the button whose DataContext is that row is clicked.
        await Click("FieldMoveToMagazine", b => b.DataContext == dead);
        await Idle();
        // Move must refuse: the conflict toast appears, the row stays, and the edit count is still
        // 5.
        Check(vm.Toasts.Any(t => t.TextKey == "mag.toast.conflict.edited")
            && ShadowRow("weapon.magazine") != null && vm.S.Project.Edits.Count == 5,
            "Move on the row says the mod already changes the magazine to 12 and changes nothing");
        await Shot("61d-magazine-conflict-toast-uk-dark", true);

        await Search("GunNightStalker_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunNightStalker_HG", "Night Stalker");
        var mag = Row("weapon.magazine")!;
        // The magazine row resolves to the magazine record and shows the edited value 14.
        Check(mag.F.Record.Key == "GunNightStalker_MagIncreased" && mag.Edit?.Value == "14",
            "Night Stalker's «Магазин» row is its named standard magazine with the change");
        await Click("WhatButton");
        await Wait(() => vm.Dialog is ProjectPanelVm, 3000, "project panel");
        // The line is found by the edit's root key. Its owner must be the weapon, and its name
        // must begin with the weapon's display name.
        var nsLine = ((ProjectPanelVm)vm.Dialog!).Lines.FirstOrDefault(l => l.E.Root == "GunNightStalker_MagIncreased");
        Check(nsLine != null && nsLine.Owner?.Key == "GunNightStalker_HG" && nsLine.Name.StartsWith(Labels.Display(nsRec), StringComparison.Ordinal),
            $"«Зміни» lists the magazine change under Night Stalker, not under the magazine's own name: {nsLine?.Name ?? "-"}");
        await Shot("63-changes-named-magazine-uk-dark");
        await Click("WhatClose");
        await Search("GunM860_SG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunM860_SG", "M860");

        // a slow weapon's ROF gets no "barely noticeable" note — and the check line says to fire as soon as it is ready
        var rate = Row("weapon.rpm")!;
        // The M860 field carries the semiauto.slow note and no honest marker.
        Check(rate.F.Notes.Contains("semiauto.slow") && !rate.HasHonest, "the M860 (0.96 s) gets no 'barely noticeable' note");
        await Type("FieldInput", "30", t => t.DataContext == rate);
        await Click("FieldApply", b => b.DataContext == rate);
        await AfterApply("InheritOnly");
        // After 30 is applied, the check line must contain the localized ready-to-fire text.
        Check(rate.Edit != null && rate.ShowWhen && rate.When!.Contains(Loc.Get("field.check.rpm.ready")),
            $"the check line says to fire as soon as the weapon is ready: {rate.When}");
        // The row is scrolled into view so the screenshot shows it.
        vm.Editor.RequestScroll(rate);
        await Idle();
        await ShotLight("64-card-m860-rate-check");

        await Search("GunKora_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
        // The Kora is the contrast case: it keeps the honest note, and its check line stays null.
        Check(Row("weapon.rpm")!.HasHonest && Row("weapon.rpm")!.When == null,
            "the Kora (0.1 s) keeps the note and hides the check line");
    }
}
