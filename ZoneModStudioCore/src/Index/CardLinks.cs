namespace ZoneModStudio.Core.Index;

using System;
using System.Collections.Generic;
using Edit;
using Model;

/// <summary>
/// The record's chain neighbours — prototype→setup→damage (item), NPC
/// object→prototype, trader→stock. One file, so the card's Links section,
/// ⧉ Drafts' inclusion gate and the unsaved-changes guard agree on who
/// belongs to a record (cross-file links live INSIDE a record's entry).
/// </summary>
public static class CardLinks
{
    /// <summary>(via, linked record) pairs in display order, nulls skipped.</summary>
    public static List<KeyValuePair<string, Record>> All(GameIndex gi, Record main)
    {
        var res = new List<KeyValuePair<string, Record>>();
        // Null links are dropped here so callers never receive a null record; the order of the add
        // calls is the display order.
        Action<string, Record> add = delegate(string via, Record r) { if (r != null) res.Add(new KeyValuePair<string, Record>(via, r)); };
        if (main.Group == "ItemPrototypes")
        {
            add("item", main);
            Record setup = gi.Linked(main, "GeneralWeaponSetup");
            add("item.GeneralWeaponSetup", setup);
            // Magazines are only looked up when the prototype has a weapon setup.
            Edit.MagazineSet magset = setup == null ? null : Edit.Magazines.OfSetup(gi, setup);
            if (magset != null)
            {
                foreach (Record m in magset.Default) add("item.GeneralWeaponSetup.Magazine", m);    // effective, not the (empty) default itself
                foreach (Record em in magset.Extra) add("item.GeneralWeaponSetup.Magazines", em);  // editor writes ResetMagazine in the same session
                // The setup is listed a second time under this via so fields bound to the
                // no-magazine toggle resolve to the setup record.
                if (!magset.HasMagazine) add("item.GeneralWeaponSetup.NoMagazine", setup);         // the editor's no-magazine toggle writes this
            }
            Record attrs = gi.Linked(main, "PlayerWeaponAttributes");
            add("item.PlayerWeaponAttributes", attrs);
            // Damage settings hang off the attributes record, so they are only resolved when the
            // attributes link exists.
            if (attrs != null) add("item.PlayerWeaponAttributes.DefaultWeaponSettingsSID", gi.Linked(attrs, "DefaultWeaponSettingsSID"));
            Record npcAttrs = gi.Linked(main, "NPCWeaponAttributes");
            add("item.NPCWeaponAttributes", npcAttrs);
            if (npcAttrs != null) add("item.NPCWeaponAttributes.DefaultWeaponSettingsSID", gi.Linked(npcAttrs, "DefaultWeaponSettingsSID"));
        }
        else if (main.Group == "ObjPrototypes")
        {
            add("obj", main);
            add("obj.NPCPrototypeSID", gi.Linked(main, "NPCPrototypeSID"));
            add("obj.TradePrototypeSID", gi.Linked(main, "TradePrototypeSID"));
        }
        else if (main.Group == "TradePrototypes")
        {
            add("trade", main);
            // Every TradeGenerators/ link becomes one stock entry, in link order; the target index
            // is used into gi.Records directly.
            foreach (Link l in main.Links)
                if (l.Field.StartsWith("TradeGenerators/", StringComparison.Ordinal))
                    add("trade.TradeGenerators.ItemGeneratorPrototypeSID", gi.Records[l.Target]);
        }
        else add("self", main);
        return res;
    }

    /// <summary>
    /// The records a catalog field belongs to ON THIS CARD — one entry per
    /// (record, variant) pair, in catalog order, then in link order.
    /// </summary>
    public static List<KeyValuePair<Record, FieldDef>> TargetsOf(GameIndex gi, Record main, FieldDef def)
    {
        var res = new List<KeyValuePair<Record, FieldDef>>();
        if (def == null) return res;
        // The card's links are built once and reused for every variant of the field.
        List<KeyValuePair<string, Record>> links = All(gi, main);         // for a cumulative field the card still has ALL of them
        foreach (FieldDef v in FieldCatalog.VariantsOf(def))
            foreach (KeyValuePair<string, Record> kv in links)
                if (kv.Key == v.Via && (v.Group == null || kv.Value.Group == v.Group) &&
                    !res.Exists(delegate(KeyValuePair<Record, FieldDef> x) { return ReferenceEquals(x.Key, kv.Value) && ReferenceEquals(x.Value, v); }))
                    res.Add(new KeyValuePair<Record, FieldDef>(kv.Value, v));
        return res;
    }

    /// <summary>The records reached via <paramref name="via"/> (first per group
    /// when several match, e.g. the two magazines).</summary>
    public static List<Record> Targets(GameIndex gi, Record main, string via, string group)
    {
        var res = new List<Record>();
        foreach (KeyValuePair<string, Record> kv in All(gi, main))
            if (kv.Key == via && (group == null || kv.Value.Group == group) && !res.Contains(kv.Value))
                res.Add(kv.Value);
        return res;
    }

    /// <summary>Short role label for the card's link row (JS LINK_ROLES).</summary>
    public static string RoleOf(string via)
    {
        switch (via)
        {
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
            // Any via without its own label, including "self", shows as "record".
            default: return "record";
        }
    }
}
