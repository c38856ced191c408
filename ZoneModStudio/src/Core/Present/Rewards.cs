/*
 * Builds the quest-reward page from a GameIndex. Build makes a quest for each prefix from the
 * numbered variant keys. A second pass puts each remaining reward record beside its quest, or in
 * Others when no quest has that prefix. Fill reads each record's generator tree into money bounds
 * and item rolls, and TitleOf finds titles in the uk and en journal entries. All keeps one book
 * per index, and Attach uses that book to write search names onto unnamed records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // Quest-end reward tables. A quest's variants are keyed
    // <prefix>_reward_varNN[_<tail>]: each an ItemGeneratorPrototypes node with a
    // money roll and item rolls with a Chance. Extras sit beside them without varNN.
    public static class Rewards
    {
        // The generator prototype kind and its tree root.
        public const string Group = "ItemGeneratorPrototypes";

        // A quest-reward table: its key says so and it is really an item generator.
        public static bool IsRewardKey(string key) { return key != null && key.IndexOf("reward", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// The group must match and the key must contain "reward" in any case. Index keys, as
        /// GameIndex.IsIndexKey judges them, are excluded.
        /// </summary>
        public static bool IsRewardRecord(Record r)
        {
            return r != null && r.Group == Group && IsRewardKey(r.Key) && !GameIndex.IsIndexKey(r.Key);
        }

        /// <summary>
        /// The lazy prefix takes the shortest text that lets the rest match. For example,
        /// "SSV_Mouth_reward_var01_main" gives p "SSV_Mouth", n "01" and tail "_main".
        /// </summary>
        static readonly Regex Variant = new Regex(
            @"^(?<p>.+?)_reward_var(?<n>\d+)(?<tail>_.+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A varNN key matches this pattern too, so Build tries TryVariant first and only unmatched
        /// keys reach TryExtra.
        /// </summary>
        static readonly Regex ExtraRx = new Regex(
            @"^(?<p>.+?)_reward_(?<label>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // prefix, variant number, ending after it - "main" in SSV_Mouth_reward_var01_main
        public static bool TryVariant(string key, out string prefix, out int number, out string tail)
        {
            prefix = tail = null; number = 0;
            var m = Variant.Match(key ?? "");
            if (!m.Success) return false;
            prefix = m.Groups["p"].Value;
            // When the digits overflow an int, TryParse fails and leaves number at 0.
            int.TryParse(m.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
            // The leading underscore is cut off the tail.
            tail = m.Groups["tail"].Success ? m.Groups["tail"].Value.Substring(1) : null;
            return true;
        }

        // An extra in a quest's own namespace. The label is whatever follows "_reward_".
        public static bool TryExtra(string key, out string prefix, out string label)
        {
            prefix = label = null;
            var m = ExtraRx.Match(key ?? "");
            if (!m.Success) return false;
            prefix = m.Groups["p"].Value;
            label = m.Groups["label"].Value;
            return true;
        }

        /// <summary>
        /// Money takes one of these as its multiplier; HardMoney passes the 0.75 entry.
        /// </summary>
        public static readonly double[] Difficulty = { 1.35, 1.00, 0.75, 0.55 };

        /// <summary>
        /// Tested against the part of a journal key after "sid_journal_&lt;prefix&gt;_", such as
        /// "C2_Name" or "C2_Journal_Name".
        /// </summary>
        static readonly Regex Chapter = new Regex(@"^C\d+_(Journal_)?Name$", RegexOptions.CultureInvariant);
        static readonly Regex CodeToken = new Regex(@"^[A-Z]{1,4}\d+[A-Z]?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Splits where a lowercase letter or digit meets a capital, and before the last capital of
        /// a run that is followed by lowercase, so "BarmenLetter" becomes "Barmen" and "Letter".
        /// </summary>
        static readonly Regex Camel = new Regex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.CultureInvariant);

        // English wording of a reward label: M9B1_BarmenLetter -> "Barmen letter", code "M9B1".
        // Null when there is nothing left once the code has gone.
        static readonly HashSet<string> Dropped = new HashSet<string>(new[] { "Reward", "Rewards", "Stash" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Code tokens are collected only until the first word is kept, whether they are whole
        /// parts or camel pieces. The first word keeps its case, later all-capital words stay as
        /// they are, and other words are lowercased. For example, "RB1_GasMask" gives code "RB1"
        /// and "Gas mask".
        /// </summary>
        public static string Human(string label, out string code)
        {
            code = null;
            if (string.IsNullOrEmpty(label)) return null;
            var code_ = new List<string>();
            var words = new List<string>();
            foreach (var part in label.Split('_'))
            {
                if (part.Length == 0) continue;
                // a code leads the label: M9B1, X05B1, RB1_Gas
                if (words.Count == 0 && CodeToken.IsMatch(part)) { code_.Add(part); continue; }
                foreach (var w in Camel.Split(part))
                {
                    if (w.Length == 0 || Dropped.Contains(w)) continue;
                    if (CodeToken.IsMatch(w) && words.Count == 0) { code_.Add(w); continue; }
                    words.Add(words.Count == 0 ? w : (w.ToUpperInvariant() == w ? w : w.ToLowerInvariant()));
                }
            }
            // Code pieces are joined with "_"; with none found the code is null.
            code = code_.Count == 0 ? null : string.Join("_", code_.ToArray());
            return words.Count == 0 ? null : string.Join(" ", words.ToArray());
        }

        // A main story line: the prefix carries _MQ or starts with MQ.
        public static bool IsMain(string prefix)
        {
            return prefix != null && (prefix.IndexOf("_MQ", StringComparison.OrdinalIgnoreCase) >= 0
                || prefix.StartsWith("MQ", StringComparison.OrdinalIgnoreCase));
        }

        // The money amount at a difficulty multiplier; Hard is 0.75.
        public static long HardMoney(long m) { return Money(m, 0.75d); }
        public static long Money(long m, double mult)
        {
            // Rounds half up in doubled units, which is floor(2*mult*m + 1) halved. For m=100 at
            // 0.75: 150+1=151, halved to 75. For m=3: 4.5+1 floors to 5, halved to 2. A doubled
            // result below 2, including any negative amount, gives 0.
            long v = (long)Math.Floor(2d * mult * m + 0.5d + 0.5d);
            return v < 2L ? 0L : v >> 1;
        }

        // The journal titles of one language table, by sid.
        public static TitleIndex Titles(LocTable t)
        {
            // Only non-blank sid_journal_ entries are kept. The keys are sorted
            // case-insensitively, so TitleOf's chapter scan returns the first chapter key in that
            // order.
            var idx = new TitleIndex();
            if (t == null) return idx;
            foreach (var e in t.Map)
                if (e.Key.StartsWith("sid_journal_", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(e.Value))
                {
                    idx.Exact[e.Key] = e.Value;
                    idx.Keys.Add(e.Key);
                }
            idx.Keys.Sort(StringComparer.OrdinalIgnoreCase);
            return idx;
        }

        // A quest's title by its prefix: the journal name, the DLC journal name, a chapter
        // name, then a supack name. kind says which one matched.
        public static string TitleOf(TitleIndex idx, string prefix, out string kind)
        {
            // For prefix X the lookups run in this order: sid_journal_X_Name, then
            // sid_journal_X_Journal_Name, then the first sorted sid_journal_X_ key whose rest is a
            // chapter name, then sid_journal_supack_X_Name.
            kind = "none";
            if (idx == null || string.IsNullOrEmpty(prefix)) return null;
            string s;
            if (idx.Exact.TryGetValue("sid_journal_" + prefix + "_Name", out s)) { kind = "journal"; return s.Trim(); }
            if (idx.Exact.TryGetValue("sid_journal_" + prefix + "_Journal_Name", out s)) { kind = "journalDlc"; return s.Trim(); }
            var head = "sid_journal_" + prefix + "_";
            foreach (var k in idx.Keys)
                if (k.StartsWith(head, StringComparison.OrdinalIgnoreCase) && Chapter.IsMatch(k.Substring(head.Length)))
                {
                    kind = "chapter";
                    return idx.Exact[k].Trim();
                }
            if (idx.Exact.TryGetValue("sid_journal_supack_" + prefix + "_Name", out s)) { kind = "supack"; return s.Trim(); }
            return null;
        }

        // --- the page -----------------------------------------------------

        // The reward book, built once per index and kept with it.
        public static RewardBook All(GameIndex gi)
        {
            // A null index gets a fresh empty book, and that book is not cached.
            if (gi == null) return new RewardBook();
            RewardBook b;
            var g = Gate;
            // Build runs outside the lock, so two callers can both build. The second one to store
            // finds the first book and returns it, so every caller ends up with one instance.
            lock (g) { if (Books.TryGetValue(gi, out b)) return b; }
            b = Build(gi);
            lock (g) { if (!Books.TryGetValue(gi, out var prev)) { Books.Add(gi, b); prev = b; } return prev; }
        }
        static readonly object Gate = new object();
        /// <summary>
        /// An entry can be collected once its index is no longer referenced.
        /// </summary>
        static readonly ConditionalWeakTable<GameIndex, RewardBook> Books = new ConditionalWeakTable<GameIndex, RewardBook>();

        public static RewardBook Build(GameIndex gi)
        {
            var b = new RewardBook();
            var prefixes = new Dictionary<string, RewardQuest>(StringComparer.OrdinalIgnoreCase);
            // Non-variant records wait until every prefix is known, so an extra joins its quest
            // whatever the record order.
            var pending = new List<Record>();
            foreach (var r in gi.Records)
            {
                if (!IsRewardRecord(r)) continue;
                b.Roots++;
                string prefix, tail;
                int n;
                if (!TryVariant(r.Key, out prefix, out n, out tail)) { pending.Add(r); continue; }
                RewardQuest q;
                if (!prefixes.TryGetValue(prefix, out q))
                {
                    q = new RewardQuest { Prefix = prefix, Main = IsMain(prefix) };
                    prefixes[prefix] = q;
                    b.Quests.Add(q);
                }
                q.Variants.Add(Fill(gi, new RewardVariant { Record = r, Number = n, Tail = tail }));
            }
            foreach (var r in pending)
            {
                string prefix, label;
                RewardQuest q;
                string code;
                // the quest's own extra -> its variant list; the rest -> the others list
                if (TryExtra(r.Key, out prefix, out label) && prefixes.TryGetValue(prefix, out q))
                    q.Variants.Add(Fill(gi, new RewardVariant { Record = r, Extra = true, Label = label, Human = Human(label, out code) }));
                else
                {
                    var h = Human(r.Key, out code);
                    b.Others.Variants.Add(Fill(gi, new RewardVariant { Record = r, Extra = true, Label = r.Key, Human = h, Code = code }));
                }
            }
            TitleIndex uk = null, en = null;
            // If either table throws, the titles left null make TitleOf return null, and the
            // quests stay untitled.
            try { uk = Titles(gi.Loc("uk")); en = Titles(gi.Loc("en")); }
            catch (Exception ex) { Log.Warn("quest rewards: titles not read: " + ex.Message); }
            // Quests that share a title are numbered in the order of their prefixes.
            var byTitle = new Dictionary<string, List<RewardQuest>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var q in b.Quests)
            {
                string kindUk, kindEn;
                q.TitleUk = TitleOf(uk, q.Prefix, out kindUk);
                q.TitleEn = TitleOf(en, q.Prefix, out kindEn);
                // The Ukrainian match kind wins when it found anything.
                q.TitleKind = kindUk != "none" ? kindUk : kindEn;
                // Numbered variants come before extras, then the order runs by Packs.Order of the
                // layer, then by number, then by key in ordinal order.
                q.Variants.Sort((x, y) =>
                {
                    int c = x.Extra.CompareTo(y.Extra);
                    if (c != 0) return c;
                    c = Packs.Order(x.Record.Layer).CompareTo(Packs.Order(y.Record.Layer));
                    if (c != 0) return c;
                    c = x.Number.CompareTo(y.Number);
                    return c != 0 ? c : String.CompareOrdinal(x.Record.Key, y.Record.Key);
                });
                // Quests are grouped by the English title, or by the Ukrainian one when English is
                // missing.
                var t = q.Title("en") ?? q.Title("uk");
                if (t != null)
                {
                    List<RewardQuest> g;
                    if (!byTitle.TryGetValue(t, out g)) byTitle[t] = g = new List<RewardQuest>();
                    g.Add(q);
                }
            }
            foreach (var e in byTitle)
                if (e.Value.Count > 1)
                {
                    // Parts are numbered in ordinal prefix order, starting at 1.
                    e.Value.Sort(delegate(RewardQuest a, RewardQuest d) { return String.CompareOrdinal(a.Prefix, d.Prefix); });
                    for (int i = 0; i < e.Value.Count; i++) { e.Value[i].Collision = true; e.Value[i].Part = i + 1; }
                }
            // an other table's code may name a quest - its title goes into the line
            foreach (var v in b.Others.Variants)
                if (v.Code != null) { string u; v.CodeTitleUk = TitleOf(uk, v.Code, out u);
                    string l; v.CodeTitleEn = TitleOf(en, v.Code, out l); }
            foreach (var q in b.Quests) if (q.HasMoney) b.WithMoney++;
            // The bucket is kept in ordinal key order.
            b.Others.Variants.Sort(delegate(RewardVariant x, RewardVariant y) { return String.CompareOrdinal(x.Record.Key, y.Record.Key); });
            return b;
        }

        // Reads the money bounds and the item rolls of a variant's generator tree.
        public static RewardVariant Fill(GameIndex gi, RewardVariant v)
        {
            CfgNode tree;
            // A ZmsException leaves the variant without money or items; other exceptions
            // propagate.
            try { tree = gi.Tree(v.Record); } catch (ZmsException) { return v; }
            if (tree == null) return v;
            var node = tree.Child("MoneyGenerator");
            if (node != null && node.Kids != null)
            {
                // Raw leaf strings, which may be null when a bound is missing.
                v.MoneyMin = node.Leaf("MinCount"); v.MoneyMax = node.Leaf("MaxCount");
            }
            var gen = tree.Child("ItemGenerator");
            if (gen != null && gen.Kids != null)
                foreach (var cat in gen.Kids)
                {
                    if (cat.Kids == null) continue;
                    var items = cat.Child("PossibleItems");
                    if (items == null || items.Kids == null) continue;
                    foreach (var it in items.Kids)
                    {
                        if (it.Kids == null) continue;
                        // The path runs from the tree root to this item; the leaf name is added
                        // per field.
                        var path = new List<string> { "ItemGenerator", cat.Name, "PossibleItems", it.Name };
                        var ri = new RewardItem
                        {
                            Category = cat.Leaf("Category"),
                            Sid = it.Leaf("ItemPrototypeSID"),
                            Min = it.Leaf("MinCount"),
                            Max = it.Leaf("MaxCount"),
                            Chance = it.Leaf("Chance")
                        };
                        // The paths of the editable leaves, for the editor.
                        ri.MinPath = new List<string>(path) { "MinCount" };
                        // Each path is its own copy, so editing one does not change the others.
                        ri.MaxPath = new List<string>(path) { "MaxCount" };
                        ri.ChancePath = new List<string>(path) { "Chance" };
                        v.Items.Add(ri);
                    }
                }
            return v;
        }

        // Gives unnamed reward records of a titled quest a search name: the title, and the
        // variant number for a numbered variant.
        public static int Attach(GameIndex gi)
        {
            if (gi == null) return 0;
            var b = All(gi);
            int done = 0;
            foreach (var q in b.Quests)
                foreach (var v in q.Variants)
                {
                    var r = v.Record;
                    // A record that already has a name in either language is left alone, and so is
                    // any record of an untitled quest.
                    if (r.NameUk != null || r.NameEn != null) continue;
                    if (!q.Named) continue;
                    var uk = q.Title("uk"); var en = q.Title("en");
                    // A numbered variant gets the "rew.search.name" format with the title as {0}
                    // and the number as {1}; an extra gets the bare title. Title falls back across
                    // languages, so a named quest gives both names.
                    r.NameUk = v.Extra ? uk : String.Format(CultureInfo.InvariantCulture, Strings.Get("uk", "rew.search.name"), uk, v.Number);
                    r.NameEn = v.Extra ? en : String.Format(CultureInfo.InvariantCulture, Strings.Get("en", "rew.search.name"), en, v.Number);
                    r.NameVia = "reward";
                    done++;
                }
            // The index is told only when a name was actually written.
            if (done > 0) gi.NamesChanged();
            return done;
        }

        // The paths of the money roll's two bounds - for the editor.
        public static readonly List<string> MoneyMinPath = new List<string> { "MoneyGenerator", "MinCount" };
        public static readonly List<string> MoneyMaxPath = new List<string> { "MoneyGenerator", "MaxCount" };

        /// <summary>
        /// Exact lookups ignore case; Keys is the sorted list that the chapter scan walks.
        /// </summary>
        public sealed class TitleIndex
        {
            public readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Keys = new List<string>();
        }
    }
}
