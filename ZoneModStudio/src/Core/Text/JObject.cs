using System.Collections.Generic;

namespace ZoneModStudio.Core.Text {
    /// <summary>
    /// A JSON object that keeps its keys in insertion order. Values are string, bool, JNumber
    /// (as parsed), boxed long/int/double (as set by code), JObject, List&lt;object&gt; or null.
    /// </summary>
    public sealed class JObject {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        readonly List<string> order = new List<string>();

        /// <summary>A missing key reads as null; setting an existing key keeps its place.</summary>
        public object this[string key] {
            get { object v; return map.TryGetValue(key, out v) ? v : null; }
            set { if (!map.ContainsKey(key)) order.Add(key); map[key] = value; }
        }

        public int Count { get { return order.Count; } }
        /// <summary>A copy, so a caller may remove keys while walking it.</summary>
        public List<string> Keys { get { return new List<string>(order); } }
        public bool Has(string key) { return map.ContainsKey(key); }

        public bool Remove(string key) {
            if (!map.Remove(key)) return false;
            order.Remove(key);
            return true;
        }

        /// <summary>The string under the key, or a number's or true/false's JSON text; null when
        /// missing, null, an object or an array.</summary>
        public string Str(string key) {
            object v = this[key];
            if (v is string || v == null || v is JObject || v is List<object>) return v as string;
            return Json.Compact(v);
        }
        public JObject Obj(string key) { return this[key] as JObject; }
        public List<object> Arr(string key) { return this[key] as List<object>; }

        /// <summary>The child object under the key, made (replacing any non-object) when absent.</summary>
        public JObject Ensure(string key) {
            JObject o = Obj(key);
            if (o == null) { o = new JObject(); this[key] = o; }
            return o;
        }

        /// <summary>A whole number under the key, else def (missing, not a number, or fractional).</summary>
        public long Long(string key, long def = 0) {
            object v = this[key];
            long l;
            if (v is JNumber) return ((JNumber)v).TryLong(out l) ? l : def;
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            if (v is double && (double)v == System.Math.Floor((double)v) && System.Math.Abs((double)v) <= 9e18) return (long)(double)v;
            return def;
        }

        /// <summary>A JSON true/false under the key, else def.</summary>
        public bool Bool(string key, bool def = false) {
            object v = this[key];
            return v is bool ? (bool)v : def;
        }
    }
}
