namespace ZoneModStudio.Core.Index;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cfg;
using Edit;
using Model;

/// <summary>
/// Same-class field statistics — one per GameIndex, lazily computed and
/// memoized. "Same class" = the weapon's HLSelector slot, the item's
/// ItemsManager class, the armor's wear/body slot (carrapace counts as body),
/// "trader" for traders.
/// </summary>
public sealed class ClassStats
{
    /// <summary>
    /// Keyed weakly on the index, so a discarded GameIndex takes its statistics with it, and each
    /// index gets exactly one instance.
    /// </summary>
    private static readonly ConditionalWeakTable<GameIndex, ClassStats> Table =
        new ConditionalWeakTable<GameIndex, ClassStats>();

    public static ClassStats For(GameIndex gi) { return Table.GetValue(gi, delegate(GameIndex x) { return new ClassStats(x); }); }

    private readonly GameIndex gi;
    private readonly Dictionary<string, ClassRange> memo = new Dictionary<string, ClassRange>(StringComparer.Ordinal);
    private readonly object sync = new object();                             // guards memo, which the preloader fills from threads
    private readonly Dictionary<string, List<Record>> pops = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
    private ClassStats(GameIndex index) { gi = index; }

    /// <summary>The record's card root (the inheritance terminus): an
    /// item prototype's `r_ancestor == the record itself` is the ROOT, not
    /// a variant of it — only a DIFFERENT ancestor makes its own class.</summary>
    public Record RootOf(Record r)
    {
        Record anc = gi.SameNameAncestor(r, "en");
        // The ancestor counts as root only when it has the same kind; otherwise the record is its
        // own root.
        return anc != null && anc.Kind == r.Kind ? anc : r;
    }

    /// <summary>The record's class within its kind (HLSelector / ItemsManager /
    /// armor slot; "trader" for traders); null when the card does not read
    /// (genuinely slotless presets) or the kind carries no class.</summary>
    public string ClassOf(Record r)
    {
        if (r == null) return null;
        Record root = RootOf(r);                           // variants inherit the class — read once, on the root
        switch (r.Kind)
        {
            case "weapon": return gi.ClassOf(root);
            // Armor falls back to the variant's own slot when the root reports none.
            case "armor": return gi.SlotOf(root) ?? gi.SlotOf(r);
            // Items outside ItemClasses get no class, so they never form a population of their
            // own.
            case "item": { string c = gi.ClassOf(root); return Array.IndexOf(ItemClasses, c) >= 0 ? c : null; }
            case "trader": return "trader";
            default: return null;
        }
    }

    /// <summary>Field-value statistics only consider REGULAR traders: a top
    /// includes footprint-only or showcase entries that are not real shops,
    /// and their zero stock/price rows dilute every class range toward "flag".
    /// "Regular" = present in HLTraders.xml or at least one level's
    /// dynamic_trader section (the shipped TradePrototypes.xml entries top
    /// out far below genuinely stocked shops).</summary>
    public bool IsRegular(Record r) { Record root = gi.SameNameAncestor(r, "en"); return Present.Roles.Of(r, root ?? r).Key == "regular"; }

    /// <summary>The record's same-class population (cards of the same kind and
    /// class), memoized like the ranges — traders form their own population.</summary>
    public List<Record> Population(string cardKind, string cls)
    {
        string pkey = cardKind + "|" + cls;
        // Built outside the lock; two threads may both build the same population, and the last one
        // stored wins. The results are equal, since both are built from the same records.
        lock (sync) { List<Record> cached; if (pops.TryGetValue(pkey, out cached)) return cached; }
        List<Record> pop = BuildPopulation(cardKind, cls);
        lock (sync) pops[pkey] = pop;
        return pop;
    }

    private List<Record> BuildPopulation(string cardKind, string cls)
    {
        var pop = new List<Record>();
        foreach (Record c in gi.Records)
        {
            // Hidden records never count toward a class population.
            if (c.Kind != cardKind || c.Hidden) continue;                                  // hidden = footprint-only (honest filter, kept)
            // Only regular traders are counted; other trader entries would pull ranges toward
            // zero.
            if (cardKind == "trader" && !IsRegular(c)) continue;
            if (ClassOf(c) != cls) continue;
            pop.Add(c);
        }
        return pop;
    }

    /// <summary>Memo key: field, card kind, class and the percent/numeric
    /// interpretation.</summary>
    private static string Key(string fieldId, string kind, string cls, bool percent)
    { return fieldId + "|" + kind + "|" + cls + "|" + (percent ? "pct" : "num"); }

    /// <summary>The computed range for a field on the record's class, or null
    /// when not yet computed (the preloader warms the current record).</summary>
    public bool TryGet(string fieldId, string cardKind, string cls, bool percent, out ClassRange range)
    { lock (sync) return memo.TryGetValue(Key(fieldId, cardKind, cls, percent), out range); }

    public ClassRange Get(string fieldId, string cardKind, string cls, bool percent)
    {
        ClassRange cached;
        if (TryGet(fieldId, cardKind, cls, percent, out cached)) return cached;
        ClassRange r = Compute(fieldId, cardKind, cls, percent);
        // As with populations, a range computed twice at once is simply stored twice with the same
        // value.
        lock (sync) memo[Key(fieldId, cardKind, cls, percent)] = r;
        return r;
    }

    private ClassRange Compute(string fieldId, string cardKind, string cls, bool percent)
    {
        FieldDef def = FieldCatalog.Get(fieldId);
        var values = new List<double>();
        // An unknown field or a classless record gives an empty range (N == 0), which is memoized
        // like any other.
        if (def == null || cls == null) return ClassRange.From(values);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Record c in Population(cardKind, cls))
        {
            foreach (KeyValuePair<Record, FieldDef> pair in CardLinks.TargetsOf(gi, c, def))  // catalog order, one entry per (record, variant)
            {
                Record linked = pair.Key;
                FieldDef var = pair.Value;
                CfgNode t;
                try { t = gi.Tree(linked); }
                catch (Exception) { continue; }     // unreadable member (game-data anomaly)
                if (t == null) continue;
                bool magField = var.Via == "item.GeneralWeaponSetup.Magazine" || var.Via == "item.GeneralWeaponSetup.Magazines";
                // The seen set deduplicates cells; for magazine fields the key is prefixed with
                // the weapon id, because one magazine shared by several weapons must count once
                // per weapon.
                foreach (KeyValuePair<List<string>, string> cell in RecordCard.Expand(t, var.Path))   // wildcards resolved like the card resolves them
                {
                    string cellKey = (magField ? "w" + c.Id + "|" : "") + linked.Id + "|" + string.Join("/", cell.Key.ToArray());
                    if (!seen.Add(cellKey)) continue;
                    CfgNode node = t.Find(cell.Key);
                    // Only leaf values count; a missing path or a node that has children is
                    // skipped.
                    if (node == null || node.Kids != null) continue;
                    string kind = ValueLexer.KindOf(node.Value);
                    if (kind != "int" && kind != "float" && kind != "percent") continue;
                    // Percent cells are gathered only for percent mode and raw numbers only for
                    // numeric mode, so the two never mix in one range.
                    if ((kind == "percent") != percent) continue;             // the display interpretation must match the edit mode
                    double v;
                    try { v = ValueLexer.Scalar(node.Value); } catch (FormatException) { continue; }
                    // Rates of zero or below are dropped before the rpm conversion.
                    if (def.Converter == "rpm") { if (v <= 0) continue; v = NumberInput.ToDisplay("rpm", v); }   // 0/-1 sentinel rows are not shooting rates
                    values.Add(v);
                }
            }
        }
        return ClassRange.From(values);
    }

    /// <summary>Item classes with their own statistics; everything else (and
    /// trade.cdc) falls back to the shared default.</summary>
    public static readonly string[] ItemClasses =
        { "ammo", "medicine", "food", "artifact", "attach", "grenade", "detector", "binoculars", "nvg", "mutantloot" };
}

public sealed class ClassRange
{
    public int N;
    public double Min, P10, P50, P90, Max;
    public readonly List<double> Values = new List<double>();   // all values, ascending
    public readonly List<double> Distinct = new List<double>();

    /// <summary>
    /// Sorts the caller's list in place. With an empty list N is 0 and Min, the percentiles and Max
    /// stay at 0.
    /// </summary>
    public static ClassRange From(List<double> values)
    {
        var r = new ClassRange();
        values.Sort();
        r.Values.AddRange(values);
        r.N = values.Count;
        if (r.N == 0) return r;
        r.Min = values[0]; r.Max = values[values.Count - 1];
        // Example with 10 values: P10 is the 1st value, P50 the 5th and P90 the 9th.
        r.P10 = Rank(values, 0.10); r.P50 = Rank(values, 0.50); r.P90 = Rank(values, 0.90);
        foreach (double v in values)
            if (r.Distinct.Count == 0 || r.Distinct[r.Distinct.Count - 1] != v)
                r.Distinct.Add(v);
        return r;
    }

    /// <summary>Nearest-rank quantile on a sorted non-empty list.</summary>
    public static double Rank(List<double> sorted, double q)
    {
        int n = sorted.Count;
        // Nearest rank is ceil(q·n) − 1, clamped to the list bounds. Example: q 0.5 and n 4 give
        // index 1.
        int index = (int)Math.Ceiling(q * n) - 1;
        if (index < 0) index = 0;
        if (index >= n) index = n - 1;
        return sorted[index];
    }
}
