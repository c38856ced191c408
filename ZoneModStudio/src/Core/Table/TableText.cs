using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZoneModStudio.Core.Table {

public sealed class Dialect
{
    public string Id;
    public char Separator;
    public char Decimal;
    public System.Text.Encoding Encoding;
    public bool Bom;
    public string Eol = "\r\n";

    public static Dialect CsvUk()
    {
        return new Dialect { Id = "csv-uk", Separator = ';', Decimal = ',', Encoding = new System.Text.UTF8Encoding(false), Bom = true };
    }

    /// <summary>Comma separator with a dot for decimals: the other common
    /// "English" CSV layout. UTF-8 BOM on both formats, so that Excel reads non
    /// ASCII text correctly.</summary>
    public static Dialect CsvEn()
    {
        return new Dialect { Id = "csv-en", Separator = ',', Decimal = '.', Encoding = new System.Text.UTF8Encoding(false), Bom = true };
    }

    public static Dialect Tsv(char dec)
    {
        // UTF-8 without BOM so Excel does not add a leading \ufeff to the first header cell.
        return new Dialect { Id = "tsv", Separator = '\t', Decimal = dec, Encoding = new System.Text.UTF8Encoding(false), Bom = false };
    }

    public static char DecimalOf(CultureInfo c)
    {
        // Any culture whose separator is not exactly "," gets '.'.
        return (c ?? CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator == "," ? ',' : '.';
    }

    public static Dialect Clipboard(CultureInfo c)
    {
        return new Dialect { Id = "clip", Separator = '\t', Decimal = DecimalOf(c), Encoding = new System.Text.UTF8Encoding(false), Bom = false };
    }

    /// <summary>Named formats: "csv-uk", "csv-en"; anything else is tab-separated.</summary>
    public static Dialect ForFormat(string format, char? dec)
    {
        Dialect d;
        switch (format) {
        case "csv-uk": d = CsvUk(); break;
        case "csv-en": d = CsvEn(); break;
        // An unnamed format takes its decimal from the current culture.
        default: d = Tsv(DecimalOf(CultureInfo.CurrentCulture)); break;
        }
        // Only ',' or '.' override the format's decimal; any other character is ignored.
        if (dec != null && (dec.Value == ',' || dec.Value == '.')) d.Decimal = dec.Value;
        return d;
    }
}

public sealed class CellRead
{
    public bool Empty;
    public bool Ok;
    public double Value;
    public string Error;          /* decimal | notnum | E06.ambiguous | E06.int | relconv | rel:<error> */
    public Edit.RelativeInput Relative; /* relative / percentage input, order not yet applied */
    public bool Noise;            /* the number was repaired back from a binary artefact */
}

/// <summary>The single cell lexicon, used by import and by verify. Only symbols
/// and case differ between uk and en; rejected with <c>decimal</c> when the cell
/// is written in the other separator than the source's (the common failure in
/// both directions).</summary>
public static class CellText
{
    /// <summary>
    /// The first digit must be 1-9: "1.000" is ambiguous, but "0.500" can only be a decimal.
    /// </summary>
    static readonly Regex Ambiguous =
        new Regex(@"^[+-]?[1-9][0-9]{0,2}(\.[0-9]{3})+$",
            RegexOptions.CultureInvariant);
    static readonly Regex Sci =
        new Regex(@"^[+-]?[0-9]+([.,][0-9]+)?[eE][+-]?[0-9]{1,3}$",
            RegexOptions.CultureInvariant);
    static readonly Regex GroupedDot =
        new Regex(@"^[+-]?[0-9]{1,3}(\.[0-9]{3})+$",
            RegexOptions.CultureInvariant);
    static readonly Regex GroupedComma =
        new Regex(@"^[+-]?[0-9]{1,3}(,[0-9]{3})+$",
            RegexOptions.CultureInvariant);

    /// <summary>A number written in scientific notation in the other separator:
    /// "1,5e-4" must not parse to 15000, and "1.5e-4" must not read as a
    /// thousands-grouped number, so when a non-display separator appears here we
    /// say "decimal" instead.</summary>
    static CellRead ReadSci(string t, string kind, char dec, CellRead r)
    {
        // Sci allows at most one separator in the mantissa, so the first one found is the only
        // one.
        int sep = t.IndexOfAny(new char[] { ',', '.' });
        if (sep >= 0 && t[sep] != dec) { r.Error = "decimal"; return r; }
        double sd;
        // The comma is swapped for a dot only after the separator check, so "1,5e-4" under dec=','
        // parses as 0.00015 under the invariant culture.
        if (!double.TryParse(t.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out sd) || double.IsNaN(sd) || double.IsInfinity(sd)) {
            r.Error = "notnum"; return r;
        }
        if (kind == "bool") { r.Error = "notnum"; return r; }
        double sde = Denoise(sd, kind);
        r.Noise = sde != sd;
        if (kind == "int" && sde != Math.Floor(sde)) { r.Error = "E06.int"; return r; }
        r.Value = sde; r.Ok = true; return r;
    }

    /// <summary>Internal plain rendering (dot), used for display and CSV: no
    /// padding, integers as integers, up to 9 significant digits, no grouping.</summary>
    public static string Plain(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "";
        // Whole numbers under 1e15 convert to long exactly, and -0.0 is written "0". Larger whole
        // numbers go through RenderFloat.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15) return ((long)v).ToString(CultureInfo.InvariantCulture);
        string u = Cfg.ValueLexer.RenderFloat(v);
        if (u.EndsWith(".0", StringComparison.Ordinal)) u = u.Substring(0, u.Length - 2);
        return u;
    }

    /// <summary>A number for the clipboard and for files: the user's own decimal
    /// separator, no padding, integers as integers, up to 9 significant digits.</summary>
    public static string Write(double v, char dec)
    {
        string u = Plain(v);
        // Plain never groups digits, so the only dot replaced is the decimal point.
        return dec == ',' ? u.Replace('.', ',') : u;
    }

    /// <summary>A flag cell: "1" or "0" in every session and format, regardless of
    /// the decimal separator, so that a copied row pastes into a "Yes"/"No"
    /// combobox and "true"/"false" are never introduced.</summary>
    public static string WriteBool(bool b)
    {
        return b ? "1" : "0";
    }

    /// <summary>The number the grid shows for an effective literal, converted by
    /// its display converter (a rate of fire is shown in rounds per minute). Null
    /// when there is no literal or it does not read as a number.</summary>
    public static double? DisplayOf(string literal, string kind, string converter)
    {
        if (literal == null) return null;
        try {
            double d = Cfg.ValueLexer.Scalar(literal);
            if (converter == "rpm") d = Edit.NumberInput.ToDisplay("rpm", d);
            return d;
        } catch (FormatException) {
            return null;
        } catch (OverflowException) {
            return null;
        }
    }

    /// <summary>Clipboard and file cells are padded and may be grouped by the
    /// user's hand: spaces around the sign and grouping are padding. A
    /// thousands-grouped number in a file written for the other decimal
    /// separator is resolved by <see cref="Read"/>; here only spaces and
    /// the signs are cleaned.</summary>
    public static string Clean(string text)
    {
        if (text == null) return "";
        StringBuilder sb = new StringBuilder(text.Length);
        string t = text.Trim();
        for (int i = 0; i < t.Length; i++) {
            char c = t[i];
            // Regular, no-break, narrow no-break and thin spaces are removed anywhere in the text,
            // so "1 234,5" becomes "1234,5".
            if (c == ' ' || c == '\u00a0' || c == '\u202f' || c == '\u2009') {
                continue;
            }
            // The Unicode minus U+2212 becomes an ASCII '-'.
            sb.Append(c == '\u2212' ? '-' : c);
        }
        return sb.ToString();
    }

    /// <summary>A value read out of the binary is a Float approximation. Where the
    /// value lies within 2e-7 (relative) of its seven-digit rendering, it is taken
    /// as a binary artefact and the seven-digit value is returned; anything
    /// further away is a real number and passes through unchanged.
    ///
    /// Integers and booleans are only snapped to the nearest whole number when
    /// they differ from it by no more than 1e-9 (relative, at least absolute).</summary>
    public static double Denoise(double v, string kind)
    {
        if (kind == "int" || kind == "bool") {
            double r = Math.Round(v);
            // Example: 3.0000000001 differs from 3 by 1e-10, which is under 1e-9 × 3, so it
            // becomes 3. Near zero the bound is an absolute 1e-9.
            if (Math.Abs(v - r) <= 1e-9 * Math.Max(1, Math.Abs(v))) return r;
            return v;
        }
        // Zero, NaN and infinities are returned as they are, so the relative test never divides
        // against a zero rounding.
        if (v == 0 || double.IsNaN(v) || double.IsInfinity(v)) return v;
        // Example: 10.8 stored as a Float reads back as 10.80000019073486. G7 gives 10.8, and the
        // difference of 1.9e-7 is under 2e-7 × 10.8 = 2.16e-6, so 10.8 is returned.
        double d = double.Parse(v.ToString("G7", CultureInfo.InvariantCulture),
                                NumberStyles.Float, CultureInfo.InvariantCulture);
        if (Math.Abs(v - d) <= 2e-7 * Math.Abs(d)) return d;
        return v;
    }

    /// <summary>Reads one cell. <paramref name="dec"/> is this cell's decimal
    /// separator: a cell of the other writer's kind is the decimal mistake, not
    /// text — "21,1" returns <c>decimal</c> and the grid outlines the cell.</summary>
    public static CellRead Read(string text, string kind, char dec)
    {
        var r = new CellRead();
        string t = Clean(text);
        // A lone em dash counts as an empty cell, like blank text.
        if (t.Length == 0 || t == "—") { r.Empty = true; return r; }
        string lx = dec == ',' ? "uk" : "en";
        /* A change relative to the current value ("+10", "-15", "10%") is not a
           literal: recognise it before any numeric reading. */
        var ri = Edit.RelativeInput.Parse(t, kind, lx);
        if (ri != null && ri.Relative) {
            if (ri.Error != null) { r.Error = "rel:" + ri.Error; return r; }
            r.Relative = ri; r.Ok = true; return r;
        }
        /* An absolute percent for a non percent field is still a conversion. */
        if (ri != null && ri.PercentAbsolute) {
            r.Value = (double)ri.PercentValue; r.Ok = true; return r;
        }
        if (kind == "bool") {
            double b; string err;
            if (Edit.NumberInput.TryParse(t, "bool", lx, out b, out err)) {
                r.Value = b; r.Ok = true; return r;
            }
            r.Error = "notnum"; return r;
        }
        // This check comes after the absolute-percent case, so only a '%' that nothing else
        // accepted is reported as relconv.
        if (t.EndsWith("%", StringComparison.Ordinal) && kind != "percent") { r.Error = "relconv"; return r; }
        /* Scientific notation ("1e05", "3E-2") in the *other* separator than
           this cell's must not be read as a plain number: a "1.5e-4" under
           dec=',' is the same confusion as "3.5" for "3,5". Do this before the
           grouping check so the diagnostic is the right one. */
        if (Sci.IsMatch(t)) return ReadSci(t, kind, dec, r);
        /* Under dec=',' a dot-grouped number such as "1.000" may be a thousands
           group or a decimal written the other way: ambiguous. */
        if (dec == ',' && Ambiguous.IsMatch(t)) { r.Error = "E06.ambiguous"; return r; }
        /* A number with thousands grouping, "1.234.567,89" / "1,234,567.89": the
           last separator is the decimal, the rest is grouping to remove. */
        string nt = t;
        // Example under dec=',': "1.234.567,89" has its last separator ',' and the rest matching
        // GroupedDot, so it becomes "1234567,89". The same text under dec='.' gives "decimal".
        // This runs only when both separators are present.
        int lastComma = t.LastIndexOf(',');
        int lastDot = t.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0) {
            int lastSep = lastComma > lastDot ? ',' : '.';
            char other = lastSep == ',' ? '.' : ',';
            int p = Math.Max(lastComma, lastDot);
            string whole = t.Substring(0, p);
            if (lastSep != dec || !(other == '.' ? GroupedDot : GroupedComma).IsMatch(whole)) {
                r.Error = "decimal"; return r;
            }
            nt = whole.Replace(other.ToString(), "") + dec + t.Substring(p + 1);
        }
        double v; string err2;
        // An int is parsed as a float so that "2,5" reaches the E06.int check below instead of
        // failing as not a number.
        if (!Edit.NumberInput.TryParse(nt, kind == "int" ? "float" : kind, lx, out v, out err2)) {
            // Only E06.ambiguous is passed through; every other parse error becomes notnum.
            r.Error = err2 == "E06.ambiguous" ? err2 : "notnum"; return r;
        }
        double v2 = Denoise(v, kind);
        r.Noise = v2 != v;
        v = v2;
        if (kind == "int" && v != Math.Floor(v)) { r.Error = "E06.int"; return r; }
        r.Value = v;
        r.Ok = true;
        return r;
    }

    /// <summary>True when two numbers are the same value as the table shows them:
    /// exactly equal, or within the display precision (seven significant digits).
    /// The binary's Float approximation of a value the file wrote in seven digits
    /// differs in the last bits only: 10.79999924 against a shown 10.8.
    /// Integers and flags must be exactly equal.</summary>
    public static bool SameNumber(double a, double b, string kind)
    {
        if (a == b) return true;
        if (kind == "int" || kind == "bool") return false;
        double m = Math.Max(Math.Abs(a), Math.Abs(b));
        // The tolerance is relative to the larger magnitude. For 10.79999924 against 10.8, the
        // difference of 7.6e-7 is under 2e-7 × 10.8 = 2.16e-6.
        return Math.Abs(a - b) <= 2e-7 * m;
    }
}

/// <summary>One component of the key path below a table's own root.</summary>
public sealed class KeySegment
{
    public string Type; /* name | index | anchor */
    public string Name;
    public int Index;
    public string AnchorKey;
    public string AnchorValue;
    public int Occurrence;

    public static KeySegment Of(string name)
    {
        return new KeySegment { Type = "name", Name = name };
    }

    public string Format()
    {
        switch (Type) {
        case "index": return "[" + Index.ToString(CultureInfo.InvariantCulture) + "]";
        case "anchor":
            // The value is escaped so that '/', '}', '=' and '#' inside it cannot end the segment.
            // Occurrence 0 writes no "#n", and ParseSegment rejects "#0", so every anchor has one
            // written form.
            return "{" + AnchorKey + "=" + ColumnKey.Escape(AnchorValue)
                + (Occurrence > 0 ? "#" + Occurrence.ToString(CultureInfo.InvariantCulture) : "") + "}";
        }
        return Name;
    }

    /// <summary>The struct named by this segment; brackets for an index.</summary>
    public string PathName
    {
        get { return Type == "index" ? "[" + Index.ToString(CultureInfo.InvariantCulture) + "]" : Name; }
    }
}

/// <summary>The stable identity of one data column: a declared field id of a
/// widget (gear, its setup, a magazine, a loot pool), an opaque studio-created
/// calculated-column id, or the structure path of a leaf under a table root.</summary>
public sealed class ColumnKey : IEquatable<ColumnKey>
{
    public const int MaxLength = 300;
    public const string RowKey = "row";
    public const string NameKey = "name";

    public string Kind; /* f | c | l | row | name */
    public string FieldId;
    public string Role;
    public string CalcId;
    public List<KeySegment> Path = new List<KeySegment>();
    public string Source = "mine"; /* mine | game | mod:<archive> | studio:<path> */
    public string SourceArg;

    public static readonly string[] Roles = {
        "item", "setup", "magazine", "magazine-extra", "attributes", "damage",
        "npc-attributes", "npc-damage", "npc", "npc-prototype", "trader", "stock",
        "reward", "record"
    };

    public static ColumnKey Field(string fieldId, string source = "mine")
    {
        return new ColumnKey { Kind = "f", FieldId = fieldId, Source = source };
    }

    public static ColumnKey Leaf(string role, string name, string source = "mine")
    {
        var k = new ColumnKey { Kind = "l", Role = role, Source = source };
        k.Path.Add(KeySegment.Of(name));
        return k;
    }

    public bool IsMine { get { return Source == "mine"; } }
    public bool IsFixed { get { return Kind == RowKey || Kind == NameKey; } }
    public bool IsNested
    {
        // Segment type "name" equals NameKey, so any index or anchor segment makes the key nested,
        // as does a path longer than one.
        get { return Kind == "l" && (Path.Count > 1 || Path.Exists(s => s.Type != NameKey)); }
    }

    public ColumnKey WithSource(string source, string arg = null)
    {
        // MemberwiseClone shares the Path list, so the copy gets its own list; the segments
        // themselves stay shared.
        var k = (ColumnKey)MemberwiseClone();
        k.Path = new List<KeySegment>(Path);
        k.Source = source;
        k.SourceArg = arg;
        return k;
    }

    public ColumnKey Mine { get { return WithSource("mine", null); } }

    public List<string> PathNames
    {
        get
        {
            var r = new List<string>();
            foreach (var s in Path) r.Add(s.PathName);
            return r;
        }
    }

    /// <summary>The key without its source reference.</summary>
    public string Body
    {
        get
        {
            switch (Kind) {
            case "f": return "f:" + FieldId;
            case "c": return "c:" + CalcId;
            case "l": {
                var sb = new StringBuilder("l:").Append(Role).Append(':');
                for (int i = 0; i < Path.Count; i++) {
                    if (i > 0) sb.Append('/');
                    sb.Append(Path[i].Format());
                }
                return sb.ToString();
            }
            }
            return Kind;
        }
    }

    public string Format()
    {
        string b = Body;
        // Fixed keys and keys of source "mine" carry no source suffix. TryParse accepts "row" and
        // "name" only as the whole text, so "row@game" does not parse.
        if (IsFixed || Source == "mine") return b;
        if (Source == "game") return b + "@game";
        return b + "@" + Source + ":" + Escape(SourceArg ?? "");
    }

    public override string ToString() { return Format(); }
    /// <summary>
    /// Equality and hashing both use the formatted text, so they always agree.
    /// </summary>
    public bool Equals(ColumnKey other) { return other != null && other.Format() == Format(); }
    public override bool Equals(object obj) { return Equals(obj as ColumnKey); }
    public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Format()); }

    /// <summary>Escapes the characters that delimit a key: '%', '/', '{', '}',
    /// '=', '#', '@', '[', ']', space and every control byte and non-ASCII byte,
    /// and the result is uppercase hexadecimal.</summary>
    public static string Escape(string v)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in Encoding.UTF8.GetBytes(v ?? "")) {
            char c = (char)b;
            // Escaping works on UTF-8 bytes: "é" becomes "%C3%A9", a space "%20", and '%' itself
            // "%25", so Unescape can read every escape back.
            if (b < 0x21 || b > 0x7e || "%/{}=#@[]".IndexOf(c) >= 0) {
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            } else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Reverses <see cref="Escape"/>, or <c>null</c> for a malformed
    /// escape.</summary>
    public static string Unescape(string v)
    {
        List<byte> bytes = new List<byte>();
        for (int i = 0; i < v.Length; i++) {
            char c = v[i];
            if (c == '%') {
                int b;
                // Two characters must follow each '%': "%4" at the end returns null.
                if (i + 2 >= v.Length || !int.TryParse(v.Substring(i + 1, 2),
                        NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b)) return null;
                bytes.Add((byte)b);
                i += 2;
                continue;
            }
            // Raw delimiters and non-printable characters are rejected, so only Escape's output
            // round-trips.
            if (c < 0x21 || c > 0x7e || "/{}=#@[]".IndexOf(c) >= 0) return null;
            bytes.Add((byte)c);
        }
        try {
            // The throwing decoder returns null for an invalid byte sequence such as a lone "%C3".
            return new UTF8Encoding(false, true).GetString(bytes.ToArray());
        } catch (ArgumentException) {
            return null;
        }
    }

    static bool IsName(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s) {
            if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_') return false;
        }
        return true;
    }

    static bool IsId(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 80) return false;
        foreach (char c in s) {
            if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9')
                && c != '_' && c != '.' && c != '-') return false;
        }
        return true;
    }

    static KeySegment ParseSegment(string s)
    {
        if (s.StartsWith("[", StringComparison.Ordinal)) {
            if (s.Length < 3 || !s.EndsWith("]", StringComparison.Ordinal)) return null;
            string inner = s.Substring(1, s.Length - 2);
            // Digits only, so no sign. With the round-trip comparison below, "[07]" is rejected
            // and indices run 0 to 999999.
            foreach (char c in inner) if (c < '0' || c > '9') return null;
            int i;
            if (inner.Length > 6 || !int.TryParse(inner, NumberStyles.None,
                    CultureInfo.InvariantCulture, out i)
                || inner != i.ToString(CultureInfo.InvariantCulture)) return null;
            return new KeySegment { Type = "index", Index = i };
        }
        /* An anchored segment is {anchorKey=Escape(anchorValue)}, optionally
           followed by '#n' for the nth occurrence. */
        if (s.StartsWith("{", StringComparison.Ordinal)) {
            if (s.Length < 4 || !s.EndsWith("}", StringComparison.Ordinal)) return null;
            string inner = s.Substring(1, s.Length - 2);
            int eq = inner.IndexOf('=');
            if (eq <= 0) return null;
            string ak = inner.Substring(0, eq);
            string av = inner.Substring(eq + 1);
            int occ = 0;
            // Escape always encodes '#', so a raw '#' here can only be the occurrence marker.
            int hash = av.IndexOf('#');
            if (hash >= 0) {
                string on = av.Substring(hash + 1);
                if (on.Length == 0 || on.Length > 6
                    || !int.TryParse(on, NumberStyles.None, CultureInfo.InvariantCulture, out occ)
                    || occ <= 0 || on != occ.ToString(CultureInfo.InvariantCulture)) return null;
                av = av.Substring(0, hash);
            }
            if (Array.IndexOf(Edit.RecordCard.AnchorKeys, ak) < 0) return null;
            string val = Unescape(av);
            // An empty anchor value is rejected, so "{k=}" never parses.
            if (val == null || val.Length == 0) return null;
            return new KeySegment { Type = "anchor", AnchorKey = ak, AnchorValue = val, Occurrence = occ };
        }
        if (!IsName(s)) return null;
        return KeySegment.Of(s);
    }

    /// <summary>Parses a key (either a stored response column name or a --column
    /// value). False when the text is not a valid key form or exceeds 300
    /// characters.</summary>
    public static bool TryParse(string text, out ColumnKey key)
    {
        key = null;
        if (text == null) return false;
        string t = text.Trim();
        if (t.Length == 0 || t.Length > MaxLength) return false;
        // Only printable ASCII and the space pass; spaces are then refused by the segment and id
        // checks.
        foreach (char c in t) if (c < 0x20 || c == 0x7f || c > '~') return false;
        if (t == RowKey || t == NameKey) { key = new ColumnKey { Kind = t }; return true; }

        string body = t;
        string source = "mine";
        string sourceArg = null;
        // Escape encodes '@', so the first '@' always begins the source.
        int at = t.IndexOf('@');
        if (at >= 0) {
            body = t.Substring(0, at);
            string s = t.Substring(at + 1);
            if (s == "game" || s == "mine") source = s;
            else if (s.StartsWith("mod:", StringComparison.Ordinal) || s.StartsWith("studio:", StringComparison.Ordinal)) {
                int c = s.IndexOf(':');
                source = s.Substring(0, c);
                sourceArg = Unescape(s.Substring(c + 1));
                // The unescaped source argument must be non-empty, at most 120 characters, and
                // free of '/' and '\'.
                if (string.IsNullOrEmpty(sourceArg) || sourceArg.IndexOf('/') >= 0
                    || sourceArg.IndexOf('\\') >= 0 || sourceArg.Length > 120) return false;
            } else return false;
        }

        var k = new ColumnKey { Source = source, SourceArg = sourceArg };
        if (body.StartsWith("f:", StringComparison.Ordinal)) {
            k.Kind = "f";
            k.FieldId = body.Substring(2);
            if (!IsId(k.FieldId)) return false;
        } else if (body.StartsWith("c:", StringComparison.Ordinal)) {
            k.Kind = "c";
            k.CalcId = body.Substring(2);
            // A calculated column is valid only with source "mine".
            if (!IsId(k.CalcId) || source != "mine") return false;
        } else if (body.StartsWith("l:", StringComparison.Ordinal)) {
            k.Kind = "l";
            string rest = body.Substring(2);
            int c = rest.IndexOf(':');
            if (c <= 0) return false;
            k.Role = rest.Substring(0, c);
            if (Array.IndexOf(Roles, k.Role) < 0) return false;
            string path = rest.Substring(c + 1);
            if (path.Length == 0) return false;
            foreach (string seg in SplitPath(path)) {
                KeySegment s = ParseSegment(seg);
                if (s == null) return false;
                k.Path.Add(s);
            }
            // A path holds at most 16 segments and must end in a plain name.
            if (k.Path.Count == 0 || k.Path.Count > 16
                || k.Path[k.Path.Count - 1].Type != NameKey) return false;
        } else return false;
        key = k;
        return true;
    }

    /* Splits on '/' outside {} so an anchor value may contain slashes. */
    static List<string> SplitPath(string path)
    {
        var r = new List<string>();
        StringBuilder sb = new StringBuilder();
        int depth = 0;
        foreach (char c in path) {
            if (c == '{') depth++;
            else if (c == '}') depth--;
            if (c == '/' && depth == 0) { r.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        r.Add(sb.ToString());
        return r;
    }

    public static ColumnKey Parse(string text)
    {
        ColumnKey k;
        if (!TryParse(text, out k)) {
            throw new FormatException("not a column key: "
                + (text == null ? "null" : (text.Length > 60 ? text.Substring(0, 60) + "…" : text)));
        }
        return k;
    }

    /// <summary>The bracketed section of a response header's last segment.</summary>
    public static string LastBracket(string header)
    {
        if (header == null) return null;
        int close = header.LastIndexOf(']');
        if (close < 0) return null;
        int depth = 0;
        // Brackets are counted back from the last ']', so "a[b[c]]" gives "b[c]". An unbalanced
        // header returns null.
        for (int i = close; i >= 0; i--) {
            if (header[i] == ']') depth++;
            else if (header[i] == '[') {
                depth--;
                if (depth == 0) return header.Substring(i + 1, close - i - 1);
            }
        }
        return null;
    }
}

/// <summary>Reading and writing of delimited table files.</summary>
public static class Csv
{
    /// <summary>A text value a spreadsheet would take for a formula; such a text
    /// cell is written with a leading apostrophe.</summary>
    public static bool NeedsPrefix(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        char c = text[0];
        // A leading tab or CR is prefixed as well as the formula signs.
        return c == '=' || c == '+' || c == '-' || c == '@' || c == '\t' || c == '\r';
    }

    public static string Cell(FileCell cell, Dialect d)
    {
        string t = cell.Text ?? "";
        // Only text cells get the apostrophe, so a numeric cell such as "-5" is written
        // unprefixed.
        if (cell.Type == "text" && NeedsPrefix(t)) t = "'" + t;
        bool quote = cell.Quote || t.IndexOf(d.Separator) >= 0 || t.IndexOf('"') >= 0
            || t.IndexOf('\r') >= 0 || t.IndexOf('\n') >= 0
            || t.Length > 0 && (t[0] == ' ' || t[t.Length - 1] == ' ');
        // In tab-separated output, ';', ',' and edge spaces do not force quotes; only tab, quote,
        // CR and LF do, unless the cell asks for quoting itself.
        if (d.Separator == '\t' && !cell.Quote) {
            quote = t.IndexOf('\t') >= 0 || t.IndexOf('"') >= 0 || t.IndexOf('\r') >= 0 || t.IndexOf('\n') >= 0;
        }
        if (!quote) return t;
        return "\"" + t.Replace("\"", "\"\"") + "\"";
    }

    public static string Text(List<List<FileCell>> rows, Dialect d)
    {
        StringBuilder sb = new StringBuilder();
        foreach (var row in rows) {
            for (int i = 0; i < row.Count; i++) {
                if (i > 0) sb.Append(d.Separator);
                sb.Append(Cell(row[i], d));
            }
            sb.Append(d.Eol);
        }
        return sb.ToString();
    }

    public static byte[] Write(List<List<FileCell>> rows, Dialect d)
    {
        // GetBytes emits no preamble, so the three BOM bytes are added here by hand and Bom is the
        // only switch for them.
        byte[] body = d.Encoding.GetBytes(Text(rows, d));
        if (!d.Bom) return body;
        byte[] r = new byte[body.Length + 3];
        r[0] = 0xef; r[1] = 0xbb; r[2] = 0xbf;
        Buffer.BlockCopy(body, 0, r, 3, body.Length);
        return r;
    }

    /// <summary>Sniffs BOM: UTF-8, UTF-16 LE/BE. Without BOM a valid UTF-8 is
    /// taken as UTF-8, anything else as Windows-1251 (the game's own encoding),
    /// so Russian tables in any encoding open correctly.</summary>
    public static string Decode(byte[] data, out string encodingName)
    {
        if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf) {
            encodingName = "UTF-8";
            return Strict(new UTF8Encoding(false, true), data, 3);
        }
        if (data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe) {
            encodingName = "UTF-16 LE";
            return Strict(new UnicodeEncoding(false, false, true), data, 2);
        }
        if (data.Length >= 2 && data[0] == 0xfe && data[1] == 0xff) {
            encodingName = "UTF-16 BE";
            return Strict(new UnicodeEncoding(true, false, true), data, 2);
        }
        // Without a BOM, any zero byte is an encoding error before UTF-8 is tried. BOM-less UTF-16
        // text holds zeros and would otherwise be misread as Windows-1251.
        foreach (byte b in data) if (b == 0) throw new TableFileException("encoding", null);
        try {
            encodingName = "UTF-8";
            return new UTF8Encoding(false, true).GetString(data);
        } catch (DecoderFallbackException) { }
        encodingName = "Windows-1251";
        return Encoding.GetEncoding(1251).GetString(data);
    }

    static string Strict(Encoding e, byte[] data, int skip)
    {
        try {
            string t = e.GetString(data, skip, data.Length - skip);
            // A decoded NUL is rejected on the BOM paths too, matching the zero-byte rule for
            // files without a BOM.
            if (t.IndexOf('\0') >= 0) throw new TableFileException("encoding", null);
            return t;
        } catch (DecoderFallbackException) {
            throw new TableFileException("encoding", null);
        }
    }

    /// <summary>The separator of the stamped form when the first line carries a
    /// stamp; otherwise the most frequent outside-the-quotes separator on the
    /// first line.</summary>
    public static char DetectSeparator(string firstLine)
    {
        string l = firstLine ?? "";
        /* A quoted stamp: the byte after its undoubled closing quote. */
        if (l.StartsWith("\"zms-table/", StringComparison.Ordinal)) {
            int q = 1;
            while (q < l.Length) {
                if (l[q] != '"') { q++; continue; }
                // A doubled quote is a literal quote inside the stamp; a single one closes it, and
                // the separator must follow that closing quote directly or the count below
                // decides.
                if (q + 1 >= l.Length || l[q + 1] != '"') break;
                q += 2;
            }
            if (q + 1 < l.Length && (l[q + 1] == ';' || l[q + 1] == ',' || l[q + 1] == '\t')) {
                return l[q + 1];
            }
        } else if (TableFile.IsMeta(l)) {
            /* An unquoted stamp: the first separator that is not a dec= value. */
            for (int i = 0; i < l.Length; i++) {
                // The added 4 and the loop's own increment also skip the character after "dec=",
                // so in "dec=,;" the ',' is passed over and ';' is returned.
                if (string.CompareOrdinal(l, i, "dec=", 0, 4) == 0) { i += 4; continue; }
                if (l[i] == ';' || l[i] == ',' || l[i] == '\t') return l[i];
            }
        }
        int semi = 0, comma = 0, tab = 0;
        bool inQuote = false;
        foreach (char c in l) {
            // A doubled quote toggles twice and so leaves the state unchanged.
            if (c == '"') { inQuote = !inQuote; continue; }
            if (inQuote) continue;
            if (c == ';') semi++;
            else if (c == ',') comma++;
            else if (c == '\t') tab++;
        }
        // On a tie, tab wins over ';' and ';' wins over ','. "a;b,c" gives ';', and a line with no
        // separator at all also gives ';'.
        if (tab >= semi && tab >= comma && tab > 0) return '\t';
        if (semi >= comma && semi > 0) return ';';
        return comma > 0 ? ',' : ';';
    }

    static string FirstLine(string text)
    {
        int i = text.IndexOfAny(new char[] { '\r', '\n' });
        return i >= 0 ? text.Substring(0, i) : text;
    }

    public static TableFile Parse(string text)
    {
        // A decoded BOM character is dropped so that the stamp check sees the opening quote or
        // text as the first character.
        if (text.Length > 0 && text[0] == '\ufeff') text = text.Substring(1);
        char sep = DetectSeparator(FirstLine(text));
        TableFile t = ParseWith(text, sep);
        if (t.Rows.Count > 0 && t.Rows[0].Count == 1
            && TableFile.IsMeta(t.Rows[0][0].Text)) {
            /* The stamp came out as a single cell although it holds separators:
               the file was split with the wrong separator. */
            string m = t.Rows[0][0].Text.Replace("dec=,", "").Replace("dec=.", "").Replace("dec=;", "");
            if (m.IndexOf(',') >= 0 || m.IndexOf(';') >= 0 || m.IndexOf('\t') >= 0) {
                throw new TableFileException("onecol", null);
            }
        }
        return t;
    }

    /// <summary>The length cap on one decoded cell.</summary>
    const int MaxCellBytes = 32767;
    /// <summary>Hard caps on the size of a file, so that a corrupt or crafted
    /// file is rejected instead of being read whole.</summary>
    const long MaxCells = 4000000;
    const int MaxCols = 2048;
    const int MaxLine = 4 * 1024 * 1024;
    const int MaxRows = 50000;

    /// <summary>Quoted fields may contain the separator and line endings; a quote
    /// opens a field only as the first character of a cell, and a doubled quote
    /// inside it is a literal quote. An empty cell, quoted or not, is a gap.</summary>
    public static TableFile ParseWith(string text, char sep)
    {
        TableFile t = new TableFile();
        t.Dialect = new Dialect { Id = sep == '\t' ? "tsv" : "csv", Separator = sep,
            Decimal = sep == ',' ? '.' : ',' };
        var row = new List<FileCell>();
        StringBuilder cell = new StringBuilder();
        bool q = false;
        bool wasQuoted = false;
        int lineLen = 0;
        long cells = 0;
        int i = 0, n = text.Length;
        Action endCell = delegate {
            // The cap is checked against the cell's character count.
            if (cell.Length > MaxCellBytes) {
                throw new TableFileException("toobig", "cell > " + MaxCellBytes.ToString(CultureInfo.InvariantCulture));
            }
            if (++cells > MaxCells) throw new TableFileException("toobig", "cells > " + MaxCells.ToString(CultureInfo.InvariantCulture));
            row.Add(cell.Length == 0 ? FileCell.Gap : FileCell.T(cell.ToString(), 5));
            if (row.Count > MaxCols) throw new TableFileException("toobig", "columns > " + MaxCols.ToString(CultureInfo.InvariantCulture));
            cell.Clear();
            wasQuoted = false;
        };
        Action endRow = delegate {
            endCell();
            t.Rows.Add(row);
            // MaxRows + 1 rows are allowed in all, so a file is rejected only at its 50002nd row.
            if (t.Rows.Count > MaxRows + 1) throw new TableFileException("toobig", "rows > " + MaxRows.ToString(CultureInfo.InvariantCulture));
            row = new List<FileCell>();
            lineLen = 0;
        };
        while (i < n) {
            char c = text[i];
            // Line endings inside a quoted field do not reset this count, so a multi-line quoted
            // cell counts against the line where it started.
            if (++lineLen > MaxLine) throw new TableFileException("toobig", "line > 4 MiB");
            if (q) {
                if (c == '"') {
                    if (i + 1 < n && text[i + 1] == '"') { cell.Append('"'); i += 2; continue; }
                    q = false;
                    i++;
                    continue;
                }
                cell.Append(c);
                i++;
                continue;
            }
            // A quote opens a field only at the start of a cell, and only once. After the closing
            // quote, later characters go into the same cell as plain text, and a second quote is
            // literal.
            if (c == '"' && cell.Length == 0 && !wasQuoted) {
                q = true; wasQuoted = true; i++; continue;
            }
            if (c == sep) { endCell(); i++; continue; }
            if (c == '\r' || c == '\n') {
                endRow();
                if (c == '\r' && i + 1 < n && text[i + 1] == '\n') i++;
                i++;
                continue;
            }
            cell.Append(c);
            i++;
        }
        // A trailing line ending leaves nothing pending, so it adds no empty last row. A lone ""
        // at the very end still makes a row holding one gap.
        if (cell.Length > 0 || row.Count > 0 || wasQuoted) endRow();
        return t;
    }
}

}
