using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Zen
{
    /// <summary>
    /// One node of a property schema, read from its JSON object.
    /// </summary>
    /// <remarks>
    /// Short keys: <c>n</c> name, <c>t</c> type, <c>d</c> array dimension (1 when
    /// absent), <c>s</c> struct, <c>e</c> enum, <c>u</c> underlying, <c>i</c> inner, and
    /// <c>k</c> and <c>v</c> a map's key and value.
    /// </remarks>
    public sealed class SchemaNode
    {
        public string Name, Type, Struct, Enum;
        public SchemaNode Underlying, Inner, Key, Value;
        public int Dim = 1;

        /// <summary>
        /// A null object gives a null node, so absent u, i, k and v leave those children null; the
        /// tree is read depth first.
        /// </summary>
        public static SchemaNode From(JObject o)
        {
            if (o == null) return null;
            // A missing "d" reads as 1, the same as the field's default.
            return new SchemaNode { Name = o.Str("n"), Type = o.Str("t"), Dim = (int)o.Long("d", 1),
                Struct = o.Str("s"), Enum = o.Str("e"), Underlying = From(o.Obj("u")),
                Inner = From(o.Obj("i")), Key = From(o.Obj("k")), Value = From(o.Obj("v")) };
        }
    }

    /// <summary>
    /// One script struct's schema.
    /// </summary>
    public sealed class StructSchema
    {
        public string Path, Super;
        public long Flags;
        public bool NativeSerializer;
        public List<SchemaNode> Props = new List<SchemaNode>();
    }

    public sealed class ClassSchema
    {
        public string Path, Super;
        public List<SchemaNode> Props = new List<SchemaNode>();
        /// <summary>The flattened property list, or null until it is filled.</summary>
        public List<SchemaNode> Flat;
    }
}
