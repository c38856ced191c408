using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZoneModStudio.Core.Table
{
    /// <summary>
    /// Builds the export grid: header block, meta line for round trip matching, game columns right of
    /// editable ones, numbers written in the format's dialect, calc formulas in xlsx.
    /// </summary>
    public static class TableExport
    {
        /// <summary>
        /// Both csv ids share the .csv extension and differ only in dialect; any unrecognized id
        /// also gets .csv.
        /// </summary>
        public static readonly string[] Formats = { "xlsx", "csv-uk", "csv-en", "tsv" };

        public static string Extension(string format)
        {
            switch (format)
            {
                case "xlsx": return ".xlsx";
                case "tsv": return ".tsv";
                default: return ".csv";
            }
        }

        /// <summary>
        /// One meta line written into every export: format + build key + row set + project revision + time.
        /// Export and import use the same text, so a comparison between a file and the program is exact.
        /// </summary>
        public static string MetaText(Index.GameIndex gi, Edit.Project p, Edit.ProjectHistory h,
                                      RowSet set, string lang, char dec, DateTime utc)
        {
            // Every missing piece falls back to "-", which Meta.Get reads back as unknown, so a
            // partial index still yields a parseable line.
            Text.JObject go = gi.Meta == null ? null : gi.Meta.Obj("game");
            string steam = go == null ? null : go.Str("steamBuildId");
            // Only the first 16 characters of the build key are written; a shorter key is written
            // whole.
            string key = gi.BuildKey == null ? "-" : gi.BuildKey.Substring(0, Math.Min(16, gi.BuildKey.Length));
            var sb = new StringBuilder();
            sb.Append("zms-table/1");
            sb.Append(" build=").Append(key);
            sb.Append(" steam=").Append(Token(steam));
            sb.Append(" game=").Append(Token(gi.ProjectVersion));
            sb.Append(" rows=").Append(set == null ? "-" : set.Kind + "/" + (set.Class ?? "all"));
            sb.Append(" proj=").Append(TableBase.Proj(p));
            sb.Append(" seq=").Append(p == null ? "-" : TableBase.Seq(h).ToString(CultureInfo.InvariantCulture));
            sb.Append(" eh=").Append(TableBase.EditsHash(p));
            // Any language other than "uk" is recorded as "en".
            sb.Append(" lang=").Append(lang == "uk" ? "uk" : "en");
            sb.Append(" dec=").Append(dec);
            // The Z is a literal and does no conversion. The caller must pass a UTC time, as Grid
            // does with DateTime.UtcNow.
            sb.Append(" t=").Append(utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            sb.Append(" studio=").Append(Token("0.3.1-beta"));
            return sb.ToString();
        }

        // Spaces would break parsing, so anything unlike a token becomes _.
        private static string Token(string s)
        {
            if (string.IsNullOrEmpty(s)) return "-";
            var sb = new StringBuilder();
            foreach (char c in s)
                sb.Append(c > ' ' && c < 127 && c != ',' && c != ';' && c != '"' && c != '\'' && c != '=' ? c : '_');
            return sb.ToString();
        }

        /// <summary>Picked columns in model order, then optionally game columns for the picked editable ones.</summary>
        public static List<TableColumn> ColumnsFor(TableModel m, ExportOptions o)
        {
            var res = new List<TableColumn>();
            // This set is filled with every picked key first, so a game column that was picked
            // explicitly is not added again as a twin.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var picked = o.Columns ?? Range(m.Columns.Count);
            foreach (int i in picked) taken.Add(m.Columns[i].Key.Format());
            foreach (int i in picked)
            {
                TableColumn c = m.Columns[i];
                res.Add(c);
                if (o.GameColumns && c.Editable)
                {
                    TableColumn g = c.GameTwin();
                    if (!taken.Contains(g.Key.Format()))
                    {
                        // The twin goes directly after its editable column.
                        res.Add(g);
                        taken.Add(g.Key.Format());
                    }
                }
            }
            return res;
        }

        private static List<int> Range(int n)
        {
            var r = new List<int>(n);
            for (int i = 0; i < n; i++) r.Add(i);
            return r;
        }

        /// <summary>
        /// The export grid per the options. Numbers are real even in xlsx, so the file sorts and totals correctly.
        /// </summary>
        public static List<List<FileCell>> Grid(TableModel m, Edit.Project p, Edit.ProjectHistory h,
                                                ExportOptions o, out string meta, out List<TableColumn> columns)
        {
            // xlsx stores numbers as plain invariant text, so its decimal char only goes into the
            // meta line. It follows the uk-UA or en-US culture unless the options set one.
            char dec = o.Format == "xlsx" ? (o.Decimal ?? Dialect.DecimalOf(o.Lang == "uk" ? new CultureInfo("uk-UA") : new CultureInfo("en-US")))
                     : Dialect.ForFormat(o.Format, o.Decimal).Decimal;
            meta = MetaText(m.Gi, p, h, m.Set, o.Lang, dec, o.Utc ?? DateTime.UtcNow);
            columns = ColumnsFor(m, o);
            var colIx = new List<int>();
            foreach (TableColumn c in columns)
            {
                int ix = m.ColumnIndex(c.Key);
                // A game column absent from the model is read through its Key.Mine column.
                if (ix < 0 && c.IsGame) ix = m.ColumnIndex(c.Key.Mine);
                colIx.Add(ix);
            }
            bool xlsx = o.Format == "xlsx";
            // Formulas carry a row marker that is filled in per written row
            var pattern = new string[columns.Count];
            // Only xlsx gets formulas; other formats write the computed number and label the
            // column as fixed.
            if (xlsx)
                for (int i = 0; i < columns.Count; i++)
                    if (columns[i].IsCalc) pattern[i] = FormulaFor(columns[i].CalcId, columns);

            var grid = new List<List<FileCell>>();
            var head = new List<FileCell> { new FileCell { Text = meta, Type = "text", Style = TableStyles.Meta, Quote = true },
                Header(Text.Strings.Get(o.Lang, "tbl.name"), "[name]", xlsx) };
            for (int i = 0; i < columns.Count; i++)
            {
                TableColumn c = columns[i];
                string unit = c.Unit(o.Lang);
                string label = c.Label(o.Lang);
                // This also applies in xlsx when FormulaFor returns null, e.g. when a value column
                // it needs was not exported.
                if (c.IsCalc && pattern[i] == null) label += " (" + Text.Strings.Get(o.Lang, "exp.calc.fixed") + ")";
                head.Add(Header(label + (string.IsNullOrEmpty(unit) ? "" : ", " + unit), "[" + c.Key.Format() + "]", xlsx));
            }
            grid.Add(head);

            foreach (int r in o.Rows ?? Range(m.Rows.Count))
            {
                TableRow row = m.Rows[r];
                if (o.OnlyChanged && !RowChanged(m, p, r)) continue;
                var line = new List<FileCell> { FileCell.T(row.Main.Ref, TableStyles.Meta), FileCell.T(row.Name(o.Lang), TableStyles.Text) };
                for (int i = 0; i < columns.Count; i++)
                {
                    TableColumn c = columns[i];
                    int ix = colIx[i];
                    if (c.IsCalc)
                    {
                        double? v = ix >= 0 ? m.ValueOf(r, ix, p) : null;
                        string formula = pattern[i] == null || v == null
                            ? null : pattern[i].Replace("{r}", (grid.Count + 1).ToString(CultureInfo.InvariantCulture));
                        // A row whose computed value is missing gets an empty cell and no formula.
                        line.Add(v == null
                            ? new FileCell { Type = "number", Text = "" }
                            : new FileCell { Type = "number", Text = xlsx ? CellText.Plain(v.Value) : CellText.Write(v.Value, dec),
                                             Style = TableStyles.ValueGame, Formula = formula });
                        continue;
                    }
                    TableCell cell = ix < 0 ? null : m.Cell(r, ix);
                    // Missing or undisplayable values become empty number cells, so the columns
                    // stay aligned.
                    if (cell == null) { line.Add(new FileCell { Type = "number", Text = "" }); continue; }
                    string literal = TableModel.LiteralOf(c, cell, p);
                    double? n = cell.Display(literal);
                    if (n == null) { line.Add(new FileCell { Type = "number", Text = "" }); continue; }
                    bool edited = c.IsMineValue && TableModel.Mine(cell, p) != null;
                    string t = cell.Kind == "bool" ? CellText.WriteBool(n.Value != 0) : xlsx ? CellText.Plain(n.Value) : CellText.Write(n.Value, dec);
                    // Game and read-only columns keep the game style even when an edit exists. The
                    // new-value style applies only to edited editable values.
                    line.Add(new FileCell { Type = "number", Text = t, Style = c.IsGame || c.ReadOnly ? TableStyles.ValueGame : edited ? TableStyles.ValueNew : TableStyles.Value });
                }
                grid.Add(line);
            }
            return grid;
        }

        /// <summary>
        /// Spreadsheet formula for an editable-value-based calc column, with a row marker so one string fits every row.
        /// <paramref name="columns"/> is the exported column list, so the references point at wherever
        /// the value columns actually landed, picked subset or not. Returns null to fall back to the fixed number.
        /// </summary>
        public static string FormulaFor(string calcId, List<TableColumn> columns)
        {
            Func<string, string> cell = id =>
            {
                var key = ColumnKey.Field(id, "mine");
                for (int i = 0; i < columns.Count; i++)
                    if (columns[i].Key.Equals(key)) return TableFile.Letter(i + 2) + "{r}"; // A row reference, B name
                // A value column missing from the export makes the whole formula null.
                return null;
            };
            switch (calcId)
            {
                // Each formula yields "" unless both inputs are numbers and the second is
                // positive, and it rounds to 2 places. For example, damage 30 and rpm 600 give
                // 30*600/60 = 300.
                case "dps":
                    string dmg = cell("weapon.damage"), rpm = cell("weapon.rpm");
                    return dmg != null && rpm != null
                        ? "IF(AND(ISNUMBER(" + dmg + "),ISNUMBER(" + rpm + ")," + rpm + ">0),ROUND(" + dmg + "*" + rpm + "/60,2),\"\")" : null;
                case "magdamage":
                    string d2 = cell("weapon.damage"), mag = cell("weapon.magazine");
                    return d2 != null && mag != null
                        ? "IF(AND(ISNUMBER(" + d2 + "),ISNUMBER(" + mag + ")," + mag + ">0),ROUND(" + d2 + "*" + mag + ",2),\"\")" : null;
                case "priceperkg":
                    string cost = cell("item.cost"), w = cell("item.weight");
                    return cost != null && w != null
                        ? "IF(AND(ISNUMBER(" + cost + "),ISNUMBER(" + w + ")," + w + ">0),ROUND(" + cost + "/" + w + ",2),\"\")" : null;
                default:
                    return null;
            }
        }

        private static FileCell Header(string label, string key, bool xlsx)
        {
            // Note: "text [key]" in one CSV cell, which the reader splits by the last bracket.
            if (xlsx) return new FileCell { Type = "header", Text = label, Sub = key, Style = TableStyles.Header };
            return FileCell.T(label + " " + key, TableStyles.Header);
        }

        /// <summary>Rows with an active change: an edited or disabled editable value anywhere in the row.</summary>
        public static bool RowChanged(TableModel m, Edit.Project p, int r)
        {
            // Without a project nothing counts as changed, so OnlyChanged then writes only the
            // header.
            if (p == null) return false;
            // All model columns are scanned, not only exported ones, so a change in an unexported
            // column still marks the row.
            for (int i = 0; i < m.Columns.Count; i++)
            {
                if (!m.Columns[i].IsMineValue) continue;
                TableCell cell = m.Cell(r, i);
                if (cell != null && (p.FindEdit(cell.Key) != null || p.FindDisabled(cell.Key) != null)) return true;
            }
            return false;
        }

        /// <summary>The whole file in memory.</summary>
        public static byte[] Bytes(TableModel m, Edit.Project p, Edit.ProjectHistory h, ExportOptions o, string sheetName)
        {
            string meta; List<TableColumn> cols;
            List<List<FileCell>> grid = Grid(m, p, h, o, out meta, out cols);
            if (o.Format == "xlsx")
            {
                var book = new XlsxBook
                {
                    SheetName = sheetName ?? Text.Strings.Get(o.Lang, "tbl.title"),
                    Rows = grid,
                    Meta = meta
                };
                // The first two widths belong to columns A (row reference) and B (name).
                book.Widths.Add(14); book.Widths.Add(32);
                // The pixel width is scaled and clamped to 10..60: Width 140 gives 24, and Width
                // 700 gives 60.
                foreach (TableColumn c in cols) book.Widths.Add(Math.Max(10, Math.Min(60, c.Width / 7.0 + 4)));
                // Column map: letter, key and both labels for each written column
                book.Map.Add(new[] { "A", "row", "", "" });
                book.Map.Add(new[] { "B", "name", Text.Strings.Get("uk", "tbl.name"), Text.Strings.Get("en", "tbl.name") });
                // These letters match the ones FormulaFor used, since both count from i + 2.
                for (int i = 0; i < cols.Count; i++)
                    book.Map.Add(new[] { TableFile.Letter(i + 2), cols[i].Key.Format(), cols[i].LabelUk, cols[i].LabelEn });
                return Xlsx.Write(book);
            }
            // This is the same dialect lookup Grid used for number text, so separator and decimal
            // agree.
            Dialect d = Dialect.ForFormat(o.Format, o.Decimal);
            return Csv.Write(grid, d);
        }

        /// <summary>
        /// Plain-text clipboard: TSV with Windows line endings, literal values rather than labels. With
        /// <paramref name="headers"/> the pasted grid carries the same meta line and column row as an export, so it imports matched.
        /// </summary>
        public static string CopyText(TableModel m, Edit.Project p, IList<int> rows, IList<int> cols, char dec,
                                      bool headers, string meta, string lang)
        {
            var dialect = Dialect.Tsv(dec);
            var grid = new List<List<FileCell>>();
            if (headers)
            {
                // Without meta the first cell reads "[row]", which IsKeyed still accepts as a
                // keyed table.
                var head = new List<FileCell> { FileCell.T(meta ?? "[row]", TableStyles.Text), FileCell.T(Text.Strings.Get(lang, "tbl.name") + " [name]", TableStyles.Text) };
                foreach (int ci in cols)
                {
                    string unit = m.Columns[ci].Unit(lang);
                    head.Add(FileCell.T(m.Columns[ci].Label(lang) + (string.IsNullOrEmpty(unit) ? "" : ", " + unit) + " [" + m.Columns[ci].Key.Format() + "]", TableStyles.Text));
                }
                grid.Add(head);
            }
            foreach (int r in rows)
            {
                var line = new List<FileCell>();
                // Row reference and name are written only with headers, so a header-less copy
                // holds just the values.
                if (headers) { line.Add(FileCell.T(m.Rows[r].Main.Ref, TableStyles.Text)); line.Add(FileCell.T(m.Rows[r].Name(lang), TableStyles.Text)); }
                foreach (int ci in cols)
                {
                    TableCell cell = m.Cell(r, ci);
                    double? v = m.ValueOf(r, ci, p);
                    line.Add(FileCell.N(v == null ? "" : cell != null && cell.Kind == "bool" ? CellText.WriteBool(v.Value != 0) : CellText.Write(v.Value, dec)));
                }
                grid.Add(line);
            }
            var sb = new StringBuilder();
            foreach (List<FileCell> line in grid)
            {
                for (int i = 0; i < line.Count; i++)
                {
                    if (i > 0) sb.Append('\t');
                    FileCell c = line[i];
                    // Only text cells go through Csv.Cell quoting; numbers are written as is.
                    sb.Append(c.Type == "text" ? Csv.Cell(c, dialect) : c.Text);
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>A block is a keyed table when its first row reads <c>[row]</c> or bears a <c>zms-table/</c> meta line.</summary>
        public static bool IsKeyed(TableFile block)
        {
            if (block == null || block.Rows.Count < 2 || block.Rows[0].Count < 2) return false;
            string a = block.Rows[0][0].Text;
            if (TableFile.IsMeta(a)) return true;
            // "Label [row]" also qualifies, since only the last bracket counts.
            string last = ColumnKey.LastBracket(a);
            return last != null && last.Trim() == "row";
        }

        /// <summary>Default export file name: set + class + date.</summary>
        public static string FileName(RowSet set, string format, DateTime local)
        {
            string baseName = (set == null ? "table" : set.Kind + "-" + (set.Class ?? "all"));
            return baseName + "-" + local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Extension(format);
        }

        /// <summary>
        /// Proposed export file name: mod, data set + class, current localization. Safe on Windows and kept short.
        /// An empty mod name is left out together with its separator.
        /// </summary>
        public static string FileName(RowSet set, string format, DateTime local, string modName, string lang)
        {
            var parts = new List<string>();
            // Whitespace-only mod names count as empty.
            if (!string.IsNullOrWhiteSpace(modName)) parts.Add(modName.Trim());
            if (set != null)
            {
                parts.Add(Text.Strings.Get(lang, "tbl.kind." + set.Kind));
                string cls = set.Class == null ? Text.Strings.Get(lang, "tbl.class.all") : Text.Strings.Get(lang, "tbl.cls." + set.Class);
                // A result equal to the lookup key is treated as missing text, and the raw class
                // id is shown.
                parts.Add(cls == "tbl.cls." + set.Class ? set.Class : cls); // unknown class reads raw
            }
            else parts.Add(Text.Strings.Get(lang, "tbl.title"));
            parts.Add(local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            string core = SafeName(String.Join(" · ", parts.ToArray()));
            // The name is cut to 120 chars, then trailing spaces, dots and separator dots are
            // trimmed so the cut never ends on them.
            if (core.Length > 120) core = core.Substring(0, 120).TrimEnd(' ', '.', '·');
            return core + Extension(format);
        }

        /// <summary>Strips Windows reserved characters and trailing dots/spaces. Never returns an empty string or a reserved device name.</summary>
        public static string SafeName(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            string core = sb.ToString().Trim().TrimEnd('.', ' ');
            string up = core.ToUpperInvariant();
            foreach (string dev in new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" })
                if (up == dev || up.StartsWith(dev + ".", StringComparison.Ordinal)) { core = "_" + core; break; }
            // Empty or fully stripped input yields "table".
            return core.Length == 0 ? "table" : core;
        }

        /// <summary>Writes the file via a temp file in the same folder so a failed save never corrupts the existing export.</summary>
        public static void Save(string path, byte[] data)
        {
            // The folder is created first. The temp file sits beside the target, so Replace and
            // Move stay on one volume.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, data);
                // File.Replace needs an existing target, hence Move for a new file; no backup copy
                // is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (IOException ex)
            {
                // The HRESULT carries the Win32 code in its low word, so match on that.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                int code = Marshal.GetHRForException(ex) & 0xFFFF;
                // Other IO errors are rethrown unchanged.
                if (code == 32 || code == 33) throw new TableFileException("locked");
                throw;
            }
        }
    }

    /// <summary>Expected failures with a stable code, so callers show a localized message instead of an exception type name.</summary>
    public sealed class TableFileException : Exception
    {
        public readonly string Code;
        public readonly string Arg;
        /// <summary>
        /// The message is "code" or "code: arg".
        /// </summary>
        public TableFileException(string code, string arg = null) : base(code + (arg == null ? "" : ": " + arg)) { Code = code; Arg = arg; }
    }

    /// <summary>One grid cell, already decoded: a number carries its invariant text, a string its raw content.</summary>
    public sealed class FileCell
    {
        /// <summary>
        /// This is a shared instance; never mutate it.
        /// </summary>
        public static readonly FileCell Gap = new FileCell { Type = "text" };
        public string Text = "";
        public string Type = "text";            // text | number | header | formula | error
        public bool Percent;
        public bool DateStyle;
        public int Style;                       // writer style hint (TableStyles.*)
        public bool Quote;                      // leading quote prefix was seen
        public string Sub;                      // a second line inside the same cell, xlsx only
        public string Formula;                  // xlsx only, written as a formula with the text as its last value
        public static FileCell T(string text, int style = TableStyles.Text) { return new FileCell { Text = text ?? "", Type = "text", Style = style }; }
        public static FileCell N(string invariant, int style = TableStyles.Value) { return new FileCell { Text = invariant ?? "", Type = "number", Style = style }; }
        /// <summary>
        /// Error and formula cells count as content even with empty text.
        /// </summary>
        public bool IsEmpty { get { return Type != "error" && Type != "formula" && String.IsNullOrEmpty(Text); } }
    }

    /// <summary>A sheet or table with its layout intact.</summary>
    public sealed class TableFile
    {
        /// <summary>
        /// 32 &lt;&lt; 20 = 33,554,432 bytes.
        /// </summary>
        public const long MaxBytes = 32L << 20;
        public const int MaxRows = 50000;
        public const int MaxColumns = 2048;
        /// <summary>
        /// 32767 is the per-cell character limit of xlsx.
        /// </summary>
        public const int MaxCell = 32767;
        public const int MaxLine = 4 * 1024 * 1024; // one logical line, quoted multi-line cells included
        /// <summary>
        /// Both factors can be within their limits while the product is not: 50,000 rows by 2,048
        /// columns is over 100 million.
        /// </summary>
        public const long MaxCells = 4_000_000;  // rows x columns
        public List<List<FileCell>> Rows = new List<List<FileCell>>();
        public string Format;                    // xlsx | csv | tsv | clip
        public Dialect Dialect;
        public string EncodingName;
        public string FileName;                  // last path segment
        public bool FirstSheetOnly;
        /// <summary>Notes the user should see that are not errors.</summary>
        public readonly List<string> Notes = new List<string>();
        /// <summary>xlsx only: the column map stored with the sheet.</summary>
        public readonly Dictionary<string, string> ZmsMap = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a zero-based index to bijective base-26 letters: 0 gives A, 25 gives Z, 26 gives
        /// AA, 27 gives AB.
        /// </summary>
        public static string Letter(int col)
        {
            var sb = new StringBuilder();
            for (int n = col + 1; n > 0; n = (n - 1) / 26)
            {
                int c = (n - 1) % 26;
                sb.Insert(0, (char)('A' + c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// This is the inverse of Letter: "A" gives 0 and "AA" gives 26. Only upper case is
        /// accepted; any other char returns -1, as does anything past 16384 columns. An empty
        /// string also gives -1.
        /// </summary>
        public static int ColumnOf(string letters)
        {
            int v = 0;
            foreach (char c in letters)
            {
                if (c < 'A' || c > 'Z') return -1;
                v = v * 26 + (c - 'A' + 1);
                if (v > 16384) return -1;
            }
            return v - 1;
        }

        public FileCell At(int row, int col)
        {
            // Rows may be ragged, so out-of-range positions yield null rather than an exception.
            if (row < 0 || row >= Rows.Count || col < 0) return null;
            return col >= Rows[row].Count ? null : Rows[row][col];
        }

        public string TextAt(int row, int col) { FileCell c = At(row, col); return c == null ? null : c.Text; }

        /// <summary>Max row length across the table.</summary>
        public int Width { get { int w = 0; foreach (var r in Rows) w = Math.Max(w, r.Count); return w; } }

        /// <summary>
        /// A leading apostrophe is accepted, as spreadsheets may keep one to hold the line as text.
        /// </summary>
        public static bool IsMeta(string text) { return text != null && StripQuote(text).StartsWith("zms-table/", StringComparison.Ordinal); }

        /// <summary>Drops one leading apostrophe, the spreadsheet text prefix.</summary>
        public static string StripQuote(string text) { return text != null && text.StartsWith("'", StringComparison.Ordinal) ? text.Substring(1) : text; }

        /// <summary>
        /// Opens a table file. The byte size is checked before anything is read, so a huge pick never costs a full read.
        /// </summary>
        public static TableFile Read(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException(path);
            // The MiB figure uses integer division, so 33,554,433 bytes is over the cap yet
            // reports "32 MiB".
            if (info.Length > MaxBytes) throw new TableFileException("toobig", (info.Length / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MiB");
            // ReadShared checks the size again against the open stream, as the file can grow
            // between the two checks.
            var file = FromBytes(ReadShared(path, MaxBytes), Path.GetExtension(path));
            file.FileName = Path.GetFileName(path);
            return file;
        }

        /// <summary>True for ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33): another program holds the same file right now.</summary>
        public static bool IsSharingViolation(IOException e)
        {
            int code = Marshal.GetHRForException(e) & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>
        /// One shared open, a size cap re-checked against the open stream, and a held sharing violation turned into a
        /// stable code instead of a raw Win32 message.
        /// </summary>
        public static byte[] ReadShared(string path, long max)
        {
            // Only sharing and lock violations become "busy"; a missing file or folder and other
            // IO errors propagate unchanged.
            try
            {
                // Sharing write and delete lets the read succeed while another program has the
                // file open for writing.
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    if (s.Length > max) throw new TableFileException("toobig", (s.Length / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MiB");
                    byte[] data = new byte[s.Length];
                    int got = 0;
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the stream ends.
                    while (got < data.Length)
                    {
                        int n = s.Read(data, got, data.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != data.Length) Array.Resize(ref data, got); // shrank after the length read: keep what was actually read
                    return data;
                }
            }
            catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException) && IsSharingViolation(e))
            {
                throw new TableFileException("busy");
            }
        }

        /// <summary>
        /// Content first, extension only confirms. Legacy and unsupported spreadsheet formats are refused.
        /// </summary>
        public static TableFile FromBytes(byte[] data, string ext)
        {
            // The size is checked again here, because callers may pass bytes that never went
            // through Read.
            if (data.Length > MaxBytes)
                throw new TableFileException("toobig", (data.Length / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MiB");
            string lower = (ext ?? "").ToLowerInvariant();
            // OLE compound file: legacy binary spreadsheet
            if (data.Length >= 4 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
                throw new TableFileException("format", lower);
            // These extension checks must come before the ZIP signature test. .xlsm, .ods and
            // .numbers files are ZIP packages too, and would otherwise be read as xlsx.
            if (lower == ".xls" || lower == ".xlsb" || lower == ".xlsm" || lower == ".ods" || lower == ".numbers")
                throw new TableFileException("format", lower);
            // A ZIP signature means xlsx, whatever the extension.
            if (data.Length >= 4 && data[0] == 'P' && data[1] == 'K' && data[2] == 3 && data[3] == 4)
            {
                TableFile book = Xlsx.Read(data);
                book.Format = "xlsx";
                return book;
            }
            // An .xlsx file without the ZIP signature is refused rather than parsed as text.
            if (lower == ".xlsx")
                throw new TableFileException("format", lower);
            string label;
            TableFile f = Csv.Parse(Csv.Decode(data, out label));
            f.EncodingName = label;
            TableFile t = f;
            // The format follows the detected separator, not the extension.
            t.Format = f.Dialect.Separator == '\t' ? "tsv" : "csv";
            return t;
        }

        /// <summary>Clipboard text is already decoded, so parsing starts at the raw text.</summary>
        public static TableFile FromClipboard(string text)
        {
            var t = new TableFile { Format = "clip" };
            // Null yields an empty clip table with no dialect.
            if (text == null) return t;
            // Only one trailing line break is dropped.
            if (text.Length > 16_777_216) throw new TableFileException("toobig", (text.Length / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MiB");
            string s = text;
            // For example, "a\tb\n\n" keeps one empty last row.
            if (s.EndsWith("\r\n", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 2);
            else if (s.EndsWith("\n", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            if (s.IndexOf('\t') < 0 && s.IndexOf('\n') < 0)
            {
                // A single value: one cell, not a comma list that would scatter it across columns.
                t.Rows.Add(new List<FileCell> { FileCell.T(s.Trim()) }); t.Dialect = Dialect.Tsv('.');
                return t;
            }
            // Everything else is parsed as tab separated, and the parser's table is returned
            // re-marked as clip.
            TableFile g = Csv.ParseWith(s, '\t');
            g.Format = "clip";
            return g;
        }
    }

    /// <summary>Meta line written into every export: <c>zms-table/1 key=value ...</c>.</summary>
    public static class Meta
    {
        /// <summary>First token identifies the format, the rest are key=value pairs with no spaces inside values.</summary>
        public static Dictionary<string, string> Parse(string text)
        {
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            // Non-meta text returns null, not an empty map.
            if (!TableFile.IsMeta(text)) return null;
            string[] tok = TableFile.StripQuote(text).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0) return null;
            // The first token is stored under "format", so a later "format=" pair cannot replace
            // it.
            res["format"] = tok[0];
            // At most 63 pairs are read; later tokens are ignored.
            for (int i = 1; i < tok.Length && i < 64; i++)
            {
                int eq = tok[i].IndexOf('=');
                if (eq <= 0 || tok[i].Length > 200) continue; // bounded, so garbage never grows the dictionary
                string k = tok[i].Substring(0, eq);
                // The first occurrence of a repeated key wins.
                if (!res.ContainsKey(k)) res[k] = tok[i].Substring(eq + 1);
            }
            return res;
        }

        /// <summary>Value or null when missing, empty or "-", which the writer uses for unknown fields.</summary>
        public static string Get(Dictionary<string, string> m, string key)
        {
            string v;
            return m != null && m.TryGetValue(key, out v) && v != "-" && v.Length > 0 ? v : null;
        }

        /// <summary>Format version from the first token, <c>null</c> when absent or not this studio's. The number is the schema, never the app version.</summary>
        public static string Version(Dictionary<string, string> m)
        {
            string f = m == null ? null : Get(m, "format");
            // "zms-table/1" gives "1".
            return f != null && f.StartsWith("zms-table/", StringComparison.Ordinal) ? f.Substring("zms-table/".Length) : null;
        }
    }

    /// <summary>Everything the table module borrows from the editor.</summary>
    public sealed class TableContext
    {
        public Index.GameIndex Gi;
        public Edit.Project P;
        public Edit.ProjectHistory History;
        public Safety.DataRoots Roots;
        public Func<Model.Record, string, string> Names;     // (record, "uk"|"en") -> display name
        public Func<string, string> RenamedTo;
        public TableSources Sources;
        public System.Threading.CancellationToken Cancel;
        public string Lang = "uk";
    }

    public sealed class ExportState
    {
        public string BaseCase;
        public Dictionary<string, string> Edits;
    }
}
