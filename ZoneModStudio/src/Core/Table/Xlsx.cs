/*
 * Writes a table as a minimal Office Open XML workbook and reads tables back from workbooks, using
 * only ZipArchive and XmlDocument. Write builds every package part as a string: content types,
 * relationships, the workbook, a fixed style sheet, the data sheet with optional column widths,
 * and a second sheet. In that second sheet, row 1 holds the meta text and the later rows hold
 * book.Map. Read resolves the workbook's sheet list through its relationships and loads shared
 * strings and per-style number-format flags. It then turns the first listed sheet into rows of
 * FileCell and, when a later sheet is named zms, fills ZmsMap from it. Malformed or oversized
 * input ends in a TableFileException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ZoneModStudio.Core.Table
{
    /// <summary>
    /// The spreadsheet book, written and read with the zip classes alone. The export is one sheet
    /// of inline text and plain numbers, with a hidden "zms" sheet holding the meta line and the
    /// column map; the reader takes the first sheet of any book and that map when it is there.
    /// </summary>
    public static class Xlsx
    {
        /// <summary>
        /// Write always gives the second sheet this name, and SheetName renames a user sheet that
        /// would collide with it.
        /// </summary>
        const string MapSheet = "zms";
        /// <summary>
        /// The spreadsheet namespace for workbook, sheet and style parts. Rel below serves both as
        /// the r: prefix namespace and as the base of relationship type URIs.
        /// </summary>
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const long MaxPart = 256L << 20;   // one unpacked part: a bound on what a small file may expand to

        public static byte[] Write(XlsxBook book)
        {
            // leaveOpen is true, so the MemoryStream stays readable after disposing the archive
            // writes its central directory. ToArray runs only after the using block has ended.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Both sheets and the styles part are declared. There is no shared-strings part,
                // because all text is written inline.
                Part(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet2.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Part(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                // rId1 and rId2 here must match the Ids in workbook.xml.rels below. The user's
                // sheet name is cleaned first, then escaped.
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>"
                    + "<sheet name=\"" + Esc(SheetName(book.SheetName)) + "\" sheetId=\"1\" r:id=\"rId1\"/>"
                    + "<sheet name=\"" + MapSheet + "\" sheetId=\"2\" state=\"hidden\" r:id=\"rId2\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet2.xml\"/>"
                    + "<Relationship Id=\"rId3\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/></Relationships>");
                // Cell formats in TableStyles order: text, header (bold, wrapped: the key is its
                // second line), meta (grey italic), value, game value (grey fill), new value (yellow fill).
                Part(zip, "xl/styles.xml", "<styleSheet xmlns=\"" + Main + "\">"
                    + "<fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>"
                    + "<font><i/><sz val=\"9\"/><color rgb=\"FF808080\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
                    + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFEDEDED\"/></patternFill></fill>"
                    + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFFF2CC\"/></patternFill></fill></fills>"
                    + "<borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs><cellXfs count=\"6\">"
                    + "<xf/><xf fontId=\"1\" applyFont=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
                    + "<xf fontId=\"2\" applyFont=\"1\"/><xf/><xf fillId=\"2\" applyFill=\"1\"/><xf fillId=\"3\" applyFill=\"1\"/></cellXfs>"
                    + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");

                // The cols element precedes sheetData, as the schema order requires. Each width
                // gets its own 1-based column, formatted with the invariant culture so the decimal
                // separator is always a dot.
                var sb = new StringBuilder("<worksheet xmlns=\"" + Main + "\">");
                if (book.Widths.Count > 0)
                {
                    sb.Append("<cols>");
                    for (int i = 0; i < book.Widths.Count; i++)
                        sb.Append("<col min=\"").Append(i + 1).Append("\" max=\"").Append(i + 1).Append("\" width=\"")
                          .Append(book.Widths[i].ToString("0.##", CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/>");
                    sb.Append("</cols>");
                }
                // Rows appends the sheetData to the same builder that already holds the cols
                // element.
                Part(zip, "xl/worksheets/sheet1.xml", Rows(sb, book.Rows).Append("</worksheet>").ToString());

                // In the map sheet, row 1 holds only the meta text; every later row is one
                // string[] of book.Map, with all cells written as text.
                var map = new List<List<FileCell>> { new List<FileCell> { FileCell.T(book.Meta) } };
                foreach (string[] m in book.Map)
                {
                    var line = new List<FileCell>();
                    foreach (string s in m) line.Add(FileCell.T(s));
                    map.Add(line);
                }
                Part(zip, "xl/worksheets/sheet2.xml", Rows(new StringBuilder("<worksheet xmlns=\"" + Main + "\">"), map).Append("</worksheet>").ToString());
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Rows are numbered from 1 and cells are lettered from column 0 with TableFile.Letter.
        /// Every row is written, so an empty row list still produces a row element.
        /// </summary>
        static StringBuilder Rows(StringBuilder sb, List<List<FileCell>> rows)
        {
            sb.Append("<sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                string n = (r + 1).ToString(CultureInfo.InvariantCulture);
                sb.Append("<row r=\"").Append(n).Append("\">");
                for (int c = 0; c < rows[r].Count; c++)
                {
                    FileCell cell = rows[r][c];
                    sb.Append("<c r=\"").Append(TableFile.Letter(c)).Append(n).Append('"');
                    // Style 0 is the default and is left out.
                    if (cell.Style != 0) sb.Append(" s=\"").Append(cell.Style).Append('"');
                    // Number cells get no t attribute, which marks them as numeric. Their Text is
                    // written as it is, without conversion.
                    if (cell.Type == "number")
                    {
                        // An empty number cell keeps its style and holds no value.
                        sb.Append('>');
                        // The formula is written before its value, as the cell schema orders them.
                        if (cell.Formula != null) sb.Append("<f>").Append(Esc(cell.Formula)).Append("</f>");
                        if (!string.IsNullOrEmpty(cell.Text)) sb.Append("<v>").Append(Esc(cell.Text)).Append("</v>");
                        sb.Append("</c>");
                        continue;
                    }
                    // Sub is joined after a line feed, and the header style's wrap setting shows
                    // it on its own line.
                    string text = cell.Sub == null ? cell.Text : cell.Text + "\n" + cell.Sub;
                    // xml:space="preserve" keeps leading spaces, trailing spaces and line breaks
                    // in the text.
                    sb.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(Esc(text)).Append("</t></is></c>");
                }
                sb.Append("</row>");
            }
            return sb.Append("</sheetData>");
        }

        static void Part(ZipArchive zip, string name, string xml)
        {
            // UTF-8 without a byte-order mark, matching the declaration written first. Disposing
            // the writer also closes the entry stream.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n");
                w.Write(xml);
            }
        }

        // Characters XML cannot carry at all are dropped; the rest are escaped.
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            // A null string is treated as empty.
            foreach (char c in s ?? "")
            {
                // && binds tighter than ||, so this reads as: a control character other than tab,
                // LF or CR, or U+FFFE, or U+FFFF.
                if (c < ' ' && c != '\t' && c != '\n' && c != '\r' || c == '\uFFFE' || c == '\uFFFF') continue;
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    // A carriage return is written as a character reference, because XML parsers
                    // turn a literal CR into LF; the reference keeps it.
                    case '\r': sb.Append("&#13;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // A sheet name has at most 31 characters and none of []:*?/\.
        static string SheetName(string name)
        {
            var sb = new StringBuilder();
            // Control characters are dropped along with the forbidden ones: "Guns: [A]" becomes
            // "Guns A".
            foreach (char c in name ?? "") if ("[]:*?/\\".IndexOf(c) < 0 && c >= ' ') sb.Append(c);
            // Apostrophes and spaces are trimmed from both ends; truncation to 31 comes after the
            // trim.
            string s = sb.ToString().Trim('\'', ' ');
            if (s.Length > 31) s = s.Substring(0, 31);
            // An empty result, or one equal to the map sheet's name, becomes "Table", because two
            // sheets in a book cannot share a name.
            return s.Length == 0 || s == MapSheet ? "Table" : s;
        }

        // ---- reading ----

        public static TableFile Read(byte[] data)
        {
            // A damaged zip and an XML parse error both surface as a "format" TableFileException.
            // A TableFileException raised inside passes through unchanged.
            try
            {
                // The data is wrapped in a read-only stream, and the archive is disposed once Read
                // returns.
                using (var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read))
                    return Read(zip);
            }
            catch (InvalidDataException) { throw new TableFileException("format", ".xlsx"); }
            catch (XmlException) { throw new TableFileException("format", ".xlsx"); }
        }

        static TableFile Read(ZipArchive zip)
        {
            // The workbook is looked up at this fixed path, not through the package's root
            // relationships.
            XmlDocument wb = Doc(zip, "xl/workbook.xml");
            if (wb == null) throw new TableFileException("format", ".xlsx");
            XmlDocument rels = Doc(zip, "xl/_rels/workbook.xml.rels");
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            if (rels != null)
                foreach (XmlElement e in rels.GetElementsByTagName("Relationship", "*"))
                {
                    string t = e.GetAttribute("Target");
                    // A target starting with "/" is taken from the package root; any other is
                    // taken relative to xl/, so "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml". A repeated Id overwrites the earlier one.
                    targets[e.GetAttribute("Id")] = t.StartsWith("/", StringComparison.Ordinal) ? t.Substring(1) : "xl/" + t;
                }
            string first = null, map = null;
            int visible = 0;
            foreach (XmlElement s in wb.GetElementsByTagName("sheet", "*"))
            {
                string target, id = null;
                // The id is matched by local name in any namespace, so the prefix may vary. An
                // unprefixed id has an empty namespace and is ignored.
                foreach (XmlAttribute a in s.Attributes) if (a.LocalName == "id" && a.NamespaceURI.Length > 0) id = a.Value;
                if (id == null || !targets.TryGetValue(id, out target)) continue;
                // The first sheet with a resolvable target is the data sheet, even if it is
                // hidden. A zms sheet counts as the map only when it is not that first sheet.
                if (first == null) first = target;
                else if (s.GetAttribute("name") == MapSheet) map = target;
                // More than one visible sheet sets FirstSheetOnly. A book from Write has just one
                // visible sheet.
                if (s.GetAttribute("state") != "hidden" && s.GetAttribute("state") != "veryHidden") visible++;
            }
            if (first == null) throw new TableFileException("format", ".xlsx");

            var shared = new List<string>();
            XmlDocument ss = Doc(zip, "xl/sharedStrings.xml");
            // Shared strings are kept in document order; a cell of type "s" holds an index into
            // this list.
            if (ss != null) foreach (XmlElement si in ss.DocumentElement.ChildNodes.OfElements("si")) shared.Add(TextOf(si));
            var percent = new List<bool>();
            var date = new List<bool>();
            // percent and date get one entry per cellXfs xf, so a cell's s attribute indexes them
            // directly.
            Styles(Doc(zip, "xl/styles.xml"), percent, date);

            var file = new TableFile { FirstSheetOnly = visible > 1 };
            file.Rows = Sheet(Doc(zip, first), shared, percent, date);
            if (map != null)
                foreach (List<FileCell> m in Sheet(Doc(zip, map), shared, percent, date))
                {
                    // A row of the map: letter, key, Ukrainian label, English label.
                    if (m.Count < 3 || TableFile.ColumnOf(m[0].Text) < 0 || m[1].Text.Length == 0) continue;
                    // Each non-blank label in cells 2 and 3 is trimmed and mapped to the key. The
                    // same label on a later row overwrites the earlier one.
                    for (int i = 2; i < m.Count && i < 4; i++)
                        if (m[i].Text.Trim().Length > 0) file.ZmsMap[m[i].Text.Trim()] = m[1].Text;
                }
            return file;
        }

        /// <summary>
        /// Filters direct children by local name, ignoring their namespace.
        /// </summary>
        static IEnumerable<XmlElement> OfElements(this XmlNodeList nodes, string local)
        {
            foreach (XmlNode n in nodes) if (n is XmlElement e && e.LocalName == local) yield return e;
        }

        // The text of a string item: its runs' texts, without the phonetic guides.
        static string TextOf(XmlElement si)
        {
            var sb = new StringBuilder();
            // GetElementsByTagName searches all descendants, so a plain t and the t of each run
            // are both collected, in document order.
            foreach (XmlElement t in si.GetElementsByTagName("t", "*"))
                if (t.ParentNode.LocalName != "rPh") sb.Append(t.InnerText);
            return sb.ToString();
        }

        static void Styles(XmlDocument st, List<bool> percent, List<bool> date)
        {
            if (st == null) return;
            var codes = new Dictionary<string, string>(StringComparer.Ordinal);
            // Maps custom format ids to their format codes, which are then looked up for each cell
            // format below.
            foreach (XmlElement f in st.GetElementsByTagName("numFmt", "*")) codes[f.GetAttribute("numFmtId")] = f.GetAttribute("formatCode");
            foreach (XmlElement xfs in st.GetElementsByTagName("cellXfs", "*"))
                foreach (XmlElement xf in xfs.ChildNodes.OfElements("xf"))
                {
                    int id;
                    // A missing or unparsable numFmtId leaves id at 0. Such an xf is flagged only
                    // when a custom code is registered under id 0.
                    int.TryParse(xf.GetAttribute("numFmtId"), NumberStyles.None, CultureInfo.InvariantCulture, out id);
                    string code;
                    codes.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out code);
                    // Built-in formats: 9 and 10 are percents; 14-22, 27-36, 45-47 and 50-58 are dates and times.
                    percent.Add(id == 9 || id == 10 || code != null && Bare(code).IndexOf('%') >= 0);
                    // Date when any of d, m, y, h or s remains after stripping. "0.0\"days\""
                    // reduces to "0.0", which is not a date; "yyyy-mm-dd" is one.
                    date.Add(id >= 14 && id <= 22 || id >= 27 && id <= 36 || id >= 45 && id <= 47 || id >= 50 && id <= 58
                        || code != null && Bare(code).ToLowerInvariant().IndexOfAny(new[] { 'd', 'm', 'y', 'h', 's' }) >= 0);
                }
        }

        // A format code without its quoted text, escaped characters and [..] parts (colours, locales).
        static string Bare(string code)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                // Quoted text is skipped up to its closing quote, or to the end if the quote is
                // never closed. Brackets are handled the same way, and \ , _ and * also skip the
                // character after them.
                if (c == '"') { int j = code.IndexOf('"', i + 1); i = j < 0 ? code.Length : j; }
                else if (c == '[') { int j = code.IndexOf(']', i + 1); i = j < 0 ? code.Length : j; }
                else if (c == '\\' || c == '_' || c == '*') i++;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static List<List<FileCell>> Sheet(XmlDocument sheet, List<string> shared, List<bool> percent, List<bool> date)
        {
            var rows = new List<List<FileCell>>();
            // A sheet the workbook lists but the package lacks is a format error.
            if (sheet == null) throw new TableFileException("format", ".xlsx");
            // Cells are counted across the whole sheet against MaxCells, including cells that turn
            // out empty.
            long cells = 0;
            foreach (XmlElement row in sheet.GetElementsByTagName("row", "*"))
            {
                int r;
                // A row without a valid r attribute goes just after the last row known so far. A
                // row with a lower r merges into the row already there.
                if (!int.TryParse(row.GetAttribute("r"), NumberStyles.None, CultureInfo.InvariantCulture, out r) || r < 1) r = rows.Count + 1;
                // Up to MaxRows + 1 rows are allowed.
                if (r > TableFile.MaxRows + 1) throw new TableFileException("toobig", "rows > " + TableFile.MaxRows.ToString(CultureInfo.InvariantCulture));
                while (rows.Count < r) rows.Add(new List<FileCell>());
                // Skipped row numbers leave empty lists, so gaps in r become empty rows.
                List<FileCell> line = rows[r - 1];
                foreach (XmlElement c in row.ChildNodes.OfElements("c"))
                {
                    // Letters takes the leading capitals of a reference like "C12", giving "C". A
                    // reference with none gives "-". When ColumnOf is negative, the cell goes just
                    // after the row's current last cell.
                    int col = TableFile.ColumnOf(Letters(c.GetAttribute("r")));
                    if (col < 0) col = line.Count;
                    if (col >= TableFile.MaxColumns) throw new TableFileException("toobig", "columns > " + TableFile.MaxColumns.ToString(CultureInfo.InvariantCulture));
                    if (++cells > TableFile.MaxCells) throw new TableFileException("toobig", "cells > " + TableFile.MaxCells.ToString(CultureInfo.InvariantCulture));
                    FileCell cell = Cell(c, shared, percent, date);
                    // The length check comes before the empty check, so an overlong cell throws
                    // even if it would otherwise be skipped.
                    if (cell.Text.Length > TableFile.MaxCell) throw new TableFileException("toobig", "cell > " + TableFile.MaxCell.ToString(CultureInfo.InvariantCulture));
                    // Empty cells are neither stored nor padded, so they do not lengthen the row.
                    if (cell.IsEmpty) continue;
                    while (line.Count <= col) line.Add(FileCell.Gap);
                    // Columns before this one are padded with FileCell.Gap. A repeated column
                    // reference overwrites the earlier cell.
                    line[col] = cell;
                }
            }
            return rows;
        }

        static string Letters(string reference)
        {
            int i = 0;
            while (i < reference.Length && reference[i] >= 'A' && reference[i] <= 'Z') i++;
            // Only uppercase ASCII letters count; a lowercase reference gives "-".
            return i == 0 ? "-" : reference.Substring(0, i);
        }

        static FileCell Cell(XmlElement c, List<string> shared, List<bool> percent, List<bool> date)
        {
            string t = c.GetAttribute("t"), v = null;
            bool formula = false;
            XmlElement inline = null;
            // If a cell has several v or is children, the last one is used.
            foreach (XmlElement k in c.ChildNodes.OfElements("v")) v = k.InnerText;
            foreach (XmlElement k in c.ChildNodes.OfElements("f")) formula = true;
            foreach (XmlElement k in c.ChildNodes.OfElements("is")) inline = k;
            int s;
            // A missing or unparsable s attribute leaves style 0.
            int.TryParse(c.GetAttribute("s"), NumberStyles.None, CultureInfo.InvariantCulture, out s);
            // A formula is never taken for its last value: the cell reads as "formula".
            if (formula) return new FileCell { Type = "formula", Text = v ?? "", Style = s };
            // t chooses the reading: "s" is a shared-string index, "inlineStr" is inline text,
            // "str" is a formula's string, "b" is a boolean and "e" is an error. Anything else,
            // including a missing t, falls through to a number.
            switch (t)
            {
                case "s":
                    int i;
                    // NumberStyles.None rejects signs, so a negative index fails to parse. That,
                    // and an index past the end, are format errors.
                    if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out i) || i >= shared.Count) throw new TableFileException("format", ".xlsx");
                    return new FileCell { Text = shared[i], Style = s };
                case "inlineStr": return new FileCell { Text = inline == null ? "" : TextOf(inline), Style = s };
                case "str": return new FileCell { Text = v ?? "", Style = s };
                // Only "1" reads as true; every other value becomes "0".
                case "b": return new FileCell { Type = "bool", Text = v == "1" ? "1" : "0", Style = s };
                case "e": return new FileCell { Type = "error", Text = v ?? "", Style = s };
            }
            // A cell with no value keeps its style and reads as empty.
            if (string.IsNullOrEmpty(v)) return new FileCell { Style = s };
            // The number stays text, trimmed. Percent and DateStyle come from the style's flags; a
            // style index beyond the lists gives false. For example, s=3 with percent[3] true
            // marks the cell as a percent.
            return new FileCell { Type = "number", Text = v.Trim(), Style = s, Percent = s < percent.Count && percent[s], DateStyle = s < date.Count && date[s] };
        }

        // One part of the package, parsed with no DTD and no outside references, its unpacked size bounded.
        static XmlDocument Doc(ZipArchive zip, string name)
        {
            // The entry is looked up by its exact path inside the zip.
            ZipArchiveEntry e = zip.GetEntry(name);
            if (e == null) return null;
            // Length is the entry's unpacked size. An entry of 300 MiB throws "toobig" with the
            // text "300 MiB".
            if (e.Length > MaxPart) throw new TableFileException("toobig", e.Length / (1024 * 1024) + " MiB");
            // The resolver is null on both the document and the reader, so no outside entities or
            // files are fetched.
            var doc = new XmlDocument { XmlResolver = null };
            using (Stream s = e.Open())
            using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc.Load(r);
            return doc;
        }
    }
}
