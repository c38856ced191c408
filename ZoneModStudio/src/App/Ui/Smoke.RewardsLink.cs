using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    /// <summary>The rewards' page from the one with the EQ code: its name instead of the number.</summary>
    async Task UnnamedReward()
    {
        // The rewards page must already be the open dialog; any other dialog makes this cast
        // throw.
        var page = (RewardsPageVm)vm.Dialog;

        // an unnamed entity: its code in the title, the money is not there
        page.Selected = page.List.First(q => q.Q.Prefix == "EQ999");
        // Idle lets the detail and variants rebuild for the new selection before they are read.
        await Idle();
        // Variants[0] requires at least one variant; an empty list throws here rather than failing
        // the check.
        Check(page.DetailCode == null && page.DetailTitle.Contains("EQ999")
            && page.Variants[0].NoMoney && page.Variants[0].Items.Contains("50 %"),
            "unnamed: the code once in the title, no money, a chance: " + page.Variants[0].Items);
        await Shot("105d-rewards-unnamed-uk-dark");

        // a variant of another kind: its heading is there in readable form, not the file name
        page.Selected = page.List.Last();
        await Idle();
        Check(page.Variants.Any(v => v.IsEmpty), "an empty reward");
        Check(page.Variants.All(v => v.Kicker != Loc.Get("rew.extra") || v.V.Human == null)
            && page.Variants.Any(v => v.Kicker.Contains("Default")),
            "other rewards have readable headings: "
            + string.Join(" | ", page.Variants.Select(v => v.Kicker).ToArray()));
        await Shot("105d-rewards-other-uk-dark");

        // the page's search, and the list goes back
        await Type("RewSearch", "zzz");
        await Wait(() => page.List.Count == 0, 3000, "nothing found");
        // Emptying the search restores the list before the page is closed.
        await Type("RewSearch", "");
        await Click("RewClose");
    }

    /// <summary>The goal Rewards: the paragraph and the button, the page after it, the title search.</summary>
    async Task RewardsGoal()
    {
        await GoEditor();
        vm.Editor.CloseCard();
        await Search("нагорода", "KindAll");
        await Wait(() => vm.Editor.Goals.Any(g => g.Hit.Goal != null && g.Hit.Goal.Id == "rewards"),
            3000, "the rewards goal");
        var goal = vm.Editor.Goals.First(g => g.Hit.Goal != null && g.Hit.Goal.Id == "rewards");
        Check(goal.Text == Loc.Get("goal.rewards.text") && goal.Actions.Any(a => a.Id == "GoalRewards"),
            "the goal opens the page");
        await Shot("105e-rewards-goal-uk-dark");
        await Click("GoalRewards");
        await Wait(() => vm.Dialog is RewardsPageVm, 3000, "the page from the goal");
        // The page is dropped straight from the model, not through its close button.
        vm.Dialog = null;

        // the search: the quest's title names the reward of the quest
        await Search("фейкове завдання", "KindAll");
        Check(vm.Editor.Results.Any(r => r.R.Key == "FakeQ_reward_var1"),
            "the search finds rewards by the quest title: "
            + string.Join(" | ", vm.Editor.Results.Take(6).Select(r => r.R.Key).ToArray()));
        // Clearing the query leaves the editor with no search for later tests.
        vm.Editor.Query = "";
        await Idle();
    }

    /// <summary>
    /// Sharing: the link on the share sheet, its way into the copy, the code not staying
    /// in the log and the note in the window saying what the link is.
    /// </summary>
    async Task TestPublishLink()
    {
        await GoEditor();
        vm.ShareCmd.Execute(null);
        await Wait(() => vm.Dialog is ShareExportVm, 3000, "the share sheet");

        var box = (ShareExportVm)vm.Dialog!;
        // Ordinal keeps the prefix comparison independent of the current culture.
        Check(box.CanLink && box.Link.StartsWith("https://mod-share.example/open/#ZMSMOD1:", StringComparison.Ordinal),
            "a link with the code after #");
        await Click("ShareLink");
        await Idle();
        Check(Clip.Fake == box.Link && box.Copied == Loc.Get("share.link.copied"), "the link is copied");
        // Only the message prefix is looked for, while the full link must be absent, so a line
        // carrying the code fails the check.
        Check(LogHas("share link copied:") && !LogHas(box.Link), "the log has the length, not the code");

        // the note under the link says where the link leads
        Check(Need<TextBlock>("ShareLinkNote").Text.Contains("mod-share.example/open"), "the note says where the link leads");
        await Shot("107-share-link-uk-dark");
        await EnShotRaw("107-share-link");

        vm.Dialog = null;
    }

    /// <summary>Takes the test mod R4Mod away if it is still in place, clears the report and goes back to the editor.</summary>
    async Task CleanupR4Mod()
    {
        // A dialog left open by an earlier test is dropped before moving to the mods list.
        vm.Dialog = null;
        await GoMods();
        var row = ModRow("R4Mod");
        // Removal runs only when the row exists and is not already binned; the wait accepts either
        // the row being gone or being binned.
        if (row != null && row.St.State != "binned")
            await ModAction("ModRemove", "R4Mod", r => r == null || r.St.State == "binned", "R4Mod removed");
        ClearReport();
        await GoEditor();
    }
}
