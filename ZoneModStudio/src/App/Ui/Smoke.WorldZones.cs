/*
 * Drives two UI smoke scenarios through the zone sheet. The first walks the three-step wizard to
 * create a fog weather zone, builds the mod and reads the generated config files back out of the
 * pak. The second places a point near a story location and expects the sheet to refuse finishing.
 * Both open the sheet through WorldOpen and then cast World to ZoneSheetVm, a cast that relies on
 * the predicate passed to WorldOpen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// modKey is spliced into the generated file names ZMS_&lt;modKey&gt;_new.cfg, so it must
        /// match the key the build uses.
        /// </summary>
        private async Task ZoneFogTable(string modKey)
        {
            await WorldOpen("HomeZone", s => s is ZoneSheetVm);
            var z = (ZoneSheetVm)World;
            await Type("ZoneNameUk", "Туман біля млина", null);
            await Type("ZoneNameEn", "Fog by the mill", null);
            await WorldPoint(GuidePoint);
            await Type("ZoneSize", "40", null);
            await Choose("ZoneSquare");
            await Wait(() => z.Summary.Contains("40"), 3000, "40 m square");
            Check(Find<FrameworkElement>("WorldPointWorld", null) != null, "the game coordinates are shown on the default path");
            await OwnVariants("99c-zone-step1");
            await Click("WorldNext", null);
            await ChooseWhere("ZoneType:weather", rb => true);
            await Toggle("ZoneWeather:Fogy", true);
            await Wait(() => z.Summary.Contains("100"), 3000, "fog 100");
            var psy = z.Types.First(t => t.Id == "psyarea");
            Check(!psy.Enabled && psy.Note == Loc.Get("zone.psyarea.wait"), "the psy area card is off with its note");
            await OwnVariants("99-zone-step2");
            await Click("WorldNext", null);
            Check(z.Notes.Any(n => n.N.Key == "zone.ok.story") && z.Summary.Contains("40"),
                "no story place nearby, the summary line: " + z.Summary);
            await OwnVariants("99d-zone-step3");
            await Click("WorldFinish", null);
            // Finishing must close the dialog and leave exactly one zone record, because the
            // record read later takes index 0.
            await Wait(() => vm.Dialog == null && vm.S.Project.RecordsOf("zone").Count == 1, 5000, "the zone in the mod");
            // The mark is taken before Build starts and then passed to WaitBuilt, which waits up
            // to 30000 ms.
            BuildResultMark mark = MarkBuild();
            await Build();
            await WaitBuilt(mark, 30000);
            vm.Dialog = null;
            Dictionary<string, byte[]> members = PakMembers(vm.LastBuild.PakPath);
            JObject record = vm.S.Project.RecordsOf("zone")[0];
            string table = WorldFile(members, "WeatherSelectionPrototypes/ZMS_" + modKey + "_new.cfg");
            string spawn = WorldFile(members, "SpawnActorPrototypes/WorldMap_WP/ZMS_" + modKey + "_new.cfg");
            // The match requires the exact three- and six-space indentation and newline endings,
            // so any whitespace change in the written table fails it.
            Check(table != null && table.Contains("   Fogy : struct.begin\n      BlendWeight = 100.f\n"), "the table read back");
            // The spawn must name the SID stored under sids.table in the zone record.
            Check(spawn != null && spawn.Contains("VolumeSID = " + record.Obj("sids").Str("table") + "\n") && spawn.Contains("ScaleX = 2000.0\n"),
                "the spawn read back");
        }

        private async Task ZoneProtectedPoint()
        {
            await WorldOpen("HomeZone", s => s is ZoneSheetVm);
            var z = (ZoneSheetVm)World;
            await Type("WorldPoint", StoryPoint, null);
            await Wait(() => z.Notes.Any(), 3000, "no ground source near the story point");
            await Choose("WorldZTyped");
            await Type("WorldZ", "-2000", null);
            await Wait(() => z.Summary.Contains("-2000"), 3000, "the typed height");
            await Click("WorldNext", null);
            // The second Next reaches the last step, where the refusal and finish state are
            // checked.
            await Click("WorldNext", null);
            Check(z.StoryRefused && z.Refusal == Loc.Get("err.E51.title") && !z.CanFinish,
                "a point inside the priority-100 volume is refused: " + z.Refusal);
            Check(z.Notes.Any(n => n.N.Key == "zone.protected"), "the check says why");
            await Shot("99b-zone-protected-uk-dark", false);
            await Click("WorldCancel", null);
        }
    }
}
