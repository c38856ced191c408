/*
 * Two smoke scenarios drive a build through the UI and inspect the result. TypeApplyBuildRevert
 * types a durability value, triggers the Ctrl+B binding, and confirms the pending value reached
 * both the project and the built pak. It then checks that Revert and the Esc steps undo state one
 * layer at a time. BuildAndVerify builds through the smoke helper instead of the key binding,
 * records the pak's hash in sha1, and checks the archive layout.
 */
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private sealed partial class Scenario
    {
        internal async Task TypeApplyBuildRevert()
        {
            await smoke.Choose("TabMain");
            var dur = smoke.Row("item.durability");
            // Typing alone applies nothing: the value stays pending in the field.
            await smoke.Type("FieldInput", "2100", t => ReferenceEquals(t.DataContext, dur));
            smoke.Check(dur.Dirty, "durability typed but not applied");
            // Ctrl+B builds.
            var build = smoke.shell.InputBindings.OfType<System.Windows.Input.KeyBinding>()
                .FirstOrDefault(k => k.Key == System.Windows.Input.Key.B
                                     && k.Modifiers == System.Windows.Input.ModifierKeys.Control);
            smoke.Check(build != null && build.Command.CanExecute(null),
                "Ctrl+B is bound and enabled");
            // The mark is taken before the command runs and passed to WaitBuilt along with the
            // 10_000 limit.
            var mark = smoke.MarkBuild();
            build!.Command.Execute(null);
            await smoke.WaitBuilt(mark, 10_000);
            smoke.Check(smoke.vm.Dialog == null && smoke.vm.Toasts.Any(x => x.Id == "built"),
                "a plain build reports with a toast, not a dialog");
            // The build saved the typed value: after a build you have shipped what is on screen.
            smoke.Check(smoke.Row("item.durability").Edit != null && smoke.Row("item.durability").Edit.Value == "2100.0",
                "the typed value went into the project before the build");
            var b2100 = smoke.vm.S.BuiltPak(smoke.vm.S.Project)!;
            // This reads the pak contents back rather than trusting the view model, so it proves
            // the value was written into the archive.
            smoke.Check(smoke.PakTexts(b2100).Values.Any(t => t.Contains("BaseDurability = 2100.0")),
                "the built pak has the typed value");
            // Type again, then Revert: the field goes back to the last applied value.
            var d2 = smoke.Row("item.durability");
            await smoke.Type("FieldInput", "77", t => ReferenceEquals(t.DataContext, d2));
            smoke.Check(d2.Dirty, "typed again");
            smoke.Check(smoke.vm.Editor.RevertPending(), "Esc reverts the typed value");
            smoke.Check(!d2.Dirty && smoke.Row("item.durability").Input.Replace("\u00A0", "") == "2100",
                "the field shows the last applied value again: " + smoke.Row("item.durability").Input);

            // Esc gives way stepwise: first the one card, then the search below it.
            var query = smoke.vm.Editor.Query;
            // The query is captured first so this step can prove it survived closing the card.
            smoke.Check(smoke.vm.Editor.EscapeStep() && smoke.vm.Editor.Card == null && smoke.vm.Editor.Query == query,
                "Esc closes the card before clearing the search");
            smoke.Check(smoke.vm.Editor.EscapeStep() && smoke.vm.Editor.Query == "", "the next Esc clears the search");
            // Searching and reselecting FakeRifle restores the card that the two Esc steps closed.
            await smoke.Search("фейкова гвинт", "KindAll");
            await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle again");
        }

        internal async Task BuildAndVerify()
        {
            var mark = smoke.MarkBuild();
            await smoke.Build();
            await smoke.WaitBuilt(mark, 10_000);
            smoke.Check(smoke.vm.Toasts.Any(x => x.Id == "built"), "build toast");
            var builtPak = smoke.vm.S.BuiltPak(smoke.vm.S.Project)!;
            smoke.Check(builtPak != null, "pak written");
            sha1 = smoke.Sha(builtPak);
            // The using block disposes the opened pak before the screenshot. The message includes
            // the actual version and entry count, so a failure shows what was found.
            using (var p = PakFile.Open(builtPak))
                smoke.Check(p.Version == 8 && p.Entries.Count == 3,
                    "pak v8 with 3 files: v" + p.Version + " " + p.Entries.Count);
            await smoke.Shot("09-build-toast-uk-dark");
        }
    }
}
