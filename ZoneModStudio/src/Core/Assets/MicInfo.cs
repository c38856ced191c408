/*
 * Reads a material instance export through the property schema and extracts its static-permutation
 * flag, its parent and its texture parameters, with parent and textures given as import
 * descriptions.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    public sealed class MicInfo
    {
        public bool HasStaticPermutation;
        public string Parent;
        public readonly Dictionary<string, string> Textures = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Error;

        /// <summary>
        /// Returns null when there is no schema set, no export of the material-instance class, or
        /// no schema for that class; when property parsing fails, it returns an info holding only
        /// Error.
        /// </summary>
        public static MicInfo Read(ZenPackage z, SchemaSet s)
        {
            if (s == null) { return null; }
            int ex = z.FindExportByClass(ClassIds.Mic);
            if (ex < 0) { return null; }
            ClassSchema schema = s.Class("/Script/Engine.MaterialInstanceConstant");
            if (schema == null) { return null; }
            MicInfo info = new MicInfo();
            PropertyStream p;
            try { p = PropertyStream.Open(z, ex, schema, s); }
            catch (SchemaParseException e) { info.Error = e.Message; return info; }
            PropValue hsp = p.Find("bHasStaticPermutationResource");
            info.HasStaticPermutation = hsp != null && !hsp.Zero && hsp.Value is long && (long)hsp.Value != 0;
            PropValue parent = p.Find("Parent");
            // A negative object reference names an import: -1 is import 0 and -3 is import 2. Zero
            // or positive values leave Parent null.
            if (parent != null && parent.Value is long && (long)parent.Value < 0) { info.Parent = z.DescribeImport((int)(-(long)parent.Value - 1)); }
            PropValue texs = p.Find("TextureParameterValues");
            if (texs != null && texs.Items != null)
            {
                foreach (object it in texs.Items)
                {
                    List<PropValue> fields = it as List<PropValue>;
                    if (fields == null) { continue; }
                    string name = null;
                    long packed = 0;
                    foreach (PropValue f in fields)
                    {
                        if (f.Name == "ParameterInfo" && f.Fields != null) { PropValue n = f.Field("Name"); name = n == null ? null : n.Value as string; }
                        else if (f.Name == "ParameterValue" && f.Value is long) { packed = (long)f.Value; }
                    }
                    // Entries without a name or with a non-negative reference are skipped; a
                    // repeated name keeps the last value.
                    if (name != null && packed < 0) { info.Textures[name] = z.DescribeImport((int)(-packed - 1)); }
                }
            }
            return info;
        }
    }
}
