using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>Which game items an own record may be cloned from, and the parts a donor brings along.</summary>
    public static class OwnDonors
    {
        /// <summary>The clone class of an item tree (one of <see cref="Project.CloneClasses"/>), null for any other item.</summary>
        public static string ClassOfTree(CfgNode tree)
        {
            switch (tree == null ? null : tree.Leaf("Type"))
            {
                case "EItemType::Consumable": return "consumable";
                case "EItemType::Artifact": return "artifact";
                case "EItemType::Grenade": return "grenade";
                case "EItemType::Armor": return "armour";
                case "EItemType::Weapon": return "weapon";
                case "EItemType::Ammo": return "ammo";
                default: return null;
            }
        }

        public static string ClassOf(GameIndex gi, Record r)
        {
            if (gi == null || r == null) return null;
            try { return ClassOfTree(gi.Tree(r)); }
            catch (ZmsException) { return null; }
        }

        /// <summary>The string key of why an item cannot be cloned, or null when it can.</summary>
        public static string Refusal(GameIndex gi, Record r)
        {
            if (r == null || r.Group != "ItemPrototypes") return "own.refuse.kind";
            if (Packs.IsEdition(r.Layer)) return "own.refuse.edition";
            if (r.Hidden || GameIndex.IsIndexKey(r.Key) || r.Key.IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0)
                return "own.refuse.template";
            CfgNode tree;
            try { tree = gi.Tree(r); } catch (ZmsException) { return "own.refuse.kind"; }
            string cls = ClassOfTree(tree);
            if (cls == null) return "own.refuse.kind";
            if (OwnText.EffectiveQuestPrototype(tree, null)) return "own.refuse.quest";
            if (cls == "weapon")
            {
                var w = WeaponInfo.Of(gi, r);
                return w == null ? "own.refuse.kind" : w.Refusal;
            }
            return null;
        }

        /// <summary>The effect sids an item carries, in slot order.</summary>
        public static List<string> EffectSids(CfgNode tree)
        {
            var list = new List<string>();
            var arr = tree == null ? null : tree.Child("EffectPrototypeSIDs");
            foreach (CfgNode n in arr == null || arr.Kids == null ? new List<CfgNode>() : arr.Kids)
                if (n.Kids == null && !string.IsNullOrEmpty(n.Value)) list.Add(n.Value);
            return list;
        }

        public static Record EffectRecord(GameIndex gi, string layer, string sid) { return Part(gi, layer, "EffectPrototypes", sid); }
        public static Record ExplosionRecord(GameIndex gi, string layer, string sid) { return Part(gi, layer, "ExplosionPrototypes", sid); }

        /// <summary>A part in the donor's own layer, else in the base game.</summary>
        static Record Part(GameIndex gi, string layer, string group, string sid)
        {
            if (gi == null || string.IsNullOrEmpty(sid)) return null;
            return (layer == null ? null : gi.Get(layer, group, sid)) ?? gi.Get("base", group, sid);
        }
    }

    /// <summary>How many own things a project adds, in one line.</summary>
    public static class OwnCounts
    {
        public static string Line(Project p, string lang)
        {
            int clones = 0, worlds = 0;
            foreach (JObject r in p.Records)
            {
                if (r.Str("kind") == "clone") clones++;
                else if (World.WorldKinds.Is(r.Str("kind"))) worlds++;
            }
            if (clones == 0 && worlds > 0) return string.Format(Strings.Get(lang, "world.mods.count"), worlds);
            return string.Format(Strings.Get(lang, "own.mods.line.count"), clones);
        }
    }
}
