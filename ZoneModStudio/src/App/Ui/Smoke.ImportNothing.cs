using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using Button = System.Windows.Controls.Button;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// The File -> Import... report for a mod that holds nothing to take over:
/// the sheet opens on Not imported with a single Close button, a settings
/// patch is listed as a settings patch, and closing leaves no dialog behind.
/// </summary>
public sealed partial class Smoke {
    private async Task Scenario_ImportReport() {
        // One item prototype file plus one settings patch.
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        files["Stalker2/Content/GameLite/GameData/ItemPrototypes/Whole.cfg"] = Encoding.UTF8.GetBytes(
            "FakeMedkit : struct.begin\n   SID = FakeMedkit\n   Weight = 0.5\nstruct.end\nBrandNew : struct.begin {refkey=FakeMedkit}\n   SID = BrandNew\nstruct.end\n");
        files["Stalker2/Content/GameLite/GameData/CoreVariables.cfg_patch_x"] =
            Encoding.UTF8.GetBytes("DefaultConfig : struct.begin {bpatch}\n   RealToGameTimeCoef = 6\nstruct.end\n");

        string tmp = Path.Combine(W2Tmp, "Whole_P.pak");
        File.WriteAllBytes(tmp, PakWriterV8.Build(files, "../../../"));
        vm.OpenModFile(tmp);

        await PastSummary("import report with nothing to take over");
        // The cast throws if the open dialog is not an import report, so a wrong dialog fails here
        // rather than in the checks below.
        var report = (ImportReportVm)vm.Dialog!;
        // A null from Find for ImportCreate means the button is absent, not merely disabled.
        Check(report.NothingToCreate && report.TabOut && !report.ShowIn
             && Find<Button>("ImportClose") != null && Find<Button>("ImportCreate") == null,
            "the sheet opens on Not imported with one Close button");
        // A settings patch is listed as such, never as a broken file.
        Check(report.R.Foreign.Any(x => x.Kind == "singleton-patch"), "a .cfg_patch file is a settings patch, not a broken file");
        await Shot("56e-import-nothing-uk-dark");
        await Fit("56e-import-nothing-uk-dark-960x560", 1.0, 960, 560);
        await Click("ImportClose");
        // Click is awaited first, so this reads the dialog state after the close.
        Check(vm.Dialog == null, "close leaves nothing behind");
    }
}
