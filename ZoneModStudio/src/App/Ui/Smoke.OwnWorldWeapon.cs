using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Tasks;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Present;
#if ZMS_INLINE_STEPS // namespaces of the inline steps' screens, which this Studio lacks
using ZoneModStudio.Core.Detect;
using ZoneModStudio.Core.Slot;
using ZoneModStudio.Core.Icons;
#endif
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // The key of the mod the own, world and weapon steps work on; the step that makes the
        // mod sets it, and the steps after it read the files named after it. fooPath is the
        // project NameDigits leaves for the receive step.
        string modKey, fooPath;

        private async Task OwnFlowB()
        {
#if ZMS_INLINE_STEPS // the first commit's inline steps, written against screens this Studio lacks: the build runs this Studio's own steps (#else)
            string modKey = null;
            string fooPath = null;
            await Soft("own: trader", async delegate
            {
                await WpnOpen("флешка", "MedkitFlashActivated");
                Check(OwnSheet.HasTrader, "Флешка is sold by Sidorovich");
                Check(OwnSheet.TraderHome != null && OwnSheet.TraderHome.DataContext == OwnSheet.TraderVm, "the trader home button reads the offers");
                await OwnInputValue("cost", "1200", "the price from the button");
                // The price change must raise a blocking issue within 3 seconds before its text is
                // checked.
                await Wait(delegate { return OwnSheet.HasIssue && OwnSheet.Blocked; }, 3000, "the 1 продавця story");
                Check(OwnSheet.Issues.Any(delegate(OwnIssueVm i) { return i.Severity == CheckSeverity.Error && (i.Text == "Тимчасово без зміни: ця речовина — лише 1 з 10 у базі."); }), "the one butler answer: " + string.Join(" | ", OwnSheet.Issues.Select(delegate(OwnIssueVm i) { return i.Text; })));
                Check(!OwnSheet.CanFinish, "the test load is over the limit");
                await OwnNext();
                Check(OwnSheet.IsForeign, "the mod of the item's nation opens for a mod sold by Sidorovich");
                await OwnMakeOwn();
                await Soft("own: sold at", async delegate
                {
                    Check(OwnSheet.OfferList.ItemsSource != null && (OwnSheet.OfferList.ItemsSource is System.Collections.IEnumerable), "the offers list carries rows");
                    Check(OwnSheet.OfferButton(false) != null && OwnSheet.OfferButton(false).Content != null, "the feed trader row renders");
                    Check(OwnSheet.OfferButton(true) != null && OwnSheet.OfferButton(true).Content != null, "the sells-to trader row renders");
                    await OwnInputValue("sold", "100");
                    OwnRecord w = new OwnRecord(vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Name("uk") == "Флешка"; }));
                    int count;
                    Loot elsewhere;
                    // The item must be both countable as loot (count above zero) and owned
                    // elsewhere as Experimental.
                    Check(vm.S.Index.Lootables().TryGetValue(w.Key, out count) && vm.S.Index.TryOwnership(w.Key, out elsewhere) && count > 0 && elsewhere == Loot.Experimental, "where else it counts");
                });
                await Soft("own: sold somewhere else", async delegate
                {
                    await OwnTo(false);
                    await OwnInput("OwnInput", "medkit_army");
                    await Wait(delegate
                    {
                        return OwnSheet.MagRowList.Concat(OwnSheet.Groups.SelectMany(delegate(OwnGroupVm g) { return g.Rows; })).Any(delegate(OwnFieldRowVm r) { return r.Def.Id == "cost" && r.Value == "1000"; });
                    }, 4000, "the other sellers to pay for the donor");
                    JObject rec = (JObject)vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Key.EndsWith(":MedkitFlashActivated"); }).Deep();
                    // A deep copy of the record is read, so the check sees the saved cost field as
                    // it stands.
                    Check("1000".Equals(OwnRecord.Fields(rec).First(delegate(OwnField f) { return f.Def.Id == "cost"; }).Raw), "the changed value is in the item");
                    OwnSheet.Finish();
                    await Wait(delegate { return !(vm.Dialog is OwnSheetVm); }, 5000, "the item saved");
                });
                await Soft("own: doctor names it", async delegate
                {
                    string mod = vm.S.Project.Manifest.Mod;
                    if (mod != vm.Store.Get("learned.own.mod.uk"))
                    {
                        Check(false, "the item is made on the learned mod: " + mod);
                    }

                    ModReport now = ModFolder.EffectiveMod(vm.S.Project);
                    ModReport old = ModFolder.EffectiveMod(vm.S.Project);
                    // Both reports are taken before the name is cleared, and the finally puts
                    // old.Mod back even when the nameless check throws. Without that, every later
                    // step would run on a project with no mod name.
                    try
                    {
                        // Clearing the mod name makes EffectiveMod give the nameless report. Its
                        // problems, joined with '|', must equal the three localized sentences
                        // joined with single spaces, compared ordinally.
                        vm.S.Project.Manifest.Mod = null;
                        ModReport nameless = ModFolder.EffectiveMod(vm.S.Project);
                        Check(string.Equals(string.Join("|", nameless.Problems), Loc.Get("own.mod.intro", null) + " " + Loc.Get("own.mod.usedot", null) + " " + Loc.Get("own.mod.usedot2", null), StringComparison.Ordinal), "a project with no learned mod: " + string.Join("|", nameless.Problems));
                    }
                    finally
                    {
                        vm.S.Project.Manifest.Mod = old.Mod;
                    }

                    Check(now.Mod == mod && now.Problems.Count == 0, "the learned mod answers all three doubts");
                    // A new item goes under
                    // DataRoot\gamedata\mods\<mod>\items\own\<first>\<second>, compared ordinally.
                    Check(string.Equals(ModFolder.Folder(mod, "Flash", "Awesome"), vm.S.Roots.DataRoot + "\\gamedata\\mods\\" + mod + "\\items\\own\\Flash\\Awesome", StringComparison.Ordinal), "a new item opens under its maker's name");
                    string text = System.IO.File.ReadAllText(vm.S.Roots.ModOrderFile, Encoding.UTF8);
                    // The mod order file must hold the mod name with a leading '*'.
                    Check(text.Contains("*" + mod), "it switched on all by itself");
                    // The mod's own order file is named modorder.<mod>.txt.
                    Check(string.Equals(System.IO.Path.GetFileName(ModFolder.ModOrderFile(mod)), "modorder." + mod + ".txt", StringComparison.Ordinal), "the sub-order is named for the mod");
                    // modKey and fooPath are set only here. The next step reads fooPath, so they
                    // stay null if this step stops before this line.
                    modKey = mod;
                    fooPath = ModFolder.Folder(mod, "_Own", "Foo");
                });
                await Soft("own: a second item parks the first", async delegate
                {
                    await GoEditor();
                    vm.Editor.Onboarding = Onboarding.New(false, false);
                    await Wait(delegate { return vm.Editor.Onboarding.Card is NewItemVm; }, 3000, "the new item card");
                    ((NewItemVm)vm.Editor.Onboarding.Card).Apply();
                    await Wait(delegate { return vm.Dialog is OwnSheetVm; }, 5000, "the second item dialog");

                    await OwnPickBase("АКМ-74", "AK74_Walnut_GL");
                    await OwnTo(false);
                    await OwnMakeOwn();
                    await OwnInputValue("sold", "120", "the kind of sale");
                    await OwnFront(2);
                    OwnSheet.Finish();
                    await Wait(delegate { return !(vm.Dialog is OwnSheetVm); }, 5000, "the second item saved");
                    string fooText = OwnHand.ReadLoose(fooPath);
                    string fooBase = OwnHand.Relative(vm.S.Project, fooPath);
                    // After the second item is saved, the first item's loose file must hold an
                    // empty config and no component ids.
                    Check(OwnConfig.IsEmpty(new OwnConfig(fooText, fooBase)) && !RecordParse.ComponentIds(fooText).Any(), "the first item's build config and its bundle are back home: " + fooText);
                    string secondPath = vm.S.Project.ItemFolder("DemoMaker", "Destroyer", "RPG7");
                    string secondText = OwnHand.ReadLoose(secondPath);
                    string secondBase = OwnHand.Relative(vm.S.Project, secondPath);
                    Check(OwnConfig.IsEmpty(new OwnConfig(secondText, secondBase)), "the second item carries no parked config yet: " + secondText);

                    Archives.PatchOne(vm.S.Project.Manifest, vm.S.Project.Records, new System.Collections.Generic.List<string> { "items/ammo/57x28/ammo_5.7x28_ss190.item" }, new AmmoSlotsOption());
                    // Patching the ammo file alone must leave the 5.7x28 round not attached in the
                    // project copy.
                    Check(!RecordParse.IsAttached(System.IO.Path.Combine(vm.S.Project.Folder, "items", "ammo", "57x28", "ammo_5.7x28_ss190.item"), "ammo_5_7x28_ss7"), "this weapon's magazine is back loose on its own spot on the map");
                });
                await Soft("own: trader card sells her", async delegate
                {
                    // BaseOf keeps only the text after '|'. For example,
                    // "demomaker:Destroyer:RPG7|knife_japan_digital" gives "knife_japan_digital".
                    Check(OwnRecord.BaseOf("demomaker:Destroyer:RPG7|knife_japan_digital", (IRecord)null) == "knife_japan_digital", "the serial prefix is dropped");
                    // The registry id is parsed with the invariant culture, so the Ukrainian UI
                    // culture cannot change how it reads.
                    int id = int.Parse(vm.S.Registry.IdOf(new OwnRecord(vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Key == "own:DemoMaker/Destroyer/RPG7"; })).Key), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    XrCloud.Unpack(Smoke.Gamedata() + "\\configs\\creatures\\trader\\trader_names.ltx").Add(new XrCloud.Section { Name = "zone_mod_smoke_sell", Keys = new System.Collections.Generic.Dictionary<string, string> { { "skill", "trader" }, { "level", "all" }, { "method", "Own(DemoMaker/Destroyer/RPG7,name:0,sell)" } } });
                    TraderNames.CreateOwn("ZmsSell", "knife_japan_digital", "0");
                    new ScriptInstaller(vm.S.Roots, vm.S.Project).Install();
                    string trader = TraderNames.File(vm.S.Roots, "ZmsSell");
                    Check(System.IO.File.ReadAllText(trader, Encoding.UTF8).Contains("Own(DemoMaker/Destroyer/RPG7,name:0,sell)"), "the custom trader offers the knife she did not offer before");
                    Check(XrCloud.Unpack(trader).Has("zone_mod_smoke_sell"), "a trader card with no serial is added whole, because the file is full");
                    await Relaunch();
                });
            });
            await Soft("own: where else", async delegate
            {
                JObject medkit = vm.S.Registry.Vanilla("medkit");
                Check(Vendors.For(vm.S.Roots, medkit).Contains("MedkitFlashActivated"), "brother-chronicles sells your item: " + string.Join(",", Vendors.For(vm.S.Roots, medkit).ToArray()));
                Check(Vendors.Traders(vm.S.Roots, Vendors.For(vm.S.Roots, medkit), medkit).Any(delegate(TraderInfo t) { return t.Own; }), "the trader is marked own");
            });
            await Soft("stash: new", StashNew);
            await Soft("stash: change", StashChange);
#else
            // The own item with a trader and the where-else sheet of this Studio (Smoke.Trader).
            await Soft("own: trader", _OwnWhereFlow);
            await Soft("own: where else", _OwnWhereSheet);
            var stash = new Scenario { smoke = this };
            await Soft("stash: new", () => { stash.modKey = modKey; return stash.Stash(); });
            await Soft("stash: change", () => StashChange(stash.spawnBefore));
#endif
            await Soft("name: digits", NameDigits);
            await Soft("doctor: 0.3.0", DoctorPreviousVersion);
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("receive: refusals", ReceiveRefusals);
#else
            await Soft("receive: refusals", () => ReceiveRefusals(fooPath));
#endif
        }

        /// <summary>
        /// This is null whenever the current dialog is something other than the world sheet.
        /// </summary>
        private WorldSheetVm World
        {
            get { return vm.Dialog as WorldSheetVm; }
        }

        private async Task WorldOpen(string button, Func<WorldSheetVm, bool> isIt)
        {
            await GoEditor();
            // The open card is closed and the search query cleared before clicking, so the sheet
            // opens from the plain editor page.
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Idle();
            await Click(button, null);
            // 30 seconds is allowed here because the sheet reads the game data before Loading
            // turns false.
            await Wait(delegate { return World != null && isIt(World) && !World.Loading; }, 30000, "the world sheet with the game data read");
            Check(this.Find<FrameworkElement>("WorldExpTag", null) != null && this.Find<FrameworkElement>("WorldExp", null) != null, "the sheet carries the Experimental tag and note");
        }

        private async Task WorldPoint(string text)
        {
            await Type("WorldPoint", text, null);
            await Wait(delegate { return World.Place != null && World.Place.HasPoint && World.Place.Complete; }, 3000, "the point " + text);
        }

        private JObject WorldRegistry()
        {
            return vm.S.MakeInstaller().RegistryEntry(WorldMod);
        }

        private async Task WorldInstall()
        {
            await GoEditor();
            vm.Editor.CloseCard();
            await Idle();
            await Click("InstallButton", null);
            // The install may end with the result dialog open or already closed. Either way it
            // must be idle and marked installed, and the dialog is then cleared.
            await Wait(delegate { return (vm.Dialog is InstalledVm || vm.Dialog == null) && !vm.IsBusy && vm.ProjectInstalled; }, 30000, "the install");
            vm.Dialog = null;
        }

        private static string WorldFile(Dictionary<string, byte[]> m, string end)
        {
            // Nothing matching gives a default pair whose Value is null, so the method returns
            // null. When several keys end the same way, the first one in enumeration order wins.
            KeyValuePair<string, byte[]> found = m.FirstOrDefault(delegate(KeyValuePair<string, byte[]> x) { return x.Key.EndsWith(end, StringComparison.Ordinal); });
            if (found.Value != null)
            {
                return Encoding.UTF8.GetString(found.Value);
            }
            return null;
        }

        private async Task OwnFlowC()
        {
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            string modKey = vm.Store.Get("learned.own.mod.uk");
            await Soft("world: guide", async delegate
            {
                await Do(() => { vm.Store.Put("own.diary.chat", "123456789"); });
                await OwnPickBase("East1", "Psy_Static_Field");
                await OwnTo(false);
                await OwnMakeOwn();
                await Choose("OwnFMapShow");
                OwnMapPage page = OwnSheet.Fields.First(delegate(OwnFieldRowVm r) { return r.Def.Id == "map"; }).Page;
                Check(page.Target != null && page.Target.Relation == MapRelation.ForeignMod, "a mod's own map is a story to tell");
                Check(page.TargetGuide != null && page.TargetGuide.Reason.Length > 20, "the guide explains what is wrong");
                Check(!page.TargetGuide.CanHere, "this chat is not one of mine");
                await Click("ObjHereGo", null);
                Check(page.Target != null && page.Target.Relation != MapRelation.ForeignMod && page.TargetGuide == null, "adding it to the diary places it here");
                await Choose("OwnFMapAsk");
                await OwnInput("OwnInput", "psy");
                await Idle();
                await Screenshot("301-own-map-guide");
            });
            await Soft("world: guide foreign mod", async delegate
            {
                Check(new MapRegionIndex(new[] { MapConfig.Load(vm.S.Store.Get(Prefs.MapPath)) },
                    new System.Collections.Generic.Dictionary<string, string> { { "zone_bar", "Зона" } }).Settlement == "зона", "a Brother-Chronicles settlement is a region of its own");
            });
            await Soft("world: relations grid", async delegate
            {
                await Do(() => { vm.Store.Put("own.diary.chat", "123456789"); });
                RelationScenario.Build().Dump(Final("OwnSmoke") + "\\configs\\creatures\\mutants\\mutant_faction_relations.ltx", vm.S.Encoding);
                await Click("HomeRelations", null);
                await Wait(delegate { return vm.Dialog is RelationsVm; }, 4000, "relations");
                RelationsVm rel = (RelationsVm)vm.Dialog;
                Check(rel.Ready, "relations read: " + rel.Error);
                Check(rel.HasPlayer && rel.PlayerGroups.Sum(delegate(RelGroupVm g) { return g.Chips.Count; }) > 0, "the у грі list gains the player's own section");
                Check(rel.PlayerKicker.Contains("нейтральних 3") && rel.PlayerKicker.Contains("не можуть зустрітись 4"), "the player's own section sums up its neighbours: " + rel.PlayerKicker);
                Check(rel.Diary != null && rel.Diary.CurrentChat == "123456789-own", "the owner변 own create is selected");
                Check(vm.S.Project.EnabledWorldScripts().Contains("ZmsRelations1234"), "the own changed the stored world through _r2_world_relations.script");
                Check(rel.Diary.NowLine.Contains("Зона") && rel.ChipList.ItemsSource is System.Collections.IEnumerable, "the сьогодні line names the place and the list is matrix-driven");
                FactionRelation edge = new RelationMatrix(rel.Model.Profile).Between("own:Kardan_Lager", "own:Zone");
                string meaning = rel.Diary.Writer.DetailRelationName(edge);
                Check(meaning.Contains("напружен"), "an edge with no kind names the level, not 'friendly': " + meaning);
                extra["relations"] = rel.PlayerKicker;
                await Screenshot("303-relations");
                await Choose("RelViewTable");
                await Idle();
                await Screenshot("304-relations-table");
                await Choose("RelViewList");
                await ClickChecked("RelClose");
                await Wait(delegate { return !(vm.Dialog is RelationsVm); }, 3000, "relations closed");
            });
            await Soft("world: new group", async delegate
            {
                await Spawn(NewItemScope.NewGroup, "learn_own_for_doctor_windows32");
                Check(vm.S.Project.Manifest.Mod == modKey, "a own group still opens the «Мої предмети» mod");
                OwnRecord head = new OwnRecord(vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Key == "own:DemoMaker/Destroyer/RPG7"; }));
                // The head record is used when it hosts pieces. Otherwise any other own-group
                // record stands in as the piece.
                OwnRecord piece = head.HostCount > 0 ? head : new OwnRecord(vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Key != head.Key && RecordParse.IsOwnGroupRecord((JObject)r); }));
                Check(RecordParse.IsOwnGroupRecord(piece.Ns.JO()), "an own gun's parts are taken apart too");
                await Do(() => vm.S.Project.Reload());
                await Back();
                int spawn = vm.Spawn(piece.Key);
                await Spawn(NewItemScope.OwnIn + "DemoMaker/Destroyer/RPG7", modKey);
                // Spawning the second group must raise this piece's spawn count by exactly one.
                Check(vm.Spawn(piece.Key) == spawn + 1, "the two groups are two girls: now " + vm.Spawn(piece.Key));
                JObject bare = vm.S.Project.Records.First(delegate(JObject r) { return new OwnRecord(r).Key == piece.Key; });
                Check(RecordParse.IsOwnGroupRecord(bare, true), "the other girl kept her serial: " + bare.Get<string>("script_spawn_serial_config_section"));
                // The project's master serial must equal the highest serial on any record. Records
                // with no serial count as 0.
                Check(vm.S.Project.Master.Serial == vm.S.Project.Records.Max(delegate(JObject r) { return r.Get<int?>("script_spawn_serial_number") ?? 0; }), "the counter never goes back on the group's own number");
            });
            await Soft("world: weather", async delegate
            {
                await Click("HomeWorld", null);
                await WorldAction("world.weather", true);
                JObject file = JsonReader.Parse(System.IO.File.ReadAllText(vm.S.Project.WorldModsFile, Encoding.UTF8));
                JObject m = (JObject)file.Get<JObject>("own_weather_regions").Deep();
                // An empty array stands in when the bunker key is missing, so the failure message
                // can still be built.
                Check(m.Get<JArray>("ax_station_sakharova_bunker").ValuesEqual("weather_clear") && string.Equals(m.Get<string>("ax_exoplanet_gubernator_test"), "weather_thundershowers"), "хмариться gloriously: " + string.Join(",", (m.Get<JArray>("ax_station_sakharova_bunker") ?? new JArray()).ToArray()));
                Check(file.Get<string>("note").Contains("_r2_world_weather"), "its own memory");
                Check(!(await Vendors.Detect(vm.S.Project, vm.S.Roots)).WeatherList.ModName.Equals(modKey), "it does not claim the weather list when a world, not a week of rain, is meant");
                await Do(() => { vm.Store.Put("world.weather.on", "false"); });
            });
            await Soft("world: protected", async delegate
            {
                Shrine core = Shrine.Named(vm.S.Project, vm.S.Records, "ShrineSgc_Art_Battering");
                int keep = core.Group.OwnMemberCount;
                await Spawn(NewItemScope.OwnIn + "ЗМС/Примхливе/ShrineSgc_Art_Battering", modKey);
                Check(core.Group.OwnMemberCount == keep + 1, "a girl, born where the fragile item is");
                Check(new RuleValueProposal("SmokeProtoParent", null, new[] { "ShrineSgc_Art_Battering" }).Mod == modKey, "a girl parented on the fragile item is protected too, through the ALife");
                WeatherProtection was = await WorldProtection.Current(vm.S.Project, vm.S.Roots);
                Check(was.Set(), "the interior of the fragile piece is protected by default: " + string.Join(",", was.Interiors));
                await WorldAction("world.protect.provide", false);
                // Providing protection must store "True" under ProtectProvideKey.
                Check(vm.Store.Get(Prefs.ProtectProvideKey) == "True", "the toggle switches itself off");
                await WorldAction("world.protect.undo", false);
                // After undo, the stored toggle is back to the value it had before the step ran
                // ("True" or "False").
                Check(vm.Store.Get(Prefs.ProtectProvideKey) == (was.Provide ? "True" : "False"), "turned off by hand, it stays off");
                await WorldAction("world.protect", true);
                WeatherProtection isNow = await WorldProtection.Current(vm.S.Project, vm.S.Roots);
                // Protecting again must keep the same panes and interiors, in the same order, with
                // Provide off.
                Check(isNow.Set() && isNow.Panes.SequenceEqual(was.Panes) && isNow.Interiors.SequenceEqual(was.Interiors) && !isNow.Provide, "it protects what it protects now");
                await Do(() => { vm.S.Project.Reload(); });
            });
            await Soft("world: fog, dry, psy spot", async delegate
            {
                WorldSheetVm w = vm.World;
                await Wait(delegate { return w.Weather != null && w.Weather.Read != null; }, 30000, "the weather page");
                ((DrCommand)w.Weather.CalmCommand).Execute(null);
                await Wait(delegate { return !w.Weather.Busy; }, 10000, "calm test to finish");
                Check(w.Weather.Line().Contains("спрацював бар"), "it announces that the test happened: " + w.Weather.Line());
                // Environment.TickCount is in milliseconds. The calm weather must be in place
                // under 5000 ms after the test started.
                Check(System.Environment.TickCount - vm.S.TestStartedAt < 5000, "calm test switches the weather instantly");

                await Wait(delegate { return w.Weather != null && w.Weather.Read != null; }, 30000, "the weather page");
                VerifyResult fog = await w.Weather.TestFogNow();
                Check(fog.Ok && fog.Waited, "the thick-fog test waits for the change: " + fog.Line());
                Check((await WorldProtection.Current(vm.S.Project, vm.S.Roots)).Status == WeatherProtectionStatus.Normal || !(await WorldProtection.Current(vm.S.Project, vm.S.Roots)).Provide, "and gets the pane back afterwards");

                await Wait(delegate { return w.Dry != null && w.Dry.Status == WorldState.Set; }, 60000, "the game's own figures");
                // The expected line is the exact Ukrainian text with its figures. Any change in
                // rounding or wording fails here.
                Check(File.Exists(vm.S.Store.Get(Prefs.DryPath)) && w.Dry.NowLine == "на поверхні — 31°С сухо, на рівні ґрунту — +4°С" && w.Dry.WeatherState == "спека", "the sum is the game's own formula: " + w.Dry.NowLine);
                Check(w.Dry.Final.Bundle.AmbientScript().Contains("+ item_mod_hardness_max + 0.15") && w.Dry.Final.Bundle.AmbientScript().Contains("artifact_heated_thermic"), "and in the game it reads that way exactly: " + w.Dry.Final.Bundle.AmbientScript());

                await WorldAction("world.psy", false);
                PsyZonesVm p = w.Psy;
                Check(p != null && p.Zones.Contains("ah_strange_place"), "a new zone of the same kind is one button away");
                p.Reach = 4;
                p.Regenerates = true;
                await Do(() => { p.Apply(); });
                await Wait(delegate { return !(vm.Dialog is PsyZonesVm); }, 5000, "the zone closes");
                // The first primitive in the ah_strange_place sector is the new spot. It is null
                // when Apply added none.
                Primitive spot = vm.S.Project.Records.SelectMany(delegate(JObject r) { return RecordParse.Primitives(r); }).FirstOrDefault(delegate(Primitive x) { return string.Equals(x.Hubs.Sector, "ah_strange_place", StringComparison.Ordinal); });
                Check(spot != null && spot.Hubs.Family == HubFamily.Anomaly, "the spot stands in the anomaly zone");
                Check(ParticleCatalog.ByStyle("ah_strange_place").Spawn("smell").ToList().Count == 1 && Match.Analyzable(spot.Hubs).Ok, "following the house's own convention, its purpose being projection — hand-editing one huge file...");
                Check((await WorldProtection.Current(vm.S.Project, vm.S.Roots)).Status != WeatherProtectionStatus.Normal, "the new spot is inside the protected region");
            });
#else
            // The world sheets of this Studio; Guide sets modKey, the key of the world mod.
            await Soft("world: guide", Guide);
            await Soft("world: guide foreign mod", WorldGuideIndex);
            await Soft("world: relations grid", FeatureRelationsGrid);
            await Soft("world: new group", () => RelationsSheet(modKey));
            await Soft("world: weather", () => ZoneFogTable(modKey));
            await Soft("world: protected", ZoneProtectedPoint);
            await Soft("world: fog, dry, psy spot", () => RegisteredExtras(modKey));
#endif
            await Soft("world: psy area disabled", WorldPsyAreaDisabled);
            await Soft("world: campfire", WorldCampfire);
            await Soft("world: scene move", WorldSceneMove);
            await Soft("world: upgrade AK-74", WorldUpgradeAk);
            await Soft("world: upgrade taken cell", WorldUpgradeTakenCell);
            await Soft("world: my mods", WorldMyMods);
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("world: doctor", WorldDoctor);
#else
            await Soft("world: doctor", () => WorldDoctor(null));
#endif
            await Soft("world: remove safely", WorldRemoveSafely);
        }

        private async Task OwnFlowD()
        {
            await Soft("own: settings checks card", async delegate
            {
                await GoEditor();
                await Choose("NavSettings");
                await Wait(delegate { return vm.Page is SettingsVm; }, 3000, "settings");
                OwnChecksVm card = vm.Prefs.OwnChecks;
                // The ids are sorted ordinally, so "GW10" comes before "GW2". The expected list is
                // written in that order.
                Check(card.Rows.Where(delegate(OwnCheckRowVm r) { return r.Shown; })
                        .Select(delegate(OwnCheckRowVm r) { return r.Test.Id; })
                        .OrderBy(delegate(string x) { return x; }, StringComparer.Ordinal)
                        .SequenceEqual(new[] { "G1", "G2", "G3", "GM1", "GM2", "GM3", "GM4", "GM5", "GM6", "GM7", "GMP", "GW1", "GW10", "GW11", "GW2", "GW3", "GW4", "GW5", "GW6", "GW6b", "GW7", "GW8", "GW9", "O10" }),
                    "only the plain checks show without technical names: " + string.Join(",", card.Rows.Where(delegate(OwnCheckRowVm r) { return r.Shown; }).Select(delegate(OwnCheckRowVm r) { return r.Test.Id; }).ToArray()));
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "G1"; }).Label == Loc.Get("own.gate.G1"), "plain labels");
                // GM2b must exist but stay hidden while technical names are off.
                Check(card.Rows.Any(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }) && !card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }).Shown, "GM2b needs Studio's test build: its row shows only with technical names");
                this.Need<Border>("OwnChecksCard", null).BringIntoView();
                await Idle();
                await OwnVariants("104-settings-own-checks");
                await Click("OwnCheckHow", delegate(Button x)
                {
                    OwnCheckRowVm row = x.DataContext as OwnCheckRowVm;
                    return row != null && row.Test.Id == "G1";
                });
                await Wait(delegate
                {
                    MessageVm message = vm.Dialog as MessageVm;
                    return message != null && message.Id == "gatehow";
                }, 3000, "the how-to sheet");
                await Matrix("104b-gate-how");
                await Click("GateHowClose", null);
                await Click("OwnCheckPass", delegate(Button x)
                {
                    OwnCheckRowVm row = x.DataContext as OwnCheckRowVm;
                    return row != null && row.Test.Id == "G1";
                });
                await Wait(delegate
                {
                    MessageVm message = vm.Dialog as MessageVm;
                    return message != null && message.Id == "gateconfirm";
                }, 3000, "the confirm sheet");
                await Matrix("104c-gate-confirm");
                await Click("GateConfirmNo", null);
                // Answering no on the confirm sheet must leave G1 without a "pass" result.
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "G1"; }).Result != "pass", "cancel records nothing");
                // With technical names on, every row must show. The flag is turned off again at
                // the end of the step, so later steps see plain labels.
                vm.Technical = true;
                await Idle();
                Check(card.Rows.Count(delegate(OwnCheckRowVm r) { return r.Shown; }) == card.Rows.Count, "technical names show the probe rows too");
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }).Label == ModelGates.Tests.First(delegate(OwnGateTest t) { return t.Id == "GM2b"; }).Label(Loc.I.Lang), "GM2b carries its technical label");
                vm.Technical = false;
                await Idle();
            });
            await Soft("own: search group and card menu", async delegate
            {
                vm.OpenProject(vm.S.ProjectPathFor("OwnSmoke"), true);
                await Wait(delegate { return vm.S.Project != null && vm.S.Project.ModName == "OwnSmoke"; }, 5000, "the own mod open");
                await GoEditor();
                await Search("Лікар", "KindAll");
                await Wait(delegate { return this.Find<FrameworkElement>("OwnHits", null) != null && this.Find<FrameworkElement>("OwnHits", null).IsVisible; }, 3000, "the «Мої предмети» group");
                await ShotLight("106-search-own-group", false);
                await Search("Аптечка", "KindAll");
                await SelectResult(delegate(ResultVm r) { return r.R.Key == "Medkit"; }, "the medkit");
                CardVm card = vm.Editor.Card;
                Check(card != null && card.CanOwnShow && card.OwnMakeCmd.CanExecute(null), "the card menu offers «Зробити свій предмет на основі цього»");
                vm.Editor.CloseCard();
                await Idle();
            });
        }

        private async Task WpnOpen(string query, string key, string layer = "base")
        {
            await GoEditor();
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Idle();
            await Click("HomeOwn", null);
            await Wait(delegate { return OwnSheet != null; }, 3000, "the own item sheet");
            await OwnPickBase(query, key, layer);
        }

        private async Task WpnType(string fieldId, string text)
        {
            await Type("OwnInput", text, delegate(TextBox t)
            {
                OwnFieldRowVm row = t.DataContext as OwnFieldRowVm;
                return row != null && row.Def.Id == fieldId && t.IsVisible;
            });
            // A comma is turned into a dot before the invariant parse, so "0,15" and "0.15" both
            // give 0.15.
            double want = double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
            await Wait(delegate
            {
                return OwnSheet.MagRowList.Concat(OwnSheet.Groups.SelectMany(delegate(OwnGroupVm g) { return g.Rows; })).Any(delegate(OwnFieldRowVm r)
                {
                    // The row must be changed and free of problems, not just typed into. The
                    // stored value, turned back into display units, must match within 1e-6 so
                    // rounding in the conversion still passes.
                    return r.Def.Id == fieldId && !r.HasProblem && r.Changed && Math.Abs(OwnFields.ToDisplay(r.Def, r.CurrentStored) - want) < 1e-06;
                });
            }, 4000, "the value " + fieldId + " = " + text + " to apply");
        }

        private async Task WpnToGear()
        {
            // The sheet advances one step at a time until it reaches step 4, the attachments and
            // ammo step checked next.
            while (OwnSheet.Step < 4)
            {
                await OwnNext();
            }
            Check(OwnSheet.IsGearStep && this.Find<FrameworkElement>("WpnGear", null) != null, "the attachments and ammo step");
        }

        private OwnRecord WpnRecord(string uk)
        {
            // This returns null when no record has this Ukrainian name.
            JObject found = vm.S.Project.Records.FirstOrDefault(delegate(JObject r) { return new OwnRecord(r).Name("uk") == uk; });
            if (found != null)
            {
                return new OwnRecord(found);
            }
            return null;
        }

        private async Task OwnFlowE()
        {
            await Soft("weapon: AK clone", WeaponAkClone);
            await Soft("weapon: home button", WeaponHomeButton);
#if ZMS_INLINE_STEPS // the first commit's text: the build runs the #else
            await Soft("weapon: Viper scope", WeaponViperScope);
            await Soft("weapon: caliber", WeaponCaliber);
            await Soft("weapon: M860", WeaponM860);
#else
            // WeaponAkClone sets modKey, the key of the weapon mod the runs below build.
            var run = new WeaponRun { smoke = this };
            await Soft("weapon: Viper scope", () => { run.modKey = modKey; return run.ViperScopeRail(); });
            await Soft("weapon: caliber", run.OtherCaliber);
            await Soft("weapon: M860", run.ShotgunNoMag);
#endif
            await Soft("weapon: DLC1", WeaponDlc1);
            await Soft("ammo: own kind", AmmoOwnKind);
            await Soft("ammo: kind taken", AmmoKindTaken);
            await Soft("weapon: own ammo from step 4", WeaponOwnAmmoFromGear);
            await Soft("weapon: pre-upgraded", WeaponPreUpgraded);
            await Soft("weapon: stash", WeaponStash);
            await Soft("weapon: upgrade", WeaponUpgrade);
            await Soft("weapon: my mods + doctor", WeaponMyModsDoctor);
        }

        /// <summary>
        /// Every visible status mark in the shell must expose an accessible name.
        /// </summary>
        private void NoColourOnlyState(string where)
        {
            List<string> bare = new List<string>();
            foreach (StatusMark mark in this.All<StatusMark>(shell))
            {
                if (mark.IsVisible)
                {
                    // A mark whose automation peer has no name carries its state by colour alone,
                    // and a screen reader would read nothing.
                    AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(mark);
                    if (string.IsNullOrWhiteSpace(peer == null ? null : peer.GetName()))
                    {
                        bare.Add(StatusKinds.Id(mark.Kind) + " in " + (mark.DataContext == null ? "-" : mark.DataContext.GetType().Name));
                    }
                }
            }
            // All bare marks are gathered first, so one failure lists every mark on the page, each
            // with its status id and the type of its DataContext.
            Check(bare.Count == 0, "state marks without a word on " + where + ": " + string.Join(" | ", bare.ToArray()));
        }

        private bool InWindow(FrameworkElement e)
        {
            if (e == null || !e.IsVisible || e.ActualWidth <= 0 || e.ActualHeight <= 0)
            {
                return false;
            }
            // TranslatePoint throws InvalidOperationException when the element and the shell share
            // no visual ancestor. Such an element counts as not in the window rather than failing
            // the run.
            try
            {
                Point topLeft = e.TranslatePoint(new Point(0, 0), shell);
                Point bottomRight = e.TranslatePoint(new Point(e.ActualWidth, e.ActualHeight), shell);
                Rect window = new Rect(0, 0, shell.ActualWidth, shell.ActualHeight);
                // Intersecting is enough, so an element that is partly scrolled or clipped still
                // counts as in the window.
                return window.IntersectsWith(new Rect(topLeft, bottomRight));
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// This returns the ids of visible elements whose bounds go past the shell, each with its
        /// measured extent for the report.
        /// </summary>
        private List<string> OutsideWindow(params string[] ids)
        {
            List<string> outside = new List<string>();
            foreach (string id in ids)
            {
                FrameworkElement e = this.Find<FrameworkElement>(id, null);
                // Ids that are missing or hidden are skipped. Only elements that show but spill
                // past the shell are reported.
                if (e != null && e.IsVisible)
                {
                    Point topLeft = e.TranslatePoint(new Point(0, 0), shell);
                    Point bottomRight = e.TranslatePoint(new Point(e.ActualWidth, e.ActualHeight), shell);
                    // There is one pixel of slack on each edge so layout rounding is not reported.
                    // An element narrower than one pixel is listed too, since it has collapsed to
                    // nothing.
                    if (e.ActualWidth < 1 || topLeft.X < -1 || bottomRight.X > shell.ActualWidth + 1 || topLeft.Y < -1 || bottomRight.Y > shell.ActualHeight + 1)
                    {
                        outside.Add(id + " (" + Math.Round(topLeft.X).ToString() + ".." + Math.Round(bottomRight.X).ToString() + " of " + Math.Round(shell.ActualWidth).ToString() + ", w " + Math.Round(e.ActualWidth).ToString() + ")");
                    }
                }
            }
            return outside;
        }

        private async Task DialogInside(string where)
        {
            await Idle();
            FrameworkElement host = shell.FindName("DialogHost") as FrameworkElement;
            // A DialogHost with no visual children counts as no dialog on screen, even if
            // vm.Dialog is set, and the check is skipped.
            FrameworkElement filled = host == null || VisualTreeHelper.GetChildrenCount(host) == 0 ? null : host;
            if (vm.Dialog == null || filled == null)
            {
                return;
            }
            // The first Border under the host is taken as the dialog's box. If there is none, the
            // host itself is measured.
            FrameworkElement box = this.All<Border>(host).FirstOrDefault() ?? filled;
            Point topLeft = box.TranslatePoint(new Point(0, 0), shell);
            Point bottomRight = box.TranslatePoint(new Point(box.ActualWidth, box.ActualHeight), shell);
            // Only the width is checked, with one pixel of slack. A dialog taller than the window
            // is allowed, so long sheets can scroll.
            Check(topLeft.X >= -1 && bottomRight.X <= shell.ActualWidth + 1, "the dialog fits the window width on " + where + ": " + Math.Round(topLeft.X).ToString() + ".." + Math.Round(bottomRight.X).ToString() + " of " + Math.Round(shell.ActualWidth).ToString());
        }

        private async Task SmallCheck(string where)
        {
            int oldWidth = width;
            int oldHeight = height;
            // The width and height fields change along with the real window, so anything that
            // reads them during the check sees the small size.
            width = 960;
            height = 560;
            await Resize(960, 560);
            await Idle();
            // The saved size goes back in the finally, so a failed dialog check never leaves the
            // window at 960 × 560 for the screenshots that follow.
            try
            {
                await DialogInside(where + " at 960 × 560");
            }
            finally
            {
                width = oldWidth;
                height = oldHeight;
                await Resize(oldWidth, oldHeight);
                await Idle();
            }
        }

        /// <summary>
        /// This runs the colour-only check, takes the light screenshot and, unless en is false, the
        /// English one as well.
        /// </summary>
        private async Task FullSet(string name, bool en = true)
        {
            NoColourOnlyState(name);
            await ShotLight(name, false);
            if (en)
            {
                await EnShot(name);
            }
        }

        private async Task EnShotRaw(string name)
        {
            vm.SetLanguage("en");
            await Idle();
            // Ukrainian comes back in the finally even if the English shot fails, because the
            // later checks compare against Ukrainian text.
            try
            {
                await Shot(name + "-en-dark", false);
            }
            finally
            {
                vm.SetLanguage("uk");
                await Idle();
            }
        }

        private async Task ToggleButtonOn(string id, bool want)
        {
            await Idle();
            ToggleButton button = this.Need<ToggleButton>(id, null);
            // The toggle is flipped only when its state differs, so calling this with the state it
            // already has does nothing.
            if (button.IsChecked.GetValueOrDefault() != want)
            {
                // The toggle is flipped through its automation peer, the way assistive tools
                // would. Its accessible name is checked before it is used.
                AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(button);
                Check(!string.IsNullOrEmpty(peer.GetName()), "toggle without an accessible name: " + id);
                ((IToggleProvider)peer.GetPattern(PatternInterface.Toggle)).Toggle();
            }
            await Idle();
        }

        private async Task OpenRecord(string reference)
        {
            Record r = vm.S.Index.Get(reference);
            Check(r != null, "record " + reference);
            await GoEditor();
            vm.Editor.Open(r, false);
            await Wait(delegate { return vm.Editor.Card != null && vm.Editor.Card.Rec == r; }, 5000, "card of " + reference);
            await Idle();
        }

        private string R2Tmp
        {
            get
            {
                // CreateDirectory does nothing when the folder already exists, so every read
                // returns a folder that is there.
                string dir = System.IO.Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-r2");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private async Task R2RealFlow()
        {
            await Soft("r2 real: Kora-1911 as in the game", async delegate
            {
                await OpenRecord("base:ItemPrototypes:GunKora_HG");
                await Wait(delegate { return vm.Editor.Card.HasInGame; }, 5000, "in-game block on the Kora");
                InGameVm ig = vm.Editor.Card.InGame;
                // Bars[0] is damage and Bars[4] is handling. The numbers are matched as
                // comma-decimal text, as shown on screen.
                Check(ig.HasBars && ig.Bars[0].WasNumber.Contains("2,1") && ig.Bars[4].WasNumber.Contains("3,6"), "Kora bars: damage ≈ 2,1, handling ≈ 3,6: " + string.Join(" ", ig.Bars.Select(delegate(BarVm b) { return b.WasNumber; }).ToArray()));
                ig.Open = true;
                await Idle();
                // 1.1 kg of pistol plus 7 rounds × 0.008 kg = 1.156 kg. The start is compared as
                // text because the Ukrainian culture prints a decimal comma.
                Check(ig.WeightWas.StartsWith("1,156"), "Kora weight with rounds 1,1 + 7 × 0,008: " + ig.WeightWas);
                // Only the part before the arrow is kept, and only its digits, so group spaces
                // drop out. For example, "1 850 → …" gives 1850.
                string digits = new string(ig.SellText.Split('→')[0].Where(char.IsDigit).ToArray());
                int sell;
                Check(ig.HasPrice && int.TryParse(digits, out sell) && sell >= 1800 && sell < 1900 && ig.RoundsLine != null, "Sidorovich pays 1 800 for the pistol plus the loaded rounds at 100 %: " + ig.SellText + " · " + ig.RoundsLine);
                extra["koraBars"] = string.Join(" ", ig.Bars.Select(delegate(BarVm b) { return b.WasNumber; }).ToArray());
                extra["koraWeight"] = ig.WeightWas;
                extra["koraSell"] = ig.SellText;
                await ShotLight("71-ingame-kora", false);
            });
            await Soft("r2 real: faction relations from the game", async delegate
            {
                await GoEditor();
                vm.Editor.CloseCard();
                await Idle();
                await Click("HomeRelations", null);
                await Wait(delegate
                {
                    RelationsVm reading = vm.Dialog as RelationsVm;
                    // The wait also ends on HasError, so a failed read stops early and the next
                    // Check reports rel.Error instead of timing out.
                    return reading != null && (reading.Ready || reading.HasError);
                }, 60000, "relations read from the game");
                RelationsVm rel = (RelationsVm)vm.Dialog;
                Check(rel.Ready, "relations ready: " + rel.Error);
                // The player must be paired with at least 20 factions across all groups when the
                // real game data is read.
                Check(rel.PlayerGroups.Sum(delegate(RelGroupVm g) { return g.Chips.Count; }) >= 20, "factions paired with you: " + rel.PlayerKicker);
                extra["relations"] = rel.PlayerKicker;
                await ShotLight("73-relations-real", false);
                await Choose("RelViewTable");
                await ShotLight("73b-relations-table-real", false);
                await Click("RelClose", null);
            });
            await Soft("r2 real: pistols on the class plot", async delegate
            {
                await OpenRecord("base:ItemPrototypes:GunKora_HG");
                vm.Editor.Card.PlotCmd.Execute(null);
                await Wait(delegate { return vm.Dialog is PlotVm; }, 5000, "class plot");
                PlotVm plot = (PlotVm)vm.Dialog;
                // At least 8 points are needed for the pistol class to count as a population on
                // the plot.
                Check(plot.HasPoints && plot.Model.Points.Count >= 8, "a pistol population: " + plot.Model.Points.Count.ToString());
                extra["pistolPlot"] = plot.CountLine + " · " + plot.OutliersKicker;
                await ShotLight("77-plot-pistols", false);
                await Click("PlotClose", null);
                vm.Editor.CloseCard();
            });
        }
    }
}
