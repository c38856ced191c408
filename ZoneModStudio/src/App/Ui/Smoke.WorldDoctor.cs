/*
 * Drives two smoke steps on the app's mods page and checks its view models. WorldDoctor writes
 * extra paks into ModsDir, opens the doctor sheet from the mods menu, expects three finding kinds,
 * and removes those paks whatever the outcome. WorldRemoveSafely takes the WorldSmoke mod through
 * the safe-remove sheet and waits until its pak becomes a two-entry stub. It then checks the stub
 * row, its menu, the cancel path of its remove warning, and what the stub pak still holds.
 * ValidPak is the polling probe for that wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using WpfApp = System.Windows.Application;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task WorldDoctor(Action<Controls.Control, string, string> hover)
        {
            // ----- the doctor and its published mods
            var pakApath = Path.Combine(ModsDir, "AForeignGuide_P.pak");
            // The guide pak holds one FastTravelPrototypes patch, built with the same
            // ordinal-sorted entry map and mount prefix as the other test paks.
            File.WriteAllBytes(pakApath, PakWriterV8.Build(new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["Stalker2/Content/GameLite/GameData/FastTravelPrototypes/Foreign.cfg"] = Encoding.UTF8.GetBytes(
                    "[2] : struct.begin {bpatch}\n   Locations : struct.begin {bpatch}\n      FY1 : struct.begin\n         Name = FY1\n      struct.end\n   struct.end\nstruct.end\n"),
            }, "../../../"));
            var doctorPaks = new List<string> { pakApath };
            // The two relation paks spell the faction key in two ways that differ only in letter
            // case; each tuple also supplies the pak's file name and SID.
            foreach (var (name, value) in new[] { ("FacA", "SameGroup"), ("FacB", "samegroup") })
            {
                var pakFG = Path.Combine(ModsDir, $"{name}_P.pak");
                File.WriteAllBytes(pakFG, PakWriterV8.Build(new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
                {
                    [$"Stalker2/Content/GameLite/GameData/RelationPrototypes/{name}.cfg"] = Encoding.UTF8.GetBytes(
                        $"{name} : struct.begin\n   SID = {name}\n   Factions : struct.begin\n" +
                        $"      {value} = Neutrals\n   struct.end\nstruct.end\n"),
                }, "../../../"));
                doctorPaks.Add(pakFG);
            }
            var pakX = Path.Combine(ModsDir, "CellCopy_P.pak");
            // CellCopy is a byte copy of whatever WorldSmoke_P.pak holds at this point, so two
            // installed paks carry identical entries.
            File.Copy(Path.Combine(ModsDir, "WorldSmoke_P.pak"), pakX);
            doctorPaks.Add(pakX);
            try
            {
                await GoMods();
                await ClickMenu(Need<Button>("ModsMore"), "ModsDoctor");
                await Wait(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy, 20000, "the doctor sheet");
                var doctor = (ModsDoctorVm)vm.Dialog!;
                // Each of the three kinds must appear in at least one row; the failure message
                // lists every kind found, so a missing one is easy to spot.
                foreach (var kind in new[] { "guideindex", "factionname", "upgradecell" })
                    Check(doctor.Rows.Any(r => r.F.Kind == kind),
                        $"the doctor lists {kind}: {string.Join(", ", doctor.Rows.Select(r => r.F.Kind).ToArray())}");
                await Shot("103-doctor-world-uk-dark");
                // Closing the sheet before the finally block means the paks are deleted with no
                // dialog open over them.
                vm.Dialog = null;
            }
            finally
            {
                // Runs even when a wait or check throws, so the added paks never remain in ModsDir
                // for later steps.
                foreach (var path in doctorPaks) File.Delete(path);
            }
            // Reindexing comes after the deletion, so the guide index is rebuilt from the folder
            // without the test paks.
            vm.S.MakeInstaller().ReindexGuides();
        }

        // True when the pak opens; names are the game paths of its entries.
        static bool ValidPak(string path, out string[] names)
        {
            names = null;
            try
            {
                // Any exception while opening or reading the pak counts as not valid, and names
                // stays null in that case.
                using (PakFile p = PakFile.Open(path)) names = p.Entries.Select(e => e.GamePath).ToArray();
                return true;
            }
            catch (Exception) { return false; }
        }

        async Task WorldRemoveSafely()
        {
            // ----- the remove sheet and the stub
            await GoMods();
            await Click("ModRemove:WorldSmoke");
            await Wait(() => vm.Dialog is RemoveSheetVm, 5000, "the remove sheet");
            var remove = (RemoveSheetVm)vm.Dialog!;
            Check(remove.CanSafe && Find<FrameworkElement>("RemoveSafeNote") != null, $"the sheet offers «Прибрати безпечно»: {remove.SafeLine}");
            await OwnVariants("102b-remove-sheet-world");
            await Click("RemoveSafe");
            // Polls until the pak both opens and lists exactly two entries; a pak that cannot be
            // opened yet only makes this poll return false until the 30-second limit.
            await Wait(() => { string[]? names; return ValidPak(Path.Combine(ModsDir, WorldMod + "_P.pak"), out names) && names != null && names.Length == 2; }, 30000,
                "the stub replaces the mod");
            await GoMods();
            var stubRow = ModRow(WorldMod);
            Check(stubRow != null && stubRow.IsStub && Find<FrameworkElement>("ModStubTag", f => f.ToolTip is string t && t.Contains("Not a mod")) != null,
                "My mods shows «ЗАГЛУШКА»");
            // A stub row shows the localized stub state and offers no primary action, so nothing
            // prompts an update.
            Check(stubRow!.State == Loc.Get("stub.state") && !stubRow.MainActions.Any(x => x.IsPrimary),
                $"the stub row asks for no update: {stubRow.State}");
            Check(!stubRow.MainActions.Any(x => x.Id.StartsWith("ModRemove:", StringComparison.Ordinal))
                && stubRow.MenuActions.Any(x => x.Id == "ModStubRemove:WorldSmoke"), "removing the stub sits in the menu, not as the big button");
            // The menu entry's command is executed directly rather than clicked, and the warning
            // dialog is awaited afterwards.
            stubRow.MenuActions.First(x => x.Id == "ModStubRemove:WorldSmoke").Command.Execute(null);
            await Wait(() => vm.Dialog is MessageVm m && m.Id == "stubremove", 3000, "the stub warning");
            await Matrix("102c-stub-remove-warn");
            await Click("StubRemoveNo");
            // Declining the warning must leave the registry entry with its stub flag still set.
            Check(WorldRegistry() != null && WorldRegistry()!.Bool("stub"), "cancel keeps the stub");
            // Reads the stub pak back to confirm which entry groups it kept.
            var stubBefore = PakMembers(Path.Combine(ModsDir, "WorldSmoke_P.pak"));
            Check(!stubBefore.Keys.Any(k => k.Contains("FastTravel") || k.Contains("NPCPrototypes")) && stubBefore.Keys.Any(k => k.Contains("RelationPrototypes")),
                "the stub keeps the group row and drops the guide and technician entries");
            (Find<FrameworkElement>("ModOwnLines", f => f is Controls.TextBlock) ?? Find<FrameworkElement>("ModStubTag")!).BringIntoView();
            await Idle();
            await ShotLight("102-mymods-world-stub");
        }
    }
}
