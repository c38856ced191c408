/*
 * Copies a leaf material instance package with chosen texture imports pointed at other packages,
 * and reports what changed. The template is parsed and its material data is read against the
 * schema, which confirms it is a leaf and gives its texture parameters. Each requested pair is
 * then checked and applied to the import tables in turn. Afterwards the imported packages are
 * sorted, the bytes are reparsed and renamed at export 0, and the result must survive a round trip
 * before the store entry and info map are built.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// Clone a material instance and point some of its texture slots at other textures.
    /// </summary>
    public static class MicAsset
    {
        public static AssetOut CloneLeaf(Template tpl, string newPackage,
            IDictionary<string, string> textureRepoint, SchemaSet s)
        {
            // The dictionary is copied into the list form in its enumeration order, so its pairs
            // go through the same checks.
            return CloneLeaf(tpl, newPackage, new List<KeyValuePair<string, string>>(
                textureRepoint), s);
        }

        /// <summary>The list form; a texture listed more than once must map to the same
        /// new texture each time.</summary>
        public static AssetOut CloneLeaf(Template tpl, string newPackage,
            IList<KeyValuePair<string, string>> textureRepoint, SchemaSet s)
        {
            var src = ZenPackage.Parse(tpl.Export);
            MicInfo mi = MicInfo.Read(src, s);
            if (mi == null || mi.Error != null)
                throw AssetVerify.Unexpected(tpl.PackagePath,
                    "material instance does not read: " + (mi == null
                        ? "no MIC export or no schema" : mi.Error));
            if (mi.HasStaticPermutation)
                throw AssetVerify.Unexpected(tpl.PackagePath, "not a leaf material instance");
            var repoint = new List<object>();
            // Keys match ignoring case, so "T_A" and "t_a" are one texture. Values compare
            // ordinally, so a repeat whose value differs only in case still throws.
            var resolved = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in textureRepoint)
            {
                string prev;
                if (resolved.TryGetValue(kv.Key, out prev))
                {
                    if (!string.Equals(prev, kv.Value, System.StringComparison.Ordinal))
                        throw AssetVerify.Unexpected(tpl.PackagePath,
                            "texture " + kv.Key + " is mapped to two new textures");
                    // An identical repeat is skipped before the checks below, so it is neither
                    // repointed nor recorded twice.
                    continue;
                }
                resolved[kv.Key] = kv.Value;
                bool named = false;
                // The key must equal one of the material's texture parameter values, ignoring
                // case; the parameter names are not consulted.
                foreach (string t in mi.Textures.Values)
                    if (string.Equals(t, kv.Key, System.StringComparison.OrdinalIgnoreCase))
                        named = true;
                if (!named) throw AssetVerify.Unexpected(tpl.PackagePath,
                    "texture " + kv.Key + " is not a texture parameter of the material");
                if (!ImportHashIsName(src, kv.Key))
                    throw AssetVerify.Unexpected(tpl.PackagePath,
                        "texture import " + kv.Key + " has a hash that is not its object name");
                ZenEdit.RepointImport(src, kv.Key, kv.Value,
                    src.Names.Contains(ZenHash.ShortName(kv.Key)));
                repoint.Add(new List<object> { kv.Key, kv.Value });
            }
            int[] remap = ZenEdit.SortImportedPackages(src);
            // Rename works on a fresh parse of the edited bytes, with export 0 as the one renamed.
            var outp = ZenPackage.Parse(src.Serialize());
            ZenEdit.Rename(outp, newPackage, 0);
            byte[] pkg = outp.Serialize();
            AssetVerify.RoundTrip(pkg, newPackage);
            var o = new AssetOut { Package = newPackage, Export = pkg,
                Entry = ZenEdit.StoreEntry(outp) };
            o.Info["template"] = tpl.PackagePath;
            o.Info["repointed"] = repoint;
            o.Info["importRemap"] = StaticMeshAsset.Ints(remap);
            var all = new List<object>();
            foreach (string n in outp.ImportedPackageNames) all.Add(n);
            o.Info["importedPackages"] = all;
            return o;
        }

        /// <summary>True when the package is imported and every import of it carries,
        /// at the index the import names, the hash of its own object name.</summary>
        static bool ImportHashIsName(ZenPackage z, string package)
        {
            var hashes = z.ImportHashes;
            ulong expect = ZenHash.ExportHash(ZenHash.ShortName(package));
            bool any = false;
            foreach (ulong v in z.Imports)
            {
                int pkg, num;
                if (!z.ImportIsPackage(v, out pkg, out num)
                    || pkg >= z.ImportedPackageNames.Count
                    || !string.Equals(z.ImportedPackageNames[pkg], package,
                        System.StringComparison.OrdinalIgnoreCase))
                    continue;
                any = true;
                // num indexes the hash table directly. For example, two imports of the package
                // with nums 0 and 2 need both hashes[0] and hashes[2] to equal the expected hash,
                // and a single out-of-range num fails the whole check.
                if (num >= hashes.Count || hashes[num] != expect) return false;
            }
            // False also when no import refers to the package at all.
            return any;
        }
    }
}
