using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    public sealed class FieldDef
    {
        public string Id;
        public List<string> Cards = new List<string>(); // which card types use it
        public string Via;
        public string Group;    // pack-group that owns the cfg
        public List<string> Path = new List<string>(); // cfg path inside the record
        public string Kind;
        public string LabelUk, LabelEn;
        public string HintUk, HintEn;
        public double? Min, Max;
        public string Converter;
        public string Status;
        public string UnitUk, UnitEn;
        public string CheckUk, CheckEn;

        public string Anchor;

        /// <summary>How the field's value is shown to a person.</summary>
        public string Display;

        /// <summary>The family of related fields this one belongs to, if any.</summary>
        public string Family;

        /// <summary>The gate's semantic, when the catalog gives one.</summary>
        public string Semantic;

        public string VisibleWhen;
        public string Fan;
        public double? SoftMin, SoftMax;

        public string CheckHowUk, CheckHowEn;

        /// <summary>What an absent value means, per language.</summary>
        public string ZeroUk, ZeroEn;

        /// <summary>True when the catalog marks the zero text as not applicable.</summary>
        public bool ZeroNone;
        /// <summary>The pages the field is shown on.</summary>
        public readonly List<string> Pages = new List<string>();

        /// <summary>Extra search words that are not part of the label.</summary>
        public readonly List<string> QueryUk = new List<string>();
        public readonly List<string> QueryEn = new List<string>();

        /// <summary>Per card kind, a count taken from the catalog's "stat" object.</summary>
        public readonly Dictionary<string, int> Stat = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Primary is null only on a FieldDef that was not built by the catalog.
        /// </summary>
        public FieldDef Primary; // itself for a primary, the primary for a variant

        /// <summary>What removing an edit of the field does in the game, per language, and what
        /// the catalog bases that on.</summary>
        public string OnRemoveUk, OnRemoveEn, OnRemoveBasis;
        public string OnRemove(string lang) { return lang == "uk" ? OnRemoveUk : OnRemoveEn; }
        public bool OnRemoveKnown { get { return OnRemoveUk != null || OnRemoveEn != null; } }

        public string Label(string lang) { return lang == "uk" ? LabelUk : LabelEn; }
        public string CheckHow(string lang) { return lang == "uk" ? CheckHowUk : CheckHowEn; }
        /// <summary>
        /// ZeroNone wins over any zero text, giving null in both languages.
        /// </summary>
        public string Zero(string lang) { return ZeroNone ? null : (lang == "uk" ? ZeroUk : ZeroEn); }

        /// <summary>The words a search is matched against: the label in the
        /// given language, then that language's extra search words.</summary>
        public List<string> QueryWords(string lang)
        {
            List<string> outWords = new List<string>();
            string own = this.Label(lang);
            if (!String.IsNullOrEmpty(own)) outWords.Add(own);
            // Search words already present, including the label, are not repeated.
            foreach (string w in lang == "uk" ? this.QueryUk : this.QueryEn)
                if (!outWords.Contains(w)) outWords.Add(w);
            return outWords;
        }

        /// <summary>A field whose path holds a "{...}" placeholder names an
        /// element of a list rather than a single value.</summary>
        public bool IsElementField
        {
            // One placeholder segment anywhere in the path makes the whole field an element field.
            get { return this.Path.Exists(delegate(string p) { return p.StartsWith("{", StringComparison.Ordinal); }); }
        }

        /// <summary>The unit of the field's value, per language.</summary>
        public string Unit(string lang) { return lang == "uk" ? UnitUk : UnitEn; }
        public string Check(string lang) { return lang == "uk" ? CheckUk : CheckEn; }

        public string LabelWithUnit(string lang)
        {
            string u = this.Unit(lang);
            return String.IsNullOrEmpty(u) ? this.Label(lang) : this.Label(lang) + ", " + u;
        }

        /// <summary>
        /// Unknown or null card kinds give 0, not an error.
        /// </summary>
        public int StatFor(string card) { int n; return card != null && this.Stat.TryGetValue(card, out n) ? n : 0; }

        public bool IsVariant { get { return this.Primary != null && !ReferenceEquals(this.Primary, this); } }

        public bool Matches(string group, IList<string> path)
        {
            // Group and path length must match exactly; a placeholder segment matches only a
            // segment GameIndex accepts as an index key.
            if (this.Group != group || this.Path.Count != path.Count) return false;
            for (int i = 0; i < this.Path.Count; i++)
                if (this.Path[i].StartsWith("{", StringComparison.Ordinal)
                    ? !GameIndex.IsIndexKey(path[i])
                    : this.Path[i] != path[i]) return false;
            return true;
        }

        public FieldDef Clone()
        {
            // MemberwiseClone shares Pages, QueryUk, QueryEn and Stat with the primary; only
            // Cards, Path and Variants get fresh lists here.
            FieldDef c = (FieldDef)this.MemberwiseClone();
            c.Cards = new List<string>(this.Cards);
            c.Path = new List<string>(this.Path);
            // A variant gets an empty Variants list, so variants never nest.
            c.Variants = new List<FieldDef>();
            return c;
        }
        public List<FieldDef> Variants = new List<FieldDef>();
    }

    public static class FieldCatalog
    {
        private static List<FieldDef> fields;
        public static JObject Raw()
        {
            return Json.ParseObject(Strings.ResourceText("fields.json"));
        }

        /// <summary>The catalog's own version, refreshed by building it.</summary>
        private static long version;
        /// <summary>
        /// Reading the version builds the catalog first, so it is never read before the file is
        /// parsed.
        /// </summary>
        public static long CatalogVersion { get { All(); return version; } }

        private static void Words(JObject q, string lang, List<string> into)
        {
            List<object> list = q == null ? null : q.Arr(lang);
            if (list == null) return;
            foreach (object o in list)
            {
                string w = o as string;
                if (w != null && w.Length > 0) into.Add(w);
            }
        }

        /// <summary>The primary fields of the catalog, built once from
        /// fields.json.</summary>
        public static List<FieldDef> All()
        {
            // The catalog is built on first use and cached; no lock guards that first build.
            if (FieldCatalog.fields != null) return FieldCatalog.fields;
            List<FieldDef> outFields = new List<FieldDef>();
            JObject doc = FieldCatalog.Raw();
            FieldCatalog.version = doc.Long("catalogVersion", 0);
            foreach (JObject o in doc.Arr("fields"))
            {
                FieldDef f = new FieldDef();
                f.Id = o.Str("id");
                foreach (object c in o.Arr("cards")) f.Cards.Add((string)c);
                f.Via = o.Str("via");
                f.Group = o.Str("group");
                foreach (object p in o.Arr("path")) f.Path.Add((string)p);
                f.Kind = o.Str("kind");
                f.LabelUk = o.Obj("label").Str("uk");
                f.LabelEn = o.Obj("label").Str("en");
                if (o.Obj("hint") != null) { f.HintUk = o.Obj("hint").Str("uk"); f.HintEn = o.Obj("hint").Str("en"); }
                if (o["min"] is JNumber mn) f.Min = mn.AsDouble();
                if (o["max"] is JNumber mx) f.Max = mx.AsDouble();
                f.Converter = o.Str("converter");
                f.Status = o.Str("status");
                if (o.Obj("unit") != null) { f.UnitUk = o.Obj("unit").Str("uk"); f.UnitEn = o.Obj("unit").Str("en"); }
                if (o.Obj("check") != null) { f.CheckUk = o.Obj("check").Str("uk"); f.CheckEn = o.Obj("check").Str("en"); }
                f.Family = o.Str("family");
                f.VisibleWhen = o.Str("visibleWhen");
                f.Anchor = o.Str("anchor");
                f.Display = o.Str("display");
                f.Fan = o.Str("fan");
                if (o.Obj("gate") != null) f.Semantic = o.Obj("gate").Str("semantic");
                if (o.Obj("checkHow") != null) { f.CheckHowUk = o.Obj("checkHow").Str("uk"); f.CheckHowEn = o.Obj("checkHow").Str("en"); }
                if (o.Obj("onRemove") != null) { f.OnRemoveUk = o.Obj("onRemove").Str("uk"); f.OnRemoveEn = o.Obj("onRemove").Str("en"); f.OnRemoveBasis = o.Obj("onRemove").Str("basis"); }
                // A literal false for "zero" marks the zero text not applicable; an object gives
                // per-language text instead.
                if (o["zero"] is bool zn && !zn) f.ZeroNone = true;
                else if (o.Obj("zero") != null) { f.ZeroUk = o.Obj("zero").Str("uk"); f.ZeroEn = o.Obj("zero").Str("en"); }
                if (o["softMin"] is JNumber sl) f.SoftMin = sl.AsDouble();
                if (o["softMax"] is JNumber sh) f.SoftMax = sh.AsDouble();
                foreach (object pg in o.Arr("pages") ?? new List<object>()) f.Pages.Add((string)pg);
                FieldCatalog.Words(o.Obj("query"), "uk", f.QueryUk);
                FieldCatalog.Words(o.Obj("query"), "en", f.QueryEn);
                JObject stat = o.Obj("stat");
                if (stat != null) foreach (string key in stat.Keys) f.Stat[key] = (int)stat.Long(key, 0);
                // A primary points at itself, which is what IsVariant and VariantsOf rely on.
                f.Primary = f;
                foreach (object v in o.Arr("variants") ?? new List<object>())
                    f.Variants.Add(Variant(f, (JObject)v));
                outFields.Add(f);
            }
            List<FieldDef> all = new List<FieldDef>();
            foreach (FieldDef f in outFields) { all.Add(f); all.AddRange(f.Variants); }
            // withVariants is set before fields, and AllVariants calls All first, so it is filled
            // whenever AllVariants returns.
            FieldCatalog.withVariants = all;
            FieldCatalog.fields = outFields;
            return FieldCatalog.fields;
        }

        private static FieldDef Variant(FieldDef primary, JObject v)
        {
            // A variant starts as a full copy of its primary and overrides only the keys the
            // variant object gives.
            FieldDef f = primary.Clone(); f.Primary = primary;
            if (v.Has("via")) f.Via = v.Str("via");
            if (v.Has("group")) f.Group = v.Str("group");
            // A variant path replaces the whole primary path, not single segments.
            if (v.Arr("path") != null) { f.Path = new List<string>(); foreach (object p in v.Arr("path")) f.Path.Add((string)p); }
            if (v.Has("family")) f.Family = v.Str("family");
            if (v.Has("status")) f.Status = v.Str("status");
            if (v["min"] is JNumber mn) f.Min = mn.AsDouble();
            if (v["max"] is JNumber mx) f.Max = mx.AsDouble();
            if (v.Obj("hint") != null) { f.HintUk = v.Obj("hint").Str("uk"); f.HintEn = v.Obj("hint").Str("en"); }
            if (v.Obj("check") != null) { f.CheckUk = v.Obj("check").Str("uk"); f.CheckEn = v.Obj("check").Str("en"); }
            if (v.Obj("checkHow") != null) { f.CheckHowUk = v.Obj("checkHow").Str("uk"); f.CheckHowEn = v.Obj("checkHow").Str("en"); }
            return f;
        }

        /// <summary>Every primary followed by its variants.</summary>
        private static List<FieldDef> withVariants;
        public static List<FieldDef> AllVariants() { All(); return FieldCatalog.withVariants; }

        public static FieldDef Get(string id)
        {
            // Lookup by id searches primaries only, so a variant's id is never found here.
            foreach (FieldDef f in FieldCatalog.All()) if (f.Id == id) return f;
            return null;
        }

        /// <summary>Returns the field in its variant form for the given group,
        /// or the primary when no variant belongs to that group.</summary>
        public static FieldDef Get(string id, string group)
        {
            FieldDef d = FieldCatalog.Get(id);
            // A null group or the primary's own group returns the primary directly.
            if (d == null || group == null || d.Group == group) return d;
            foreach (FieldDef v in d.Variants) if (v.Group == group) return v;
            return d;
        }

        /// <summary>The whole family for one field: its primary and every
        /// variant of that primary.</summary>
        public static List<FieldDef> VariantsOf(FieldDef def)
        {
            List<FieldDef> outValue = new List<FieldDef>();
            if (def == null) { return outValue; }
            FieldDef p = def.Primary ?? def;
            outValue.Add(p);
            outValue.AddRange(p.Variants);
            return outValue;
        }

        /// <summary>The field is found by its group and path, not by its id.</summary>
        public static FieldDef ByPath(string group, IList<string> path)
        {
            // Catalog order decides ties: the first primary or variant that matches wins.
            foreach (FieldDef f in FieldCatalog.AllVariants()) if (f.Matches(group, path)) return f;
            return null;
        }
    }
}
