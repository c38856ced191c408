using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using M = ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.World
{
    /// <summary>Reading, editing and checking the project's upgrade records.</summary>
    public static class UpgradeOps
    {
        /// <summary>The most effects one upgrade may carry.</summary>
        public const int MaxEffects = 10;
        /// <summary>The highest price the editor saves.</summary>
        public const long MaxPrice = 1000000;

        /// <summary>A fresh upgrade record: target {kind, id}, empty name and description in both languages, no effects, a price of 500 and technicians on auto.</summary>
        public static JObject New(Project p, string kind, string target)
        {
            // The id comes from the project when the record is created, before any save.
            var rec = new JObject { ["id"] = p.ReserveRecordId(), ["kind"] = "upgrade" };
            var t = new JObject();
            t["kind"] = kind;
            t["id"] = target;
            rec["target"] = t;
            var text = new JObject();
            var uk = new JObject();
            uk["name"] = "";
            uk["desc"] = "";
            var en = new JObject();
            en["name"] = "";
            en["desc"] = "";
            text["uk"] = uk;
            text["en"] = en;
            rec["text"] = text;
            rec["effects"] = new List<object>();
            // A price of 500 lies inside 0..MaxPrice, so a fresh record passes the price check.
            rec["price"] = 500L;
            rec["technicians"] = "auto";
            return rec;
        }

        public static string TargetKind(JObject rec)
        {
            var t = rec.Obj("target");
            return t == null ? null : t.Str("kind");
        }

        public static string TargetId(JObject rec)
        {
            var t = rec.Obj("target");
            return t == null ? null : t.Str("id");
        }

        /// <summary>The project record an own weapon or artifact target names, null when the target is a game record.</summary>
        public static string TargetOwn(JObject rec)
        {
            var t = rec.Obj("target");
            return t == null ? null : t.Str("own");
        }

        public static UpgCell Cell(JObject rec)
        {
            var c = rec.Obj("cell");
            if (c == null) return null;
            // A missing column reads as 0. The value is stored as a long and cast back to int
            // here.
            return new UpgCell { Section = c.Str("section"), Column = (int)c.Long("column", 0), Row = c.Str("row") };
        }

        /// <summary>Places the record at a cell of its target's tree.</summary>
        public static void SetCell(JObject rec, string section, int column, string row)
        {
            var c = rec.Ensure("cell");
            c["section"] = section;
            c["column"] = (long)column;
            c["row"] = row;
        }

        public static string Text(JObject rec, string lang, string field)
        {
            var t = rec.Obj("text");
            var l = t == null ? null : t.Obj(lang);
            // A missing text block, language or field gives "", never null.
            return l == null ? "" : l.Str(field) ?? "";
        }

        public static void SetText(JObject rec, string lang, string name, string desc)
        {
            var l = rec.Ensure("text").Ensure(lang);
            l["name"] = name ?? "";
            l["desc"] = desc ?? "";
        }

        public static List<string[]> Effects(JObject rec)
        {
            var list = new List<string[]>();
            foreach (var it in rec.Arr("effects") ?? new List<object>())
            {
                var o = it as JObject;
                // Non-object entries are skipped. The donor or the value inside a pair may still
                // be null.
                if (o != null) list.Add(new string[] { o.Str("donor"), o.Str("value") });
            }
            return list;
        }

        /// <summary>Stores the donor and value pairs in list order.</summary>
        public static void SetEffects(JObject rec, IList<string[]> effects)
        {
            var rows = new List<object>();
            foreach (var e in effects)
            {
                var row = new JObject();
                row["donor"] = e[0];
                row["value"] = e[1];
                rows.Add(row);
            }
            rec["effects"] = rows;
        }

        /// <summary>The NPC records an upgrade lands on, all technicians of the target when the record leaves it on auto.</summary>
        public static List<M.Record> TechniciansOf(GameIndex gi, JObject rec, UpgTarget t)
        {
            var list = UpgradeGrid.Technicians(gi, t);
            // "auto", or a technicians value that is not an array, means every technician of the
            // target.
            if (rec.Str("technicians") == "auto" || rec.Arr("technicians") == null) return list;
            var picked = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in rec.Arr("technicians"))
            {
                string s = it as string;
                if (s != null) picked.Add(s);
            }
            // A pick matches on either Ref or Key. Picks that are not technicians of the target
            // are dropped, so the result can be empty, which Problem reports as E49.
            return list.FindAll(r => { return picked.Contains(r.Ref) || picked.Contains(r.Key); });
        }

        /// <summary>The reason the record cannot be saved yet, null when it can: a target with a tree; a valid cell that is free; a base upgrade in the section; at least one technician; valid names and descriptions in both languages; one to ten effects, each naming an EffectPrototypes record with a number value in range; a price inside the range; an either-or upgrade on the target's tree; and a left neighbour when the record needs one.</summary>
        public static string Problem(GameIndex gi, Project p, JObject rec, IList<string[]> others)
        {
            // The checks run in the order given, and the first failure is returned. Plan turns the
            // E48 and E49 keys into their own errors.
            UpgTarget t = UpgradeGrid.Target(gi, TargetKind(rec), TargetId(rec));
            if (t == null || t.Tree.Count == 0) return "upg.target.bad";
            UpgCell c = Cell(rec);
            // Only columns 0 to 2 are accepted.
            if (c == null || Array.IndexOf(UpgradeGrid.Sections, c.Section) < 0
                || c.Column < 0 || c.Column > 2
                || Array.IndexOf(UpgradeGrid.Rows, c.Row) < 0) return "upg.cell.none";
            // `others` carries foreign cells. A taken cell at the same key stops the save.
            foreach (var o in UpgradeGrid.Cells(gi, t, others))
            {
                if (o.Key == c.Key && !o.Free) return "err.E48.title";
            }
            if (UpgradeGrid.BaseFor(gi, t, c.Section) == null) return "upg.base.none";
            if (TechniciansOf(gi, rec, t).Count == 0) return "err.E49.title";
            foreach (string L in new string[] { "uk", "en" })
            {
                if (OwnText.Problem(Text(rec, L, "name"), true) != null) return "upg.text.bad";
                if (OwnText.Problem(Text(rec, L, "desc"), false) != null) return "upg.text.bad";
            }
            List<string[]> eff = Effects(rec);
            if (eff.Count == 0 || eff.Count > MaxEffects) return "upg.effects.count";
            foreach (string[] e in eff)
            {
                double v;
                M.Record donor = gi.Get("base", "EffectPrototypes", e[0] ?? "");
                // The value must parse with invariant culture, so the decimal mark is a dot, and
                // its magnitude must be at most 100000.
                if (donor == null || !double.TryParse(e[1] ?? "", NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v) || Math.Abs(v) > 100000) return "upg.effect.bad";
                // A percent donor's value must stay above -100 and at most 1000.
                CfgNode dt = UpgradeGrid.Tree(gi, donor);
                string minLit = dt == null ? null : dt.Leaf("ValueMin");
                // For example, -100 fails, -99.5 passes and 1000 passes.
                if (minLit != null && ValueLexer.KindOf(minLit) == "percent" && (v <= -100 || v > 1000)) return "upg.effect.range";
            }
            // A missing price reads as -1 and so fails.
            long price = rec.Long("price", -1);
            if (price < 0 || price > MaxPrice) return "upg.price.bad";
            string left = rec.Str("eitherOr");
            // eitherOr must name an upgrade on the target's own tree.
            if (left != null && !t.Tree.Contains(left)) return "upg.eitheror.bad";
            // needsLeft in column 0 always fails. Otherwise an upgrade must sit at column - 1 in
            // the same section and row.
            if (rec.Bool("needsLeft", false) && (c.Column == 0 || UpgradeGrid.At(gi, t, c.Section, c.Column - 1, c.Row) == null)) return "upg.needsleft.bad";
            return null;
        }

        /// <summary>Stamps the sid once and bumps the body revision, which leaves the text out.</summary>
        public static void Commit(Project p, JObject rec)
        {
            int rev = WorldRev.Number(p, rec, "upgrade");
            // The sid is stamped only when absent, so later commits keep it.
            if (rec.Str("sid") == null) rec["sid"] = WorldSids.Plain(p.Id, "U", rev);
            // Plan compares the stored sids key with this same text-less form, so editing only the
            // texts does not force a re-save.
            WorldRev.Bump(rec, WorldRev.Without(rec, new string[] { "text" }));
        }

        /// <summary>Cells that upgrades in other paks occupy on this target: the cells each UpgradePrototypes patch places its upgrades at, matched against the codes that patches of the same pak list under the target's UpgradePrototypeSIDs. The pak `skipPak` names is left out.</summary>
        public static List<string[]> ForeignCells(GameIndex gi, WorldEnv env, UpgTarget t, string skipPak)
        {
            List<string[]> cells = new List<string[]>();
            if (env == null || t == null) return cells;
            // The key is "pak|code", compared ignoring case. A later node with the same key
            // overwrites an earlier one.
            Dictionary<string, string> codeCell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile pf in env.Of("UpgradePrototypes"))
            {
                foreach (PatchNode node in pf.Roots)
                {
                    // Only new nodes with children are read. bpatch nodes carry no position of
                    // their own here.
                    if (!node.Bpatch && node.Kids != null)
                    {
                        string refKey = ModLeaves.RefKeyOf(node.Braces);
                        // The section comes from the UpgradeTargetPart of the game upgrade the
                        // node derives from. A node with no ref key, or with no such game record,
                        // is skipped.
                        CfgNode src = refKey == null ? null : UpgradeGrid.Tree(gi, gi.Get("base", "UpgradePrototypes", refKey));
                        string tp = UpgradeGrid.Short(src == null ? null : src.Leaf("UpgradeTargetPart"));
                        string col = N.Leaf(node, "HorizontalPosition");
                        string row = UpgradeGrid.Short(N.Leaf(node, "VerticalPosition"));
                        // The code is the SID leaf, or the node name when that leaf is absent.
                        if (tp != null && col != null && row != null) codeCell[pf.Pak + "|" + (N.Leaf(node, "SID") ?? node.Name)] = tp + "|" + col + "|" + row;
                    }
                }
            }
            foreach (PatchFile o in env.Of(t.Kind == "weapon" ? "WeaponData/WeaponGeneralSetupPrototypes" : "ItemPrototypes"))
            {
                // Plan passes the project's own "_P.pak", so its earlier output is not counted
                // against it.
                if (string.Equals(o.Pak, skipPak, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (PatchNode node in o.Roots)
                {
                    PatchNode sids = node.Bpatch && string.Equals(node.Name, t.Id, StringComparison.OrdinalIgnoreCase) ? N.Child(node, "UpgradePrototypeSIDs") : null;
                    foreach (PatchNode prod in sids == null || sids.Kids == null ? (IList<PatchNode>)new List<PatchNode>() : sids.Kids)
                    {
                        string cell;
                        // A code listed in one pak only resolves to a position defined in that
                        // same pak.
                        if (codeCell.TryGetValue(o.Pak + "|" + (prod.Value ?? prod.Name), out cell))
                            cells.Add(new string[] { cell, OwnDoctor.Stem(o.Pak) });
                    }
                }
            }
            return cells;
        }

        /// <summary>Cells that upgrade records of other projects and of this project take on one target, each with a label naming who holds it.</summary>
        public static List<string[]> OtherCells(GameIndex gi, IEnumerable<Project> projects, Project self, string targetKind, string targetId)
        {
            List<string[]> list = new List<string[]>();
            foreach (Project o in projects ?? new List<Project>())
            {
                // The own project is skipped here and added below with "self:" labels. Kind and id
                // are compared exactly.
                if (self != null && o.Id == self.Id) continue;
                foreach (JObject r in o.RecordsOf("upgrade"))
                {
                    UpgCell c = Cell(r);
                    if (c != null && TargetKind(r) == targetKind && TargetId(r) == targetId) list.Add(new string[] { c.Key, SidUniverse.ProjectTitle(o) });
                }
            }
            if (self != null)
            {
                foreach (JObject r in self.RecordsOf("upgrade"))
                {
                    UpgCell c = Cell(r);
                    // Every record of this project with a cell on this target is listed, labelled
                    // by its id.
                    if (c != null && TargetKind(r) == targetKind && TargetId(r) == targetId) list.Add(new string[] { c.Key, "self:" + r.Str("id") });
                }
            }
            return list;
        }
    }
}
