/*
 * Gathers the cards that make up one record, each tagged with a dotted route naming how it was
 * reached, and selects among them. All branches on the record's group: an item walks its weapon
 * setup, magazines and both attribute cards with their settings; an object adds its NPC and trade
 * prototypes; a trade record adds its generators; any other record stands alone. TargetsOf and
 * Targets filter that list by route and group, and RoleOf turns a route into a short role name.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Index {

/// Which cards make up a catalogued record's full picture: the record, then the cards
/// linked from it. Both the player side and the NPC side of a weapon are read.
public static class CardLinks {

    /// Every card of the record with the route that reaches it, main card first.
    public static List<KeyValuePair<string, Record>> All(GameIndex gi, Record main) {
        var res = new List<KeyValuePair<string, Record>>();
        // Null links are dropped here, so every pair returned holds a card; adding in this order
        // keeps the main card first.
        Action<string, Record> A = (via, r) => { if (r != null) res.Add(new KeyValuePair<string, Record>(via, r)); };
        if (main.Group == "ItemPrototypes") {
            A("item", main);
            var setup = gi.Linked(main, "GeneralWeaponSetup");
            A("item.GeneralWeaponSetup", setup);
            var mags = setup == null ? null : Magazines.OfSetup(gi, setup);
            if (mags != null) {
                foreach (var m in mags.Default) A("item.GeneralWeaponSetup.Magazine", m);
                foreach (var m in mags.Extra) A("item.GeneralWeaponSetup.Magazines", m);
                // Without a magazine the setup card is listed a second time under its own route,
                // so one record can appear under two routes.
                if (!mags.HasMagazine) A("item.GeneralWeaponSetup.NoMagazine", setup);
            }
            var attrs = gi.Linked(main, "PlayerWeaponAttributes");
            A("item.PlayerWeaponAttributes", attrs);
            if (attrs != null) A("item.PlayerWeaponAttributes.DefaultWeaponSettingsSID", gi.Linked(attrs, "DefaultWeaponSettingsSID"));
            var npc = gi.Linked(main, "NPCWeaponAttributes");
            A("item.NPCWeaponAttributes", npc);
            if (npc != null) A("item.NPCWeaponAttributes.DefaultWeaponSettingsSID", gi.Linked(npc, "DefaultWeaponSettingsSID"));
        } else if (main.Group == "ObjPrototypes") {
            A("obj", main);
            A("obj.NPCPrototypeSID", gi.Linked(main, "NPCPrototypeSID"));
            A("obj.TradePrototypeSID", gi.Linked(main, "TradePrototypeSID"));
        } else if (main.Group == "TradePrototypes") {
            A("trade", main);
            // Every link whose field lies under TradeGenerators/ adds one card, in link order.
            foreach (var k in main.Links)
                if (k.Field.StartsWith("TradeGenerators/", StringComparison.Ordinal))
                    A("trade.TradeGenerators.ItemGeneratorPrototypeSID", gi.Records[k.Target]);
        } else A("self", main);
        return res;
    }

    /// Each catalogue variant of the field paired with the card its route reaches,
    /// without repeats.
    public static List<KeyValuePair<Record, FieldDef>> TargetsOf(GameIndex gi, Record main, FieldDef def) {
        var res = new List<KeyValuePair<Record, FieldDef>>();
        if (def == null) return res;
        var cards = All(gi, main);
        // Variants form the outer loop, so results come grouped by variant; a variant with no
        // group accepts a card of any group.
        foreach (var v in FieldCatalog.VariantsOf(def))
            foreach (var kv in cards)
                if (kv.Key == v.Via && (v.Group == null || kv.Value.Group == v.Group))
                    if (!res.Exists(x => x.Key == kv.Value && x.Value == v))
                        res.Add(new KeyValuePair<Record, FieldDef>(kv.Value, v));
        return res;
    }

    /// <summary>
    /// Same match as TargetsOf for a single route and optional group, keeping each card once.
    /// </summary>
    public static List<Record> Targets(GameIndex gi, Record main, string via, string group) {
        var res = new List<Record>();
        foreach (var kv in All(gi, main))
            if (kv.Key == via && (group == null || kv.Value.Group == group) && !res.Contains(kv.Value)) res.Add(kv.Value);
        return res;
    }

    /// <summary>
    /// Several routes share a role: both setup routes give "setup" and both trader routes "trader";
    /// "self" and any unknown route give "record".
    /// </summary>
    public static string RoleOf(string via) {
        switch (via) {
            case "item": return "item";
            case "item.GeneralWeaponSetup": case "item.GeneralWeaponSetup.NoMagazine": return "setup";
            case "item.GeneralWeaponSetup.Magazine": return "magazine";
            case "item.GeneralWeaponSetup.Magazines": return "magazine-extra";
            case "item.PlayerWeaponAttributes": return "attributes";
            case "item.PlayerWeaponAttributes.DefaultWeaponSettingsSID": return "damage";
            case "item.NPCWeaponAttributes": return "npc-attributes";
            case "item.NPCWeaponAttributes.DefaultWeaponSettingsSID": return "npc-damage";
            case "obj": return "npc";
            case "obj.NPCPrototypeSID": return "npc-prototype";
            case "obj.TradePrototypeSID": case "trade": return "trader";
            case "trade.TradeGenerators.ItemGeneratorPrototypeSID": return "stock";
            default: return "record";
        }
    }
}
}
