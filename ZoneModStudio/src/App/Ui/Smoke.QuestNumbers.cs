/*
 * Three asynchronous smoke checks drive the running app through the shared view model `vm` and UI
 * helpers, recording each expectation with `Check` and taking screenshots along the way.
 * `R3QuestBadge` sets a quest item next to an ordinary one to confirm the quest tag shows on the
 * card and in search results and appears only where `QuestItem.Is` holds. `R3OldNumbers` confirms
 * a numbers snapshot for the current build exists, then edits the retention size in settings. It
 * finishes by checking that an out-of-range value is refused. `R3CleanUp` bins the test mod,
 * deletes the given files and forgets the stored game start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    /// <summary>
    /// Pairing the quest item with an ordinary rifle shows the tag depends on the record rather
    /// than being drawn on every card.
    /// </summary>
    async Task R3QuestBadge()
    {
        await OpenRecord("base:ItemPrototypes:FakeNote");
        Check(vm.Editor.Card.IsQuest && Find<FrameworkElement>("CardQuestTag") != null, "the quest tag on the card");
        Check(Loc.Get("ui.class.info").IndexOf("вест", StringComparison.OrdinalIgnoreCase) < 0                                                // nothing read «Квестовий предмет · Квестовий»
            && !NamesOnScreen().Any(n => n.IndexOf("Квестовий предмет", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("·", StringComparison.Ordinal) >= 0),
            "only the tag says «quest»; the class label does not repeat it");
        await ShotLight("99-quest-tag");
        await EnShot("99-quest-tag"); await HcShot("99-quest-tag");

        // Searching by the card's own display label makes the quest item's row expected among the
        // results.
        await Search(Labels.Display(vm.Editor.Card.Rec), "KindAll");
        Check(vm.Editor.Results.Any(x => x.R.Key == "FakeNote" && ZoneModStudio.Core.Present.QuestItem.Is(vm.S.Index, x.R)) && Find<FrameworkElement>("ResultQuestTag") != null, "the quest tag in the results");
        // `First` relies on the row found above; without a "FakeNote" row it throws instead of
        // recording a failed check.
        Check(!vm.Editor.Results.First(x => x.R.Key == "FakeNote").Line2.Contains(Loc.Get("ui.class.info")), "next to the tag the result drops the class line");
        Check(!vm.Editor.Results.Any(x => x.R.Key == "FakeRifle" && ZoneModStudio.Core.Present.QuestItem.Is(vm.S.Index, x.R)), "not on other rows");
        await ShotLight("99b-quest-results");

        await OpenRecord("base:ItemPrototypes:FakeRifle");
        Check(!vm.Editor.Card.IsQuest && Find<FrameworkElement>("CardQuestTag") == null, "no tag on an ordinary item");
    }

    // The room kept for numbers snapshots: shown in settings, configurable, and a value outside the range is refused.
    async Task R3OldNumbers()
    {
        // The snapshot appears asynchronously, so this polls for up to 20000 ms until at least one
        // exists.
        await Wait(() => NumberSnapshots.List(vm.S.Roots).Count >= 1, 20000, "the numbers snapshot of this game version");
        var snap = NumberSnapshots.List(vm.S.Roots)[0];
        // More than 10 leaves rules out an empty or near-empty snapshot.
        Check(snap.BuildKey == vm.S.Index.BuildKey && snap.Leaves > 10, "the snapshot holds this build's numbers: " + snap.Leaves);

        await Choose("NavSettings");
        await Wait(() => vm.Page is SettingsVm, 3000, "settings");
        // 50 is the starting value the test later restores.
        await Wait(() => ((SettingsVm)vm.Page).NumbersLine != null && ((SettingsVm)vm.Page).NumbersLine.Contains("50"), 5000, "the numbers line");
        await ModsInView("NumbersRow");
        await ShotLight("98d-settings-numbers");

        await Type("NumbersKeep", "7");
        // Pushing the binding now stores the typed text at once; a WPF `TextBox.Text` binding
        // would otherwise update only when focus is lost.
        Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty).UpdateSource();
        await Idle();
        // Reading with a default of 0 makes a missing key fail the check.
        Check(vm.S.Settings.Data.Long("numbersKeepMB", 0) == 7, "the room is configurable");

        await Type("NumbersKeep", "50");
        Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty).UpdateSource();
        await Idle();
        Check(vm.S.Settings.Data.Long("numbersKeepMB", 0) == 50, "back to 50 MB: " + vm.S.Settings.Data.Long("numbersKeepMB", 0) + " / " + Need<TextBox>("NumbersKeep").Text);
        // The range text is built the same way the page should build it, from 5 and 2000.
        Check(Need<TextBlock>("NumbersRange").Text == Loc.F("numbers.range", Fmt.Count(5), Fmt.Count(2000)), "the allowed room is shown next to the box");

        await Type("NumbersKeep", "3");
        Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty).UpdateSource();
        await Idle();
        // 3 is below the minimum of 5, so the stored value must stay 50 while a note is shown.
        Check(vm.S.Settings.Data.Long("numbersKeepMB", 0) == 50 && ((SettingsVm)vm.Page).NumbersNote != null && Find<FrameworkElement>("NumbersNote") != null,
            "a value outside the range is refused out loud, not silently: " + ((SettingsVm)vm.Page).NumbersNote);
        await ModsInView("NumbersRow");
        await ShotLight("98g-settings-numbers-refused");
    }

    // Leaves nothing behind: the test mod goes to the bin, the written logs and the remembered game start are removed.
    async Task R3CleanUp(string csv, string overview)
    {
        // Clearing any open dialog first keeps it from blocking navigation.
        vm.Dialog = null;
        await GoMods();
        var row = ModRow("R3Mod");
        // The predicate accepts the row either vanishing or reaching "binned", and a mod already
        // binned or absent is skipped.
        if (row != null && row.St.State != "binned")
            await ModAction("ModRemove", "R3Mod", r => r == null || r.St.State == "binned", "R3Mod removed");

        foreach (var path in new[] { Path.Combine(vm.S.GameLogDir, "Stalker2.log"), csv, overview })
            if (File.Exists(path)) File.Delete(path);
        // `Save` persists the removal; without it the stored game start would stay on disk.
        vm.S.Settings.Data.Remove("gameStartSeenUtc");
        vm.S.Save();
        await GoEditor();
    }
}
