using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task DiffBanner()
        {
            /* diffing two snapshots of the game that differ: the app names it on the editor home, says what changed and what it means,
               and opens the What GSC changed page on demand. The game's folder is swapped for its second build, exactly what a re-unpacked
               copy looks like; its own version file is the update notice path too (it names the other build), so the fixture writes one
               that does not. */
            Check(r4Updated, "the fake game was updated with a second build (tools\\ui-smoke.ps1 makes it next to the fake game)");
            await GoEditor();
            // The card is closed so the editor home, where the banner lives, is what Find and the
            // screenshots see.
            vm.Editor.CloseCard();

            // DiffChecks > 0 makes the banner check wait until a diff has actually run, not just
            // until the home loads; allow up to 30 s.
            await Wait(() => vm.DiffChecks > 0 && vm.Editor.HasDiffBanner, 30000, "the update banner after the snapshots");
            var diffBanner = vm.Editor.DiffBanner;
            Check(
                diffBanner.Diff.Changed >= 2 && diffBanner.Diff.RecordsAdded >= 1 && diffBanner.Diff.RecordsRemoved >= 1,
                "the diff has the changed numbers and records: " + diffBanner.Diff.Changed + " / +" + diffBanner.Diff.RecordsAdded + " / -" + diffBanner.Diff.RecordsRemoved);
            // Both snapshots carry the same version string, so the banner must use its
            // same-version form; the string must match the fixture exactly.
            Check(diffBanner.Text == Loc.F("diff.banner.same", "0.0.1‑fake", Fmt.CountOf(diffBanner.Diff.Numbers, "ui.forms.number")),
                "the same version on both sides: the banner says the version did not change and counts the numbers: " + diffBanner.Text);
            Check(Find<FrameworkElement>("DiffBanner") != null, "the banner is on the editor home");
            // The update notice must not repeat what the diff banner already says.
            Check(!vm.Banners.Any(x => x.Id == "otherbuild" && x.TextKey == "ui.banner.otherbuild.ok"), "no second notice about the same update");
            await ShotLight("102-diff-banner");
            await EnShotRaw("102-diff-banner");
            await Fit("102-diff-banner-uk-dark-960x560", 1.0, 960, 560);

            await Click("DiffBannerOpen");
            await Wait(() => vm.Dialog is DiffPageVm d && !d.Loading, 20000, "the What GSC changed page");
            // Opening the page clears the banner and stores the pair as seen in settings, so it
            // does not come back for this pair.
            Check(!vm.Editor.HasDiffBanner && DiffSeen.Has(vm.S.Settings.Data, diffBanner.Diff.PairId), "Review marks the pair as seen");
        }

        async Task Rewards()
        {
            /* the game's prepared rewards (12b2): the flow re-picks a finished quest's prize. The fake game states the three
               difficulty's own numbers and names (DifficultyManagerSettings.cfg.bin); the number follows the chosen difficulty. */
            /* the page is opened from the editor home's rewards command */
            await GoEditor();
            vm.Editor.CloseCard();
            await Click("HomeRewards");
            await Wait(() => vm.Dialog is RewardsPageVm { Loading: false }, 10000, "the rewards page");
            // The cast holds because the wait above only ends once Dialog is a RewardsPageVm.
            var rewards = (RewardsPageVm)vm.Dialog;
            Check(rewards.List.Count >= 3 && rewards.List[0].Title == "Фейкове завдання",
                "named quests first: " + string.Join(" | ", rewards.List.Select(q => q.Title).ToArray()));
            Check(rewards.List.Any(q => q.Title == Loc.F("rew.unnamed", "EQ999") && q.Sub == Loc.Get("rew.unnamed.sub")) && rewards.List.Last().Title == Loc.Get("rew.other"),
                "unnamed quests by code, other rewards last");
            // Index 2 is the third difficulty, counting from zero.
            Check(rewards.DifficultyName(2) == "Ветеран", "the game's own name of the third difficulty: " + rewards.DifficultyName(2));
            // The hard-mode line scales the money by the chosen difficulty: 1 000 shows as about
            // 750 on the third.
            Check(rewards.Selected != null && rewards.Variants.Count == 3 && rewards.Variants[0].HasMoney
                  && rewards.Variants[0].Hard == Loc.F("rew.money.hard", Fmt.Count(750), "Ветеран"),
                "three options; 1 000 is ≈ 750 on Veteran: " + (rewards.Variants.Count > 0 ? rewards.Variants[0].Hard : "-"));
            Check(rewards.Variants[1].Items.Contains("Фейкова аптечка") && rewards.Variants[1].Items.Contains("×2"),
                "items with counts: " + rewards.Variants[1].Items);
            Check(Find<FrameworkElement>("RewM9") != null && Find<FrameworkElement>("RewTag") != null && Find<FrameworkElement>("RewAbout") != null,
                "the M9 note, the experimental tag and one block about rewards");
            /* the note uses the game's names for the levels */
            Check(rewards.DifficultyText.Contains("Новачок") && rewards.DifficultyText.Contains("Майстер") && !rewards.DifficultyText.Contains("складна"),
                "the difficulty note uses the game's names: " + rewards.DifficultyText);
            await FullSet("105-rewards-page", true);
            /* the page and its note in the small window and at 150% scale */
            await Fit("105-rewards-page-uk-dark-960x560", 1.0, 960, 560);
            await Scaled("105-rewards-page-uk-dark-150pct", 1.5, 1280, 800);
            rewards.AboutOpen = true;
            // Idle lets the opened notes lay out before Find looks for them.
            await Idle();
            Check(Find<FrameworkElement>("RewDialog") != null && Find<FrameworkElement>("RewDifficulty") != null, "the notes open on demand");
            await Shot("105-rewards-about-uk-dark");
            // Notes are closed again so later steps start from the default page.
            rewards.AboutOpen = false;
            await Idle();
        }
    }
}
