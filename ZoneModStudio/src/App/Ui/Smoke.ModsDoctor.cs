/*
 * Plants known problem files in the fake game's mods folder, opens the mods doctor sheet through
 * its menu, and checks the sheet's groups, tones, advice, layout shots and copied report. Every
 * file in the folder is hashed before the sheet opens and compared after it closes, so the doctor
 * must leave the disk untouched. The planted names go into the caller's list and are deleted at
 * the end. The sheet is then reopened on the folder without them to check the clean state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Game;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // A doctor card about a file in the mods folder, which the sheet names once above the cards.
        static bool NeedsTheFolder(DoctorRowVm r) => r.F.Folder != null;

        /// <summary>
        /// The method empties made only after deleting every name in it, so the list names just the
        /// planted files still on disk.
        /// </summary>
        private async Task R3ModsDoctor(List<string> made)
        {
            Func<string, string> M = rel => Path.Combine(ModsDir, rel);
            // This guard comes before any write, so files are planted only under an install root
            // that holds the marker file and passes GameLog.SmokeGameAllowed.
            Check(vm.S.InstallRoot != null
                  && File.Exists(Path.Combine(vm.S.InstallRoot!, "ZMS_FAKE_GAME.txt"))
                  && GameLog.SmokeGameAllowed(vm.S.InstallRoot),
                "the doctor step writes only into a synthetic fake game");
            // Each problem the doctor names, in the folder where it is a problem.
            File.WriteAllBytes(M("Lost_P.utoc"), new byte[] { 1 });
            // A utoc and ucas pair with no pak of the same name, for the orphan row checked below.
            File.WriteAllBytes(M("Lost_P.ucas"), new byte[] { 2 });
            // A zip-named file left in the mods folder, for the archive row.
            File.WriteAllBytes(M("Downloaded_mod.zip"), new byte[] { 0x50, 0x4B, 0x03, 0x04 });
            // A byte-identical copy of a pak already in the folder, for the duplicate row.
            File.Copy(M("SomeoneElse_P.pak"), M("SomeoneElse_copy_P.pak"));
            // A disabled pack, which is expected among the good rows.
            File.WriteAllBytes(M("OldTweak_P.pak.disabled"), new byte[] { 7 });
            var cfg = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            cfg["Stalker2/Content/GameLite/GameData/ItemPrototypes/Tw.cfg"] =
                System.Text.Encoding.UTF8.GetBytes("FakeRifle : struct.begin {bpatch}\n   Cost = 12000.0\nstruct.end\n");
            // A real pak built from one cfg entry keyed by its path in the game data.
            File.WriteAllBytes(M("Tweaks.pak"), PakWriterV8.Build(cfg, "../../../"));
            made.AddRange(new[] { "Lost_P.utoc", "Lost_P.ucas", "Downloaded_mod.zip",
                                  "SomeoneElse_copy_P.pak", "OldTweak_P.pak.disabled", "Tweaks.pak" });
            // Everything on disk now: the doctor must not touch any of it.
            var before = new Dictionary<string, string>();
            // The snapshot is taken after planting, so the planted files are covered by the
            // untouched check too.
            foreach (var f in Directory.GetFiles(ModsDir))
                before[f] = Sha(f);

            await GoMods();
            await MenuShot(Need<Button>("ModsMore"), "96c-mods-menu-uk-dark");
            await ClickMenu(Need<Button>("ModsMore"), "ModsDoctor");
            // The sheet counts as ready only once it is the current dialog and the view model is
            // no longer busy.
            await Wait(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy, 10000, "the doctor sheet");
            var D = (ModsDoctorVm)vm.Dialog!;
            // The ones worth fixing come first, and no row is signed as an error.
            Check(D.Rows.Any(x => x.F.Kind == "orphan")
                  && D.Rows.Any(x => x.F.Kind == "archive") && D.Rows.Any(x => x.F.Kind == "duplicate"),
                "orphan, archive and duplicate: " + string.Join(", ", D.Rows.Select(x => x.F.Kind).ToArray()));
            // Rows[0] is safe here because the previous check already required at least three
            // rows.
            Check(D.Rows[0].F.Group == "fix" && D.Rows.All(x => x.Tone == "caution" || x.Tone == "info" || x.Tone == "good"),
                  "the ones worth fixing first, and nothing is called an error");

            // A pack with nothing to fix is in the doctor's sheet too: "nothing to fix" is an answer.
            Check(D.HasFix && D.HasInfo && D.HasGood
                  && D.InfoRows.Any(x => x.F.Kind == "nop")
                  && D.GoodRows.Any(x => x.F.Kind == "disabled"),
                  "three groups: " + D.R.Summary());
            Check(Find<FrameworkElement>("DoctorFixGroup") != null && Find<FrameworkElement>("DoctorInfoGroup") != null
                  && Find<FrameworkElement>("DoctorGoodGroup") != null,
                "the three groups are on screen");
            Check(D.Rows.First(x => x.F.Kind == "archive").Fix.Contains("Розпакуйте"), "it says what to do");
            // Cards whose finding carries a folder must not repeat it, since DoctorModsFolder
            // shows it once.
            Check(Find<FrameworkElement>("DoctorModsFolder") != null
                  && D.Rows.Where(NeedsTheFolder).All(x => x.Folder == null),
                "the mods folder is named once, not on every card");
            await FullSet("96-mods-doctor", true);
            await HcShot("96-mods-doctor");
            await Fit("96-mods-doctor-uk-dark-960x560", 1.0, 960, 560);
            await Fit("96-mods-doctor-uk-dark-150pct", 1.5, 1280, 720);
            await SmallCheck("the doctor sheet");
            // The copied report holds no absolute path, and names the folder relative to the game.
            await Click("DoctorCopy");
            // The report must not contain the data root, the mods folder or the install root.
            Check(Clip.Fake != null && Clip.Fake.Contains(Loc.Get("doctor.title"))
                  && !Clip.Fake.Contains(vm.S.Roots.DataRoot) && !Clip.Fake.Contains(ModsDir)
                  && !Clip.Fake.Contains(vm.S.InstallRoot!),
                "the copied report has no absolute path");
            // The fix group header must carry the same count as FixRows, and the folder must
            // appear as a backslash path below the game root.
            Check(Clip.Fake!.Contains(Loc.F("doctor.group.fix", Fmt.Count(D.FixRows.Count)))
                  && Clip.Fake.Contains("Stalker2\\Content\\Paks\\~mods"),
                "groups and the folder relative to the game");
            await Click("DoctorClose");
            // Each file in the snapshot must still exist with its earlier hash.
            foreach (var p in before)
                Check(File.Exists(p.Key) && Sha(p.Key) == p.Value, "the doctor touched nothing: " + Path.GetFileName(p.Key));
            foreach (var rel in made)
                File.Delete(M(rel));
            made.Clear();

            // An empty folder says so, too, and there is nothing to ask of it.
            await ClickMenu(Need<Button>("ModsMore"), "ModsDoctor");
            await Wait(() => vm.Dialog is ModsDoctorVm && !vm.IsBusy, 10000, "the doctor sheet again");
            // With the planted files gone, the remaining files must give no rows and the sheet
            // must show its DoctorOk element.
            Check(((ModsDoctorVm)vm.Dialog!).NoRows && Find<FrameworkElement>("DoctorOk") != null, "a clean folder");
            await Shot("96b-mods-doctor-ok-uk-dark", false);
            await EnShotRaw("96b-mods-doctor-ok");
            await ShotLightOnly("96b-mods-doctor-ok");

            await Click("DoctorClose");
        }
    }
}
