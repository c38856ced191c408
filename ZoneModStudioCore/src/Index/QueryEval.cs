using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    // One is-test evaluated over the index. Everything is computed from the game's own files and the pack's edits.
    public static class QueryEval
    {
        // The leaves a card field can land on: one per component, so an any-of triad reads across the set and an all-of one is
        // satisfied by a single element.
        sealed class Leaf { public Record Record; public List<string> Path; public string Vanilla; public int Index; public int Of; }

        // The target's leaves (a ListAllOf fans out to several per-component leaves), memoised per target/card: scanning the keys per
        // candidate turns a query over thousands of records quadratic. Access to the cache is locked.
        static readonly ConditionalWeakTable<GameIndex, Dictionary<string, List<Leaf>>> Columns = new ConditionalWeakTable<GameIndex, Dictionary<string, List<Leaf>>>();

        /// <summary>
        /// The cache key joins the field ID and record ID with "|", so the same card field on the
        /// same record resolves its targets only once per index. The lookup and the store are
        /// locked separately, so two threads may both build a list for one key; the later store
        /// replaces the earlier one.
        /// </summary>
        static List<Leaf> Column(GameIndex gi, FieldDef def, Record r)
        {
            // The table holds the index weakly, so a GameIndex that is no longer referenced takes
            // its cached columns with it. Drop clears them explicitly.
            var byIndex = Columns.GetValue(gi, _ => new Dictionary<string, List<Leaf>>(StringComparer.Ordinal));
            string key = def.Id + "|" + r.Id;
            lock (byIndex) { if (byIndex.TryGetValue(key, out var cached)) return cached; }

            var result = new List<Leaf>();
            foreach (var e in CardLinks.TargetsOf(gi, r, def))
            {
                var target = e.Key;
                // If a target's tree fails to load, that target contributes no leaves; it is
                // neither an error nor a match.
                CfgNode tree; try { tree = gi.Tree(target); } catch (Exception) { tree = null; }
                if (tree == null) continue;
                var leaves = RecordCard.Expand(tree, e.Value.Path);
                // Index counts leaves within one target only and restarts at zero for the next
                // target.
                int n = 0;
                foreach (var leaf in leaves)
                {
                    var node = tree.Find(leaf.Key);
                    if (node == null || node.Kids != null) continue;  // a struct or a missing element isn't a value to test
                    result.Add(new Leaf { Record = target, Path = leaf.Key, Vanilla = node.Value, Index = n++ });
                }
            }
            // Of is set only after every target has been walked, so it is the total leaf count
            // across all targets, not per target.
            foreach (var leaf in result) leaf.Of = result.Count;

            lock (byIndex) byIndex[key] = result;
            return result;
        }

        public static void Drop(GameIndex gi) => Columns.Remove(gi);

        // Parses the value into the unit the field is displayed in. Only the numeric kinds (int/float/percent/bool) have one — a text or
        // kind field has no number to compare, and an RPM duration is the one backwards conversion.
        static double? Display(FieldDef def, string literal)
        {
            if (literal == null) return null;
            string k = ValueLexer.KindOf(literal);
            if (k == "bool") return literal == "true" ? 1d : 0d;
            if (k != "int" && k != "float" && k != "percent") return null;
            double s = ValueLexer.Scalar(literal);
            // A non-positive RPM value has no display form, so it yields null and fails every
            // numeric test instead of dividing by zero.
            if (def != null && def.Converter == "rpm") return s > 0 ? NumberInput.ToDisplay("rpm", s) : (double?)null;
            return s;
        }

        // Applies the filter's operator to one value, textually or numerically.
        static bool Test(QueryFilter f, double? v, string text)
        {
            // "contains" uses only the first value and ignores case, so a null text never matches.
            if (f.Op == "contains") return text != null && f.Values.Count > 0 && text.IndexOf(f.Values[0], StringComparison.OrdinalIgnoreCase) >= 0;
            if (!f.Numeric)
            {
                bool eq = false; foreach (var want in f.Values) eq |= string.Equals(text, want, StringComparison.Ordinal);
                // "ne" on text needs a value to exist, so an element with no text is neither equal
                // nor unequal.
                return f.Op == "eq" ? eq : f.Op == "ne" && text != null && !eq;
            }
            if (!v.HasValue) return false;       // a text value can't meet a numeric test
            // The values are parsed with the invariant culture and throw on malformed input. A
            // numeric filter must therefore carry well-formed numbers.
            var nums = new List<double>(); foreach (var w in f.Values) nums.Add(double.Parse(w, CultureInfo.InvariantCulture));
            double x = v.Value;
            switch (f.Op)
            {
                // The bounds allow an absolute slack of 1e-9 against float noise. For example, "gt
                // 5" rejects 5.0000000001, while "ge 5" accepts 4.9999999995.
                case "gt": return x > nums[0] + 1E-9;
                case "ge": return x >= nums[0] - 1E-9;
                case "lt": return x < nums[0] - 1E-9;
                case "le": return x <= nums[0] + 1E-9;
                case "range": return x >= nums[0] - 1E-9 && x <= nums[1] + 1E-9;
                // "is" matches within rounding; "is not" is its negation.
                case "ne": foreach (var w in nums) if (Math.Abs(x - w) <= Math.Max(1e-9, Math.Abs(w) * 1e-9)) return false; return true;
                // Equality uses a relative tolerance with a floor of 1e-9. For w = 1,000,000 the
                // window is ±0.001; for w = 0 it is ±1e-9.
                default: foreach (var w in nums) if (Math.Abs(x - w) <= Math.Max(1e-9, Math.Abs(w) * 1e-9)) return true; return false;
            }
        }

        // The value a field shows right now: an accepted edit on this pack wins over the game's text, exactly as it does in the editor.
        static string Current(Dictionary<string,EditEntry> edits, Record r, List<string> path, string vanilla, bool originals)
        {
            if (originals || edits == null) return vanilla;
            EditEntry e;
            // The edit is looked up on the leaf's own target record and path, not on the searched
            // record, because the value may live in a linked card.
            return edits.TryGetValue(RecordCompare.KeyOf(r, path), out e) ? e.Value : vanilla;
        }

        static string Shown(FieldDef def, double? v, string literal, string lang)
        {
            if (!v.HasValue) return literal;
            // A 0/1 stat is a switch in the editor, so it reads as one here — never as "1", which also looks like a point count.
            if (def != null && def.Kind == "bool") return Strings.Get(lang, v.Value != 0 ? "ui.yes" : "ui.no");
            // Values below 0.1 in magnitude get 4 decimals so they don't round to zero. For
            // example, 0.0125 shows as 0.0125, while 12.5 shows as 12.50.
            string s = NumFmt.Number(v.Value, lang, Math.Abs(v.Value) < 0.1 && v.Value != 0 ? 4 : 2);
            // A percent literal keeps its sign. Ukrainian separates it with a non-breaking space.
            if (literal != null && literal.EndsWith("%", StringComparison.Ordinal)) s += (lang == "uk" ? "\u00A0" : "") + "%";
            string u = def == null ? null : def.Unit(lang);
            return string.IsNullOrEmpty(u) ? s : s + " " + u;
        }

        // One field test against one record. When a field spans several cards, the test passes if ANY eligible card's value meets it.
        // A negated test is "no card of this field qualifies", and `first` (the test the hit is credited to) describes the first card
        // instead, exactly as a positive match names the one that passed.
        static bool MatchField(GameIndex gi, QueryFilter f, Record r, Dictionary<string,EditEntry> edits, bool originals, string lang,
                               ref string matched, ref double? sortValue, bool first)
        {
            FieldDef def = FieldCatalog.Get(f.Field);
            // A field that doesn't apply to this record's kind is a non-match, even for a negated
            // test.
            if (def == null || !def.Cards.Contains(r.Kind)) return false;
            var column = Column(gi, def, r);
            bool any = false;
            foreach (var leaf in column)
            {
                string value = Current(edits, leaf.Record, leaf.Path, leaf.Vanilla, originals);
                double? v = Display(def, value);
                if (!Test(f, v, value)) continue;
                any = true;
                // A non-primary test only needs a yes or no, so it stops at the first passing
                // leaf. For a negated test, a single pass already decides the outcome.
                if (!first || f.Neg) break;
                string txt = def.Label(lang) + " " + Shown(def, v, value, lang);
                // The "n of m" suffix is shown only when the field spans several leaves. It uses
                // the 1-based Index against the total Of.
                if (leaf.Of > 1) txt += " " + string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "query.element"), leaf.Index + 1, leaf.Of);
                matched = txt; sortValue = v; break;
            }
            if (f.Neg)
            {
                // When a negated test passes, the first leaf describes the hit and provides the
                // sort value.
                if (!any && first) foreach (var leaf in column) { string value = Current(edits, leaf.Record, leaf.Path, leaf.Vanilla, originals);
                                                                   matched = def.Label(lang) + " " + Shown(def, Display(def, value), value, lang); sortValue = Display(def, value); break; }
                return !any && column.Count > 0;   // a target the card cannot resolve is an unknown, not evidence of absence
            }
            return any;
        }

        // The loaded tree flattened to its real element paths, indexed nodes included, so a raw path may be written unindexed
        // and match the indexed one actually stored ("master/weapon/bladeSpark" against "master/weapon/bladeSpark[1]").
        static void FlatLeaves(CfgNode n, List<string> path, List<KeyValuePair<List<string>, string>> into)
        {
            if (n == null || n.Kids == null) return;
            foreach (var k in n.Kids)
            {
                path.Add(k.Name);
                // The path list is shared and mutated as the walk goes, so each leaf stores a
                // copy. A null tree yields no leaves.
                if (k.Kids == null) into.Add(new KeyValuePair<List<string>, string>(new List<string>(path), k.Value));
                else FlatLeaves(k, path, into);
                path.RemoveAt(path.Count - 1);
            }
        }

        // A raw path is treated as a suffix: "master/weapon/bladeSpark" matches "master/weapon/bladeSpark[1]" and any record whose tree
        // ends that way. A [*] element wildcard is accepted in place of an index. Matching is per segment after tokenising both
        // sides, so a child name that itself contains an underscore is never rebuilt.
        public static bool SuffixMatch(List<string> path, string raw)
        {
            var want = new List<string>();
            // Dots are treated as slashes, and empty segments are dropped. An empty raw string
            // therefore leaves nothing to compare and matches every path.
            string[] rs = raw.Replace('.', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in rs)
            {
                int b = w.IndexOf('['); 
                // "bladeSpark[1]" is split into "bladeSpark" and "[1]" because the stored paths
                // keep an index as a segment of its own. A leading "[" (b == 0) is kept whole.
                if (b > 0 && w.EndsWith("]", StringComparison.Ordinal)) { want.Add(w.Substring(0, b)); want.Add(w.Substring(b)); }
                else want.Add(w);
            }
            int j = path.Count - 1;
            // The wanted segments are compared from the end backwards. For example,
            // "weapon/bladeSpark" against master/weapon/bladeSpark/[1] skips "[1]", then matches
            // "bladeSpark" and then "weapon".
            for (int i = want.Count - 1; i >= 0; i--)
            {
                string w = want[i];
                // An index the wanted segment doesn't name may be skipped.
                while (j >= 0 && GameIndex.IsIndexKey(path[j]) && !w.StartsWith("[", StringComparison.Ordinal)) j--;
                if (j < 0) return false;
                // "[*]" needs some index segment at that position but accepts any number.
                if (w == "[*]") { if (!GameIndex.IsIndexKey(path[j])) return false; }
                else if (!string.Equals(w, path[j], StringComparison.OrdinalIgnoreCase)) return false;
                j--;
            }
            return true;
        }

        // Matches a raw element against the trees the record's cards point at.
        // Returns true when the test passes; pathSeen is set when any candidate carries the element, so the caller can name a missing one.
        static bool MatchRaw(GameIndex gi, QueryFilter f, Record r, Dictionary<string,EditEntry> edits, bool originals, string lang,
                             ref string matched, ref double? sortValue, bool first, ref bool pathSeen)
        {
            bool any = false;
            var column = RawColumn(gi, f.Raw, r);
            foreach (var leaf in column)
            {
                string value = Current(edits, leaf.Record, leaf.Path, leaf.Vanilla, originals);
                double? v = Display(null, value);
                if (!Test(f, v, value)) continue;
                any = true;
                if (!first || f.Neg) break;
                matched = string.Join("/", leaf.Path.ToArray()) + " = " + (v.HasValue ? NumFmt.Number(v.Value, lang, 6) + (value.EndsWith("%", StringComparison.Ordinal) ? "%" : "") : value);
                sortValue = v; break;
            }
            bool seen = column.Count > 0;
            pathSeen |= seen;
            // A negated test keeps a record without the element; only one that has it and fails it is excluded.
            return f.Neg ? (seen && !any) : any;
        }

        // The target trees' matching leaves, memoised: suffix-matching every leaf of every candidate against every raw filter is quadratic
        // over a parts count.
        static List<Leaf> RawColumn(GameIndex gi, string raw, Record r)
        {
            var byIndex = Columns.GetValue(gi, _ => new Dictionary<string, List<Leaf>>(StringComparer.Ordinal));
            // The raw path is lowercased in the key because segment matching ignores case. "Foo"
            // and "foo" therefore share one cache entry.
            string key = "raw:" + raw.ToLowerInvariant() + "|" + r.Id;
            lock (byIndex) { if (byIndex.TryGetValue(key, out var cached)) return cached; }
            var result = new List<Leaf>();
            foreach (var t in CardLinks.All(gi, r))
            {
                CfgNode tree; try { tree = gi.Tree(t.Value); } catch (Exception) { tree = null; }
                var all = new List<KeyValuePair<List<string>, string>>();
                FlatLeaves(tree, new List<string>(), all);
                // These leaves keep Index and Of at zero, so raw hits never show an "n of m"
                // suffix.
                foreach (var leaf in all) if (SuffixMatch(leaf.Key, raw)) result.Add(new Leaf { Record = t.Value, Path = leaf.Key, Vanilla = leaf.Value });
            }
            lock (byIndex) byIndex[key] = result;
            return result;
        }

        // key: tests, scored against facts the index already holds.
        // class matches either the index's own classification or the per-card derivation of ClassStats.
        static bool MatchKey(GameIndex gi, QueryFilter f, Record r)
        {
            bool any = false;
            foreach (var v in f.Values)
            {
                switch (f.Key)
                {
                    // A record passes if either classification names the class.
                    case "class": any |= gi.ClassOf(r) == v || ClassStats.For(gi).ClassOf(r) == v; break;
                    case "sid":
                        // A SID with a `*` is a pattern; without one it matches anywhere in the key or SID, through Aliases.Wild.
                        string pat = v.Contains("*") ? v : ("*" + v + "*");
                        any |= Aliases.Wild(pat, r.Key) || Aliases.Wild(pat, r.Sid); break;
                    case "group": foreach (var t in CardLinks.All(gi, r)) any |= t.Value.Group.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0; break;
                    case "kind": any |= r.Kind == v; break;
                }
            }
            // A negated key test passes only when none of the listed values matched.
            return f.Neg ? !any : any;
        }

        // Evaluates the query: picks candidates, applies every test, counts per kind, sorts and trims the hits, and adds hints.
        public static QueryResult Run(GameIndex gi, QueryAst q, string kindGrid, bool technical, string lang,
                                      QueryContext ctx, int max, string sort)
        {
            var res = new QueryResult();
            // Every known kind starts at zero, so each tab shows a count even when it has no hits.
            foreach (var k in GameIndex.Kinds) res.Counts[k] = 0;
            res.Counts["all"] = 0;
            res.Hints.AddRange(q.Hints);

            // "Changed", "Experimental" and "Disabled" are properties of a pack; with no pack open they cannot be answered, and a query that
            // quietly matched nothing would look like a true "no results".
            Project project = ctx == null ? null : ctx.Project;
            var editMap = RecordCompare.EditMap(project);
            var changed = new HashSet<string>(StringComparer.Ordinal);
            var experimentalRefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in editMap.Values)
            {
                // An edit is keyed by layer, group and root. This is the same form compared
                // against a card's Ref below.
                changed.Add(e.Layer + ":" + e.Group + ":" + e.Root);
                if (ctx != null && ctx.Experimental != null && ctx.Experimental(e)) experimentalRefs.Add(e.Layer + ":" + e.Group + ":" + e.Root);
            }
            if (q.NeedsMod && project == null) res.NoMod = true;

            // Candidates: descriptions search, a plain text query, or everything.
            var descHits = new Dictionary<int, Descriptions.DescHit>();
            List<Record> candidates;
            if (q.InDescriptions)
            {
                candidates = new List<Record>();
                if (!Descriptions.Ensure(gi)) res.Hints.Add(new QueryHint { Code = "descunavailable" });
                else
                {
                    List<string> qwords = Descriptions.QueryWords(q.TextQuery, lang);
                    foreach (Record r in gi.Records)
                    {
                        if (!technical && r.Hidden) continue;
                        // Technical mode admits records of kinds outside GameIndex.Kinds;
                        // otherwise only the listed kinds are searched.
                        if (Array.IndexOf(GameIndex.Kinds, r.Kind) < 0 && !technical) continue;
                        if (Descriptions.Stem(r) == null) continue;
                        if (qwords.Count == 0)
                        {
                            // No text to match: the records that HAVE text are listed, in the user's language with the other as fallback.
                            var dt = Descriptions.For(gi, r, lang);
                            if (dt != null) { candidates.Add(r); descHits[r.Id] = new Descriptions.DescHit { Record = r, Desc = dt, At = 0, Len = 0 }; }
                            continue;
                        }
                        Descriptions.DescHit h = Descriptions.Match(gi, r, qwords, lang);
                        if (h == null)
                        {
                            // The user's language first, then the other, so a uk user whose text sits in en still gets the snippet and
                            // span. A fallback preview is a shown snippet, not a match for the text query.
                            var other = Descriptions.For(gi, r, lang == "uk" ? "en" : "uk");
                            int ot, ol;
                            // A fallback text on the other language is skipped, so a shown preview
                            // is never counted as a match.
                            if (other != null && !other.IsFallback && Descriptions.Matches(other.Text, qwords, other.Lang, out ot, out ol))
                                h = new Descriptions.DescHit { Record = r, Desc = other, At = ot, Len = ol };
                        }
                        if (h != null) { candidates.Add(r); descHits[r.Id] = h; }
                    }
                }
            }
            else if (q.Text.Count > 0)
            {
                candidates = new List<Record>();
                // int.MaxValue asks for every hit, and the search's own order is kept as relevance
                // until sorting.
                var searched = gi.Find(q.TextQuery, "all", null, technical, lang, int.MaxValue);
                foreach (var hit in searched.Hits) candidates.Add(hit.Record);
            }
            else
            {
                candidates = new List<Record>();
                foreach (Record r in gi.Records)
                {
                    if (!technical && r.Hidden) continue;
                    if (Array.IndexOf(GameIndex.Kinds, r.Kind) < 0 && !technical) continue;
                    candidates.Add(r);
                }
            }

            // A field or raw filter may drive a sort; the first one among them.
            QueryFilter sortKey = null;
            foreach (var f in q.Filters)
                if (f.Field != null || f.Raw != null) { sortKey = f; break; }
            bool rawSeen = false;

            var scored = new List<QueryHit>();
            int order = 0;
            foreach (Record r in candidates)
            {
                if (q.Kinds.Count > 0 && !q.Kinds.Contains(r.Kind)) continue;
                if (q.Layers.Count > 0 && !q.Layers.Exists(l => LayerIs(r, l))) continue;
                if (q.NotLayers.Exists(l => LayerIs(r, l))) continue;
                if (q.Changed || q.NotChanged || q.Experimental || q.Disabled)
                {
                    // With no pack every change test drops the record, and a Disabled test drops
                    // every candidate here.
                    if (project == null || q.Disabled) continue;
                    bool ch = false, ex = false;
                    // A record with no pack counterpart is "examined, no edit", never experimental — exactly as the editor's own badge stays off.
                    foreach (var t in CardLinks.All(gi, r)) { ch |= changed.Contains(t.Value.Ref); ex |= experimentalRefs.Contains(t.Value.Ref); }
                    if (q.Changed && !ch) continue;
                    if (q.NotChanged && ch) continue;
                    if (q.Experimental && !ex) continue;
                }

                bool ok = true;
                string matched = null; double? val = null;
                foreach (var f in q.Filters)
                {
                    bool primary = f == sortKey;
                    // The filters are ANDed. The first failing filter stops the evaluation.
                    if (f.Field != null) ok = MatchField(gi, f, r, editMap, q.Originals, lang, ref matched, ref val, primary);
                    else if (f.Raw != null) ok = MatchRaw(gi, f, r, editMap, q.Originals, lang, ref matched, ref val, primary, ref rawSeen);
                    else if (f.Key == "rule") ok = false;   // a rule test never matches a record here
                    else ok = MatchKey(gi, f, r);
                    if (!ok) break;
                }
                if (!ok) continue;

                // Counted per kind, filtered by the other tests but not by the grid's kind, so the tabs stay meaningful.
                string kind = r.Kind ?? "other";
                int n;
                res.Counts.TryGetValue(kind, out n);
                res.Counts[kind] = n + 1;
                res.Counts["all"]++;
                // The hit has already been counted, so the other tabs' totals stay correct while
                // only this tab's hits are kept.
                if (kindGrid != null && kindGrid != "all" && kind != kindGrid) continue;

                // Order records the walk position. List.Sort is not stable, so every comparison
                // below falls back to it.
                var hit = new QueryHit { Record = r, Matched = matched, SortValue = val, Order = order++ };
                Descriptions.DescHit dh;
                if (descHits.TryGetValue(r.Id, out dh)) { hit.Snippet = Descriptions.SnippetParts(dh.Desc.Text, dh.At, dh.Len, 60); hit.SnippetLang = dh.Desc.Lang; }
                scored.Add(hit);
            }

            // Sort: a numeric query sorts by its own value, with records lacking one last. "name" sorts alphabetically; otherwise a plain text
            // query keeps relevance (the walk order); a pure filter query alphabetical.
            bool numericSort = sortKey != null && sortKey.Numeric && q.Text.Count == 0 && sort != "name";
            // An explicit value sort overrides the text query's relevance ordering and also
            // applies to non-numeric keys, where every hit without a value ties at the end.
            if (sort == "value" && sortKey != null) numericSort = true;
            if (numericSort)
            {
                // A lower bound ("gt" or "ge") lists the largest values first, and an upper bound
                // lists the smallest first.
                bool desc = sortKey.Op == "gt" || sortKey.Op == "ge";
                scored.Sort((a, b) =>
                {
                    double x = a.SortValue ?? double.NaN, y = b.SortValue ?? double.NaN;
                    // A missing value maps to NaN and always sorts after any real value, whatever
                    // the direction.
                    int c = double.IsNaN(x) ? (double.IsNaN(y) ? 0 : 1) : (double.IsNaN(y) ? -1 : (desc ? y.CompareTo(x) : x.CompareTo(y)));
                    return c != 0 ? c : a.Order.CompareTo(b.Order);
                });
            }
            else if (sort == "name" || q.Text.Count == 0 || q.InDescriptions)
                scored.Sort((a, b) => { int c = string.Compare(a.Record.Display(lang), b.Record.Display(lang), StringComparison.CurrentCultureIgnoreCase); return c != 0 ? c : a.Order.CompareTo(b.Order); });

            // Total is taken before trimming, so it reports every match while Hits holds at most
            // max.
            res.Total = scored.Count;
            if (scored.Count > max) { res.More = true; scored.RemoveRange(max, scored.Count - max); }
            res.Hits.AddRange(scored);

            // A raw path that no candidate carries gets a hint naming similar element names.
            if (sortKey != null && sortKey.Raw != null && !rawSeen)
                res.Hints.Add(new QueryHint { Code = "rawnotfound", Args = new string[] { sortKey.Raw, Similar(gi, sortKey.Raw) }, Source = sortKey.Source });

            // A numeric bound nobody reaches reports the best value there is rather than showing an empty list.
            if (res.Total == 0 && CensusApplies(q, sortKey))
            {
                FieldDef def = FieldCatalog.Get(sortKey.Field);
                bool gt = sortKey.Op == "gt" || sortKey.Op == "ge";
                double? best = null;
                // Over the kind the results tabs are on, or the query's only kind — otherwise this scans every candidate's column.
                string only = kindGrid != null && kindGrid != "all" ? kindGrid : (q.Kinds.Count == 1 ? q.Kinds[0] : null);
                foreach (Record r in gi.Records)
                {
                    // The census reads vanilla values and skips hidden records whatever the
                    // technical setting, so the reported best value is the shipped one.
                    if (r.Hidden || !def.Cards.Contains(r.Kind)) continue;
                    if (only != null && r.Kind != only) continue;
                    foreach (var leaf in Column(gi, def, r))
                    {
                        double? v = Display(def, leaf.Vanilla);
                        if (v.HasValue && (!best.HasValue || (gt ? v.Value > best.Value : v.Value < best.Value))) best = v;
                    }
                }
                // Only one side is filled in: Max for a lower bound and Min for an upper one. The
                // other side stays null.
                if (gt) res.Max = best; else res.Min = best;
                res.MaxField = only;
            }
            return res;
        }

        // The one shape whose empty result is answered with the field's best vanilla value: a lone numeric bound on a field.
        public static bool CensusApplies(QueryAst q, QueryFilter first)
        {
            // Negation, extra filters, text, change tests, originals and layers all disqualify the
            // census, because its vanilla scan ignores them.
            if (first == null || first.Field == null || !first.Numeric || first.Neg || q.Filters.Count != 1 || q.Text.Count > 0) return false;
            if (q.Changed || q.NotChanged || q.Disabled || q.Experimental || q.Originals || q.Layers.Count > 0 || q.NotLayers.Count > 0) return false;
            return first.Op == "gt" || first.Op == "ge" || first.Op == "lt" || first.Op == "le";
        }

        static bool LayerIs(Record r, string l)
        {
            switch (l)
            {
                case "dlc1": return r.Layer == "dlc1";
                // An unknown layer name matches nothing, so it excludes every record as a positive
                // layer and no record as a negated one.
                case "edition": return Packs.IsEdition(r.Layer);
                case "base": return r.Layer == "base";
                default: return false;
            }
        }

        // Element names in the index's census that lie close to the raw path's last segment, so a raw parameter can be forgiven for its words.
        static string Similar(GameIndex gi, string raw)
        {
            // Unlike SuffixMatch, empty segments are kept here. A trailing "/" makes the compared
            // leaf empty.
            string[] rs = raw.Replace('.', '/').Split(new[] { '/' });
            string leaf = rs[rs.Length - 1].ToLowerInvariant();
            var found = new List<KeyValuePair<int, string>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rec in gi.Census)
            {
                Dictionary<string, CensusEntry> entries = rec.Value;
                foreach (var p in entries.Keys)
                {
                    string[] segs = p.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segs.Length == 0) continue;
                    string cand = segs[segs.Length - 1];
                    // The distance is capped at 3. Candidates are de-duplicated ignoring case, and
                    // the first spelling seen is the one kept.
                    int d = Fuzzy.Distance(leaf, cand.ToLowerInvariant(), 3);
                    if (d <= 3 && seen.Add(cand)) found.Add(new KeyValuePair<int, string>(d, cand));
                }
            }
            // Closest first, with ties ordered ordinally so the output is deterministic. At most
            // three names are returned, joined with ", ", and the result is an empty string when
            // none are close.
            found.Sort((a, b) => a.Key == b.Key ? string.CompareOrdinal(a.Value, b.Value) : a.Key.CompareTo(b.Key));
            var top = new List<string>();
            for (int i = 0; i < found.Count && top.Count < 3; i++) top.Add(found[i].Value);
            return string.Join(", ", top.ToArray());
        }
    }
}
