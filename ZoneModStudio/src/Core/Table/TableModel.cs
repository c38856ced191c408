/*
 * Builds a table of game values: rows from a row set, columns from catalog fields, record leaves
 * or calculated ids, and a cell grid stored column-first. Build and ForRows create the model and
 * run Fill, which resolves every cell through one shared TreeCache, notes nested paths that
 * matched more than one key, wraps cells of source columns with that source's value, then marks
 * cells that several rows share. The static column helpers decide which columns exist and in what
 * order, either from a named set or from saved keys. The user's edits are never stored in cells;
 * Current, Mine and Off look them up in the Project by the cell's Key when a value is needed. The
 * plan classes at the end carry per-cell data for an edit plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    // The loaded table: resolved rows × resolved columns, with cells[col][row].
    // The model holds game values only; my edits live in the project map, looked up by cell key.
    public sealed class TableModel
    {
        public GameIndex Gi;
        public RowSet Set;
        public List<TableRow> Rows = new List<TableRow>();
        public List<TableColumn> Columns = new List<TableColumn>();
        /// <summary>
        /// Outer index is the column. Fill sizes each inner array to Rows.Count, so rows added
        /// after Fill have no cells.
        /// </summary>
        public List<TableCell[]> Cells = new List<TableCell[]>();     // [col][row]
        public TableSources Sources;
        // Cells whose nested path resolved to more than one key: no cell
        public readonly HashSet<long> Ambiguous = new HashSet<long>();
        /// <summary>
        /// Column goes in the high 32 bits and row in the low 32. The uint cast keeps a negative
        /// row from sign-extending into the column bits. Example: row 5, col 2 gives (2 &lt;&lt;
        /// 32) | 5 = 8589934597.
        /// </summary>
        public static long CellId(int row, int col) { return ((long)col << 32) | (uint)row; }
        public bool IsAmbiguous(int row, int col) { return Ambiguous.Contains(CellId(row, col)); }
        public long BuildMs;

        // The value of a calculated column's cell: the number, or null with why
        // saying why not.
        public double? CalcValue(int row, int col, Project p, out string why)
        {
            why = null;
            // A column index out of range, a non-calculated column or a row out of range all give
            // null with why set to "none".
            TableColumn c = col >= 0 && col < Columns.Count ? Columns[col] : null;
            if (c == null || !c.IsCalc || row < 0 || row >= Rows.Count) { why = "none"; return null; }
            // Fill always sets Calc, so this lazy creation, with no tree cache, only runs on a
            // model that was never filled.
            if (Calc == null) Calc = new CalcCache(Gi, null);
            return TableCalc.Value(c.CalcId, Calc, p, Rows[row], out why);
        }
        // The number a cell shows: calculated, or read from the column's literal.
        public double? ValueOf(int row, int col, Project p)
        {
            if (col < 0 || col >= Columns.Count) return null;
            TableColumn c = Columns[col];
            // Calculated columns have no cells, so they skip the cell grid entirely and the reason
            // is dropped.
            if (c.IsCalc) { string w; return CalcValue(row, col, p, out w); }
            TableCell cell = Cell(row, col);
            // A row whose records lack this leaf or field has no cell and yields null. Otherwise
            // the column's literal is handed to the cell to turn into a number.
            return cell == null ? (double?)null : cell.Display(LiteralOf(c, cell, p));
        }

        /// <summary>
        /// Picks the text behind a cell by column kind. Game columns show the game value. Source
        /// columns show the game value when the source left the value untouched, the source's
        /// literal only when it holds a number, and null otherwise. All other columns show the
        /// current value, which is an edit if there is one, else the game value.
        /// </summary>
        public static string LiteralOf(TableColumn col, TableCell cell, Project p)
        {
            if (cell == null || col == null || col.IsCalc) return null;
            if (col.IsGame) return cell.Game;
            if (col.IsSource) return cell.Src == null ? null
                : (cell.Src.Note == "untouched" ? cell.Game
                    : (cell.Src.HasNumber ? cell.Src.Literal : null));
            return Current(cell, p);
        }

        // Whether a nested leaf column is still experimental: a deep path before
        // the S4 check passed, or an array path before arrays are proven.
        public static bool ColumnTagged(GateView gv, ColumnKey k)
        {
            // Only nested leaf columns can be tagged. Plain leaves, fields and calculated columns
            // never are.
            if (k == null || k.Kind != "l" || !k.IsNested) return false;
            bool deepPassed = gv != null && gv.ResultOf("S4") == "pass";
            // Any path deeper than one step stays tagged until the S4 result is exactly "pass". A
            // missing GateView counts as not passed.
            if (k.Path.Count > 1 && !deepPassed) return true;
            // A one-step path, or a deep path once S4 has passed, is still tagged when it contains
            // an array step, unless the "array" gate is Proven.
            return LeafPaths.HasArray(k) && (gv == null || gv.State("array") != GateState.Proven);
        }

        public TableCell Cell(int row, int col)
        {
            // Out-of-range indexes give null rather than throwing, just like a missing leaf.
            return col >= 0 && col < Cells.Count && row >= 0 && row < Rows.Count ? Cells[col][row] : null;
        }

        public CalcCache Calc;

        public int ColumnIndex(ColumnKey k)
        {
            // Columns match by formatted key, so two keys that format the same count as one
            // column. The first match wins, and -1 means none. k must not be null.
            string want = k.Format();
            for (int i = 0; i < Columns.Count; i++) if (Columns[i].Key.Format() == want) return i;
            return -1;
        }
        public int RowIndex(string reference)
        {
            // Matches on the main record's Ref. The first row with that ref wins, and -1 means
            // none.
            for (int i = 0; i < Rows.Count; i++) if (Rows[i].Main.Ref == reference) return i;
            return -1;
        }

        /// <summary>
        /// Fixes the order of leaf columns and of RolesOf results. A role missing from this list
        /// gets no leaf columns and is left out of RolesOf.
        /// </summary>
        public static readonly string[] RoleOrder = { "item", "setup", "magazine", "attributes",
            "damage", "npc-attributes", "npc-damage", "npc", "npc-prototype", "trader",
            "stock", "reward", "record" };

        /// <summary>
        /// Looks up the localized label under the key "tbl.role." followed by the role.
        /// </summary>
        public static string RoleLabel(string role, string lang) { return Strings.Get(lang, "tbl.role." + role); }

        // The fields a card offers, in catalog order: element fields and the
        // magazine-extra field are left out.
        public static List<FieldDef> CatalogFields(string kind)
        {
            List<FieldDef> defs = new List<FieldDef>();
            foreach (FieldDef d in FieldCatalog.All())
                if (d.Cards.Contains(kind) && !d.IsElementField && d.Id != "weapon.magazine.extra") defs.Add(d);
            return defs;
        }

        public static TableColumn FieldColumn(FieldDef d, string source = "mine")
        {
            // Bool units come from the localized strings, percent is always "%", and other kinds
            // use the definition's own unit.
            TableColumn c = new TableColumn
            {
                Key = ColumnKey.Field(d.Id, "mine"), Kind = "field", Def = d,
                LabelUk = d.LabelUk, LabelEn = d.LabelEn,
                UnitUk = d.Kind == "bool" ? Strings.Get("uk", "exp.unit.bool") : d.Kind == "percent" ? "%" : d.UnitUk,
                UnitEn = d.Kind == "bool" ? Strings.Get("en", "exp.unit.bool") : d.Kind == "percent" ? "%" : d.UnitEn,
                ValueKind = d.Kind,
            };
            // Only "game" produces a different column; any other source value returns the plain
            // "mine" column.
            return source == "game" ? c.GameTwin() : c;
        }

        public static TableColumn LeafColumn(string role, string name, string valueKind)
        {
            // Plain leaf columns get a unit only for bool and percent, and they keep the default
            // width, unlike nested leaves.
            return new TableColumn
            {
                Key = ColumnKey.Leaf(role, name, "mine"), Kind = "leaf", Role = role, LeafName = name,
                LabelUk = RoleLabel(role, "uk") + " · " + name, LabelEn = RoleLabel(role, "en") + " · " + name,
                UnitUk = valueKind == "bool" ? Strings.Get("uk", "exp.unit.bool") : valueKind == "percent" ? "%" : null,
                UnitEn = valueKind == "bool" ? Strings.Get("en", "exp.unit.bool") : valueKind == "percent" ? "%" : null,
                ValueKind = valueKind,
            };
        }

        public static TableColumn LeafColumn(ColumnKey key, string valueKind)
        {
            // A non-nested key is rebuilt from its role and first path name, so its source is not
            // carried into the result. FromKey re-applies the source afterwards.
            if (!key.IsNested) return LeafColumn(key.Role, key.Path[0].Name, valueKind);
            // The base column is always the "mine" form of the key. The label joins the whole
            // path, while LeafName is only its last step.
            ColumnKey k = key.WithSource("mine", null);
            return new TableColumn
            {
                Key = k, Kind = "leaf", Role = k.Role, LeafName = k.Path[k.Path.Count - 1].Name,
                LabelUk = RoleLabel(k.Role, "uk") + " · " + LeafPaths.Label(k.Path, "uk"),
                LabelEn = RoleLabel(k.Role, "en") + " · " + LeafPaths.Label(k.Path, "en"),
                UnitUk = valueKind == "bool" ? Strings.Get("uk", "exp.unit.bool") : valueKind == "percent" ? "%" : null,
                UnitEn = valueKind == "bool" ? Strings.Get("en", "exp.unit.bool") : valueKind == "percent" ? "%" : null,
                ValueKind = valueKind, Width = 128,
            };
        }

        // A column from its key, resolved by kind: a field by its id, a leaf by
        // its role and path, a calculated column by its id.
        // null = the key no longer resolves to a column.
        public static TableColumn FromKey(ColumnKey k) { return FromKey(k, null); }
        public static TableColumn FromKey(ColumnKey k, TableSources sources)
        {
            // Fixed keys and null keys never resolve to a column.
            if (k == null || k.IsFixed) return null;
            TableColumn c = null;
            if (k.Kind == "f")
            {
                FieldDef d = FieldCatalog.Get(k.FieldId);
                // Rejects the same fields CatalogFields leaves out, so a saved key cannot bring
                // back a hidden field.
                if (d == null || d.IsElementField || d.Id == "weapon.magazine.extra") return null;
                c = FieldColumn(d, "mine");
            }
            else if (k.Kind == "l")
            {
                if (k.Path.Count == 0) return null;
                // No value kind is known from a key alone, so a leaf built here has no unit.
                c = LeafColumn(k, null);
            }
            else if (k.Kind == "c")
            {
                // Only "mine" calculated keys resolve, and they are returned as they are, without
                // any source twinning.
                return k.IsMine ? TableCalc.Column(k.CalcId) : null;
            }
            if (c == null) return null;
            if (k.Source == "game")
            {
                // The game twin keeps the original key so it formats the same as the saved key,
                // and it is made read-only. CellFor then marks its cells not editable.
                c = c.GameTwin();
                c.Key = k; c.ReadOnly = true;
            }
            else if (k.Source == "mod" || k.Source == "studio")
            {
                // Without sources, a mod title falls back to the Provenance stem of its argument
                // and a studio title to the argument itself. Sources other than game, mod or
                // studio leave the "mine" column unchanged.
                string title = sources != null ? sources.TitleOf(k.Source, k.SourceArg)
                    : k.Source == "mod" ? Present.Provenance.Stem(k.SourceArg) : k.SourceArg;
                c = c.Twin(k.Source, k.SourceArg, title);
            }
            return c;
        }

        // Whether a value kind is a number (bool counts as one).
        public static bool IsNumberKind(string k) { return k == "int" || k == "float" || k == "percent" || k == "bool"; }
        // The kind of ONE value: an int literal is a float when the census says
        // the leaf is a float.
        public static string LeafKind(GameIndex gi, Record r, string name, string literal)
        {
            // Only single-name paths are checked against the census. Example: literal "3" lexes as
            // int, but if the group's census says that leaf is float, the result is "float".
            string k = ValueLexer.KindOf(literal);
            if (k == "int")
            {
                CensusEntry c = gi.CensusFor(r.Group, new[] { name });
                if (c != null && c.Kind == "float") return "float";
            }
            return k;
        }

        // The roles a column set draws from.
        public static IEnumerable<string> RolesForKind(string k)
        {
            // Unknown kinds fall back to the item role alone.
            switch (k)
            {
                case "weapon":
                    return new[] { "item", "setup", "magazine", "attributes",
                        "damage", "npc-attributes", "npc-damage" };
                case "npc": return new[] { "npc", "npc-prototype", "trader" };
                case "trader": return new[] { "trader", "stock" };
                case "reward": return new[] { "record" };
                default: return new[] { "item" };
            }
        }

        public static string RoleOfField(FieldDef d)
        {
            if (d == null) return null;
            // Fields reached through the no-magazine setup path are filed under the plain setup
            // role, so a role filter puts them beside the other setup fields.
            return CardLinks.RoleOf(d.Via == "item.GeneralWeaponSetup.NoMagazine"
                ? "item.GeneralWeaponSetup" : d.Via);
        }

        // A set id this game's columns serve
        public static bool KnownSet(string kind, string setId)
        {
            // "main" and "all" are known for every kind. "role:x" is known only when x is among
            // RolesForKind(kind), and a null id is never known.
            if (setId == "main" || setId == "all") return true;
            if (setId == null || !setId.StartsWith("role:", StringComparison.Ordinal)) return false;
            return Array.IndexOf(new List<string>(RolesForKind(kind)).ToArray(), setId.Substring(5)) >= 0;
        }

        // Columns for a catalog row set: 'main' is the family's own fields,
        // 'role:x' is that role's fields plus its leaves, and 'all' is everything.
        // A set that yields no columns falls back to 'main'.
        public static List<TableColumn> SetColumns(GameIndex gi, IList<TableRow> rows, string kind, string setId, TreeCache trees)
        {
            List<TableColumn> cols = new List<TableColumn>();
            // "main" and "all" both start with every catalog field of the kind. "all" then adds
            // leaves of every role.
            if (setId == "main" || setId == "all") cols.AddRange(MainColumns(kind));
            if (setId == "all") cols.AddRange(LeafColumns(gi, rows, kind, null, trees));
            else if (setId != null && setId.StartsWith("role:", StringComparison.Ordinal))
            {
                // Strips the five-character "role:" prefix. Fields are kept only when their
                // RoleOfField matches, then that role's leaves follow.
                string onlyRole = setId.Substring(5);
                foreach (TableColumn c in MainColumns(kind))
                    if (RoleOfField(c.Def) == onlyRole) cols.Add(c);
                cols.AddRange(LeafColumns(gi, rows, kind, onlyRole, trees));
            }
            // Unknown set: today's behaviour
            if (cols.Count == 0) cols.AddRange(MainColumns(kind));
            return cols;
        }

        public static List<TableColumn> MainColumns(string kind)
        {
            List<TableColumn> cols = new List<TableColumn>();
            foreach (FieldDef d in CatalogFields(kind)) cols.Add(FieldColumn(d, "mine"));
            return cols;
        }

        // Leaf columns present among the rows: one per (role, leaf) that exists,
        // skipping index keys and anything the catalog already has as a field. The
        // magazine-extra links are not a leaf set.
        public static List<TableColumn> LeafColumns(GameIndex gi, IList<TableRow> rows, string kind, string onlyRole, TreeCache trees)
        {
            // rowsWith maps role, then leaf name, to the number of rows holding it. kindOf maps
            // "role:name" to the widest kind seen.
            Dictionary<string, Dictionary<string, int>> rowsWith = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            Dictionary<string, string> kindOf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (TableRow row in rows)
            {
                // With two records of the same role in one row, only the first to show a leaf
                // counts, and only its kind is considered.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);   // count a leaf once per row
                foreach (KeyValuePair<string, Record> kv in row.Linked)
                {
                    string role = CardLinks.RoleOf(kv.Key);
                    // The magazine-extra role never gets leaf columns, even when onlyRole names
                    // it.
                    if (role == "magazine-extra") continue;
                    if (onlyRole != null && role != onlyRole) continue;
                    Cfg.CfgNode root = trees.Of(kv.Value);
                    if (root == null || root.Kids == null) continue;
                    foreach (Cfg.CfgNode c in root.Kids)
                    {
                        // Only direct children of the record root are looked at. Group nodes are
                        // skipped, not descended into, so nested leaves never appear here.
                        if (c.Kids != null) continue;                       // a group
                        if (GameIndex.IsIndexKey(c.Name)) continue;
                        string k = LeafKind(gi, kv.Value, c.Name, c.Value);
                        // Strings and other non-number values never become leaf columns. Bool and
                        // percent do.
                        if (!IsNumberKind(k)) continue;                     // no non-number leaf column
                        FieldDef d = FieldCatalog.ByPath(kv.Value.Group, new[] { c.Name });
                        // A leaf is skipped only when the catalog's field for it has its primary
                        // on this card kind. A field belonging to another card does not hide the
                        // leaf.
                        if (d != null && d.Primary != null && d.Primary.Cards.Contains(kind)) continue;   // has a field
                        string lk = role + ":" + c.Name;
                        if (!seen.Add(lk)) continue;
                        Dictionary<string, int> per;
                        if (!rowsWith.TryGetValue(role, out per)) { per = new Dictionary<string, int>(StringComparer.Ordinal); rowsWith[role] = per; }
                        int n; per.TryGetValue(c.Name, out n); per[c.Name] = n + 1;
                        // The first kind seen is kept, except that int upgrades to float. Example:
                        // row A holds "2" (int) and row B "2.5" (float), which gives float. A bool
                        // seen first stays bool.
                        string kk; if (!kindOf.TryGetValue(lk, out kk) || (kk == "int" && k == "float")) kindOf[lk] = k;      // a float somewhere makes it a float
                    }
                }
            }
            List<TableColumn> cols = new List<TableColumn>();
            // Roles come out in RoleOrder, and within a role the leaves are sorted
            // case-insensitively by ordinal comparison. RowsWith records how many rows hold each
            // leaf.
            foreach (string role in RoleOrder)
            {
                Dictionary<string, int> per;
                if (!rowsWith.TryGetValue(role, out per)) continue;
                List<string> leaves = new List<string>(per.Keys);
                leaves.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string leaf in leaves)
                {
                    TableColumn column = LeafColumn(role, leaf, kindOf[role + ":" + leaf]);
                    column.RowsWith = per[leaf];
                    cols.Add(column);
                }
            }
            return cols;
        }

        // The roles actually present across the loaded rows, in RoleOrder
        public static List<string> RolesOf(GameIndex gi, IList<TableRow> rows)
        {
            // Every linked record's role is collected, then filtered and ordered by RoleOrder, so
            // duplicates collapse and unlisted roles are dropped.
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (TableRow row in rows)
                foreach (KeyValuePair<string, Record> kv in row.Linked)
                    have.Add(CardLinks.RoleOf(kv.Key));
            List<string> result = new List<string>();
            foreach (string role in RoleOrder) if (have.Contains(role)) result.Add(role);
            return result;
        }

        // The cell for a (row, column) — null if the row's chain has no such leaf or
        // field. Mine, Off and the final value are project state, looked up later by Key.
        public static TableCell CellFor(GameIndex gi, TableRow row, TableColumn col, TreeCache trees)
        {
            string _why;
            return CellFor(gi, row, col, trees, out _why);
        }
        public static TableCell CellFor(GameIndex gi, TableRow row, TableColumn col, TreeCache trees, out string why)
        {
            why = null;
            // Calculated columns never have cells; their values come from CalcValue.
            if (col.Kind == "calc") return null;
            Record target = null;
            List<string> path = null;
            Cfg.CfgNode node = null;
            FieldDef def = null;
            // For a nested leaf, records of the column's role are tried in row order, and the
            // first one whose resolved path ends on a leaf wins.
            if (col.Kind == "leaf" && col.Key.IsNested)
            {
                foreach (KeyValuePair<string, Record> kv in row.Linked)
                {
                    if (CardLinks.RoleOf(kv.Key) != col.Role) continue;
                    Cfg.CfgNode root = trees.Of(kv.Value);
                    if (root == null) continue;
                    string kind;
                    List<string> p = LeafPaths.Resolve(root, col.Key.Path, out kind);
                    // An ambiguous resolution is remembered but the search goes on. A later
                    // success clears it, so "ambiguous" only comes back when no record produced
                    // the leaf.
                    if (p == null) { if (kind == "ambiguous") why = kind; continue; }
                    Cfg.CfgNode n = root.Find(p);
                    // A path that lands on a group node, not a value, does not count as found.
                    if (n == null || n.Kids != null) continue;
                    target = kv.Value; path = p; node = n;
                    def = FieldCatalog.ByPath(target.Group, p);
                    why = null;
                    break;
                }
            }
            else if (col.Kind == "field")
            {
                // The first variant of the field that the row's records hold
                foreach (FieldDef d in FieldCatalog.VariantsOf(col.Def))
                {
                    foreach (KeyValuePair<string, Record> kv in row.Linked)
                    {
                        if (kv.Key != d.Via) continue;
                        if (d.Group != null && kv.Value.Group != d.Group) continue;
                        Cfg.CfgNode root = trees.Of(kv.Value);
                        if (root == null) continue;
                        // A field path can expand to several concrete paths, and the first that
                        // reaches a leaf is taken.
                        foreach (KeyValuePair<List<string>, string> p in RecordCard.Expand(root, d.Path))
                        {
                            Cfg.CfgNode n = root.Find(p.Key);
                            if (n == null || n.Kids != null) continue;
                            target = kv.Value; path = p.Key; node = n; def = d;
                            break;
                        }
                        if (target != null) break;
                    }
                    if (target != null) break;
                }
            }
            else if (col.Kind == "leaf")
            {
                // First record (in row order) of the column's role that has this leaf
                foreach (KeyValuePair<string, Record> kv in row.Linked)
                {
                    if (CardLinks.RoleOf(kv.Key) != col.Role) continue;
                    Cfg.CfgNode root = trees.Of(kv.Value);
                    Cfg.CfgNode leaf = root == null ? null : root.Child(col.LeafName);
                    if (leaf != null && leaf.Kids == null) { target = kv.Value; path = new List<string> { col.LeafName }; node = leaf; break; }
                }
            }
            // Nothing found gives no cell. why is then null for every column except a nested leaf
            // that hit an ambiguous path.
            if (target == null) return null;
            // A CardField is filled so the record card's census, anchor and Classify rules also
            // decide the cell's kind, editability, lock, gate and experimental flag.
            CardField f = new CardField { Def = def, Record = target, Path = path, Vanilla = node.Value };
            f.Census = gi.CensusFor(target.Group, path);
            Cfg.CfgNode root2 = trees.Of(target);
            f.Anchor = RecordCard.AnchorFor(root2, path);
            RecordCard.Classify(gi, f);
            TableCell cell = new TableCell
            {
                Target = target, Path = path,
                Key = target.Pack + "|" + target.Bin + "|" + target.Key + "|" + string.Join("/", path.ToArray()),
                Game = node.Value, Def = def,
                Kind = f.Kind, Editable = f.Editable && !col.ReadOnly,
                Lock = f.Lock, Gate = f.Gate, Experimental = f.Experimental,
            };
            double lo, hi;
            // The range comes only from the census and is skipped for bool, so cells without
            // census data keep no range.
            if (f.Census != null && f.Kind != "bool" && f.Census.RangeFor(f.Kind, out lo, out hi)) { cell.RangeMin = lo; cell.RangeMax = hi; }
            return cell;
        }

        // Build the projection. Checks ct between rows and throws
        // OperationCanceledException when cancelled.
        public static TableModel Build(GameIndex gi, RowSet set, IList<TableColumn> cols,
            Func<Record, string, string> names, string lang, CancellationToken ct = default(CancellationToken), IProgress<int> progress = null,
            TableSources sources = null)
        {
            // BuildMs covers both row resolution and Fill. On cancellation Fill throws and no
            // model is returned.
            Stopwatch sw = Stopwatch.StartNew();
            // Columns are copied, so later changes to the caller's list do not reach the model.
            TableModel m = new TableModel { Gi = gi, Set = set, Sources = sources, Rows = RowSets.Rows(gi, set, names, lang), Columns = new List<TableColumn>(cols) };
            m.Fill(new TreeCache(gi), ct, progress);
            m.BuildMs = sw.ElapsedMilliseconds;
            return m;
        }

        public static TableModel ForRows(GameIndex gi, IList<TableRow> rows, IList<TableColumn> cols, TreeCache trees = null, TableSources sources = null)
        {
            // Rows and columns are copied. Set stays null, BuildMs stays 0, and there is no
            // cancellation or progress. A caller-supplied TreeCache is shared with the caller.
            TableModel m = new TableModel { Gi = gi, Rows = new List<TableRow>(rows), Columns = new List<TableColumn>(cols), Sources = sources };
            m.Fill(trees ?? new TreeCache(gi), default(CancellationToken), null);
            return m;
        }

        // Columns from an explicit key list (a saved view, or an import restoring one), in order.
        // Duplicates (same format) dropped; FromKey null = dropped, counted in dropped.
        // kind is the open table's family: a calc column that does not apply to it is dropped too.
        public static List<TableColumn> ColumnsFromKeys(IEnumerable<ColumnKey> keys, TableSources sources, string kind, out int dropped)
        {
            dropped = 0;
            List<TableColumn> cols = new List<TableColumn>();
            HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
            foreach (ColumnKey k in keys)
            {
                // Duplicates and null keys are skipped without counting. Only keys that fail to
                // apply or resolve add to dropped. Example: [A, A, bad] gives one column and
                // dropped = 1.
                if (k == null || !added.Add(k.Format())) continue;
                if (k.Kind == "c" && !TableCalc.AppliesTo(k.CalcId, kind)) { dropped++; continue; }
                TableColumn c = FromKey(k, sources);
                if (c == null) { dropped++; continue; }
                cols.Add(c);
            }
            return cols;
        }

        void Fill(TreeCache trees, CancellationToken ct, IProgress<int> progress)
        {
            // Rebuilds all cells and clears Ambiguous, so Fill can run again on the same model.
            // Calc is replaced so calculated values share this TreeCache.
            Cells = new List<TableCell[]>(Columns.Count);
            Ambiguous.Clear();
            Calc = new CalcCache(Gi, trees);
            for (int c = 0; c < Columns.Count; c++) Cells.Add(new TableCell[Rows.Count]);
            int lastPct = -1;
            for (int r = 0; r < Rows.Count; r++)
            {
                // Cancellation is checked once per row, before its cells are built. A throw leaves
                // the later rows' cells null.
                if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
                for (int c = 0; c < Columns.Count; c++)
                {
                    string why;
                    TableCell cell = CellFor(Gi, Rows[r], Columns[c], trees, out why);
                    if (cell == null && why == "ambiguous") Ambiguous.Add(CellId(r, c));
                    // A source column first resolves the game cell, then swaps it for a copy
                    // carrying that source's value. With no sources at all, the value is marked
                    // "unchecked" with reason "nosources".
                    if (cell != null && Columns[c].IsSource)
                    {
                        TableCell src = cell;
                        SourceValue a = Sources != null
                            ? Sources.Value(Columns[c].Key.Source, Columns[c].Key.SourceArg, cell.Target, cell.Path)
                            : new SourceValue { Note = "unchecked", Why = "nosources" };
                        cell = src.ForSource(a);
                    }
                    Cells[c][r] = cell;
                }
                if (progress != null && Rows.Count > 0)
                {
                    // Reports only when the whole percentage changes. Example: 3 rows report 33,
                    // 66 and 100. With 300 rows, 100 reports are spread over them.
                    int pct = ((r + 1) * 100) / Rows.Count;     // throttle: only on change
                    if (pct != lastPct) { lastPct = pct; progress.Report(pct); }
                }
            }
            // Runs last because sharing needs every row's cell in place.
            MarkShared();
        }

        // Which cells read a value written once: 2+ rows sharing one cell key.
        public void MarkShared()
        {
            // Sharing is judged per column by cell key. A group of two or more rows gets its size
            // in SharedBy and one common list of row indexes, in ascending order. Cells used by
            // only one row are left unchanged. Example: rows 1 and 4 reading the same record leaf
            // each get SharedBy 2 and SharedRows [1, 4].
            for (int c = 0; c < Columns.Count; c++)
            {
                Dictionary<string, List<int>> by = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                TableCell[] col = Cells[c];
                for (int r = 0; r < col.Length; r++) if (col[r] != null)
                {
                    List<int> rs; if (!by.TryGetValue(col[r].Key, out rs)) { rs = new List<int>(); by[col[r].Key] = rs; }
                    rs.Add(r);
                }
                foreach (KeyValuePair<string, List<int>> g in by)
                    if (g.Value.Count >= 2) foreach (int r in g.Value) { col[r].SharedBy = g.Value.Count; col[r].SharedRows = g.Value; }
            }
        }

        // --- Per-cell value derivation, from the project map -----------------------
        // The current value is my edit, else the game's.

        public static string Current(TableCell cell, Project p)
        {
            if (cell == null) return null;
            // Without a project, or without an edit for this key, the game value is current.
            EditEntry e = p == null ? null : p.FindEdit(cell.Key);
            return e != null ? e.Value : cell.Game;
        }

        public static string Mine(TableCell cell, Project p)
        {
            // Only the edit's value. It is null when there is no edit, no project or no cell,
            // never the game value.
            EditEntry e = p == null || cell == null ? null : p.FindEdit(cell.Key);
            return e != null ? e.Value : null;
        }

        public static string Off(TableCell cell, Project p)
        {
            // Reads the disabled entry for the key, which is kept apart from active edits. Null
            // when there is none.
            EditEntry e = p == null || cell == null ? null : p.FindDisabled(cell.Key);
            return e != null ? e.Value : null;
        }
    }

    // ---- The edit plan ----------------------------------------------------------

    public sealed class PlanCell
    {
        public TableCell Cell;
        public TableRow Row;
        public TableColumn Column;
        public int FileRow;                    // the file's own row number
        public string FileCol;
        public double? Base;
        public double? File;
        public double? Current;
        public double? GameThen;
        public double? GameNow;
        public double New;
        public string NewLiteral;
        public bool WasOff;
        public bool HadMine;
        public bool Experimental;
        /// <summary>
        /// Defaults to "change" unless the plan sets another group.
        /// </summary>
        public string Group = "change";
        public bool Clamped;
        public bool Rounded;
        public bool Duplicate;
        /// <summary>
        /// Starts at 1, meaning the cell is not shared with other rows.
        /// </summary>
        public int SharedRows = 1;
        public int PasteRow;
        public string Choice;
        /// <summary>
        /// Null when the plan cell has no table cell. Otherwise the same key the project uses for
        /// edits.
        /// </summary>
        public string Key { get { return Cell == null ? null : Cell.Key; } }
    }

    public sealed class PlanInheritor
    {
        public Record Of;
        public List<string> Path;
        public string FieldId;
        public string Literal;
        // The path for the i-th descendant; null = Path itself.
        public List<string> PathOf(int i) { return i < Paths.Count && Paths[i] != null ? Paths[i] : Path; }
        public readonly List<List<string>> Paths = new List<List<string>>();
        public readonly List<Record> Descendants = new List<Record>();
    }

    public sealed class PlanSkip
    {
        public string Code;
        public string Arg;
        /// <summary>
        /// Number of items counted under this skip code and argument.
        /// </summary>
        public int Count;
    }

    public sealed class PlanError
    {
        /// <summary>
        /// Mirrors PlanCell's file position so an error can point back to the same row and column
        /// of the file.
        /// </summary>
        public int FileRow;
        public string FileCol;
        public string RecordName;
        public string ColumnLabel;
        public string Code;
        public string Arg;
        public string Arg2;
        public TableRow Row;
        public TableColumn Column;
        public int PasteRow;
    }
}
