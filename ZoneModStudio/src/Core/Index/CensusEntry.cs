using System;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.Core.Index {
/// What the game cards put into one catalogued field: how many literals of each kind,
/// and the span of the numeric ones.
public sealed class CensusEntry {
    public int Int, Float, Pct, Bool, Text;
    public int Count { get { return Int + Float + Pct + Bool + Text; } }
    public double Min = double.PositiveInfinity, Max = double.NegativeInfinity;
    /// The ranges each kind of literal is held to.
    public double NumMin = double.PositiveInfinity, NumMax = double.NegativeInfinity;
    public double PctMin = double.PositiveInfinity, PctMax = double.NegativeInfinity;
    /// Whether the ranges are read kindwise.
    public bool KindRanges = true;

    public bool RangeFor(string literalKind, out double min, out double max) {
        min = double.PositiveInfinity; max = double.NegativeInfinity;
        bool pct = literalKind == "percent";
        // Fewer than 3 literals of the asked kind give no range. Ints and floats pool as one kind.
        if ((pct ? Pct : Int + Float) < 3) return false;
        // When ranges are not kindwise, a mixed field gives no range and a single-kind field uses
        // the pooled span.
        if (KindRanges) { min = pct ? PctMin : NumMin; max = pct ? PctMax : NumMax; }
        else if (!Mixed) { min = Min; max = Max; } // single-kind entries keep the pooled span
        // A single repeated value (max equal to min) gives no range.
        return !double.IsInfinity(min) && !double.IsInfinity(max) && max > min;
    }
    /// Both percentages and bare numbers occur.
    public bool Mixed { get { return Pct > 0 && Int + Float > 0; } }
    public string Kind {
        get {
            if (Text > 0) return "text";
            // A bool mixed with any other kind reads as text.
            if (Bool > 0) return Int + Float + Pct == 0 ? "bool" : "text";
            if (Pct > 0) return Int + Float == 0 ? "percent" : "text";
            return Float > 0 ? "float" : "int";
        }
    }

    public void Add(string value) {
        string k = ValueLexer.KindOf(value);
        switch (k) {
            case "int": Int++; break;
            case "float": Float++; break;
            case "percent": Pct++; break;
            // Bools and text are counted but never enter a span.
            case "bool": Bool++; return;
            default: Text++; return;
        }
        double v;
        // A numeric literal that fails to parse is still counted but adds no span.
        try { v = ValueLexer.Scalar(value); } catch (FormatException) { return; }
        if (v < Min) Min = v;
        if (v > Max) Max = v;
        if (k == "percent") { if (v < PctMin) PctMin = v; if (v > PctMax) PctMax = v; }
        else { if (v < NumMin) NumMin = v; if (v > NumMax) NumMax = v; }
    }
}
}
