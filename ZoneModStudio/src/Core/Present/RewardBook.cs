/*
 * Holds the grouped quest rewards as plain data. A RewardBook lists quests, each quest lists its
 * variants, and each variant lists its item rolls. Reward records that belong to no known quest
 * prefix go in the separate Others bucket, which is not part of Quests. Lookups by record compare
 * object identity: they scan every quest's variants and then the bucket. Titles prefer the
 * requested language and fall back to the other one.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    /// <summary>
    /// One possible item roll. Min, Max and Chance keep the raw leaf text, and each path leads to
    /// that leaf for editing.
    /// </summary>
    public sealed class RewardItem
    {
        public string Category;     // the element's own name
        public string Sid;
        public string Min, Max, Chance;      // any may be absent
        public List<string> MinPath, MaxPath, ChancePath;
    }

    public sealed class RewardVariant
    {
        public Record Record;
        public int Number;
        public string Tail;         // the presentation tail, as written
        /// <summary>
        /// Extras are left out of VariantCount.
        /// </summary>
        public bool Extra;          // not counted among the quest's variants
        public string Label;
        public string Human;
        public string Code;         // the variant's own condition, as the file writes it
        public string CodeTitleUk, CodeTitleEn;   // the condition's title

        /// <summary>
        /// "uk" prefers the Ukrainian title and any other language prefers the English one. The
        /// result is null only when both are absent.
        /// </summary>
        public string CodeTitle(string lang) { return lang == "uk" ? (CodeTitleUk ?? CodeTitleEn) : (CodeTitleEn ?? CodeTitleUk); }
        public string MoneyMin, MoneyMax;
        public bool HasMoney { get { return MoneyMin != null || MoneyMax != null; } }
        /// <summary>
        /// A variant is empty when it has neither money bound nor any item roll.
        /// </summary>
        public bool Empty { get { return !HasMoney && Items.Count == 0; } }
        public readonly List<RewardItem> Items = new List<RewardItem>();
    }

    // One quest title with its variants, in file order.
    public sealed class RewardQuest
    {
        public string Prefix;                 // the quest's sid prefix
        public string TitleUk, TitleEn;
        /// <summary>
        /// Stays "none" until a title lookup matches.
        /// </summary>
        public string TitleKind = "none";
        public bool Main;
        /// <summary>
        /// Set only when several quests share one title; Part then numbers them from 1 in prefix
        /// order, and a unique title leaves it 0.
        /// </summary>
        public bool Collision;
        public int Part;                      // order within one title
        public bool Other;                    // the no-title bucket
        public readonly List<RewardVariant> Variants = new List<RewardVariant>();

        public string Title(string lang) { return lang == "uk" ? (TitleUk ?? TitleEn) : (TitleEn ?? TitleUk); }
        public bool Named { get { return TitleUk != null || TitleEn != null; } }
        public bool HasMoney { get { return Variants.Exists(delegate(RewardVariant v) { return v.HasMoney; }); } }
        public int VariantCount { get { return Variants.FindAll(delegate(RewardVariant v) { return !v.Extra; }).Count; } }
    }

    // Quest rewards, grouped by quest title.
    public sealed class RewardBook
    {
        public readonly List<RewardQuest> Quests = new List<RewardQuest>();
        /// <summary>
        /// The bucket has an empty prefix and Other set.
        /// </summary>
        public readonly RewardQuest Others = new RewardQuest { Prefix = "", Other = true };
        /// <summary>
        /// Roots counts every reward record read, bucket included; WithMoney counts quests with at
        /// least one money-bearing variant.
        /// </summary>
        public int Roots, WithMoney;

        /// <summary>
        /// Returns null for a record that is in neither the quests nor the bucket.
        /// </summary>
        public RewardQuest QuestOf(Record r)
        {
            foreach (RewardQuest q in Quests) if (q.Variants.Exists(delegate(RewardVariant v) { return object.ReferenceEquals(v.Record, r); })) return q;
            return Others.Variants.Exists(delegate(RewardVariant v) { return object.ReferenceEquals(v.Record, r); }) ? Others : null;
        }
        public RewardVariant VariantOf(Record r)
        {
            foreach (RewardQuest q in Quests) { var v = q.Variants.Find(delegate(RewardVariant x) { return object.ReferenceEquals(x.Record, r); }); if (v != null) return v; }
            return Others.Variants.Find(delegate(RewardVariant x) { return object.ReferenceEquals(x.Record, r); });
        }
    }
}
