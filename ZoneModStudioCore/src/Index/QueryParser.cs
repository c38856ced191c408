using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// Parses search-box text into a QueryAst. Tokens become flags, kind and qualifier filters,
    /// field comparisons or plain words, and rejected input is reported through Hints rather than
    /// thrown.
    /// </summary>
    public static class QueryParser
    {
        /// <summary>
        /// The localized format string is filled with the hint's Args using invariant culture, so
        /// numbers in Args keep '.' decimals.
        /// </summary>
        public static string HintText(QueryHint h, string lang) => string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.Get(lang, "query.hint." + h.Code), h.Args);

        // Unicode-NFC plus typographic quote folding. The tokeniser below only understands ASCII quotes, so a
        // pasted curly quote is folded to the plain one here.
        static string Fold(string s)
        {
            var o = new StringBuilder();
            var n = (s ?? "").Normalize(NormalizationForm.FormC);
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                switch (c)
                {
                    case '`': case 'ʼ': case '’': o.Append('\''); break;
                    case '«': case '»': case '“': case '”': o.Append('"'); break;
                    default: o.Append(c); break;
                }
            }
            return o.ToString();
        }

        // Whitespace inside quotes does not split ("forced repair" is one value). No escape syntax: a quote in a
        // quoted value just ends it.
        static List<string> Split(string s)
        {
            var r = new List<string>(); var b = new StringBuilder(); bool q = false;
            foreach (char c in s)
            {
                if (c == '"') { q = !q; b.Append(c); continue; }
                if (!q && (c == ' ' || c == '\t')) { if (b.Length > 0) { r.Add(b.ToString()); b.Clear(); } continue; }
                b.Append(c);
            }
            if (b.Length > 0) r.Add(b.ToString());
            return r;
        }

        static readonly string[] Ops = { ">=", "<=", "!=", "≥", "≤", "≠", "=", ":", ">", "<", "~" };

        // Leftmost operator wins; at a tie the longest does ('>=' is one comparison, not '>' then '='). A token
        // that starts with a quote is text, never a comparison.
        static int FindOp(string t, out string op)
        {
            op = null;
            int best = -1;
            if (t.StartsWith("\"", StringComparison.Ordinal)) return -1;
            foreach (string o in Ops)
            {
                int i = t.IndexOf(o, StringComparison.Ordinal);
                // The first match sets op, so op.Length is only read when best >= 0 and op is
                // already set.
                if (i >= 0 && (best < 0 || i < best || (i == best && o.Length > op.Length))) { best = i; op = o; }
            }
            return best;
        }

        // A bare operator token, or one that starts or ends with an operator: these arise when field, operator and
        // value were typed with spaces between them.
        static bool IsOpOnly(string t) { foreach (string o in Ops) if (t == o) return true; return false; }
        static bool StartsWithOp(string t) { foreach (string o in Ops) if (t.StartsWith(o, StringComparison.Ordinal)) return true; return false; }
        static bool EndsWithOp(string t) { foreach (string o in Ops) if (t.EndsWith(o, StringComparison.Ordinal) && t.Length > o.Length) return true; return false; }

        // Rejoin a comparison that spaces left apart: 'hp >= 600', 'hp >=600' and 'hp>= 600' all become 'hp>=600'.
        static List<string> Join(List<string> tokens)
        {
            var r = new List<string>();
            string op;
            for (int i = 0; i < tokens.Count; i++)
            {
                string t = tokens[i];
                // An operator token glued onto a previous token that has no operator yet completes
                // 'hp >=600' or 'hp >= 600'. A bare operator also takes the following token as its
                // value.
                if (r.Count > 0 && (IsOpOnly(t) || StartsWithOp(t)) && FindOp(r[r.Count - 1], out op) < 0) { r[r.Count - 1] += t; if (IsOpOnly(t) && i + 1 < tokens.Count) r[r.Count - 1] += tokens[++i]; continue; }
                // A token ending in an operator ('hp>=') takes the next token as its value, unless
                // that token carries its own operator.
                if (EndsWithOp(t) && i + 1 < tokens.Count && FindOp(tokens[i + 1], out op) < 0 && !IsOpOnly(t)) { r.Add(t + tokens[++i]); continue; }
                r.Add(t);
            }
            return r;
        }

        static string OpName(string op)
        {
            switch (op) { case ">=": case "≥": return "ge"; case "<=": case "≤": return "le";
                case "!=": case "≠": return "ne"; case ">": return "gt"; case "<": return "lt";
                case "~": return "contains"; case ":": return "colon"; default: return "eq"; }
        }

        // The comparison stores a double rendered 'R', so '60e-1' and '6' are the same value. A typographic minus
        // is read as an ASCII one.
        static bool Num(string s, string lang, out string canonical)
        {
            canonical = null;
            double d; string u; if (!NumberInput.TryParse(s.Replace('\u2212', '-'), "float", lang, out d, out u)) return false;
            canonical = d.ToString("R", CultureInfo.InvariantCulture);
            return true;
        }

        // Builds the query for one field value. Numbers and percentages are normalised to the comparison's own
        // canonical form; any other value is searched as written, quoted when it is empty or holds a space, tab,
        // '|' or quote.
        public static string ValueQuery(string path, string literal)
        {
            string a = literal ?? "";
            string k = ValueLexer.KindOf(a);
            // Numeric literals are re-rendered 'R' so they compare like Num's canonical form, e.g.
            // '6.0' becomes '6'.
            if (k == "int" || k == "float") a = ValueLexer.Scalar(a).ToString("R", CultureInfo.InvariantCulture);
            else if (k == "percent") a = ValueLexer.Scalar(a).ToString("R", CultureInfo.InvariantCulture) + "%";
            else if (a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '|', '"' }) >= 0) a = "\"" + a.Replace("\"", "") + "\"";
            return "field:" + path + "=" + a;
        }

        // Index just past the last digit: what follows is the unit.
        static int UnitSplit(string v)
        {
            int k = v.Length;
            while (k > 0 && !char.IsDigit(v[k - 1])) k--;
            return k;
        }

        public static QueryAst Parse(string text, string lang)
        {
            var q = new QueryAst();
            var tokens = Join(Split(Fold(text ?? "")));
            var words = new List<string>();
            bool pendingNot = false;

            for (int i = 0; i < tokens.Count; i++)
            {
                string orig = tokens[i], tok = orig;

                string op;
                // 'not' alone negates the token after it.
                if (QueryLexicon.IsNot(tok) && i + 1 < tokens.Count) { pendingNot = true; continue; }

                bool neg = pendingNot; pendingNot = false;
                // A leading '-' negates, but '-5' stays a number because a digit follows. A lone
                // '-' leaves an empty tok, which is dropped below.
                if (tok.Length > 1 && tok[0] == '-' && !char.IsDigit(tok[1])) { neg = true; tok = tok.Substring(1); }

                int at = FindOp(tok, out op);
                if (at < 0)
                {
                    string f = QueryLexicon.Flag(tok);
                    if (f != null) { ApplyFlag(q, f, neg); q.FlagSources.Add(orig); continue; }
                    if (neg && words.Count == 0 && tok.Length == 0) continue; // a bare leading '-' negates the next value; don't search for '-'
                    words.Add(orig); continue;
                }

                string raw = tok.Substring(0, at), right = tok.Substring(at + op.Length);
                string key = raw.Length == 0 ? null : QueryLexicon.Key(raw);

                if (key == "field" && op == ":")
                {
                    // ds <= 0 also rejects an operator at position 0: a free comparison needs a
                    // name before its operator, as in 'field:name>=5'.
                    int ds = FindOp(right, out string dop);
                    if (ds <= 0) { q.Hints.Add(new QueryHint { Code = "nonumber", Args = new[] { right.Length == 0 ? raw : right }, Source = orig }); continue; }
                    var f = new QueryFilter { Raw = right.Substring(0, ds), Neg = neg, Source = orig };
                    string rest = right.Substring(ds + dop.Length);
                    // Gating on Rhs means a comparison it rejected doesn't silently join the filters.
                    if (Rhs(q, f, OpName(dop), rest, null, lang, tokens, ref i, orig)) q.Filters.Add(f);
                    continue;
                }

                if (key == "desc" && (op == ":" || op == "="))
                {
                    // Only the last desc qualifier sets the scope. Its value, if any, is searched
                    // as an ordinary word.
                    q.Scope = "descriptions"; q.ScopeSource = (neg ? "-" : "") + raw + op;
                    if (right.Length > 0) words.Add(right);
                    continue;
                }
                // Qualifiers match exact values; ':' and '=' are both accepted, '|' separates alternatives and quoted
                // values are dequoted.
                if (key != null && (op == ":" || op == "="))
                {
                    var f = new QueryFilter { Key = key, Neg = neg, Source = orig };
                    foreach (string v in right.Split('|'))
                        if (v.Length > 0)
                        {
                            if (key == "kind") { if (QueryLexicon.Kind(v) is string k) f.Values.Add(k); }
                            else if (key == "class")
                            {
                                // A class alias expands to all of its classes without duplicates.
                                // An unknown class is kept lowercased as typed.
                                var classes = Aliases.ClassesFor(GameIndex.Normalize(v));
                                if (classes != null) { foreach (string c in classes) if (!f.Values.Contains(c)) f.Values.Add(c); }
                                else f.Values.Add(v.ToLowerInvariant());
                            }
                            else f.Values.Add(v.Trim('"'));
                        }
                    // A positive kind filter becomes q.Kinds rather than a filter. A negated one
                    // stays a filter so the exclusion is kept.
                    if (key == "kind" && !neg) { foreach (string kv in f.Values) if (!q.Kinds.Contains(kv)) { q.Kinds.Add(kv); q.KindSources[kv] = orig; } continue; }
                    q.Filters.Add(f); continue;
                }

                string field = null; int consumed = 0;
                // Words before the key may be part of the field's name. Longest prefix first so 'number of tiers'
                // wins over 'tiers'.
                if (raw.Length > 0) for (int n = Math.Min(4, words.Count); n >= 0 && field == null; n--)
                {
                    var sub = new List<string>(words.GetRange(words.Count - n, n)); sub.Add(raw);
                    if (QueryLexicon.Field(String.Join(" ", sub.ToArray())) is string id) { field = id; consumed = n; }
                }
                if (field == null)
                {
                    // A near-miss stays ordinary text exactly as a miss would; the hint is only for the person who
                    // wrote it.
                    string near = raw.Length == 0 ? null : QueryLexicon.Near(raw);
                    if (near != null) q.Hints.Add(new QueryHint { Code = "unknownfield", Args = new[] { raw, near }, Source = orig });
                    words.Add(orig); continue;
                }
                // Consumed words are removed from the plain text and prefixed to orig, so Source
                // covers the whole field name, e.g. 'number of tiers>=3'.
                for (int c = 0; c < consumed; c++) { orig = words[words.Count - 1] + " " + orig; words.RemoveAt(words.Count - 1); }

                var fl = new QueryFilter { Field = field, Neg = neg, Source = orig };
                if (Rhs(q, fl, OpName(op), right, field, lang, tokens, ref i, orig)) q.Filters.Add(fl);
            }

            foreach (string w in words) q.Text.Add(w);
            return q;
        }

        static void ApplyFlag(QueryAst q, string flag, bool neg)
        {
            switch (flag)
            {
                // Changed and NotChanged are separate, so 'changed -changed' sets both.
                case "changed": if (neg) q.NotChanged = true; else q.Changed = true; break;
                case "disabled": q.Disabled = !neg; break;
                case "experimental": q.Experimental = !neg; break;
                case "originals": q.Originals = !neg; break;
                case "edition": (neg ? q.NotLayers : q.Layers).Add(flag); break;
                // Edition, dlc1 and base all record the flag name itself as a layer. Negation
                // moves it to NotLayers.
                case "dlc1": case "base": (neg ? q.NotLayers : q.Layers).Add(flag); break;
            }
        }

        // `op` comes through OpName: '=' and ':' arrive as 'eq' and 'colon'. right is that operator's operand only.
        static bool Rhs(QueryAst q, QueryFilter f, string op, string right, string fieldId, string lang, List<string> tokens, ref int i, string src)
        {
            var fd = fieldId == null ? null : FieldCatalog.Get(fieldId);
            string errName = fd == null ? f.Raw : fd.Label(lang);
            if (right.Length == 0) { q.Hints.Add(new QueryHint { Code = "nonumber", Args = new[] { errName }, Source = src }); return false; }

            // 'contains' is a text search: a number after '~' is refused with a hint.
            if (op == "contains")
            {
                if (Num(right, lang, out _)) { q.Hints.Add(new QueryHint { Code = "tilde", Source = src }); return false; }
                f.Op = "contains"; f.Values.Add(right.Trim('"')); return true;
            }

            string unit = null;
            string v = right;
            int cut = UnitSplit(v);
            // A value that holds '|' or '..' is left whole here because its parts are split later.
            // cut must fall strictly inside v to leave both a number and a unit.
            if (cut > 0 && cut < v.Length && !v.Contains("|") && !v.Contains(".."))
            {
                string num = v.Substring(0, cut), u = v.Substring(cut);
                // In a field comparison (Raw null) any trailing non-digits are taken as a unit and
                // checked below. In a free comparison they count as a unit only if the number
                // parses and the suffix is '%' or a known unit; otherwise 'abc1x' stays text.
                if (f.Raw == null || (Num(num, lang, out _) && (u == "%" || QueryLexicon.IsAnyUnit(u))))
                { unit = u; v = num; }
            }
            // A unit typed as a separate token ('hp>600 m') is consumed and added to Source.
            if (unit == null && i + 1 < tokens.Count && QueryLexicon.IsAnyUnit(tokens[i + 1]))
            { unit = tokens[i + 1]; i++; f.Source += " " + unit; }

            // A unit that does not belong to the field is refused rather than ignored.
            if (unit != null && fd != null && unit != "%" && !QueryLexicon.IsUnitOf(fd.Id, unit)) { string had = fd.Unit(lang); q.Hints.Add(new QueryHint { Code = string.IsNullOrEmpty(had) ? "nounit" : "wrongunit", Args = new[] { errName, had ?? "" }, Source = f.Source }); return false; }
            // A '%' on a field that is not a percentage cannot refine by it.
            if (unit != null && unit == "%" && fd != null && fd.Kind != "percent") { q.Hints.Add(new QueryHint { Code = "nounit", Args = new[] { errName, "" }, Source = f.Source }); return false; }
            f.Unit = unit;

            // Range 'lo..hi' (or lo…hi): inclusive both ends, either order.
            string[] rng = null; int sep = v.IndexOf("..", StringComparison.Ordinal);
            // The ellipsis is a single character, so the upper bound starts at sep + 1, not sep +
            // 2.
            if (sep < 0) { sep = v.IndexOf("…", StringComparison.Ordinal); if (sep >= 0) rng = new[] { v.Substring(0, sep), v.Substring(sep + 1) }; }
            else rng = new[] { v.Substring(0, sep), v.Substring(sep + 2) };
            if (rng != null)
            {
                string a, b;
                // Each bound loses its own unit suffix before parsing, so '5m..10m' reads as 5 and
                // 10.
                if (!Num(Strip(rng[0]), lang, out a) || !Num(Strip(rng[1]), lang, out b))
                { q.Hints.Add(new QueryHint { Code = "nonumber", Args = new[] { errName }, Source = f.Source }); return false; }
                f.Op = "range"; double da = double.Parse(a, CultureInfo.InvariantCulture), db = double.Parse(b, CultureInfo.InvariantCulture);
                // Bounds are stored low first: '10..5' becomes 5, 10.
                f.Values.Add(da <= db ? a : b); f.Values.Add(da <= db ? b : a);
                return Space(q, f, tokens, ref i);
            }

            f.Op = op == "colon" ? "eq" : op; // "field:value" is an equality
            foreach (string x in (v.Length > 1 && v[0] == '"' && v[v.Length - 1] == '"' ? new[] { v } : v.Split('|')))
                if (x.Length > 0)
                {
                    string num, b = QueryLexicon.Bool(x);
                    // A number is tried first, so a value that is both numeric and a boolean word
                    // is stored as the number.
                    if (Num(x, lang, out num)) f.Values.Add(num);
                    else if (b != null) f.Values.Add(b);
                    // Text is accepted only in a free comparison (field:name=value).
                    else if (f.Raw != null) f.Values.Add(x.Trim('"'));
                    else { q.Hints.Add(new QueryHint { Code = "nonumber", Args = new[] { errName }, Source = f.Source }); return false; }
                }
            // Reached when v held only '|' separators, e.g. 'hp=|'.
            if (f.Values.Count == 0) { q.Hints.Add(new QueryHint { Code = "nonumber", Args = new[] { errName }, Source = f.Source }); return false; }
            return Space(q, f, tokens, ref i);
        }
        static string Strip(string s) { int k = UnitSplit(s); return k > 0 ? s.Substring(0, k) : s; }

        // A thousands group typed after a space ('hp>1 000') would be left behind as text; it is consumed and a
        // hint shows the number written without the space.
        static bool Space(QueryAst q, QueryFilter f, List<string> tokens, ref int i)
        {
            // Only a single plain value without a unit followed by exactly three digits counts.
            // 'hp>1 000' yields the hint '1000', and returning false drops the filter.
            if (f.Values.Count != 1 || f.Unit != null || i + 1 >= tokens.Count || tokens[i + 1].Length != 3 || !IsDigits(tokens[i + 1])) return true;
            // Takes the trailing digits of Source, which end the typed number.
            string n = f.Source; int k = n.Length; while (k > 0 && char.IsDigit(n[k - 1])) k--;
            q.Hints.Add(new QueryHint { Code = "space", Args = new[] { n.Substring(k) + tokens[i + 1] }, Source = f.Source + " " + tokens[i + 1] });
            i++; return false;
        }
        static bool IsDigits(string s) { foreach (char c in s) if (!char.IsDigit(c)) return false; return s.Length > 0; }
    }
}
