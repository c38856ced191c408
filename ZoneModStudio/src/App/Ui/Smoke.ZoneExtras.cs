using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

/// <summary>The leak smoke test: every sheet page, the design wizard, the map and its tools, linked editing, the whole window, and two complete builds.</summary>
public sealed partial class Smoke
{
    /// <summary>Adds a fog, a dry roof and a psy spot place through the wizard, builds the mod and reads all three back from the pak.</summary>
    private async Task RegisteredExtras(string modKey)
    {
        foreach (string kind in new[] { "fog", "dry", "psyspot" })
        {
            // Finish closes the wizard, so each kind reopens it.
            await WorldOpen("HomeZone", static s => s is ZoneSheetVm);
            var zone = (ZoneSheetVm)World;
            await Type("ZoneNameEn", "Smoke " + kind);
            await WorldPoint(GuidePoint);
            await Type("ZoneSize", "20");
            await Click("WorldNext");
            await ChooseWhere("ZoneType:" + kind, static rb => true);
            if (kind == "fog")
            {
                await Choose("ZoneFogVeryThick");
            }
            if (kind == "psyspot")
            {
                await Choose("ZonePsyMedium");
                await Type("ZonePsySize", "10");
                // Waits up to 3 s for the point editor to settle on the new spot size before
                // moving on.
                await Wait(delegate { return zone.Place != null && zone.Place.Complete; }, 3000, "10 m spot");
            }

            await Click("WorldNext");
            await Click("WorldFinish");
            await Wait(delegate { return vm.Dialog == null; }, 5000, "the " + kind + " place in the mod");
        }

        // Three places are added above, so exactly four means one zone record existed before the
        // loop; a duplicate or dropped add fails this.
        Check(vm.S.Project.RecordsOf("zone").Count == 4, "four places");
        // The mark is taken before Build so that WaitBuilt waits for this build's result, not an
        // earlier one.
        BuildResultMark mark = MarkBuild();
        await Build();
        await WaitBuilt(mark, 30000);
        vm.Dialog = null;
        string cfg = WorldFile(PakMembers(vm.LastBuild.PakPath), "SpawnActorPrototypes/WorldMap_WP/ZMS_" + modKey + "_new.cfg");
        // Very thick fog must read back as FogDensity 0.1, and the dry roof as
        // DisableWeatherVisual.
        Check(cfg.Contains("SpawnType = ESpawnType::FogVolume") && cfg.Contains("FogDensity = 0.1")
            && cfg.Contains("DisableWeatherVisual = true") && cfg.Contains("SpawnType = ESpawnType::PsyAnomaly"),
            "fog, dry roof and psy spot read back");
    }

    /// <summary>The disabled psy area zone type and its guidance.</summary>
    private async Task WorldPsyAreaDisabled()
    {
        await WorldOpen("HomeZone", static s => s is ZoneSheetVm);
        await WorldPoint(GuidePoint);
        await Click("WorldNext");
        RadioButton card = Need<RadioButton>("ZoneType:psyarea");
        Check(!card.IsEnabled, "the psy area card is disabled");
        Check(Find<FrameworkElement>("ZoneType:psyarea") != null
            && ((ZoneSheetVm)World).Types.First(static t => t.Id == "psyarea").Note.Length > 0,
            "it shows zone.psyarea.wait");
        await Click("WorldCancel");
    }
}
