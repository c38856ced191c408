using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    // The R2 mod's project, made by ApplyBarOffer and read by the text and bisect steps.
    string r2Path;

    private async Task R2Flow()
    {
        // Later steps compare Clip.Fake, so the clipboard is faked for the whole flow.
        Clip.UseFake = true;
        // The R2 steps of this Studio (Smoke.34 to 41); ApplyBarOffer makes the R2 mod at r2Path.
        await Soft("r2: game description on the card", DescriptionOnCard);
        await Soft("r2: search in descriptions", DescriptionSearch);
        await Soft("r2: description in the other language", DescriptionFallback);
        await Soft("r2: as in the game (weapon)", InGameBlock);
        await Soft("r2: damage bar follows the damage", ApplyBarOffer);
        await Soft("r2: as in the game (item)", InGameItem);
        await Soft("r2: high contrast", CheckHighContrast);
        await Soft("r2: text size 200 % and 150 %", CheckTextScale);
        await Soft("r2: settings accessibility", SettingsAccess);
        await Soft("r2: faction relations", Relations);
        await Soft("r2: detailed game log sheet", PatchLogSheetDebugOnly);
        await Soft("r2: replaced values from a synthetic log", PatchLogProof);
        await Soft("r2: mod as text", ModTextScenarioAsync);
        await Soft("r2: class balance", ClassCompareScenarioAsync);
        await Soft("r2: community labels", ShotLabels);
        await Soft("r2: find the faulty change", R2FaultyChange);
        await Soft("r2: clean up", R2CleanUp);
    }

    private string R3Tmp
    {
        get
        {
            string t = Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-r3");
            // The folder is created on every read, so callers can write into it straight away.
            Directory.CreateDirectory(t);
            return t;
        }
    }

    /// <summary>Waits for the import report, opening it from the mod summary if that comes first.</summary>
    private async Task PastSummary(string what)
    {
        // The import can show the mod summary first or go straight to the report. Either one ends
        // the first wait, and the summary is opened through to the report.
        await Wait(() => (vm.Dialog is ModSummaryVm || vm.Dialog is ImportReportVm) && !vm.IsBusy, 15000, what + " (or the summary before it)");
        if (vm.Dialog is ModSummaryVm) await Click("SummaryOpen");
        await Wait(() => vm.Dialog is ImportReportVm && !vm.IsBusy, 15000, what);
    }

    /// <summary>A game log of one session; a mod name starting with "!" is found but not mounted.</summary>
    private static string SessionText(DateTime startUtc, bool closed, params string[] mods)
    {
        // Invariant culture keeps the separators in both date patterns the same in every UI
        // language.
        CultureInfo inv = CultureInfo.InvariantCulture;
        DateTime local = startUtc.ToLocalTime();
        // Stamps use UTC plus four seconds in the game's "yyyy.MM.dd-HH.mm.ss" form; a start at
        // 10:00:00 is stamped 10.00.04. The opening line, by contrast, uses local time.
        string stamp = "[" + startUtc.AddSeconds(4).ToString("yyyy.MM.dd-HH.mm.ss", inv) + ":123][  0]";
        const string modsPath = "../../../Stalker2/Content/Paks/~mods/";
        StringBuilder log = new();
        log.Append("Log file open, ").Append(local.ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
        log.Append(stamp).Append("LogPakFile: Display: Found Pak file ../../../Stalker2/Content/Paks/pakchunk0-Windows.pak attempting to mount.\r\n");
        foreach (string mod in mods)
        {
            // A "!" mod gets only the "Found ... attempting to mount" line and never the "Mounted"
            // line. That is how an unmounted pak is shown.
            bool mounted = !mod.StartsWith("!", StringComparison.Ordinal);
            string pak = mounted ? mod : mod.Substring(1);
            log.Append(stamp).Append("LogPakFile: Display: Found Pak file ").Append(modsPath).Append(pak).Append(" attempting to mount.\r\n");
            if (mounted)
                log.Append(stamp).Append("LogPakFile: Display: Mounted Pak file '").Append(modsPath).Append(pak).Append("', mount point: '../../../'\r\n");
        }
        // A closed session ends with the PreExit and "Log file closed" lines two minutes after the
        // start. An open one ends on a loading line, as if the game were still running.
        if (closed)
        {
            string end = startUtc.AddMinutes(2).ToString("yyyy.MM.dd-HH.mm.ss", inv);
            log.Append("[").Append(end).Append(":209][422]LogInit: Display: PreExit Game.\r\n");
            log.Append("[").Append(end).Append(":867][422]Log file closed, ").Append(local.AddMinutes(2).ToString("MM/dd/yy HH:mm:ss", inv)).Append("\r\n");
        }
        else
        {
            log.Append(stamp).Append("LogInit: Display: Loading prototypes took 1.7 seconds.\r\n");
        }
        return log.ToString();
    }

    private void WriteSession(DateTime startUtc, bool closed, params string[] mods)
    {
        Directory.CreateDirectory(vm.S.GameLogDir);
        // UTF-8 without a byte order mark. Each call overwrites the one Stalker2.log.
        File.WriteAllText(Path.Combine(vm.S.GameLogDir, "Stalker2.log"), SessionText(startUtc, closed, mods), new UTF8Encoding(false));
    }

    /// <summary>Writes a session log, reports the game closed and returns the check that follows.</summary>
    private async Task<SessionReport> Session(DateTime startUtc, bool closed, params string[] mods)
    {
        WriteSession(startUtc, closed, mods);
        // The counter is read before GameClosed. Otherwise a check that finished earlier would
        // already satisfy the wait, and LastSession would belong to that earlier session.
        int before = vm.SessionChecks;
        vm.GameClosed();
        await Wait(() => vm.SessionChecks > before, 10000, "the after-session check");
        await Idle();
        return vm.LastSession;
    }

    private async Task ModsInView(string id)
    {
        await Idle();
        Need<FrameworkElement>(id).BringIntoView();
        await Idle();
    }

    private async Task R3Flow()
    {
        // Later steps compare Clip.Fake, so the clipboard is faked for the whole flow.
        Clip.UseFake = true;
        // The R3 steps of this Studio (Smoke.42 to 50); InstallCycleAsync sets r3Path and installed.
        await Soft("r3: install on trial from the split install button", InstallCycleAsync);
        string csv = Path.Combine(vm.S.GameLogDir, "Mod conflicts.csv");
        string overview = Path.Combine(vm.S.GameLogDir, "Conflicting mods overview.txt");
        await Soft("r3: the game's conflict report", () => GameReport(csv, overview));
        await Soft("r3: after the session: loaded, the trial question, keep", TrialChecks);
        await Soft("r3: after the session: crash and not loaded", R3CrashNotLoaded);
        await Soft("r3: trial: undecided after three sessions", R3Undecided);
        await Soft("r3: a session played while Studio was closed", R3ClosedSession);
        var trial = new alh { jqf = this };
        await Soft("r3: trial: remove after the session", trial.TrialRemoveAndUndo);
        await Soft("r3: what happens on remove", trial.RemoveSheetCancel);
        // Files created by the doctor step are collected here and deleted afterwards, even when
        // that step fails. A file that cannot be deleted is skipped so the rest still go.
        List<string> made = new();
        await Soft("r3: the mods folder doctor", () => R3ModsDoctor(made));
        foreach (string d in made)
        {
            // Names are relative to ModsDir.
            try { File.Delete(Path.Combine(ModsDir, d)); }
            catch (Exception) { }
        }
        await Soft("r3: what this mod does", R3WhatModDoes);
        await Soft("r3: open in Studio", () => R3OpenInStudio(r3Path));
        await Soft("r3: quest item badge", R3QuestBadge);
        await Soft("r3: old game numbers", R3OldNumbers);
        await Soft("r3: clean up", () => R3CleanUp(csv, overview));
    }

    private async Task R3AfterUpdate()
    {
        await Soft("r3: numbers of the previous game version are kept", async () =>
        {
            await Wait(() => NumberSnapshots.List(vm.S.Roots).Count >= 2, 30000, "a second snapshot after the update");
            List<SnapshotInfo> kept = NumberSnapshots.List(vm.S.Roots);
            Check(kept.Exists(s => s.BuildKey == vm.S.Index.BuildKey), "the new version has its snapshot");
            Check(LogHas(["numbers snapshot"]), "snapshots are logged");
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            // The numbers line begins with the count of kept versions.
            await Wait(() => ((SettingsVm)vm.Page).NumbersLine?.StartsWith("2", StringComparison.Ordinal) == true, 5000, "two versions in the numbers line");
            await ModsInView("NumbersRow");
            await Shot("98e-settings-numbers-two-uk-dark", false);
            await GoEditor();
        });
        await Soft("r3: a smaller room for old numbers asks before it deletes", async () =>
        {
            // An old snapshot of another game version: the keep list must be able to go over its room.
            string dir = NumberSnapshots.Dir(vm.S.Roots);
            // The key is 64 characters long, and its first 16 characters name the file.
            string other = "00c0ffee00c0ffee" + new string('0', 48);
            string old = Path.Combine(dir, other.Substring(0, 16) + ".zmsnums.gz");
            WriteBigSnapshot(old, other);
            // List(...)[0] must be this file and larger than 5 MB. A 5 MB room then cannot hold
            // it.
            Check(NumberSnapshots.List(vm.S.Roots)[0].BuildKey == other && new FileInfo(old).Length > 5 * 1024 * 1024, $"an old, large snapshot of another game version: {new FileInfo(old).Length}");
            long room = vm.S.Settings.Data.Long("numbersKeepMB", 50);
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await ModsInView("NumbersRow");
            // 5 MB is below the old snapshot's size, so lowering the room must ask before anything
            // is deleted.
            await Type("NumbersKeep", "5");
            // A TextBox's Text binding updates on lost focus by default. UpdateSource pushes the
            // typed value to the view model without leaving the box.
            Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
            await Wait(() => vm.Dialog is MessageVm { Id: "numbersask" }, 3000, "the question before old numbers are deleted");
            MessageVm asked = (MessageVm)vm.Dialog;
            // One version would go under a 5 MB room. Cancel must be the primary action and Delete
            // the danger one.
            Check(asked.Text == Loc.F("numbers.ask.text", Fmt.Count(1), Fmt.Count(5)) && asked.Actions.Any(x => x.Id == "NumbersAskCancel" && x.IsPrimary) && asked.Actions.Any(x => x.Id == "NumbersAskYes" && x.IsDanger), $"it says how many versions go, Cancel is the default: {asked.Text}");
            await FullSet("98h-numbers-ask", true);
            await Click("NumbersAskCancel");
            await Idle();
            // 50 is only the fallback when the key is missing. The room must equal the value read
            // before the question.
            Check(vm.Dialog is null && File.Exists(old) && vm.S.Settings.Data.Long("numbersKeepMB", 50) == room && LogHas(["smaller room cancelled; nothing dropped"]), "Cancel keeps the file and the room");
            await Type("NumbersKeep", "5");
            Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
            await Wait(() => vm.Dialog is MessageVm { Id: "numbersask" }, 3000, "the question again");
            await Click("NumbersAskYes");
            await Wait(() => !File.Exists(old), 10000, "the old snapshot dropped");
            List<SnapshotInfo> remaining = NumberSnapshots.List(vm.S.Roots);
            // After deleting, the room is 5 MB, the current game version's snapshot is still
            // listed, and at least two remain.
            Check(vm.S.Settings.Data.Long("numbersKeepMB", 0) == 5 && remaining.Exists(x => x.BuildKey == vm.S.Index.BuildKey) && remaining.Count >= 2, $"Delete drops only the oldest, never the current game version: {remaining.Count}");
            await Type("NumbersKeep", "50");
            Need<TextBox>("NumbersKeep").GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
            await Idle();
            Check(vm.S.Settings.Data.Long("numbersKeepMB", 0) == 50, "back to 50 MB");
            await GoEditor();
        });
    }

    /// <summary>A large snapshot file of the given game version.</summary>
    private static void WriteBigSnapshot(string file, string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The fixed seed gives the same file on every run. 57 random bytes make exactly 76 base64
        // characters with no padding (57 / 3 × 4), so each line is "#\t" plus 76 characters plus
        // "\n", 79 in all. 150 000 such lines come to about 11.9 MB before compression.
        Random r = new(26);
        byte[] raw = new byte[57];
        using FileStream fs = new(file, FileMode.Create, FileAccess.Write, FileShare.None);
        using GZipStream gz = new(fs, CompressionLevel.Optimal);
        using StreamWriter w = new(gz, new UTF8Encoding(false));
        // Header lines are tab-separated key and value pairs, and "---" ends the header. The
        // buildKey line carries the key that the caller checks back through NumberSnapshots.List.
        w.Write("zms-numbers\t" + 2.ToString() + "\nbuildKey\t" + key + "\nprojectVersion\t0.0.1-smoke\nexe16\t\nrecords\t1\nleaves\t1\ncreatedUtc\t2026-10-01T00:00:00Z\nindexedUtc\t2025-01-01T00:00:00Z\nstudio\tsmoke\n---\n@base:ItemPrototypes:FakeMedkit\nWeight\t1\n");
        // Random base64 barely compresses, so the gzip file stays well above the 5 MB that the
        // caller checks for and that the smaller room below is set to.
        for (int i = 0; i < 150000; i++)
        {
            r.NextBytes(raw);
            w.Write("#\t");
            w.Write(Convert.ToBase64String(raw));
            w.Write('\n');
        }
    }
    /// <summary>
    /// A shot with a button's context menu open, composed over a shot of the shell.
    /// </summary>
    private async Task MenuShot(Button owner, string name)
    {
        // With no shots folder the menu is never opened, and nothing is checked.
        if (ShotsDir is null) return;
        vm.ClearToasts();
        await Idle();
        ContextMenu cm = owner.ContextMenu;
        Check(cm != null, "a menu on " + name);
        // The menu is opened from code rather than by a click, so its target and data context are
        // set before IsOpen.
        cm.PlacementTarget = owner;
        cm.DataContext = owner.DataContext;
        cm.IsOpen = true;
        await Idle();
        try
        {
            // Resizing to the current size first makes the shell's layout match the size the shot
            // is rendered at.
            await Resize(width, height);
            // The popup window is not part of the shell's tree, so its menu is composed
            // on top of a clipped shot of the shell, clipped to its own screen as well.
            Rect content = VisualTreeHelper.GetDescendantBounds(cm);
            // The menu's own size can be smaller than what its children draw, so the larger of the
            // two is used.
            double cw = Math.Max(cm.ActualWidth, content.Right), ch = Math.Max(cm.ActualHeight, content.Bottom);
            Point at = owner.TranslatePoint(new Point(0, owner.ActualHeight + 2), shell);
            // The menu would run off the right edge, so it is aligned to end where the owner ends.
            // For example, in a 960-wide shell with the owner's right edge at 900, a 200-wide menu
            // at x 850 moves to 700. The result is clamped at 0.
            if (at.X + cw > width) at.X = Math.Max(0, owner.TranslatePoint(new Point(owner.ActualWidth, 0), shell).X - cw);
            // The menu would run off the bottom, so it is placed above the owner with the same 2
            // px gap, clamped at 0.
            if (at.Y + ch > height) at.Y = Math.Max(0, owner.TranslatePoint(new Point(0, 0), shell).Y - ch - 2);
            string file = Path.Combine(ShotsDir, a.ShotsPrefix + name + ".png");
            Shots.RenderWithOverlay(shell, cm, at, file, width, height);
            JObject shot = new();
            shot["file"] = Path.GetFileName(file);
            shot["lang"] = Loc.I.Lang;
            shot["theme"] = Program.IsDark ? "dark" : "light";
            shot["clipped"] = new List<object>(Shots.Clipped(cm).ToArray());
            shot["trimmed"] = new List<object>();
            shots.Add(shot);
        }
        finally
        {
            // The menu is closed even if the render throws, so it does not stay open over later
            // shots.
            cm.IsOpen = false;
            await Idle();
        }
    }
    /// <summary>The part of a "{0}" sentence before the number, for matching what was logged.</summary>
    private static string Before0(string text)
    {
        // "Deleted {0} files" gives "Deleted ". Text without "{0}" comes back whole.
        int at = text.IndexOf("{0}", StringComparison.Ordinal);
        return at >= 0 ? text.Substring(0, at) : text;
    }
    private async Task ToastFit(string name)
    {
        int ow = width, oh = height;
        // The size is saved and put back in the finally block, as in the scale step.
        width = 960;
        height = 560;
        try
        {
            await Shot(name, true);
            Check(Shots.Clipped(Need<FrameworkElement>("Toasts")).Count == 0, "the toasts fit at 960 × 560");
        }
        finally
        {
            width = ow;
            height = oh;
            await Resize(ow, oh);
        }
    }

    private async Task HcShot(string name)
    {
        await InHighContrast(async () =>
        {
            NoColourOnlyState(name + " in high contrast");
            await Shot(name + "-hc-dark", true);
        });
    }

    /// <summary>A screenshot in Ukrainian and light, no other.</summary>
    private async Task ShotLightOnly(string name)
    {
        if (ShotsDir is null) return;
        // The theme is put back in the finally block even if the shot fails.
        string t0 = vm.S.Theme;
        vm.SetTheme("light");
        await Idle();
        try { await Shot(name + "-uk-light", true); }
        finally { vm.SetTheme(t0); await Idle(); }
    }
    // ----------------------------------------------------------------
    // Release 3.

    private async Task R3RealFlow()
    {
        await Soft("r3 real: quest item badge", async () =>
        {
            await OpenRecord("base:ItemPrototypes:RSQ07_Item");
            Check(vm.Editor!.Card.IsQuest && Find<FrameworkElement>("CardQuestTag") is { }, "a real quest item has the tag");
            await ShotLight("99-quest-tag-real", false);
            await OpenRecord("base:ItemPrototypes:Medkit");
            Check(!vm.Editor.Card.IsQuest, "the medkit has no tag");
        });
        await Soft("r3 real: the game's report as written on this PC", async () =>
        {
            Directory.CreateDirectory(vm.S.GameLogDir);
            string csv = Path.Combine(vm.S.GameLogDir, "Mod conflicts.csv");
            string over = Path.Combine(vm.S.GameLogDir, "Conflicting mods overview.txt");
            File.WriteAllText(csv, "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n" + "\"../../../Stalker2/Content/GameLite/GameData/ItemPrototypes.cfg\",\"ZmsProbeM_P.pak\",\"4567rvek_P.pak\nZmsProbeM_P.pak\"\n", new UTF8Encoding(false));
            File.WriteAllText(over, "There are 2 conflicting mods:\n" + "1.\t4567rvek_P.pak\n2.\tZmsProbeM_P.pak\n", new UTF8Encoding(false));
            await GoMods();
            await Wait(() => vm.Mods.HasGameReport, 10000, "the report");
            Check(vm.Mods.GameRows[0].Last == Loc.F("gconf.last", "ZmsProbeM"), $"the last applied mod: {vm.Mods.GameRows[0].Last}");
            // The report's paks are not in the test mods folder, so its tone is "info", not
            // "warn".
            Check(vm.Mods.GameRows[0].Tone == "info", $"the paks are not in the test folder, so the report is older: {vm.Mods.GameRows[0].Verdict}");
            await ModsInView("GameReport");
            await Shot("92c-game-report-real-uk-dark", false);
            File.Delete(csv);
            File.Delete(over);
        });
        await Soft("r3 real: numbers snapshot of the real game", async () =>
        {
            await Wait(() => NumberSnapshots.List(vm.S.Roots).Count >= 1, 60000, "the real snapshot");
            SnapshotInfo real = NumberSnapshots.List(vm.S.Roots)[0];
            // A real snapshot has over 500 000 numbers yet stays under 5 MB.
            Check(real.Leaves > 500_000 && real.Bytes < 5 * 1024 * 1024, $"the real game: {real.Leaves} numbers in {real.Bytes} bytes");
            extra["numbersSnapshot"] = real.Leaves + " numbers, " + real.Bytes + " bytes";
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await Wait(() => ((SettingsVm)vm.Page).NumbersLine is { } line && line.Contains("50"), 5000, "the numbers line");
            await ModsInView("NumbersRow");
            await Shot("98d-settings-numbers-real-uk-dark", false);
            await GoEditor();
        });
    }

    // ----------------------------------------------------------------
    // Release 4.
    // ----------------------------------------------------------------

    private string R4Tmp
    {
        get
        {
            // The folder is created on every read, so callers can write into it straight away.
            string t = Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-r4");
            Directory.CreateDirectory(t);
            return t;
        }
    }

    /// <summary>Swaps a game folder's fake pak for the new game's, once.</summary>
    private bool R4GameUpdate(string game)
    {
        // Trailing separators are trimmed first, so "C:\G\" maps to "C:\G-update" and not to a
        // folder inside the game folder.
        string upd = game.TrimEnd('\\', '/') + "-update";
        string markU = Path.Combine(upd, "ZMS_FAKE_GAME.txt");
        string markG = Path.Combine(game, "ZMS_FAKE_GAME.txt");
        string src = Path.Combine(upd, "Stalker2", "Content", "Paks", "pakchunk0-Windows.pak");
        string dst = Path.Combine(game, "Stalker2", "Content", "Paks", "pakchunk0-Windows.pak");
        // The pak is swapped only when both marker files and the new pak exist. Otherwise the game
        // folder is untouched, r4Updated is not set, and false is returned.
        if (!File.Exists(markU) || !File.Exists(markG) || !File.Exists(src)) return false;
        // The game's pak is overwritten in place.
        File.Copy(src, dst, true);
        r4Updated = true;
        return true;
    }

    private async Task<ProvenanceVm> OpenProv(string fieldId, string? recordKey = null)
    {
        FieldRowVm row = Row(fieldId, null, recordKey)!;
        // The predicate picks the provenance button of this row, not the first one on the page.
        await Click("FieldProv", b => ReferenceEquals(b.DataContext, row));
        await Wait(() => vm.Dialog is ProvenanceVm { Loading: false }, 15000, "the provenance list of " + fieldId);
        await Idle();
        return (ProvenanceVm)vm.Dialog;
    }

    private void WriteReport(string winner, params string[] mods)
    {
        WriteReportAt(DateTime.UtcNow, winner, mods);
    }

    /// <summary>Writes the game's conflict report with the given last applied mod and time.</summary>
    private void WriteReportAt(DateTime utc, string winner, params string[] mods)
    {
        Directory.CreateDirectory(vm.S.GameLogDir);
        string csv = Path.Combine(vm.S.GameLogDir, "Mod conflicts.csv");
        // The conflicting mods are joined by newlines inside one quoted field, as the game writes
        // them.
        File.WriteAllText(csv, "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n" + "\"../../../Stalker2/Content/GameLite/GameData/ItemPrototypes.cfg\",\"" + winner + "\",\"" + string.Join("\n", mods) + "\"\n", new UTF8Encoding(false));
        // WriteAllText stamps the file with the current time, so the requested time is set
        // afterwards.
        File.SetLastWriteTimeUtc(csv, utc);
    }

    private void ClearReport()
    {
        // The session log is removed along with the two report files.
        foreach (string name in new[] { "Mod conflicts.csv", "Conflicting mods overview.txt", "Stalker2.log" })
        {
            string file = Path.Combine(vm.S.GameLogDir, name);
            if (File.Exists(file)) File.Delete(file);
        }
    }

    private async Task R4RealFlow()
    {
        await Soft("r4 real: quest rewards of the real game", async () =>
        {
            await GoEditor();
            vm.Editor.CloseCard();
            vm.OpenRewards(null);
            await Wait(() => vm.Dialog is RewardsPageVm { Loading: false }, 30000, "the rewards page");
            RewardsPageVm rp = (RewardsPageVm)vm.Dialog;
            RewardBook book = ZoneModStudio.Core.Present.Rewards.All(vm.S.Index);
            Check(book.Quests.Count == 235 && book.Quests.Count(q => q.Named) == 108, $"235 quests, 108 with a journal title: {book.Quests.Count} / {book.Quests.Count(q => q.Named)}");
            RewardQuestVm? needle = rp.List.FirstOrDefault(q => q.Q.Prefix == "E02_MQ02");
            Check(needle != null && needle.Q.Title("en") == "A Needle in a Haystack" && needle.Q.Title("uk") != null, $"E02_MQ02 by its journal title: {(needle == null ? "-" : needle.Title)}");
            rp.Selected = needle;
            await Idle();
            // The first option's minimum must read "2000".
            Check(rp.Variants.Count == 3 && rp.Variants[0].Min!.Current == "2000", "its first option pays 2 000");
            extra["rewardsNeedle"] = $"{needle!.Title} · {String.Join(" / ", rp.Variants.Select(v => v.Min == null ? "-" : v.Min.Current))}";
            await ShotLight("105-rewards-page-real", false);
            vm.Dialog = null;
        });
        await Soft("r4 real: where a number comes from on a real record", async () =>
        {
            await OpenRecord("base:ItemPrototypes:Medkit");
            ProvenanceVm prov = await OpenProv("item.weight");
            Check(prov.Lines.Count >= 1 && prov.Verdict is not null, $"steps and a verdict: {prov.Result.Kinds} / {prov.VerdictKind}");
            // No provenance step may come from the probe pak in the real mods folder.
            Check(prov.Result.Steps.All(s => s.Pak is null || !s.Pak.Equals("ZmsProbeM_P.pak", StringComparison.OrdinalIgnoreCase)), "the real mods folder is never read in a smoke run");
            await Shot("100-prov-real-uk-dark", false);
            vm.Dialog = null;
        });
    }
}
