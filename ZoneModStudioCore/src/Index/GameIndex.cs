using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Index {
    /// <summary>
    /// Everything the workbench knows about one game, built once per game
    /// version and cached to disk: records, census, links, loc, proof.
    /// </summary>
    public sealed class GameIndex {
        public const int CacheFormat = 1;
        public const string ReaderVersions = "pak=1;cfgbin=1;resolver=1;names=1;catalog=1";

        public static readonly string[] Kinds = { "weapon", "armor", "item", "npc", "trader" };

        public string Dir;
        public Text.JObject Meta;
        public System.Func<Record, string, string> LabelOf;

        public readonly List<Record> Records = new List<Record>();
        public readonly Dictionary<string, Dictionary<string, CensusEntry>> Census =
            new Dictionary<string, Dictionary<string, CensusEntry>>(System.StringComparer.Ordinal);
        readonly Dictionary<string, Record> byRef = new Dictionary<string, Record>(System.StringComparer.Ordinal);
        readonly Dictionary<string, CfgBin> bins = new Dictionary<string, CfgBin>(System.StringComparer.Ordinal);
        readonly Dictionary<string, byte[]> binBytes = new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
        public readonly HashSet<string> DuplicateRefs = new HashSet<string>(System.StringComparer.Ordinal);
        readonly object binSync = new object();
        // lazy per-record indexes (session-local, never cached)
        Dictionary<int, List<Record>> children, reverse;
        LocTable uk, en;
        List<string> layersCache;
        GateView gateView;
        string[][] tokUk, tokEn;       // per record, per language: normalized name words
        string[] normKey, normSid;
        Dictionary<int, string> classes;
        Dictionary<int, string> slots;
        readonly object classSync = new object();

        public string ClassOf(Record r) {
            if (r == null) {
                return "other";
            }
            // The lock is released while the class is computed, because ComputeClass walks the
            // chain and may itself call into this class; two threads may both compute one record,
            // and the later write simply overwrites the earlier with the same value.
            Dictionary<int, string> cache;
            lock (classSync) {
                if (classes == null) {
                    classes = new System.Collections.Generic.Dictionary<int, string>();
                }
                cache = classes;
                string hit;
                if (cache.TryGetValue(r.Id, out hit)) {
                    return hit;
                }
            }
            string v = ComputeClass(r);
            lock (classSync) {
                cache[r.Id] = v;
            }
            return v;
        }

        /// <summary>Body or head armor, from the effective slot value.
        /// Everything else — cloaks, backpacks — is null.</summary>
        public string SlotOf(Record r) {
            if (r == null || r.Kind != "armor") {
                return null;
            }
            // Same locking pattern as ClassOf: the slot is looked up and stored under classSync
            // but computed outside it.
            lock (classSync) {
                if (slots == null) {
                    slots = new System.Collections.Generic.Dictionary<int, string>();
                }
                string hit;
                if (slots.TryGetValue(r.Id, out hit)) {
                    return hit;
                }
            }
            string raw = EffectiveLeaf(r, "ItemSlotType");
            // Only the exact Head and Body enum values map to a slot; any other or missing value
            // is cached as null, so the record is not looked at again.
            string v = raw == "EInventoryEquipmentSlot::Head" ? "helmet"
                : raw == "EInventoryEquipmentSlot::Body" ? "suit" : null;
            // Tallies are taken before the kind and sub filters below, so a chip counts rows of
            // its category even while another chip is picked; only the hit list is filtered.
            lock (classSync) {
                slots[r.Id] = v;
            }
            return v;
        }

        string ComputeClass(Record r) {
            switch (r.Kind) {
                case "weapon":
                    // Direct row first. An inheriting copy (e.g. a boss
                    // variant "WEAPON_AR_45_BOSS") names no class, so fall
                    // back to its same-named root: a RangedWeapon edited in
                    // a boss layer is still a firearm — a Melee one is not.
                    string w = ItemClasses.WeaponBySuffix(r.Key) ?? ItemClasses.WeaponBySuffix(r.Sid);
                    if (w != null) {
                        return w;
                    }
                    // A weapon copy with a different display name from its parent gets no root
                    // here and falls through to the full chain walk below.
                    Record root = SameNameAncestor(r, "en");
                    if (root != null && !object.ReferenceEquals(root, r)) {
                        string fromRoot = ItemClasses.WeaponBySuffix(root.Key);
                        if (fromRoot != null) {
                            return fromRoot;
                        }
                    }
                    // Neither the row nor its root names a class, but the
                    // ancestors may (a copy of a copy is still a firearm).
                    foreach (Record a in Resolver.Chain(r, Records)) {
                        string viaChain = ItemClasses.WeaponBySuffix(a.Key);
                        if (viaChain != null) {
                            return viaChain;
                        }
                    }
                    // No prefix anywhere on the chain -> ranged.
                    return "rifle";
                case "armor": return "armor";
                case "npc": return "npc";
                case "trader": return "trader";
                case "item": {
                    // An inheriting copy may not set its own item type, so
                    // read the effective value down the chain.
                    string itemType = EffectiveType(r);
                    // The consumable type is only read for consumables; any other item type passes
                    // null to FromItemType.
                    string consumableType = itemType == "EItemType::Consumable"
                        ? EffectiveLeaf(r, "ConsumableType") : null;
                    return ItemClasses.FromItemType(itemType, consumableType);
                }
                default: return "other";
            }
        }

        string EffectiveType(Record r) {
            if (r.Type != null) {
                return r.Type;
            }
            foreach (Record a in Resolver.Chain(r, Records)) {
                // Only ancestors in the record's own group count, so a parent in another config
                // group cannot lend its item type.
                if (a.Group == r.Group && a.Type != null) {
                    return a.Type;
                }
            }
            return null;
        }

        /// <summary>A leaf value for <paramref name="r"/> or the nearest
        /// ancestor that sets it, bounded by the resolver's depth cap.</summary>
        string EffectiveLeaf(Record r, string leaf) {
            // The record itself is tried before its ancestors, so its own non-empty value wins.
            var candidates = new List<Record> { r };
            candidates.AddRange(Resolver.Chain(r, Records));
            foreach (Record c in candidates) {
                if (c.Group != r.Group) {
                    continue;
                }
                CfgNode tree;
                // A tree that fails to parse is skipped and the next ancestor is tried, so one
                // broken bin does not hide an inherited value.
                try {
                    tree = Tree(c);
                } catch (System.Exception) {
                    continue;
                }
                string value = tree == null ? null : tree.Leaf(leaf);
                // An empty string counts as unset, so a record that blanks a leaf still inherits
                // the ancestor's value.
                if (!string.IsNullOrEmpty(value)) {
                    return value;
                }
            }
            return null;
        }

        public string BuildKey => Meta == null ? null : Meta.Str("buildKey");

        /// <summary>Add one record and keep the identity index in step.</summary>
        public void AddRecord(Record r) {
            // Id is the record's position in Records; Level, Linked, SameNameAncestor and the
            // token arrays all index by it, so records must only ever be appended here.
            r.Id = Records.Count;
            Records.Add(r);
            layersCache = null;
            children = null;
            reverse = null;
            // A later record with an existing Ref replaces the earlier one in the lookup; the Ref
            // is kept in DuplicateRefs so the clash stays visible.
            if (byRef.ContainsKey(r.Ref)) {
                DuplicateRefs.Add(r.Ref);
            }
            byRef[r.Ref] = r;
        }

        /// <summary>After bulk changes to the records list (merge edits).
        /// Rebinning keeps every cached blob addressable -- dropping it
        /// would strand Tree() forever.</summary>
        public void Reindex() {
            // The lookup is rebuilt in list order, so for a duplicated Ref the last record in
            // Records wins, the same as with AddRecord.
            byRef.Clear();
            DuplicateRefs.Clear();
            layersCache = null;
            foreach (Record r in Records) {
                if (byRef.ContainsKey(r.Ref)) {
                    DuplicateRefs.Add(r.Ref);
                }
                byRef[r.Ref] = r;
            }
            // Every lazy index keyed by Id is dropped because the merge may have moved records;
            // tokEn, normKey and normSid follow tokUk, since EnsureTokens rebuilds all four when
            // tokUk is null.
            children = null;
            reverse = null;
            tokUk = null;
            classes = null;
            slots = null;
        }

        public Record Get(string layer, string group, string key) {
            return byRef.TryGetValue(layer + ":" + group + ":" + key, out var r) ? r : null;
        }

        public Record Get(string reference) {
            return byRef.TryGetValue(reference, out var r) ? r : null;
        }

        public List<Record> Copies(string group, string key) {
            var result = new List<Record>();
            foreach (var layer in Layers()) {
                var r = Get(layer, group, key);
                if (r != null) {
                    result.Add(r);
                }
            }
            return result;
        }

        public Record Effective(string group, string key) {
            var copies = Copies(group, key);
            // Copies come in layer order, so the last copy is the one from the highest layer and
            // is taken as effective.
            return copies.Count == 0 ? null : copies[copies.Count - 1];
        }

        public List<string> Layers() {
            // An empty list is not trusted as a cache, so layers are recomputed while there are no
            // records.
            if (layersCache != null && layersCache.Count > 0) {
                return layersCache;
            }
            var layers = new List<string>();
            foreach (var r in Records) {
                if (!layers.Contains(r.Layer)) {
                    layers.Add(r.Layer);
                }
            }
            // Layers sort by pack order, and layers of equal order by ordinal name, so the order
            // stays stable across runs.
            layers.Sort((a, b) => {
                int cmp = Packs.Order(a).CompareTo(Packs.Order(b));
                return cmp != 0 ? cmp : string.CompareOrdinal(a, b);
            });
            layersCache = layers;
            return layers;
        }

        public Record FindLinkTarget(string layer, string group, string sid) {
            if (string.IsNullOrEmpty(sid)) {
                return null;
            }
            var r = Get(layer, group, sid);
            if (r != null) {
                return r;
            }
            // A lookup outside the base layer falls back to the base layer before scanning all
            // records.
            if (layer != "base") {
                r = Get("base", group, sid);
                if (r != null) {
                    return r;
                }
            }
            // The scans cover records whose Sid differs from their key: first in the asked layer,
            // then by key or Sid in any layer, taking the first in list order.
            foreach (var rec in Records) {
                if (rec.Group == group && rec.Sid == sid && rec.Layer == layer) {
                    return rec;
                }
            }
            foreach (var rec in Records) {
                if (rec.Group == group && (rec.Key == sid || rec.Sid == sid)) {
                    return rec;
                }
            }
            return null;
        }

        public List<Record> LinkedFrom(Record target) {
            if (reverse == null) {
                reverse = new Dictionary<int, List<Record>>();
                foreach (var r in Records) {
                    foreach (var l in r.Links) {
                        // Reverse links are keyed by target Id; a record that links one target
                        // through several fields is listed once.
                        if (!reverse.TryGetValue(l.Target, out var list)) {
                            list = new List<Record>();
                            reverse[l.Target] = list;
                        }
                        if (!list.Contains(r)) {
                            list.Add(r);
                        }
                    }
                }
            }
            // A record nothing links to gets a fresh empty list, not a shared one, so a caller's
            // changes do not leak into the index.
            return reverse.TryGetValue(target.Id, out var res) ? res : new List<Record>();
        }

        public List<Record> Descendants(Record r) {
            var result = new List<Record>();
            var queue = new Queue<Record>();
            queue.Enqueue(r);
            // The start record is marked seen first, so an inheritance cycle back to it cannot add
            // it to its own descendants.
            var seen = new HashSet<int> { r.Id };
            while (queue.Count > 0) {
                var cur = queue.Dequeue();
                foreach (var c in Children(cur)) {
                    if (seen.Add(c.Id)) {
                        result.Add(c);
                        queue.Enqueue(c);
                    }
                }
            }
            return result;
        }

        public List<Record> Children(Record r) {
            if (children == null) {
                children = new Dictionary<int, List<Record>>();
                foreach (var c in Records) {
                    // A negative ParentId marks a root, which is nobody's child.
                    if (c.ParentId >= 0) {
                        if (!children.TryGetValue(c.ParentId, out var list)) {
                            list = new List<Record>();
                            children[c.ParentId] = list;
                        }
                        list.Add(c);
                    }
                }
            }
            return children.TryGetValue(r.Id, out var res) ? res : new List<Record>();
        }

        public Record Linked(Record r, string field) {
            foreach (var l in r.Links) {
                if (l.Field == field) {
                    // Only the first link on the given field is followed.
                    return Records[l.Target];
                }
            }
            return null;
        }

        // ------------------------------------------------------------ bins

        public string BinFile(string layer, string group) =>
            Path.Combine(Dir, "bins", layer, group.Replace('/', '\\') + ".cfg.bin");

        public byte[] BinBytes(string layer, string group) {
            lock (binSync) {
                // This lock is re-entered from Bin, which already holds binSync; Monitor locks are
                // re-entrant, so the nested call does not deadlock.
                string key = layer + ":" + group;
                if (!binBytes.TryGetValue(key, out var b)) {
                    string path = BinFile(layer, group);
                    if (!File.Exists(path)) {
                        // A missing file is not cached, so a bin written to disk later is found on
                        // the next call.
                        return null;
                    }
                    b = File.ReadAllBytes(path);
                    binBytes[key] = b;
                }
                return b;
            }
        }

        public void PutBin(string layer, string group, byte[] data, CfgBin parsed) {
            lock (binSync) {
                binBytes[layer + ":" + group] = data;
                // Raw bytes and the parsed form are replaced together so BinBytes and Bin keep
                // agreeing for this layer and group.
                bins[layer + ":" + group] = parsed;
            }
        }

        public CfgBin Bin(string layer, string group) {
            lock (binSync) {
                string key = layer + ":" + group;
                if (!bins.TryGetValue(key, out var b)) {
                    var data = BinBytes(layer, group);
                    if (data == null) {
                        return null;
                    }
                    // The source name passed to the parser uses '/' between layer and group, while
                    // the cache key uses ':'.
                    b = CfgBin.Parse(data, layer + "/" + group);
                    bins[key] = b;
                }
                return b;
            }
        }

        public string ProjectVersion {
            get {
                var game = Meta == null ? null : Meta.Obj("game");
                return game == null ? null : game.Str("projectVersion");
            }
        }

        public string Placement { get; set; }

        public GateView GatesFor(string placement) {
            lock (binSync) {
                if (gateView == null) {
                    // The top gate view is built once per index and reused for every placement
                    // until the setter replaces it.
                    gateView = Gates.For(ProjectVersion, "top", null);
                }
                return gateView.Placed(placement);
            }
        }

        public GateView GateView {
            get {
                return GatesFor(Placement);
            }
            set {
                lock (binSync) {
                    gateView = value;
                }
            }
        }

        public string BinSha256(string layer, string group) {
            // A hash stored in the metadata is preferred; the bytes are only read and hashed when
            // none is stored.
            var shas = Meta == null ? null : Meta.Obj("binSha256");
            string existing = shas == null ? null : shas.Str(layer + ":" + group);
            if (existing != null) {
                return existing;
            }
            var data = BinBytes(layer, group);
            return data == null ? null : Archive.Hex.Sha256(data);
        }

        public CfgNode Tree(Record r) {
            var bin = Bin(r.Layer, r.Group);
            return bin == null ? null : bin.ReadRoot(r.RootIndex);
        }

        // ------------------------------------------------------------ loc

        public LocTable Loc(string lang) {
            // Any language other than "uk" gets the English table.
            if (lang == "uk") {
                if (uk == null) {
                    uk = LocTable.Load(Path.Combine(Dir, "loc", "uk.tbl"));
                }
                return uk;
            }
            if (en == null) {
                en = LocTable.Load(Path.Combine(Dir, "loc", "en.tbl"));
            }
            return en;
        }

        /// <summary>Tests and merge edits swap in a hand-built dictionary.</summary>
        public void PutLoc(LocTable u, LocTable e) {
            uk = u;
            en = e;
        }

        public CensusEntry CensusFor(string group, IList<string> path) {
            if (!Census.TryGetValue(group, out var paths)) {
                return null;
            }
            return paths.TryGetValue(CensusPath(path), out var e) ? e : null;
        }

        /// <summary>Canonical census path: every numeric index segment folds to
        /// <c>[*]</c> so paths through different elements of a list merge.</summary>
        public static string CensusPath(IList<string> path) {
            var sb = new System.Text.StringBuilder();
            foreach (var seg in path) {
                sb.Append('/');
                sb.Append(IsIndexKey(seg) ? "[*]" : seg);
            }
            return sb.ToString();
        }

        public static bool IsIndexKey(string name) {
            // Needs at least one digit between the brackets, so "[]" is not an index and "[-1]" is
            // not either.
            if (name.Length < 3 || name[0] != '[' || name[name.Length - 1] != ']') {
                return false;
            }
            for (int i = 1; i < name.Length - 1; i++) {
                if (name[i] < '0' || name[i] > '9') {
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------ search

        public static string Normalize(string s) {
            if (s == null) {
                return "";
            }
            var sb = new System.Text.StringBuilder(s.Length);
            // Lower-casing comes first, so the folding below only has to deal with lower-case
            // Cyrillic.
            string lower = s.ToLowerInvariant();
            foreach (char c in lower) {
                // Spaces, hyphens, apostrophes, quotes, underscores and dots are dropped, so
                // "AK-74" and "ak 74" normalize alike.
                if (c == ' ' || c == '\u00A0' || c == '-' || c == '\'' || c == 'ʼ'
                    || c == '’' || c == '«' || c == '»' || c == '"' || c == '_' || c == '.') {
                    continue;
                }
                sb.Append(FoldLookalike(c));
            }
            return sb.ToString();
        }

        public static char FoldLookalike(char c) {
            switch (c) {
                // Each Cyrillic letter is folded to the Latin letter it looks like, so a name
                // typed in the wrong layout still matches, e.g. Cyrillic "ак" becomes Latin "ak".
                case 'а': return 'a';
                case 'в': return 'b';
                case 'е': return 'e';
                case 'і': return 'i';
                case 'к': return 'k';
                case 'м': return 'm';
                case 'н': return 'h';
                case 'о': return 'o';
                case 'р': return 'p';
                case 'с': return 'c';
                case 'т': return 't';
                case 'у': return 'y';
                case 'х': return 'x';
                default: return c;
            }
        }

        /// <summary>Topmost same-named ancestor of an inheriting copy, for a
        /// search hit to show under. Null when the row is itself
        /// a root, or its display name differs from every ancestor's.</summary>
        public Record SameNameAncestor(Record r, string lang) {
            if (r == null || (r.NameUk == null && r.NameEn == null)) {
                return null;
            }
            string name = Normalize(r.Display(lang));
            Record best = null;
            int pid = r.ParentId;
            int hops = 0;
            // The walk stops after 64 hops or on an out-of-range ParentId, so a cyclic or broken
            // parent chain cannot loop forever.
            while (pid >= 0 && pid < Records.Count && hops++ < 64) {
                var anc = Records[pid];
                if (anc.Group == r.Group && (anc.NameUk != null || anc.NameEn != null)
                    && Normalize(anc.Display(lang)) == name) {
                    best = anc; // walking up, so the topmost wins
                }
                pid = anc.ParentId;
            }
            return best;
        }

        /// <summary>Descendants sharing the row's exact name (document order),
        /// so the user can reach every layer-local override of a root hit.
        /// Only asked for on demand -- never per row of a list.</summary>
        public List<Record> SameNameInheritors(Record r, string lang) {
            var result = new List<Record>();
            if (r == null || (r.NameUk == null && r.NameEn == null)) {
                return result;
            }
            string name = Normalize(r.Display(lang));
            foreach (var c in Descendants(r)) {
                if (c.Group == r.Group && (c.NameUk != null || c.NameEn != null)
                    && Normalize(c.Display(lang)) == name) {
                    result.Add(c);
                }
            }
            return result;
        }

        public List<Hit> Search(string query, string kind, bool technical, string lang, int max, out bool more) {
            var r = Find(query, kind, null, technical, lang, max);
            more = r.More;
            return r.Hits;
        }

        /// <summary>Resolve a "LAYER:GROUP:KEY", "GROUP:KEY" or bare key
        /// reference to concrete records. A bare key is looked up in the item,
        /// NPC and trade prototypes first, then in every group.</summary>
        public List<Record> ResolveRecordRef(string text) {
            var result = new List<Record>();
            var parts = text.Split(':');
            if (parts.Length == 3) {
                var r = Get(parts[0], parts[1], parts[2]);
                if (r != null) {
                    result.Add(r);
                }
                return result;
            }
            if (parts.Length == 2) {
                foreach (var r in Copies(parts[0], parts[1])) {
                    result.Add(r);
                }
                return result;
            }
            var groups = new[] { "ItemPrototypes", "ObjPrototypes", "TradePrototypes" };
            foreach (var group in groups) {
                foreach (var r in Copies(group, text)) {
                    // In ObjPrototypes a bare key only counts when it names an NPC; other object
                    // prototypes are skipped.
                    if (group != "ObjPrototypes" || r.Kind == "npc") {
                        result.Add(r);
                    }
                }
                // The first group with a match ends the search, so a key in several groups
                // resolves to the earliest group in this list.
                if (result.Count > 0) {
                    return result;
                }
            }
            foreach (var r in Records) {
                if (r.Key == text) {
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>Call after the names or labels behind the records change:
        /// the search tokens are rebuilt on the next search.</summary>
        public void NamesChanged() {
            tokUk = null;
        }

        void EnsureTokens() {
            // The cache is rebuilt when the record count changes as well as after NamesChanged,
            // because a record added since the last build has no token row and Level indexes these
            // arrays by Id.
            if (tokUk != null && tokUk.Length == Records.Count) {
                return;
            }
            int n = Records.Count;
            tokUk = new string[n][];
            tokEn = new string[n][];
            normKey = new string[n];
            normSid = new string[n];
            var label = this.LabelOf;
            for (int i = 0; i < n; i++) {
                var r = Records[i];
                var uk = Words.Tokens(r.NameUk, Normalize);
                var en = Words.Tokens(r.NameEn, Normalize);
                // The label stands in only when a record has no name in either language.
                if (label != null && r.NameUk == null && r.NameEn == null) {
                    // a record with no names of its own takes its label
                    uk = Words.Tokens(label(r, "uk"), Normalize);
                    en = Words.Tokens(label(r, "en"), Normalize);
                }
                // a trader is also found by its search text
                if (r.Kind == "trader") {
                    foreach (var t in Words.Tokens(TraderLabels.SearchText(r, "uk"), Normalize)) {
                        // Search text is added without repeating a word the name already has.
                        if (!uk.Contains(t)) {
                            uk.Add(t);
                        }
                    }
                    foreach (var t in Words.Tokens(TraderLabels.SearchText(r, "en"), Normalize)) {
                        if (!en.Contains(t)) {
                            en.Add(t);
                        }
                    }
                }
                tokUk[i] = uk.ToArray();
                tokEn[i] = en.ToArray();
                normKey[i] = Normalize(r.Key);
                normSid[i] = Normalize(r.Sid);
            }
        }

        static bool ExactTokens(string[] name, List<string> q) {
            if (name.Length != q.Count) {
                return false;
            }
            for (int i = 0; i < name.Length; i++) {
                if (name[i] != q[i]) {
                    return false;
                }
            }
            return true;
        }

        static bool PrefixTokens(string[] name, List<string> q) {
            if (q.Count == 0 || name.Length < q.Count) {
                return false;
            }
            // Every query word but the last has to match the name word in the same position
            // exactly; the last only has to begin it, e.g. "ak 7" matches "ak 74u".
            for (int i = 0; i < q.Count - 1; i++) {
                if (name[i] != q[i]) {
                    return false;
                }
            }
            return name[q.Count - 1].StartsWith(q[q.Count - 1], System.StringComparison.Ordinal);
        }

        /// <summary>Every query word is some name word's prefix; the words
        /// listed in <paramref name="skip"/> are only a hint, not required.</summary>
        static bool AllStartWords(string[] name, List<string> q, HashSet<int> skip) {
            if (q.Count == 0 || name.Length == 0) {
                return false;
            }
            // Each name word can back only one query word, so "ak ak" does not match a name with a
            // single "ak".
            var used = new bool[name.Length];
            for (int i = 0; i < q.Count; i++) {
                if (skip != null && skip.Contains(i)) {
                    continue;
                }
                bool found = false;
                for (int j = 0; j < name.Length && !found; j++) {
                    if (!used[j] && name[j].StartsWith(q[i], System.StringComparison.Ordinal)) {
                        used[j] = true;
                        found = true;
                    }
                }
                if (!found) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Every query word, at least three letters long, occurs
        /// INSIDE some name word.</summary>
        static bool AllInsideWords(string[] name, List<string> q) {
            if (q.Count == 0 || name.Length == 0) {
                return false;
            }
            foreach (var w in q) {
                // A query word shorter than three letters fails the whole check instead of being
                // skipped.
                if (w.Length < 3) {
                    return false;
                }
                bool found = false;
                foreach (var nm in name) {
                    if (nm.IndexOf(w, System.StringComparison.Ordinal) >= 0) {
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    return false;
                }
            }
            return true;
        }

        public sealed class Hit {
            public Record Record;
            public int Score;
            /// <summary>1 when the row is an inheriting copy (layer-local
            /// override) of another row with the same name; such a copy
            /// sorts behind the root it came from.</summary>
            public int Variant;
        }

        public SearchResult Find(string query, string kind, string sub, bool technical, string lang, int max) {
            EnsureTokens();
            var result = new SearchResult();
            foreach (var k in Kinds) {
                result.Counts[k] = 0;
            }
            result.Counts["all"] = 0;
            foreach (var chip in ItemClasses.SubChips) {
                result.SubCounts[chip] = 0;
            }
            var q = Words.Tokens(query, Normalize);
            string qj = Normalize(query);
            bool emptyQuery = qj.Length == 0;

            // alias expansion: a term an alias names (a brand of a
            // class) finds the whole class, as a ranked tier below exact matches
            var aliasIds = new HashSet<int>();
            var classSet = new HashSet<string>(System.StringComparer.Ordinal);
            var classTokens = new HashSet<int>(); // query tokens the classes explain
            if (!emptyQuery) {
                // a catalogued alias names a whole class
                foreach (var e in Aliases.Entries()) {
                    // An alias only applies when one of its words equals the whole normalized
                    // query, not a single query word.
                    if (!e.Words.Contains(qj)) {
                        continue;
                    }
                    foreach (var r in this.Records) {
                        if (Aliases.Matches(e, r)) {
                            aliasIds.Add(r.Id);
                        }
                    }
                }
                // the whole query as one term first, else each word on its own
                var wholeClass = Aliases.ClassesFor(qj);
                // Class lookup for the whole query wins over per-word lookup; on a hit every query
                // word counts as explained by a class.
                if (wholeClass != null) {
                    classSet.UnionWith(wholeClass);
                    for (int i = 0; i < q.Count; i++) {
                        classTokens.Add(i);
                    }
                } else {
                    for (int i = 0; i < q.Count; i++) {
                        var inside = Aliases.ClassesFor(q[i]);
                        if (inside != null) {
                            classSet.UnionWith(inside);
                            classTokens.Add(i);
                        }
                    }
                }
            }

            bool typedKind = kind != null && kind != "all";
            bool typedSub = typedKind && kind == "item" && !string.IsNullOrEmpty(sub) && sub != "all";
            var label = this.LabelOf;

            for (int i = 0; i < this.Records.Count; i++) {
                var r = Records[i];
                // A row is projected when a query is typed and only its label gives it a name;
                // such a row is searched even if it is hidden or of an unlisted kind.
                bool projected = !emptyQuery && label != null && r.NameUk == null && r.NameEn == null
                    && r.Kind != "trader" && !string.IsNullOrEmpty(label(r, lang));
                if (!technical && r.Hidden && !projected) {
                    continue;
                }
                if (System.Array.IndexOf(Kinds, r.Kind) < 0 && !technical && !projected) {
                    continue;
                }
                // An empty query scores every surviving row 0, so the list order then rests on
                // variant, class, layer order and the display name.
                int score = emptyQuery ? 0 : Level(r, q, qj, lang, aliasIds, classSet, classTokens, technical);
                if (score < 0) {
                    continue;
                }
                // tallies come from the SAME candidate set as the hits, so a chip
                // can never promise a group the list does not contain
                string kind2 = r.Kind ?? "other";
                int t1;
                result.Counts.TryGetValue(kind2, out t1);
                result.Counts[kind2] = t1 + 1;
                result.Counts["all"] = result.Counts["all"] + 1;
                Record root = SameNameAncestor(r, lang) ?? r;
                // A hidden root is not shown outside technical mode, so the row groups under
                // itself.
                if (!technical && root.Hidden) {
                    root = r;
                }
                string chip2 = null;
                if (kind2 == "item") {
                    chip2 = ItemClasses.SubChip(ClassOf(r));
                    // Every chip SubChip returns is assumed to be seeded in SubCounts above; this
                    // indexer throws on any other chip.
                    result.SubCounts[chip2] = result.SubCounts[chip2] + 1;
                }
                foreach (var groupKey in new[] { kind2, "all", chip2 == null ? null : "sub:" + chip2 }) {
                    if (groupKey != null) {
                        HashSet<int> set;
                        if (!result.GroupRoots.TryGetValue(groupKey, out set)) {
                            set = new HashSet<int>();
                            result.GroupRoots[groupKey] = set;
                        }
                        set.Add(root.Id);
                    }
                }
                // the kind is a CATEGORY membership filter even for an empty
                // query: clicking a kind chip names ARMOR, so WEAPON rows
                // must not replace it. No string search on this path
                if (!emptyQuery || typedKind) {
                    // the kind is a category membership filter even for an
                    // empty query, so the hit list and the picked chip can
                    // only ever disagree on purpose (query text still narrows)
                    if (typedKind && kind2 != kind) {
                        continue;
                    }
                    if (typedSub && chip2 != sub) {
                        continue;
                    }
                    result.Hits.Add(new Hit {
                        Record = r, Score = score * 100 + Packs.Order(r.Layer),
                        Variant = SameNameAncestor(r, lang) != null ? 1 : 0
                    });
                }
            }
            // primary key is the MATCH (score), not the provenance (mod layer)
            result.Hits.Sort((a, b) => {
                // The tier is compared first, then variant and class, and only after those the
                // layer order, so a better text match always outranks a later layer.
                int score = (a.Score / 100).CompareTo(b.Score / 100);
                if (score != 0) return score;
                // a same-named copy lists BEHIND the root it copies, both
                // equal in basis -- never ahead of it
                score = a.Variant.CompareTo(b.Variant);
                if (score != 0) return score;
                // rows of the "info" class go after the others
                score = (ClassOf(a.Record) == "info" ? 1 : 0).CompareTo(ClassOf(b.Record) == "info" ? 1 : 0);
                if (score != 0) return score;
                score = (a.Score % 100).CompareTo(b.Score % 100);
                if (score != 0) return score;
                // For an empty query the "match" is no text match at all, so
                // the sort must be alphabetical on the display name -- the
                // first screen is a rubricator, not a parser log.
                if (emptyQuery) {
                    score = string.Compare(a.Record.Display(lang), b.Record.Display(lang),
                        System.StringComparison.CurrentCultureIgnoreCase);
                    if (score != 0) return score;
                }
                // Same match in the same mod: shorter key first, then by key.
                score = a.Record.Key.Length.CompareTo(b.Record.Key.Length);
                return score != 0 ? score : string.CompareOrdinal(a.Record.Key, b.Record.Key);
            });
            // Hits are trimmed after sorting, so the kept rows are the best max; max 0 keeps none
            // and only sets More, which is how KindCounts gets counts alone.
            if (result.Hits.Count > max) {
                result.More = true;
                result.Hits.RemoveRange(max, result.Hits.Count - max);
            }
            // corrective suggestions only for the common, cheap edits --
            // a dropped letter or a swapped pair
            if (!emptyQuery && result.Count("all") == 0 && qj.Length >= 3) {
                Suggest(q, lang, technical, result.Suggestions);
            }
            return result;
        }

        /// <summary>Match level; -1 rejects. Tiers: 0 key or sid
        /// · 1 name in the chosen language · 2 name in the other language
        /// · 3 the query is a class the record belongs to · 4 start of the
        /// chosen-language name · 5 an alias names the record · 6 every word
        /// starts a separate name word · 7 start of the other-language name,
        /// or its words · 8 the same with class words skipped · 9 every word
        /// inside a name word · 10 raw substring of key or sid.</summary>
        int Level(Record r, List<string> q, string qj, string lang, HashSet<int> aliasIds,
                  HashSet<string> classSet, HashSet<int> classTokens, bool technical) {
            int id = r.Id;
            var pri = lang == "uk" ? tokUk[id] : tokEn[id];
            var alt = lang == "uk" ? tokEn[id] : tokUk[id];
            // A record with no name in the chosen language is matched on the other language as if
            // it were the chosen one.
            if (pri.Length == 0) {
                pri = alt;
                alt = new string[0];
            }
            string key = normKey[id], sid = normSid[id];
            // An empty Sid must not match; an empty normalized query never gets here, since Find
            // scores it 0 without calling Level.
            if (key == qj || (sid.Length > 0 && sid == qj)) {
                return 0;
            }
            if (pri.Length > 0) {
                if (ExactTokens(pri, q) || string.Join("", pri) == qj) {
                    return 1;
                }
            }
            if (alt.Length > 0) {
                if (ExactTokens(alt, q) || string.Join("", alt) == qj) {
                    return 2;
                }
            }
            // A query that IS its class is "considered", a term lower than a
            // phrase a name has. Every query word must be
            // explained by some class; otherwise the word is a phrase and
            // the name has to carry it.
            bool wholeClassQuery = classSet.Count > 0 && q.Count > 0 && classTokens.Count == q.Count;
            bool inClass = classSet.Count > 0 && classSet.Contains(ClassOf(r));
            if (wholeClassQuery && inClass) {
                return 3;
            }
            // a word the record's class cannot explain is a PHRASE the name has
            // to carry: phrase tiers first, class tiers after
            if (PrefixTokens(pri, q) || (pri.Length > 0 && pri[0].StartsWith(qj, System.StringComparison.Ordinal))) {
                return 4;
            }
            if (aliasIds.Contains(id)) {
                return 5; // a texted brand/slug is NAMED, not considered
            }
            if (AllStartWords(pri, q, null)) {
                return 6;
            }
            if (PrefixTokens(alt, q) || AllStartWords(alt, q, null)) {
                return 7;
            }
            if (inClass) {
                if (AllStartWords(pri, q, classTokens) || AllStartWords(alt, q, classTokens)) {
                    return 8;
                }
            }
            if (AllInsideWords(pri, q) || AllInsideWords(alt, q)) {
                return 9;
            }
            // Raw key substrings are allowed from two characters in technical mode and from four
            // otherwise.
            if (technical ? qj.Length >= 2 : qj.Length >= 4) {
                if (key.IndexOf(qj, System.StringComparison.Ordinal) >= 0
                    || (sid.Length > 0 && sid.IndexOf(qj, System.StringComparison.Ordinal) >= 0)) {
                    return 10;
                }
            }
            return -1;
        }

        void Suggest(List<string> q, string lang, bool technical, List<string> into) {
            var found = new List<KeyValuePair<int, string>>();
            // Names that differ only in case are suggested once.
            var seen = new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            foreach (var r in this.Records) {
                if (!technical && r.Hidden) {
                    continue;
                }
                if (System.Array.IndexOf(Kinds, r.Kind) < 0) {
                    continue;
                }
                var pri = lang == "uk" ? tokUk[r.Id] : tokEn[r.Id];
                var alt = lang == "uk" ? tokEn[r.Id] : tokUk[r.Id];
                int score = Close(pri, q);
                if (score < 0) {
                    score = Close(alt, q);
                }
                if (score < 0) {
                    continue;
                }
                string shown = r.Display(lang);
                if (!seen.Add(shown)) {
                    continue;
                }
                // Distance is the main key and shown length the tie-break, e.g. distance 1 and 12
                // letters give 1012; the length is capped at 999 so it never spills into the
                // distance.
                found.Add(new KeyValuePair<int, string>(score * 1000 + System.Math.Min(999, shown.Length), shown));
            }
            found.Sort((a, b) => a.Key == b.Key ? string.Compare(a.Value, b.Value, System.StringComparison.CurrentCultureIgnoreCase) : a.Key.CompareTo(b.Key));
            // At most three suggestions are added, and fewer if the list already has some.
            for (int i = 0; i < found.Count && into.Count < 3; i++) {
                into.Add(found[i].Value);
            }
        }

        /// <summary>Smallest total distance, each word matched to its closest
        /// name word; -1 when any word is nowhere near: one edit
        /// for a word up to 4 letters, two after that.</summary>
        static int Close(string[] name, List<string> q) {
            if (name.Length == 0 || q.Count == 0) {
                return -1;
            }
            int total = 0;
            foreach (var word in q) {
                // Budget is one edit for words up to four letters and two for longer ones, e.g.
                // "rifel" may be two edits from "rifle".
                int budget = word.Length <= 4 ? 1 : 2;
                int best = budget + 1;
                foreach (var nm in name) {
                    // a name word much longer than the typed word is also
                    // compared by its leading part, one letter longer
                    var part = nm.Length > word.Length + budget ? nm.Substring(0, word.Length + 1) : nm;
                    int d = System.Math.Min(Fuzzy.Distance(word, nm, budget), Fuzzy.Distance(word, part, budget));
                    if (d < best) {
                        best = d;
                    }
                }
                // One word beyond its budget rejects the whole name.
                if (best > budget) {
                    return -1;
                }
                total += best;
            }
            return total;
        }

        /// <summary>One pass with an empty query, counting every category so
        /// the filter labels show the real totals.</summary>
        public SearchResult KindCounts(bool technical, string lang) {
            return Find("", "all", null, technical, lang, 0);
        }
    }
}
