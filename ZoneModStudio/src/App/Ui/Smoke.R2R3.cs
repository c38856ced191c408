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
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        // Later steps compare Clip.RecordedText, so the clipboard is faked for the whole flow.
#else
        // Later steps compare Clip.Fake, so the clipboard is faked for the whole flow.
#endif
        Clip.UseFake = true;
#if ZMS_INLINE_STEPS // the first commit's inline steps, written against screens this Studio lacks: the build runs this Studio's own steps (#else)
        await Soft("r2: game description on the card", async () =>
        {
            await OpenRecord(FakeRecord.First);
            Check(Find<FrameworkElement>("CardDescription") != null, "description block is shown");
            await ShotLight("50-r2-desc-card", false);
            await FullSet("62a-r2-desc-card-dark", false);
        });
        await Soft("r2: search in descriptions", async () =>
        {
            await GoEditor();
            await Focus("EditorSearch");
            await Type("EditorSearch", "metal pipe");
            await Wait(() => (vm.Page as EditorPageVm)?.Browser.Count > 0, 10000, "the description search");
            await ShotLight("51-r2-desc-search", false);
        });
        await Soft("r2: description in the other language", async () =>
        {
            await GoEditor();
            await Focus("EditorSearch");
            await Type("EditorSearch", "коса");
            await Wait(() => (vm.Page as EditorPageVm)?.Browser.Count > 0, 10000, "an action in the other language");
            Check(((EditorPageVm)vm.Page).Browser.HasRus, "the result is marked untranslated");
            MouseArrow(Need<Border>("EditorSearchBox").TranslatePoint(new Point(300, 180), shell), 1360, 320);
            await ShotLight("52-r2-locale-other", false);
            MouseArrow(Need<Border>("EditorSearchBox").TranslatePoint(new Point(300, 180), shell), 180, 760);
        });
        await Soft("r2: as in the game (weapon)", async () =>
        {
            await GoEditor();
            await OpenRecord(FakeRecord.Weapon);
            Check(Need<FrameworkElement>("CardResolve").Visibility == Visibility.Visible, "the switch is shown");
            await ShotLight("53-r2-resolved-switch", false);
            await Click("CardResolve");
            // The card may report Resolved before its resolve work ends, so the wait also requires
            // ResolveBusy to be false.
            await Wait(() => (bool)vm.Editor.Card.Resolved && !vm.Editor.Card.ResolveBusy, 30000, "resolved with its parent");
            await ShotLight("53b-r2-resolved-card", false);
        });
        string? r2Path = null;
        await Soft("r2: damage bar follows the damage", async () =>
        {
            await Create(OpenPage.Duplicate);
            await Page<DialogCreateVm>("DialogCreateBox");
            FieldRowVm? b = DialogRowFor("RecordName");
            Check(b?.Input != null, "the name field");
            b!.Input!.Text = "SmokeDuplicate";
            await Idle();
            await Click("DialogApply");
            await Wait(() => vm.Page is RecordVm r && Path.GetFileNameWithoutExtension(r.OriginalPath) == "SmokeDuplicate", 30000, "opened on the copy");
            await Invoke<RecordVm>(r =>
            {
                IField f = r.Doc.Value.Field("GunDamageConfig.DamagePerDistance");
                Num n = Need<FieldRowVm>("r->" + f.FullPath).Number!;
                // Parsing and formatting use invariant culture, so the field text keeps "." as the
                // decimal mark whatever the UI language. For example, "0.4" becomes "20".
                n.Text = (double.Parse(n.Text, System.Globalization.CultureInfo.InvariantCulture) * 50.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
            await InHighContrast(async () =>
            {
                var rec = (RecordVm)vm.Page;
                MouseArrow(FramePoint(rec), 80, 720);
                await ShotLight("54-r2-damage-bar-high", false);
                NoColourOnlyState("high contrast record page");
                await Shot("54-r2-damage-bar-high-dark", true);
                await FullSet("69-r2-record-high-dark", true);
            });
            // Reloading from the original path drops the edited damage value. The wait below
            // confirms nothing is left unsaved.
            await Invoke<RecordVm>(r => r.ReloadTo(r.OriginalPath!));
            await Wait(() => vm.Page is RecordVm x && !x.Dirty, 10000, "the copy reloaded");
        });
        await Soft("r2: as in the game (item)", async () =>
        {
            await GoEditor();
            await OpenRecord(FakeRecord.Item);
            Check(Find<FrameworkElement>("CardResolve") == null, "no switch without a parent");
            await ShotLight("55-r2-resolved-item", false);
            await HoverHelp("FieldStatWeight", "resolved.help");
        });
        await Soft("r2: high contrast", async () =>
        {
            await InHighContrast(async () =>
            {
                NoColourOnlyState("high contrast");
                await Shot("56-r2-high-contrast-dark", true);
                await FullSet("67-r2-editor-high-dark", false);
            });
        });
        await Soft("r2: text size 200 % and 150 %", async () =>
        {
            // The window size is saved first and restored in the finally block, together with the
            // scale "1". A failed check therefore cannot leave the shell small or scaled for the
            // later steps.
            int ow = width, oh = height;
            width = 640;
            height = 560;
            try
            {
                foreach (var s in new[] { 2.0, 1.5 })
                {
                    // The scale is written with invariant culture as "2" or "1.5", never "1,5".
                    Analysis = s.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    await Idle();
                    await Shot("57-r2-scale-" + (s == 2 ? "200" : "150") + "-dark", true);
                    // Nothing may be clipped at 640 × 560 under either scale.
                    Check(Shots.Clipped(Need<FrameworkElement>("Toasts")).Count == 0, "the toasts fit at " + new Size(width, height));
                    Check(Shots.Clipped(Need<FrameworkElement>("EditorSearchBox")).Count == 0, "the search fits at " + s + "×");
                }
            }
            finally
            {
                Analysis = "1";
                width = ow;
                height = oh;
                await Resize(ow, oh);
            }
            await GoEditor();
            await JumpMenu();
            await ShotMenu("66-r2-jump-menu-uk-dark");
        });
        await Soft("r2: settings accessibility", async () =>
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await ModsInView("DescriptionsRow");
            await ShotLight("58-r2-settings-access", false);
            await Shot("58b-r2-settings-access-dark", false);
            await Click("SettingsLoadLast");
            Check(LogHas(["read", "log sheet done"]), "the game log re-read is logged");
            await Choose("NavEditor");
        });
        await Soft("r2: faction relations", async () =>
        {
            await Create(OpenPage.Relations);
            await Wait(() => vm.Dialog is RelationsPageVm d && !d.Loading, 30000, "the relations page");
            await Invoke<RelationsPageVm>(r =>
            {
                var unusual = r.Rows.Find(x => x.Unusual) ?? throw new Exception("an unusual pair");
                r.Apply("SmokeGrudge", unusual.Child);
                Check(Load(RecordKey.Make(r.Target!, RecordType.Factions))?.Root.Field(RelAlgo.Field(unusual.Child))?.Current == "SmokeGrudge", "applied to the file");
                // The change has already been checked in the file above, so the page is marked
                // clean before it is cancelled.
                r.Dirty = false;
            });
            await ModsInView("RelationsScroll");
            await ShotLight("59-r2-relations", false);
            await ModsInView("DetailPanel");
            await FullSet("65-r2-relations-dark", false);
            await Invoke<RelationsPageVm>(r => r.Cancel());
        });
        await Soft("r2: detailed game log sheet", async () =>
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await ModsInView("GameLogState");
            await Wait(() => ((SettingsVm)vm.Page).GameLog == null || true, 5000, "the log snapshot");
            await ShotLight("60-r2-settings-log-sheet", false);
            await Shot("60-r2-settings-log-sheet-uk-dark", false);
        });
        await Soft("r2: replaced values from a synthetic log", async () =>
        {
            // The real game log path is kept and written back in the finally block, so the
            // synthetic log never outlives this step.
            string saved = a.GameLog!;
            a.GameLog = FakeLog.Write(vm.S.Roots.TmpDir, 2, 6);
            try
            {
                await Invoke<SettingsVm>(s => s.LoadGameLog());
                await Wait(() => !((SettingsVm)vm.Page).LogBusy, 8000, "the synthetic log");
                await ModsInView("GameLogState");
                await ShotLight("81-r2-gamelog-note", false);
                await Shot("81-r2-gamelog-note-uk-dark", false);
                long n = vm.Findings.BadCount;
                Check(n > 0, "badged records: " + n);
                await GoEditor();
                Check(vm.Editor!.Card.Notice == Loc.F("replaced.notice", Fmt.Count(2)), "the card notice of ItemPrototypes/Medkit");
                TextBlock t = Need<TextBlock>("CardNotice");
                Check(t.IsVisible && ReferenceEquals(t.DataContext, vm.Editor.Card), "the notice sits at the foot of the card");
                await Shot("81-r2-gamelog-card-uk-dark", true);
                await Type("EditorSearch", "Medkit");
                await Wait(() => vm.Editor!.Browser.Count > 0, 5000, "the medkit in search");
                FindingsVm f = vm.Editor!.Browser.First!.Findings;
                Check(f.BadCount == 2 && f.Summary == Loc.F("finding.changed.many", "2"), "the badge lists two changed values");
                await ModsInView("EditorSearchBox");
                await ShotSearchMenu("81-r2-gamelog-changed-menu-uk");
                await ShotLight("81-r2-gamelog-changed-menu-lt", false);
                await InHighContrast(async () =>
                {
                    NoColourOnlyState("replaced values in high contrast");
                    await ShotSearchMenu("81-r2-gamelog-changed-menu-hc-dark");
                });
                await HoverHelp("FieldBadge", "badge.note", "factionModifier.d");
                await Shot("81-r2-gamelog-badge-help-dark", true);
            }
            finally
            {
                a.GameLog = saved;
                await GoEditor();
            }
        });
        await Soft("r2: mod as text", async () =>
        {
            string it = RecordPath(0);
            while (File.Exists(it)) File.Delete(it);
            var list = new List<Ops.PlannedEdit>();
            // Forty records, which the lead line of the text view below counts twice.
            for (int i = 0; i < 40; i++)
            {
                string nm = "SmokeText" + i;
                // For example, "SmokeText0" gives "dev\GameData\ItemPrototypes\SmokeText0.json".
                const string T = @"dev\GameData\ItemPrototypes\{0}.json";
                list.Add(new Ops.PlannedEdit(string.Format(T, nm),
                    Templates.Item(RecordType.ItemPrototypes, nm, vm.S.Settings.Language).Serialize(vm.S.Settings.Language), true));
            }
            Check(vm.Actions.CreateMod("SmokeText", Rows(), list, "Smoke", "Smoke"), "set made");
            await GoMods();
            ModsVm k = Card("SmokeText");
            await ModsInView(k.Id);
            MouseArrow(k.Button().TranslatePoint(new Point(200, 14), shell));
            await Shot("83-r2-card-more-uk-dark", false);
            await Click(k.Button());
            await Wait(() => vm.Page is TextModVm && !((TextModVm)vm.Page).Loading, 30000, "the text view");
            await Wait(() => Find<TextBlock>("TextBody") != null, 10000, "the listing drawn");
            Check(A0(Need<TextBlock>("TextTitle").Text) == k.Row.Name && A0(Need<TextBlock>("TextTitle").Text).Contains("SmokeText.zmspak", StringComparison.Ordinal), "the listing is headed with the mod's file name");
            Check(Need<TextBlock>("TextLead").Text.StartsWith(Loc.F("text.lead", Fmt.Count(40), Fmt.Count(40)), StringComparison.Ordinal), "who must load it is said above the text: " + Need<TextBlock>("TextLead").Text);
            // The listing separates path parts with " / ".
            Check(Need<TextBlock>("TextBody").Text.Contains("/ GameData / ItemPrototypes / SmokeText0.json"), "the file's place in the mod is shown");
            await FullSet("84-r2-text-mod-dark");
            await ShotLight("84b-r2-text-mod", true);
            Check(await Row(TextModVm.Max + 1, Loading.Key("textConnecting")), "the notice stays while the listing is assembled");
            await HoverHelp("TextCopy", "text.help");
            MouseArrow(Need<Button>("TextCopy").TranslatePoint(new Point(20, 10), shell));
            await Shot("84b-r2-text-copy-dark", false);
            // The in-process delay is raised only around the copy and set back to 0 once the copy
            // row has appeared.
            Loading.InProcessDelayMs = 2000;
            await Click("TextCopy");
            Check(await Row(40, Strip(Q.Get("text.copied"))), "the copy finishes in the background");
            Loading.InProcessDelayMs = 0;
            await Click("TextClear");
            await Wait(() => Find<TextBlock>("TextBody") != null,
                30000, "after clear");
            Check(Need<TextBlock>("TextBody").Text.StartsWith(A0(Fmt.Count(999) + " 000 / 001 000"), StringComparison.Ordinal), "after clear the whole size is shown");
            Loading.InProcessDelayMs = 150;
            (bool ok, string reply) = Ipc.Client.Try(StudioRoots.Resolve(), "textcancel " + Ipc.Escape(k.Row.Zmspak));
            Check(ok && reply == "cancelled", "the list is cancelled: " + reply);
            await Click("TextBack");
            await Wait(() => vm.Page is ModsVm, 10000, "back out");
            ClearToasts();
            // A text file is placed in the mod folder, and the list is refreshed so the card sees
            // it before it is clicked.
            Directory.CreateDirectory(Path.Combine(k.Row.Path, "Stalker2", "Content", "Paks", "Text"));
            File.WriteAllText(Path.Combine(k.Row.Path, "Stalker2", "Content", "Paks", "Text", "en.locres"), "!");
            vm.Mods.Refresh(null);
            await ModsInView(k.Id);
            await Click(k.Id);
            Check(await Row(65535, Strip(Q.Get("text.nocode"))), "a text-only mod names what it lacks: plugins");
            // The task returned by Delete is not awaited. Drain waits up to ten seconds on the
            // folder instead.
            _ = vm.Actions.Delete(k.Row.Zmspak, k.Row.Path);
            Check(Drain(TimeSpan.FromSeconds(10), () => Directory.Exists(k.Row.Path)) is null, "the test set is deleted");
            Loading.InProcessDelayMs = 0;
        });
        await Soft("r2: class balance", async () =>
        {
            await InvokeNoWait(() => vm.OpenBalance());
            await Wait(() => vm.Dialog is BalanceVm d && !d.Loading, 30000, "the list");
            Check(Find<BalanceScreen>("BalanceList") is { } b && b.DataContext is BalanceVm, "a class balance list is drawn");
            List<string> table = new(BalanceModel.Head.Length);
            foreach (string h in BalanceModel.Head) table.Add(Need<TextBox>("H" + h).Text);
            Check(table.SequenceEqual(new[] { "28", "14", "7", "4", "2", "1" }), "the headline carries the scores by position");
            MouseArrow(FramePoint());
            await ShotLight("81179", false);
            await Shot("81179", true);
            await ShotLight("81179", true);
            temp.RecordFile(string.Concat(Loc.I.Lang, "/data/balance/", A0(Loading.ActivityText())), Ipc.Msg.BalanceListPackage);
            // "KnowledgeScore " is 15 characters long, so the first "7" in the text must be the
            // value at index 15, not a digit inside the header.
            Check(BalanceRules.Cells("KnowledgeScore 7").IndexOf("7", StringComparison.Ordinal) == 15, "a header containing 07 is not read as a true cell");
        });
        await Soft("r2: community labels", async () =>
        {
            // Emptying the clipboard first means the comparison below sees only this copy. A
            // missing header compares as an empty string.
            Clip.Text = "";
            await Invoke<BalanceVm>(b => b.Copy());
            Check(Clip.RecordedText == (UserText.CopyAllHeader(Q.Get("balance.title")) ?? ""), "copied with its headline: " + Clip.RecordedText);
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await Wait(() => ((SettingsVm)vm.Page).TranslationsAllowed, 30000, "what the community labels contain");
            Check(((SettingsVm)vm.Page).TranslationsStatus == null, "an already read label list names no release to pick");
            Combo c = Need<Combo>("TranslationOrigin");
            await ModsInView("TranslationsActions");
            await Idle();
            // The drop-down is opened so the shots show its list.
            c.IsDropDownOpen = true;
            await ShotLight("81181", false);
            await Shot("81181", true);
            await Shot("81182", true);
        });
#else
        // The R2 steps of this Studio; ApplyBarOffer makes the R2 mod at r2Path.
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
#endif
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
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        // Later steps compare Clip.RecordedText, so the clipboard is faked for the whole flow.
#else
        // Later steps compare Clip.Fake, so the clipboard is faked for the whole flow.
#endif
        Clip.UseFake = true;
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        string? r3Path = null;
        // This starts as the current time and is replaced by the file's write time once the trial
        // install has run.
        DateTime installed = DateTime.UtcNow;
        await Soft("r3: install on trial from the split install button", async () =>
        {
            await Choose("NavStore");
            Check(vm.Page is StoreVm, "the store page");
            await Wait(() => Find<FrameworkElement>("SearchCard") is not null, 20000, "a card in results");
            await ModsInView("StoreListScroll");
            await ShotLight("93-r3-install-split", false);
            await Shot("93-r3-install-split-uk-dark", true);
            await HoverModPath("SplitInstall", "trialInstall.more.help");
            await FullSet("94-r3-trial-menu-dark", true);
            await Click("SplitInstall");
            await Wait(() => vm.Dialog is ConfirmTrialInstallPageVm && !((ConfirmTrialInstallPageVm)vm.Dialog).Busy, 60000, "the risk list");
            // The page can settle in four ways: asking, having no pak, or one of the two notice
            // rows.
            await Wait(async () => Find<FrameworkElement>("TrialAsk") is not null || Find<FrameworkElement>("TrialNoPak") is not null || (await Row(500, Strip(Q.Get("trialInstall.empty")))) || (await Row(500, Strip(Q.Get("trialInstall.noWorkshop")))), 15000, "the page to settle");
            await Shot("93-r3-confirm-dark", true);
            // A workshop-only card takes the fallback path and returns early, so nothing is
            // installed in this branch.
            if (Dialog<ConfirmTrialInstallPageVm>().WorkshopOnly is { } fallbackNotice)
            {
                Check(ReferenceEquals(Need<TextBlock>("TrialFallback").DataContext, fallbackNotice), "the path fallback is an explicit highlighted row");
                await Shot("76-r3-trial-fallback-uk-dark", true);
                await Click("TrialAbort");
                await Wait(() => vm.Page is StoreVm, 3000, "confirm to close");
                await HoverModPath("StoreSearchList.0.SplitInstall", "trialInstall.more.help");
                await FullSet("95-r3-trial-workshop-fallback-dark", true);
                Check(detail is not null && vm.Dialog is null && ((ModCardVm?)detail!.DataContext)?.WorkshopOnly == null, "the chosen card opens normally: " + detail?.DataContext);
                await Click("StoreSearchList.0");
                await Wait(() => vm.Page is StoreDetailVm && !((StoreDetailVm)vm.Page).Loading, 30000, "the detail");
                await Shot("97d-update-from-card-uk-dark", false);
                await FullSet("97d-update-from-card-dark", false);
                await HoverHelp("ModsInstall", "trialInstall.help");
                await Shot("95-r3-detail-install-uk-dark", false);
                GoBack();
                return;
            }
            Check(Find<FrameworkElement>("TrialAsk") != null && Find<FrameworkElement>("TrialNoRollback") != null, "the page asks and names the reversal");
            Check((await Row(2, Strip(Sub(Q.Get("trialInstall.copyExact"), "Zone Mod Studio"))))
                && (await Row(7, Strip(Sub(Q.Get("trialInstall.willHappen"), "2 777"))))
                && (await Row(9, Strip(Sub(Q.Get("trialInstall.noBits"), 2))))
                && (await Row(10, Strip(Q.Get("trialInstall.what")))),
                "the checklist lets the Pak+UTOC decide: " + String.Join(" / ", Rows()));
            await InHighContrast(async () =>
            {
                NoColourOnlyState("the install risk list in high contrast");
                await Shot("95a-r3-install-high-dark", true);
            });
            // Emptying the clipboard first means the check below reads only what TrialCopy put
            // there.
            Clip.Text = "";
            await Click("TrialCopy");
            Check(Strip(Clip.RecordedText).StartsWith(Strip(Sub(Q.Get("trialInstall.copyExact"), "copyrightzonemodstudio")), StringComparison.Ordinal) && Strip(Clip.RecordedText).Contains("Install on trial — this game update only", StringComparison.Ordinal) && Strip(Clip.RecordedText).Contains("Before I install", StringComparison.Ordinal), "the whole workflow list is copyable from the header: " + Clip.RecordedText);
            await Idle();
            await ShotLight("95-r3-confirm-lt", false);
            await FullSet("95-r3-confirm-lt", false);
            await Click("TrialAsk");
            Check(await Wait(() => vm.Dialog is null, 20000, "the install to finish"), "trial install finished");
            Check(Toasts().Exists(t => t.Tone == "warn"), "a warning toast after install");
            r3Path = RecordPath(12);
            Check(Load(r3Path)?.Root.Boolean("CanConvertEmailToMoney") == true, "the fix is live");
            // Length > 8 covers the reads at offsets 0, 1 and 4..7. BitConverter reads those four
            // bytes in the machine's byte order.
            Check(File.ReadAllBytes(r3Path) is { Length: > 8 } b && b[0] == 0xFF && b[1] == 0xFE && BitConverter.ToInt32(b, 4) == 0x3ACF1B2A, "conta form with its marker");
            // The install time is taken from the file itself rather than the clock. The session
            // log and the restore below then use the same instant.
            installed = File.GetLastWriteTimeUtc(r3Path);
            await Soft("r3: the install keeps its undo", async () =>
            {
                await Shot("96-r3-undo-row-uk-dark", false);
                await HoverHelp("ModRemove", "trial.remove");
                await Soft("r3: remove runs the real checks", () => Collect("96r-remove-trial.log", null, Profile(), async () =>
                {
                    await Click("ModRemove");
                    await Wait(() => vm.Dialog is ValidationVm, 30000, "the remove check");
                    ValidationVm v = Dialog<ValidationVm>();
                    await Idle();
                    await Shot("96-r3-remove-check-uk-dark", true);
                    await HoverModPath("ValidationContinue", "remove.force.help");
                    await Click("ValidationContinue");
                    Check(await Wait(() => vm.Dialog is null, 20000, "remove"), "the set is removed");
                    Check(LogHas(StripStaged([$"checking your mods: {v.Total} steps"])), $"the checks ran: {v.Total} steps");
                    // Removing spends the undo, so the undo folder must be empty.
                    Check(List(vm.S.WakflowDir).Length == 0, "the undo is spent");
                    await ShotLight("96-r3-undone", false);
                    vm.Mods.Refresh(null);
                    await DialogToasts();
                    await ModsInView("NumbersRow");
                    await Shot("96-r3-undone-toast-dark", false);
                }));
            });
        });
#else
        // The R3 steps of this Studio; InstallCycleAsync sets r3Path and installed.
        await Soft("r3: install on trial from the split install button", InstallCycleAsync);
#endif
        string csv = Path.Combine(vm.S.GameLogDir, "Mod conflicts.csv");
        string overview = Path.Combine(vm.S.GameLogDir, "Conflicting mods overview.txt");
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        await Soft("r3: the game's conflict report", async () =>
        {
            // The existing report files are kept so the finally block can write them back. When a
            // file did not exist before, it stays null, and the file written here is left in
            // place.
            string? was = File.Exists(csv) ? File.ReadAllText(csv) : null;
            string? wasNote = File.Exists(overview) ? File.ReadAllText(overview) : null;
            string insidePaks = RecordFolder("Stalker2/Content/Paks/pakchunk0-Windows.pak");
            // The third field holds a newline inside its quotes, so this one CSV record spans two
            // text lines and lists two conflicting mods.
            File.WriteAllText(csv, "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n" + $"\"{insidePaks}\",\"{LastApplied}\",\"{String.Join("\n", ModNames.Take(2))}\"\n");
            File.WriteAllText(overview, $"There are 2 conflicting mods:\n1.\t{ModNames[0]}\n2.\t{ModNames[1]}\n");
            int probeBytesWest = west?.LeadBytes ?? 0;
            try
            {
                await GoMods();
                await Wait(() => vm.Mods.HasGameReport, 5000, "the report");
                Check(vm.Mods.GameRows[0].Last == Loc.F("gconf.last", Path.GetFileNameWithoutExtension(LastApplied)), "last applied");
                Check(vm.Mods.GameRows[0].Tone == "warn" && IsReportShape(vm.Mods.GameRows[0].Verdict, null), "conflict report row: " + vm.Mods.GameRows[0].Verdict);
                await ModsInView("GameReport");
                await ShotLight("92a-game-report", false);
                await Shot("92a-game-report-uk-dark", false);
                await Shot("92b-game-report-lt-lt", true);
                Check(vm.Status != null && vm.Status.Tone == "warn", "the status tells you to look at the conflict");
                Check(vm.Status!.Text.Contains(a.ModName + ".pak", StringComparison.Ordinal) && IsReportShape(vm.Status.Text, null) && !vm.Status.Text.Contains(Ui.Text.S("statusOutput"), StringComparison.Ordinal),
                    "the status reports the whole message: " + vm.Status.Text);
                if (west is not null)
                {
                    // The growth is measured from the value read before the report was written. It
                    // must be a positive whole number of 512-byte blocks; for example, 1024 going
                    // to 1536 passes.
                    long probeBytes = west.LeadBytes - probeBytesWest;
                    Check(probeBytes > 0 && probeBytes % 512L == 0, $"the conflict changed a lead {probeBytes} B");
                    await Invoke<EditorPageVm>(e =>
                    {
                        e.ShowMod(Ipc.Consts.DataZmspak);
                        e.JumpToKey(west.Key);
                    });
                    await Wait(() => vm.Page is EditorPageVm && !((EditorPageVm)vm.Page).Busy, 30000, "after the report");
                    ValidationVm v = prepared!;
                    // The report itself plus at least two more entries.
                    Check(Dialog<ValidationVm>().Roots.Count >= 1 + 2, "the report is in the check dialog: " + String.Join(", ", Dialog<ValidationVm>().Roots.Select(r => r.Title)));
                    await Shot("92c-validation-series-full-uk-dark", false);
                    await FullSet("92c-validation-series-full-dark", false);
                    await ModsInView("ValidationList");
                    await Shot("92c-validation-series-uk-dark", false);
                    Check(v.Roots[0].Body.StartsWith(Loc.F("validation.report.title", UserText.FileName(LastApplied)), StringComparison.Ordinal)
                        && v.Roots[0].Body.Contains("bare-field update", StringComparison.Ordinal), "the form, word for word");
                    PlanStep? fix = Ops.PlannedEdit.Gather(prepared.Plan, a.ModName + ".pak").FirstOrDefault();
                    Check(fix is not null && v.Roots[0].Body.Contains(fix.Path, StringComparison.Ordinal), "the fix file is named: " + fix?.Path);
                    FieldRowVm? row = Row("item.amount", null, west.Key);
                    StringBuilder hover = new();
                    hover.Append(Loc.F("validation.related", Fmt.Decimal(west.Row.Old), Fmt.Decimal(west.Row.New)));
                    hover.Append("\n\n").Append(Loc.F(row is { Bounds: { Min: not null } } ? "field.changed.only.max" : "field.changed.help", Fmt.Decimal(west.Row.Old), Fmt.Decimal(west.Row.New)));
                    // The search starts at index 100, so any match is at 100 or later. The check
                    // then keeps it below 230.
                    int j0 = text.IndexOf(hover.ToString(), 100, StringComparison.Ordinal);
                    Check(j0 > 0 && j0 < 230, $"the field's help carries its own change at 100 ({j0})");
                    ClearMessages();
                    await FullSet("92c-row-shakes-dark", false);
                    Dialogs();
                    Check(text.Contains(hover.ToString(), StringComparison.Ordinal), "hovering the field names its own change");
                }
                else
                {
                    Fail("the fixture reports no changed row; the validation page was not checked");
                }
                ValidationCancel();
                await ClickGeneral();
                await NavRecent(a.ModName);

                await NavHub();
                await Invoke<ModsVm>(m => m.Load(CurrentPaks(), false));
                await Wait(() => vm.Mods.GameUpToDate == false, 5000, "recheck");
                Check(vm.Mods.GameUpToDate == false && IsReportShape(vm.Mods.GameRows[0].Verdict, null), "the same conflict on a second look: " + vm.Mods.GameRows[0].Verdict);
                await ShotLight("92c-game-report-old", false);

                // The option is set to false before the checkbox is ticked, so ticking it is a
                // real change that gets stored and logged. It is set back to false afterwards.
                vm.Settings.SetBool("keepOnConflict", false);
                await Choose("NavSettings");
                await Wait(() => vm.Page is SettingsVm, 5000, "settings");
                await ModsInView("KeepOnConflict");
                Need<CheckBox>("KeepOnConflict").IsChecked = true;
                Check(vm.Settings.Bool("keepOnConflict") && LogHas(["option: keepOnConflict=true"]), "the game choice is stored");
                MouseArrow(PagePanel().TranslatePoint(new Point(600, 320), shell));
                Check(vm.Settings.Row().Text("changeOutput") == "relative" && vm.Settings.Row().Bool("keepOnConflict"), "the same choice on a fresh look");
                SettingsPageVm copy = SettingsPageVm.Load(vm.S);
                Check(copy.Explain(75) == vm.Settings.Row().ClearWindowExplain(75) && copy.ConflictReportPath == vm.Settings.Row().ConflictReportPath, "the game report kept its explanation");
                Check(copy.ClearWindow == vm.Settings.Row().ClearWindow && copy.ClearWindowExplain(75) != copy.Explain(75), "the clear window kept its own position");
                await ModsInView("GameReport");
                await ShotLight("92d-game-report-page", false);
                await Shot("92d-game-report-page-uk-dark", false);
                Check(vm.Dialog is null, "nothing is asked again");
                vm.Settings.SetBool("keepOnConflict", false);

                // The UI language is saved and switched to English for the article and grammar
                // checks, then set back.
                LangId wasLang = Loc.I.Lang;
                Loc.Set(LangId.En);
                await GoMods();
                Check(vm.Mods.GameRows[0].Verdict == Loc.F("gconf.old", Loc.F("gconf.last", Path.GetFileNameWithoutExtension(LastApplied))), "the English article: " + vm.Mods.GameRows[0].Verdict);
                Check((vm.Status?.Text).NotContains(a.ModName, StringComparison.Ordinal) && IsReportShape(vm.Status?.Text, LangId.En), "the English grammar case: " + vm.Status?.Text);
                Loc.Set(wasLang);

                // The "\\?\" prefix is the Windows extended-length path form. The report names the
                // other mod that way, next to a bare pak name.
                string others = @"\\?\" + Path.Combine(ModsDir, "SmokeBars.zmspak");
                File.WriteAllText(csv, "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n" + $"\"aa\",\"other.pak\",\"other.pak\n{others}\"\n");
                // WriteAllText has already stamped the file; the time is set explicitly before the
                // reload reads it.
                DateTime reportStamp = DateTime.UtcNow;
                File.SetLastWriteTimeUtc(csv, reportStamp);
                await Invoke<ModsVm>(m => m.Load(CurrentPaks(), false));
                await Wait(() => vm.Mods.GameUpToDate, 5000, "recheck");
                Check(vm.Mods.GameUpToDate && IsReportShape(vm.Mods.GameRows[0].Verdict, null), "mods without this one: " + vm.Mods.GameRows[0].Verdict);
                await ShotLight("92c-game-report-shared", false);
                await Shot("92c-game-report-shared-uk-dark", false);
                await Shot("92c-game-report-shared-lt-lt", true);
                await FullSet("92c-game-report-shared-dk-dark", false);
                Check(File.GetLastWriteTimeUtc(csv) == reportStamp, "the file and its paks are never written");

                if (new ValidationVm(isBareField: false, prepared!with { Implicated = ["Total-class-priority-4"] }, vm.S, null).IsBareField) Fail("the report stays unchecked until selected");
                ValidationVm about = new(isBareField: false, prepared!with { Implicated = ["Total-class-priority-4"], Files = [@"G\items.csv", @"G\items.csv"] }, vm.S, null);
                Check(!about.FileIsOpen && about.BareFieldBy is { } by && by.Columns is { } columns && columns.Count == 1 && columns[0].Contains("Total-class-priority-4", StringComparison.Ordinal) && by.Summary.File == @"G\items.csv", "the report's own field names drive the by-field form");
                temp.RecordImport(Loc.F("gconf.date", DateFormat.Moment(installed)), new ValidationVm(isBareField: false, prepared!, vm.S, DateTime.UtcNow).Roots[0].Body);
            }
            finally
            {
                if (west is not null) await Invoke<EditorPageVm>(v => v.Close());
                ValidationCancel();
                Catch(() => vm.EditorToCatalogue());
                await Idle();
                // The mod file's write time is put back to the install time, which is also used as
                // the session start in the next step.
                if (r3Path is not null && new FileInfo(r3Path).Exists) File.SetLastWriteTimeUtc(r3Path, installed);
                if (was is not null) File.WriteAllText(csv, was);
                if (wasNote is not null) File.WriteAllText(overview, wasNote);
            }
        });
        await Soft("r3: after the session: loaded, the trial question, keep", async () =>
        {
            vm.S.SetBool("keepOnConflict", false);
            // The session starts at the install time, is not closed and mounts the mod. The
            // after-session check then has a loaded session to judge.
            SessionReport s3 = await Session(installed, false, a.ModName);
            Check(s3.Verdict == SessionVerdict.Worked && s3.Language != null, "the session worked");
            await GoEditor();
            CloseDialog();
            GoBack();
            await NavRecent(a.ModName);
            Check(Dialog<EditorPageVm>().HandoffAsked == Ui.Text.S("handoff.loaded.ask"), "the worked question: " + Dialog<EditorPageVm>().HandoffAsked);
            await DialogToasts();
            await ShotLight("96i-worked-ask", false);
            await Shot("96i-worked-ask-uk-dark", false);
            await Click("HandoffYes");
            await Wait(() => vm.Dialog is null && Toasts().Exists((RecordToastVm r) => r.Text == Ui.Text.S("dialog.keep.done")), 10000, "keep");
            Check(Load(r3Path!)?.Root.Boolean("CanConvertEmailToMoney") == true, "the file stays");
            s3.Record(vm.S.Settings);
            // The journal is read back to check it holds no log lines.
            if (File.ReadAllText(s3.JournalFile).Contains("fromLog", StringComparison.Ordinal)) Fail("journal must not include log lines");
            Check(s3.Verdict == SessionVerdict.Worked, "the decision is recorded");
        });
#else
        await Soft("r3: the game's conflict report", () => GameReport(csv, overview));
        await Soft("r3: after the session: loaded, the trial question, keep", TrialChecks);
#endif
        await Soft("r3: after the session: crash and not loaded", R3CrashNotLoaded);
        await Soft("r3: trial: undecided after three sessions", R3Undecided);
        await Soft("r3: a session played while Studio was closed", R3ClosedSession);
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        await Soft("r3: trial: remove after the session", R3RemoveAfterSession);
        await Soft("r3: what happens on remove", R3OnRemove);
#else
        var trial = new TrialRemoveSteps { smoke = this };
        await Soft("r3: trial: remove after the session", trial.TrialRemoveAndUndo);
        await Soft("r3: what happens on remove", trial.RemoveSheetCancel);
#endif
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
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        await Soft("r3: open in Studio", R3OpenInStudio);
#else
        await Soft("r3: open in Studio", () => R3OpenInStudio(r3Path));
#endif
        await Soft("r3: quest item badge", R3QuestBadge);
        await Soft("r3: old game numbers", R3OldNumbers);
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
        await Soft("r3: clean up", R3CleanUp);
#else
        await Soft("r3: clean up", () => R3CleanUp(csv, overview));
#endif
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
