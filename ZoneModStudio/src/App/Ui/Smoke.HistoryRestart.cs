/*
 * Runs smoke checks of the editor's undo history against the live view model, driving it through
 * commands and awaiting Idle after each step so the UI settles before Check asserts.
 * HistoryAfterRestart and HistoryYesterday open otherPath and then w2Path, so W2Mod's history is
 * read back from its files instead of kept in memory. HistoryYesterday first back-dates one logged
 * step and one checkpoint on disk. UndoToast checks that each undo toast is bound to one history
 * step through UndoSeq.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui {
    public sealed partial class Smoke {
        /// <summary>Opening a project leaves its earlier work one click away, and redo
        /// comes back to the same step.</summary>
        async System.Threading.Tasks.Task HistoryAfterRestart() {
            // Both checks depend on the history having been reloaded from disk, which switching to
            // a second project forces.
            Check(otherPath != null && File.Exists(otherPath), "another mod to switch to");
            vm.Drawer = null;
            vm.Editor.OpenProjectFile(otherPath);
            await Idle();
            vm.Editor.OpenProjectFile(w2Path);
            await Idle();
            Check(vm.S.Project.FilePath == w2Path, "W2Mod is open again");
            // The steps that brought us here were read back off disk and can still be undone.
            Check(vm.Editor.History.CanUndo && vm.Editor.History.Acts.Count >= 3
                  && System.Linq.Enumerable.All(vm.Editor.History.Acts, x => x.FromLog)
                  && !vm.Editor.History.Restarted, "the history came back from disk with undo");

            // The edit count and the label of the current step are saved so the effect of undo,
            // and where redo lands, can be compared against them.
            int before = vm.S.Project.EditCount;
            string doneLabel = vm.Editor.ActLabel(vm.Editor.History.Current);
            vm.UndoCmd.Execute(null); await Idle();
            Check(System.Linq.Enumerable.Any(vm.Toasts, t => t.TextKey == "hist.toast.undone"),
                "the first undo after a restart says what it undid and when");
            // Undo may keep or lower the edit count. A higher count would mean the reloaded step
            // was applied instead of reversed.
            Check(vm.S.Project.EditCount <= before, "undo after the restart changed the mod");
            await Shot("50c-undo-after-restart-uk-dark", true);

            vm.RedoCmd.Execute(null); await Idle();
            Check(vm.Editor.ActLabel(vm.Editor.History.Current) == doneLabel,
                "redo after the restart returns the same step");
        }

        /// <summary>Switching an item off must be undoable on the spot, and an old prompt
        /// must not undo a newer step either.</summary>
        async System.Threading.Tasks.Task UndoToast() {
            await Search("фейкова гвинт", "KindAll");
            await SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
            // This key is what SwitchKeys toggles and what FindEdit looks up after redo.
            string key = Row("item.weight").Edit.Key;

            // With the toasts cleared, any undo toast found next can only come from this switch.
            vm.ClearToasts();
            vm.Editor.SwitchKeys(new List<string> { key }, false, Switches.ReasonUser, null, true);
            await Idle();
            // Only toasts that carry an UndoSeq are tied to a history step, and the last of them
            // is the newest.
            ToastVm first = vm.Toasts.LastOrDefault(x => x.UndoSeq != null);
            Check(first != null && first.HasAction, "switching off shows an undo toast");
            string rowName = vm.Editor.ActLabel(vm.Editor.History.Current);
            // The row label must combine the field's Ukrainian label, the value written with a
            // decimal comma, and the item's name.
            Check(rowName.Contains(FieldCatalog.Get("item.weight").Label("uk")) && rowName.Contains("2,5")
                  && rowName.Contains("Фейкова гвинтівка"), "the history row names the item, the field and the value: " + rowName);

            // Back on right away: a newer step on top of it.
            vm.Editor.SwitchKeys(new List<string> { key }, true, null, null, true);
            await Idle();

            ToastVm second = vm.Toasts.LastOrDefault(x => x.UndoSeq != null);
            // Switching the key back on must close the first toast and show one with a different
            // sequence.
            Check(!vm.Toasts.Contains(first) && second != null && second.UndoSeq != first.UndoSeq,
                "a newer step closes the older undo toast");

            // Hashing the project before pressing the stale toast lets the check prove that
            // nothing changed.
            string before = Snapshot.Of(vm.S.Project).Hash;
            first.ActionCmd.Execute(null); await Idle();
            Check(Snapshot.Of(vm.S.Project).Hash == before
                  && vm.Status == Loc.Get("hist.status.toastold"), "an old undo toast does not undo a newer step: " + vm.Status);

            vm.UndoCmd.Execute(null); await Idle();
            Check(!vm.Toasts.Any(x => x.UndoSeq != null), "undo closes every undo toast");

            vm.RedoCmd.Execute(null); await Idle();
            Check(vm.S.Project.FindEdit(key) != null, "redo puts the weight back on");
        }

        async System.Threading.Tasks.Task HistoryYesterday() {
            Check(otherPath != null, "another mod to switch to");
            vm.Drawer = null;
            vm.Editor.OpenProjectFile(otherPath);
            await Idle();

            // Stamp the first step and one point a day back.
            string hdir = ProjectHistory.DirFor(w2Path);
            // The stamp is exactly one day back, in UTC with milliseconds and a Z suffix, and is
            // formatted in the invariant culture so the machine's locale cannot alter it.
            string oldTime = DateTime.UtcNow.AddDays(-1).ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            string logp = Path.Combine(hdir, "log.jsonl");
            var lines = File.ReadAllLines(logp);
            // Only the first line that starts as an act record is re-stamped. This step expects
            // the log to hold at least one such line.
            int li = Array.FindIndex(lines, l => l.StartsWith("{\"t\":\"act\"", StringComparison.Ordinal));
            lines[li] = System.Text.RegularExpressions.Regex.Replace(lines[li],
                "\"utc\":\"[^\"]+\"", "\"utc\":\"" + oldTime + "\"");
            // The log is written back with LF line ends and as UTF-8 without a byte order mark.
            File.WriteAllText(logp, string.Join("\n", lines) + "\n", new System.Text.UTF8Encoding(false));

            string idxp = Path.Combine(hdir, "checkpoints", "index.json");
            JObject idxy = Json.ReadFile(idxp);
            // Every checkpoint labelled "Третій тест" gets the old time, and all other checkpoints
            // are left as they were.
            foreach (JObject p in idxy.Arr("points")) if (p.Str("label") == "Третій тест") p["utc"] = oldTime;
            File.WriteAllBytes(idxp, Json.WriteBytes(idxy));

            // Reopening W2Mod makes its history read the edited log and index.
            vm.Editor.OpenProjectFile(w2Path); await Idle();
            await ClickMenu(Need<Button>("MoreButton"), "HistoryButton");
            await Wait(() => Drawer is HistoryVm, 3000, "history drawer");
            // A dot in Time is taken as the sign that a date is shown next to the time.
            Check(System.Linq.Enumerable.Any(Drawer.Rows, r => r.IsAct && r.Time.Contains("."))
                  && System.Linq.Enumerable.Any(Drawer.Rows, r => r.IsPoint && r.Label == "Третій тест" && r.Time.Contains(".")),
                "steps and points of an earlier day show the date");
            Need<ItemsControl>("HistoryRows");
            await Shot("50d-history-yesterday-uk-dark", false);
            await Fit("50d-history-yesterday-uk-dark-960x560", 1.0, 960, 560);
            vm.Drawer = null;
        }
    }
}
