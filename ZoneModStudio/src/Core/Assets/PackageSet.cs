/*
 * Collects the packages generated for one mod under /Game/_ZMS/<ModKey>/, derives each asset path
 * from the mod key and asset base name, and refuses two different packages at one path. Layout
 * turns the collection into an IoStoreLayout: an export chunk and an optional bulk chunk per
 * package, plus a container header with sorted package ids. ModKeyOf and MaterialSlug build name
 * strings that pass ValidSegment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    public sealed class PackageSet
    {
        public const string GameRoot = "/Game/";
        public const string ZmsRoot = "/Game/_ZMS/";

        public readonly string ModKey;
        public readonly string AssetBase;
        readonly List<AssetOut> packages = new List<AssetOut>();
        /// <summary>
        /// Case-insensitive index over the same objects as packages, which keeps insertion order;
        /// Add updates both.
        /// </summary>
        readonly Dictionary<string, AssetOut> byPath = new Dictionary<string, AssetOut>(StringComparer.OrdinalIgnoreCase);

        public PackageSet(string modKey, string assetBase)
        {
            if (!ValidSegment(modKey) || !ValidSegment(assetBase)) { throw new ZmsException("E08", "package names: " + modKey + " / " + assetBase, null); }
            ModKey = modKey;
            AssetBase = assetBase;
        }

        public static bool ValidSegment(string s)
        {
            // One path segment: a letter, then letters, digits or underscores, at most 48
            // characters. "Rifle_2" passes; "9mm" and "_x" do not.
            return !string.IsNullOrEmpty(s) && s.Length <= 48 && Regex.IsMatch(s, "^[A-Za-z][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Keeps the first 12 hex-digit characters of the lowercased id, skipping every other
        /// character, and prefixes Z. Example: "ab-12-cd-34-ef-56-78" gives "Zab12cd34ef56". Fewer
        /// than 12 hex digits throws E08.
        /// </summary>
        public static string ModKeyOf(string projectId)
        {
            StringBuilder hex = new StringBuilder();
            string s = (projectId ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) { hex.Append(c); }
                if (hex.Length == 12) { break; }
            }
            if (hex.Length < 12) { throw new ZmsException("E08", "project id has fewer than 12 hex digits", null); }
            return "Z" + hex;
        }

        /// <summary>
        /// Keeps ASCII letters and digits, capitalizes the first of each run after a dropped
        /// character, and stops at 16. A result that is empty or starts with a digit gets an M in
        /// front: "metal_dark 01" gives "MetalDark01", and "01 rust" gives "M01Rust".
        /// </summary>
        public static string MaterialSlug(string name)
        {
            StringBuilder b = new StringBuilder();
            bool start = true;
            string s = name ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool keep = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if (keep) { b.Append(start ? char.ToUpperInvariant(c) : c); start = false; }
                else { start = true; }
                if (b.Length >= 16) { break; }
            }
            if (b.Length == 0 || b[0] < 'A' || b[0] > 'Z') { b.Insert(0, 'M'); }
            return b.ToString();
        }

        public string Root { get { return ZmsRoot + ModKey + "/"; } }

        static string Mat(string mat) { return string.IsNullOrEmpty(mat) ? "" : "_" + mat; }

        /// <summary>
        /// A leading jnt_ is dropped: joint "jnt_Bolt", mat "Steel" and AssetBase "Rifle" give Root
        /// + "Meshes/SM_Rifle_Bolt_Steel".
        /// </summary>
        public string Part(string joint, string mat)
        {
            string p = joint.StartsWith("jnt_", StringComparison.Ordinal) ? joint.Substring(4) : joint;
            return Root + "Meshes/SM_" + AssetBase + "_" + p + Mat(mat);
        }

        public string MagFull(string mat) { return Root + "Meshes/SM_" + AssetBase + "_Mag_Full" + Mat(mat); }

        public string MagEmpty(string mat) { return Root + "Meshes/SM_" + AssetBase + "_Mag_Empty" + Mat(mat); }

        public string Muzzle(string mat) { return Root + "Meshes/SM_" + AssetBase + "_Muzzle" + Mat(mat); }

        public string World(string mat) { return Root + "Meshes/SM_" + AssetBase + "_World" + Mat(mat); }

        public string HandMesh() { return Root + "Meshes/SK_" + AssetBase; }

        public string Material(string mat) { return Root + "Materials/MI_" + AssetBase + Mat(mat); }

        public string Texture(string mat, string kind) { return Root + "Textures/T_" + AssetBase + Mat(mat) + "_" + kind; }

        /// <summary>
        /// Only body, mag, muz and pda are known; any other kind throws ArgumentException.
        /// </summary>
        public string Icon(string kind)
        {
            switch (kind)
            {
                case "body": return Root + "Icons/T_" + AssetBase + "_Icon";
                case "mag": return Root + "Icons/T_" + AssetBase + "_Icon_Mag";
                case "muz": return Root + "Icons/T_" + AssetBase + "_Icon_Muz";
                case "pda": return Root + "Icons/T_" + AssetBase + "_PdaStat";
                default: throw new ArgumentException(kind);
            }
        }

        public static string ObjectPath(string cls, string package) { return cls + "'" + package + "." + ZenHash.ShortName(package) + "'"; }

        /// <summary>
        /// Re-adding a path, matched case-insensitively, is a no-op when both export and bulk bytes
        /// match; different bytes at that path throw E60.
        /// </summary>
        public void Add(AssetOut o)
        {
            AssetOut prev;
            if (byPath.TryGetValue(o.Package, out prev))
            {
                if (Archive.Bytes.Equal(prev.Export, o.Export) && Archive.Bytes.Equal(prev.Bulk, o.Bulk)) { return; }
                throw new ZmsException("E60", "two different packages with one path: " + o.Package, null) { Args = new[] { "PackageSet", o.Package } };
            }
            byPath[o.Package] = o;
            packages.Add(o);
        }

        public IReadOnlyList<AssetOut> Packages { get { return packages; } }

        public AssetOut Get(string package)
        {
            AssetOut o;
            return byPath.TryGetValue(package, out o) ? o : null;
        }

        public bool Contains(string package) { return byPath.ContainsKey(package); }

        public static string DiskPath(string package, string ext)
        {
            // Only packages under /Game/ (case-sensitive) map to disk; the prefix is replaced by
            // the content folder and ext is appended.
            if (!package.StartsWith(GameRoot, StringComparison.Ordinal)) { throw new ZmsException("E08", "package outside /Game: " + package, null); }
            return "Stalker2/Content/" + package.Substring(GameRoot.Length) + ext;
        }

        /// <summary>
        /// When order is given, each name must be in the set and its length must equal the set's
        /// size; it then fixes the chunk order. Without it, insertion order is used.
        /// </summary>
        public IoStoreLayout Layout(ulong containerId, IList<string> order)
        {
            var list = new List<AssetOut>();
            if (order != null)
            {
                foreach (string p in order)
                {
                    AssetOut o = Get(p);
                    if (o == null) { throw new ZmsException("E60", "package in the order is missing: " + p, null); }
                    list.Add(o);
                }
                if (list.Count != packages.Count) { throw new ZmsException("E60", "the order does not name every package", null); }
            }
            else
            {
                list.AddRange(packages);
            }
            IoStoreLayout lay = new IoStoreLayout { ContainerId = containerId, Header = new ContainerHeader() };
            var idEntries = new List<KeyValuePair<ulong, StoreEntry>>();
            foreach (AssetOut o in list)
            {
                ulong id = ZenHash.PackageId(o.Package);
                lay.Chunks.Add(new OutChunk { ChunkId = ZenHash.ChunkId(id, 0, 1), Path = DiskPath(o.Package, ".uasset"), Data = o.Export });
                // Bulk data gets its own chunk and .ubulk path only when present.
                if (o.Bulk != null) { lay.Chunks.Add(new OutChunk { ChunkId = ZenHash.ChunkId(id, 0, 2), Path = DiskPath(o.Package, ".ubulk"), Data = o.Bulk }); }
                // A package without an entry plan gets the entry of a default StoreEntryPlan.
                idEntries.Add(new KeyValuePair<ulong, StoreEntry>(id, (o.Entry ?? new StoreEntryPlan()).ToEntry()));
            }
            // Header ids are sorted ascending, with entries added in the same pass so that
            // PackageIds[i] and Entries[i] stay paired, independent of chunk order.
            idEntries.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<ulong, StoreEntry> kv in idEntries)
            {
                lay.Header.PackageIds.Add(kv.Key);
                lay.Header.Entries.Add(kv.Value);
            }
            return lay;
        }

        public string Sha256Of(string package)
        {
            AssetOut o = Get(package);
            // Null for a package not in the set; otherwise Template.Hash of its export and bulk.
            return o == null ? null : Template.Hash(o.Export, o.Bulk);
        }
    }
}
