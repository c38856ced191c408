using System.Collections.Generic;

namespace ZoneModStudio.Core.Cfg {
    /// <summary>
    /// One node of a .cfg file. A leaf has a Value; a branch has Kids. A missing key and an empty
    /// value string are different.
    /// </summary>
    public sealed class CfgNode {
        public string Name;
        /// <summary>
        /// A leaf with an empty Value differs from a missing key, and Leaf tells them apart by
        /// returning null for the missing key.
        /// </summary>
        public string Value;                // null on a branch; "" is a real, distinct value
        public List<CfgNode> Kids;          // null on a leaf
        public byte Flags;
        public string RefKey;
        public string RefUrl;
        public string Src;
        public bool IsLeaf { get { return Kids == null; } }

        public CfgNode Child(string name) {
            if (Kids == null) return null;
            // Name comparison is ordinal and case-sensitive; with duplicate names the first child
            // wins.
            foreach (var k in Kids) if (k.Name == name) return k;
            return null;
        }

        public int ChildIndex(string name) {
            if (Kids == null) return -1;
            for (int i = 0; i < Kids.Count; i++) if (Kids[i].Name == name) return i;
            return -1;
        }

        public string Leaf(string name) {
            var c = Child(name);
            // A branch of that name gives null, the same as a missing name.
            return (c != null && c.Kids == null) ? c.Value : null;
        }

        public CfgNode Find(IList<string> path) {
            var n = this;
            // An empty path returns this node itself.
            foreach (var seg in path) { n = n.Child(seg); if (n == null) return null; }
            return n;
        }

        public CfgNode Find(params string[] path) { return Find((IList<string>)path); }

        /// <summary>
        /// A deep copy: each child is cloned, so changing the copy's tree never touches the
        /// original.
        /// </summary>
        public CfgNode Clone() {
            var c = new CfgNode { Name = Name, Value = Value, Flags = Flags, RefKey = RefKey, RefUrl = RefUrl, Src = Src };
            if (Kids != null) {
                c.Kids = new List<CfgNode>(Kids.Count);
                foreach (var k in Kids) c.Kids.Add(k.Clone());
            }
            return c;
        }
    }
}
