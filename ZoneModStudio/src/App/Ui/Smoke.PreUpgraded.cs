/*
 * Drives UI smoke scenarios by awaiting helper steps against the shared view models and asserting
 * the outcome with Check. One scenario walks the weapon pre-upgrade picker: it checks that
 * choosing an upgrade also stores the neighbour it requires, and that a pick which blocks an
 * existing one is refused with a note under the list and no gear problem. The other opens a record
 * and checks that its card shows the Ukrainian description. The static factories at the end return
 * predicates for matching check rows, stash hits, buttons, rows and doctor findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{

public sealed partial class Smoke
{
    /// picking an upgrade that needs a neighbour brings the neighbour along, and a
    /// pair that blocks each other is refused under the list without a red footer
    async Task WeaponPreUpgraded()
    {
        await WpnOpen("ПТМ", "GunPTM_HG", "base");
        await OwnNext();
        await OwnNames("ПТМ «Готовий»", "PTM Ready");
        await WpnToGear();
        await Toggle("WpnPreShown", true);
        await ToggleWhere("WpnPre:GunPTM_Upgrade_Body_2", c => true, true);

        // Reads the pre-upgrades from the draft record itself, so a count of 2 proves that
        // toggling Body_2 also stored Body_1 in the record rather than only showing it.
        List<string> pre = WeaponSpec.PreUpgrades(OwnSheet.Draft.Rec);
        Check(pre.Count == 2 && pre.Contains("GunPTM_Upgrade_Body_1"),
              "the required neighbour comes too: " + string.Join(",", pre));
        Check(OwnSheet.PreNoteList.Any(n => n.TextKey == "wpn.preupg.added"
                                            && n.Text.Contains("Полегшений корпус")
                                            && n.Text.Contains("Зміцнений корпус")),
              "the sheet says which neighbour was added and why");

        await ToggleWhere("WpnPre:GunPTM_Upgrade_Caliber919", c => true, true);
        // The count must still be 2 after the caliber toggle, which shows the refused pick was
        // never written into the draft.
        Check(OwnSheet.PreNoteList.Any(n => n.Tone == "bad" && n.TextKey == "wpn.preupg.pair"
                                            && n.Text.Contains("Під 9×19")
                                            && n.Text.Contains("Зміцнений корпус"))
              && WeaponSpec.PreUpgrades(OwnSheet.Draft.Rec).Count == 2,
              "a blocking pair is refused under the list and names both upgrades");
        Check(!OwnSheet.HasGearProblem, "the footer stays clean: the refused pick was not kept");

        // Scrolls the notes into view and waits for the UI to go idle before the variants are
        // recorded.
        Need<FrameworkElement>("WpnPreNotes", null).BringIntoView();
        await Idle();
        await OwnVariants("111c-wpn-preupgrades");
        await OwnNext();

        // Find returning null means no element named WpnProblem is present once the sheet reaches
        // the where step.
        Check(OwnSheet.IsWhereStep && !OwnSheet.HasGearProblem && Find<FrameworkElement>("WpnProblem", null) == null,
              "no red line follows to step 05");
        await OwnVariants("113b-wpn-step5-after-refusal");
        await OwnFinish(9);
    }

    /// the card of a record shows its Ukrainian description
    async Task DescriptionOnCard()
    {
        await OpenRecord("base:ItemPrototypes:FakeRifle");
        // The description may not be ready right after opening, so this polls the card with an
        // 8000 limit.
        await Wait(() => vm.Editor.Card.HasDescription, 8000, "description on the card");

        CardVm card = vm.Editor.Card;
        // DescFallback being false confirms the text is the Ukrainian description and not a
        // fallback.
        Check(card.Description.Contains("фейкова") && !card.DescFallback,
              "the uk description is shown: " + card.Description);
        Check(Find<FrameworkElement>("CardDesc", null) != null, "the description block is on screen");

        await FullSet("70-desc-card", true);
        await Fit("70-desc-card-uk-dark-960x560", 1d, 960, 560);
    }

    /// <summary>
    /// Matches the check row whose AutoId is the made record's id with the prefix WpnAmmo:own:.
    /// </summary>
    static Func<OwnCheckVm, bool> OwnAmmoCheck(OwnRecord made) =>
        r => r.AutoId == "WpnAmmo:own:" + made.Id;

    /// <summary>
    /// Only q[1] is used as the name fragment, so q must hold at least two entries.
    /// </summary>
    Func<bool> MineInStash(string[] q) =>
        () => StashSheet.Hits.Any(h => h.Mine && h.Name.Contains(q[1]));

    static Func<Button, bool> MineStashButton(string[] q) =>
        b =>
        {
            // The as cast gives null for buttons bound to anything else, and the null check turns
            // that into a non-match.
            StashHitVm hit = b.DataContext as StashHitVm;
            return hit != null && hit.Mine && hit.Name.Contains(q[1]);
        };

    static Func<bool> TargetHitFor(UpgradeSheetVm u, OwnRecord own) =>
        () => u.TargetHits.Any(h => h.OwnId == own.Id);

    /// <summary>
    /// Casting the row to object makes this a reference comparison, so only an element bound to
    /// this exact row instance matches.
    /// </summary>
    static Func<FrameworkElement, bool> ForRow(ModRowVm row) =>
        e => e.DataContext == (object)row;

    static Func<DoctorRowVm, bool> OfKind(string k) =>
        r => r.F.Kind == k;
}

}
