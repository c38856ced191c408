/*
 * Loads per-executable property schemas and uses them to decode unversioned property streams from
 * export bytes. SchemaSet finds a schema set from embedded JSON resources named by the first eight
 * characters of an executable's SHA-256 and caches it. It also flattens each class or struct,
 * together with its super chain, into one indexable list of nodes. PropertyStream reads a stream
 * header that lists which flattened indices are present and which are zero-masked, then decodes
 * each present value by its node type. Struct values recurse, either through fixed native layouts
 * or through a nested header and schema. Every primitive read is bounds-checked against the stream
 * end, and failures surface as SchemaParseException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Zen
{
    /// <summary>
    /// Holds one executable's class and struct schemas. Its static members resolve and cache one
    /// set per executable hash, shared across threads under Gate.
    /// </summary>
    public sealed class SchemaSet
    {
        public const string Exe206 = "61bc1e030740cebc30cf1dad0c86cf65e39e12ff0500225821d684181e08d56b";
        public const string Exe21 = "2bd3f115b959a8eee7e5c4b42b0142dd0025bd437e1014f92dfc60b9afee5479";

        /// <summary>
        /// KnownList reports these hashes in this order, so 2.1 is listed before 2.0.6.
        /// </summary>
        public static readonly string[] KnownExes = new string[] { Exe21, Exe206 };
        public const string ResourcePrefix = "ZoneModStudio.schemas.";

        /// <summary>
        /// Matches the hash case-insensitively against the two known constants and returns null for
        /// anything else.
        /// </summary>
        public static string GameVersionOf(string exeSha256)
        {
            if (string.Equals(exeSha256, Exe21, StringComparison.OrdinalIgnoreCase)) return "2.1";
            if (string.Equals(exeSha256, Exe206, StringComparison.OrdinalIgnoreCase)) return "2.0.6";
            return null;
        }
        public static string KnownList()
        {
            List<string> l = new List<string>();
            // Each entry is the version string followed by the hash's first eight characters in
            // parentheses.
            foreach (string e in KnownExes) l.Add(GameVersionOf(e) + " (" + e.Substring(0, 8) + ")");
            return string.Join(", ", l);
        }

        public string ExeSha256 { get; private set; }
        public string Engine { get; private set; }
        /// <summary>
        /// The first eight characters lowercased, the same form ForExe uses in resource names. A
        /// null hash, or one shorter than eight characters, is returned unchanged.
        /// </summary>
        public string Key { get { return ExeSha256 != null && ExeSha256.Length >= 8 ? ExeSha256.Substring(0, 8).ToLowerInvariant() : ExeSha256; } }

        private readonly Dictionary<string, ClassSchema> classes = new Dictionary<string, ClassSchema>(StringComparer.Ordinal);
        private readonly Dictionary<string, StructSchema> structs = new Dictionary<string, StructSchema>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of flattened struct lists keyed by struct path, filled lazily by StructFlat and
        /// not guarded by Gate.
        /// </summary>
        private readonly Dictionary<string, List<SchemaNode>> structFlat = new Dictionary<string, List<SchemaNode>>(StringComparer.Ordinal);

        /// <summary>
        /// Serialises every access to Loaded and TestSets.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Cache of resolved sets keyed by the full hash, so two spellings differing only in case
        /// share one entry.
        /// </summary>
        private static readonly Dictionary<string, SchemaSet> Loaded = new Dictionary<string, SchemaSet>(StringComparer.OrdinalIgnoreCase);
        // Test-only overrides, keyed by exe sha. Never exposed to ordinary callers.
        private static readonly Dictionary<string, SchemaSet> TestSets = new Dictionary<string, SchemaSet>(StringComparer.OrdinalIgnoreCase);

        // Returns null when the bundled schemas do not cover this executable.
        public static SchemaSet ForExe(string exeSha256)
        {
            if (string.IsNullOrEmpty(exeSha256)) return null;
            lock (Gate)
            {
                // Test registrations are checked before the cache, so a registered set shadows any
                // embedded one for the same hash.
                SchemaSet s; if (TestSets.TryGetValue(exeSha256, out s)) return s;
                if (Loaded.TryGetValue(exeSha256, out s)) return s;
                // Only the first eight characters of the hash pick the resource. A different
                // executable with the same prefix reaches the same JSON, which is why the full
                // hash is compared below.
                string resource = ResourcePrefix + exeSha256.Substring(0, Math.Min(8, exeSha256.Length)).ToLowerInvariant() + ".json";
                using (System.IO.Stream st = typeof(SchemaSet).Assembly.GetManifestResourceStream(resource))
                {
                    // A missing resource returns null without caching, so the next call looks
                    // again.
                    if (st == null) return null;
                    using (System.IO.StreamReader r = new System.IO.StreamReader(st, Encoding.UTF8))
                        s = FromJson(r.ReadToEnd());
                }
                // The set's own exe field must equal the requested hash. On a mismatch nothing is
                // cached and null is returned.
                if (!string.Equals(s.ExeSha256, exeSha256, StringComparison.OrdinalIgnoreCase)) return null;
                Loaded[exeSha256] = s;
                return s;
            }
        }

        // The names of the schema resources compiled into this build, without the prefix.
        public static IList<string> EmbeddedKeys()
        {
            // Names keep everything after the prefix, including any ".json" suffix, which is the
            // form EmbeddedText expects back.
            List<string> l = new List<string>();
            foreach (string n in typeof(SchemaSet).Assembly.GetManifestResourceNames())
                if (n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    l.Add(n.Substring(ResourcePrefix.Length));
            return l;
        }
        /// <summary>
        /// Appends the key to the prefix unchanged and returns the whole resource text, or null
        /// when no resource has that name.
        /// </summary>
        public static string EmbeddedText(string key)
        {
            using (System.IO.Stream st = typeof(SchemaSet).Assembly.GetManifestResourceStream(ResourcePrefix + key))
            {
                if (st == null) return null;
                using (System.IO.StreamReader r = new System.IO.StreamReader(st, Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        // Test hook: make a set resolvable without embedding it.
        internal static void RegisterForTests(SchemaSet s) { lock (Gate) TestSets[s.ExeSha256] = s; }
        internal static void UnregisterForTests(string exeSha256) { lock (Gate) TestSets.Remove(exeSha256); }

        /// <summary>
        /// Builds a set from schema JSON. A class or struct without a props array gets an empty
        /// property list, and any props item that is not a JObject is passed to SchemaNode.From as
        /// null. Flattened lists are not built here; Class and StructFlat compute them on first
        /// use.
        /// </summary>
        public static SchemaSet FromJson(string text)
        {
            JObject o = Json.ParseObject(text);
            SchemaSet s = new SchemaSet();
            s.ExeSha256 = o.Str("exe");
            s.Engine = o.Str("engine");
            JObject cls = o.Obj("classes");
            if (cls != null)
                foreach (string name in cls.Keys)
                {
                    JObject c = cls.Obj(name);
                    ClassSchema cs = new ClassSchema { Path = name, Super = c.Str("super") };
                    foreach (object po in c.Arr("props") ?? new List<object>())
                        cs.Props.Add(SchemaNode.From(po as JObject));
                    s.classes[name] = cs;
                }
            JObject sts = o.Obj("structs");
            if (sts != null)
                foreach (string name in sts.Keys)
                {
                    JObject c = sts.Obj(name);
                    // Flags defaults to 0 and NativeSerializer to false. ReadStruct refuses
                    // structs with NativeSerializer set or with flag bit 0x20.
                    StructSchema ss = new StructSchema { Path = name, Super = c.Str("super"), Flags = c.Long("flags", 0), NativeSerializer = c.Bool("ser", false) };
                    foreach (object po in c.Arr("props") ?? new List<object>())
                        ss.Props.Add(SchemaNode.From(po as JObject));
                    s.structs[name] = ss;
                }
            return s;
        }

        /// <summary>
        /// Returns null for an unknown class. On first call it builds Flat: its own props, then the
        /// super's, up the chain, each node repeated Dim times (at least once). This makes a flat
        /// index equal a stream header index. Example: props A (Dim 1) and B (Dim 3), with a super
        /// holding C, give A,B,B,B,C.
        /// </summary>
        public ClassSchema Class(string className)
        {
            ClassSchema c; if (!classes.TryGetValue(className, out c)) return null;
            // Flat is stored on the ClassSchema itself, outside Gate, so later calls reuse it.
            if (c.Flat == null)
            {
                List<SchemaNode> flat = new List<SchemaNode>();
                ClassSchema cur = c; int guard = 0;
                // The guard stops the walk after 64 levels, so a cyclic super chain ends instead
                // of looping.
                while (cur != null && guard++ < 64)
                {
                    foreach (SchemaNode n in cur.Props)
                        for (int i = 0; i < Math.Max(1, n.Dim); i++) flat.Add(n);
                    // A super name missing from this set ends the chain without error.
                    cur = cur.Super == null ? null : classes.ContainsKey(cur.Super) ? classes[cur.Super] : null;
                }
                c.Flat = flat;
            }
            return c;
        }
        public bool HasClass(string className) { return classes.ContainsKey(className); }

        public StructSchema Struct(string path)
        {
            // A null path or an unknown path both yield null.
            StructSchema s; return path != null && structs.TryGetValue(path, out s) ? s : null;
        }
        /// <summary>
        /// Flattens a struct the same way Class does and caches the list by the struct's path. The
        /// argument must not be null.
        /// </summary>
        public List<SchemaNode> StructFlat(StructSchema s)
        {
            List<SchemaNode> f; if (structFlat.TryGetValue(s.Path, out f)) return f;
            f = new List<SchemaNode>();
            StructSchema cur = s; int guard = 0;
            while (cur != null && guard++ < 64)
            {
                foreach (SchemaNode n in cur.Props)
                    for (int i = 0; i < Math.Max(1, n.Dim); i++) f.Add(n);
                // Struct(null) returns null, which ends the walk at the root struct.
                cur = Struct(cur.Super);
            }
            structFlat[s.Path] = f; return f;
        }

        /// <summary>
        /// A live view of the dictionary keys, not a copy.
        /// </summary>
        public IEnumerable<string> ClassNames { get { return classes.Keys; } }

    }

    // One decoded property. Containers hold children (array/set/optional/struct)
    // and values (the rest). Start/End are offsets into the decoded buffer.
    public sealed class PropValue
    {
        public string Name;
        public SchemaNode Node;
        public int Start, End;          // body span, header excluded
        public bool Zero;               // zero-masked in the header, nothing read
        public object Value;            // container, number, array, string, or null
        /// <summary>
        /// Non-null only when Value is a list of PropValue, which is what a schema-decoded struct
        /// produces.
        /// </summary>
        public List<PropValue> Fields { get { return Value as List<PropValue>; } }
        /// <summary>
        /// Non-null for the list values produced by Array, Set, Map and GameplayTagContainer.
        /// </summary>
        public List<object> Items { get { return Value as List<object>; } }
        /// <summary>
        /// Returns the first field with an exactly matching name, or null when this value has no
        /// field list.
        /// </summary>
        public PropValue Field(string name)
        {
            List<PropValue> fs = Fields; if (fs == null) return null;
            foreach (PropValue v in fs) if (v.Name == name) return v;
            return null;
        }
    }

    /// <summary>
    /// Raised for every decode failure. ReadUnversioned rewraps it with the property name, type and
    /// start offset, so a nested failure carries one prefix per enclosing level, outermost first.
    /// </summary>
    public sealed class SchemaParseException : Exception { public SchemaParseException(string what) : base(what) { } }

    // An unversioned property stream: decode guided by a class or struct schema.
    public sealed class PropertyStream
    {
        /// <summary>
        /// The whole buffer. Reads are confined to the range from the cursor up to end by Need.
        /// </summary>
        private readonly byte[] b;
        private int p;              // body cursor
        private readonly int end;   // one past the last byte this stream may read
        private readonly ZenPackage pkg;
        private readonly SchemaSet schema;
        /// <summary>
        /// Name, export and import counts taken once at construction and used to validate indices
        /// read from the stream.
        /// </summary>
        private readonly int names, exports, imports;

        // Offset of the stream within the export, and one past its last byte.
        public int StartOffset { get; private set; }
        public int EndOffset { get; private set; }

        // Top-level values in schema order, each carrying its own span.
        public List<PropValue> Values { get; private set; }

        private PropertyStream(byte[] data, int start, int stop, ZenPackage z, SchemaSet s)
        {
            b = data; p = start; end = stop; pkg = z; schema = s;
            names = z.Names.Count; exports = z.ExportCount; imports = z.Imports.Count;
        }

        // Decode the root class stream of an export at 0.
        public static PropertyStream Open(ZenPackage p, int exportIndex, ClassSchema cls, SchemaSet s)
        {
            // The whole export is the readable range. The header is expected at byte 0.
            byte[] data = p.ExportBytes(exportIndex);
            PropertyStream ps = new PropertyStream(data, 0, data.Length, p, s) { StartOffset = 0 };
            // Uses cls.Flat, which SchemaSet.Class fills in, so cls should come from that call.
            ps.Values = ps.ReadUnversioned(cls.Flat);
            // The end offset is wherever the last decoded value stopped. Bytes after that are not
            // examined.
            ps.EndOffset = ps.p;
            return ps;
        }

        // Decode a native-struct stream embedded in an export at a known offset.
        public static PropertyStream OpenAt(ZenPackage p, byte[] data, int start, int stop, List<SchemaNode> flat, SchemaSet s)
        {
            // Reads are limited to the range from start up to stop inside data. The caller
            // supplies the flattened nodes, such as from SchemaSet.StructFlat.
            PropertyStream ps = new PropertyStream(data, start, stop, p, s) { StartOffset = start };
            ps.Values = ps.ReadUnversioned(flat);
            ps.EndOffset = ps.p;
            return ps;
        }

        // The top-level value with this name.
        public PropValue Find(string name)
        {
            // Only properties named in the stream header appear in Values, so an absent property
            // gives null here.
            foreach (PropValue v in Values) if (v.Name == name) return v;
            return null;
        }

        // The decoder. Bounds first: nothing is read without checking it fits.
        private void Need(int n) { if (n < 0 || p + n > end) throw new SchemaParseException("read past end: need " + n + " at " + p + " of " + end); }
        private byte U8() { Need(1); return b[p++]; }
        private ushort U16() { Need(2); ushort v = BitConverter.ToUInt16(b, p); p += 2; return v; }
        private int I32() { Need(4); int v = BitConverter.ToInt32(b, p); p += 4; return v; }
        private uint U32() { Need(4); uint v = BitConverter.ToUInt32(b, p); p += 4; return v; }
        private long I64() { Need(8); long v = BitConverter.ToInt64(b, p); p += 8; return v; }
        private float F32() { Need(4); float v = BitConverter.ToSingle(b, p); p += 4; return v; }
        private double F64() { Need(8); double v = BitConverter.ToDouble(b, p); p += 8; return v; }

        // Lengths are signed and come from the input; each one bounds a loop that
        // allocates, so a corrupt value must not be able to cost unbounded time.
        private int Count(int limit) { int c = I32(); if (c < 0 || c > limit) throw new SchemaParseException("bad count " + c + " at " + (p - 4)); return c; }

        private string FName()
        {
            // A name reference is an index into the package's name table plus a number, and only
            // the index is range-checked.
            uint i = U32(), num = U32();
            if (i >= (uint)names) throw new SchemaParseException("bad name index " + i + "/" + names + " at " + (p - 8));
            return pkg.FName(i, num);
        }
        private int Index()
        {
            // A package index: 0 passes unchecked, a positive i refers to export i-1, and a
            // negative i to import -i-1. For example, 3 needs at least three exports and -1 needs
            // at least one import. The raw value is returned.
            int i = I32();
            if (i > 0 && i - 1 >= exports) throw new SchemaParseException("bad export index " + i + " at " + (p - 4));
            if (i < 0 && (-i) - 1 >= imports) throw new SchemaParseException("bad import index " + i + " at " + (p - 4));
            return i;
        }
        // Length-prefixed strings; a negative length counts UTF-16 code units,
        // and either way the content is NUL-terminated.
        private string FString()
        {
            int len = I32();
            if (len == 0) return "";
            string s;
            if (len < 0)
            {
                // Caps wide strings at 1<<20 code units before multiplying by two for the byte
                // count.
                if (-len > 1 << 20) throw new SchemaParseException("bad wide string length " + len);
                // Encoding.Unicode decodes the bytes as little-endian UTF-16.
                Need(-len * 2); s = Encoding.Unicode.GetString(b, p, -len * 2); p += -len * 2;
            }
            else
            {
                if (len > 1 << 20) throw new SchemaParseException("bad string length " + len);
                Need(len); StringBuilder sb = new StringBuilder(len);
                // Each byte becomes the char with the same code, 0 to 255, without multi-byte
                // decoding.
                for (int i = 0; i < len; i++) sb.Append((char)b[p + i]);
                s = sb.ToString(); p += len;
            }
            // The last decoded char must be NUL and is dropped. For example, length 3 with bytes
            // 'a','b',0 yields "ab". A zero length returned "" earlier with no terminator.
            if (!s.EndsWith("\0", StringComparison.Ordinal)) throw new SchemaParseException("string without terminator at " + p);
            return s.Substring(0, s.Length - 1);
        }
        // A decoded bool is materialized as a 32-bit value that is exactly 0 or 1.
        private uint UBool() { uint v = U32(); if (v > 1) throw new SchemaParseException("bad bool " + v + " at " + (p - 4)); return v; }

        // The header of an unversioned stream: runs of fields, then the zero mask.
        // Returns the schema indices that are encoded, paired with whether they
        // are zero-masked.

        private List<KeyValuePair<int, bool>> Header()
        {
            // Each 16-bit header word is one segment. The low 7 bits skip that many schema
            // indices, bit 7 marks the segment's values as covered by the zero mask, bit 8 ends
            // the header, and the top 7 bits count the values present. Example: 0x0503 skips 3,
            // lists indices 3 and 4 without masking, and ends the header.
            List<int[]> segs = new List<int[]>();
            for (; ; )
            {
                ushort w = U16();
                segs.Add(new int[] { w & 0x7f, w >> 9, (w & 0x80) != 0 ? 1 : 0 });
                if ((w & 0x100) != 0) break;
                // A header with more than 4096 words that never sets the end bit is rejected.
                if (segs.Count > 4096) throw new SchemaParseException("header too long");
            }
            // Only values in flagged segments consume mask bits, so the mask size is the sum of
            // their counts.
            int nonZero = 0;
            foreach (int[] sg in segs) if (sg[2] != 0) nonZero += sg[1];
            List<int> mask = new List<int>();
            if (nonZero > 0)
            {
                // Mask bits are read least significant first, from one byte for up to 8 bits, one
                // ushort for up to 16, or else whole 32-bit words trimmed to the count. Example:
                // 20 bits read one U32 and keep its low 20.
                if (nonZero <= 8) { byte m = U8(); for (int i = 0; i < nonZero; i++) mask.Add((m >> i) & 1); }
                else if (nonZero <= 16) { ushort m = U16(); for (int i = 0; i < nonZero; i++) mask.Add((m >> i) & 1); }
                else { List<int> all = new List<int>(); for (int i = 0; i < (nonZero + 31) / 32; i++) { uint w = U32(); for (int k = 0; k < 32; k++) all.Add((int)((w >> k) & 1)); } mask = all.GetRange(0, nonZero); }
            }
            List<KeyValuePair<int, bool>> entries = new List<KeyValuePair<int, bool>>();
            int fi = 0, mi = 0;
            foreach (int[] sg in segs)
            {
                // The skip applies before the segment's run, and each listed value then advances
                // the index by one. Example: segments (skip 2, count 2, masked) and (skip 1, count
                // 1, last) with mask bits 0 then 1 give indices 2 and 3 (zero) and 5.
                fi += sg[0];
                for (int i = 0; i < sg[1]; i++)
                {
                    bool zero = false;
                    if (sg[2] != 0) { zero = mask[mi] != 0; mi++; }
                    entries.Add(new KeyValuePair<int, bool>(fi, zero));
                    fi++;
                }
            }
            return entries;
        }

        // Decode one property stream against a flat schema. A zero-masked property
        // still yields an entry, without a value.
        private List<PropValue> ReadUnversioned(List<SchemaNode> flat)
        {
            // The header is consumed first, so each value body starts right after the mask.
            List<KeyValuePair<int, bool>> header = Header();
            List<PropValue> vals = new List<PropValue>();
            foreach (KeyValuePair<int, bool> e in header)
            {
                if (e.Key >= flat.Count) throw new SchemaParseException("property index " + e.Key + " beyond schema size " + flat.Count);
                SchemaNode n = flat[e.Key];
                // Start is taken before any bytes are read. A zero-masked entry reads nothing, so
                // its Start equals its End.
                PropValue v = new PropValue { Name = n.Name, Node = n, Start = p, Zero = e.Value };
                if (!e.Value) try { v.Value = ReadValue(n, true); } catch (SchemaParseException x) { throw new SchemaParseException(n.Name + "[" + n.Type + "] @" + v.Start + ": " + x.Message); }
                v.End = p;
                vals.Add(v);
            }
            return vals;
        }

        /// <summary>
        /// The top flag is true for a property read directly from a stream and for an enum's
        /// underlying value. It is false for container elements, optional contents and map keys and
        /// values, where Byte and Enum are read as name references.
        /// </summary>
        private object ReadValue(SchemaNode node, bool top)
        {
            string t = node.Type;
            switch (t)
            {
                case "Int8": return (long)(sbyte)U8();
                case "Int16": { Need(2); p += 2; return (long)BitConverter.ToInt16(b, p - 2); }
                case "Int": return (long)I32();
                case "Int64": return I64();
                case "UInt16": return (long)U16();
                case "UInt32": return (long)U32();
                // The eight bytes are kept as a signed long, the same read as Int64.
                case "UInt64": return I64();
                case "Float": return (double)F32();
                case "Double":
                case "LWCReal": return F64();
                case "Byte":
                    // Only a value typed by a byte enum is a name index; a plain
                    // byte is a byte.
                    if (!top && node.Enum != null) return FName();
                    return (long)U8();
                // Unlike UBool, this is a single byte, and it must be 0 or 1.
                case "Bool": { byte v = U8(); if (v > 1) throw new SchemaParseException("bad bool byte " + v); return (long)v; }
                case "Name": return FName();
                case "Str":
                case "Utf8Str":
                case "AnsiStr": return FString();
                case "Text": return ReadText();
                case "Class":
                case "Object":
                case "Interface":
                // Object references come back as the raw package index described at Index.
                case "WeakObject": return (long)Index();
                // The bytes are skipped and the property value is null.
                case "LazyObject": { Need(16); p += 16; return null; }   // FGuid
                case "SoftClass":
                case "SoftObject": return SoftPath();
                // Depending on ReadStruct, this may be a double or long array, a number, a string,
                // a list, a field list, or null.
                case "Struct": return ReadStruct(node);
                case "Enum":
                    if (!top) return FName();   // an enum field is its name index
                    if (node.Underlying == null) throw new SchemaParseException("enum without underlying");
                    // Passing top as true makes a byte-backed enum read as a plain byte rather
                    // than as a name reference.
                    return ReadValue(node.Underlying, true);   // the enum itself
                case "Array":
                    { int n = Count(1 << 22); List<object> a = new List<object>(Math.Min(n, 4096)); for (int i = 0; i < n; i++) a.Add(ReadValue(node.Inner, false)); return a; }
                case "Set":
                    { int n = Count(1 << 22); for (int i = 0; i < n; i++) ReadValue(node.Inner, false); int m = Count(1 << 22); List<object> a = new List<object>(); for (int i = 0; i < m; i++) a.Add(ReadValue(node.Inner, false)); return a; }
                case "Map":
                    { int n = Count(1 << 22); for (int i = 0; i < n; i++) ReadValue(node.Key, false); int m = Count(1 << 22); List<object> pairs = new List<object>(); for (int i = 0; i < m; i++) { object k = ReadValue(node.Key, false), v = ReadValue(node.Value, false); pairs.Add(new KeyValuePair<object, object>(k, v)); } return pairs; }
                // The object index is read and validated, but only the name is returned.
                case "Delegate": Index(); return FName();
                case "InlineMulticastDelegate":
                case "SparseMulticastDelegate":
                    { int n = Count(1 << 22); for (int i = 0; i < n; i++) { Index(); FName(); } return null; }
                case "FieldPath":
                    { int n = Count(1 << 22); for (int i = 0; i < n; i++) FName(); Index(); return null; }   // owner index last
                // A presence byte comes first, and any nonzero byte means a value follows.
                case "Optional": return U8() == 0 ? null : ReadValue(node.Inner, false);
                default: throw new SchemaParseException("unsupported property type " + node.Type);
            }
        }

        /// <summary>
        /// Two names and a string joined by '|'. An empty third part gives, for example,
        /// "Pkg|Asset|".
        /// </summary>
        private string SoftPath()
        {
            string pkgName = FName(), asset = FName(), sub = FString();
            return pkgName + "|" + asset + "|" + sub;
        }

        private object ReadText()
        {
            // The leading 32-bit value is skipped. The history byte picks the layout, and any
            // other value throws.
            U32(); byte hist = U8();
            // The 4-byte bool decides whether a string follows. Without one the text value is
            // null.
            if (hist == 255) return UBool() == 0 ? null : (object)FString();
            if (hist == 0) { string ns = FString(), key = FString(), src = FString(); return ns + "|" + key + "|" + src; }
            if (hist == 11) return FName() + "|" + FString();
            throw new SchemaParseException("text history " + hist + " not supported");
        }

        /// <summary>
        /// Reads n floats, as doubles when dbl is set or as widened singles otherwise.
        /// </summary>
        private double[] Fixed(int n, bool dbl) { double[] a = new double[n]; for (int i = 0; i < n; i++) a[i] = dbl ? F64() : F32(); return a; }
        /// <summary>
        /// Size 1 reads bytes and size 4 reads ints, and any other size reads 64-bit values.
        /// </summary>
        private long[] FixedInt(int n, int size) { long[] a = new long[n]; for (int i = 0; i < n; i++) a[i] = size == 1 ? U8() : (size == 4 ? (long)I32() : I64()); return a; }

        /// <summary>
        /// A struct skips the schema only when its package is here and its short name is in
        /// NativeNames.
        /// </summary>
        private static readonly HashSet<string> NativePackages = new HashSet<string>(StringComparer.Ordinal) { "/Script/CoreUObject", "/Script/GameplayTags", "/Script/Engine", "/Script/AIModule", "/Script/SlateCore", "/Script/Niagara" };
        // Native struct payloads that are decoded directly rather than by schema.
        private static readonly HashSet<string> NativeNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Vector","Vector3d","Vector3f","Vector2D","Vector2f","Vector4","Vector4d","Vector4f","Rotator","Rotator3d","Rotator3f",
            "Quat","Quat4d","Quat4f","LinearColor","Color","Guid","IntPoint","IntVector","IntVector2","IntVector4","Box","Box2D","Box2f",
            "Plane","Plane4d","Plane4f","Matrix","Matrix44d","Matrix44f","DateTime","Timespan","FrameNumber","SoftObjectPath","SoftClassPath",
            "GameplayTagContainer","PerPlatformFloat","PerPlatformInt","PerPlatformBool","NavAgentSelector","RichCurveKey","PerQualityLevelInt","PerQualityLevelFloat",
            "DeprecateSlateVector2D","SkeletalMeshSamplingLODBuiltData"
        };
        /// <summary>
        /// Fixed binary layouts for the structs in NativeNames. Vectors, quats, planes and matrices
        /// become double arrays, integer structs become long arrays, and a few return a single
        /// scalar.
        /// </summary>
        private object Native(string name)
        {
            switch (name)
            {
                case "Vector": case "Vector3d": case "Rotator": case "Rotator3d": return Fixed(3, true);
                case "Vector3f": case "Rotator3f": return Fixed(3, false);
                case "Vector2D": return Fixed(2, true);
                case "Vector2f": case "DeprecateSlateVector2D": return Fixed(2, false);
                case "Quat4d": case "Vector4d": case "Vector4": case "Plane4d": case "Quat": case "Plane": return Fixed(4, true);
                case "Quat4f": case "Vector4f": case "Plane4f": case "LinearColor": return Fixed(4, false);
                case "Color": return FixedInt(4, 1);
                case "Guid": return FixedInt(4, 4);
                case "IntPoint": case "IntVector2": return FixedInt(2, 4);
                case "IntVector": return FixedInt(3, 4);
                case "IntVector4": return FixedInt(4, 4);
                // Six doubles, then one trailing byte that is read and discarded. The Box2D and
                // Box2f cases follow the same pattern.
                case "Box": { double[] m = Fixed(6, true); U8(); return m; }
                case "Box2D": { double[] m = Fixed(4, true); U8(); return m; }
                case "Box2f": { double[] m = Fixed(4, false); U8(); return m; }
                case "Matrix": case "Matrix44d": return Fixed(16, true);
                case "Matrix44f": return Fixed(16, false);
                case "DateTime": case "Timespan": return I64();
                case "FrameNumber": return (long)I32();
                case "SoftObjectPath": case "SoftClassPath": return SoftPath();
                // Returns the tag names as a list, with the count capped at 100000.
                case "GameplayTagContainer": { int n = Count(100000); List<object> tags = new List<object>(); for (int i = 0; i < n; i++) tags.Add(FName()); return tags; }
                // The leading 4-byte bool is discarded, and only the default value that follows is
                // returned. The next two cases work the same way.
                case "PerPlatformFloat": UBool(); return (double)F32();
                case "PerPlatformInt": UBool(); return (long)I32();
                case "PerPlatformBool": UBool(); return (long)U8();
                case "NavAgentSelector": return (long)U32();
                // The 27 bytes are skipped and the value is null.
                case "RichCurveKey": { Need(27); p += 27; return null; }
                // After the flag and the default, up to 64 pairs are read and dropped, and only
                // the default is returned.
                case "PerQualityLevelInt": { UBool(); long d = I32(); int n = Count(64); for (int i = 0; i < n; i++) { I32(); I32(); } return d; }
                case "PerQualityLevelFloat": { UBool(); double d = F32(); int n = Count(64); for (int i = 0; i < n; i++) { I32(); F32(); } return d; }
                // Two counted runs of 4-byte items are skipped, then a single float is returned.
                // The 1<<24 limit keeps 4*n within int range.
                case "SkeletalMeshSamplingLODBuiltData": { int n = Count(1 << 24); Need(4 * n); p += 4 * n; int n2 = Count(1 << 24); Need(4 * n2); p += 4 * n2; return (double)F32(); }
                default: return null;
            }
        }

        private object ReadStruct(SchemaNode node)
        {
            // Splits the path at its last '.'. For example, "/Script/CoreUObject.Vector" gives
            // package "/Script/CoreUObject" and name "Vector", which is read natively. A null path
            // becomes "" and fails as an unknown struct.
            string sp = node.Struct ?? "";
            int dot = sp.LastIndexOf('.');
            string pkgOf = dot < 0 ? "" : sp.Substring(0, dot), nameOf = dot < 0 ? sp : sp.Substring(dot + 1);
            if (NativePackages.Contains(pkgOf) && NativeNames.Contains(nameOf)) return Native(nameOf);
            StructSchema s = schema.Struct(sp);
            if (s == null) throw new SchemaParseException("unknown struct " + sp);
            if (s.NativeSerializer) throw new SchemaParseException("native-serialized struct without reader: " + sp);
            if ((s.Flags & 0x20) != 0) throw new SchemaParseException("immutable struct without reader: " + sp);
            // A schema-driven struct is itself an unversioned stream with its own header, decoded
            // in place at the current cursor.
            return ReadUnversioned(schema.StructFlat(s));
        }
    }
}
