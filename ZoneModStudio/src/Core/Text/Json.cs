/*
 * Converts between JSON text and the JObject, List<object> and JNumber model. Parse drives a
 * private recursive-descent Reader whose single Pos cursor moves forward through the text: each
 * value method starts on its opening character and leaves Pos just past the value. Writing goes
 * through one recursive Emit, where a null newline string gives compact output and a non-null one
 * carries the current indentation into nested containers. Keys and string values both go through
 * Quote, so they escape the same way, and the Reader's String undoes those escapes so written text
 * parses back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZoneModStudio.Core.Text {
    /// <summary>
    /// JSON reader and writer over JObject. Numbers read as JNumber (the literal kept as
    /// written), arrays as List&lt;object&gt;. Files are UTF-8 without BOM, indented by two
    /// spaces with "\n" line ends; Compact is the same text on one line with no spaces.
    /// </summary>
    public static class Json {
        /// <summary>Throws FormatException on text that is not one JSON value.</summary>
        public static object Parse(string text) {
            // A null text makes the Reader constructor throw ArgumentNullException rather than
            // FormatException.
            var r = new Reader(text);
            object v = r.Value();
            // Trailing whitespace is allowed, but anything else left over is an error reported at
            // its position, such as the second value in "1 2".
            r.Space();
            if (r.Pos < text.Length) throw r.Bad("text after the value");
            return v;
        }

        /// <summary>Throws FormatException when the text is not a JSON object.</summary>
        public static JObject ParseObject(string text) {
            JObject o = Parse(text) as JObject;
            if (o == null) throw new FormatException("JSON: an object was expected");
            return o;
        }

        /// <summary>The file as a JSON object; a BOM is skipped.</summary>
        public static JObject ReadFile(string path) {
            return ParseObject(File.ReadAllText(path, Encoding.UTF8));
        }

        public static string Compact(object value) {
            var sb = new StringBuilder();
            Emit(sb, value, null);
            return sb.ToString();
        }

        public static string Write(object value) {
            var sb = new StringBuilder();
            // The top level starts with no indentation and each nested level adds two spaces to
            // this string; no newline follows the final bracket.
            Emit(sb, value, "\n");
            return sb.ToString();
        }

        public static byte[] WriteBytes(object value) { return new UTF8Encoding(false).GetBytes(Write(value)); }

        // nl is null for compact output, else the newline plus the current indentation.
        static void Emit(StringBuilder sb, object v, string nl) {
            // The order of these tests matters. A string must be caught before the IEnumerable
            // branch, because it is a sequence of chars and would otherwise be written as an
            // array. Enums are kept out of the IFormattable branch so they fall through to the
            // final quoted ToString.
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // A JNumber is written back as its kept literal, so a number read as "1.50" is written
            // as "1.50" again.
            if (v is JNumber) { sb.Append(((JNumber)v).Raw); return; }
            // The round-trip "R" format with the invariant culture keeps a dot as the decimal
            // separator whatever the machine's locale.
            if (v is double) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is float) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is IFormattable && !(v is Enum)) { sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture)); return; }
            // In compact mode inner stays null, and StringBuilder.Append of a null string adds
            // nothing, so the same loops below write no whitespace.
            string inner = nl == null ? null : nl + "  ";
            // JObject is tested before IEnumerable so it is always written as an object with keys,
            // whatever interfaces it has.
            JObject o = v as JObject;
            if (o != null) {
                sb.Append('{');
                bool first = true;
                foreach (string k in o.Keys) {
                    if (!first) sb.Append(',');
                    first = false;
                    // Each member goes on its own line one level deeper. For example, {"a":[1]}
                    // written indented becomes { at column zero, "a": [ at two spaces, 1 at four,
                    // ] at two and } at zero.
                    sb.Append(inner);
                    Quote(sb, k);
                    sb.Append(nl == null ? ":" : ": ");
                    Emit(sb, o[k], inner);
                }
                // The closing newline is added only after at least one member, so an empty object
                // is written as {} in both modes.
                if (!first) sb.Append(nl);
                sb.Append('}');
                return;
            }
            IEnumerable list = v as IEnumerable;
            if (list != null) {
                sb.Append('[');
                bool first = true;
                foreach (object e in list) {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(inner);
                    Emit(sb, e, inner);
                }
                if (!first) sb.Append(nl);
                sb.Append(']');
                return;
            }
            // Anything that reaches this line, such as an enum, is written as the quoted text of
            // its ToString.
            Quote(sb, v.ToString());
        }

        static void Quote(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Reader {
            readonly string s;
            public int Pos;
            public Reader(string text) { s = text ?? throw new ArgumentNullException("text"); }

            public FormatException Bad(string what) { return new FormatException("JSON: " + what + " at character " + Pos); }

            /// <summary>
            /// Only the four JSON whitespace characters are skipped; any other space character is
            /// left for the caller to reject.
            /// </summary>
            public void Space() { while (Pos < s.Length && (s[Pos] == ' ' || s[Pos] == '\t' || s[Pos] == '\n' || s[Pos] == '\r')) Pos++; }

            public object Value() {
                Space();
                if (Pos >= s.Length) throw Bad("unexpected end");
                char c = s[Pos];
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                // Word matches an exact ordinal prefix, so "truex" reads as true and then fails
                // later on the leftover x. A word cut short by the end of the text does not match.
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Bad("unexpected '" + c + "'");
            }

            bool Word(string w) {
                if (string.CompareOrdinal(s, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }

            void Expect(char c) {
                Space();
                if (Pos >= s.Length || s[Pos] != c) throw Bad("'" + c + "' expected");
                Pos++;
            }

            JObject Object() {
                var o = new JObject();
                // Value has already seen the '{', so this step only skips it.
                Pos++;
                Space();
                if (Pos < s.Length && s[Pos] == '}') { Pos++; return o; }
                while (true) {
                    Space();
                    if (Pos >= s.Length || s[Pos] != '"') throw Bad("a key expected");
                    string k = String();
                    Expect(':');
                    // A repeated key is not rejected here; it is simply assigned again through the
                    // indexer.
                    o[k] = Value();
                    Space();
                    // After a comma the loop demands another key, so a trailing comma as in
                    // {"a":1,} fails with "a key expected".
                    if (Pos < s.Length && s[Pos] == ',') { Pos++; continue; }
                    Expect('}');
                    return o;
                }
            }

            List<object> Array() {
                var a = new List<object>();
                Pos++;
                Space();
                if (Pos < s.Length && s[Pos] == ']') { Pos++; return a; }
                while (true) {
                    // After a comma Value is called again, so [1,] fails when Value meets the ']'.
                    a.Add(Value());
                    Space();
                    if (Pos < s.Length && s[Pos] == ',') { Pos++; continue; }
                    Expect(']');
                    return a;
                }
            }

            string String() {
                var sb = new StringBuilder();
                Pos++;
                while (true) {
                    if (Pos >= s.Length) throw Bad("unterminated string");
                    char c = s[Pos++];
                    if (c == '"') return sb.ToString();
                    // A raw control character must be escaped inside a string, so a literal
                    // newline here is an error.
                    if (c < ' ') throw Bad("control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= s.Length) throw Bad("unterminated string");
                    char e = s[Pos++];
                    switch (e) {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            // Exactly four hex digits are required, and AllowHexSpecifier alone
                            // permits no sign or whitespace. Four digits always fit in a char, so
                            // the two halves of a surrogate pair arrive as two separate escapes.
                            if (Pos + 4 > s.Length || !int.TryParse(s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw Bad("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Bad("bad escape");
                    }
                }
            }

            // The JSON number grammar: -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
            JNumber Number() {
                int start = Pos;
                if (s[Pos] == '-') Pos++;
                // A leading 0 takes no further integer digits, so "012" reads as 0 and the 1 is
                // then rejected by the caller. Tracing "-12.5e+3": the sign, the digits 12, the
                // '.', the digit 5, the 'e', the '+' and the digit 3 are consumed, and the whole
                // literal is kept.
                if (Pos < s.Length && s[Pos] == '0') Pos++;
                else if (Digits() == 0) throw Bad("bad number");
                if (Pos < s.Length && s[Pos] == '.') { Pos++; if (Digits() == 0) throw Bad("bad number"); }
                if (Pos < s.Length && (s[Pos] == 'e' || s[Pos] == 'E')) {
                    Pos++;
                    if (Pos < s.Length && (s[Pos] == '+' || s[Pos] == '-')) Pos++;
                    if (Digits() == 0) throw Bad("bad number");
                }
                return new JNumber(s.Substring(start, Pos - start));
            }

            int Digits() {
                int n = 0;
                // Returns how many digits it consumed, so Number can treat zero as a missing part
                // of the number.
                while (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9') { Pos++; n++; }
                return n;
            }
        }
    }
}
