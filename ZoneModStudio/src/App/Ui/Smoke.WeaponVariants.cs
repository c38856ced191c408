/*
 * Runs three weapon-variant scenarios through the studio UI. Each one opens a base gun, names the
 * copy and moves to the gear page. It then checks the sheet and the on-screen controls before
 * stepping through variants and finishing. The step class shares only the runner in smoke and the
 * modKey value, and only ViperScopeRail reads modKey.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class WeaponRun
        {
            // The runner and the values of the flow that this step class reads.
            internal Smoke smoke;
            /// <summary>
            /// Forms the built config's name,
            /// WeaponGeneralSetupPrototypes/ZMS_&lt;modKey&gt;_new.cfg, so it must be set before
            /// ViperScopeRail runs.
            /// </summary>
            internal string modKey;

            internal async Task ViperScopeRail()
            {
                await smoke.WpnOpen("Viper", "GunViper_PP", "base"); await smoke.OwnNext();
                await smoke.OwnNames("Viper «Голо»", "Viper Holo");
                await smoke.WpnToGear();
                // Takes the first Scope choice whose key starts with EN_GoloScope_1@, compared
                // ordinally; First throws if the slot or such a choice is missing, ending the step
                // there.
                ZoneModStudio.App.Vm.WorldChoiceVm golo = smoke.OwnSheet.SlotList.First(s => s.Slot == "Scope").Choices.First(x => x.Key.StartsWith("EN_GoloScope_1@", StringComparison.Ordinal));
                // The label must carry both the rail text and the gated text from Loc, so a change
                // to either localized string breaks this check.
                smoke.Check(golo.Label.Contains(Loc.Get("wpn.part.rail")) && golo.Label.Contains(Loc.Get("wpn.part.gated")), "the golo scope says it brings its rail and is unlocked by an upgrade: " + golo.Label);
                await smoke.Choose("WpnSlotScope:" + golo.Key);
                await smoke.OwnVariants("111f-wpn-viper-rail");
                await smoke.OwnNext(); await smoke.OwnFinish(3);
                // The mark is taken before Build starts and then passed to WaitBuilt with a 30000
                // ms limit.
                BuildResultMark mark = smoke.MarkBuild();
                await smoke.Build();
                await smoke.WaitBuilt(mark, 30000);
                smoke.vm.Dialog = null;
                string viper = Smoke.WorldFile(smoke.PakMembers(smoke.vm.LastBuild.PakPath), "WeaponGeneralSetupPrototypes/ZMS_" + modKey + "_new.cfg");
                // Both attach SIDs must appear in the same built config, showing the rail was
                // added along with the chosen scope.
                smoke.Check(viper.Contains("AttachSID = EN_GoloScope_1") && viper.Contains("AttachSID = TopRailViper"), "the rail is built in with the scope");
            }

            internal async Task OtherCaliber()
            {
                await smoke.WpnOpen("ПТМ", "GunPTM_HG", "base"); await smoke.OwnNext(); await smoke.OwnNames("ПТМ «Дев'ятка»", "PTM Nine"); await smoke.WpnToGear();
                await smoke.Click("WpnCaliberOther");
                // Waits up to 3000 ms for a dialog and the A919 entry together, since Choose needs
                // that entry to exist.
                await smoke.Wait(() => smoke.vm.Dialog != null && smoke.Find<FrameworkElement>("WpnCal:A919") != null, 3000, "the caliber list opens");
                await smoke.Choose("WpnCal:A919");
                smoke.Check(WeaponSpec.Caliber(smoke.OwnSheet.Draft.Rec) == "A919" && smoke.OwnSheet.CaliberOther, "9×19 picked");
                smoke.Check(smoke.OwnSheet.CaliberNoteList.Any(n => n.TextKey == "wpn.cal.look") && smoke.OwnSheet.CaliberNoteList.Any(n => n.TextKey == "wpn.upg.caliber"),
                    "the cautions show right under the caliber list");
                System.Windows.FrameworkElement list = smoke.Need<System.Windows.FrameworkElement>("WpnCaliber");
                System.Windows.FrameworkElement note = smoke.Need<System.Windows.FrameworkElement>("WpnCaliberNotes");
                // The notes block's top, measured in the list's coordinates, must lie within 12
                // pixels of the list's height; a list 200 high with notes starting at 206 passes,
                // while one at 240 fails.
                smoke.Check(Math.Abs(note.TranslatePoint(new System.Windows.Point(0, 0), list).Y - list.ActualHeight) < 12, "no other block between the caliber list and its cautions");
                smoke.Check(smoke.OwnSheet.AmmoList.Count == 2 && smoke.OwnSheet.AmmoList.All(a => a.Checked), "the 9×19 kinds are listed and taken");
                smoke.Check(smoke.OwnSheet.CaliberList.Any(x => x.Key == "A762" && x.Label.Contains(Loc.Get("wpn.cal.nogun")) && x.Label.Contains(Loc.Get("wpn.cal.nosell"))),
                    "7.62×39 says it has no game weapon and nobody sells the rounds");

                // Scrolls the notes into view and lets the UI go idle before OwnVariants runs.
                note.BringIntoView();
                await smoke.Idle();
                await smoke.OwnVariants("111b-wpn-caliber");
                await smoke.OwnNext(); await smoke.OwnFinish(4);
            }

            internal async Task ShotgunNoMag()
            {
                await smoke.WpnOpen("M860", "GunM860_SG", "base");
                await smoke.OwnNext(); await smoke.OwnNames("M860 «Вісімка»", "M860 Eight"); await smoke.WpnToGear();
                // All three must hold: the sheet flags no magazine, no WpnMag element exists, and
                // the gear notes include the reason.
                smoke.Check(smoke.OwnSheet.NoMag && smoke.Find<System.Windows.FrameworkElement>("WpnMag") == null && smoke.OwnSheet.GearNoteList.Any(n => n.TextKey == "wpn.mag.none"),
                    "no magazine choice, the note says why");
                await smoke.WpnType("weapon.maxammo", "8");
                await smoke.OwnVariants("111e-wpn-m860");
                await smoke.OwnNext(); await smoke.OwnFinish(5);
                // Reads MaxAmmo under setup from the record found by its display name; it must
                // equal the "8" typed earlier.
                smoke.Check(smoke.WpnRecord("M860 «Вісімка»").Field("setup", new string[] { "MaxAmmo" }).Value == "8", "8 shells through the setup");
            }
        }
    }
}
