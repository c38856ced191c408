using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    // The kind list of 5.56 holds only incendiary, and it is marked as untested.
    internal async Task AmmoKindTaken()
    {
        await WpnOpen("5,56", "A556D", "base");
        await OwnNext();                                // Lineage
        await OwnNames("5,56 «Вогонь»", "5.56 Fire");
        await OwnNext();                                // Ammo kind
        Check(OwnSheet.KindList.Select(k => k.Key).SequenceEqual(new[] { "Incendiary" })
            && OwnSheet.KindUntested && Find<FrameworkElement>("AmmoUntested") != null,
            "5.56 offers only incendiary, not checked in game yet");
        await OwnVariants("112b-ammo-kind-taken");
        await Click("OwnCancel");

        // A foreign mod adds a supersonic 5.45 round: the build stops at E52,
        // and the action list offers «Відкрити набої». The pak is written straight
        // into the mods folder and removed afterwards.
        const string foreign = "OtherAmmo_P.pak";
        // Entries are keyed by in-pak path and enumerate in ordinal key order.
        var patch = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["Stalker2/Content/GameLite/GameData/ItemPrototypes/Ammo.cfg"] = System.Text.Encoding.UTF8.GetBytes("OtherHunt545 : struct.begin "
                + "{refurl=../ItemPrototypes.cfg;refkey=A545D}\n"
                + "   SID = OtherHunt545\n   AmmoType = EAmmoType::Supersonic\nstruct.end\n"),
        };
        var pak = Path.Combine(ModsDir, foreign);
        // Written before the try, so the finally only deletes a pak that was actually created.
        File.WriteAllBytes(pak, ZoneModStudio.Core.Archive.PakWriterV8.Build(patch, "../../../"));
        try
        {
            await GoEditor();
            await Build();
            // The build gets 15 s here, longer than the 3 s dialog waits.
            await Wait(() => vm.Dialog is ErrorVm e && e.CodeText.Contains("E52"), 15000,
                "a planted foreign pak with 5.45 supersonic stops the build (E52)");
            var err = (ErrorVm)vm.Dialog!;
            Check(err.Why.Contains("Мисливські") && err.Why.Contains("OtherAmmo")
                && err.Why.Contains(Loc.Get("ammo.t.supersonic")) && err.Why.Contains(Quotes.Q(Loc.Get("ammo.t.incendiary"), "uk")),
                "E52 names the own ammo, the mod and the free kind: " + err.Why);
            Check(err.Actions.Any(x => x.Id == "ErrOpenAmmo"), "and offers «Відкрити набої»");
            await OwnVariants("112c-ammo-e52");

            await Click("ErrOpenAmmo");
            await Wait(() => vm.Dialog is OwnSheetVm v && v.IsKindStep, 3000, "the ammo opens at its kind step");
            await Click("OwnCancel");
            // Clears any dialog left after cancelling, so later steps start with none open.
            vm.Dialog = null;
        }
        finally
        {
            // Runs even when a check or wait fails, so the planted pak cannot affect the build in
            // later tests.
            File.Delete(pak);
        }
    }

    // Built inside the weapon sheet: the nested ammo sheet knows the draft weapon
    // takes it, a free kind, the ammo in the mod, back on the weapon at step 04, the new
    // «… (ваші)» row listed and ticked, a toast says the ammo stays, and the weapon is
    // not saved.
    internal async Task WeaponOwnAmmoFromGear()
    {
        OwnCheckVm? row = null;
        // Counted before the weapon sheet opens, so the +1 check below proves only the ammo was
        // added and the draft weapon was not.
        var recBefore = vm.S.Project.RecordCount;
        await WpnOpen("ПТМ", "GunPTM_HG", "base");
        await OwnNext();
        await OwnNames("ПТМ «Свої»", "PTM Own");
        await WpnToGear();                              // Ammunition
        await Click("WpnMakeAmmo");
        await Wait(() => OwnSheet.IsAmmo && OwnSheet.IsStep1, 3000, "the nested ammo sheet");
        Check(OwnSheet.HasOwnWeapons && OwnSheet.FitsOwn
            && OwnSheet.FitsOwnLine == Loc.F("ammo.fits.draft", "ПТМ „Свої“"),
            "the draft weapon will take the ammo: " + OwnSheet.FitsOwnLine);
        await OwnNext();                                // Lineage
        await OwnNames("9×18 «Свої»", "9x18 Own");
        await OwnNext();                                // Ammo kind
        Check(OwnSheet.IsKindStep && OwnSheet.KindList.Count > 0, "a free 9×18 kind");
        await OwnNext();                                // Summary
        await Click("OwnFinish");
        await Wait(() => OwnSheet.IsWeapon && OwnSheet.IsGearStep, 5000, "back on the weapon at step 04");
        var made = WpnRecord("9×18 «Свої»");
        Check(made != null && vm.S.Project.RecordCount == recBefore + 1, "the ammo is in the mod");
        // Matched by the own scope and the new record's string key, not by display text.
        row = OwnSheet.AmmoList.FirstOrDefault(a => a.AutoId == "WpnAmmo:own:" + made.Id);
        Check(row != null && row.Checked, "the new «… (ваші)» row is listed and ticked");
        // The ammo list is scrolled into view and the UI left to go idle before OwnVariants runs.
        Find<FrameworkElement>("WpnAmmo")!.BringIntoView();
        await Idle();
        await OwnVariants("111g-wpn-own-ammo-return");
        // Emptied just before cancelling, so the toast check below only sees toasts raised by
        // closing the sheet.
        vm.ClearToasts();
        await Click("OwnCancel");
        await Wait(() => vm.Dialog == null, 3000, "the weapon sheet closed");
        Check(vm.Toasts.Any(t => t.TextKey == "ammo.left"), "a toast says the ammo stays in the mod");
        Check(WpnRecord("ПТМ «Свої»") == null && WpnRecord("9×18 «Свої»") != null, "the weapon is not saved, the ammo is");
    }
}
