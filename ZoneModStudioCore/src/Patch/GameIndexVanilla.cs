/*
 * Answers questions about unmodified game content from a GameIndex. Each call turns a pack name
 * into its layer and a '.cfg.bin' file name into its stem, then looks up the record for a root.
 * From that record it reads the parsed tree, the root index, the source, the file hash or an
 * inherited value. Parsed trees are cached per pack, bin and root for as long as the instance
 * lives.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.Core.Patch
{
    // Vanilla content answered straight from the games index.
    public sealed class GameIndexVanilla : IVanilla
    {
        readonly GameIndex gi;
        /// <summary>
        /// Keyed 'pack|bin|root'. It also holds null for lookups that found no record, so a miss is
        /// answered from here on the next call too.
        /// </summary>
        readonly Dictionary<string, CfgNode> cache = new Dictionary<string, CfgNode>(StringComparer.Ordinal);

        public GameIndexVanilla(GameIndex index) { gi = index; }

        Model.Record Rec(string pack, string bin, string root)
        {
            // A bin must end with '.cfg.bin' and have something before it: 'x.cfg.bin' gives stem
            // 'x', while '.cfg.bin' alone or a null gives null.
            return bin == null || root == null || bin.Length <= ".cfg.bin".Length || !bin.EndsWith(".cfg.bin", StringComparison.Ordinal)
                ? null : gi.Get(Model.Packs.LayerOf(pack), bin.Substring(0, bin.Length - ".cfg.bin".Length), root);
        }

        public CfgNode Root(string pack, string bin, string root)
        {
            string key = pack + "|" + bin + "|" + root;
            CfgNode node;
            if (cache.TryGetValue(key, out node)) return node;
            Model.Record r = Rec(pack, bin, root);
            node = r == null ? null : gi.Tree(r);
            cache[key] = node;
            return node;
        }

        public int RootIndex(string pack, string bin, string root)
        {
            var r = Rec(pack, bin, root);
            // -1 marks a root the index has no record for.
            return r == null ? -1 : r.RootIndex;
        }

        public IList<string> PacksWith(string bin, string root)
        {
            var packs = new List<string>();
            // Drops the last eight characters, the length of '.cfg.bin', so 'a.cfg.bin' gives 'a'.
            string stem = bin.Substring(0, bin.Length - ".cfg.bin".Length);
            // every pack that holds a copy of the root answers.
            foreach (var r in gi.Copies(stem, root)) packs.Add(r.Pack);
            return packs;
        }

        public string Src(string pack, string bin, string root)
        {
            var r = Rec(pack, bin, root);
            return r == null ? null : r.Src;
        }

        public string BinSha256(string pack, string bin)
        {
            return gi.BinSha256(Model.Packs.LayerOf(pack), bin.Substring(0, bin.Length - ".cfg.bin".Length));
        }

        // a root name the index records as duplicated in its layer and bin.
        public bool Ambiguous(string pack, string bin, string root)
        {
            // The index's duplicate keys read 'layer:stem:root'. A bin without the suffix is never
            // ambiguous.
            return bin.EndsWith(".cfg.bin", StringComparison.Ordinal)
                && gi.DuplicateRefs.Contains(Model.Packs.LayerOf(pack) + ":" + bin.Substring(0, bin.Length - ".cfg.bin".Length) + ":" + root);
        }

        public CfgNode Inherited(string pack, string bin, string root, IList<string> path)
        {
            var r = Rec(pack, bin, root);
            return r == null ? null : Edit.Magazines.Inherited(gi, r, path);
        }
    }
}
