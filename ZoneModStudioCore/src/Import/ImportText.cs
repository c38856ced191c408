/*
 * Turns incoming file bytes into text and then into a tree of named blocks, values and removals.
 * Decode accepts a byte-order mark or strict UTF-8 and reports a reason key instead of text when
 * it cannot. Parse reads line by line, keeping a stack of open struct.begin blocks so each leaf or
 * removal attaches to the innermost one. The first bad line stops parsing and records its number
 * and reason, and any partly read top-level block is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import {
    /// <summary>
    /// Decoding and parsing for incoming files, kept free of I/O so it can run on
    /// any thread.
    /// </summary>
    public sealed class ImpNode {
        public string      Name;
        public string      Value;                 // leaves only
        public List<ImpNode> Kids;                // containers only
        /// <summary>
        /// Set only when the braces hold the exact token "bpatch" between semicolons.
        /// </summary>
        public bool        Bpatch;
        public bool        Reference;             // refkey/refurl/bskipref inside the braces
        public bool        RemoveNode;            // "name : removenode"
        public int         Line;
        public string      Head;                  // trimmed source line for messages
        /// <summary>
        /// The brace text with its outer braces and spaces trimmed; stays empty for leaves,
        /// removals and heads without braces.
        /// </summary>
        public string      Braces = "";           // raw {...} contents
    }

    /// <summary>
    /// The first failure ends parsing, so Roots holds only the complete top-level blocks read
    /// before it.
    /// </summary>
    public sealed class ImpParse {
        public readonly List<ImpNode> Roots = new List<ImpNode>();
        public int    FailLine;                   // 0 when clean
        public string FailWhy;
        /// <summary>
        /// Counts the lines parsed, not including one trailing blank line.
        /// </summary>
        public int    Lines;
    }

    public static class ImportText {
        public const int MaxBytes = 8*1024*1024;
        public const int MaxLines = 200000;
        public const int MaxDepth = 32;

        /// <summary>
        /// Captures the name and an optional single brace group; a '}' inside the braces makes the
        /// line fail to match.
        /// </summary>
        static readonly Regex Head = new Regex(
            @"^(\S+)\s*:\s*struct\.begin\s*(\{[^}]*\})?\s*$", RegexOptions.CultureInvariant);
        static readonly Regex Remove = new Regex(
            @"^(\S+)\s*:\s*removenode\s*$", RegexOptions.CultureInvariant);
        static readonly Regex Leaf = new Regex(
            @"^(\S+)\s*=\s*(.*?)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Decode incoming bytes: byte-order mark first, then BOM-less UTF-8 that
        /// decodes without error. Anything invalid is a hard error, never a guess.
        /// </summary>
        public static string Decode(byte[] raw, out string problem) {
            problem = null;
            // Size is checked before any decoding, so an oversized file is rejected as "size" even
            // if it would decode.
            if (raw.Length > MaxBytes) { problem = "size"; return null; }
            try {
                // The UTF-8 mark is tested first, then little-endian and big-endian UTF-16; these
                // encoders throw on invalid bytes, so bad input ends as "encoding".
                if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                    return new UTF8Encoding(false, true).GetString(raw, 3, raw.Length - 3);
                if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                    return new UnicodeEncoding(false, false, true).GetString(raw, 2, raw.Length - 2);
                if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                    return new UnicodeEncoding(true, false, true).GetString(raw, 2, raw.Length - 2);
                // With no mark, the bytes must be valid UTF-8 or the result is "encoding".
                return new UTF8Encoding(false, true).GetString(raw);
            } catch (DecoderFallbackException) {
                problem = "encoding";
                return null;
            } catch (ArgumentException) {
                problem = "encoding";
                return null;
            }
        }

        /// <summary>Strip // comments that sit outside a quoted string.</summary>
        public static string StripComment(string line) {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                // Each double quote flips the state, so in x = "a//b" // note only the text from
                // the second // is removed.
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '/' && i + 1 < line.Length && line[i+1] == '/')
                    return line.Substring(0, i);
            }
            return line;
        }

        /// <summary>Split a decoded text into lines, normalizing CRLF/CR and tabs.</summary>
        public static string[] Lines(string text) {
            // CRLF is replaced before lone CR so one Windows line break does not become two lines.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n');
        }

        public static string Excerpt(string line) {
            string t = (line ?? "").Trim();
            return t.Length <= 120 ? t : t.Substring(0, 120);
        }

        public static ImpParse Parse(string text) {
            var res = new ImpParse();
            var lines = Lines(text);
            int n = lines.Length;
            // Only one trailing blank line is dropped; earlier blank lines are skipped inside the
            // loop.
            if (n > 0 && lines[n-1].Trim().Length == 0) n--;   // trailing newline
            res.Lines = n;
            var stack = new List<ImpNode>();
            for (int i = 0; i < n; i++) {
                int lineNo = i + 1;
                if (lineNo > MaxLines) { Fail(res, stack, lineNo, "lines"); return res; }
                string content = StripComment(lines[i]).Trim();
                if (content.Length == 0) continue;

                var m = Head.Match(content);
                if (m.Success) {
                    // For example, "{ bpatch; refkey=x }" becomes "bpatch; refkey=x", and
                    // splitting on ';' marks both Bpatch and Reference.
                    string braces = m.Groups[2].Success ? m.Groups[2].Value.Trim('{','}',' ') : "";
                    var node = new ImpNode { Name = m.Groups[1].Value, Kids = new List<ImpNode>(),
                                             Braces = braces, Line = lineNo, Head = Excerpt(lines[i]) };
                    foreach (string raw in braces.Split(';')) {
                        string bit = raw.Trim();
                        if (bit == "bpatch") node.Bpatch = true;
                        else if (bit.StartsWith("refkey", StringComparison.Ordinal)
                                 || bit.StartsWith("refurl", StringComparison.Ordinal)
                                 || bit == "bskipref") node.Reference = true;
                    }
                    // With 32 blocks already open, the 33rd nested head fails and is never
                    // attached.
                    if (stack.Count >= MaxDepth) { Fail(res, stack, lineNo, "depth"); return res; }
                    (stack.Count > 0 ? stack[stack.Count-1].Kids : res.Roots).Add(node);
                    stack.Add(node);
                    continue;
                }
                if (content == "struct.end") {
                    if (stack.Count == 0) { Fail(res, stack, lineNo, "struct.end"); return res; }
                    stack.RemoveAt(stack.Count - 1);
                    continue;
                }

                // A removal is attached as a childless node and is not pushed, so it opens no
                // block.
                m = Remove.Match(content);
                if (m.Success) {
                    var node = new ImpNode { Name = m.Groups[1].Value, RemoveNode = true,
                                             Line = lineNo, Head = Excerpt(lines[i]) };
                    (stack.Count > 0 ? stack[stack.Count-1].Kids : res.Roots).Add(node);
                    continue;
                }

                m = Leaf.Match(content);
                // A leaf belongs inside a struct. A statement at column 0 with no
                // enclosing block is genuinely malformed; say where.
                if (m.Success && stack.Count > 0) {
                    stack[stack.Count-1].Kids.Add(new ImpNode {
                        Name = m.Groups[1].Value, Value = m.Groups[2].Value,
                        Line = lineNo, Head = Excerpt(lines[i]) });
                    continue;
                }
                Fail(res, stack, lineNo, "line");
                return res;
            }
            // An unclosed block is reported at the last counted line.
            if (stack.Count > 0) Fail(res, stack, n, "unclosed");
            return res;
        }

        /// <summary>
        /// Removing stack[0] drops the outermost open block and everything nested in it, while
        /// complete earlier roots remain.
        /// </summary>
        static void Fail(ImpParse res, List<ImpNode> stack, int line, string why) {
            res.FailLine = line;
            res.FailWhy = why;
            // The block still open when parsing stopped is not offered.
            if (stack.Count > 0) res.Roots.Remove(stack[0]);
        }
    }
}
