/*
 * Drives the app's UI through the own-item flow as a chain of labelled Soft stages, checking
 * view-model state, log lines, built and installed paks, and taking screenshots along the way.
 * Stages rely on what earlier ones leave behind: the OwnSmoke project and its growing Records
 * list, the shared texts pak, and which project is open. The trailing number given to OwnClone and
 * OwnFinish rises with each item added to the open project, and the Records index read afterwards
 * is one less (count 2, then Records[1]). PickTrader is a helper for the trader picker dialog,
 * reached through the Picker view of vm.Dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    // The own-item sheet: a base through its checks into a new record, its names in
    // the texts pak, and where to check it in game.
    public sealed partial class Smoke
    {
        /// <summary>
        /// Runs every own-item stage in a fixed order; reordering breaks the record indices, the
        /// item count of 5 the build expects, and the install and uninstall checks that assume
        /// earlier installs.
        /// </summary>
        private async Task OwnFlow()
        {
            await Soft("own: tile", async () =>
            {
                await GoEditor();
                // Any open card is closed first so the home view with its own-item tile is what
                // gets checked.
                vm.Editor.CloseCard();
                await Idle();
                var tile = Need<Button>("HomeOwn");
                Check(tile.IsEnabled, "the home tile «Свій предмет» is enabled");
                var gate = Need<FrameworkElement>("HomeOwnSection");
                Check(Need<Button>("HeroOwn").IsEnabled, "the hero offers «Зробіть свій предмет» above the fold");
                var expTag = Find<FrameworkElement>("HomeOwnExp");
                // The Experimental tag may be absent; when it is present its tooltip must match
                // the own.exp.tip text.
                Check(expTag == null || expTag.ToolTip as string == Loc.Get("own.exp.tip"),
                    "the section tag explains Experimental");
                // Both HomeTools and the own tile are looked up by automation id; the check passes
                // only when the HomeTools panel exists and none of its buttons is the HomeOwn
                // tile.
                Check(Find<FrameworkElement>("HomeTools") != null && !((System.Windows.Controls.Panel)Need<FrameworkElement>("HomeTools"))
                        .Children.OfType<Button>().Any(b => System.Windows.Automation.AutomationProperties.GetAutomationId(b) == "HomeOwn"),
                    "the own tools left the overview row");
                // Scrolls the tile and then its section into view so the screenshot shows both.
                tile.BringIntoView(); gate.BringIntoView();
                await Idle();
                await Shot("80-own-tile-uk-dark", false);
                await Click("HomeOwn");
                await Wait(() => OwnSheet != null && OwnSheet.Picking, 3000, "the sheet opens on the base picker");
                Check(Find<FrameworkElement>("OwnExpTag") != null && Find<FrameworkElement>("OwnExp") != null,
                    "the sheet carries the Experimental tag and note");
                Check(LogHas("own item sheet opened"), "the sheet is logged");
            });

            await Soft("own: refusals", async () =>
            {
                Check(OwnSheet != null, "sheet open");
                await Type("OwnBaseSearch", "Аптечка");
                // The wait requires all three conditions together: the query stored, the quest
                // medkit among the hits, and every hit name holding the case-insensitive fragment,
                // so a list that was not filtered cannot pass.
                await Wait(() => OwnSheet.BaseQuery == "Аптечка" && OwnSheet.Hits.Any(h => h.R.Key == "QuestMedkit")
                    && OwnSheet.Hits.All(h => h.Name.IndexOf("птечк", StringComparison.OrdinalIgnoreCase) >= 0),
                    3000, "the list filtered to «Аптечка» with the quest medkit");
                var quest = OwnSheet.Hits.First(h => h.R.Key == "QuestMedkit");
                Check(quest.IsRefused && quest.Line == Loc.Get("own.refuse.quest"),
                    "a quest item shows its reason: " + quest.Line);
                // Finds the row button bound to the quest hit through its DataContext, not by
                // position in the list.
                var row = Need<Button>("OwnBaseHit", b => b.DataContext == quest);
                Check(row.IsEnabled && row.Focusable
                    && System.Windows.Automation.AutomationProperties.GetHelpText(row) == quest.Line,
                    "the refused row stays focusable and tells screen readers why");
                Check(Find<FrameworkElement>("OwnBaseLock", e => e.DataContext == quest && e.IsVisible) != null,
                    "the refused row carries a lock icon");
                Check(!OwnSheet.Hits.Any(h => h.R.Key == "TemplateConsumable"),
                    "templates are hidden without technical names");
                row.BringIntoView(); await Idle();
                // Clicking a refused row must not pick it as the base: the sheet reports the
                // refusal text as its Problem and HasDonor stays false.
                await Click("OwnBaseHit", b => b.DataContext == quest);
                Check(OwnSheet.HasProblem && OwnSheet.Problem.Contains(Loc.Get("own.refuse.quest")) && !OwnSheet.HasDonor,
                    "activating it says why and picks nothing: " + OwnSheet.Problem);
                await Shot("81b-own-refused-uk-dark", false);

                // Closes the sheet before switching Technical on, so the reopened sheet lists
                // templates, which stay hidden while Technical is off.
                vm.Dialog = null;
                vm.Technical = true;
                await Idle();
                await Click("HomeOwn");
                await Type("OwnBaseSearch", "Template");
                await Wait(() => OwnSheet.Hits.Any(h => h.R.Key == "TemplateConsumable"), 3000, "the template with technical names");
                Check(OwnSheet.Hits.First(h => h.R.Key == "TemplateConsumable").Line == Loc.Get("own.refuse.template"),
                    "a template says why");
                vm.Dialog = null;
                vm.Technical = false;
                await Idle();

                // An edition item: its card menu says why it is refused.
                await Search("FakeVeteranRifle", "KindAll");
                // Technical stays on while the edition rifle is found and selected, and is
                // switched off again before its card is closed.
                vm.Technical = true;
                await Search("FakeVeteranRifle", "KindAll");
                await SelectResult(r => r.R.Key == "FakeVeteranRifle", "the edition rifle");
                var card = vm.Editor.Card;
                // For an edition item the card still shows the own-item menu, but its make command
                // cannot execute and OwnRefusal carries the edition reason.
                Check(card.CanOwnShow && !card.OwnMakeCmd.CanExecute(null)
                    && card.OwnRefusal == Loc.Get("own.refuse.edition"),
                    "an edition item's card menu says why: " + card.OwnRefusal);
                vm.Technical = false;
                vm.Editor.CloseCard();
                await Idle();
            });

            await Soft("own: consumable", async () =>
            {
                await GoEditor();
                // Clears any query left by the previous stage before the sheet is opened again.
                vm.Editor.Query = ""; await Idle();
                await Click("HomeOwn");
                await OwnPickBase("Аптечка", "Medkit", "base");
                Check(OwnSheet.DonorText.Contains("189")
                    && OwnSheet.NoteList.Any(n => n.TextKey == "own.shared"),
                    "the base card shows its price and the shared note: " + OwnSheet.DonorText);
                await OwnVariants("81-own-step1");
                await OwnNext();
                Check(OwnSheet.NameUk.Length > 0 && OwnSheet.NameEn.Length > 0 && OwnSheet.CanNext,
                    "both names start from the base: " + OwnSheet.NameUk + " / " + OwnSheet.NameEn);
                // Emptying the EN name and then entering only a UK name (null for EN) must block
                // the next step.
                await Type("OwnNameEn", "");
                await OwnNames("Аптечка «Лікар»", null);
                Check(!OwnSheet.CanNext, "the EN name is needed");
                await Click("OwnTranslit");
                // Transliteration turns "Аптечка «Лікар»" into "Aptechka «Likar»" and flags that a
                // real translation is still wanted.
                Check(OwnSheet.NameEn == "Aptechka «Likar»" && OwnSheet.NeedsTranslate,
                    "transliteration fills EN and asks to translate");
                await Type("OwnNameEn", "Medic medkit");
                await Type("OwnDescUk", "Лікує повільніше, зате дешева.");
                await Type("OwnDescEn", "Heals slower but costs less.");
                // The preview shows the UK name upper-cased: "Аптечка «Лікар»" becomes "АПТЕЧКА
                // «ЛІКАР»".
                await Wait(() => OwnSheet.CanNext && OwnSheet.PreviewName == "АПТЕЧКА «ЛІКАР»", 3000, "names and preview");
                await OwnVariants("82-own-step2");

                await OwnNext();
                await OwnSet("item", "item.cost", "250");
                // Setting the value of the shared heal effect makes the sheet fork it; the group
                // then reports HasFork with the effect's name in ForkText.
                await OwnSet("effect:0", "effect.value", "40");
                var heal = OwnSheet.Groups.First(g => g.Rows.Any(r => r.Rec == "effect:0"));
                Check(heal.HasFork && heal.ForkText == Loc.F("own.forked", "відновлення здоров'я"),
                    "the heal shows its own copy: " + heal.ForkText);
                Check(Find<FrameworkElement>("OwnForked") != null, "the fork line is visible");
                await OwnVariants("83-own-step3");

                await OwnNext();
                // WhereNoneLine is the own.where.none text formatted with "04".
                Check(Find<FrameworkElement>("OwnWhereNone") != null
                    && OwnSheet.WhereNoneLine == Loc.F("own.where.none", "04"),
                    "step 4 says nobody gives the item yet and names step 04: " + OwnSheet.WhereNoneLine);
                await Shot("84-own-step4-uk-dark", false);

                await OwnFinish(1);
                // Records[0] is the medkit added just above; OwnRecord gives access to its fields
                // by record part and stored field name.
                var added = new OwnRecord(vm.S.Project.Records[0]);
                // The cost typed as "250" is stored as "250.0", while the heal value "40" is
                // stored as typed, and the heal must exist as a fork.
                Check(added.Field("item", "Cost").Value == "250.0"
                    && added.Field("effect:0", "ValueMin").Value == "40"
                    && added.Fork("effect:0") != null,
                    "the record holds the numbers and the fork");
                Check(LogHas("own item added: " + added.Sid), "the add is logged");
                Check(vm.Editor.History != null && vm.Editor.History.Acts.Any(x => x.Type == "addrecord"), "history has the act");
            });

            await Soft("own: grenade, armour, artifact", async () =>
            {
                // Three more items, each cloned from a different base with one field changed,
                // bringing the project to four records.
                await OwnClone("РГД", "GrenadeRGD5", "Граната «Грім»", "Thunder grenade", "explosion", "explosion.radius", "10", 2, "base");
                await OwnClone("Екзо", "Exoskeleton_Neutral_Armor", "Екзо «Броня»", "Exo armour", "item", "armor.protection.Radiation", "99", 3, "base");
                await OwnClone("Спалах", "EArtifactFlash", "Спалах «Дорогий»", "Costly flash", "item", "item.cost", "3333", 4, "base");
                var grenade = new OwnRecord(vm.S.Project.Records[1]);
                // The grenade radius typed in metres is stored in centimetres: 10 × 100 gives
                // "1000.0".
                Check(grenade.Field("explosion", "Radius").Value == "1000.0",
                    "10 m are stored as 1000 cm: " + grenade.Field("explosion", "Radius").Value);
            });

            await Soft("own: quest prefix", async () =>
            {
                // A quest item: its name key takes the quest prefix.
                await GoEditor();
                await Click("HomeOwn");
                await OwnPickBase("хліб", "FreshBread", "base");
                await OwnNext();
                await OwnNames("Хліб «Перевірка»", "Check bread");
                // KeysLine is checked only after Technical is switched on, and Technical is
                // switched off before the stage moves on.
                vm.Technical = true; await Idle();
                // A quest base gives the name key the sid_questItemprototypes_ prefix, not the
                // sid_items_ prefix used for plain items.
                Check(OwnSheet.KeysLine.Contains("sid_questItemprototypes_") && OwnSheet.KeysLine.Contains(Loc.Get("own.text.questkey")),
                    "the technical line shows the quest prefix: " + OwnSheet.KeysLine);
                await Shot("82b-own-questkey-uk-dark", false);
                vm.Technical = false;

                await OwnNext();
                await OwnNext();
                // The bread is the fifth record, so Records[4] in the build stage refers to it.
                await OwnFinish(5);
            });

            await Soft("own: build", async () =>
            {
                var mark = MarkBuild();
                await Build();
                await WaitBuilt(mark, 20000);
                Check(vm.Dialog is BuildCardVm c && c.HasOwn, "the build sheet names the shared names file");
                // GateText?.Contains("()") == false fails when GateText is null (null == false is
                // false), so the gate text must exist and contain no empty parentheses; FieldsText
                // "5" counts the five own items.
                Check(((BuildCardVm)vm.Dialog).FieldsLabel == Loc.Get("own.build.items")
                    && ((BuildCardVm)vm.Dialog).FieldsText == "5"
                    && ((BuildCardVm)vm.Dialog).GateText?.Contains("()") == false,
                    "an own-only build counts its items and names what is untested: "
                    + ((BuildCardVm)vm.Dialog).FieldsLabel + " " + ((BuildCardVm)vm.Dialog).FieldsText + " · " + ((BuildCardVm)vm.Dialog).GateText);
                await Shot("86-own-build-uk-dark", false);
                vm.Dialog = null;

                // PakMembers maps member paths to their bytes; the key of the open project is part
                // of every generated file name.
                var members = PakMembers(vm.LastBuild.PakPath);
                var key = vm.S.Project.ModKey;
                // One new-record file is expected per prototype kind touched so far: items, the
                // forked heal effect and the grenade's explosion.
                Check(members.Keys.Any(k => k.EndsWith("ItemPrototypes/ZMS_" + key + "_new.cfg", StringComparison.Ordinal))
                    && members.Keys.Any(k => k.EndsWith("EffectPrototypes/ZMS_" + key + "_new.cfg", StringComparison.Ordinal))
                    && members.Keys.Any(k => k.EndsWith("ExplosionPrototypes/ZMS_" + key + "_new.cfg", StringComparison.Ordinal)),
                    "new-record files for items, the heal and the blast: " + string.Join(", ", members.Keys.ToArray()));
                // Names go into a JSON sidecar under ZmsTexts, and no member of the mod pak may be
                // a .locres file.
                Check(members.ContainsKey("Stalker2/ZmsTexts/ZMS_" + key + ".json")
                    && !members.Keys.Any(k => k.EndsWith(".locres", StringComparison.OrdinalIgnoreCase)),
                    "the sidecar and no .locres");
                var sidecar = Encoding.UTF8.GetString(members["Stalker2/ZmsTexts/ZMS_" + key + ".json"]);
                var quest = new OwnRecord(vm.S.Project.Records[4]);
                var plain = new OwnRecord(vm.S.Project.Records[0]);
                // Reads back both key prefixes from the sidecar: the quest bread at Records[4] and
                // the plain medkit at Records[0].
                Check(sidecar.Contains("sid_questItemprototypes_" + quest.Sid + "_name")
                    && sidecar.Contains("sid_items_" + plain.Sid + "_name"),
                    "the quest prefix and the plain prefix are read back from the pak");
                // After the first build every record must carry a true "frozen" flag.
                Check(vm.S.Project.Records.All(x => x.Bool("frozen", false)), "the first build freezes the codes");
            });

            await Soft("own: install", async () =>
            {
                await Click("InstallButton");
                await Wait(() => vm.Dialog is InstalledVm && !vm.IsBusy, 20000, "the install sheet");
                var i = (InstalledVm)vm.Dialog;
                Check(File.Exists(TextsPakPath) && PakMembers(TextsPakPath).Count == 18, "ZmsTexts_P.pak with 18 members");
                Check(i.NoteList.Any(n => n.TextKey == "own.texts.done"), "the sheet says the names were updated");
                // At least five lines are expected, and the medkit's line must say it is given out
                // nowhere.
                Check(i.LineList.Count >= 5 && i.LineList.Any(l => l.Fields.Contains("Лікар") && l.Where.Contains(Loc.Get("own.check.nowhere"))),
                    "«Як перевірити в грі» lists the own items: " + string.Join(" | ", i.LineList.Select(l => l.Text)));
                // No Russian name was typed, so the ru table is expected to hold the English name.
                Check(TextsIn("uk").Values.Contains("Аптечка «Лікар»") && TextsIn("en").Values.Contains("Medic medkit")
                    && TextsIn("ru").Values.Contains("Medic medkit"),
                    "uk is Ukrainian, ru gets English");
                await Shot("87-own-install-uk-dark", false);
                vm.Dialog = null;

                await GoMods();
                var m = ModRow("OwnSmoke");
                // My mods shows one line per own item, five for OwnSmoke at this point.
                Check(m != null && m.HasOwnLines && m.OwnLines.Count == 5, "My mods lists the five items");
                // The first line must show the name with „“ inner quotes instead of the «» typed
                // in the sheet.
                Check(m.OwnLines[0].Text.Contains("Аптечка „Лікар“") && m.OwnLines[0].Text.Contains("ніде не видається"),
                    "the line names the item with inner quotes and where it comes from: " + m.OwnLines[0].Text);
                await ShotLight("85-own-mymods", false);
            });

            await Soft("own: two mods", async () =>
            {
                // A second mod with its own item: the texts pak holds both.
                await GoEditor();
                // A second project gets its own item; its count argument restarts at 1 because the
                // project is new.
                await Click("NewMod2"); await CreateProject("OwnSmokeTwo", "Другий мод");
                await OwnClone("Бинт", "Bandage", "Бинт «Другий»", "Second bandage", "item", "item.weight", "0,47", 1, "base");
                await Click("InstallButton");
                // The wait also accepts a closed dialog, as long as the app is idle and the
                // project counts as installed.
                await Wait(() => (vm.Dialog is InstalledVm || vm.Dialog == null) && !vm.IsBusy && vm.ProjectInstalled,
                    20000, "the second install");
                vm.Dialog = null;
                Check(TextsIn("en").Values.Contains("Second bandage") && TextsIn("en").Values.Contains("Medic medkit"),
                    "the texts pak holds both mods");
                await GoMods();
                await ModAction("ModRemove", "OwnSmokeTwo", r => r != null && r.St.State == "binned",
                    "remove the second mod");
                // After the second mod is removed the texts pak must still exist and keep the
                // first mod's names.
                Check(File.Exists(TextsPakPath) && !TextsIn("en").Values.Contains("Second bandage")
                    && TextsIn("en").Values.Contains("Medic medkit"),
                    "the other mod's names stay");
            });

            await Soft("own: foreign text", async () =>
            {
                // Builds a separate pak holding a uk locres member at the same member path the
                // texts pak uses; the ordinal SortedDictionary keeps member order fixed.
                var foreign = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                foreign[TextsPak.MemberPath("uk")] = Core.Loc.LegacyLocresWriter.Write("ST_S2BaseGameLocalization",
                    new Dictionary<string, string> { { "sid_items_ZmsOwn_X_name", "x" } });
                File.WriteAllBytes(Path.Combine(ModsDir, "ZmsProbeOwn_P.pak"), PakWriterV8.Build(foreign, "../../../"));
                await GoEditor();
                // The first mod is reopened explicitly, since the previous stage left the second
                // project open.
                vm.OpenProject(vm.S.ProjectPathFor("OwnSmoke"), true);
                await Wait(() => vm.S.Project != null && vm.S.Project.ModName == "OwnSmoke", 5000, "the first mod open again");
                // A sixth item is added so the install has new names to write while the foreign
                // pak is present.
                await OwnClone("Аптечка", "Medkit", "Аптечка «Третя»", "Third medkit", "item", "item.cost", "300", 6, "base");
                await Click("InstallButton");
                await Wait(() => vm.Dialog is InstalledVm && !vm.IsBusy, 20000, "the install sheet with a caution");
                var i = (InstalledVm)vm.Dialog;
                Check(i.NoteList.Any(n => n.TextKey == "own.text.foreign" && n.Text.Contains("ZmsProbeOwn")),
                    "own.text.foreign names the other pak");
                await Shot("88-own-foreign-uk-dark", false);
                vm.Dialog = null;
                // The probe pak is deleted so later stages do not see it.
                File.Delete(Path.Combine(ModsDir, "ZmsProbeOwn_P.pak"));
            });

            await Soft("own: texts failed", async () =>
            {
                // Our pak taken over by a mod with the same name: the texts pak is skipped
                // and the mod still installs.
                var path = TextsPakPath;
                // The real texts pak is kept in memory and written back at the end of the stage,
                // so the uninstall stage finds the genuine pak.
                var keep = File.ReadAllBytes(path);
                var take = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                // The replacement pak holds only one unrelated member, so the file at the texts
                // pak path no longer holds this app's names.
                take["Stalker2/Other.txt"] = Encoding.ASCII.GetBytes("not ours");
                File.WriteAllBytes(path, PakWriterV8.Build(take, "../../../"));
                await GoEditor();
                await OwnClone("Бинт", "Bandage", "Бинт «Четвертий»", "Fourth bandage", "item", "item.cost", "90", 7, "base");
                await Click("InstallButton");
                await Wait(() => vm.Dialog is InstalledVm && !vm.IsBusy, 20000, "the install sheet with a failure");
                var i = (InstalledVm)vm.Dialog;
                // The install must still complete, with TextsFailed set and the own.texts.failed
                // note shown.
                Check(i.TextsFailed && i.NoteList.Any(n => n.TextKey == "own.texts.failed"),
                    "the mod is installed but the names were not updated");
                Check(Find<Button>("InstalledTextsRetry") != null, "Try again is offered");
                await Shot("87b-own-texts-failed-uk-dark", false);
                vm.Dialog = null;
                File.WriteAllBytes(path, keep);
            });

            await Soft("own: v3", async () =>
            {
                // A v2 mod: the first own item saves it as format 3, the v2
                // copy is kept as .bak-v2, and the toast appears once.
                var v2Path = vm.S.ProjectPathFor("OwnSmokeV2");
                // A fresh project is forced to formatVersion 2 with empty disabledEdits and rules
                // lists before it is saved.
                var v2 = Project.Create("OwnSmokeV2", "Старий формат", "Old format", "");
                v2.Data["formatVersion"] = 2;
                v2.Data["disabledEdits"] = new List<object>();
                v2.Data["rules"] = new List<object>();
                v2.Save(v2Path);
                // Its bytes are read before opening so the .bak-v2 copy can be compared byte for
                // byte.
                var v2Bytes = File.ReadAllBytes(v2Path);
                vm.OpenProject(v2Path, true);
                await Wait(() => vm.S.Project != null && vm.S.Project.ModName == "OwnSmokeV2",
                    5000, "the v2 mod open");
                // Toasts are cleared first so the check below sees only toasts raised by this
                // first own item.
                vm.ClearToasts();
                await OwnClone("Бинт", "Bandage", "Бинт «V3»", "Bandage v3", "item", "item.cost", "75", 1, "base");
                Check(Project.Load(v2Path).Format == 3, "the project file has formatVersion 3");
                Check(File.Exists(v2Path + ".bak-v2") && PakFile.Same(v2Bytes, File.ReadAllBytes(v2Path + ".bak-v2")),
                    "the v2 copy is kept as .bak-v2");
                Check(vm.Toasts.Any(x => x.TextKey == "proj.v3.toast"), "the one-time toast says so");
                Check(LogHas("is saved in format 3 for the first time"), "the upgrade is logged");
                // OwnSmoke is reopened so the final stage works on the first mod.
                vm.OpenProject(vm.S.ProjectPathFor("OwnSmoke"), true);
                await Wait(() => vm.S.Project != null && vm.S.Project.ModName == "OwnSmoke",
                    5000, "the first mod open again");
            });

            await Soft("own: uninstall removes the names", async () =>
            {
                await GoMods();
                // OwnSmokeTwo was removed in an earlier stage, so removing OwnSmoke is expected to
                // delete the texts pak outright.
                await ModAction("ModRemove", "OwnSmoke", r => r != null && r.St.State == "binned",
                    "remove the first mod");
                Check(!File.Exists(TextsPakPath), "removing the last mod with names removes ZmsTexts_P.pak");
            });
        }

        /// <summary>
        /// Both views cast vm.Dialog with "as", so they are null whenever another dialog or none is
        /// open.
        /// </summary>
        private TraderPickerVm Picker => vm.Dialog as TraderPickerVm;
        private StashSheetVm StashSheet => vm.Dialog as StashSheetVm;

        /// <summary>
        /// Opens the picker, ticks the trader whose key matches, optionally enters a count, and
        /// closes with Done. A null max skips the count; shots adds the picker screenshots.
        /// </summary>
        private async Task PickTrader(string key, string max, bool shots)
        {
            await Click("WherePick");
            await Wait(() => Picker != null, 3000, "the trader picker");
            Check(Find<FrameworkElement>("TraderPickTag") != null, "the picker carries the Experimental tag");
            var row = Picker.All.FirstOrDefault(r => r.T.Key == key);
            Check(row != null, "the trader " + key + " is offered");
            // The row is matched through its DataContext, so the tick lands on the chosen trader
            // whatever its position.
            await ToggleWhere("TraderCheck", c => c.DataContext == row, true);
            Check(row.Picked, "the trader is picked");
            if (max != null)
            {
                await Type("TraderMax", max, t => t.DataContext == row);
                // The count counts as applied only once the row stores exactly the typed text and
                // reports no problem.
                await Wait(() => row.Max == max && !row.HasProblem, 3000, "the count to apply");
            }
            if (shots) await OwnVariants("89b-own-trader-picker");
            await Click("TraderDone");
            // Waits until the dialog is no longer the picker, so the caller resumes on the sheet
            // it came from.
            await Wait(() => !(vm.Dialog is TraderPickerVm), 3000, "back from the picker");
        }
    }
}
