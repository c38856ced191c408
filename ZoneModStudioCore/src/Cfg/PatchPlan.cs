/*
 * Parses and writes cfg patch text and predicts its effect on a table of vanilla roots.
 * PatchText.Parse builds a PatchNode tree, checking struct nesting and that removenode sits
 * directly under a bpatch struct; Emit writes a tree back in canonical form.
 * PatchSimulator.Simulate copies the table, then merges each bpatch root into a matching struct or
 * replaces the root with Strip's plain copy. Flat and Compare reduce two trees to path maps and
 * list differing paths.
 */
using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Cfg {
/// <summary>A leaf carries a <c>Value</c>, a struct carries <c>Kids</c>.
/// bpatch merges into the existing struct instead of replacing it.</summary>
public sealed class PatchNode {
    public string Name;
    public string Value;          // non-null for a leaf
    public List<PatchNode> Kids;  // non-null for a struct
    public bool Bpatch;
    public bool RemoveNode;       // "name : removenode", only legal under a parent with bpatch
    /// <summary>
    /// Held without outer braces; Emit wraps it again.
    /// </summary>
    public string Braces = "";    // content of a "{...}" block, emitted verbatim
}

/// <summary>Line format of cfg patch text.</summary>
public static class PatchText {
    public const string Indent = "   ";
    /// <summary>
    /// The optional brace block cannot contain '}'.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Head = new System.Text.RegularExpressions.Regex(@"^(\S+)\s*:\s*struct\.begin\s*(\{[^}]*\})?\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Remove = new System.Text.RegularExpressions.Regex(@"^(\S+)\s*:\s*removenode\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy value group leaves trailing spaces out, so "a = b = c " gives name "a" and value "b
    /// = c".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex LeafRx = new System.Text.RegularExpressions.Regex(@"^(\S+)\s*=\s*(.*?)\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Patterns are tried as header, struct.end, removenode, leaf; a line matching none, or a leaf
    /// outside any struct, throws FormatException with its 1-based line number.
    /// </summary>
    public static List<PatchNode> Parse(string text) {
        var roots = new List<PatchNode>();
        var stack = new List<PatchNode>();
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int n = lines.Length;
        // A trailing newline leaves one empty last element.
        if (n > 0 && lines[n - 1].Length == 0) n--;
        for (int i = 0; i < n; i++) {
            int lineNo = i + 1;
            string raw = lines[i].Trim();
            if (raw.Length == 0 || raw.StartsWith("//", StringComparison.Ordinal)) continue;
            var m = Head.Match(raw);
            if (m.Success) {
                string braces = m.Groups[2].Success ? m.Groups[2].Value.Trim('{', '}', ' ') : "";
                var node = new PatchNode { Name = m.Groups[1].Value, Kids = new List<PatchNode>(), Braces = braces };
                // Tokens must equal "bpatch" exactly, so "{x;bpatch}" sets Bpatch but "{x;
                // bpatch}" does not.
                node.Bpatch = Array.IndexOf(braces.Split(';'), "bpatch") >= 0;
                (stack.Count > 0 ? stack[stack.Count - 1].Kids : roots).Add(node);
                stack.Add(node);
                continue;
            }
            if (raw == "struct.end") {
                if (stack.Count == 0) throw new FormatException("unbalanced struct.end at " + lineNo);
                stack.RemoveAt(stack.Count - 1);
                continue;
            }
            m = Remove.Match(raw);
            if (m.Success) {
                // Only the innermost open struct counts; a bpatch grandparent does not allow it.
                if (stack.Count == 0 || !stack[stack.Count - 1].Bpatch) throw new FormatException("removenode outside bpatch at " + lineNo);
                stack[stack.Count - 1].Kids.Add(new PatchNode { Name = m.Groups[1].Value, RemoveNode = true });
                continue;
            }
            m = LeafRx.Match(raw);
            if (m.Success && stack.Count > 0) {
                stack[stack.Count - 1].Kids.Add(new PatchNode { Name = m.Groups[1].Value, Value = m.Groups[2].Value });
                continue;
            }
            throw new FormatException("unparsed line " + lineNo + ": " + lines[i]);
        }
        if (stack.Count > 0) throw new FormatException("unclosed struct");
        return roots;
    }

    /// <summary>
    /// Canonical output: three spaces per level, single spaces around ':' and '=', and comments or
    /// blank lines from Parse are not kept. An empty list gives "\n".
    /// </summary>
    public static string Emit(IList<PatchNode> roots) {
        var lines = new List<string>();
        foreach (var r in roots) EmitNode(lines, r, 0);
        return string.Join("\n", lines.ToArray()) + "\n";
    }

    static void EmitNode(List<string> lines, PatchNode n, int depth) {
        string ind = Pad(depth);
        // Tested first because removal nodes also have null Kids and would print as leaves.
        if (n.RemoveNode) { lines.Add(ind + n.Name + " : removenode"); return; }
        if (n.Kids == null) { lines.Add(ind + n.Name + " = " + n.Value); return; }
        lines.Add(ind + n.Name + " : struct.begin" + (n.Braces.Length > 0 ? " {" + n.Braces + "}" : ""));
        foreach (var k in n.Kids) EmitNode(lines, k, depth + 1);
        lines.Add(ind + "struct.end");
    }

    public static string Pad(int depth) {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < depth; i++) sb.Append(Indent);
        return sb.ToString();
    }
}

/// <summary>Applies patch roots to a table of vanilla roots and diffs the result.</summary>
public static class PatchSimulator {
    /// <summary>Converts a patch node into a plain node tree.</summary>
    public static CfgNode Strip(PatchNode p) {
        // Bpatch, Braces and RemoveNode are dropped.
        var node = new CfgNode { Name = p.Name, Value = p.Kids == null ? p.Value : null };
        if (p.Kids != null) {
            node.Kids = new List<CfgNode>();
            foreach (var k in p.Kids) node.Kids.Add(Strip(k));
        }
        return node;
    }

    /// <summary>bpatch descends a struct; otherwise the same name is overwritten wholesale
    /// and a missing one is appended.</summary>
    public static void Merge(CfgNode target, PatchNode patch) {
        // Needs non-null target.Kids. Children apply in order, each matching only the first kid of
        // its name: {a=1, b=2} patched with a=5, c=3, b : removenode becomes {a=5, c=3}.
        foreach (var ch in patch.Kids) {
            var kids = target.Kids;
            int at = -1;
            for (int i = 0; i < kids.Count; i++) if (kids[i].Name == ch.Name) { at = i; break; }
            if (ch.RemoveNode) { if (at >= 0) kids.RemoveAt(at); continue; }
            if (ch.Kids == null) { if (at < 0) kids.Add(Strip(ch)); else kids[at] = Strip(ch); continue; }
            // A bpatch child whose match is a leaf is replaced, not merged.
            if (ch.Bpatch && at >= 0 && kids[at].Kids != null) Merge(kids[at], ch);
            else if (at < 0) kids.Add(Strip(ch));
            else kids[at] = Strip(ch);
        }
    }

    /// <summary>Copies the table and applies each patch root to the copy.</summary>
    public static Dictionary<string, CfgNode> Simulate(IDictionary<string, CfgNode> table, IList<PatchNode> roots) {
        // Keys compare ordinally whatever the input comparer, and a later root with the same name
        // sees the earlier result.
        var work = new Dictionary<string, CfgNode>(StringComparer.Ordinal);
        foreach (var kv in table) work[kv.Key] = kv.Value.Clone();

        foreach (var r in roots) {
            CfgNode existing;
            // A bpatch root merges into the existing root, which keeps its ref;
            // anything else replaces the root.
            if (r.Bpatch && work.TryGetValue(r.Name, out existing) && existing.Kids != null) Merge(existing, r);
            else if (r.Bpatch && work.TryGetValue(r.Name, out existing)) work[r.Name] = Strip(r);
            else work[r.Name] = Strip(r);
        }
        return work;
    }

    /// <summary>Flat path/value map; struct paths end in "/" and map to null.</summary>
    public static void Flat(CfgNode n, string pre, Dictionary<string, string> into) {
        // The root's own name is not in the paths: struct A holding x = 1 gives "/A/" and "/A/x".
        // A repeated leaf name keeps the later value.
        if (n.Kids == null) return;
        foreach (var ch in n.Kids) {
            string path = pre + "/" + ch.Name;
            if (ch.Kids == null) into[path] = ch.Value; else { into[path + "/"] = null; Flat(ch, path, into); }
        }
    }

    /// <summary>Paths changed, removed and added between two trees.</summary>
    public static Diff Compare(CfgNode a, CfgNode b) {
        // Changed entries are {path, value in a, value in b}; Removed holds paths only in a, Added
        // paths only in b, so a leaf turned struct shows "/p" removed and "/p/" added.
        var fa = new Dictionary<string, string>(StringComparer.Ordinal);
        var fb = new Dictionary<string, string>(StringComparer.Ordinal);
        Flat(a, "", fa); Flat(b, "", fb);
        var diff = new Diff();
        foreach (var kv in fa) {
            string before;
            if (fb.TryGetValue(kv.Key, out before)) { if (kv.Value != before) diff.Changed.Add(new[] { kv.Key, kv.Value, before }); }
            else diff.Removed.Add(kv.Key);
        }
        foreach (var kv in fb) if (!fa.ContainsKey(kv.Key)) diff.Added.Add(kv.Key);
        diff.Changed.Sort((x, y) => string.CompareOrdinal(x[0], y[0]));
        diff.Removed.Sort(string.CompareOrdinal);
        diff.Added.Sort(string.CompareOrdinal);
        return diff;
    }

    public sealed class Diff {
        public readonly List<string[]> Changed = new List<string[]>();
        public readonly List<string> Removed = new List<string>();
        public readonly List<string> Added = new List<string>();
    }
}
}
