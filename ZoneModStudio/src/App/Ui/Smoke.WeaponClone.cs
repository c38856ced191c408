/*
 * Drives the app's own UI through one full custom-weapon session and asserts on what it shows. It
 * creates a weapon mod, opens the custom-weapon sheet from an existing rifle's card, and walks the
 * five wizard steps: names, damage and rate, magazine and scope, then trader. It finishes, builds
 * the pak, reads the generated config files back, and reopens the built weapon to check its
 * cautions. Each stage awaits UI helpers such as Click, Choose and Wait, then asserts with Check
 * against the sheet view model and named elements. The order is fixed, because every Check reads
 * state left by the clicks before it, and steps advance only through OwnNext.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>The weapon you make for yourself.</summary>
        public async Task WeaponAkClone()
        {
            await GoEditor();
            await Click("NewMod2");
            await CreateProject(WeaponMod, "Моя зброя");
            // The project's mod key is captured here because the built pak names its generated
            // files with it.
            modKey = vm.S.Project.ModKey;

            // The card opens the sheet for any weapon.
            await Search("АКМ-74С", "KindAll");
            // The result is picked by record key, not by label, so a change in display text cannot
            // select the wrong weapon.
            await SelectResult(r => r.R.Key == "GunAK74_ST", "the AK");
            CardVm owned = vm.Editor.Card;
            // CanExecute(null) is checked as well as the label, so the menu entry must be usable,
            // not just present.
            Check(owned.OwnMakeLabel == Loc.Get("wpn.make") && owned.OwnMakeCmd.CanExecute(null),
                  "the card menu offers «Зробити свою зброю на основі цієї»: " + owned.OwnMakeLabel);
            await ClickMenu(Need<Button>("CardMore"), "CardMenuOwn");
            // Polls for up to 3000 ms until the dialog is the weapon sheet, rather than any other
            // sheet.
            await Wait(() => vm.Dialog is OwnSheetVm s && s.Title == Loc.Get("wpn.title"), 3000,
                       "the weapon sheet on the AK");
            // five steps: the weapon wizard
            Check(OwnSheet.Title == Loc.Get("wpn.title")
                  && Find<FrameworkElement>("WpnSteps") is not null
                  && Find<FrameworkElement>("OwnSteps") is null,
                  "five steps: " + OwnSheet.Title);
            // The base line names the caliber and the magazine.
            Check(OwnSheet.DonorText.Contains("5,45×39") && OwnSheet.DonorText.Contains("30"),
                  "the base line: " + OwnSheet.DonorText);
            // Notes are matched by TextKey, so their order in the list does not matter.
            Check(OwnSheet.NoteList.Any(n => n.TextKey == "wpn.shared")
                  && OwnSheet.NoteList.Any(n => n.TextKey == "wpn.samemodel" && n.Text.Contains("Лумокс")),
                  "shared with the base and the same model");
            Check(Find<FrameworkElement>("OwnExpTag") is not null
                  && OwnSheet.ExpText == Loc.Get("wpn.exp"),
                  "Experimental tag and note");
            // The card is closed while the sheet stays open as the dialog, and later checks read
            // OwnSheet.
            vm.Editor.CloseCard();

            // 1. The weapon's own glyph instead of a generic one; the base line quotes
            //    the price in coupons.
            Check(OwnSheet.TitleKind && OwnSheet.TitleGlyph == "K.Rifle"
                  && OwnSheet.DonorGlyph == "K.Rifle",
                  "the rifle glyph on the title and the base card: " + OwnSheet.DonorGlyph);
            // The expected price is formatted with the same NumFmt.Coupons call and locale, so the
            // check tests that the sheet uses coupon formatting, not one literal string.
            Check(OwnSheet.DonorText.Contains(NumFmt.Coupons(10000, "uk")),
                  "the base price says coupons: " + OwnSheet.DonorText);
            await OwnVariants("110-wpn-step1");
            await OwnNext();
            // The prefilled names are checked only after OwnNext, so they must be filled in when
            // step 2 is entered.
            Check(OwnSheet.NameUk == "АКМ-74С (своя)" && OwnSheet.NameEn == "AKM-74S (custom)",
                  "the name is prefilled from the base: "
                  + OwnSheet.NameUk + " / " + OwnSheet.NameEn);

            // 2. Names
            await OwnVariants("110a-wpn-step2");
            // Replaces the prefilled names, and the record is later found by the Ukrainian name.
            await OwnNames("АК «Мисливець»", "AK Hunter");
            await OwnNext();

            // 3. Performance
            await OwnSet("playerDmg", "weapon.damage", "30");
            // Setting the rate should also rewrite the recoil timing: 800 rounds a minute gives 60
            // / 800 = 0.075 s between shots.
            await OwnSet("setup", "weapon.rpm", "800");
            // the group says plainly that it is forked from the base
            var own = OwnSheet.Groups.First(g => g.Rows.Any(r => r.Def.Id == "weapon.damage"));
            // The group is found by its damage row, and its fork text must be formatted with the
            // base weapon's name.
            Check(own.HasFork && own.ForkText == Loc.F("wpn.forked", "АКМ-74С"),
                  "the plain reassurance: " + own.ForkText);
            // Proves the recoil field was derived from the rate entry and not typed in.
            Check(OwnSheet.Draft.Rec.Field("setup", "RecoilInterval")?.Value == "0.075",
                  "the recoil timing follows the rate");
            Check(OwnSheet.Groups.SelectMany(g => g.Rows).Any(r => r.Def.Id == "item.durability" && r.HasHint)
                  && OwnSheet.Groups.SelectMany(g => g.Rows).Any(r => r.Def.Id == "weapon.rpm" && r.Label == Loc.Get("own.f.weapon.rpm")),
                  "durability hint and the rate label");
            Check(Find<FrameworkElement>("OwnHint", e => e.IsVisible) is not null
                  && Find<FrameworkElement>("WpnUiBars") is not null,
                  "hints and the tooltip-bar switch");
            await OwnVariants("110b-wpn-step3");
            await OwnNext();

            // 4. Gear, ammo and sights
            Check(OwnSheet.IsGearStep, "step 4");
            // Exactly three ammo choices are required, while the caliber list only needs at least
            // four.
            Check(OwnSheet.CaliberList.Count >= 4 && OwnSheet.AmmoList.Count == 3
                  && OwnSheet.SlotList.Any(s => s.Slot == "Scope"),
                  "caliber, the three game kinds and the scope slot");
            Check(OwnSheet.CaliberClosed && Find<FrameworkElement>("WpnCaliberLine") is not null
                  && Find<FrameworkElement>("WpnCaliber") is null,
                  "the caliber is one line until «Інший калібр…»");
            var fork = Need<FrameworkElement>("WpnSlots");
            var caliber = Need<FrameworkElement>("WpnCaliberLine");
            // Converts the slot panel's origin into the caliber line's coordinates, and a negative
            // Y means the slots are laid out above the caliber.
            Check(fork.TranslatePoint(new Point(0, 0), caliber).Y < 0,
                  "the built-in parts come before the caliber");
            var choices = OwnSheet.MagList.Select(x => x.Label)
                .Concat(OwnSheet.AmmoList.Select(x => x.Label))
                .Concat(OwnSheet.SlotList.SelectMany(s => s.Choices.Select(x => x.Label)))
                .Concat(OwnSheet.PreList.Select(x => x.Label))
                .Concat(OwnSheet.CaliberList.Select(x => x.Label)).ToList();
            // Every label from all five choice lists is tested, and a failure message lists only
            // the labels that matched.
            Check(!choices.Any(WeaponNames.LooksLikeSid),
                  "no record codes in the step 4 labels: " + string.Join(" | ", choices.Where(WeaponNames.LooksLikeSid).ToArray()));
            // The part after the colon carries the attach id that the next check looks for among
            // the record's built-in parts.
            await Choose("WpnSlotScope:RU_X4Scope_1@X4ScopeSocket");
            Check(WeaponSpec.Builtins(OwnSheet.Draft.Rec).Any(b => b.Attach == "RU_X4Scope_1"),
                  "the PSO is built in");
            Check(OwnSheet.SlotList.First(s => s.Slot == "Scope").Choices
                  .Any(x => x.Label.Contains(Loc.F("wpn.part.from", "Валик „Лумокс“"))),
                  "a same-model scope from another weapon is offered");
            // The own magazine mode must be chosen before the capacity is typed, and the 40 is
            // then read from the field at mag, Magazine, MaxAmmo.
            await Choose("WpnMag:own");
            await WpnType("weapon.magazine", "40");
            Check(WeaponSpec.MagMode(OwnSheet.Draft.Rec) == "own"
                  && OwnSheet.Draft.Rec.Field("mag", "Magazine", "MaxAmmo")!.Value == "40",
                  "an own magazine of 40");
            Check(OwnSheet.GearNoteList.Any(n => n.TextKey == "wpn.mag.builtin")
                  && OwnSheet.GearNoteList.Any(n => n.TextKey == "wpn.part.only"),
                  "the magazine and parts notes");
            await OwnVariants("111-wpn-step4");
            // Scrolls the parts panel into view and waits for idle, so layout has settled before
            // the shot is taken.
            Need<FrameworkElement>("WpnSlots").BringIntoView();
            await Idle();
            await ShotLight("111d-wpn-parts", false);
            await OwnNext();

            // 5. Where to get it
            Check(OwnSheet.IsWhereStep && Find<FrameworkElement>("OwnWhere") is not null,
                  "step 5 «Де взяти»");
            // The step number is passed as the text "05", so the line must show it with a leading
            // zero.
            Check(Find<FrameworkElement>("OwnWhereNone") is not null
                  && OwnSheet.WhereNoneLine == Loc.F("own.where.none", "05"),
                  "nothing picked yet: the note names step 05: " + OwnSheet.WhereNoneLine);
            Check(Find<FrameworkElement>("WpnWhereNpc") is null
                  && Find<FrameworkElement>("WpnNpcWait") is not null,
                  "one plain line says NPCs come later");
            await PickTrader(TraderB, null, false);
            await Toggle("WpnSellAmmo", true);
            // The ammo it sells is named as the rounds' record names it in Ukrainian.
            string ammoName = WeaponSales.AmmoName(vm.S.Index, vm.S.Project, OwnSheet.Draft.Rec, "uk");
            // The expected label is built from the looked-up ammo name with the same format key
            // and arguments, so the check compares both the wording and the values.
            Check(OwnSheet.SellAmmo && ammoName is not null && ammoName.Contains("5,45")
                  && OwnSheet.SellAmmoLabel == Loc.F("wpn.where.ammo.named",
                      Quotes.Inner(ammoName, "uk"), 30, 90),
                  "sell ammo too, with the ammo and the count: " + OwnSheet.SellAmmoLabel);
            await OwnVariants("113-wpn-step5");
            await OwnFinish(2);

            // built: the record, the weapon sheet, and the four files.
            var ak = WpnRecord("АК «Мисливець»")!;
            Check(ak is not null && WhereOps.Traders(ak.Raw).Count == 1, "the weapon is in the mod with its trader");
            // Selling ammo adds a separate record of kind "addition", and there must be exactly
            // one, with one trader.
            var ownAmmo = vm.S.Project.RecordsOf("addition");
            Check(ownAmmo.Count == 1 && WhereOps.Traders(ownAmmo[0]).Count == 1,
                  "the trader also sells the game's 5.45 rounds");
            Check(WeaponSales.Selling(vm.S.Index, vm.S.Project, ak),
                  "the mod reads as selling the ammo");
            // Reopening at step 5 rebuilds the sheet from the saved record, so a ticked SellAmmo
            // shows that the choice was stored.
            vm.OpenOwnRecord(ak.Id, 5);
            await Wait(() => OwnSheet.IsWhereStep, 3000, "the weapon reopened at step 5");
            Check(OwnSheet.SellAmmo, "the reopened sheet shows «Продавати й набої до неї» ticked");
            await Click("OwnCancel");
            await Wait(() => vm.Dialog is null, 3000, "closed");
            // The mark is taken before Build, so WaitBuilt waits for a build newer than it.
            var mark = MarkBuild();
            await Build();
            await WaitBuilt(mark);
            vm.Dialog = null;
            var pk = PakMembers(vm.LastBuild!.PakPath);
            // All four generated files share the name ZMS_{modKey}_new.cfg in different folders,
            // and WorldFile yields null when one is absent.
            string? item = WorldFile(pk, $"GameData/ItemPrototypes/ZMS_{modKey}_new.cfg");
            string? setup = WorldFile(pk, $"WeaponGeneralSetupPrototypes/ZMS_{modKey}_new.cfg");
            string? attr = WorldFile(pk, $"WeaponAttributesPrototypes/ZMS_{modKey}_new.cfg");
            string? character = WorldFile(pk, $"CharacterWeaponSettingsPrototypes/ZMS_{modKey}_new.cfg");
            Check(item is not null && setup is not null && attr is not null && character is not null,
                  "four _new files: " + string.Join(", ", pk.Keys));
            // The trailing newline after MaxAmmo = 40 keeps a longer number such as 400 from
            // matching.
            Check(item!.Contains($"GeneralWeaponSetup = {ak.Sid}_GS")
                  && item.Contains($"{ak.Sid}_Mag : struct.begin {{refurl=../ItemPrototypes.cfg;refkey=GunAK74_MagDefault}}")
                  && item.Contains("      MaxAmmo = 40\n"), "item and magazine read back");
            // The setup file must attach both the own magazine and the chosen scope, and carry the
            // 0.075 interval derived from the rate.
            Check(setup!.Contains($"AttachSID = {ak.Sid}_Mag") && setup.Contains("AttachSID = RU_X4Scope_1")
                  && setup.Contains("FireInterval = 0.075"), "the setup fork read back");
            // Damage entered as 30 is written with one decimal place.
            Check(character!.Contains("BaseDamage = 30.0"), "the damage read back");
            Check(LogHas($"own item added: {ak.Sid}"), "the add is logged");

            // change again: the weapon opens at step 4, and changing its part is a caution
            ak = WpnRecord("АК «Мисливець»")!;
            Check(ak.Frozen, "the built weapon is frozen");
            vm.OpenOwnRecord(ak.Id, 4);
            await Wait(() => OwnSheet.IsGearStep, 3000, "the built weapon at step 4");
            // With no change made there must be no save caution, and it must appear only once the
            // magazine is switched to base.
            Check(!OwnSheet.GearNoteList.Any(n => n.TextKey == "wpn.saved.parts"),
                  "no caution before a change");
            await Choose("WpnMag:base");
            Check(OwnSheet.GearNoteList.Any(n => n.TextKey == "wpn.saved.parts"),
                  "changing the magazine of a built weapon warns about saves");
            // Switching back to the own magazine restores the built setup before the barrel part
            // is tried.
            await Choose("WpnMag:own");
            // A part only the expansion has — say so, and that the mod will need it.
            await Choose("WpnSlotBarrel:Gun_Silence_Silen@SilencerMuzzleSocket");
            Check(OwnSheet.GearNoteList.Any(
                      n => n.TextKey == "wpn.part.dlc1" && n.Text.Contains("Тиша")),
                  "a DLC1 part on a base-game weapon says the mod will need DLC1");
            // Cancelling closes the sheet without saving the magazine and barrel changes.
            await Click("OwnCancel");
            await Wait(() => vm.Dialog is null, 3000, "closed without saving");
        }
    }
}
