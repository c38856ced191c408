namespace ZoneModStudio.Core.Assets
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Archive;
    using Diag;
    using Game;
    using Zen;

    /// <summary>Finds an existing, in-game export to be the shape a new one is laid
    /// out from. Every read is checked against the store entry and the package
    /// name inside, and a package held twice with different bytes is an error,
    /// not a tie-break.</summary>
    public sealed class TemplateLocator : IDisposable
    {
        readonly List<string> paths = new List<string>();
        /// <summary>
        /// Readers stay open until Dispose. The case-insensitive key keeps one container from being
        /// opened twice under different casing.
        /// </summary>
        readonly Dictionary<string, IoStoreReader> open = new Dictionary<string, IoStoreReader>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The cache key is case-sensitive, so one package asked for under two casings is located
        /// and checked twice.
        /// </summary>
        readonly Dictionary<string, Template> cache = new Dictionary<string, Template>(StringComparer.Ordinal);
        readonly DecoderSet decoders;
        readonly bool ownDecoders;
        readonly string root;
        ScriptObjects script;

        TemplateLocator(string gameRoot, DecoderSet d, bool own)
        {
            root = gameRoot;
            decoders = d;
            ownDecoders = own;
        }

        public static TemplateLocator Open(GameInstall game, DecoderSet decoders)
        {
            return Open(game.Root, decoders);
        }

        /// <summary>Opens over the base containers. Without decoders of its own the
        /// locator makes and disposes a set.</summary>
        public static TemplateLocator Open(string gameRoot, DecoderSet decoders)
        {
            // ownDecoders is true only when the set is made here, so Dispose never disposes a
            // caller's set.
            var t = new TemplateLocator(gameRoot, decoders ?? new DecoderSet(), decoders == null);
            foreach (var c in BaseContainers(gameRoot)) t.paths.Add(c);
            return t;
        }

        /// <summary>Which containers may hold a template: every .utoc in the game's
        /// Paks folder except global.utoc (the script list, see ScriptObjects), then
        /// every .utoc under DLC1, each group in ordinal order.</summary>
        public static List<string> BaseContainers(string gameRoot)
        {
            var o = new List<string>();
            var paks = Path.Combine(gameRoot, "Stalker2", "Content", "Paks");
            if (Directory.Exists(paks))
            {
                var files = Directory.GetFiles(paks, "*.utoc", SearchOption.TopDirectoryOnly);
                // The ordinal sort fixes container order, which decides which copy Get treats as
                // the source.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (var f in files)
                    if (!string.Equals(Path.GetFileName(f), "global.utoc", StringComparison.OrdinalIgnoreCase))
                        o.Add(f);
            }
            var dlc = Path.Combine(gameRoot, "DLC1");
            if (Directory.Exists(dlc))
            {
                var files = Directory.GetFiles(dlc, "*.utoc", SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.Ordinal);
                o.AddRange(files);
            }
            return o;
        }

        public IReadOnlyList<string> Containers { get { return paths; } }
        public string GameRoot { get { return root; } }
        public DecoderSet Decoders { get { return decoders; } }

        IoStoreReader Reader(string path)
        {
            IoStoreReader r;
            if (!open.TryGetValue(path, out r))
            {
                r = IoStoreReader.Open(path, decoders);
                open[path] = r;
            }
            return r;
        }

        public bool IsDlc1(string container)
        {
            var dlc = Path.Combine(root, "DLC1");
            // The separator is appended so a sibling folder whose name only starts with DLC1 does
            // not count.
            return container.StartsWith(dlc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every container holding a chunk id, in container order. An
        /// export and its bulk data are separate chunks.</summary>
        public List<KeyValuePair<string, int>> Where(byte[] chunkId)
        {
            var o = new List<KeyValuePair<string, int>>();
            foreach (var p in paths)
            {
                int i;
                // Every listed container is opened the first time it is probed.
                if (Reader(p).TryFind(chunkId, out i)) o.Add(new KeyValuePair<string, int>(p, i));
            }
            return o;
        }

        public bool Exists(string packagePath)
        {
            // Only the export chunk is looked for. Bulk data alone does not make a package exist.
            return Where(ZenHash.ChunkId(ZenHash.PackageId(packagePath), 0, (byte)ChunkType.ExportBundleData)).Count > 0;
        }

        public Template Get(string packagePath)
        {
            Template t;
            if (cache.TryGetValue(packagePath, out t)) return t;
            var id = ZenHash.PackageId(packagePath);
            var hits = Where(ZenHash.ChunkId(id, 0, (byte)ChunkType.ExportBundleData));
            if (hits.Count == 0)
            {
                var e = new ZmsException("E58", packagePath, null);
                e.Args = new[] { packagePath };
                throw e;
            }
            // The first hit in container order is the source. Later copies are only compared
            // against it.
            var srcPath = hits[0].Key;
            var r = Reader(srcPath);
            var export = r.Read(hits[0].Value);
            // The same package is sometimes present in more than one of the game's
            // own containers at once. Those copies must agree byte for byte; if
            // they do not, that is an error.
            for (var k = 1; k < hits.Count; k++)
                if (!Bytes.Equal(Reader(hits[k].Key).Read(hits[k].Value), export))
                    throw AssetVerify.Unexpected(packagePath,
                        "two different copies in " + Path.GetFileName(srcPath) + " and " + Path.GetFileName(hits[k].Key));

            var bulkId = ZenHash.ChunkId(id, 0, (byte)ChunkType.BulkData);
            byte[] bulk = null;
            int bi;
            // Bulk comes from the export's own container first, then from the first other
            // container holding it. It stays null when none does.
            if (r.TryFind(bulkId, out bi))
                bulk = r.Read(bi);
            else
            {
                var bulkHits = Where(bulkId);
                if (bulkHits.Count > 0) bulk = Reader(bulkHits[0].Key).Read(bulkHits[0].Value);
            }

            var header = r.StoreHeader;
            // The store entry must come from the source container's header, not from another
            // container.
            var entry = header == null ? null : header.EntryOf(id);
            if (entry == null)
                throw AssetVerify.Unexpected(packagePath, "no store entry in " + Path.GetFileName(srcPath));

            var pkg = ZenPackage.Parse(export);
            // The chunk reached through the hashed id must name the package asked for, ignoring
            // case.
            if (!string.Equals(pkg.PackageName, packagePath, StringComparison.OrdinalIgnoreCase))
                throw AssetVerify.Unexpected(packagePath, "package name inside is " + pkg.PackageName);

            t = new Template
            {
                PackagePath = packagePath,
                PackageId = id,
                Export = export,
                Bulk = bulk,
                Entry = StoreEntryPlan.From(entry),
                Container = Path.GetFileName(srcPath),
                Sha256 = Template.Hash(export, bulk),
                Dlc1 = IsDlc1(srcPath),
            };
            // Only templates that passed every check are cached. After a throw nothing is kept, so
            // a retry repeats every check.
            cache[packagePath] = t;
            return t;
        }

        public ScriptObjects Script
        {
            // Loaded on first use and kept. A null result is not kept, so a missing global.utoc is
            // looked for again on each access.
            get { return script ?? (script = ScriptObjects.FromGame(root, decoders)); }
        }

        /// <summary>The container id of every container this knows about.</summary>
        public HashSet<ulong> ContainerIds()
        {
            var o = new HashSet<ulong>();
            foreach (var p in paths) o.Add(Reader(p).ContainerId);
            return o;
        }

        public void Dispose()
        {
            // Readers are disposed and dropped. The decoders are disposed only when this locator
            // made them.
            foreach (var r in open.Values) r.Dispose();
            open.Clear();
            if (ownDecoders) decoders.Dispose();
        }
    }
}
