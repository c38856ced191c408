using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;

#pragma warning disable CS4014
// A stepped visual run through the program. It drives the page the way a person does, through the
// real click and input paths, and takes screenshots of the pages it edits.
namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    // The quest rewards proof. Money is edited on two options, the inheritors question is answered
    // for the first one, and Cancel is tried on «up to». Everything is read back from the program:
    // the dot, the box, the stored edits and what the question names.
    private async Task RewardMoneyTwoOptions()
    {
        var page = (RewardsPageVm)vm.Dialog!;
        var iron = page.Variants[1];
        // Several money boxes share this id, so the predicate picks the one bound to option 2's
        // «from».
        await Type("RewMoney", "2000", b => ReferenceEquals(b.DataContext, iron.Min));
        await Click("RewMoneyApply", b => ReferenceEquals(b.DataContext, iron.Min));
        await Idle();
        // Option 2 has no inheritors, so applying must not raise the question dialog.
        Check(vm.Dialog is not MessageVm, "option 2 has no inheritors");
        await Wait(() => vm.S.Project.FindEdit(
            "BaseGame|ItemGeneratorPrototypes.cfg.bin|FakeQ_reward_var2|MoneyGenerator/MinCount") is not null, 3000,
            "the money edit");
        Check(iron.HasAlsoMax && iron.AlsoMax == Loc.F("rew.alsomax", Fmt.Grouped(2000)),
            "from above up to offers to set up to: " + iron.AlsoMax);
        // This sets «up to» to the same 2 000, which stores a MaxCount edit next to MinCount.
        await Click("RewAlsoMax");
        await Wait(() => vm.S.Project.FindEdit(
            "BaseGame|ItemGeneratorPrototypes.cfg.bin|FakeQ_reward_var2|MoneyGenerator/MaxCount") is not null,
            3000, "up to as well");
        var kept = page.Variants[0];
        await Type("RewMoney", "1200", b => ReferenceEquals(b.DataContext, kept.Min));
        await Click("RewMoneyApply", b => ReferenceEquals(b.DataContext, kept.Min));
        await Wait(() => vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "the inheritors question for option 1");
        var question = (MessageVm)vm.Dialog!;
        // Only the text before the first '·' is matched, so the item has to carry the quest's name
        // for option 3.
        Check(question.Items.Any(i => i.Contains(Loc.F("rew.search.name", "Фейкове завдання", 3).Split('·')[0].Trim())),
            "it names option 3: " + string.Join(" | ", question.Items.ToArray()));
        await Shot("105b-rewards-inheritors-uk-dark");
        await Click("InheritOnly");
        await Wait(() => vm.Dialog is RewardsPageVm, 3000, "back on the rewards page after the question");
        // The question dialog replaced the page, so the page is read again and older references
        // are not reused.
        page = (RewardsPageVm)vm.Dialog!;
        await Idle();
        Check(page.List[0].Mine && page.Variants[0].Min.Changed, "the gold dot on the quest and the changed box");
        Check(page.Variants[0].Min.Input == Fmt.Grouped(1200) && !page.Variants[0].Min.Dirty,
            "the box shows the stored 1 200, nothing pending: " + page.Variants[0].Min.Input + " dirty " + page.Variants[0].Min.Dirty);
        Check(page.Variants[0].HasMinMax && page.Variants[0].MinMax == Loc.F("rew.minmax", Fmt.Grouped(1200)),
            "«up to» below «from» is said plainly: " + page.Variants[0].MinMax);
        var hard = page.Variants[0].Hard;
        // The Veteran range must print as 750–900 even if the data holds the bounds the other way
        // round.
        Check(hard == Loc.F("rew.money.hard", Fmt.Count(750) + "–" + Fmt.Count(900), page.DifficultyName(2)),
            "the Veteran range is printed low to high: " + hard);
        await ShotLight("105b-rewards-edit");
        // Cancel puts the stored number back.
        kept = page.Variants[0];
        // The stored «up to» is kept before typing so the box can be compared with it after
        // Cancel.
        var keep = kept.Max.Input;
        await Type("RewMoney", "1300", b => ReferenceEquals(b.DataContext, kept.Max));
        await Click("RewMoneyApply", b => ReferenceEquals(b.DataContext, kept.Max));
        await Wait(() => vm.Dialog is MessageVm v && v.Id == "inheritors", 3000, "the question for «up to»");
        await Click("InheritCancel");
        await Wait(() => vm.Dialog is RewardsPageVm, 3000, "back after Cancel");
        await Idle();
        // Read again from the dialog, because the page came back after Cancel.
        kept = ((RewardsPageVm)vm.Dialog!).Variants[0];
        Check(kept.Max.Input == keep && !kept.Max.Dirty
            && !kept.Max.Changed, "Cancel puts the stored number back in the box: " + kept.Max.Input);
    }

    // The quest opened from the rewards page, the jump back, and the card read back.
    private async Task QuestCardFromRewards()
    {
        var page = (RewardsPageVm)vm.Dialog!;
        await Click("RewCard", b => ReferenceEquals(b.DataContext, page.Selected));
        await Wait(() => vm.Dialog is null && vm.Editor.Card is not null && vm.Editor.Card.IsReward, 3000,
            "the reward card");
        var card = vm.Editor.Card!;
        Check(card.Kicker == Loc.F("rew.kicker", "Фейкове завдання", 2) && card.Glyph == "K.Box",
            "the reward kicker: " + card.Kicker);
        Check(card.Notes.Any(n => n.TextKey == "rew.m9") && card.Links.Any(l => l.Id == "JumpRewards"),
            "the M9 note and the link back");
        Check(card.AllRows().Any(r => r.F.Def is { Id: "reward.money.min" } && r.F.Experimental),
            "money rows are experimental");
        await ShotLight("105c-rewards-card");
        await Click("JumpRewards");
        // This wait is longer because the page reloads and has to finish loading before the quest
        // is selected.
        await Wait(() => vm.Dialog is RewardsPageVm p && !p.Loading && p.Selected?.Q.Prefix == "FakeQ", 5000,
            "back to the quest");
    }
}
