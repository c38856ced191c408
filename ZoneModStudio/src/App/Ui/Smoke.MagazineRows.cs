using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Ui;

/// <summary>
/// The Kora, AKM and M860 magazines, taken apart.
/// The magazine row edits the magazine a gun is loaded with; every other
/// magazine the gun takes is a row of its own. A gun without a preinstalled
/// magazine edits the weapon's own MaxAmmo, which is limited to 255.
/// </summary>
public sealed partial class Smoke
{
    /// <summary>
    /// Runs three weapons in turn, each on the card left by the previous SelectResult, so the order
    /// of Search, SelectResult and Row lookups matters.
    /// </summary>
    private async Task MagazineRows()
    {
        await GoEditor();

        // A weapon loaded with its base magazine (Kora): the magazine row edits
        // that magazine's record, the extended magazine is a row of its own,
        // and the row notes that a full reload is needed.
        await Search("GunKora_HG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
        var mag = Row("weapon.magazine");
        Check(mag.F.Record.Ref == "base:ItemPrototypes:GunKora_MagDefault"
              && mag.F.PathText == "Magazine/MaxAmmo" && mag.F.Vanilla == "7",
            $"Kora: the magazine row edits GunKora_MagDefault Magazine/MaxAmmo 7: {mag.F.Record.Ref} {mag.F.PathText}");
        var ext = Row("weapon.magazine.extra");
        Check(ext.F.Record.Key == "GunKora_MagIncreased" && ext.F.Vanilla == "10",
            "Kora: the extended magazine is its own row (10)");
        // A shadow row for the weapon's own record appears only once that record has a change;
        // none has been made yet.
        Check(ShadowRow("weapon.magazine") == null,
            "no weapon-record row while it has no change");
        Check(mag.HasHonest && mag.Honest == Loc.Get("field.note.reload"),
            $"the magazine row says a full reload is needed and the loaded magazine keeps its rounds: {mag.Honest}");
        Check(vm.Editor.Card.Stats.Any(x => x.Row.F.Def.Id == "weapon.magazine"),
            "the stat strip shows the magazine");
        Check(Row("weapon.rpm").HasHonest,
            "the semi-automatic Kora says a rate change is barely noticeable");
        var section = vm.Editor.Card.Sections.First(x => x.Cr.Role.StartsWith("magazine", StringComparison.Ordinal));
        Check(section.Header.Contains("Kora"), $"the extended magazine section is named after the item: {section.Header}");
        // Scroll to the notes and wait for idle so the screenshot captures the settled layout.
        vm.Editor.RequestScroll(vm.Editor.Card.Sections.First(x => x.HasNote));
        await Idle();
        await Matrix("60-card-kora-magazine");

        // A magazine shared by several guns names the other weapons that use
        // it, and each of the gun's other magazines is a row of its own.
        await Search("GunAK74_ST", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "AKM-74S");
        mag = Row("weapon.magazine");
        Check(mag.F.Record.Key == "GunAK74_MagDefault" && mag.F.Vanilla == "30",
            "AKM-74S: GunAK74_MagDefault 30");
        section = vm.Editor.Card.Sections.First(x => x.Cr.Role.StartsWith("magazine", StringComparison.Ordinal));
        // A lower bound rather than an exact count: at least five other weapons share
        // GunAK74_MagDefault, one of them GunAK74_Phantom_ST.
        Check(section.HasAlso && section.Also.Count >= 5
              && section.Also.Any(x => x.Key == "GunAK74_Phantom_ST"),
            $"the shared magazine names the other weapons: {section.AlsoText}");
        // At least two extra-magazine rows, since every magazine besides the loaded one gets its
        // own row.
        Check(vm.Editor.Card.AllRows().Count(r => r.F.Def != null && r.F.Def.Id == "weapon.magazine.extra") >= 2,
            "AKM-74S lists its other magazines");
        vm.Editor.RequestScroll(section);
        await Idle();
        await ShotLight("60b-card-akm-magazine");

        // A gun without a preinstalled magazine edits the weapon's MaxAmmo,
        // which refuses values above 255; its large magazine is still a row.
        await Search("GunM860_SG", "KindWeapon");
        await SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunM860_SG", "M860");
        mag = Row("weapon.magazine");
        // The M860 has no magazine record to edit, so the row itself targets the weapon record and
        // is not a shadow of another row.
        Check(mag.F.Record.Ref == "base:WeaponData/WeaponGeneralSetupPrototypes:GunM860_SG"
              && mag.F.Vanilla == "6" && !mag.IsShadow,
            "M860 without a preinstalled magazine edits the weapon MaxAmmo 6");
        Check(mag.HasHonest && mag.Honest.Contains("255"),
            $"the weapon-record note names the 255 limit: {mag.Honest}");
        ext = Row("weapon.magazine.extra");
        Check(ext.F.Record.Key == "GunM860_MagLarge" && ext.F.Vanilla == "10",
            "M860 lists its large magazine (10) as a separate row");
        await Type("FieldInput", "300", t => t.Name.EndsWith(":0"));
        await Click("FieldApply", b => b.Name.Contains("0"));
        await AfterApply("InheritOnly");
        // 300 is above the byte range of 0 to 255, so the row shows an error and holds no pending
        // edit.
        Check(mag.HasError && mag.Edit == null, $"300 is refused for a weapon record (byte limit): {mag.Error}");
        // Reverted so the refused input is gone before the screenshot is taken.
        mag.RevertCmd.Execute(null);
        await Idle();

        vm.Editor.RequestScroll(vm.Editor.Card.Sections.First(x => x.HasNote));
        await Idle();
        await ShotLight("60c-card-m860-magazine");
    }
}
