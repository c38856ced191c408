using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>An own record of the project, read and written through its raw entry:
    /// {id, kind, class, sid, donor {layer, group, root, binSha256}, text {uk|en {name, desc}},
    /// fields [{rec, path, kind, value, vanilla, fieldId}], forks {rec: {sid, donor, pack, off}},
    /// frozen, modelAsset, where}.</summary>
    public sealed class OwnRecord
    {
        public readonly JObject Raw;

        public OwnRecord(JObject raw)
        {
            Raw = raw;
        }

        /// <summary>A fresh clone of a donor item: no values of its own yet, the donor's bin hash kept
        /// so a later change of the donor shows. The sid may be null until the record is committed.</summary>
        public static OwnRecord NewClone(string id, string cls, Record donor, string binSha256, string sid)
        {
            var raw = new JObject();
            raw["id"] = id;
            raw["kind"] = "clone";
            raw["class"] = cls;
            if (sid != null) raw["sid"] = sid;
            var d = new JObject();
            d["layer"] = donor.Layer;
            d["group"] = donor.Group;
            d["root"] = donor.Key;
            if (binSha256 != null) d["binSha256"] = binSha256;
            raw["donor"] = d;
            raw["fields"] = new List<object>();
            raw["where"] = new List<object>();
            return new OwnRecord(raw);
        }

        public string Id { get { return Raw.Str("id"); } }
        public string Kind { get { return Raw.Str("kind"); } }
        public string Class { get { return Raw.Str("class"); } }
        public string Sid { get { return Raw.Str("sid"); } set { Raw["sid"] = value; } }

        public JObject Donor { get { return Raw.Obj("donor"); } }
        public string DonorLayer { get { return Donor == null ? null : Donor.Str("layer"); } }
        public string DonorGroup { get { return Donor == null ? null : Donor.Str("group"); } }
        public string DonorRoot { get { return Donor == null ? null : Donor.Str("root"); } }

        /// <summary>Set by the first build: the sids are out in the world and stay.</summary>
        public bool Frozen { get { return Raw.Bool("frozen", false); } set { if (value) Raw["frozen"] = true; else Raw.Remove("frozen"); } }

        public string ModelAssetId { get { return Raw.Str("modelAsset"); } }
        public void SetModelAsset(string assetId)
        {
            if (assetId == null) Raw.Remove("modelAsset"); else Raw["modelAsset"] = assetId;
        }

        public string Name(string lang) { return Text(lang, "name"); }
        public string Desc(string lang) { return Text(lang, "desc"); }
        string Text(string lang, string what)
        {
            var t = Raw.Obj("text");
            var l = t == null ? null : t.Obj(lang);
            return l == null ? null : l.Str(what);
        }
        public void SetText(string lang, string name, string desc)
        {
            var l = Raw.Ensure("text").Ensure(lang);
            l["name"] = name ?? "";
            l["desc"] = desc ?? "";
        }

        /// <summary>The name in this language, else in the other, else the code.</summary>
        public string Display(string lang)
        {
            string n = Name(lang);
            if (string.IsNullOrEmpty(n)) n = Name(lang == "uk" ? "en" : "uk");
            return string.IsNullOrEmpty(n) ? Sid ?? Id : n;
        }

        public List<OwnFieldValue> Fields
        {
            get
            {
                var list = new List<OwnFieldValue>();
                foreach (object o in Raw.Arr("fields") ?? new List<object>())
                    if (o is JObject) list.Add(new OwnFieldValue((JObject)o));
                return list;
            }
        }

        public OwnFieldValue Field(string rec, params string[] path) { return Find(rec, path); }
        OwnFieldValue Find(string rec, IList<string> path)
        {
            string key = rec + "|" + string.Join("/", path);
            foreach (var f in Fields) if (f.Key == key) return f;
            return null;
        }

        public bool HasFieldsFor(string rec)
        {
            foreach (var f in Fields) if (f.Rec == rec) return true;
            return false;
        }

        /// <summary>Stores the author's value of one field (replacing any earlier one), as the game spells it.</summary>
        public void SetField(string rec, IList<string> path, string kind, double stored, string vanilla, string fieldId)
        {
            var f = Find(rec, path);
            JObject raw = f == null ? new JObject() : f.Raw;
            raw["rec"] = rec;
            raw["path"] = new List<object>(path);
            raw["kind"] = kind;
            raw["value"] = kind == "percent" ? ValueLexer.RenderFloat(stored) : ValueLexer.Render(kind, stored);
            raw["vanilla"] = vanilla;
            if (fieldId != null) raw["fieldId"] = fieldId; else raw.Remove("fieldId");
            if (f == null)
            {
                var list = Raw.Arr("fields");
                if (list == null) { list = new List<object>(); Raw["fields"] = list; }
                list.Add(raw);
            }
        }

        public void RemoveField(string rec, IList<string> path)
        {
            var f = Find(rec, path);
            if (f != null) Raw.Arr("fields").Remove(f.Raw);
        }

        public JObject Forks { get { return Raw.Obj("forks"); } }
        public JObject Fork(string rec) { return Forks == null ? null : Forks.Obj(rec); }
    }
}
