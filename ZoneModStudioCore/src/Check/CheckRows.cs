/*
 * Turns a mod's recorded touches into a CheckPlan of rows the player can verify in game. Build
 * parses each touch into a leaf and fills in its vanilla value and field id from the build record
 * (only when its pak hash matches), the staged project, or the game index. It then groups the
 * leaves into rows keyed by owner record and field. Inheritor leaves are held back until the
 * ordinary rows exist, then join a row they descend from or get their own. Notes adds each row's
 * also-changes and won't-change lists, a value key is computed, rows are sorted by ease, and more
 * than twenty are merged per field and family.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    /// <summary>Merges the mod's leaves into what the player does \u2014 nothing names an
    /// item, so an unknown weapon lands in the right section with nothing said.</summary>
    public static class CheckRows
    {
        // the same value, or the same number written another way
        public static bool SameNumber(string a, string b)
        {
            // Values equal by RecordCompare match at once; otherwise both must lex as int, float
            // or percent, and they match when their scalar values are equal, so two spellings of
            // one number count as the same.
            if (RecordCompare.SameValue(a, b)) return true;
            if (a == null || b == null) return false;
            var x = ValueLexer.KindOf(a);
            var y = ValueLexer.KindOf(b);
            if ((x != "int" && x != "float" && x != "percent")
                || (y != "int" && y != "float" && y != "percent")) return false;
            // A literal that lexes as numeric but that Scalar rejects counts as a different number
            // instead of throwing.
            try { return ValueLexer.Scalar(a) == ValueLexer.Scalar(b); }
            catch (FormatException) { return false; }
        }

        public static DateTime? ParseUtc(string s)
        {
            DateTime d;
            // Null, empty or unparseable text gives null; a time with no zone is taken as UTC, and
            // one with a zone is converted to UTC.
            return !string.IsNullOrEmpty(s)
                && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out d)
                ? (DateTime?)d : null;
        }

        /// <returns>false when the folder is not a pack's records folder</returns>
        public static bool SplitFolder(string folder, out string pack, out string group)
        {
            // Both outs are cleared first, so they are null on every false return.
            pack = group = null;
            string bin;
            // TrySplit expects a file path, so a dummy file name is appended; cutting bin at its
            // last slash gives the folder inside the pack back, e.g. "A/B/x.cfg" becomes "A/B".
            if (!Packs.TrySplit(folder + "/x.cfg", out pack, out bin)) return false;
            var under = bin.Substring(0, bin.LastIndexOf('/'));
            // the longest ScopeGroups entry the folder lies under is its group
            string grp = null;
            // The longest matching prefix wins: with entries "A" and "A/B", the folder "A/B/C"
            // gets "A/B"; with no match the folder itself becomes the group.
            foreach (var sg in Packs.ScopeGroups)
                if ((under == sg || under.StartsWith(sg + "/", StringComparison.Ordinal))
                    && (grp == null || sg.Length > grp.Length)) grp = sg;
            group = grp ?? under;
            return true;
        }

        public static FieldDef FieldByPath(string group, List<string> path)
        {
            return FieldCatalog.ByPath(group, path);
        }

        public static List<CheckLeaf> ParseTouches(JObject mod)
        {
            var list = new List<CheckLeaf>();
            // Each touch reads "folder|root/path=value": the folder runs up to the first bar, the
            // value follows the last '=', and the root is the target up to its first slash. For
            // example, "F|Root/A/B=5" gives root "Root", path [A, B] and value "5". Entries that
            // are not strings, or have no folder, no '=' after the bar, no root, or a folder that
            // is not a records folder, are skipped.
            foreach (var o in mod.Arr("touches") ?? new List<object>())
            {
                var s = o as string;
                if (s == null) continue;
                var bar = s.IndexOf('|');
                var eq = s.LastIndexOf('=');
                if (bar <= 0 || eq <= bar) continue;
                var folder = s.Substring(0, bar);
                var target = s.Substring(bar + 1, eq - bar - 1);
                var slash = target.IndexOf('/');
                if (slash <= 0) continue;
                string pack, group;
                if (!SplitFolder(folder, out pack, out group)) continue;
                var leaf = new CheckLeaf { Folder = folder, Pack = pack, Group = group,
                                           Root = target.Substring(0, slash), Value = s.Substring(eq + 1) };
                leaf.Path.AddRange(target.Substring(slash + 1).Split('/'));
                list.Add(leaf);
            }
            return list;
        }

        public static CheckPlan Build(GameIndex gi, JObject mod, JObject build, Project project,
            IList<JObject> otherMods, string lang)
        {
            var plan = new CheckPlan { ModName = mod.Str("modName"), PakFile = mod.Str("pakFile"),
                PakSha256 = mod.Str("sha256"), BuildKey = mod.Str("buildKey"),
                ModVersion = mod.Str("modVersion"), InstalledUtc = ParseUtc(mod.Str("installedUtc")) };
            var leaves = ParseTouches(mod);
            plan.Leaves = leaves.Count;

            // the build's own account of which values this mod placed
            var vanilla = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // Build entries are read only when the build's pak hash equals the installed mod's, so
            // a build made for another pak never supplies vanilla values or field ids; the key
            // format is pack|bin|root|path.
            if (build != null && build.Obj("pak") != null && build.Obj("pak").Str("sha256") == plan.PakSha256)
            {
                plan.UsedBuildJson = true;
                foreach (JObject e in build.Arr("edits") ?? new List<object>())
                {
                    var p = new List<string>();
                    foreach (var s in e.Arr("path") ?? new List<object>()) p.Add((string)s);
                    vanilla[e.Str("pack") + "|" + e.Str("bin") + "|" + e.Str("root") + "|" + string.Join("/", p.ToArray())] = e;
                }
            }

            // what the staged project says about each edit's origin and field
            var inheritors = new HashSet<string>(StringComparer.Ordinal);
            // Field ids from staged edits are keyed by the edit's key and looked up later with the
            // same composite key the build entries use.
            var fieldOf = new Dictionary<string, string>(StringComparer.Ordinal);
            if (project != null)
            {
                foreach (var e in project.Edits)
                {
                    var origin = e.Raw.Obj("origin");
                    if (origin != null && origin.Str("type") == "inheritor") inheritors.Add(e.Key);
                    if (e.Raw.Str("fieldId") != null) fieldOf[e.Key] = e.Raw.Str("fieldId");
                }
                var installedHash = mod.Str("editsHash");
                // Runs only when the mod records an edits hash, the project has edits, and the
                // hashes differ; a staged edit counts as pending unless some shipped leaf has the
                // same root, group and path and a numerically equal value.
                if (installedHash != null && project.Edits.Count > 0 && installedHash != project.EditsHash())
                {
                    plan.ProjectChanged = true;
                    foreach (var e in project.Edits)
                    {
                        var shipped = false;
                        foreach (var l in leaves) if (l.Root == e.Root && l.Group == e.Group
                            && string.Join("/", l.Path.ToArray()) == e.PathText && SameNumber(l.Value, e.Value)) { shipped = true; break; }
                        if (!shipped) plan.ProjectPending++;
                    }
                }
            }

            // which installed packs change the same setting
            var clash = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var other in otherMods ?? new List<JObject>())
            {
                // Packs with this mod's name, in any letter case, are skipped so the mod never
                // clashes with itself; each clash entry reads "modName=value".
                if (string.Equals(other.Str("modName"), plan.ModName, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var l in ParseTouches(other))
                {
                    List<string> names;
                    if (!clash.TryGetValue(l.Folder + "|" + l.Root + "/" + string.Join("/", l.Path.ToArray()), out names))
                        clash[l.Folder + "|" + l.Root + "/" + string.Join("/", l.Path.ToArray())] = names = new List<string>();
                    names.Add(other.Str("modName") + "=" + l.Value);
                }
            }

            // Gates follow the project's placement when there is a project, else the index's
            // default view; with no index there is no gating at all.
            var gates = gi == null ? null : (project != null ? gi.GatesFor(project.Placement) : gi.GateView);
            var rows = new Dictionary<string, CheckRow>(StringComparer.Ordinal);
            var order = new List<CheckRow>();

            var pending = new List<CheckLeaf>();

            foreach (var l in leaves)
            {
                // The record is taken from the pack's own layer first, falling back to base.
                l.Record = gi == null ? null
                    : gi.Get(Packs.LayerOf(l.Pack), l.Group, l.Root) ?? gi.Get("base", l.Group, l.Root);
                JObject tag;
                // Same key format as the build entries, with the bin rebuilt from the group plus
                // ".cfg.bin".
                var entryKey = l.Pack + "|" + l.Group + ".cfg.bin|" + l.Root + "|" + string.Join("/", l.Path.ToArray());
                if (vanilla.TryGetValue(entryKey, out tag))
                {
                    l.Vanilla = tag.Str("vanilla");
                    l.FieldId = tag.Str("fieldId");
                }
                // the staged edit carries the field id; anything else reaches it through the path
                string idFromLock;
                // The field id comes first from the build, then from the staged edit, then from
                // the catalog by path; it stays null when none knows it.
                if (l.FieldId == null && fieldOf.TryGetValue(entryKey, out idFromLock)) l.FieldId = idFromLock;
                if (l.FieldId == null)
                {
                    var field = FieldByPath(l.Group, l.Path);
                    l.FieldId = field != null ? field.Id : null;
                }
                // With no build-supplied vanilla value, the indexed tree's value at the same path
                // is used.
                if (l.Vanilla == null && l.Record != null && gi != null)
                {
                    var tree = gi.Tree(l.Record);
                    var base0 = tree == null ? null : tree.Find(l.Path);
                    l.Vanilla = base0 == null ? null : base0.Value;
                }
                l.Inheritor = inheritors.Contains(entryKey);
                if (l.Inheritor) { pending.Add(l); continue; }   // shown under the row it descends from, not on its own
                // A record with no resolved owner becomes its own owner; without a record, the row
                // is stored by group and root.
                var owner = l.Record == null || gi == null ? null : Owners.Of(gi, l.Record, lang, l.FieldId) ?? l.Record;
                var store = owner == null ? l.Group + ":" + l.Root : owner.Group + ":" + owner.Key;
                var def = l.FieldId == null ? null : FieldCatalog.Get(l.FieldId, l.Group);
                // The row key joins the owner and the field: a variant field adds "#group", and
                // element fields and weapon.magazine.extra add "@root/path" so each element keeps
                // its own row; an unnamed setting uses "raw:group/path". Two leaves of one plain
                // field on one owner share a row.
                var key = store + "|" + (def == null
                    ? "raw:" + l.Group + "/" + string.Join("/", l.Path.ToArray())
                    : def.Id + (def.IsVariant ? "#" + def.Group : "")
                        + (def.IsElementField || def.Id == "weapon.magazine.extra" ? "@" + l.Root + "/" + string.Join("/", l.Path.ToArray()) : ""));
                CheckRow row;
                if (!rows.TryGetValue(key, out row))
                {
                    row = new CheckRow { Key = key, Owner = owner, Def = def, Main = l };
                    // The fire mode is looked up only for the weapon.rpm field; it picks the
                    // semi-auto and slow semi-auto wording.
                    var mode = def != null && def.Id == "weapon.rpm" && gi != null && l.Record != null
                        ? Magazines.FireNote(gi, l.Record) : null;
                    row.SemiAuto = mode == "semiauto";
                    row.SingleShot = mode == "semiauto.slow";
                    row.VisibleWhen = def == null || def.VisibleWhen == null ? "unknown" : def.VisibleWhen;
                    row.Ease = CheckSections.Ease(row.VisibleWhen);
                    // Without a catalog family, the family comes from the record group.
                    row.Family = def != null && def.Family != null ? def.Family : Gates.GroupFamily(l.Group);
                    if (def != null && def.Id.StartsWith("stock.", StringComparison.Ordinal)
                        && gi != null && l.Record != null) row.StockItem = StockItem(gi, l);
                    rows[key] = row; order.Add(row);
                }
                row.Leaves.Add(l);
                if (gates != null)
                {
                    // Each leaf is gated on its own; flags only accumulate, so one tagged or
                    // locked leaf marks the whole row, and LockTest keeps the last locked leaf's
                    // test.
                    var gate = gates.Of(new GateEditKey {
                        Pack = l.Pack, Group = l.Group, Path = new List<string>(l.Path),
                        Kind = def != null ? def.Kind : ValueLexer.KindOf(l.Value), FieldId = l.FieldId,
                        SrcTop = l.Record != null && Gates.IsTopSrc(l.Pack, l.Group, l.Record.Src),
                        RootKey = l.Record != null && l.Record.Sid != null && l.Record.Sid != l.Record.Key
                    }, def);
                    if (gate.Tag) { row.Tagged = true; foreach (var f in gate.TagFamilies) if (!row.TagFamilies.Contains(f)) row.TagFamilies.Add(f); }
                    if (gate.Locked) { row.Locked = true; row.LockTest = gate.LockTest; }
                }
                List<string> others;
                if (clash.TryGetValue(l.Folder + "|" + l.Root + "/" + string.Join("/", l.Path.ToArray()), out others))
                    foreach (var o in others) if (!row.OtherMods.Contains(o)) row.OtherMods.Add(o);
            }

            // an inheritor's leaf joins the row of the record it descends from
            foreach (var l in pending)
            {
                CheckRow host = null;
                // The first row wins whose main leaf has the same group, path and exact value text
                // and whose record is an ancestor of this leaf's record; only the main leaf of
                // each row is compared.
                foreach (var r in order) if (r.Main.Group == l.Group && string.Join("/", r.Main.Path.ToArray()) == string.Join("/", l.Path.ToArray())
                    && r.Main.Value == l.Value && l.Record != null && r.Main.Record != null && IsDescendant(gi, l.Record, r.Main.Record)) { host = r; break; }
                if (host == null)
                {
                    // With no host, the inheritor stands alone under an "|inh" key with no gate,
                    // clash or stock item data, and its own record as owner.
                    var r = new CheckRow { Key = l.Group + ":" + l.Root + "|inh", Owner = l.Record,
                        Def = l.FieldId == null ? null : FieldCatalog.Get(l.FieldId, l.Group), Main = l };
                    r.VisibleWhen = r.Def == null || r.Def.VisibleWhen == null ? "unknown" : r.Def.VisibleWhen; r.Ease = CheckSections.Ease(r.VisibleWhen);
                    r.Family = r.Def != null && r.Def.Family != null ? r.Def.Family : Gates.GroupFamily(l.Group);
                    r.Leaves.Add(l); order.Add(r);
                }
                else
                {
                    host.Leaves.Add(l);
                    if (l.Record != null && !host.AlsoChanges.Contains(l.Record)) host.AlsoChanges.Add(l.Record);
                }
            }
            // Notes need the index, so without one no row gets also-changes or won't-change lists.
            if (gi != null) foreach (var r in order) Notes(gi, r, leaves);
            foreach (var r in order)
            {
                // The value key is the row key followed by every leaf value in order, so one
                // setting set to different values gives different keys.
                var sb = new StringBuilder(r.Key);
                foreach (var l in r.Leaves) sb.Append('|').Append(l.Value);
                r.ValueKey = sb.ToString();
            }

            // twenty separate lines were a feature wall; one per (entry, section) is the menu
            var merged = new List<CheckRow>(order);
            // easiest to see first, stable within a section
            merged.Sort(delegate(CheckRow a, CheckRow b)
                { return a.Ease == b.Ease ? order.IndexOf(a).CompareTo(order.IndexOf(b)) : a.Ease.CompareTo(b.Ease); });
            // Sorting by ease first means each merge group's host is its easiest and earliest row.
            if (merged.Count > 20) merged = Merge(merged, lang);
            plan.Rows.AddRange(merged);
            return plan;
        }

        private static bool IsDescendant(GameIndex gi, Record child, Record parent)
        {
            // A linear search over every descendant, matched by reference identity.
            foreach (var d in gi.Descendants(parent)) if (ReferenceEquals(d, child)) return true;
            return false;
        }

        // the item a storage cell stands in, so the player can name what they changed
        private static Record StockItem(GameIndex gi, CheckLeaf l)
        {
            // A storage cell is the first four path segments; its item SID is looked up in base,
            // then in the record's own layer, and a shorter path gives no item.
            var tree = gi.Tree(l.Record);
            if (tree == null || l.Path.Count < 4) return null;
            var cell = tree.Find(l.Path.GetRange(0, 4));
            var sid = cell == null ? null : cell.Leaf("ItemPrototypeSID");
            if (sid == null) return null;
            var item = gi.Get("base", "ItemPrototypes", sid);
            return item ?? gi.Get(l.Record.Layer, "ItemPrototypes", sid);
        }

        /// <summary>
        /// Fills the row's lists from three sources: guns using a magazine, items linking to a
        /// shared part, and same-group descendants; also-changes is capped at 24 and won't-change
        /// at 12.
        /// </summary>
        private static void Notes(GameIndex gi, CheckRow r, List<CheckLeaf> all)
        {
            var own = r.Main.Record;
            if (own == null) return;
            // a magazine is used BY guns, not the other way round
            if (own.Group == "ItemPrototypes" && Magazines.IsMagazine(gi, own))
                foreach (var w in Magazines.WeaponsUsing(gi, own, false))
                    if (!ReferenceEquals(w, r.Owner) && !w.Hidden && !r.AlsoChanges.Contains(w) && r.AlsoChanges.Count < 24)
                        r.AlsoChanges.Add(w);
            // a shared part: every item linking to it, directly or through its attributes entry, changes too
            if (own.Group != "ItemPrototypes" && own.Group != "ObjPrototypes" && own.Group != "TradePrototypes")
            {
                var items = new HashSet<int>();
                foreach (var from in gi.LinkedFrom(own))
                {
                    var hostHere = new List<Record> { from };
                    // An attributes entry is followed one step further to the items that link to
                    // it; the id set keeps an item reached twice from being added twice.
                    if (from.Group == "WeaponData/WeaponAttributesPrototypes") hostHere = gi.LinkedFrom(from);
                    foreach (var host in hostHere)
                        if (host.Group == "ItemPrototypes" && !ReferenceEquals(host, r.Owner)
                            && !host.Hidden && items.Add(host.Id) && !r.AlsoChanges.Contains(host)) r.AlsoChanges.Add(host);
                }
            }
            // Every path this mod writes on any record, so a descendant the mod edits itself is
            // not reported.
            var changed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in all) changed.Add(l.Group + "|" + l.Root + "|" + string.Join("/", l.Path.ToArray()));
            foreach (var d in gi.Descendants(own))
            {
                if (d.Group != own.Group) continue;
                if (changed.Contains(d.Group + "|" + d.Key + "|" + string.Join("/", r.Main.Path.ToArray()))) continue;
                var tree = gi.Tree(d);
                var there = tree == null ? null : tree.Find(r.Main.Path);
                // Missing paths and branches (nodes with children) are skipped; only a leaf value
                // can inherit.
                if (there == null || there.Kids != null) continue;
                // A descendant whose value differs from the main leaf's vanilla value overrides it
                // and keeps its own; otherwise it inherits the change. With no known vanilla
                // value, every descendant is counted as changed.
                if (r.Main.Vanilla != null && there.Value != r.Main.Vanilla)
                {
                    if (!r.WontChange.Contains(d) && r.WontChange.Count < 12) r.WontChange.Add(d);
                }
                else if (!r.AlsoChanges.Contains(d) && r.AlsoChanges.Count < 24) r.AlsoChanges.Add(d);
            }
        }

        // one row per setting and family; the merged rows' owners become its examples
        static List<CheckRow> Merge(List<CheckRow> rows, string lang)
        {
            // Groups by field id (or raw group and path) plus family. The first row of a group
            // becomes the host; later rows add only their leaves, owner example, count and the
            // tagged and locked flags.
            var fewer = new List<CheckRow>();
            var into = new Dictionary<string, CheckRow>(StringComparer.Ordinal);
            foreach (var r in rows)
            {
                var key = (r.Def == null ? "raw:" + r.Main.Group + "/" + string.Join("/", r.Main.Path.ToArray()) : r.Def.Id)
                    + "|" + r.Family;
                CheckRow host;
                if (!into.TryGetValue(key, out host))
                {
                    into[key] = r;
                    fewer.Add(r);
                    if (r.Owner != null) r.Examples.Add(r.Owner);
                    r.Merged = 1;
                }
                else
                {
                    host.Merged++;
                    host.Leaves.AddRange(r.Leaves);
                    if (r.Owner != null && !host.Examples.Contains(r.Owner)) host.Examples.Add(r.Owner);
                    host.Tagged |= r.Tagged; host.Locked |= r.Locked;
                }
            }
            foreach (var r in fewer)
            {
                // Examples are sorted by display name, case-insensitively in the current culture;
                // only a row that actually absorbed others gets the "merged|" key prefix.
                r.Examples.Sort(delegate(Record a, Record b)
                    { return string.Compare(a.Display(lang), b.Display(lang), StringComparison.CurrentCultureIgnoreCase); });
                if (r.Merged > 1) r.Key = "merged|" + r.Key;
            }
            return fewer;
        }
    }
}
