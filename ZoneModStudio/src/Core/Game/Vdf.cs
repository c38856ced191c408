/*
 * Parses nested key/value text into case-insensitive dictionaries by recursive descent. Parse
 * starts at position 0 and fills the root. ParseInto reads a key token and then a value token
 * until the input ends or a closing brace appears, recursing when the value is an opening brace.
 * Token skips whitespace and // comments, then returns a brace, a quoted string or a bare word.
 * Child and Str read one level of the result and return null for a null dictionary, an absent key
 * or a value of the other kind.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZoneModStudio.Core.Game
{
    /// <summary>
    /// Minimal Valve VDF/ACF text parser. Values map to string or nested Dictionary.
    /// </summary>
    public static class Vdf
    {
        public static Dictionary<string, object> Parse(string text)
        {
            int pos = 0;
            var root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ParseInto(text, ref pos, root, 0);
            return root;
        }

        /// <summary>
        /// Nesting deeper than 64 levels throws FormatException. A repeated key keeps its last
        /// value. A key followed by "}" or by end of input is dropped, so { "a" } stores nothing.
        /// </summary>
        private static void ParseInto(string s, ref int pos, Dictionary<string, object> into, int depth)
        {
            if (depth > 64)
            {
                throw new FormatException("VDF too deep");
            }
            while (true)
            {
                string key = Token(s, ref pos);
                // A "}" at the root level ends parsing silently, and any text after it is ignored.
                if (key == null || key == "}")
                {
                    return;
                }
                if (key == "{")
                {
                    throw new FormatException("VDF: unexpected {");
                }
                string val = Token(s, ref pos);
                if (val == null)
                {
                    return;
                }
                if (val == "{")
                {
                    var sub = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    ParseInto(s, ref pos, sub, depth + 1);
                    into[key] = sub;
                }
                else if (val == "}")
                {
                    return;
                }
                else
                {
                    into[key] = val;
                }
            }
        }

        /// <summary>
        /// Returns null only at end of input. pos is left just after the token it returns.
        /// </summary>
        private static string Token(string s, ref int pos)
        {
            while (pos < s.Length)
            {
                char c = s[pos];
                if (char.IsWhiteSpace(c))
                {
                    pos++;
                    continue;
                }
                // Only a double slash starts a comment, which runs to the newline. A single slash
                // becomes part of a bare word.
                if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
                {
                    while (pos < s.Length && s[pos] != '\n') pos++;
                    continue;
                }
                break;
            }
            if (pos >= s.Length)
            {
                return null;
            }
            char ch = s[pos];
            if (ch == '{' || ch == '}')
            {
                pos++;
                return ch.ToString();
            }
            var sb = new StringBuilder();
            if (ch == '"')
            {
                pos++;
                while (pos < s.Length && s[pos] != '"')
                {
                    // \n and \t become control characters, and any other escaped character is
                    // taken literally. For example, \" gives a quote and \\ gives a backslash.
                    if (s[pos] == '\\' && pos + 1 < s.Length)
                    {
                        char nxt = s[pos + 1];
                        sb.Append(nxt == 'n' ? '\n' : nxt == 't' ? '\t' : nxt);
                        pos += 2;
                    }
                    else
                    {
                        sb.Append(s[pos++]);
                    }
                }
                // Steps over the closing quote. An unterminated string runs to end of input, and
                // the next call then sees end of input.
                pos++;
                return sb.ToString();
            }
            // A bare word ends at whitespace or a brace, and any quotes inside it are kept as
            // characters.
            while (pos < s.Length)
            {
                char d = s[pos];
                if (char.IsWhiteSpace(d) || d == '{' || d == '}') break;
                sb.Append(d);
                pos++;
            }
            return sb.ToString();
        }

        // Convenience: nested get.
        public static Dictionary<string, object> Child(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return null;
            }
            object v;
            return d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null)
            {
                return null;
            }
            object v;
            return d.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
