/*
 * Gives read-only lookups over the roots of a parsed base tree. Roots indexes roots by name, and
 * Find looks one up by key or SID. Resolve follows a node's RefKey chain, merging each referring
 * node's fields over its target's so a hardlink reads as one node.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;

// Shared reads over a base .navspawn tree.
namespace ZoneModStudio.Core.World
{
    public sealed class GuideInfo
    {
        public string Key;
        public string Sid;
        public int Count;
        public string Current;
        public bool HasMenu;
    }

    public sealed class LairTemplate
    {
        public string Sid;
        public string Faction;
        public readonly List<string> Archetypes = new List<string>();
    }

    // Read-only name/SID lookups over a parsed base tree - and hardlinks.
    public static class SideTree
    {
        public static Dictionary<string, CfgNode> Roots(CfgBin b)
        {
            var d = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
            for (int i = 0; i < b.RootCount; i++)
            {
                CfgNode n = b.ReadRoot(i);
                // Null nodes and nameless roots are skipped; when names repeat, the first root
                // wins.
                if (n != null && n.Name != null && !d.ContainsKey(n.Name)) d[n.Name] = n;
            }
            return d;
        }

        // The SID a node is known by: its SID leaf, else its own key.
        public static string SidOf(CfgNode n)
        {
            string s = n == null ? null : n.Leaf("SID");
            return !string.IsNullOrEmpty(s) ? s : (n == null ? null : n.Name);
        }

        // Locate a root by its key or by its SID.
        public static CfgNode Find(Dictionary<string, CfgNode> roots, string keyOrSid)
        {
            if (keyOrSid == null) return null;
            CfgNode n;
            // An exact key match wins over a SID match; otherwise the first root found in a scan
            // whose SID matches is returned.
            if (roots.TryGetValue(keyOrSid, out n)) return n;
            foreach (CfgNode r in roots.Values)
                if (string.Equals(SidOf(r), keyOrSid, StringComparison.Ordinal)) return r;
            return null;
        }

        // A hardlink resolved into one effective node: the target's own fields
        // with the reference's OVERRIDES laid over.
        public static CfgNode Resolve(Dictionary<string, CfgNode> roots, CfgNode n, int depth = 0)
        {
            if (n == null || depth > 16) return n;                              // depth guards a cyclic chain
            string key = string.IsNullOrEmpty(n.RefKey) ? null : n.RefKey;
            CfgNode tgt = key == null ? null : Find(roots, key);
            // No target, or a node referring to itself, returns the node as it is.
            if (tgt == null || ReferenceEquals(tgt, n)) return n;
            // The target is resolved first, so in a chain A to B to C the fields of C come first,
            // then B's over them, then A's.
            CfgNode resolved = Resolve(roots, tgt, depth + 1).Clone();
            Merge(resolved, n);
            resolved.Name = n.Name;                                             // keep the referring key's name
            return resolved;
        }

        // `over` replaces/extends `into` field by field.
        public static void Merge(CfgNode into, CfgNode over)
        {
            // A leaf override turns the target field into a leaf with the override's value,
            // dropping any children.
            if (over.Kids == null) { into.Value = over.Value; into.Kids = null; return; }
            if (into.Kids == null) into.Kids = new List<CfgNode>();
            foreach (CfgNode ok in over.Kids)
            {
                // For example, into {A=1, B{x=1}} merged with over {B{y=2}, C=3} gives {A=1,
                // B{x=1, y=2}, C=3}.
                int at = into.ChildIndex(ok.Name);
                if (at < 0) into.Kids.Add(ok.Clone());
                else if (ok.Kids != null && into.Kids[at].Kids != null) Merge(into.Kids[at], ok);
                else into.Kids[at] = ok.Clone();
            }
        }
    }
}
