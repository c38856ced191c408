/*
 * Smoke steps for the own weapon model flow, driven through the running UI. ModelOpen registers
 * the synthetic game's test schema, creates a project, finds the AK, opens its own-weapon sheet
 * and then the model sheet, checking each state before running the shared variant pass. It stores
 * the project's mod key in trio for later build and install steps. ModelUnknownExe swaps in an
 * unmatched exe hash, checks that the model entry is disabled and names its reason, then restores
 * the hash and, when given, the exe file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{


    // ══════════════════════════════════════════ own weapon model

    // The mod key the model's trio of files is named after; the build and install step reads it.
    string trio;

    /// <summary>Step 1 of the own-model sheet: the base is the AK from the game, two ways and seven steps.</summary>
        private async Task ModelOpen(string rifle)
    {
        // The schema is registered before the exe check below, so the lookup by the game's exe
        // hash can find it.
        string schema = Path.Combine(a.GameRoot, "zms-forge-schema.json");
        Check(File.Exists(schema), "the synthetic game carries its test schema");
        SchemaSet.RegisterForTests(SchemaSet.FromJson(File.ReadAllText(schema)));
        Check(SchemaSet.ForExe(vm.S.Game.ExeSha256) != null, "the synthetic game's exe is known for the smoke run");
        Check(File.Exists(rifle), "the own test rifle is in testdata\\models");
        await GoEditor();
        await Click("NewMod2");
        await CreateProject("ModelSmoke", "Моя модель");
        string modKey = vm.S.Project.ModKey;
        // Derived from the project Id through PackageSet, not copied from the ModKey read just
        // above.
        trio = PackageSet.ModKeyOf(vm.S.Project.Id);

        await Search("АКМ-74С", "KindAll");
        await SelectResult(r => r.R.Key == "GunAK74_ST", "the AK");
        await ClickMenu(Need<Button>("CardMore"), "CardMenuOwn");
        await Wait(() => Find<FrameworkElement>("WpnModelRow") != null, 3000, "the weapon sheet on the AK");
        vm.Editor.CloseCard();

        // With no model yet, the line must read the "has none" text and the button must offer
        // opening one, with no tip.
        Check(Find<FrameworkElement>("WpnModelRow") != null && OwnSheet!.ModelLine == Loc.Get("wmodel.hasnone"),
              $"step 1 shows the model line: {OwnSheet.ModelLine}");
        Check(OwnSheet.ModelButton == Loc.Get("wmodel.open") && OwnSheet.ModelTip == null,
              "«Своя модель…» is offered");
        await Click("WpnModel");
        // Reading the base can be slow, so this waits up to 15000 ms for Loading to clear before
        // checking for a load error.
        await Wait(() => ModelSheet is { Loading: false }, 15000, "the model sheet reads the base");
        Check(ModelSheet!.Ready && !ModelSheet.HasLoadError, $"the base was read: {ModelSheet.LoadError}");
        Check(Find<FrameworkElement>("ModelExpTag") != null && Find<FrameworkElement>("ModelSteps") != null,
              "the Experimental tag and the seven steps");
        // Exactly two routes, and the first one starts selected.
        Check(ModelSheet!.RouteList.Count == 2 && ModelSheet!.RouteList[0].Selected, "two methods, parts chosen");
        Check(ModelSheet!.BaseLine.Contains("АКМ-74С"), $"the base line: {ModelSheet.BaseLine}");

        await OwnVariants("150-model-step1");
    }

    /// <summary>With an unknown exe, the way into the own model is closed and names the reason.</summary>
    private async Task ModelUnknownExe(string exePath, byte[] exeBytes, string exeSha)
    {
        // 64 characters, the length of a hex SHA-256, that match no registered exe.
        vm.S.Game.ExeSha256 = new string('7', 64);
        await GoEditor();
        vm.Editor.Query = "Модель";
        vm.Editor.RefreshOwnHits();
        await Idle();
        OwnHitVm? hit = vm.Editor.OwnHitList.FirstOrDefault(h => h.IsWeapon);
        Check(hit != null && hit.ModelTip == Loc.Get("wmodel.exe.unknown") && !hit.ModelCmd.CanExecute(null),
              "the model entry is off with the E57 text");
        Check(vm.ModelRefusal(ak) == "wmodel.exe.unknown", "the refusal names the reason");
        vm.S.Game.ExeSha256 = exeSha;
        // A null exeBytes leaves the exe file as it is; only the hash is restored.
        if (exeBytes != null)
            File.WriteAllBytes(exePath, exeBytes);
        // Clearing the query leaves the editor search empty for the steps that follow.
        vm.Editor.Query = "";
        await Idle();
    }
}
