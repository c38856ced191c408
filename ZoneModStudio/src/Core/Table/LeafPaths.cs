/*
 * Links concrete config-tree paths to column keys for leaf columns, and finds which numeric leaves
 * exist across a set of table rows. KeyOf turns a path of node names into key segments, replacing
 * array element names with anchor segments (an anchor key and value taken from
 * RecordCard.AnchorKeys), so a key still matches when elements are reordered; Resolve walks a key
 * back down a tree. Collect works in two passes. Repeats first records which anchor segments occur
 * more than once under the same parent in any row. Walk then lists the leaves and forces
 * Occurrence 1 on anchors recorded as repeated, so the same element gets the same key in every
 * row. Label and Ordinal render keys for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Table {
    /// <summary>
    /// Rows counts the table rows in which the leaf appears at least once; ValueKind moves from
    /// "int" to "float" if any row holds a float there.
    /// </summary>
    public sealed class LeafInfo {
        public ColumnKey Key;
        public string Role;
        public string ValueKind;
        public int Rows;
        public FieldDef Catalog;
        public bool Nested { get { return Key.IsNested; } }
        public bool Positional { get { return LeafPaths.IsPositional(Key); } }
        public bool HasArray { get { return LeafPaths.HasArray(Key); } }
    }

    public static class LeafPaths {
        public const string Missing = "missing";
        public const string Ambiguous = "ambiguous";
        /// <summary>
        /// Limits recursion depth in Repeats and in Walk.
        /// </summary>
        public const int MaxDepth = 12;
        /// <summary>
        /// Limits the number of distinct leaves Collect keeps per role; only new keys count toward
        /// it.
        /// </summary>
        public const int MaxPerRole = 4000;

        /// <summary>
        /// IsPositional is true when any segment is an index; HasArray is true when any segment is
        /// an index or an anchor.
        /// </summary>
        public static bool IsPositional(ColumnKey k) { return k != null && k.Path.Exists(s => s.Type == "index"); }
        public static bool HasArray(ColumnKey k) { return k != null && k.Path.Exists(s => s.Type != "name"); }

        /// <summary>
        /// Returns the first key in RecordCard.AnchorKeys that the element has as a leaf, so the
        /// order of that list decides which key wins; leaf nodes (Kids null) give null.
        /// </summary>
        public static string AnchorKeyOf(CfgNode element, out string value) {
            value = null;
            if (element == null || element.Kids == null) return null;
            foreach (string c in RecordCard.AnchorKeys) {
                string v = element.Leaf(c);
                if (v != null) { value = v; return c; }
            }
            return null;
        }

        /// <summary>
        /// Returns the concrete child names, or null with why set to Missing or Ambiguous. The path
        /// must end on a leaf, so a key that stops on an inner node counts as Missing.
        /// </summary>
        public static List<string> Resolve(CfgNode root, IList<KeySegment> segs, out string why) {
            why = null;
            List<string> path = new List<string>(segs.Count);
            CfgNode cur = root;
            foreach (KeySegment s in segs) {
                if (cur == null || cur.Kids == null) { why = Missing; return null; }
                switch (s.Type) {
                    case "index": {
                        // Index 2 maps to the child named "[2]".
                        string k = "[" + s.Index.ToString(CultureInfo.InvariantCulture) + "]";
                        cur = cur.Child(k);
                        path.Add(k);
                        break;
                    }
                    case "anchor": {
                        CfgNode hit = null;
                        int seen = 0;
                        foreach (CfgNode el in cur.Kids) {
                            // An element counts only if its chosen anchor key is the segment's
                            // key; an element with the right value but a higher-priority anchor
                            // key is skipped, as Element would never have produced this segment
                            // for it.
                            if (el.Kids == null || !GameIndex.IsIndexKey(el.Name)) continue;
                            if (el.Leaf(s.AnchorKey) != s.AnchorValue) continue;
                            string v2;
                            if (AnchorKeyOf(el, out v2) != s.AnchorKey) continue;
                            seen++;
                            // With Occurrence 0, takes the first match and fails below if there is
                            // more than one; with Occurrence k, takes the k-th match. For example,
                            // three matches and Occurrence 2 pick the second.
                            if (s.Occurrence == 0 ? hit == null : seen == s.Occurrence) hit = el;
                        }
                        if (s.Occurrence == 0 && seen > 1) { why = Ambiguous; return null; }
                        if (hit == null) { why = Missing; return null; }
                        cur = hit;
                        path.Add(hit.Name);
                        break;
                    }
                    default: {
                        // A name segment shaped like an element name is refused, since elements
                        // must be reached through index or anchor segments.
                        if (GameIndex.IsIndexKey(s.Name)) { why = Missing; return null; }
                        cur = cur.Child(s.Name);
                        path.Add(s.Name);
                        break;
                    }
                }
                if (cur == null) { why = Missing; return null; }
            }
            if (cur == null || cur.Kids != null) { why = Missing; return null; }
            return path;
        }

        /// <summary>
        /// Returns null when any name is missing or the path runs through a leaf.
        /// </summary>
        public static List<KeySegment> KeyOf(CfgNode root, IList<string> path) {
            List<KeySegment> segs = new List<KeySegment>();
            CfgNode cur = root;
            foreach (string id in path) {
                if (cur == null || cur.Kids == null) return null;
                CfgNode next = cur.Child(id);
                if (next == null) return null;
                if (GameIndex.IsIndexKey(id)) segs.Add(Element(cur, next));
                else segs.Add(KeySegment.Of(id));
                cur = next;
            }
            return segs;
        }

        /// <summary>
        /// Gives an anchor segment when the element has an anchor value of 1 to 120 characters.
        /// Occurrence is the element's rank among siblings with the same anchor key and value, or 0
        /// when it is unique: for siblings A, B, A the second A gets 2. Otherwise it gives the
        /// index from the name, so "[7]" gives 7.
        /// </summary>
        static KeySegment Element(CfgNode parent, CfgNode el) {
            string v;
            string k = AnchorKeyOf(el, out v);
            if (k != null && v.Length > 0 && v.Length <= 120) {
                int total = 0, rank = 0;
                foreach (CfgNode s in parent.Kids) {
                    string v2;
                    if (s.Kids == null || !GameIndex.IsIndexKey(s.Name) || AnchorKeyOf(s, out v2) != k || v2 != v) continue;
                    total++;
                    if (ReferenceEquals(s, el)) rank = total;
                }
                return new KeySegment { Type = "anchor", AnchorKey = k, AnchorValue = v,
                    Occurrence = total > 1 ? rank : 0 };
            }
            int n;
            int.TryParse(el.Name.Substring(1, el.Name.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out n);
            return new KeySegment { Type = "index", Index = n };
        }

        /// <summary>
        /// "a::b::c" gives "c"; a value ending in "::" is returned whole.
        /// </summary>
        public static string ShortAnchor(string value) {
            if (String.IsNullOrEmpty(value)) return value;
            int i = value.LastIndexOf("::", StringComparison.Ordinal);
            return i >= 0 && i + 2 < value.Length ? value.Substring(i + 2) : value;
        }

        static readonly string[] OrdUk = { "перший", "другий", "третій", "четвертий", "п'ятий",
            "шостий", "сьомий", "восьмий", "дев'ятий", "десятий" };
        static readonly string[] OrdEn = { "first", "second", "third", "fourth", "fifth",
            "sixth", "seventh", "eighth", "ninth", "tenth" };

        /// <summary>
        /// Returns words for 1 to 10, and "#11" in English or "№11" in Ukrainian beyond that.
        /// </summary>
        public static string Ordinal(int k, string lang) {
            string[] w = lang == "uk" ? OrdUk : OrdEn;
            if (k >= 1 && k <= w.Length) return w[k - 1];
            return (lang == "uk" ? "№" : "#") + k.ToString(CultureInfo.InvariantCulture);
        }

        public static string Label(IList<KeySegment> segs) { return Label(segs, "uk"); }

        /// <summary>
        /// Joins segments with " · "; anchors show their short value plus an ordinal when
        /// Occurrence is set. For example, in English a name "fire", an anchor "x::mode" with
        /// Occurrence 2, and a name "rpm" give "fire · mode, second · rpm".
        /// </summary>
        public static string Label(IList<KeySegment> segs, string lang) {
            var parts = new List<string>();
            foreach (KeySegment s in segs) {
                switch (s.Type) {
                    case "index": parts.Add("[" + s.Index.ToString(CultureInfo.InvariantCulture) + "]"); break;
                    case "anchor": parts.Add(ShortAnchor(s.AnchorValue) +
                        (s.Occurrence > 0 ? ", " + Ordinal(s.Occurrence, lang) : "")); break;
                    default: parts.Add(s.Name); break;
                }
            }
            return String.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// A literal that lexes as int is reported as float when the census for this group and path
        /// records float, so a whole-number value in a float field does not make the column int.
        /// </summary>
        public static string KindOf(GameIndex gi, Record r, IList<string> path, string literal) {
            string k = ValueLexer.KindOf(literal);
            if (k == "int") {
                CensusEntry c = gi.CensusFor(r.Group, path);
                if (c != null && c.Kind == "float") return "float";
            }
            return k;
        }

        /// <summary>
        /// Both passes skip "magazine-extra" links and apply the onlyRole filter in the same way,
        /// so the repeated keys match what Walk builds. The result is sorted by role order and then
        /// by formatted key, ignoring case; a role missing from RoleOrder gets -1 and sorts first.
        /// </summary>
        public static List<LeafInfo> Collect(GameIndex gi, IList<TableRow> rows, string kind,
                string onlyRole, TreeCache trees, bool nestedOnly) {
            var found = new Dictionary<string, LeafInfo>(StringComparer.Ordinal);
            var perRole = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> repeated = new HashSet<string>(StringComparer.Ordinal);
            foreach (TableRow row in rows) {
                foreach (KeyValuePair<string, Record> lk in row.Linked) {
                    string role = CardLinks.RoleOf(lk.Key);
                    if (role == "magazine-extra" || (onlyRole != null && role != onlyRole)) continue;
                    CfgNode t = trees.Of(lk.Value);
                    if (t == null || t.Kids == null) continue;
                    Repeats(t, role, "", 0, repeated);
                }
            }
            foreach (TableRow row in rows) {
                // Created per row, so LeafInfo.Rows counts rows rather than occurrences inside one
                // row.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, Record> lk in row.Linked) {
                    string role = CardLinks.RoleOf(lk.Key);
                    if (role == "magazine-extra" || (onlyRole != null && role != onlyRole)) continue;
                    CfgNode t = trees.Of(lk.Value);
                    if (t == null || t.Kids == null) continue;
                    var segs = new List<string>();
                    var ksegs = new List<KeySegment>();
                    Walk(gi, lk.Value, kind, role, t, t, segs, ksegs, found, perRole, seen, nestedOnly, repeated);
                }
            }
            List<LeafInfo> list = new List<LeafInfo>(found.Values);
            list.Sort((a, b) => {
                int ra = Array.IndexOf(TableModel.RoleOrder, a.Role);
                int rb = Array.IndexOf(TableModel.RoleOrder, b.Role);
                if (ra != rb) return ra.CompareTo(rb);
                return String.Compare(a.Key.Format(), b.Key.Format(), StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        /// <summary>
        /// Builds the same segment text that Repeats builds, so lookups in the repeated set match.
        /// </summary>
        static string SegId(KeySegment s) {
            switch (s.Type) {
                case "anchor": return "{" + s.AnchorKey + "=" + s.AnchorValue + "}";
                case "index": return "[" + s.Index.ToString(CultureInfo.InvariantCulture) + "]";
                default: return s.Name;
            }
        }

        static string PrefixId(List<KeySegment> segs) {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (KeySegment s in segs) b.Append('/').Append(SegId(s));
            return b.ToString();
        }

        /// <summary>
        /// Adds entries of the form role|/seg/.../{key=value} for each anchor value that occurs
        /// more than once under one parent. Anchored elements in the prefix always use the
        /// {key=value} form without an occurrence, so the prefix is the same in every row.
        /// </summary>
        static void Repeats(CfgNode n, string role, string prefix, int depth, HashSet<string> into) {
            if (depth >= LeafPaths.MaxDepth || n.Kids == null) return;
            var anchored = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (CfgNode el in n.Kids) {
                if (el.Kids == null || !GameIndex.IsIndexKey(el.Name)) continue;
                string v;
                string a = AnchorKeyOf(el, out v);
                if (a == null || v.Length == 0 || v.Length > 120) continue;
                string segNow = "{" + a + "=" + v + "}";
                int c;
                anchored.TryGetValue(segNow, out c);
                anchored[segNow] = c + 1;
            }
            foreach (KeyValuePair<string, int> kv in anchored)
                if (kv.Value > 1) into.Add(role + "|" + prefix + "/" + kv.Key);
            foreach (CfgNode c in n.Kids) {
                if (c.Kids == null) continue;
                string segId = c.Name;
                if (GameIndex.IsIndexKey(c.Name)) {
                    string v;
                    string a = AnchorKeyOf(c, out v);
                    // Elements without a usable anchor use the "[n]" form, matching SegId for
                    // index segments.
                    if (a != null && v.Length > 0 && v.Length <= 120) segId = "{" + a + "=" + v + "}";
                    else { int o; int.TryParse(c.Name.Substring(1, c.Name.Length - 2),
                        NumberStyles.None, CultureInfo.InvariantCulture, out o);
                        segId = "[" + o.ToString(CultureInfo.InvariantCulture) + "]"; }
                }
                Repeats(c, role, prefix + "/" + segId, depth + 1, into);
            }
        }

        /// <summary>
        /// path holds node names and segs holds key segments; both are pushed and popped together
        /// around each recursive call.
        /// </summary>
        static void Walk(GameIndex gi, Record r, string kind, string role, CfgNode root, CfgNode n,
                         List<string> path, List<KeySegment> segs, Dictionary<string, LeafInfo> found,
                         Dictionary<string, int> perRole, HashSet<string> seen, bool nestedOnly,
                         HashSet<string> repeated) {
            if (path.Count >= LeafPaths.MaxDepth) return;
            foreach (CfgNode c in n.Kids) {
                bool idx = GameIndex.IsIndexKey(c.Name);
                if (c.Kids != null) {
                    path.Add(c.Name);
                    KeySegment seg = idx ? Element(n, c) : KeySegment.Of(c.Name);
                    // An anchor that is unique in this row but repeated in another row gets
                    // Occurrence 1, so its key equals the key of the first matching element in
                    // that other row.
                    if (seg.Type == "anchor" && seg.Occurrence == 0 && repeated != null
                            && repeated.Count > 0
                            && repeated.Contains(role + "|" + PrefixId(segs) + "/" + SegId(seg)))
                        seg.Occurrence = 1;
                    segs.Add(seg);
                    Walk(gi, r, kind, role, root, c, path, segs, found, perRole, seen, nestedOnly, repeated);
                    path.RemoveAt(path.Count - 1);
                    segs.RemoveAt(segs.Count - 1);
                    continue;
                }
                // Scalar array elements are skipped; when nestedOnly is set, top-level leaves are
                // skipped too.
                if (idx) continue;
                if (path.Count == 0 && GameIndex.IsIndexKey(c.Name)) continue;
                if (nestedOnly && path.Count == 0) continue;
                path.Add(c.Name);
                string vk;
                try {
                    vk = KindOf(gi, r, path, c.Value);
                    // The finally block still pops path on every continue.
                    if (!TableModel.IsNumberKind(vk)) continue;
                    FieldDef gate = FieldCatalog.ByPath(r.Group, path);
                    // Skips fields that the catalog lists with a primary whose cards include this
                    // row kind.
                    if (gate != null && !gate.IsElementField && gate.Primary != null
                            && gate.Primary.Cards.Contains(kind)) continue;
                    ColumnKey key = new ColumnKey { Kind = "l", Role = role };
                    key.Path.AddRange(segs);
                    key.Path.Add(KeySegment.Of(c.Name));
                    // Keys longer than 16 segments or 300 formatted characters are skipped.
                    if (key.Path.Count > 16) continue;
                    string fk = key.Format();
                    if (fk.Length > 300) continue;
                    LeafInfo li;
                    if (!found.TryGetValue(fk, out li)) {
                        int rn;
                        perRole.TryGetValue(role, out rn);
                        if (rn >= LeafPaths.MaxPerRole) continue;
                        perRole[role] = rn + 1;
                        li = new LeafInfo { Key = key, Role = role, ValueKind = vk, Catalog = gate };
                        found[fk] = li;
                    } else if (li.ValueKind == "int" && vk == "float") li.ValueKind = "float";
                    if (seen.Add(fk)) li.Rows++;
                } finally { path.RemoveAt(path.Count - 1); }
            }
        }
    }
}
