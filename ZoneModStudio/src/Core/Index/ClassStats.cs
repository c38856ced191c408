/*
 * Measures how one catalogued field is spread across a class of records. ClassStats is created
 * once per GameIndex; Get builds the population of visible records of a card kind and class,
 * follows CardLinks.TargetsOf from each to the cards holding the field, reads every matching
 * numeric leaf and hands the values to ClassRange.From, which sorts them and takes percentiles.
 * Populations and ranges are memoised per instance, with the dictionaries guarded by one lock
 * while the work itself runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Index {

/// The spread of one literal slice of a card across its class's population, which is the
/// most an editor's own text can say about where one record stands among the rest.
public sealed class ClassRange {
    public readonly List<double> Values = new List<double>();
    public int N;
    public double Min, P10, P50, P90, Max;
    public readonly List<double> Distinct = new List<double>(); // ascending, no repeats

    /// <summary>
    /// Sorts the caller's list in place. An empty list leaves N at 0 and every statistic at 0.
    /// </summary>
    public static ClassRange From(List<double> values) {
        var r = new ClassRange();
        values.Sort();
        r.Values.AddRange(values);
        r.N = values.Count;
        if (r.N == 0) return r;
        r.Min = values[0]; r.Max = values[values.Count - 1];
        r.P10 = Rank(values, 0.10); r.P50 = Rank(values, 0.50); r.P90 = Rank(values, 0.90);
        foreach (var v in values) if (r.Distinct.Count == 0 || r.Distinct[r.Distinct.Count - 1] != v) r.Distinct.Add(v);
        return r;
    }

    /// <summary>
    /// Nearest rank: index ceil(q·n)−1, clamped to the list. With n = 10, q = 0.1 picks index 0,
    /// 0.5 index 4 and 0.9 index 8; with n = 3, q = 0.5 picks index 1.
    /// </summary>
    public static double Rank(List<double> sorted, double q) {
        int n = sorted.Count;
        int i = (int)Math.Ceiling(q * n) - 1;
        if (i < 0) i = 0; if (i >= n) i = n - 1;
        return sorted[i];
    }
}

/// The population a class names: a class's weapons, armours, items, traders. A character
/// overlay counts as the stalker it dresses, and a trader counts only as regular stock.
public sealed class ClassStats {
    /// <summary>
    /// Ties each instance to its index without keeping the index alive; GetValue creates at most
    /// one per index.
    /// </summary>
    static readonly ConditionalWeakTable<GameIndex, ClassStats> Table = new ConditionalWeakTable<GameIndex, ClassStats>();
    readonly GameIndex gi;
    readonly Dictionary<string, ClassRange> memo = new Dictionary<string, ClassRange>(StringComparer.Ordinal);
    readonly object sync = new object();
    /// <summary>
    /// An item whose class is not in this list gets no class, so it joins no population.
    /// </summary>
    public static readonly string[] ItemClasses = { "ammo", "medicine", "food", "artifact", "attach", "grenade", "detector", "binoculars", "nvg", "mutantloot" };

    ClassStats(GameIndex index) { gi = index; }
    public static ClassStats For(GameIndex gi) { return Table.GetValue(gi, x => new ClassStats(x)); }

    /// A character overlay counts as the stalker it dresses.
    public Record RootOf(Record r) {
        // Only an ancestor of the same kind stands in for the record.
        var anc = gi.SameNameAncestor(r, "en");
        return anc != null && anc.Kind == r.Kind ? anc : r;
    }

    public string ClassOf(Record r) {
        if (r == null) return null;
        var root = RootOf(r);
        switch (r.Kind) {
            case "weapon": return gi.ClassOf(root);
            case "armor": return gi.SlotOf(root) ?? gi.SlotOf(r);
            case "item": var c = gi.ClassOf(root); return Array.IndexOf(ItemClasses, c) >= 0 ? c : null;
            case "trader": return "trader";
            default: return null;
        }
    }

    /// The regular stock of the world, as opposed to a quest or test record.
    public bool IsRegular(Record r) {
        var anc = gi.SameNameAncestor(r, "en");
        return Roles.Of(r, anc ?? r).Key == "regular";
    }

    /// <summary>
    /// For field "X", kind "trader", class "trader" and percent true this gives
    /// "X|trader|trader|pct".
    /// </summary>
    static string Key(string fieldId, string kind, string cls, bool percent) { return fieldId + "|" + kind + "|" + cls + "|" + (percent ? "pct" : "num"); }

    public bool TryGet(string fieldId, string cardKind, string cls, bool percent, out ClassRange range) {
        lock (sync) return memo.TryGetValue(Key(fieldId, cardKind, cls, percent), out range);
    }

    /// <summary>
    /// The range is computed outside the lock, so two callers may both compute one key and the
    /// later store wins.
    /// </summary>
    public ClassRange Get(string fieldId, string cardKind, string cls, bool percent) {
        ClassRange r;
        if (TryGet(fieldId, cardKind, cls, percent, out r)) return r;
        r = Compute(fieldId, cardKind, cls, percent);
        lock (sync) memo[Key(fieldId, cardKind, cls, percent)] = r;
        return r;
    }

    /// Every record a measurement runs over, memoised.
    readonly Dictionary<string, List<Record>> pops = new Dictionary<string, List<Record>>(StringComparer.Ordinal);
    public List<Record> Population(string cardKind, string cls) {
        string k = cardKind + "|" + cls;
        lock (sync) { List<Record> l; if (pops.TryGetValue(k, out l)) return l; }
        List<Record> built = BuildPopulation(cardKind, cls);
        lock (sync) pops[k] = built;
        return built;
    }

    /// <summary>
    /// Every record of the index is scanned; hidden ones are left out, as is any whose class
    /// differs from cls.
    /// </summary>
    List<Record> BuildPopulation(string cardKind, string cls) {
        var l = new List<Record>();
        foreach (var r in gi.Records) {
            if (r.Kind != cardKind || r.Hidden) continue;
            if (cardKind == "trader" && !IsRegular(r)) continue;
            if (ClassOf(r) != cls) continue;
            l.Add(r);
        }
        return l;
    }

    ClassRange Compute(string fieldId, string cardKind, string cls, bool percent) {
        var def = FieldCatalog.Get(fieldId);
        var vals = new List<double>();
        if (def == null || cls == null) return ClassRange.From(vals);
        // Each card path is read once per population, so a card shared by several records counts
        // once; magazine routes prefix the weapon's id, so a shared magazine counts once per
        // weapon.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in Population(cardKind, cls)) {
            foreach (var kv in CardLinks.TargetsOf(gi, r, def)) {
                var card = kv.Key; var d = kv.Value;
                CfgNode cfg;
                // A card whose tree cannot be built is skipped rather than failing the whole
                // range.
                try { cfg = gi.Tree(card); } catch (Exception) { cfg = null; }
                if (cfg == null) continue;
                bool perWeapon = d.Via == "item.GeneralWeaponSetup.Magazine" || d.Via == "item.GeneralWeaponSetup.Magazines";
                foreach (var pairs in RecordCard.Expand(cfg, d.Path)) {
                    string seenKey = (perWeapon ? "w" + r.Id + "|" : "") + card.Id + "|" + string.Join("/", pairs.Key.ToArray());
                    if (!seen.Add(seenKey)) continue;
                    var node = cfg.Find(pairs.Key);
                    if (node == null || node.Kids != null) continue;
                    string k = ValueLexer.KindOf(node.Value);
                    if (k != "int" && k != "float" && k != "percent") continue;
                    // Percentages and plain numbers are measured separately, matching the percent
                    // half of the memo key.
                    if ((k == "percent") != percent) continue;
                    double v; try { v = ValueLexer.Scalar(node.Value); } catch (FormatException) { continue; }
                    // Non-positive rpm values are dropped before conversion, and the rest are
                    // stored in display units.
                    if (def.Converter == "rpm") {
                        if (v <= 0) continue;
                        v = NumberInput.ToDisplay("rpm", v);
                    }
                    vals.Add(v);
                }
            }
        }
        return ClassRange.From(vals);
    }
}
}
