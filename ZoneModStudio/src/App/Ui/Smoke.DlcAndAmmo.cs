/*
 * Drives the studio UI through two end-to-end checks. Each one opens a game item as a donor, walks
 * the own-item sheet, builds the mod and reads the built pak back. WeaponDlc1 forks a DLC1 weapon
 * with new player damage and expects the fork in the DLC1 data folder. AmmoOwnKind makes an own
 * 5.45 round of a free kind, fits it to own and game weapons, and fills the shared fields for
 * later steps.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Vm;
using System.Windows.Controls;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    /// <summary>In-app checks of the game DLCs and the free ammo kinds.</summary>
    public sealed partial class Smoke
    {
        // The own ammo and weapon made here; the stash, upgrade and model steps read them.
        OwnRecord ammo, ak;

        async Task WeaponDlc1()
        {
            var smoke = this;
            await smoke.WpnOpen("АКМ-9Б", "GunAK9_ST", "dlc1");
            // The donor view must already show the DLC marker and the dlc1 note before any step is
            // taken.
            smoke.Check(smoke.Find<FrameworkElement>("OwnDonorDlc") != null
                && smoke.OwnSheet.NoteList.Any(n => n.TextKey == "own.needs.dlc1"),
                "the DLC1 tag and note");
            await smoke.OwnVariants("110c-wpn-dlc1");
            await smoke.OwnNext();
            await smoke.OwnNames("АКМ-9Б «Ніч»", "AKM-9B Night");
            await smoke.OwnNext();
            await smoke.OwnSet("playerDmg", "weapon.damage", "40");
            // Two advances with no change between them leave the step after damage as it stands.
            await smoke.OwnNext();
            await smoke.OwnNext();
            await smoke.OwnFinish(6);
            // The mark is taken before Build so that WaitBuilt, with 30000 as its limit, waits for
            // a result newer than the mark rather than accepting an earlier build.
            BuildResultMark mark = smoke.MarkBuild();
            await smoke.Build();
            await smoke.WaitBuilt(mark, 30000);
            // Closing the dialog first returns the UI to the project before the pak is read.
            smoke.vm.Dialog = null;

            Dictionary<string, byte[]> m = smoke.PakMembers(smoke.vm.LastBuild.PakPath);
            // Only a ZMS_ file inside the DLC1 character weapon settings folder passes this
            // ordinal prefix test; the same fork under the base GameData folder would fail it.
            smoke.Check(m.Keys.Any(k => k.StartsWith(
                "Stalker2/Content/GameLite/DLCGameData/DLC1/WeaponData/CharacterWeaponSettingsPrototypes/ZMS_",
                StringComparison.Ordinal)), "the DLC1 damage fork in its folder");
            smoke.Check(smoke.vm.S.Project.NeedsPacks.Contains("DLC1"), "the mod needs DLC1");
        }

        /// <summary>
        /// Needs an own 5.45 weapon named АК «Мисливець» already in the project, because the
        /// fits-own check and the record lookup below both rely on it.
        /// </summary>
        async Task AmmoOwnKind()
        {
            var smoke = this;
            await smoke.WpnOpen("5,45×39 мм ПС", "A545D", "base");
            smoke.Check(smoke.OwnSheet.IsAmmo && smoke.OwnSheet.Title == Loc.Get("ammo.title")
                && smoke.OwnSheet.Step3Label == Loc.Get("ammo.step.kind"), "the ammo sheet with four steps");
            await smoke.OwnNext();
            await smoke.OwnNames("5,45×39 «Мисливські»", "5.45x39 Hunter");
            await smoke.OwnNext();
            // SequenceEqual also checks order, so the list must be exactly Supersonic then
            // Incendiary; taken kinds such as AP appear only in the line checked next.
            smoke.Check(smoke.OwnSheet.IsKindStep
                && smoke.OwnSheet.KindList.Select(k => k.Key).SequenceEqual(new[] { "Supersonic", "Incendiary" }),
                "the free kinds of 5.45: " + string.Join(",", smoke.OwnSheet.KindList.Select(k => k.Key).ToArray()));
            smoke.Check(smoke.OwnSheet.KindTakenLine != null
                && smoke.OwnSheet.KindTakenLine.Contains(Loc.Get("ammo.t.ap")),
                "the taken kinds are named: " + smoke.OwnSheet.KindTakenLine);
            await smoke.Choose("AmmoKind:Supersonic");
            await smoke.OwnSet("item", "ammo.damage", "1,25");
            smoke.Check(smoke.OwnSheet.HasOwnWeapons && smoke.OwnSheet.FitsOwn
                && smoke.OwnSheet.FitsOwnLine.Contains("Мисливець"), "own weapons of the caliber: " + smoke.OwnSheet.FitsOwnLine);
            await smoke.Toggle("AmmoFitsVanilla", true);
            // The count comes from the game index for A545, and the line must show that same
            // number in brackets. With fewer than two game weapons, the check fails.
            int game = WeaponCatalog.Of(smoke.vm.S.Index).WeaponsFor(smoke.vm.S.Index, "A545").Count;
            smoke.Check(smoke.OwnSheet.FitsVanilla && game >= 2
                && smoke.OwnSheet.FitsVanillaLine.Contains("(" + game + ")"),
                "every game 5.45 weapon, counted as weapons: " + smoke.OwnSheet.FitsVanillaLine);
            smoke.Check(smoke.OwnSheet.AmmoCaliberLine.StartsWith(Loc.Get("wpn.cal"), StringComparison.Ordinal)
                && smoke.Find<FrameworkElement>("AmmoWhy") != null,
                "the caliber line is labelled and the kind is explained under the kinds");
            smoke.Check(smoke.OwnSheet.Groups.SelectMany(g => g.Rows).Any(r => r.Def.Id == "item.cost"
                && r.Label == Loc.Get("own.f.ammo.cost")), "the price is per round");
            await smoke.OwnVariants("112-ammo-step3");
            await smoke.OwnNext();
            smoke.Check(smoke.OwnSheet.IsWhereStep, "the ammo «Де взяти» step");
            await smoke.OwnVariants("112d-ammo-step4");
            await smoke.OwnFinish(7);
            // Records are found by display name, so these strings must match the names set earlier
            // exactly.
            ammo = smoke.WpnRecord("5,45×39 «Мисливські»");
            ak = smoke.WpnRecord("АК «Мисливець»");
            smoke.Check(ammo != null && WeaponSpec.AmmoType(ammo) == "Supersonic" && WeaponSpec.AmmoElem(ammo) != null,
                "the ammo record with its element");
            // The own AK names the ammo as own: plus the ammo record Id, not as a game kind.
            smoke.Check(WeaponSpec.AmmoTypes(ak) != null && WeaponSpec.AmmoTypes(ak).Contains("own:" + ammo.Id),
                "the own AK takes the own kind");
            BuildResultMark mark = smoke.MarkBuild();
            await smoke.Build();
            await smoke.WaitBuilt(mark, 30000);
            smoke.vm.Dialog = null;

            Dictionary<string, byte[]> got = smoke.PakMembers(smoke.vm.LastBuild.PakPath);
            // The _add file patches game weapon setups in place, so the expected text is the
            // GunAK74_ST bpatch block setting the ammo element to Supersonic, with three-space
            // indents and \n line ends.
            string add = WorldFile(got, "GameData/WeaponData/WeaponGeneralSetupPrototypes/ZMS_"
                + modKey + "_add.cfg");
            smoke.Check(add != null && add.Contains("GunAK74_ST : struct.begin {bpatch}\n"
                + "   AmmoTypeProjectiles : struct.begin {bpatch}\n      " + WeaponSpec.AmmoElem(ammo)
                + " : struct.begin\n         AmmoType = EAmmoType::Supersonic\n"), "the game AK setups get a named kind");
            string forked = WorldFile(got, "WeaponGeneralSetupPrototypes/ZMS_" + modKey + "_new.cfg");
            smoke.Check(forked != null && forked.Contains("AmmoType = EAmmoType::Supersonic"), "the own AK's fork lists the own kind");
        }
    }
}
