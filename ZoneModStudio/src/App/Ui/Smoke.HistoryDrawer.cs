/*
 * Smoke test for the project history drawer. It creates a fresh project and makes three field
 * edits, then checks that the history was recorded and that its log file sits beside the project
 * file. Next it opens the drawer from the More menu, checks the row order and labels, and takes
 * screenshots at several sizes and scales. Finally it drives undo, a jump to the start row, a
 * forward jump and redo. Each check relies on the state left by the steps before it, so the steps
 * cannot be reordered.
 */
namespace ZoneModStudio.App.Ui
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using ZoneModStudio.App.Vm;
    using ZoneModStudio.Core.Edit;
    using ZoneModStudio.Core.Text;
    using Imaging = System.Windows.Media.Imaging;

    public sealed partial class Smoke
    {
        public async Task History()
        {
            await this.GoEditor();

            // A new project to check the history
            await this.Click("NewMod2");
            await this.CreateProject("W2Mod", "Другий тест");
            // Read right after creation and kept in a field, not a local, because the later
            // sidecar checks and the on-disk save check both need this path.
            w2Path = this.vm.S.Project.FilePath;

            // Act one: one field
            await this.Search("фейкова гвинт", "KindAll");
            await this.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
            // Each SetField call is meant to become its own history step, which is what the check
            // of at least three acts below counts.
            await this.SetField("weapon.magazine", "40", null, "InheritOnly");

            // Act two — one more field, a step of its own
            await this.SetField("item.durability", "1500", null, "InheritOnly");

            // Act three: the weight
            await this.SetField("item.weight", "2,5", null, "InheritOnly");

            // Three acts — as many history steps
            this.Check(this.vm.S.Project.Data.Long("formatVersion", 0) >= Project.FormatVersion, "project format: " + this.vm.S.Project.Data.Long("formatVersion", 0));
            // A null History is reported as -1 in the message, so a missing history can be told
            // apart from a short one.
            this.Check(this.vm.Editor.History != null && this.vm.Editor.History.Count >= 3, "three acts in the history: " + (this.vm.Editor.History == null ? -1 : this.vm.Editor.History.Count));

            // The history lies beside the project and is named after its file
            this.Check(Directory.Exists(ProjectHistory.DirFor(w2Path)) && File.Exists(Path.Combine(ProjectHistory.DirFor(w2Path), "log.jsonl")) && !Directory.Exists(Path.Combine(Path.GetDirectoryName(w2Path), "history")), "the history sidecar is named after the project file");

            // No new menu item: «Ще» (More) → history
            await this.ClickMenu(this.Need<Button>("MoreButton"), "HistoryButton");
            await this.Wait(() => this.Drawer != null, 3000, "history drawer");
            var h = this.Drawer;
            // At least four rows means three acts plus the base row that closes the list.
            this.Check(h.Rows.Count >= 4 && h.Rows[0].IsCurrent && h.Rows.Last().IsBase, "rows newest first, the current one on top, the start at the bottom: " + h.Rows.Count);
            // The newest row should be the weight edit, so its label must show the value as typed,
            // with a comma decimal, after an arrow.
            this.Check(h.Rows[0].Label.Contains("2,5") && h.Rows[0].Label.Contains("→"), "the newest row reads field · item: old → new: " + h.Rows[0].Label);
            this.Check(this.Find<Border>("Drawer") != null, "the drawer is on screen");

            // Opening the panel goes to the log
            this.Check(this.LogHas("history drawer opened"), "opening the drawer is logged");

            // The act hint and the back/forward buttons
            this.Check(this.Find<TextBlock>("HistoryHint") != null && this.Find<Button>("HistoryUndo") != null && this.Find<Button>("HistoryRedo") != null, "the drawer explains a click and has undo and redo buttons");

            await this.ShotLight("50-history-drawer", false);
            await this.EnShot("50-history-drawer");

            // A narrower window and 150 %
            await this.Fit("50-history-drawer-uk-dark-960x560", 1d, 960, 560);
            // The same drawer is captured twice: at 1x scale in a 960x560 window, then at 1.5x
            // scale in 1280x720.
            await this.Fit("50-history-drawer-uk-dark-150pct", 1.5, 1280, 720);

            // Undo with the button
            await this.Click("HistoryUndo");
            // Undo does not remove the weight row. It stays on top, marked undone, while the
            // durability row below it becomes current.
            this.Check(h.Rows[0].IsUndone && h.Rows[1].IsCurrent && h.Rows[0].StateText == Loc.Get("hist.undone"), "after undo the newest row is muted as undone and the next is current");
            this.Check(this.Row("item.weight", null, null).Edit == null, "undo removed the weight change");
            await this.Shot("50b-history-undone-uk-dark", false);

            // A click on a row: go to that step
            await this.Click("HistoryRow", b => b.DataContext is HistoryRowVm z && z.IsBase);
            this.Check(this.vm.S.Project.EditCount == 0 && h.Rows.Last().IsCurrent, "a click on the start jumps back over every step: " + this.vm.S.Project.EditCount);
            // The project file is read back from disk, so this confirms the jump was saved and not
            // just shown in memory.
            this.Check(Json.ReadFile(w2Path).Arr("edits").Count == 0, "the jump is saved");

            // And forward
            await this.Click("HistoryRow", b => b.DataContext is HistoryRowVm z && z.IsAct && z.Index == 1);
            // Jumping to the act with Index 1 should leave two edits applied (magazine and
            // durability), so the count goes from 0 to 2.
            this.Check(this.vm.S.Project.EditCount == 2, "a click on an undone row goes forward to it: " + this.vm.S.Project.EditCount);

            // Redo runs through the view-model command here, not the drawer button. Idle waits for
            // the UI to settle before the count is checked, which should go from 2 back to 3.
            this.vm.RedoCmd.Execute(null);
            await this.Idle();
            this.Check(this.vm.S.Project.EditCount == 3 && h.Rows[0].IsCurrent, "redo brings the last step back");
        }

    }
}
