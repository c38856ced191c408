/*
 * Runs one smoke test of how Studio reads the game's conflict report. It writes a report CSV and
 * an overview text to the given paths and backdates both. It opens the Mods view and checks the
 * rows, tones, verdict wording, conflict notes, clipboard copy and screenshots. A later session
 * then makes the report old, and a corrupted CSV has to show as unreadable before the good bytes
 * are put back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZoneModStudio.App.Ui;

partial class Smoke
{
    private async Task GameReport(string csv, string overview)
    {
        // Deletes Stalker2.log so no game log from an earlier run stays in the folder, because the
        // check on the Gone row depends on there being no newer game log.
        Directory.CreateDirectory(vm.S.GameLogDir);
        var path = Path.Combine(vm.S.GameLogDir, "Stalker2.log");
        if (File.Exists(path)) File.Delete(path);
        // The header is followed by two modified files, each with two names inside one quoted cell
        // split by a newline: R3Mod against SomeoneElse for ItemPrototypes and Gone against
        // SomeoneElse for TradePrototypes. UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(csv,
            "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n" +
                "\"../../../Stalker2/Content/GameLite/GameData/ItemPrototypes.cfg\",\"SomeoneElse_P.pak\",\"R3Mod_P.pak\nSomeoneElse_P.pak\"\n" +
                "\"../../../Stalker2/Content/GameLite/GameData/TradePrototypes.cfg\",\"SomeoneElse_P.pak\",\"Gone_P.pak\nSomeoneElse_P.pak\"\n", new UTF8Encoding(false));
        File.WriteAllText(overview,
            "There are 3 conflicting mods:\n1.\tGone_P.pak\n2.\tR3Mod_P.pak\n3.\tSomeoneElse_P.pak\n", new UTF8Encoding(false));
        // twenty minutes behind, so that what was read is read
        var then = DateTime.UtcNow.AddMinutes(-20);
        // The same then value builds the expected winner text below, dates the later session ten
        // minutes after the report, and is compared again to show the CSV's write time was never
        // touched.
        File.SetLastWriteTimeUtc(csv, then);
        File.SetLastWriteTimeUtc(overview, then);

        // These hashes, taken before Studio opens the files, are compared after the old-report
        // screenshots to show both files were only read.
        var fingerprint = Sha(csv);
        var overviewBefore = Sha(overview);
        await GoMods();
        await Wait(() => vm.Mods.HasGameReport, 10_000, "the game report block");
        Check(vm.Mods.GameRows.Count == 2, $"two modified files: {vm.Mods.GameRows.Count}");
        // The checks that follow take the first row to be the ItemPrototypes file and the second
        // to be TradePrototypes, the same order as in the CSV.
        var items = vm.Mods.GameRows[0];
        Check(items.Title.StartsWith(Loc.Get("gconf.file.ItemPrototypes"), StringComparison.Ordinal) && items.Tone == "caution",
            $"items with a winner: {items.Title} · {items.Tone}");
        Check(
            items.Verdict.Contains("Фейкова аптечка")
                && items.Verdict.Contains("«R3 test» 0,5")
                && items.Verdict.Contains("SomeoneElse 9")
                && !items.Verdict.Contains("R3Mod")
                && !items.Verdict.Contains("0.5"),
            $"the shared field with both numbers, the mod by its title and the numbers as the app writes them: {items.Verdict}");
        Check(
            items.Verdict.Contains("найімовірніше")
                && items.Verdict.Contains("не перевірено")
                && !items.Verdict.Contains("бо гра застосувала"),
            $"the verdict says «most likely», not «wins because»: {items.Verdict}");
        // who was applied last is on the card's own line, and the verdict does not say it a second time
        Check(
            !items.Verdict.Contains("застосувала") && items.Last == Loc.F("gconf.last", "SomeoneElse"),
            $"who was applied last is said once, on its own line: {items.Last} / {items.Verdict}");
        // Studio's own conflict note names the other mod and the item as the report does,
        // never the file the item sits in
        Check(
            vm.Mods.ConflictList.Count > 0
                && vm.Mods.ConflictList.All(c => !c.Contains("_P.pak") && !c.Contains("GameData/"))
                && vm.Mods.ConflictList.Any(c => c.Contains("«Фейкова аптечка»")),
            $"Studio's conflict note names the other mod and the item as the report does: {string.Join(" | ", vm.Mods.ConflictList)}");
        // your mod is named by its title
        Check(items.Mods.Contains("R3 test"), $"your mod by its title: {items.Mods}");
        // Gone_P.pak is not a mod Studio knows, so this row expects only the not-found verdict.
        Check(vm.Mods.GameRows[1].Verdict == Loc.F("gconf.v.notfound", "Gone"),
            $"a mod Studio cannot find, without a newer game log, is only «not found», never «the report is older»: {vm.Mods.GameRows[1].Verdict}");
        Check(!vm.Mods.GameReportOld && vm.Mods.GameReportWhen != null, "the report is current");
        // The expected note uses the backdated time in local form, formatted with Fmt.When as the
        // app shows it.
        var wins = Loc.F("conflict.gamewins", "SomeoneElse", Fmt.When(then.ToLocalTime()));
        Check(vm.Mods.ConflictList.Any(c => c.Contains(wins)),
            $"Studio's own conflict note names the game's winner: {string.Join(" | ", vm.Mods.ConflictList)}");

        Check(LogHas("game conflict report: ok"), "the report is logged");

        await ModsInView("GameReport");
        // The raw names with the _P.pak part removed are passed with the on-screen names, the
        // conflict notes and the folder note, so the jargon check covers them too.
        NoJargon("the game report", NamesOnScreen().Concat(vm.Mods.ConflictList).Concat(new[] { vm.Mods.FolderNote, "SomeoneElse", "Gone", "R3Mod" }));
        await FullSet("92-game-report");
        await Fit("92-game-report-uk-dark-960x560", 1, 960, 560);
        await HcShot("92-game-report");

        // written after the report is shown, so the report above is the one just read
        WriteSession(then.AddMinutes(10), true, "R3Mod_P.pak", "SomeoneElse_P.pak");
        await GoMods();
        // The session was written at then plus ten minutes, so it is newer than the report, and
        // reopening Mods has to mark the report as old.
        await Wait(() => vm.Mods.HasGameReport && vm.Mods.GameReportOld, 10_000, "the old-report note");
        Check(Find<FrameworkElement>("GameReportOld") != null, "the old-report note is on screen");
        // Each old verdict must start with this prefix, and the character right after it has to be
        // lower case.
        var before0 = Before0(Loc.Get("gconf.then"));
        Check(vm.Mods.GameRows.All(x => x.Tone == "info"),
            $"an old report is in the info tone: {string.Join(" | ", vm.Mods.GameRows.Select(x => $"{x.Tone} {x.Verdict}"))}");
        // a colon does not end the sentence
        Check(vm.Mods.GameRows[0].Verdict.StartsWith(before0, StringComparison.Ordinal)
                && char.IsLower(vm.Mods.GameRows[0].Verdict[before0.Length]),
            $"the old comparison reads «back then», lower case after the colon: {vm.Mods.GameRows[0].Verdict}");
        // a search done just now is not an old comparison
        Check(!vm.Mods.GameRows[1].Verdict.StartsWith(before0, StringComparison.Ordinal),
            $"a search Studio did just now is not «back then»: {vm.Mods.GameRows[1].Verdict}");
        await ModsInView("GameReport");
        await Shot("92b-game-report-old-uk-dark");
        await EnShotRaw("92b-game-report-old");
        await ShotLightOnly("92b-game-report-old");
        // Both hashes and the CSV's write time must still match their values from before.
        Check(Sha(csv) == fingerprint && Sha(overview) == overviewBefore && File.GetLastWriteTimeUtc(csv) == then, "Studio only read the two files");

        // copy
        await Click("GameReportCopy");
        // The copied text has to hold the title and the first verdict but no log folder and no
        // drive path.
        Check(Clip.Fake != null
                  && Clip.Fake.Contains(Loc.Get("gconf.title"))
                  && Clip.Fake.Contains(vm.Mods.GameRows[0].Verdict)
                  && !Clip.Fake.Contains(vm.S.GameLogDir) && !Clip.Fake.Contains(":\\"),
            "the copied report has the verdicts and no path");
        Check(Need<TextBlock>("GameReportCopied").Text == Loc.Get("doctor.copied"), "it says it copied");

        // a report that cannot be read is said, and shows no cards
        var good = File.ReadAllBytes(csv);
        // A few binary bytes replace the CSV so it cannot be parsed as a report.
        File.WriteAllBytes(csv, new byte[] { 0, 1, 2, 3, 0, 0x09 });
        await GoMods();
        // Waiting for Loading to end as well keeps the check from running in the middle of a
        // reload.
        await Wait(() => vm.Mods.GameReportProblem != null && !vm.Mods.Loading, 10_000, "the unreadable report");
        Check(!vm.Mods.HasGameReport && vm.Mods.ShowGameReport && Find<FrameworkElement>("GameReportProblem") != null,
            "an unreadable report says so and shows no cards");
        await ModsInView("GameReport");
        await Shot("92d-game-report-unreadable-uk-dark");

        File.WriteAllBytes(csv, good);
        // Writing the bytes moved the write time, so it is set back to then, which keeps the
        // report older than the session written earlier.
        File.SetLastWriteTimeUtc(csv, then);
        await GoMods();
        await Wait(() => vm.Mods.HasGameReport && !vm.Mods.Loading, 10_000, "the report is back");
        // an old report does not decide Studio's own conflict note, which speaks of the load order
        Check(vm.Mods.ConflictList.Any(c => c.IndexOf(Loc.Get("conflict.order"), StringComparison.OrdinalIgnoreCase) >= 0),
            $"an old report does not decide Studio's own conflict note: {string.Join(" | ", vm.Mods.ConflictList)}");
    }
}
