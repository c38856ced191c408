using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Game;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// --smoke mode: exercises the whole pipeline with the real services and asserts at each step.
    /// </summary>
    public sealed partial class Smoke
    {
        private sealed partial class Steps
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            internal string sampleB;

            public async Task CheckClosing()
            {
                // Closing while a value is typed but not applied no longer drops
                // it silently. A change that is not in the game yet does not carry the
                // question on its own.
                await smoke.GoEditor();
                int closes = 0;
                // Replacing CloseWindow with a counter keeps the run alive and lets each check
                // tell whether a close was actually requested; it is reset to null after the close
                // checks.
                smoke.vm.CloseWindow = () => closes++;

                await smoke.Search("фейкова гвинт");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle for the close checks");
                var dur = smoke.Row("item.durability");
                // "1888" goes into the box that shows 1880.0077, as the field shows it in the current language.
                await smoke.Type("FieldInput", "1888", tb => tb.Text == dur.Show("1880.0077"));
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm, "closing with a typed value that needs a choice asks first");
                var ask = (MessageVm)smoke.vm.Dialog;
                smoke.Check(ask.Id == "closeunapplied" && ask.Text.Contains("1888") && ask.Text.Contains(dur.Label),
                    "the question names the value and the field: " + ask.Text);
                smoke.Check(ask.HasText2 && ask.Text2Tone == "caution" && ask.Text2.Contains(MainVm.ProjectTitle(smoke.vm.S.Project)),
                    "the same question says the mod's changes are not in the game: " + ask.Text2);
                smoke.Check(ask.Actions.Any(x => x.Id == "CloseApply"), "the question offers to apply the value");
                await smoke.Shot("35-close-unapplied-uk-dark");
                await smoke.Click("CloseApply");
                // Apply does not close straight away: the copies question opens first, and the
                // window must stay open while it is shown.
                await smoke.Wait(() => smoke.vm.Dialog is MessageVm m && m.Id == "inheritors", 3000, "the copies question after Apply");
                smoke.Check(closes == 0, "Apply does not close while a question is open");
                await smoke.Click("InheritCancel");     // only the copies question
                // After cancelling the copies question, the field is no longer dirty, so the value
                // has to be typed again to get the close question back.
                smoke.Check(smoke.vm.Dialog is null && !dur.Dirty && closes == 0, "cancelling the question keeps the window");
                await smoke.Type("FieldInput", "1888", tb => tb.Text == dur.Show("1880.0077"));
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm, "asked again");
                await smoke.Click("CloseBack");
                smoke.Check(smoke.vm.Dialog is null && closes == 0 && dur.Dirty, "going back keeps the window and the value");
                // Each ReadyToClose call with a dirty value opens the question again, even right
                // after Go back.
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm, "asked once more");
                await smoke.Click("CloseConfirm");
                await smoke.Wait(() => closes == 1, 3000, "the window close after confirming");
                // Confirming closes the window ONCE. The window does not close by itself
                // and the ViewModel does not ask about the changes a second time.
                smoke.Check(smoke.vm.Dialog is null, "one confirmation closes: no second question about changes that are not in the game");
                smoke.Check(smoke.LogHas("Studio closed without the typed value", "1888"), "the dropped value is logged");

                // A change that is not in the game yet. The window does not close by
                // itself, so unless somebody asks, the user does not learn about it.
                dur.Revert();
                // The one edit left in the project has not been installed, so closing now asks for
                // that reason alone.
                smoke.Check(smoke.vm.S.Project.Edits.Count == 1 && !smoke.vm.ProjectInstalled, "the mod has a change that is not in the game");
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm, "closing with changes that are not in the game asks");
                var qq = (MessageVm)smoke.vm.Dialog;
                smoke.Check(qq.Id == "closenotingame"
                    && qq.Actions.Any(x => x.Id == "CloseBack" && x.Label == Loc.Get("ui.act.goback"))
                    && !qq.Actions.Any(x => x.Label == Loc.Get("ui.act.cancel")),
                    "the not-in-game question says Go back, like the other close questions");
                await smoke.Shot("35b-close-not-in-game-uk-dark");
                await smoke.Click("CloseBack");
                // Once the user has gone back from this question, the same set of changes lets
                // ReadyToClose return true without asking. The count stays at 1 because only a
                // confirmed close calls CloseWindow.
                smoke.Check(smoke.vm.Dialog is null && smoke.vm.ReadyToClose() && closes == 1, "the same changes are not asked about twice");

                // A new change that is not in the game brings the question back.
                await smoke.SetField("item.durability", "1777", null, "InheritOnly");
                // Any new edit brings the not-in-game question back, even though the earlier
                // changes were already asked about.
                smoke.Check(!smoke.vm.ReadyToClose() && smoke.vm.Dialog is MessageVm mm && mm.Id == "closenotingame", "a new change asks again");
                await smoke.Click("CloseBack");

                // Undoing the 1777 edit keeps it out of the later steps.
                smoke.vm.Editor.Undo();
                await smoke.Idle();
                smoke.vm.CloseWindow = null;

                // A different entity re-reads the rows; the undone value no longer affects them.
                await smoke.Search("фейкова аптечка");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeMedkit", "FakeMedkit again");
            }

            public async Task CheckSettings()
            {
                await smoke.Choose("NavSettings");
                await smoke.Wait(() => smoke.vm.Page is SettingsVm, 3000, "settings");
                smoke.Check(smoke.Find<FrameworkElement>("SavedState") is null, "no bottom bar on Settings");
                await smoke.Shot("16-settings-uk-dark");
            }

            public async Task CheckLanguageAndTheme()
            {
                await smoke.GoEditor();
                await smoke.Choose("LangEn");
                smoke.Check(Loc.I.Lang == "en" && smoke.vm.Status.Length > 0
                    && !System.Text.RegularExpressions.Regex.IsMatch(smoke.vm.Status, "[Ѐ-ӿ]"), "status in English: " + smoke.vm.Status);
                smoke.Check(smoke.vm.PendingCount == 0 && smoke.vm.BottomNote == Loc.Get("ui.saved.notingame"),
                    "a language switch leaves no value pending and the bottom bar in English: " + smoke.vm.BottomNote);
                await smoke.Shot("15-editor-en-dark");
                // Switching back to Ukrainian keeps the later "uk" screenshots honest.
                await smoke.Choose("LangUk");

                // Theme icon.
                bool was = Program.IsDark;
                // Toggling twice leaves the theme as it was, so the later "dark" screenshots still
                // match.
                await smoke.Click("ThemeToggle");
                smoke.Check(Program.IsDark != was, "theme toggled");
                await smoke.Click("ThemeToggle");
                smoke.Check(Program.IsDark == was, "theme back");
            }
        }
    }
}
