using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    // One weapon's modification tree, laid out for drawing: five sections in
    // a fixed order, three columns each, and a top and a down row.
    public sealed class UpgCell
    {
        public string Section, Row;
        public int Column;
        public string Taken;           // the tree's upgrade in the cell
        public string Mod;             // another mod's proposal
        /// <summary>
        /// This is the same "Section|Column|Row" form that Cells builds, for example
        /// "Barrel|0|Top". The first entry of each pair in others must match it.
        /// </summary>
        public string Key { get { return Section + "|" + Column.ToString(CultureInfo.InvariantCulture) + "|" + Row; } }
        public bool Free { get { return Taken == null && Mod == null; } }
    }

    public sealed class UpgTarget
    {
        public string Kind;                 // upgrade | weapon
        public string Id;                   // the tree's own prototype
        public ZoneModStudio.Core.Model.Record Rec;  // the weapon's setup, or the item itself
        public readonly List<string> Tree = new List<string>(); // every upgrade prototype in it
        public readonly List<ZoneModStudio.Core.Model.Record> Items = new List<ZoneModStudio.Core.Model.Record>();
    }

    public sealed class UpgEffectKind
    {
        // One kind of upgrade effect and its allowed range.
        public string Type, Label, Donor, Literal;
        public double Min, Max;
        public bool Armour;
    }

    public static class UpgradeGrid
    {
        public const string SetupGroup = "WeaponData/WeaponGeneralSetupPrototypes";

        /// <summary>
        /// Returns null when the index or id is missing or the base record does not exist. For a
        /// weapon, Items is every base item whose tree names this setup, found by scanning all
        /// records.
        /// </summary>
        public static UpgTarget Target(GameIndex gi, string kind, string id)
        {
            if (gi == null || id == null)
            {
                return null;
            }
            UpgTarget t = new UpgTarget { Kind = kind, Id = id };
            // A weapon's tree hangs off its general setup; anything else's
            // off its own item record.
            if (kind == "weapon")
            {
                t.Rec = gi.Get("base", SetupGroup, id);
                if (t.Rec == null)
                {
                    return null;
                }
                foreach (var r in gi.Records)
                {
                    if (r.Group == "ItemPrototypes" && r.Layer == "base")
                    {
                        var n = Tree(gi, r);
                        if (n != null && n.Leaf("GeneralWeaponSetup") == id)
                        {
                            t.Items.Add(r);
                        }
                    }
                }
            }
            else
            {
                t.Rec = gi.Get("base", "ItemPrototypes", id);
                if (t.Rec == null)
                {
                    return null;
                }
                t.Items.Add(t.Rec);
            }
            var node = Tree(gi, t.Rec);
            var list = node == null ? null : node.Child("UpgradePrototypeSIDs");
            // The tree list keeps the order it is read in and drops empty values and repeats. A
            // record with no list gives an empty tree.
            foreach (var k in list == null || list.Kids == null ? new List<CfgNode>() : list.Kids)
            {
                if (!string.IsNullOrEmpty(k.Value) && !t.Tree.Contains(k.Value))
                {
                    t.Tree.Add(k.Value);
                }
            }
            return t;
        }

        public static CfgNode Tree(GameIndex gi, ZoneModStudio.Core.Model.Record r)
        {
            // A record that fails with ZmsException reads as absent, so one bad record does not
            // stop a scan. Other exceptions pass through.
            try { return r == null ? null : gi.Tree(r); }
            catch (ZmsException) { return null; }
        }

        public static string Short(string v)
        {
            if (v == null)
            {
                return null;
            }
            // Keeps what follows the first "::", so "A::B" gives "B"; a value without "::" is
            // returned as it is.
            int i = v.IndexOf("::", StringComparison.Ordinal);
            return i < 0 ? v : v.Substring(i + 2);
        }

        // The section, column and row of one upgrade, and whether it is a
        // module; false when it names no section or its column does not parse.
        public static bool Place(CfgNode u, out string section, out int column, out string row, out bool module)
        {
            section = Short(u == null ? null : u.Leaf("UpgradeTargetPart"));
            module = u != null && string.Equals(u.Leaf("IsModification"), "true", StringComparison.OrdinalIgnoreCase);
            // A missing row reads as None. Case is normalised, so "TOP" and "top" both become
            // "Top".
            row = Short(u == null ? null : u.Leaf("VerticalPosition")) ?? "None";
            if (row.Length > 0)
            {
                row = char.ToUpperInvariant(row[0]) + row.Substring(1).ToLowerInvariant();
            }
            // A missing column reads as 0. When the column does not parse, the result is false and
            // column is 0; section, row and module are set either way.
            column = 0;
            return u != null && section != null
                && int.TryParse(u.Leaf("HorizontalPosition") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out column);
        }

        public static List<UpgCell> Cells(GameIndex gi, UpgTarget t, IList<string[]> others)
        {
            // Every section the tree names gets three columns of a top and a
            // down cell; an upgrade whose row is None takes both. Another
            // mod's proposal marks a cell no upgrade of the tree takes.
            Dictionary<string, UpgCell> taken = new Dictionary<string, UpgCell>(StringComparer.Ordinal);
            List<string> named = new List<string>();
            foreach (string id in t.Tree)
            {
                string section, row;
                int column;
                bool module;
                // A module, or an upgrade that cannot be placed, still makes its section appear if
                // that section is one of Sections.
                if (!Place(Tree(gi, gi.Get("base", "UpgradePrototypes", id)), out section, out column, out row, out module) || module)
                {
                    if (section != null && !named.Contains(section) && Array.IndexOf(Sections, section) >= 0)
                    {
                        named.Add(section);
                    }
                    continue;
                }
                if (Array.IndexOf(Sections, section) < 0)
                {
                    continue;
                }
                if (!named.Contains(section))
                {
                    named.Add(section);
                }
                // A None row fills both Top and Down. Only columns 0–2 and the rows Top and Down
                // are read back below, so an upgrade placed outside them does not show.
                foreach (string rw in row == "None" ? Rows : new[] { row })
                {
                    string key = section + "|" + column.ToString(CultureInfo.InvariantCulture) + "|" + rw;
                    // The first upgrade in tree order keeps a cell.
                    if (!taken.ContainsKey(key))
                    {
                        taken[key] = new UpgCell { Section = section, Column = column, Row = rw, Taken = id };
                    }
                }
            }
            List<UpgCell> list = new List<UpgCell>();
            // Output order is Sections, then columns 0 to 2, then Top before Down, giving six
            // cells per named section.
            foreach (string s in Sections)
            {
                if (!named.Contains(s))
                {
                    continue;
                }
                for (int c = 0; c < 3; c++)
                {
                    foreach (string rw in Rows)
                    {
                        string key = s + "|" + c.ToString(CultureInfo.InvariantCulture) + "|" + rw;
                        UpgCell cell;
                        if (!taken.TryGetValue(key, out cell))
                        {
                            cell = new UpgCell { Section = s, Column = c, Row = rw };
                        }
                        // Each entry of others is a key and a mod name. A later match overwrites
                        // an earlier one, and a cell the tree takes never gets a mod.
                        foreach (var o in others ?? new List<string[]>())
                        {
                            if (o[0] == key && cell.Taken == null)
                            {
                                cell.Mod = o[1];
                            }
                        }
                        list.Add(cell);
                    }
                }
            }
            return list;
        }

        // The NPCs outside editions whose upgrade lists name an upgrade of
        // the tree.
        public static List<ZoneModStudio.Core.Model.Record> Technicians(GameIndex gi, UpgTarget t)
        {
            List<ZoneModStudio.Core.Model.Record> found = new List<ZoneModStudio.Core.Model.Record>();
            // Matching ignores case here.
            HashSet<string> tree = new HashSet<string>(t.Tree, StringComparer.OrdinalIgnoreCase);
            foreach (var r in gi.Records)
            {
                // NPC records in edition layers are left out.
                if (r.Group != "NPCPrototypes" || Packs.IsEdition(r.Layer))
                {
                    continue;
                }
                CfgNode n = Tree(gi, r);
                var ups = n == null ? null : n.Child("Upgrades");
                bool uses = false;
                foreach (var u in ups == null || ups.Kids == null ? new List<CfgNode>() : ups.Kids)
                {
                    string sid = u.Leaf("UpgradePrototypeSID");
                    if (sid != null && tree.Contains(sid))
                    {
                        uses = true;
                        break;
                    }
                }
                if (uses)
                {
                    found.Add(r);
                }
            }
            return found;
        }

        // A section's base upgrade: the first placed, non-module upgrade in
        // it that needs no item, attachment or exchange and is not hidden
        // without an item.
        public static string BaseFor(GameIndex gi, UpgTarget t, string section)
        {
            // Tree order decides which upgrade counts as the base; the result is null when none
            // qualifies.
            foreach (string id in t.Tree)
            {
                CfgNode u = Tree(gi, gi.Get("base", "UpgradePrototypes", id));
                string s, rw;
                int c;
                bool m;
                if (!Place(u, out s, out c, out rw, out m) || m || s != section)
                {
                    continue;
                }
                if (Has(u, "RequiredItemPrototypeSIDs") || Has(u, "AttachPrototypeSIDs")
                    || Has(u, "InterchangeableUpgradePrototypeSIDs"))
                {
                    continue;
                }
                // An upgrade hidden without an item is passed over and the search goes on.
                if (!string.Equals(u.Leaf("HiddenWihoutItem"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }
            return null;
        }

        private static bool Has(CfgNode u, string list)
        {
            CfgNode n = u.Child(list);
            return n != null && n.Kids != null && n.Kids.Count > 0;
        }

        // How the line from the left-hand upgrade reaches a cell's row:
        // Middle, unless it comes from an upgrade in both rows into one of
        // them, then the other row's name.
        public static string LineTo(GameIndex gi, string left, string row)
        {
            string s, rw;
            int c;
            bool m;
            // Examples: with the left upgrade in row None, target Top gives "Down" and target Down
            // gives "Top". The same row, a target of None, a left upgrade in the other single row,
            // or an unplaceable left upgrade all give "Middle".
            if (!Place(Tree(gi, gi.Get("base", "UpgradePrototypes", left)), out s, out c, out rw, out m)
                || rw == row || row == "None")
            {
                return "Middle";
            }
            return rw == "None" ? (row == "Top" ? "Down" : "Top") : "Middle";
        }

        // The placed, non-module upgrade of the tree in a cell, or null.
        public static string At(GameIndex gi, UpgTarget t, string section, int column, string row)
        {
            foreach (string id in t.Tree)
            {
                string s, rw;
                int c;
                bool m;
                if (!Place(Tree(gi, gi.Get("base", "UpgradePrototypes", id)), out s, out c, out rw, out m))
                {
                    continue;
                }
                // A None row matches either row, and modules never occupy a cell.
                if (!m && s == section && c == column && (rw == row || rw == "None"))
                {
                    return id;
                }
            }
            return null;
        }

        // The game's own order, which the grid lays out by.
        public static readonly string[] Sections = new[] { "Barrel", "Handguard", "Body", "PistolGrip", "Stock" };
        /// <summary>
        /// Top comes before Down in every loop over the grid.
        /// </summary>
        public static readonly string[] Rows = new[] { "Top", "Down" };
    }
}
