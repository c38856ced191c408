using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    // One owned item inside a container. Either the item's own record id or a plain item sid with a count.
    public sealed class StashItem
    {
        public readonly JObject Raw;
        public StashItem(JObject raw)
        {
            Raw = raw;
        }
        public string RecordId => Raw.Str("record");
        public string Sid => Raw.Str("sid");
        /// <summary>
        /// A missing count reads as 1.
        /// </summary>
        public int Count => (int)Raw.Long("count", 1);
    }

    // One stash as the stalker edits it: a title, a place, a container, and what is inside.
    public sealed class StashRecord
    {
        public readonly JObject Raw;    // the workspace's own stash record

        public StashRecord(JObject raw)
        {
            Raw = raw;
        }

        public string Id => Raw.Str("id");

        // The title in the language asked, falling back to the other one so a pack made in one
        // language is never blank in the other.
        public string Title(string lang)
        {
            var t = Raw.Obj("title");
            string value = t == null ? null : t.Str(lang);
            if (string.IsNullOrEmpty(value) && t != null)
            {
                // Only uk and en are stored, so any other language falls back to uk. With neither
                // present, the id is shown.
                value = t.Str(lang == "uk" ? "en" : "uk");
            }
            return !string.IsNullOrEmpty(value) ? value : Id;
        }

        public string RawTitle(string lang)
        {
            var t = Raw.Obj("title");
            // No fallback here: a missing title gives "", so an edit field shows exactly what is
            // stored.
            return t == null ? "" : (t.Str(lang) ?? "");
        }

        public void SetTitle(string uk, string en)
        {
            var t = Raw.Ensure("title");
            t["uk"] = uk ?? "";
            t["en"] = en ?? "";
        }

        // ---- The place ------------------------------------------------------
        public JObject Place => Raw.Ensure("place");
        double P(string k)
        {
            string v = Raw.Obj("place") == null ? null : Raw.Obj("place").Str(k);
            // A missing or unparseable value reads as 0; HasPlace is what tells an unset place
            // from one at zero.
            return v == null || !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? 0 : d;
        }
        public double X => P("x");
        public double Y => P("y");
        public double Z => P("z");
        public double Yaw => P("yaw");
        /// <summary>
        /// x, y and z must all be present; yaw is not required.
        /// </summary>
        public bool HasPlace => Raw.Obj("place") != null && Raw.Obj("place").Str("x") != null
                                 && Raw.Obj("place").Str("y") != null && Raw.Obj("place").Str("z") != null;
        public string ZRule => Raw.Obj("place") == null ? null : Raw.Obj("place").Str("zRule");

        public void SetPlace(double x, double y, double z, double yaw, string source, string zRule)
        {
            var p = Raw.Ensure("place");
            p["x"] = Canon(x);
            p["y"] = Canon(y);
            p["z"] = Canon(z);
            p["yaw"] = Canon(yaw);
            // Null source and zRule are stored as "numbers" and "typed".
            p["source"] = source ?? "numbers";
            p["zRule"] = zRule ?? "typed";
        }
        // One canonical form for a written number, so a reopened stash byte-matches its first import.
        public static string Canon(double v)
        {
            // Rounded to one decimal before formatting, e.g. 123.456 gives 123.5.
            return Edit.EditEntry.Canonical("float", Math.Round(v, 1));
        }

        // ---- The container --------------------------------------------------
        public string Container
        {
            // A missing container reads as Default but is not written back.
            get => Raw.Str("container") ?? StashContainers.Default;
            set => Raw["container"] = value;
        }

        // ---- The items ------------------------------------------------------
        public List<StashItem> Items
        {
            get
            {
                // A fresh list on every call, so adding to or removing from it leaves Raw
                // unchanged; AddItem is the way to add.
                var list = new List<StashItem>();
                foreach (var o in Raw.Arr("items") ?? new List<object>())
                {
                    if (o is JObject item)
                    {
                        list.Add(new StashItem(item));
                    }
                }
                return list;
            }
        }
        /// <summary>
        /// A non-null recordId wins, and sid is then not stored. The count is stored as a long.
        /// </summary>
        public void AddItem(string recordId, string sid, int count)
        {
            var items = Raw.Arr("items");
            if (items == null)
            {
                items = new List<object>();
                Raw["items"] = items;
            }
            var item = new JObject();
            if (recordId != null)
            {
                item["record"] = recordId;
            }
            else
            {
                item["sid"] = sid;
            }
            item["count"] = (long)count;
            items.Add(item);
        }
        public long Money
        {
            get => Raw.Long("money", 0);
            set => Raw["money"] = value;
        }
        public JObject Sids => Raw.Obj("sids");
        /// <summary>
        /// With no "sids" object, these read as 0 or null.
        /// </summary>
        public int Rev => Sids == null ? 0 : (int)Sids.Long("rev", 0);
        public string SpawnSid => Sids == null ? null : Sids.Str("spawn");
        public string Guid => Sids == null ? null : Sids.Str("guid");
        public string GenSid => Sids == null ? null : Sids.Str("gen");
        public int Number => Sids == null ? 0 : (int)Sids.Long("n", 0);
    }

    public static class StashContainers
    {
        public const string Default = "Backpack";
        public const string BackpackMesh = "StaticMesh'/Game/_Stalker_2/items/loot/SM_loot_backpack_a.SM_loot_backpack_a'";

        // The containers offered, in the order shown.
        public static readonly string[] Offered = {"Backpack", "Bag", "BlueBox", "SmallSafe", "BigSafe"};

        public static string LabelKey(string container)
        {
            // Null gives Default, so the key is "stash.c.backpack".
            return "stash.c." + (container ?? Default).ToLowerInvariant();
        }

        // Only the default container has a known mesh; any other gets none.
        public static string MeshPath(string container)
        {
            return container == Default ? BackpackMesh : "";
        }

        // Only the default container counts as tested in the game.
        public static bool Tested(string container)
        {
            return container == Default;
        }

        // The offered container kinds this build actually contains, read out of its own
        // ItemContainerPrototypes.bin.
        public static List<string> Present(byte[] bin)
        {
            // Only Offered kinds, in Offered order, matched against root names ordinally. With a
            // bin present, Default appears only if the bin has it.
            var present = new List<string>();
            if (bin == null)
            {
                return new List<string> { Default };   // nothing to read: only the default container
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cfg = CfgBin.Parse(bin, "ItemContainerPrototypes");
            for (int i = 0; i < cfg.RootCount; i++)
            {
                seen.Add(cfg.RootName(i));
            }
            foreach (string kind in Offered)
            {
                if (seen.Contains(kind))
                {
                    present.Add(kind);
                }
            }
            return present;
        }
    }
}
