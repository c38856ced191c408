// STAND-IN: the part of the fake game (see FakeGame.cs) that the window app's self-check
// (--smoke fake) reads: weapons with their setup, attribute and damage records, ammo, medicine,
// quest and template items, a trader with its stock, two NPCs, faction relations, quest rewards, uk/en names and
// descriptions, the difficulty names, a DLC1 pak, an edition pak and a foreign mod in ~mods. The
// update build (update) differs in a few numbers and records, as a game update would. Every record
// and text is made up for the self-check; nothing here describes the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Stubs
{
    public static class FakeFlowData
    {
        const string Setup = "WeaponData/WeaponGeneralSetupPrototypes", Damage = "WeaponData/CharacterWeaponSettingsPrototypes";
        const string Gun = "Type=EItemType::Weapon|";
        const string Bars = "|DamageUI=0.3|AccuracyUI=0.5|RateOfFireUI=0.5|RangeUI=0.4|HandlingUI=0.5";

        // base items: key, parent, fields, English name, Ukrainian name (no name: a hidden record)
        static readonly string[][] Items =
        {
            new[] { "FakeNote", null, "Type=EItemType::Info|IsQuestItem=true|Cost=0.0|Weight=0.05", "Fake note", "Фейкова записка" },
            new[] { "GunPM_HG", null, Gun + "Cost=1500.0|Weight=0.7|BaseDurability=1200.0|PlayerWeaponAttributes=GunPM_HG", "PM", "ПМ" },
            new[] { "GunPTM_HG", null, Gun + "Cost=1700.0|Weight=0.8|BaseDurability=1200.0|GeneralWeaponSetup=GunPTM_HG|PlayerWeaponAttributes=GunPTM_HG", "PTM", "ПТМ" },
            new[] { "GunFakeSaiga_SG", null, Gun + "Cost=9000.0|Weight=3.6|BaseDurability=1500.0|GeneralWeaponSetup=GunFakeSaiga_SG|PlayerWeaponAttributes=GunFakeSaiga_SG", "Fake Saiga-12", "Фейкова Сайга-12" },
            new[] { "GunAK74_ST", null, Gun + "Cost=10000.0|Weight=3.3|BaseDurability=2000.0|GeneralWeaponSetup=GunAK74_ST|PlayerWeaponAttributes=GunAK74_ST", "AKM-74S", "АКМ-74С" },
            new[] { "GunM860_SG", null, Gun + "Cost=7000.0|Weight=3.4|BaseDurability=1600.0|GeneralWeaponSetup=GunM860_SG|PlayerWeaponAttributes=GunM860_SG", "M860", "M860" },
            new[] { "GunViper_PP", null, Gun + "Cost=8000.0|Weight=2.5|BaseDurability=1400.0|GeneralWeaponSetup=GunViper_PP|PlayerWeaponAttributes=GunViper_PP", "Viper", "Viper" },
            new[] { "TemplateWeapon", null, Gun + "Cost=1.0|Weight=1.0", null, null },
            new[] { "TemplateConsumable", null, "Type=EItemType::Consumable|Weight=0.1", null, null },
            new[] { "A545D", null, "Type=EItemType::Ammo|Cost=14.0|Weight=0.01|Caliber=EAmmoCaliber::A545|AmmoType=EAmmoType::ArmorPiercing", "5.45x39 mm PS", "5,45×39 мм ПС" },
            new[] { "A556D", null, "Type=EItemType::Ammo|Cost=16.0|Weight=0.012|Caliber=EAmmoCaliber::A556|AmmoType=EAmmoType::Default", "5.56x45 mm", "5,56×45 мм" },
            new[] { "Medkit", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Medicine|Cost=189.0|Weight=0.6", "Medkit", "Аптечка" },
            new[] { "QuestMedkit", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Medicine|IsQuestItem=true|Cost=0.0|Weight=0.5", "Quest medkit", "Аптечка для завдання" },
            new[] { "Bandage", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Medicine|Cost=60.0|Weight=0.1", "Bandage", "Бинт" },
            new[] { "FreshBread", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Food|Cost=40.0|Weight=0.3", null, null },
            new[] { "GrenadeRGD5", null, "Type=EItemType::Grenade|Cost=300.0|Weight=0.3", "RGD-5 grenade", "Граната РГД-5" },
            new[] { "Exoskeleton_Neutral_Armor", null, "Type=EItemType::Armor|Cost=90000.0|Weight=7.0|Protection/Burn=30.0|Protection/Radiation=40.0", "Exoskeleton", "Екзоскелет" },
            new[] { "EArtifactFlash", null, "Type=EItemType::Artifact|Cost=5000.0|Weight=0.5", "Flash", "Спалах" },
            // the records `samples` edits
            new[] { "Bread", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Food|Cost=30.0|Weight=0.3", "Bread", "Хліб" },
            new[] { "SEVA_Neutral_Armor", null, "Type=EItemType::Armor|Cost=60000.0|Weight=5.0|Protection/Burn=20.0|Protection/Radiation=50.0", "SEVA suit", "Костюм СЕВА" },
            new[] { "GrenadeF1", null, "Type=EItemType::Grenade|Cost=350.0|Weight=0.6", "F1 grenade", "Граната Ф-1" },
        };

        // other records: pack, group, key, parent, fields
        static readonly string[][] Records =
        {
            new[] { "BaseGame", Setup, "FakeRifle_GS", null, "AmmoCaliber=EAmmoCaliber::A545|MaxAmmo=30|FireInterval=0.1" + FakeModels.SetupPart },
            new[] { "BaseGame", Setup, "GunPTM_HG", null, "AmmoCaliber=EAmmoCaliber::A919|MaxAmmo=8|FireInterval=0.2" },
            new[] { "BaseGame", Setup, "GunFakeSaiga_SG", null, "AmmoCaliber=EAmmoCaliber::A12|MaxAmmo=8|FireInterval=0.25" },
            new[] { "BaseGame", Setup, "GunAK74_ST", null, "AmmoCaliber=EAmmoCaliber::A545|MaxAmmo=30|FireInterval=0.1" },
            new[] { "BaseGame", Setup, "GunM860_SG", null, "AmmoCaliber=EAmmoCaliber::A12|MaxAmmo=6|FireInterval=0.8" },
            new[] { "BaseGame", Setup, "GunViper_PP", null, "AmmoCaliber=EAmmoCaliber::A919|MaxAmmo=30|FireInterval=0.07" },
            new[] { "BaseGame", FakeGame.Attributes, "FakeRifle_Player", null, "DefaultWeaponSettingsSID=FakeRifle_Player" },
            new[] { "BaseGame", FakeGame.Attributes, "GunPM_HG", null, "DefaultWeaponSettingsSID=GunPM_HG" },
            new[] { "BaseGame", FakeGame.Attributes, "GunPTM_HG", null, "DefaultWeaponSettingsSID=GunPTM_HG" },
            new[] { "BaseGame", FakeGame.Attributes, "GunFakeSaiga_SG", null, "DefaultWeaponSettingsSID=GunFakeSaiga_SG" },
            new[] { "BaseGame", FakeGame.Attributes, "GunAK74_ST", null, "DefaultWeaponSettingsSID=GunAK74_ST" },
            new[] { "BaseGame", FakeGame.Attributes, "GunM860_SG", null, "DefaultWeaponSettingsSID=GunM860_SG" },
            new[] { "BaseGame", FakeGame.Attributes, "GunViper_PP", null, "DefaultWeaponSettingsSID=GunViper_PP" },
            new[] { "BaseGame", Damage, "FakeRifle_Player", null, "BaseDamage=23.0|ArmorPiercing=2.0|DamageUI=0.42|AccuracyUI=0.5|RateOfFireUI=0.6|RangeUI=0.55|HandlingUI=0.5" },
            new[] { "BaseGame", Damage, "GunPM_HG", null, "BaseDamage=18.0|ArmorPiercing=1.0" + Bars },
            new[] { "BaseGame", Damage, "GunPTM_HG", null, "BaseDamage=17.0|ArmorPiercing=1.0" + Bars },
            new[] { "BaseGame", Damage, "GunFakeSaiga_SG", null, "BaseDamage=20.0|ArmorPiercing=1.0" + Bars },
            new[] { "BaseGame", Damage, "GunAK74_ST", null, "BaseDamage=21.0|ArmorPiercing=2.0" + Bars },
            new[] { "BaseGame", Damage, "GunM860_SG", null, "BaseDamage=19.0|ArmorPiercing=1.0" + Bars },
            new[] { "BaseGame", Damage, "GunViper_PP", null, "BaseDamage=15.0|ArmorPiercing=1.0" + Bars },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "FakeVillage_TradeItemGenerator", null, "ItemGenerator/[0]/Category=EItemGenerationCategory::Consumable"
                + "|ItemGenerator/[0]/PossibleItems/[0]/ItemPrototypeSID=FakeMedkit|ItemGenerator/[0]/PossibleItems/[0]/MinCount=1|ItemGenerator/[0]/PossibleItems/[0]/MaxCount=3|ItemGenerator/[0]/PossibleItems/[0]/Chance=0.5"
                + "|ItemGenerator/[0]/PossibleItems/[1]/ItemPrototypeSID=FakeAmmo545|ItemGenerator/[0]/PossibleItems/[1]/MinCount=30|ItemGenerator/[0]/PossibleItems/[1]/MaxCount=60|ItemGenerator/[0]/PossibleItems/[1]/Chance=1.0" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "FakeQ_reward_var1", null, "MoneyGenerator/MinCount=1000|MoneyGenerator/MaxCount=1000" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "FakeQ_reward_var2", null, "MoneyGenerator/MinCount=500|MoneyGenerator/MaxCount=1500|ItemGenerator/[0]/Category=EItemGenerationCategory::Consumable"
                + "|ItemGenerator/[0]/PossibleItems/[0]/ItemPrototypeSID=FakeMedkit|ItemGenerator/[0]/PossibleItems/[0]/MinCount=2|ItemGenerator/[0]/PossibleItems/[0]/MaxCount=2" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "FakeQ_reward_var3", "FakeQ_reward_var1", "ItemGenerator/[0]/Category=EItemGenerationCategory::Ammo"
                + "|ItemGenerator/[0]/PossibleItems/[0]/ItemPrototypeSID=FakeAmmo545|ItemGenerator/[0]/PossibleItems/[0]/MinCount=30" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "EQ999_reward_var01", null, "ItemGenerator/[0]/Category=EItemGenerationCategory::Ammo"
                + "|ItemGenerator/[0]/PossibleItems/[0]/ItemPrototypeSID=FakeAmmo545|ItemGenerator/[0]/PossibleItems/[0]/MinCount=20|ItemGenerator/[0]/PossibleItems/[0]/Chance=0.5" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "Default_reward_Stash", null, "Category=EItemGenerationCategory::None" },
            new[] { "BaseGame", "NPCPrototypes", "FakeStalker", null, "NameTextKey=sid_npc_FakeStalker_name" },
            new[] { "BaseGame", "NPCPrototypes", "FakeBandit", null, "NameTextKey=sid_npc_FakeBandit_name" },
            new[] { "BaseGame", "NPCPrototypes", "FakeVillageTrader", null, "NameTextKey=sid_npc_FakeVillageTrader_name" },
            new[] { "BaseGame", "ObjPrototypes", "FakeStalker", null, "Type=EObjType::NPC|NPCPrototypeSID=FakeStalker|Faction=Neutrals"
                + "|BoneDamageCoefficients/[0]/DamageBone=EDamageBone::Body|BoneDamageCoefficients/[0]/DamageCoef=1.0|BoneDamageCoefficients/[1]/DamageBone=EDamageBone::Head|BoneDamageCoefficients/[1]/DamageCoef=2.5"
                + "|BoneDamageCoefficients/[2]/DamageBone=EDamageBone::Limbs|BoneDamageCoefficients/[2]/DamageCoef=0.5|BoneDamageCoefficients/[3]/DamageBone=EDamageBone::Limbs|BoneDamageCoefficients/[3]/DamageCoef=0.6" },
            new[] { "BaseGame", "ObjPrototypes", "FakeBandit", null, "Type=EObjType::NPC|NPCPrototypeSID=FakeBandit|Faction=Bandits"
                + "|BoneDamageCoefficients/[0]/DamageBone=EDamageBone::Head|BoneDamageCoefficients/[0]/DamageCoef=2.0|BoneDamageCoefficients/[1]/DamageBone=EDamageBone::Body|BoneDamageCoefficients/[1]/DamageCoef=1.0"
                + "|BoneDamageCoefficients/[2]/DamageBone=EDamageBone::Limbs|BoneDamageCoefficients/[2]/DamageCoef=0.5" },
            new[] { "BaseGame", "ObjPrototypes", "FakeVillageTrader", null, "Type=EObjType::NPC|NPCPrototypeSID=FakeVillageTrader|TradePrototypeSID=Trader_FakeVillage_TradePrototype|Faction=Neutrals" },
            // The faction relations the relations sheet reads beside the index: bands, factions with
            // their parents, pairs (Duty and Freedom are left unpaired).
            new[] { "BaseGame", "RelationPrototypes", "Default", null, "RelationVersion=1"
                + "|RelationLevelRanges/[0]/start=-1000|RelationLevelRanges/[0]/end=-600|RelationLevelRanges/[1]/start=-599|RelationLevelRanges/[1]/end=-200"
                + "|RelationLevelRanges/[2]/start=-199|RelationLevelRanges/[2]/end=299|RelationLevelRanges/[3]/start=300|RelationLevelRanges/[3]/end=1000"
                + "|Factions/Humanoid=|Factions/Player=Humanoid|Factions/Neutrals=Humanoid|Factions/Bandits=Humanoid|Factions/Duty=Humanoid|Factions/Freedom=Humanoid"
                + "|Factions/Mutant=|Factions/Bloodsuckers=Mutant"
                + "|Relations/Player<->Bandits=-800|Relations/Player<->Bloodsuckers=-1000|Relations/Player<->Duty=-300|Relations/Player<->Neutrals=0"
                + "|Relations/Player<->Freedom=500|Relations/Neutrals<->Bandits=-700|Relations/Duty<->Bandits=-900|Relations/Freedom<->Bandits=-400"
                + "|Relations/Neutrals<->Duty=100|Relations/Neutrals<->Freedom=200" },
            new[] { "DLC1", FakeGame.Items, "FakeDlcRifle", null, Gun + "Cost=20000.0|Weight=3.5|BaseDurability=2500.0|GeneralWeaponSetup=FakeRifle_GS|PlayerWeaponAttributes=FakeRifle_Player" },
            new[] { "DLC1", FakeGame.Items, "DlcRation", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Food|Cost=80.0|Weight=0.4" },
            new[] { "DLC1", FakeGame.Items, "GunAK9_ST", null, Gun + "Cost=14000.0|Weight=3.4|BaseDurability=2200.0|GeneralWeaponSetup=GunAK9_ST|PlayerWeaponAttributes=GunAK9_ST" },
            new[] { "DLC1", Setup, "GunAK9_ST", null, "AmmoCaliber=EAmmoCaliber::A545|MaxAmmo=30|FireInterval=0.09" },
            new[] { "DLC1", Setup, "GunAK9_ST_GS", null, "AmmoCaliber=EAmmoCaliber::A545|MaxAmmo=30|FireInterval=0.09" },
            new[] { "BaseGame", "ItemGeneratorPrototypes", "NewbeeVillageTrader_TradeItemGenerator", null, "ItemGenerator/[0]/Category=EItemGenerationCategory::Weapon"
                + "|ItemGenerator/[1]/Category=EItemGenerationCategory::Artifact|ItemGenerator/[1]/PossibleItems/[0]/ItemPrototypeSID=GrenadeF1"
                + "|ItemGenerator/[1]/PossibleItems/[0]/MinCount=1|ItemGenerator/[1]/PossibleItems/[0]/MaxCount=2" },
            new[] { "DLC1", FakeGame.Attributes, "GunAK9_ST", null, "DefaultWeaponSettingsSID=GunAK9_ST" },
            new[] { "DLC1", Damage, "GunAK9_ST", null, "BaseDamage=22.0|ArmorPiercing=2.0" + Bars },
            new[] { "Ultimate", FakeGame.Items, "FakeVeteranRifle", null, Gun + "Cost=22000.0|Weight=3.0" },
        };

        // locres keys: key, English, Ukrainian (null: the text is English only)
        static readonly string[][] Texts =
        {
            new[] { "sid_items_FakeRifle_description", "An old fake rifle; radiation does not harm it.", "Стара фейкова гвинтівка; радіація їй не шкодить." },
            new[] { "sid_items_FakeMedkit_description", "A fake medkit that removes radiation.", "Фейкова аптечка, що знімає радіацію." },
            new[] { "sid_items_FakeSuit_description", "A fake suit against fire and radiation.", null },
            new[] { "sid_items_FakeDlcRifle_name", "Fake Saiga", "Фейкова Сайга" },
            new[] { "sid_items_DlcRation_name", "Dry ration", "Сухпай" },
            new[] { "sid_items_GunAK9_ST_name", "AKM-9B", "АКМ-9Б" },
            new[] { "sid_items_FakeVeteranRifle_name", "Veteran's fake rifle", "Фейкова гвинтівка ветерана" },
            new[] { "sid_items_FakeOldNote_name", "Old fake note", "Стара фейкова записка" },
            new[] { "sid_items_FakeNewNote_name", "New fake note", "Нова фейкова записка" },
            new[] { "sid_questItemprototypes_FreshBread_name", "Fresh bread", "Свіжий хліб" },
            new[] { "sid_npc_FakeStalker_name", "Fake stalker", "Фейковий сталкер" },
            new[] { "sid_npc_FakeBandit_name", "Fake bandit", "Фейковий бандит" },
            new[] { "sid_npc_FakeVillageTrader_name", "Fake trader", "Фейковий торговець" },
            new[] { "sid_journal_FakeQ_Name", "Fake quest", "Фейкове завдання" },
            new[] { "sid_misc_newGame_difficultyNovice_STI", "Novice", "Новачок" },
            new[] { "sid_misc_newGame_difficultyStalker_STI", "Stalker", "Сталкер" },
            new[] { "sid_misc_newGame_difficultyVeteran_STI", "Veteran", "Ветеран" },
            new[] { "sid_misc_newGame_difficultyMaster_STI", "Master", "Майстер" },
        };

        /// <summary>Adds the records to the install's item list, base bins and texts, and writes
        /// the DLC1 pak, the edition pak and the foreign mod.</summary>
        public static void Write(string root, Dictionary<string, byte[]> files, List<CfgNode> items,
            Dictionary<string, string> uk, Dictionary<string, string> en, bool update)
        {
            var rows = new List<string[]>(Items);
            rows.Add(new[] { "FakeMedkit", null, "Type=EItemType::Consumable|ConsumableType=EConsumableType::Medicine|Cost=" + (update ? "210.0" : "189.0") + "|Weight=0.1", "Fake medkit", "Фейкова аптечка" });
            rows.Add(new[] { update ? "FakeNewNote" : "FakeOldNote", null, "Type=EItemType::Info|Cost=10.0|Weight=0.1", null, null });
            FakeGame.AddItems(rows, items, uk, en);
            foreach (string[] t in Texts)
            {
                en[t[0]] = t[1];
                if (t[2] != null) uk[t[0]] = t[2];
            }
            var records = new List<string[]>(Records);
            records.Add(new[] { "BaseGame", "TradePrototypes", "Trader_FakeVillage_TradePrototype", null, "BuyDiscount=1.0|SellDiscount=1.0"
                + "|TradeGenerators/[0]/ConditionSID=FakeQ_Done|TradeGenerators/[0]/ItemGeneratorPrototypeSID=FakeVillage_TradeItemGenerator|TradeGenerators/[0]/BuyModifier=" + (update ? "0.35" : "0.3") + "|TradeGenerators/[0]/SellModifier=1.2"
                + "|TradeGenerators/[1]/ConditionSID=ConstTrue|TradeGenerators/[1]/ItemGeneratorPrototypeSID=FakeVillage_TradeItemGenerator|TradeGenerators/[1]/BuyModifier=0.15|TradeGenerators/[1]/SellModifier=0.5"
                + "|TradeGenerators/[1]/WeaponSellMinDurability=0.5|TradeGenerators/[1]/ArmorSellMinDurability=0.5"
                + "|BuyDiscounts/[0]/ConditionSID=PlayerRankExperienced|BuyDiscounts/[0]/Modifier=1.1|SellDiscounts/[0]/ConditionSID=PlayerRankExperienced|SellDiscounts/[0]/Modifier=0.9" });
            var bins = new Dictionary<string, List<CfgNode>>();
            foreach (string[] r in records)
            {
                string bin = Packs.BinPath(r[0], r[1]);
                if (!bins.ContainsKey(bin)) bins[bin] = new List<CfgNode>();
                bins[bin].Add(FakeGame.Root(r[1], r[2], r[3], "SID=" + r[2] + "|" + r[4]));
            }
            var dlc = new Dictionary<string, byte[]>();
            var edition = new Dictionary<string, byte[]>();
            foreach (var b in bins)
                (b.Key.StartsWith(Packs.GameDataRoot + "/", StringComparison.Ordinal) ? files : b.Key.Contains("/DLC1/") ? dlc : edition)[b.Key] = FakeGame.CfgBinBytes(b.Value);
            string paks = Path.Combine(root, FakeGame.GameDir, "Content", "Paks");
            Directory.CreateDirectory(Path.Combine(root, "DLC1"));
            File.WriteAllBytes(Path.Combine(root, "DLC1", "S2_DLC1" + FakeGame.GameDir + "-Windows.pak"), PakWriterV8.Build(dlc));
            File.WriteAllBytes(Path.Combine(paks, "pakchunk104-Windows.pak"), PakWriterV8.Build(edition));
            // Another author's mod, there before Studio: it makes the fake medkit weigh 9.
            var other = new Dictionary<string, byte[]>();
            other[FakeGame.GamePath("Content/GameLite/GameData/ItemPrototypes/SomeoneElse.cfg")] =
                Encoding.UTF8.GetBytes("FakeMedkit : struct.begin {bpatch}\n   Weight = 9.0\nstruct.end\n");
            File.WriteAllBytes(Path.Combine(paks, "~mods", "SomeoneElse_P.pak"), PakWriterV8.Build(other, "../../../"));
        }
    }
}
