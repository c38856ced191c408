/*
 * Holds a parsed search as plain lists and flags and turns it three ways: into a versioned JSON
 * object, back from one, and into localized chips for display. ToJson and FromJson mirror each
 * other around the Version constant, so a payload only comes back in when its "ast" number
 * matches. Chips renders kinds, filters, flags, layers and hints in that order, using FilterText
 * for each filter. IsQuery and NeedsMod are computed from the same fields, so callers can tell a
 * plain word search from one that needs the open mod.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    /// <summary>
    /// The shareable, versioned shape of a parsed search. Apply, an AI pane, a CLI, and the gallery
    /// all agree on it; what was searched is never decided by prose.
    /// </summary>
    public sealed class QueryAst
    {
        /// <summary>
        /// Written as "ast" by ToJson and checked by FromJson; a payload with no "ast" reads as 0
        /// and is rejected like any other mismatch.
        /// </summary>
        public const int Version = 1;

        public readonly List<string> Text = new List<string>();
        public readonly List<string> Kinds = new List<string>();
        public readonly List<QueryFilter> Filters = new List<QueryFilter>();
        public readonly List<string> Layers = new List<string>();
        public readonly List<string> NotLayers = new List<string>();
        public readonly List<QueryHint> Hints = new List<QueryHint>();

        /// <summary>Chip to source carried across "from Ctrl+F". Only ever listed.</summary>
        public readonly List<string> FlagSources = new List<string>();
        /// <summary>
        /// Maps a kind id to the source shown on its chip; Chips gives a kind with no entry a null
        /// Source.
        /// </summary>
        public readonly Dictionary<string, string> KindSources = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// All five flags travel under "flags" in the JSON; every one except Originals also makes
        /// NeedsMod true.
        /// </summary>
        public bool Changed;
        public bool NotChanged;
        public bool Disabled;
        public bool Experimental;
        public bool Originals;

        /// <summary>Where the text searches. <see cref="ScopeNames"/> is the everyday one.</summary>
        public const string ScopeNames = "names";
        public const string ScopeDescriptions = "descriptions";
        /// <summary>
        /// FromJson only ever sets descriptions; any other scope string in a payload leaves this at
        /// names.
        /// </summary>
        public string Scope = ScopeNames;
        public bool InDescriptions { get { return Scope == ScopeDescriptions; } }

        /// <summary>Why descriptions were brought in, named out loud by <c>in:descriptions</c>.</summary>
        public string ScopeSource;

        /// <summary>
        /// Free text alone does not count, so a search of bare words is not a query; ScopeSource
        /// plays no part either, only the scope itself.
        /// </summary>
        public bool IsQuery
        {
            get
            {
                return Filters.Count > 0 || Kinds.Count > 0 || Layers.Count > 0 || NotLayers.Count > 0
                    || Changed || NotChanged || Disabled || Experimental || Originals || Hints.Count > 0
                    || InDescriptions;
            }
        }

        /// <summary>
        /// Words are joined with single spaces; an empty Text gives an empty string.
        /// </summary>
        public string TextQuery { get { return string.Join(" ", Text.ToArray()); } }

        /// <summary>True exactly when applying the search waits on a pass over the open mod.</summary>
        public bool NeedsMod
        {
            get
            {
                if (Changed || NotChanged || Disabled || Experimental)
                    return true;
                // Only key filters named "rule" need the mod; field and raw filters are judged
                // without it.
                foreach (var f in Filters)
                    if (f.Key == "rule")
                        return true;
                return false;
            }
        }

        // ---- the wire shape ----

        public JObject ToJson()
        {
            var o = new JObject();
            o["ast"] = Version;
            o["text"] = new List<object>(Text.ToArray());
            o["kinds"] = new List<object>(Kinds.ToArray());
            var fs = new List<object>();
            foreach (var f in Filters)
            {
                var fo = new JObject();
                // Exactly one subject is written per filter, with field taking priority over raw
                // and raw over key. Raw is nested as {"path": ...}, matching what FromJson reads
                // back.
                if (f.Field != null) fo["field"] = f.Field;
                else if (f.Raw != null) { var r = new JObject(); r["path"] = f.Raw; fo["raw"] = r; }
                else fo["key"] = f.Key;
                fo["op"] = f.Op;
                fo["values"] = new List<object>(f.Values.ToArray());
                // Unit and neg are written even when null or false, so every filter object has the
                // same keys.
                fo["unit"] = f.Unit;
                fo["neg"] = f.Neg;
                fs.Add(fo);
            }
            o["filters"] = fs;
            var f2 = new JObject();
            f2["changed"] = Changed;
            f2["notChanged"] = NotChanged;
            f2["disabled"] = Disabled;
            f2["experimental"] = Experimental;
            f2["originals"] = Originals;
            f2["layers"] = new List<object>(Layers.ToArray());
            f2["notLayers"] = new List<object>(NotLayers.ToArray());
            o["flags"] = f2;
            // The scope key is left out for the everyday names scope, and FromJson treats its
            // absence as names. Hints, FlagSources, KindSources and ScopeSource are not written,
            // so a round trip yields a query without them.
            if (Scope != ScopeNames)
                o["scope"] = Scope;
            return o;
        }

        public static QueryAst FromJson(JObject o)
        {
            // A null object throws the same FormatException as a version mismatch.
            if (o == null || o.Long("ast", 0) != Version)
                throw new FormatException("unknown query AST version");

            var q = new QueryAst();
            foreach (var t in o.Arr("text") ?? new List<object>()) q.Text.Add((string)t);
            foreach (var k in o.Arr("kinds") ?? new List<object>()) q.Kinds.Add((string)k);
            // Each element is cast to JObject, so a filters array holding anything else throws.
            foreach (JObject f in o.Arr("filters") ?? new List<object>())
            {
                var qf = new QueryFilter
                {
                    Field = f.Str("field"),
                    Key = f.Str("key"),
                    Op = f.Str("op") ?? "eq",
                    Unit = f.Str("unit"),
                    Neg = f.Bool("neg", false),
                };
                if (f.Obj("raw") != null)
                    qf.Raw = f.Obj("raw").Str("path");
                // String values are kept as they are; anything else goes through ToString.
                foreach (var v in f.Arr("values") ?? new List<object>())
                    qf.Values.Add(v as string ?? v.ToString());
                q.Filters.Add(qf);
            }
            // With no "flags" object every flag stays false and both layer lists stay empty.
            var fl = o.Obj("flags");
            if (fl != null)
            {
                q.Changed = fl.Bool("changed", false);
                q.NotChanged = fl.Bool("notChanged", false);
                q.Disabled = fl.Bool("disabled", false);
                q.Experimental = fl.Bool("experimental", false);
                q.Originals = fl.Bool("originals", false);
                foreach (var l in fl.Arr("layers") ?? new List<object>()) q.Layers.Add((string)l);
                foreach (var l in fl.Arr("notLayers") ?? new List<object>()) q.NotLayers.Add((string)l);
            }
            if (o.Str("scope") == ScopeDescriptions) q.Scope = ScopeDescriptions;
            return q;
        }

        // ---- the sentence ----

        static string OpSymbol(string op)
        {
            // "eq", "range" and any unknown op all fall through to "=".
            switch (op)
            {
                case "ne": return "≠";
                case "gt": return ">";
                case "ge": return "≥";
                case "lt": return "<";
                case "le": return "≤";
                case "contains": return "~";
                default: return "=";
            }
        }

        public static string ValueText(string v, string lang)
        {
            double d;
            // Parsing with the invariant culture means "1.5" is a number whatever the UI culture,
            // and it is then formatted for lang. Only the exact strings "true" and "false" become
            // yes and no; anything else comes back unchanged.
            if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d))
                return Present.NumFmt.Number(d, lang, 6);
            if (v == "true") return Strings.Get(lang, "ui.yes");
            if (v == "false") return Strings.Get(lang, "ui.no");
            return v;
        }

        public static string FilterText(QueryFilter f, string lang)
        {
            string subject;
            // The subject follows the same priority as ToJson. A field the catalog does not know
            // falls back to its raw id.
            if (f.Field != null)
            {
                var fd = Edit.FieldCatalog.Get(f.Field);
                subject = fd == null ? f.Field : fd.Label(lang);
            }
            else if (f.Raw != null)
            {
                subject = f.Raw;
            }
            else
            {
                subject = Strings.Get(lang, "query.key." + f.Key);
            }

            // The unit is shown the way the field is read. Several upstream units per
            // field collapse to the one the UI uses, not a menu.
            var unitSuffix = "";
            // Only field filters get a unit suffix, taken from the catalog and not from the
            // filter's own Unit. Percent fields without a catalog unit get "%", with a no-break
            // space before it for "uk".
            if (f.Field != null)
            {
                var fd = Edit.FieldCatalog.Get(f.Field);
                var u = fd == null ? null : fd.Unit(lang);
                if (!string.IsNullOrEmpty(u))
                    unitSuffix = " " + u;
                else if (fd != null && fd.Kind == "percent")
                    unitSuffix = lang == "uk" ? "\u00A0%" : "%";
            }

            var parts = new List<string>();
            foreach (var v in f.Values)
            {
                string shown = v;
                // Kind and class values are looked up as localized names; every other value goes
                // through ValueText.
                if (f.Key == "kind")
                    shown = Strings.Get(lang, "ui.goal.show." + v);
                else if (f.Key == "class")
                    shown = Strings.Get(lang, "ui.class." + v);
                else
                    shown = ValueText(v, lang);
                parts.Add(shown);
            }

            string body;
            // Key filters ignore Op and unit: "subject: a or b". A two-value range becomes, for
            // example, ["1","5"] on a percent field in "en" giving "Label 1–5%". Any other op,
            // such as "ge" with ["10"], gives "Label ≥ 10" plus the unit.
            if (f.Key != null)
            {
                body = subject + ": " + string.Join(Strings.Get(lang, "query.or"), parts.ToArray());
            }
            else if (f.Op == "range" && parts.Count == 2)
            {
                body = subject + " " + parts[0] + "–" + parts[1] + unitSuffix;
            }
            else
            {
                body = subject + " " + OpSymbol(f.Op) + " "
                    + string.Join(Strings.Get(lang, "query.or"), parts.ToArray()) + unitSuffix;
            }

            return f.Neg ? Strings.Get(lang, "query.not") + " " + body : body;
        }

        /// <summary>
        /// Chips come in a fixed order: kinds, filters, on-flags, layers, not-layers, then hints. A
        /// descriptions-scope chip goes to the front.
        /// </summary>
        public List<QueryChip> Chips(string lang)
        {
            var chips = new List<QueryChip>();

            foreach (var k in Kinds)
            {
                string src; KindSources.TryGetValue(k, out src);
                chips.Add(new QueryChip
                {
                    Text = Strings.Get(lang, "query.key.kind") + ": " + Strings.Get(lang, "ui.goal.show." + k),
                    Source = src,
                });
            }
            foreach (var f in Filters)
                chips.Add(new QueryChip { Text = FilterText(f, lang), Source = f.Source });

            // Adds a chip with no source only when its flag is set, so false flags leave no trace.
            Action<bool, string> flag = (on, key) =>
            {
                if (on) chips.Add(new QueryChip { Text = Strings.Get(lang, key) });
            };
            flag(Changed, "query.flag.changed");
            flag(NotChanged, "query.notflag.changed");
            flag(Disabled, "query.flag.disabled");
            flag(Experimental, "query.flag.experimental");
            flag(Originals, "query.flag.originals");
            foreach (var l in Layers)
                chips.Add(new QueryChip { Text = Strings.Get(lang, "query.flag." + l) });
            foreach (var l in NotLayers)
                chips.Add(new QueryChip { Text = Strings.Get(lang, "query.notflag." + l) });

            foreach (var h in Hints)
                chips.Add(new QueryChip { Text = QueryParser.HintText(h, lang), Caution = true, Source = h.Source });

            // Searching the descriptions is named next to the name search it then also does.
            if (InDescriptions && ScopeSource != null)
                chips.Insert(0, new QueryChip
                {
                    Text = Strings.Get(lang, "query.scope.desc"),
                    Source = ScopeSource,
                });
            return chips;
        }
    }
}
