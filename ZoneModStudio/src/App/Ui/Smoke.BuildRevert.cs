/*
 * Two smoke-test steps, driven through the Host runner, that both end in a build and inspect the
 * written pak. The first step types a durability value and builds through the shell's Ctrl+B
 * binding. It checks that the value reached the project and the pak, then exercises the Esc revert
 * and the two-stage Esc close and clear, and finally re-selects the test item. The second step
 * builds through Host.Build, checks the archive's version and entry count, and stores the pak's
 * hash in the shared sha1 field.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class Flow
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke Host;
            /// <summary>
            /// Set by BuildWritesPak to the hash of the pak it built.
            /// </summary>
            internal string sha1;

            /// <summary>Types a durability value, builds with Ctrl+B, then checks that Esc
            /// reverts a second typed value, closes the card and clears the search.</summary>
            public async Task EditBuildAndRevert()
            {
                await Host.Choose("TabMain");
                var Dur = Host.Row("item.durability", null, null);
                await Host.Type("FieldInput", "2100", Box => Box.DataContext == Dur);
                // Typing alone leaves the row dirty; the value is only applied by the build, which
                // the check after it confirms.
                Host.Check(Dur.Dirty, "durability typed but not applied");
                // Uses the shell's own key binding instead of Host.Build so the keyboard path is
                // what gets tested; a missing binding yields null, which the next check reports.
                KeyBinding Binding = Host.shell.InputBindings.OfType<KeyBinding>()
                    .FirstOrDefault(K => K.Key == Key.B && K.Modifiers == ModifierKeys.Control);
                Host.Check(Binding != null && Binding.Command.CanExecute(null), "Ctrl+B is bound and enabled");
                // The mark is taken before the build starts, so WaitBuilt only accepts a build
                // finishing after this point.
                BuildResultMark Mark = Host.MarkBuild();
                Binding.Command.Execute(null);
                await Host.WaitBuilt(Mark, 10000);
                Host.Check(Host.vm.Dialog == null && Host.vm.Toasts.Any(X => X.Id == "built"),
                    "a plain build reports with a toast, not a dialog");
                // The typed "2100" is expected back as "2100.0", the same form searched for in the
                // pak text.
                Host.Check(Host.Row("item.durability", null, null).Edit != null
                    && Host.Row("item.durability", null, null).Edit.Value == "2100.0",
                    "the typed value went into the project before the build");
                string Pak = Host.vm.S.BuiltPak(Host.vm.S.Project);
                Host.Check(Host.PakTexts(Pak).Values.Any(T => T.Contains("BaseDurability = 2100.0")),
                    "the built pak has the typed value");
                var Again = Host.Row("item.durability", null, null);
                await Host.Type("FieldInput", "77", Box => Box.DataContext == Again);
                Host.Check(Again.Dirty, "typed again");
                Host.Check(Host.vm.Editor.RevertPending(), "Esc reverts the typed value");
                // The shown input may group digits with a no-break space, for example "2 100", so
                // that space is removed before comparing.
                Host.Check(!Again.Dirty
                    && Host.Row("item.durability", null, null).Input.Replace("\u00A0", "") == "2100",
                    "the field shows the last applied value again: "
                    + Host.Row("item.durability", null, null).Input);
                // Saved so the first Esc can be shown to close the card without touching the
                // search.
                string Query = Host.vm.Editor.Query;
                Host.Check(Host.vm.Editor.EscapeStep() && Host.vm.Editor.Card == null
                    && Host.vm.Editor.Query == Query, "Esc closes the card before clearing the search");
                Host.Check(Host.vm.Editor.EscapeStep() && Host.vm.Editor.Query == "",
                    "the next Esc clears the search");
                // Esc closed the card and cleared the search, so FakeRifle is found and selected
                // again.
                await Host.Search("фейкова гвинт", "KindAll");
                await Host.SelectResult(R => R.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle again");
            }

            /// <summary>Builds the project and checks the toast, the written pak and its layout.</summary>
            public async Task BuildWritesPak()
            {
                BuildResultMark Mark = Host.MarkBuild();
                await Host.Build();
                await Host.WaitBuilt(Mark, 10000);
                Host.Check(Host.vm.Toasts.Any(X => X.Id == "built"), "build toast");
                string Pak = Host.vm.S.BuiltPak(Host.vm.S.Project);
                Host.Check(Pak != null, "pak written");
                // The hash is taken from the pak file before the archive is opened.
                sha1 = Host.Sha(Pak);
                using (PakFile Archive = PakFile.Open(Pak))
                {
                    // The failure message carries the actual version and entry count.
                    Host.Check(Archive.Version == 8 && Archive.Entries.Count == 3,
                        "pak v8 with 3 files: v" + Archive.Version.ToString() + " "
                        + Archive.Entries.Count.ToString());
                }
                await Host.Shot("09-build-toast-uk-dark", true);
            }
        }
    }
}
