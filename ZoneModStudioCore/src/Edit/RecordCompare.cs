using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Edit
{
    public sealed class RecordCompare
    {
        public Record A, B;
        public RecordCard CardA, CardB;
        public string ClassA, ClassB;

        /// <summary>How many differences the catalog could not name.</summary>
        public int Unlabelled;

        public readonly List<CompareRow> Rows = new List<CompareRow>();
        public readonly List<DiffGroup> Groups = new List<DiffGroup>();
        public bool HasStock;

        public bool ClassesDiffer
        {
            get { return ClassA != null && ClassB != null && ClassA != ClassB; }
        }

        /// <summary>
        /// The edit key for a field: record + path, the same key the
        /// project's edits are stored under.
        /// </summary>
        public static string KeyOf(Record r, IList<string> path)
        {
            // The pipe and slash separators make the key ordinal-exact, so a key built here must
            // match the project's stored keys character for character, including path segment
            // case.
            return r.Pack + "|" + r.Bin + "|" + r.Key + "|" + string.Join("/", path);
        }

        public static Dictionary<string, EditEntry> EditMap(Project p)
        {
            Dictionary<string, EditEntry> map = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
            if (p != null)
            {
                // A later entry under the same key replaces an earlier one, so the map holds the
                // last edit listed for each field.
                foreach (EditEntry e in p.Edits) map[e.Key] = e;
            }
            return map;
        }

        /// <summary>
        /// Are two cfg values the same VALUE? Numbers are compared as numbers,
        /// so ".9" and "0.900000" are equal. Numbers that fail to parse count
        /// as different instead of throwing.
        /// </summary>
        public static bool SameValue(string a, string b)
        {
            if (a == b) return true;
            if (a == null || b == null) return false;

            string ka = ValueLexer.KindOf(a), kb = ValueLexer.KindOf(b);
            bool na = ka == "int" || ka == "float" || ka == "percent";
            bool nb = kb == "int" || kb == "float" || kb == "percent";
            if (na && nb)
            {
                // A percent and a plain number are never equal, even when their scalars match.
                if ((ka == "percent") != (kb == "percent")) return false;
                // A value whose lexer kind is numeric but which still fails to parse counts as
                // different rather than aborting the whole compare.
                try { return ValueLexer.Scalar(a) == ValueLexer.Scalar(b); }
                catch (FormatException) { return false; }
            }
            // Booleans compare as exact text, so casing differences count as different values.
            if (ka == "bool" && kb == "bool") return a == b;
            return String.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// The identity an element carries of its own, as the name=value joins
        /// of its anchor. Elements with the same identity are paired first;
        /// null when the element has no anchor.
        /// </summary>
        private static string Identity(CardField f)
        {
            if (f.Anchor == null || f.Anchor.Count == 0) return null;
            List<string> parts = new List<string>();
            foreach (string t in f.Anchor.Keys)
            {
                int i = t.LastIndexOf('/');
                // Only the last path segment of each anchor key is kept; for example an anchor
                // "slot/Name" with value "X" yields "Name=X". Identities join in the anchor's key
                // order, so the same keys in another order give a different identity.
                parts.Add((i >= 0 ? t.Substring(i + 1) : t) + "=" + f.Anchor.Str(t));
            }
            return string.Join(";", parts.ToArray());
        }

        private static string RoleOf(RecordCard card, Record r)
        {
            foreach (CardRecord cr in card.Records) if (ReferenceEquals(cr.Record, r)) return cr.Role;
            return "record";
        }

        public static RecordCompare Build(GameIndex gi, Project p, Record a, Record b)
        {
            RecordCompare c = new RecordCompare { A = a, B = b };
            c.CardA = RecordCard.Build(gi, a);
            c.CardB = RecordCard.Build(gi, b);

            // Prefer the loadout-aware class, falling back to the index's own.
            ClassStats cs = ClassStats.For(gi);
            // A null from the loadout-aware lookup falls back to the index; both may still be
            // null, which ClassesDiffer treats as not differing.
            c.ClassA = cs.ClassOf(a) ?? gi.ClassOf(a);
            c.ClassB = cs.ClassOf(b) ?? gi.ClassOf(b);

            Dictionary<string, EditEntry> edits = EditMap(p);
            List<string> order = new List<string>();
            Dictionary<string, List<CardField>[]> byId = new Dictionary<string, List<CardField>[]>(StringComparer.Ordinal);
            Action<CardField, int> add = delegate(CardField f, int side)
            {
                // Fields without a definition, shadowed fields and the excluded magazine field
                // never get a compare row.
                if (f.Def == null || f.Shadowed || f.Def.Id == "weapon.magazine.extra") return;
                // Stock fields only raise HasStock and are never compared row by row.
                if (f.Def.Id.StartsWith("stock.", StringComparison.Ordinal)) { c.HasStock = true; return; }
                List<CardField>[] slot;
                if (!byId.TryGetValue(f.Def.Id, out slot))
                {
                    slot = new List<CardField>[] { new List<CardField>(), new List<CardField>() };
                    byId[f.Def.Id] = slot;
                    // The order list keeps first-seen order, A's fields before B's, so rows come
                    // out in card order rather than dictionary order.
                    order.Add(f.Def.Id);
                }
                slot[side].Add(f);
            };
            foreach (CardField f in c.CardA.Fields) add(f, 0);
            foreach (CardField f in c.CardB.Fields) add(f, 1);

            foreach (string id in order)
            {
                List<CardField>[] side = byId[id];
                FieldDef def = FieldCatalog.Get(id);

                // This assumes every id on a card is in the primary catalog; Get returns null for
                // an unknown id and the next line would then throw.
                if (!def.IsElementField)
                {
                    // A plain field compares only its first occurrence on each side; any extra
                    // occurrences are ignored.
                    CardField fa = side[0].Count > 0 ? side[0][0] : null;
                    CardField fb = side[1].Count > 0 ? side[1][0] : null;
                    // "same" means both sides exist, not that the values are equal; equality is
                    // worked out in MakeRow.
                    c.Rows.Add(MakeRow(c, def, fa, fb, null, fa != null && fb != null ? "same" : fa != null ? "onlyA" : "onlyB", edits));
                    continue;
                }

                /* Element fields are lists. Pair them by identity first, then
                 * by position where either side has no identity, and put what
                 * is left over on its own line. */
                HashSet<int> used = new HashSet<int>();
                List<CardField> restA = new List<CardField>();
                foreach (CardField fa in side[0])
                {
                    string key = Identity(fa);
                    int hit = -1;
                    // Elements without identity skip the search and go straight to positional
                    // pairing.
                    for (int i = 0; i < side[1].Count && key != null; i++)
                    {
                        // The first unused B element with the same identity wins, so duplicate
                        // identities pair up in order.
                        if (!used.Contains(i) && Identity(side[1][i]) == key) { hit = i; break; }
                    }
                    if (hit >= 0)
                    {
                        used.Add(hit);
                        c.Rows.Add(MakeRow(c, def, fa, side[1][hit], key, "anchor", edits));
                    }
                    else restA.Add(fa);
                }
                foreach (CardField fa in restA)
                {
                    /* Same position and one side without identity: pair by index. */
                    int i0 = side[0].IndexOf(fa);
                    // Pairs by index only when at least one side has no identity; two elements
                    // with different identities at the same index stay unpaired as onlyA and
                    // onlyB.
                    if (i0 < side[1].Count && !used.Contains(i0) && (Identity(fa) == null || Identity(side[1][i0]) == null))
                    {
                        used.Add(i0);
                        c.Rows.Add(MakeRow(c, def, fa, side[1][i0], fa.Element, "position", edits));
                    }
                    else
                    {
                        c.Rows.Add(MakeRow(c, def, fa, null, fa.Element, "onlyA", edits));
                    }
                }
                for (int i = 0; i < side[1].Count; i++)
                {
                    // B elements left unpaired by both passes become onlyB rows.
                    if (!used.Contains(i)) c.Rows.Add(MakeRow(c, def, null, side[1][i], side[1][i].Element, "onlyB", edits));
                }
            }

            // Every other raw difference between the records, whether or not
            // the catalog names it.
            BuildDifferences(gi, c, edits);
            return c;
        }

        private static CompareRow MakeRow(RecordCompare c, FieldDef def, CardField fa, CardField fb,
                                          string element, string pairing, Dictionary<string, EditEntry> edits)
        {
            CompareRow r = new CompareRow { FieldId = def.Id, Def = def, A = fa, B = fb, ElementKey = element, Pairing = pairing };
            // The role is taken from A's card when A exists, otherwise from B's card.
            r.Role = fa != null ? RoleOf(c.CardA, fa.Record) : RoleOf(c.CardB, fb.Record);
            EditEntry e;
            if (fa != null)
            {
                r.AEdited = edits.TryGetValue(KeyOf(fa.Record, fa.Path), out e);
                // An edit overrides the vanilla value, so comparison uses what the project would
                // currently write.
                r.ACurrent = r.AEdited ? e.Value : fa.Vanilla;
            }
            if (fb != null)
            {
                r.BEdited = edits.TryGetValue(KeyOf(fb.Record, fb.Path), out e);
                r.BCurrent = r.BEdited ? e.Value : fb.Vanilla;
            }
            r.Equal = fa != null && fb != null && SameValue(r.ACurrent, r.BCurrent);
            // Shared means both sides are the very same field of the same record, so copying would
            // be a no-op write onto itself.
            r.Shared = fa != null && fb != null && ReferenceEquals(fa.Record, fb.Record) && KeyOf(fa.Record, fa.Path) == KeyOf(fb.Record, fb.Path);

            /* One reason code per row; the page turns it into wording. */
            if (fa == null) r.Problem = "onlyB";
            else if (fb == null) r.Problem = "onlyA";
            else if (r.Shared) r.Problem = "shared";
            else if (!fa.Editable) r.Problem = fa.Lock != null && fa.Lock.StartsWith("gate:", StringComparison.Ordinal) ? "blocked" : "readonly";
            else if (!r.Equal && EditService.LiteralProblem(fa.Kind, r.BCurrent) != null) r.Problem = "kind";
            return r;
        }

        private static void Flat(CfgNode n, string pre, Dictionary<string, string> into)
        {
            if (n == null || n.Kids == null) return;
            foreach (CfgNode k in n.Kids)
            {
                // Leaf paths are slash-joined names from the root, the same form KeyOf uses for
                // the path part.
                string path = pre.Length == 0 ? k.Name : pre + "/" + k.Name;
                // A duplicate leaf path keeps the last value seen.
                if (k.Kids == null) into[path] = k.Value;
                else Flat(k, path, into);
            }
        }

        private static void BuildDifferences(GameIndex gi, RecordCompare c, Dictionary<string, EditEntry> edits)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (CompareRow r in c.Rows)
            {
                // Paths already shown as compare rows are recorded per role so they are not
                // counted as unlabelled below.
                if (r.A != null) seen.Add(r.Role + "|" + r.A.PathText);
                if (r.B != null) seen.Add(r.Role + "|" + r.B.PathText);
            }
            /* Walk role by role, A's record against B's record of the same role.
             * Each B record is used once. */
            HashSet<Record> bUsed = new HashSet<Record>();
            foreach (CardRecord ca in c.CardA.Records)
            {
                // Stock and npc-prototype records are left out of raw differences.
                if (ca.Role == "stock" || ca.Role == "npc-prototype") continue;
                CardRecord cb = null;
                foreach (CardRecord x in c.CardB.Records)
                    if (x.Role == ca.Role && !bUsed.Contains(x.Record)) { cb = x; break; }
                if (cb == null) continue;
                bUsed.Add(cb.Record);
                // Comparing a record with itself would yield no differences.
                if (ReferenceEquals(ca.Record, cb.Record)) continue;

                Dictionary<string, string> fa = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, string> fb = new Dictionary<string, string>(StringComparer.Ordinal);
                Flat(gi.Tree(ca.Record), "", fa);
                Flat(gi.Tree(cb.Record), "", fb);

                DiffGroup g = new DiffGroup { Role = ca.Role, A = ca.Record, B = cb.Record };
                List<string> paths = new List<string>(fa.Keys);
                // Paths only in B are appended after A's paths, so lines follow A's order first.
                foreach (string q in fb.Keys) if (!fa.ContainsKey(q)) paths.Add(q);
                foreach (string path in paths)
                {
                    /* SID is an identifier, not a value to compare. */
                    if (path == "SID") continue;
                    string va, vb;
                    fa.TryGetValue(path, out va); fb.TryGetValue(path, out vb);
                    EditEntry x;
                    // An edit is looked up only where the path exists on that side; a path missing
                    // from a record keeps its null value even if an edit key exists.
                    bool ea = va != null && edits.TryGetValue(KeyOf(ca.Record, path.Split('/')), out x);
                    if (ea) va = edits[KeyOf(ca.Record, path.Split('/'))].Value;
                    bool eb = vb != null && edits.TryGetValue(KeyOf(cb.Record, path.Split('/')), out x);
                    if (eb) vb = edits[KeyOf(cb.Record, path.Split('/'))].Value;
                    // A null on one side against a value on the other is never the same, so
                    // one-sided paths always produce a line.
                    if (SameValue(va, vb)) continue;
                    DiffLine d = new DiffLine { Path = path, A = va, B = vb, AEdited = ea, BEdited = eb };
                    /* Label a line only with a field of the record's own group,
                     * not an element field, with exactly this path, and used by
                     * A's card kind. */
                    foreach (FieldDef cand in FieldCatalog.AllVariants())
                    {
                        if (d.Label != null) break;
                        if (cand.Group != ca.Record.Group || cand.IsElementField) continue;
                        if (String.Join("/", cand.Path.ToArray()) != path) continue;
                        if (!cand.Cards.Contains(c.CardA.Kind)) continue;
                        d.Label = cand.Id;
                    }
                    // A line counts as unlabelled only when no catalog field names it and it was
                    // not already covered by a compare row of the same role.
                    if (d.Label == null && !seen.Contains(ca.Role + "|" + path)) c.Unlabelled++;
                    g.Lines.Add(d);
                }
                if (g.Lines.Count > 0) c.Groups.Add(g);
            }
        }
    }

    /// <summary>One catalogued field of A against the same field of B.</summary>
    public sealed class CompareRow
    {
        public string FieldId;
        public FieldDef Def;
        public CardField A, B;
        /// <summary>The element both sides were paired by, when the field is an element field.</summary>
        public string ElementKey;
        public string Pairing;   // same | anchor | position | onlyA | onlyB
        public string Role;
        public bool AEdited, BEdited;
        public string ACurrent, BCurrent;
        public bool Equal, Shared;
        public string Problem;   // onlyA | onlyB | shared | blocked | readonly | kind
    }

    /// <summary>The raw differences between A's and B's record of one role.</summary>
    public sealed class DiffGroup
    {
        public string Role;
        public Record A, B;
        public readonly List<DiffLine> Lines = new List<DiffLine>();
    }

    public sealed class DiffLine
    {
        public string Path;
        public string A, B;
        public bool AEdited, BEdited;
        /// <summary>The catalogue field that names this path, if any.</summary>
        public string Label;
    }
}
