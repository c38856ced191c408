namespace ZoneModStudio.Core.Index;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Cfg;
using Model;

/// <summary>
/// Aggregates over the corpus, in two tiers: the per-field-
/// name census (no value kept) and per-kind catalogs (value → count).
/// </summary>
public sealed class CensusEntry
{
    public int Int, Float, Pct, Bool, Text;
    public double Min = double.PositiveInfinity, Max = double.NegativeInfinity;
    // Same-KIND ranges ("Катеринка 25" means 25 mm, "Катеринка
    // 1000" 1000 mm — a bare name is one UNIT, not one 0.025-1e6 cloud):
    // numeric (degrees excluded) and percent are separate unit families.
    public double NumMin = double.PositiveInfinity, NumMax = double.NegativeInfinity;
    public double PctMin = double.PositiveInfinity, PctMax = double.NegativeInfinity;
    /// <summary>
    /// Stores written before per-kind ranges existed hold only the overall Min/Max.
    /// </summary>
    public bool KindRanges = true;                 // false only for entries read from a pre-kind store
    public int Count { get { return Int + Float + Pct + Bool + Text; } }
    /// <summary>
    /// A field holding both percent and raw values is ambiguous, so RangeFor will not fall back to
    /// its overall range.
    /// </summary>
    public bool Mixed { get { return Pct > 0 && (Int + Float) > 0; } }   // % and raw on one field → the engine regex matches both, ambiguous
    /// <summary>A SAME-KIND range, but only with enough support: a single
    /// outlier (one record typing wspeed X% while ~30 others use raw) must not
    /// convert that literal's matching via Pattern3-MixedNumeric, which is far
    /// less common and would silently under-strike. ≥3 same-kind samples.</summary>
    public bool RangeFor(string literalKind, out double min, out double max)
    {
        min = double.PositiveInfinity; max = double.NegativeInfinity;
        bool pct = literalKind == "percent";
        // Fewer than three same-kind samples gives no range. Example: 1 percent value against 30
        // raw ones yields no percent range.
        if ((pct ? Pct : Int + Float) < 3) return false;
        if (KindRanges) { min = pct ? PctMin : NumMin; max = pct ? PctMax : NumMax; }
        else if (!Mixed) { min = Min; max = Max; }        // pre-kind store fallback: trust the entry only when unambiguous
        // A single repeated value (max == min), or a range that was never set, does not count as a
        // range.
        return !double.IsInfinity(min) && !double.IsInfinity(max) && max > min;
    }
    /// <summary>The field's own kind — its values' kind, NOT a blind string
    /// sniff: zone_map_size "700x700" (summer.ltx) and zone_map_location
    /// "-130,80,90" are texts though both start numeric. Any text value makes
    /// the field text; bool or percent mixed with other kinds is text too;
    /// any float value makes a numeric field float, else it is int.</summary>
    public string Kind
    {
        get
        {
            if (Text > 0) return "text";
            // Bool or percent values mixed with any other kind make the field text.
            if (Bool > 0) return (Int + Float + Pct) == 0 ? "bool" : "text";
            if (Pct > 0) return (Int + Float) == 0 ? "percent" : "text";
            if (Float > 0) return "float";   // dominant OR any float evidence → float (never read a float field as int)
            return "int";
        }
    }
    public void Add(string value)
    {
        string kind = ValueLexer.KindOf(value);
        switch (kind)
        {
            case "int": Int++; break;
            case "float": Float++; break;
            case "percent": Pct++; break;
            // Bool and text values are counted but never widen any range.
            case "bool": Bool++; return;          // never the name's range
            default: Text++; return;              // text/empty/color/binding/macro
        }
        double v;
        // An unparsable scalar still keeps its kind count but leaves every range unchanged.
        try { v = ValueLexer.Scalar(value); } catch (FormatException) { return; }
        if (v < Min) Min = v;
        if (v > Max) Max = v;
        // Per-kind range: worldmap_zoom_scale's "-0.5" and "26" and "33%" are
        // THREE different units — innertext must convert "0.35" only to its
        // own kind, never to the value's absolute min/max.
        if (kind == "percent") { PctMin = Math.Min(PctMin, v); PctMax = Math.Max(PctMax, v); }
        else { NumMin = Math.Min(NumMin, v); NumMax = Math.Max(NumMax, v); }
    }
}

public static class RecordStore
{
    /// <summary>
    /// Load rejects a file whose magic or version differs, so changing the field layout requires
    /// bumping Version.
    /// </summary>
    private const int Magic = 1381191002;   // 'ZMSR'
    private const int Version = 2;          // LocalizationSID per record (reverse index for SimpleLocConverter 'see')

    /// <summary>Record store on disk: gzip'd length-prefixed fields.
    /// Null strings are encoded via a flag byte so null and empty stay
    /// distinct (Resolve treats empty == null the same, but save order must
    /// not shift through a round trip).</summary>
    public static void Save(string path, System.Collections.Generic.IList<Record> records)
    {
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var gz = new GZipStream(file, CompressionLevel.Optimal))
        using (var w = new BinaryWriter(gz, new System.Text.UTF8Encoding(false)))
        {
            w.Write(Magic); w.Write(Version);
            w.Write(records.Count);
            foreach (Record r in records)
            {
                // The field order here must match Load exactly; the stream carries no field names.
                S(w, r.Layer); S(w, r.Group); S(w, r.Key); w.Write(r.RootIndex);
                S(w, r.Sid); S(w, r.Src); S(w, r.RefKey); S(w, r.RefUrl);
                w.Write(r.Flags); w.Write(r.ParentId);
                S(w, r.ResolveHow); S(w, r.Type); S(w, r.Kind); S(w, r.NameKey); S(w, r.NameVia);
                S(w, r.NameUk); S(w, r.NameEn); S(w, r.Hash); w.Write(r.Hidden);
                S(w, r.LocalizationSid);               // left-pane record name → "open localization"
                S(w, r.NameTextKey);                   // NameUk:h<crc>, the duplicate warning's second reason
                w.Write(r.Links.Count);
                foreach (Link l in r.Links) { S(w, l.Field); w.Write(l.Target); }
            }
        }
    }

    public static List<Record> Load(string path)
    {
        var list = new List<Record>();
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var gz = new GZipStream(file, CompressionMode.Decompress))
        using (var r = new BinaryReader(gz, new System.Text.UTF8Encoding(false)))
        {
            if (r.ReadInt32() != Magic || r.ReadInt32() != Version)
                throw new Diag.ZmsException("E20", "records.bin version", null);
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var rec = new Record();
                // Ids come from the position in the file, so link targets refer to list positions
                // and Save must keep the record order.
                rec.Id = i;
                rec.Layer = S(r); rec.Group = S(r); rec.Key = S(r); rec.RootIndex = r.ReadInt32();
                rec.Sid = S(r); rec.Src = S(r); rec.RefKey = S(r); rec.RefUrl = S(r);
                rec.Flags = r.ReadByte(); rec.ParentId = r.ReadInt32();
                rec.ResolveHow = S(r); rec.Type = S(r); rec.Kind = S(r); rec.NameKey = S(r); rec.NameVia = S(r);
                rec.NameUk = S(r); rec.NameEn = S(r); rec.Hash = S(r); rec.Hidden = r.ReadBoolean();
                rec.LocalizationSid = S(r);
                rec.NameTextKey = S(r);
                int link_count = r.ReadInt32();
                for (int j = 0; j < link_count; j++)
                {
                    string field = S(r); int target = r.ReadInt32();
                    rec.Links.Add(new Link(field, target));
                }
                list.Add(rec);
            }
        }
        return list;
    }

    /// <summary>
    /// A flag byte comes before every string so null and "" read back as different values.
    /// </summary>
    private static void S(BinaryWriter w, string s) { if (s == null) { w.Write(false); return; } w.Write(true); w.Write(s); }
    private static string S(BinaryReader r) { return r.ReadBoolean() ? r.ReadString() : null; }
}
