using System;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Drives the app with real clicks and takes screenshots.
    /// </summary>
    public sealed partial class Smoke
    {
        // Runs a check with this runner as its test driver.
        Task Run(Func<Smoke, Task> body) => body(this);

        /// <summary>
        /// Each check runs inside Run with the test driver t. Closing is never actually performed:
        /// CloseWindow is swapped for a counter, so "closed" means the counter went up.
        /// </summary>
        async void Closing() => await Run(async t =>
        {
            await t.GoEditor();

            var closes = 0;
            // Every close the app requests lands here. Checks read closes == 0 or 1 to tell a kept
            // window from a closed one.
            t.vm.CloseWindow = () => closes++;

            await t.Search("фейкова гвинт", "KindAll");
            await t.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for the close checks");

            var dur = t.Row("item.durability");
            // The typed value is left unapplied on purpose. The close question only appears while
            // a field holds a pending value.
            await t.Type("FieldInput", "1888", x => int.TryParse(x.Text, out _));
            t.Check(!t.vm.ReadyToClose() && t.vm.Dialog is MessageVm, "closing with a typed value that needs a choice asks first");
            var ask = (MessageVm)t.vm.Dialog!;
            t.Check(ask.Id == "closeunapplied" && ask.Text.Contains("1888") && ask.Text.Contains(dur.Label), $"the question names the value and the field: {ask.Text}");
            t.Check(ask.HasText2 && ask.Text2Tone == "caution"
                && ask.Text2.Contains(MainVm.ProjectTitle(t.vm.S.Project)), $"the same question says the mod's changes are not in the game: {ask.Text2}");
            t.Check(ask.Actions.Any(x => x.Id == "CloseApply"), "the question offers to apply the value");

            await t.Shot("35-close-unapplied-uk-dark");

            // Apply keeps the window open and asks about copies of the same type.
            await t.Click("CloseApply");
            // Apply does not finish the close. It opens the inheritors question first, so the
            // window must still be open (closes == 0) until that question is answered.
            await t.Wait(() => t.vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "the copies question after Apply");
            t.Check(closes == 0, "Apply does not close while a question is open");
            await t.Click("InheritCancel");
            // Cancelling the inheritors question still clears the typed value, since dur is no
            // longer dirty, yet the window stays.
            t.Check(t.vm.Dialog == null && !dur.Dirty && closes == 0, "cancelling the question keeps the window");

            // Back keeps the window and the value.
            await t.Type("FieldInput", "1888", x => int.TryParse(x.Text, out _));
            t.Check(!t.vm.ReadyToClose() && t.vm.Dialog is MessageVm, "asked again");
            await t.Click("CloseBack");
            // Unlike the inheritors cancel, Back keeps dur dirty. The next close attempt therefore
            // asks again.
            t.Check(t.vm.Dialog == null && closes == 0 && dur.Dirty, "going back keeps the window and the value");

            // Confirming closes; the dropped value is logged.
            t.Check(!t.vm.ReadyToClose() && t.vm.Dialog is MessageVm, "asked once more");
            await t.Click("CloseConfirm");
            // Waits, rather than checks at once, because the close happens asynchronously after
            // the click.
            await t.Wait(() => closes == 1, 3000, "the window close after confirming");

            // After confirming, the not-in-game question must not follow. One confirmation covers
            // both reasons to ask.
            t.Check(t.vm.Dialog == null, "one confirmation closes: no second question about changes that are not in the game");
            t.Check(t.LogHas("Studio closed without the typed value", "1888"), "the dropped value is logged");
            // Reverts the dropped value so later checks see only the one edit that is not in the
            // game.
            dur.Revert();

            // A change that is not in the game still asks, and offers to go back: "Cancel"
            // here means going away would lose them, which is the opposite of what it reads as.
            t.Check(t.vm.S.Project.Edits.Count == 1 && !t.vm.ProjectInstalled, "the mod has a change that is not in the game");
            t.Check(!t.vm.ReadyToClose() && t.vm.Dialog is MessageVm, "closing with changes that are not in the game asks");
            var notYet = (MessageVm)t.vm.Dialog!;
            t.Check(notYet.Id == "closenotingame" && notYet.Actions.Any(x => x.Id == "CloseBack" && x.Label == Loc.Get("ui.act.goback"))
                && !notYet.Actions.Any(x => x.Label == Loc.Get("ui.act.cancel")),
                "the not-in-game question says Go back, like the other close questions");
            await t.Shot("35b-close-not-in-game-uk-dark");
            await t.Click("CloseBack");
            // Once answered, the same unchanged edits let ReadyToClose pass. The counter stays at
            // 1 because nothing closed.
            t.Check(t.vm.Dialog == null && t.vm.ReadyToClose() && closes == 1, "the same changes are not asked about twice");

            await t.SetField("item.durability", "1777", inheritChoice: "InheritOnly");
            // A fresh edit resets that memory, and the question comes back.
            t.Check(!t.vm.ReadyToClose() && t.vm.Dialog is MessageVm m2 && m2.Id == "closenotingame", "a new change asks again");
            await t.Click("CloseBack");

            // Undoes the 1777 edit and restores the real close handler and the FakeMedkit
            // selection. Later checks start from the state they expect.
            t.vm.Editor.Undo();
            await t.Idle();
            t.vm.CloseWindow = null;
            await t.Search("фейкова аптечка", "KindAll");
            await t.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit again");
        });

        async void Theme() => await Run(async t =>
        {
            await t.GoEditor();

            await t.Choose("LangEn");
            // The character range covers Cyrillic, so any Ukrainian text left in the status fails
            // the check.
            t.Check(Loc.I.Lang == "en" && t.vm.Status.Length > 0 && !Regex.IsMatch(t.vm.Status, "[Ѐ-ӿ]"), $"status in English: {t.vm.Status}");
            // The status line is the saved state now, so switching language leaves nothing
            // pending and has to say the same thing the bottom bar says, not hold the old one.
            t.Check(t.vm.PendingCount == 0 && t.vm.BottomNote == Loc.Get("ui.saved.notingame"),
                $"a language switch leaves no value pending and the bottom bar in English: {t.vm.BottomNote}");
            await t.Shot("15-editor-en-dark");
            // Switches back to Ukrainian, because later screenshots are named "-uk-".
            await t.Choose("LangUk");

            var dark0 = Program.IsDark;
            await t.Click("ThemeToggle");
            t.Check(Program.IsDark != dark0, "theme toggled");
            // Toggles twice so the theme ends where it began. This keeps the "-dark" screenshots
            // true.
            await t.Click("ThemeToggle");
            t.Check(Program.IsDark == dark0, "theme back");
        });

        async void NoSaveBar() => await Run(async t =>
        {
            await t.Choose("NavSettings");
            await t.Wait(() => t.vm.Page is SettingsVm, 3000, "settings");
            t.Check(t.Find<FrameworkElement>("SavedState") == null, "no bottom bar on Settings");
            await t.Shot("16-settings-uk-dark");
        });
    }
}
