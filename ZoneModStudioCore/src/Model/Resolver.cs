using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZoneModStudio.Core.Model {
    public struct Link {
        public Link(string field, int target) { Field = field; Target = target; }
        public string Field;
        public int Target;
    }

    public sealed class Record {
        public int Id;
        public string Layer;
        public string Group;
        public string Key;
        public int RootIndex;          // position among the group's prototype roots

        public string Sid;
        public string Src;
        // A record with no refkey has no parent.
        public string RefKey;
        public string RefUrl;
        public byte Flags;
        // how ParentOf got here; "none" is a record with no refkey.
        public string ResolveHow;
        public string Type;
        public string Kind;
        public string NameKey;
        public string NameVia;        // which field found NameKey: NameTID | ItemNameID
        public string NameUk;
        public string NameEn;
        public string Hash;
        public bool Hidden;
        public string LocalizationSid; // String_<Group>_Name_<hash> inside the record
        public string NameTextKey;    // String_00000000_Name_<hash>: top-level Name[] object

        public int ParentId = -1;
        public readonly List<Link> Links = new List<Link>();
        // (label, ref, urlpath) for scalars that look like refs but did not
        // resolve, kept raw
        public readonly List<string[]> RawLinks = new List<string[]>();

        public string Pack { get { return Packs.PackOf(Layer); } }
        public string Bin { get { return Group + ".cfg.bin"; } }
        public string Ref { get { return Layer + ":" + Group + ":" + Key; } }

        public string Display(string lang) {
            if (lang == "uk")
                return NameUk ?? NameEn ?? Key;
            return NameEn ?? NameUk ?? Key;
        }

        public override string ToString() { return Ref; }
    }

    // Inheritance resolution: a record names its parent by refkey, optionally
    // with a url path relative to the file that holds it.
    public static class Resolver {
        /// <summary>
        /// "[3]" is a position in the record list of the file, in load order, counted from 0.
        /// </summary>
        private static readonly Regex Positional = new Regex(@"^\[(\d+)\]$", RegexOptions.CultureInvariant);

        // a key written in brackets
        private static readonly Regex Bracketed = new Regex(@"^\[(.+)\]$", RegexOptions.CultureInvariant);

        public static string NormPath(string path) {
            var stack = new List<string>();
            bool absolute = path.StartsWith("/", StringComparison.Ordinal);
            foreach (string part in path.Split('/')) {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") {
                    // A leading ".." on a relative path is kept, since nothing is left to pop:
                    // "../a/../../b" gives "../../b". On an absolute path it is dropped.
                    if (stack.Count > 0 && stack[stack.Count - 1] != "..") stack.RemoveAt(stack.Count - 1);
                    else if (!absolute) stack.Add("..");
                } else stack.Add(part);
            }
            string s = string.Join("/", stack.ToArray());
            if (absolute) s = "/" + s;
            // An empty result becomes "." so that it is never returned as "".
            return s.Length == 0 ? "." : s;
        }

        // directory of a virtual path ("a/b.bin" -> "a"); "" for a path with no '/'
        public static string DirName(string path) {
            int i = path.LastIndexOf('/');
            return i >= 0 ? path.Substring(0, i) : "";
        }

        // join a base directory with a possibly-relative url path (the parentpath
        // strings in the bins are relative to the file that holds them)
        public static string Join(string baseDir, string rel) {
            if (rel.StartsWith("/", StringComparison.Ordinal)) return rel;
            // An empty baseDir leaves rel unchanged, so a file with no directory resolves its urls
            // from the root of the virtual tree.
            if (baseDir.Length == 0 || baseDir.EndsWith("/", StringComparison.Ordinal)) return baseDir + rel;
            return baseDir + "/" + rel;
        }

        // Resolves ParentId/ResolveHow in priority order:
        //   1. refurl + refkey  (relative path to the defining file)
        //   2. refkey alone     (current file, then the same group)
        // Records with no refkey are not counted as unresolved.
        public static Stats Resolve(IList<Record> records) {
            // indexes
            var bySrc = new Dictionary<string, Dictionary<string, Record>>(StringComparer.Ordinal);
            var bySrcList = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
            var byGroup = new Dictionary<string, Dictionary<string, Record>>(StringComparer.Ordinal);
            foreach (Record r in records) {
                string s = r.Src ?? "";
                Dictionary<string, Record> m;
                if (!bySrc.TryGetValue(s, out m)) { m = new Dictionary<string, Record>(StringComparer.Ordinal); bySrc[s] = m; bySrcList[s] = new List<Record>(); }
                // Duplicate keys in one file or group keep the last record; positional lookup
                // still sees all of them through the list.
                m[r.Key] = r;
                bySrcList[s].Add(r);
                Dictionary<string, Record> g2;
                if (!byGroup.TryGetValue(r.Group, out g2)) { g2 = new Dictionary<string, Record>(StringComparer.Ordinal); byGroup[r.Group] = g2; }
                g2[r.Key] = r;
            }

            var stats = new Stats();
            foreach (Record r in records) {
                string how;
                Record p = ParentOf(r, bySrc, bySrcList, byGroup, out how);
                r.ParentId = p == null ? -1 : p.Id;
                r.ResolveHow = how;
                // Only the part before ':' is counted, so missing-file entries with different
                // paths share one bucket.
                string primary = how.Split(':')[0];
                int n;
                stats.How.TryGetValue(primary, out n);
                stats.How[primary] = n + 1;
                // Only the first 20 unresolved records are listed; How still counts all of them.
                if (p == null && how != "none" && stats.Unresolved.Count < 20)
                    stats.Unresolved.Add(r.Ref + " refkey=" + r.RefKey + " refurl=" + r.RefUrl + " " + how);
            }
            return stats;
        }

        public sealed class Stats {
            public readonly Dictionary<string, int> How = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly List<string> Unresolved = new List<string>();
        }

        private static Record Find(string src, string rk, Dictionary<string, Dictionary<string, Record>> bySrc,
                                   Dictionary<string, List<Record>> bySrcList, out string how) {
            how = "";
            Dictionary<string, Record> m;
            bySrc.TryGetValue(src, out m);
            Record hit;
            // An exact key match takes precedence over the positional and bracket forms, so a key
            // literally named "[0]" is found first.
            if (m != null && m.TryGetValue(rk, out hit)) return hit;
            Match pm = Positional.Match(rk);
            List<Record> list;
            int idx;
            if (pm.Success && bySrcList.TryGetValue(src, out list) && int.TryParse(pm.Groups[1].Value, out idx) && idx < list.Count) {
                how = "_positional"; return list[idx];
            }
            pm = Bracketed.Match(rk);
            if (pm.Success && m != null && m.TryGetValue(pm.Groups[1].Value, out hit)) {
                how = "_bracketname"; return hit;
            }
            return null;
        }

        private static Record ParentOf(Record r, Dictionary<string, Dictionary<string, Record>> bySrc,
                                       Dictionary<string, List<Record>> bySrcList,
                                       Dictionary<string, Dictionary<string, Record>> byGroup, out string how) {
            // A record with no refkey has no parent.
            if (string.IsNullOrEmpty(r.RefKey)) { how = "none"; return null; }

            // 1. refurl: a relative path from the file that defines this record
            if (!string.IsNullOrEmpty(r.RefUrl)) {
                string srcDir = DirName(r.Src ?? "");
                string abs = NormPath(Join(srcDir, r.RefUrl));
                Dictionary<string, Record> m;
                // When a refurl is given there is no fallback to the same file or the same group.
                if (!bySrc.TryGetValue(abs, out m)) { how = "refurl_file_missing:" + abs; return null; }
                string sub;
                Record hit = Find(abs, r.RefKey, bySrc, bySrcList, out sub);
                how = hit != null ? "refurl" + sub : "refkey_missing_in_refurl";
                return hit;
            }

            // 2. no refurl: current file, then any record of the same group
            string subHow;
            Record p = Find(r.Src ?? "", r.RefKey, bySrc, bySrcList, out subHow);
            // A record naming itself is never its own parent; the search goes on to the group.
            if (p != null && !ReferenceEquals(p, r)) { how = "same_file" + subHow; return p; }

            Dictionary<string, Record> g;
            Record groupHit;
            if (byGroup.TryGetValue(r.Group, out g) && g.TryGetValue(r.RefKey, out groupHit) && !ReferenceEquals(groupHit, r)) {
                how = "same_group"; return groupHit;
            }

            how = "refkey_missing"; return null;
        }

        // the chain of parents above a record, nearest first
        public static List<Record> Chain(Record r, IList<Record> all) {
            var chain = new List<Record>();
            var seen = new HashSet<int>();
            // ParentId is used as an index into all, so it assumes Id equals the list position.
            // The seen set stops the loop on a cycle.
            while (r.ParentId >= 0) {
                Record p = all[r.ParentId];
                if (!seen.Add(p.Id)) break;
                chain.Add(p);
                r = p;
            }
            return chain;
        }
    }
}
