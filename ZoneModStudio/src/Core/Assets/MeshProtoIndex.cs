namespace ZoneModStudio.Core.Assets
{
    using System;
    using System.Collections.Generic;
    using Cfg;
    using Diag;
    using Game;
    using Index;
    using Zen;

    /// <summary>Index over the MeshPrototypes side file: rows by SID and by key,
    /// and the pack each SID came from, so a SID resolves to its mesh package
    /// through the rows it inherits by RefKey.</summary>
    public sealed class MeshProtoIndex
    {
        public const string Group = "MeshPrototypes";

        /// <summary>SID to the root node of its row, key to the root node of its row,
        /// and SID to the pack (BaseGame or DLC1) it was first defined in.</summary>
        readonly Dictionary<string, CfgNode> bySid = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
        readonly Dictionary<string, CfgNode> byKey = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
        readonly Dictionary<string, string> packs = new Dictionary<string, string>(StringComparer.Ordinal);

        public void Add(CfgNode root) { Add(root, "BaseGame"); }

        public void Add(CfgNode root, string pack)
        {
            var sid = root.Leaf("SID");
            // byKey keeps the last row for a name, while bySid and packs keep the first. A later
            // DLC1 row therefore replaces one by key but not by SID.
            if (root.Name != null) byKey[root.Name] = root;
            if (sid != null)
            {
                if (!packs.ContainsKey(sid)) packs[sid] = pack;
                // keep the first: BaseGame's own tree is the one this looks at.
                if (!bySid.ContainsKey(sid)) bySid[sid] = root;
            }
        }

        /// <summary>Which pack a SID was first defined in, BaseGame or DLC1.</summary>
        public string PackOf(string sid)
        {
            string p;
            return sid == null || !packs.TryGetValue(sid, out p) ? null : p;
        }

        /// <summary>Feed a .bin. The pack is inferred from the name: DLC1's key is
        /// prefixed.</summary>
        public void AddBin(byte[] data, string name)
        {
            // A name such as DLC1/MeshPrototypes is read as DLC1, and any other name as BaseGame.
            AddBin(data, name, name.StartsWith("DLC1/", StringComparison.Ordinal) ? "DLC1" : "BaseGame");
        }

        public void AddBin(byte[] data, string name, string pack)
        {
            var bin = CfgBin.Parse(data, name);
            for (var i = 0; i < bin.RootCount; i++) Add(bin.ReadRoot(i), pack);
        }

        public static MeshProtoIndex Load(GameInstall g, GameIndex gi)
        {
            var o = new MeshProtoIndex();
            o.AddBin(SideBins.Read(g, gi, "BaseGame", Group), Group, "BaseGame");
            if (g.Dlc1)
                try { o.AddBin(SideBins.Read(g, gi, "DLC1", Group), "DLC1/" + Group, "DLC1"); }
                catch (ZmsException x) { Log.Warn("DLC1 mesh prototypes: " + x.Message); }
            return o;
        }

        public CfgNode Get(string sid)
        {
            CfgNode n;
            return sid != null && bySid.TryGetValue(sid, out n) ? n : null;
        }

        /// <summary>The leaf a row carries, including the rows it inherits through
        /// their RefKey, which is how this data is factored.</summary>
        public string Field(CfgNode n, string name)
        {
            // At most 16 rows are visited, so a RefKey cycle ends in null instead of looping.
            for (int hops = 0; n != null && hops++ < 16; )
            {
                var v = n.Leaf(name);
                if (v != null) return v;
                if (string.IsNullOrEmpty(n.RefKey)) return null;
                CfgNode next;
                // RefKey is looked up as a key first, then as a SID.
                if (!byKey.TryGetValue(n.RefKey, out next) && !bySid.TryGetValue(n.RefKey, out next)) return null;
                n = next;
            }
            return null;
        }

        /// <summary>The mesh package path for this SID.</summary>
        public string MeshPath(string sid)
        {
            var n = Get(sid);
            // An unknown SID gives null. When no row in the chain has MeshPath, PackageOf is given
            // null.
            return n == null ? null : TemplateSet.PackageOf(Field(n, "MeshPath"));
        }
    }
}
