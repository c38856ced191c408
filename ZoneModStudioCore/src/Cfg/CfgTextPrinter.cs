/*
 * Classifies cfg value text, converts it to and from doubles, and prints parsed cfg node trees as
 * indented text. ValueLexer sorts text into bool, percent, int, float or text by pattern; Scalar
 * reads it as a double; Render turns a double back into text of a given kind, using the fewest
 * significant digits that parse back to the same double. CfgTextPrinter walks each tree
 * depth-first in two styles that differ only in how ref annotations and flag bit 1 appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZoneModStudio.Core.Cfg {
// cfg text. Trailing "\n" on every line including the last; values are never quoted.

/// <summary>Classifies and renders value text; floats use the shortest round-trip digits.</summary>
public static class ValueLexer {
    static readonly System.Text.RegularExpressions.Regex RxInt = new System.Text.RegularExpressions.Regex(
        @"^[+-]?[0-9]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex RxFlt = new System.Text.RegularExpressions.Regex(
        @"^[+-]?([0-9]+\.[0-9]*|\.[0-9]+|[0-9]+)([eE][+-]?[0-9]+)?f?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex RxPct = new System.Text.RegularExpressions.Regex(
        @"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)%$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Tests run in a fixed order, which matters because RxFlt also accepts plain integers: "5" is
    /// int, "1.5f" and "2e3" are float, "50%" is percent, and "True" is text.
    /// </summary>
    public static string KindOf(string text) {
        if (text == null) return "text";
        if (text == "true" || text == "false") return "bool";
        if (RxPct.IsMatch(text)) return "percent";
        if (RxInt.IsMatch(text)) return "int";
        if (RxFlt.IsMatch(text)) return "float";
        return "text";
    }

    /// <summary>
    /// A float setting accepts a vanilla int or float, so vanilla "3" allows "3.5"; every other
    /// kind must match exactly, so an int setting rejects vanilla "3.0".
    /// </summary>
    public static bool Compatible(string kind, string vanilla) {
        string vk = KindOf(vanilla);
        if (kind == "float") return vk == "float" || vk == "int";
        return vk == kind;
    }

    /// <summary>
    /// ".f" is caught before stripping because it would reduce to "." otherwise. Trailing '%' and
    /// then 'f' are removed, so "12.5%" gives 12.5 and "1.5f" gives 1.5.
    /// </summary>
    public static double Scalar(string text) {
        string t = text.Trim();
        if (t == "true") return 1d;
        if (t == "false") return 0d;
        if (t.Length == 0 || t == ".f") return 0d;
        t = t.TrimEnd('%').TrimEnd('f');
        return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public static bool IsBool(string text) { return text == "true" || text == "false"; }

    public static string ShortestDigits(double x, out int exp10, out bool negative) {
        // 1/x is negative infinity only for negative zero, so -0.0 counts as negative.
        negative = x < 0d || (x == 0d && 1d / x < 0d);
        double ax = Math.Abs(x);
        if (ax == 0d) { exp10 = 0; return "0"; }
        // Keeps the first E-format string, from 1 to 17 significant digits, that parses back to
        // the exact value: 0.45 fails with "5E-001" but succeeds with "4.5E-001", giving "45" and
        // exp10 -1.
        for (int sig = 1; sig <= 17; sig++) {
            string s = ax.ToString("E" + (sig - 1), CultureInfo.InvariantCulture);
            if (double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) == ax) {
                int ei = s.IndexOf('E');
                string mant = s.Substring(0, ei).Replace(".", "");
                exp10 = int.Parse(s.Substring(ei + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                mant = mant.TrimEnd('0');
                if (mant.Length == 0) mant = "0";
                return mant;
            }
        }
        string r = ax.ToString("E16", CultureInfo.InvariantCulture);
        int ei2 = r.IndexOf('E');
        exp10 = int.Parse(r.Substring(ei2 + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return r.Substring(0, ei2).Replace(".", "").TrimEnd('0');
    }

    public static string RenderFloat(double x) {
        if (double.IsNaN(x) || double.IsInfinity(x)) throw new ArgumentException("non-finite number");
        int exp10;
        bool neg;
        string digits = ShortestDigits(x, out exp10, out neg);
        string sign = neg ? "-" : "";
        string body;
        // exp10 is the power of ten of the first digit. Outside -4..15 the text comes from a
        // nine-decimal fixed format with trailing zeros cut, so 0.00001 prints as "0.00001".
        if (exp10 < -4 || exp10 >= 16) {
            string f = Math.Abs(x).ToString("F9", CultureInfo.InvariantCulture).TrimEnd('0');
            if (f.EndsWith(".", StringComparison.Ordinal)) f += "0";
            return sign + f;
        } else if (exp10 >= digits.Length - 1) {
            // No digit falls after the point, so zeros pad to the units place: 100 ("1", exp10 2)
            // gives "100.0", and -0.0 gives "-0.0".
            body = digits + new string('0', exp10 - digits.Length + 1) + ".0";
        } else if (exp10 >= 0) {
            // 12.5 ("125", exp10 1) splits after two digits into "12.5".
            body = digits.Substring(0, exp10 + 1) + "." + digits.Substring(exp10 + 1);
        } else {
            // 0.075 ("75", exp10 -2) gets one zero after "0.", giving "0.075".
            body = "0." + new string('0', -exp10 - 1) + digits;
        }
        return sign + body;
    }

    /// <summary>
    /// bool is false only for exactly 0; int needs a whole value in int range; percent prints whole
    /// values below 1e15 without a point ("50%"), others via RenderFloat ("12.5%"). Kind "text"
    /// throws too.
    /// </summary>
    public static string Render(string kind, double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("non-finite number");
        switch (kind) {
            case "bool": return value == 0d ? "false" : "true";
            case "int":
                if (value != Math.Floor(value)) throw new ArgumentException("integer expected");
                if (value < int.MinValue || value > int.MaxValue) throw new ArgumentException("integer out of range");
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            case "float": return RenderFloat(value);
            case "percent": {
                string core = (value == Math.Floor(value) && Math.Abs(value) < 1e15)
                    ? ((long)value).ToString(CultureInfo.InvariantCulture)
                    : RenderFloat(value);
                return core + "%";
            }
            default: throw new ArgumentException("unsupported kind " + kind);
        }
    }
}

/// <summary>Prints cfg nodes as indented text.</summary>
public static class CfgTextPrinter {
    /// <summary>
    /// Game style: bit-0 refs and bit 1's bskipref share one ';'-joined brace block, empty ref
    /// parts are skipped, and a node with neither kids nor value prints as an empty struct.
    /// </summary>
    public static void WriteGameNode(TextWriter w, CfgNode node, int depth) {
        string ind = new string(' ', 3 * depth);
        string name = node.Name ?? "None";
        // A missing name prints as "None"; a node without kids but with a value is a leaf.
        if (node.Kids == null && node.Value != null) {
            w.Write(ind + name + " = " + node.Value + "\n");
            return;
        }
        var anns = new List<string>();
        if ((node.Flags & 1) != 0) { // refurl is listed before refkey
            if (!string.IsNullOrEmpty(node.RefUrl)) anns.Add("refurl=" + node.RefUrl);
            if (!string.IsNullOrEmpty(node.RefKey)) anns.Add("refkey=" + node.RefKey);
        }
        if ((node.Flags & 2) != 0) anns.Add("bskipref");
        string ann = anns.Count > 0 ? " {" + string.Join(";", anns.ToArray()) + "}" : "";
        w.Write(ind + name + " : struct.begin" + ann + "\n");
        if (node.Kids != null)
            foreach (var k in node.Kids) WriteGameNode(w, k, depth + 1);
        w.Write(ind + "struct.end\n");
    }

    public static string ToGameText(CfgNode node) {
        var sw = new StringWriter { NewLine = "\n" };
        WriteGameNode(sw, node, 0);
        return sw.ToString();
    }

    /// <summary>A cfg file is a set of roots, printed one after another with no separator.</summary>
    public static void WriteAllGame(TextWriter w, CfgBin bin) {
        // ReadRoot decodes the subtree on each call, so this loop holds one decoded root at a
        // time.
        for (int i = 0; i < bin.RootCount; i++) WriteGameNode(w, bin.ReadRoot(i), 0);
    }

    /// <summary>
    /// Plain style: a bit-0 node with a value stays on one line with its annotation, e.g. "x = 5
    /// {refkey=k refurl=u}", and bit 1 is never shown.
    /// </summary>
    public static void WriteNode(TextWriter w, CfgNode node, int depth) {
        string ind = new string(' ', 3 * depth);
        string name = node.Name ?? "None"; // anonymous roots print as "None"
        bool structN = (node.Flags & 1) != 0;
        // Leaf without a ref.
        if (node.Kids == null && !structN && node.Value != null) {
            w.Write(ind);
            w.Write(name);
            w.Write(" = ");
            w.Write(node.Value);
            w.Write('\n');
            return;
        }
        string ann = "";
        if (structN) ann = " {" + (!string.IsNullOrEmpty(node.RefKey) ? "refkey=" + node.RefKey : "")
            + (!string.IsNullOrEmpty(node.RefUrl) ? " refurl=" + node.RefUrl : "") + "}";
        if (node.Kids == null) {
            if (node.Value != null) {
                w.Write(ind + name + " = " + node.Value + ann + "\n");
            } else {
                w.Write(ind + name + " : struct.begin" + ann + "\n" + ind + "struct.end\n");
            }
            return;
        }
        w.Write(ind + name + " : struct.begin" + ann + "\n");
        foreach (var k in node.Kids) WriteNode(w, k, depth + 1);
        w.Write(ind + "struct.end\n");
    }

    public static string ToText(CfgNode node) {
        var sw = new StringWriter { NewLine = "\n" };
        WriteNode(sw, node, 0);
        return sw.ToString();
    }

    /// <summary>Prints every root in order.</summary>
    public static void WriteAll(TextWriter w, CfgBin bin) {
        for (int i = 0; i < bin.RootCount; i++) WriteNode(w, bin.ReadRoot(i), 0);
    }
}
}
