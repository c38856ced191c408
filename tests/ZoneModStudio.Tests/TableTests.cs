/*
 * Drives the spreadsheet side of the table commands on the FakeGameFixture index: exporting the
 * weapon rows to xlsx or csv and reading them back, editing a cell in an exported xlsx, then
 * planning and applying its import into a fresh project. It also checks computed columns written
 * as formulas, column presets and their codes, and the refusal of a cut-off file. Weapons builds
 * the model each test starts from. NewProject gives a test its own project file and points the
 * shared index's Placement at it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.Tests {
    // The table verbs' jobs on the fake game's index, through the calls TableCmd makes.
    public class TableTests : IClassFixture<FakeGameFixture> {
        readonly FakeGameFixture fx;
        public TableTests(FakeGameFixture f) { fx = f; }

        // table export: the weapon rows and a column set, as TableCmd builds them.
        TableModel Weapons(List<TableColumn> cols = null) {
            var set = RowSet.Parse("weapon");
            var rows = RowSets.Rows(fx.Built, set, null, "en");
            var cache = new TreeCache(fx.Built);
            // Without given columns, the weapon set's "main" columns are used; the same cache
            // serves the column choice and the model.
            var m = TableModel.ForRows(fx.Built, rows, cols ?? TableModel.SetColumns(fx.Built, rows, set.Kind, "main", cache), cache, null);
            // The row set is attached after ForRows, which does not take it.
            m.Set = set;
            return m;
        }

        static ExportOptions Options(TableModel m, string format) {
            // Selects every row index, so the whole table is exported.
            return new ExportOptions { Format = format, Lang = "en", Rows = Enumerable.Range(0, m.Rows.Count).ToList() };
        }

        Project NewProject() {
            string path = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".zmsproj");
            Project.Create("tabletest", "Тест", "Test", "tests").Save(path);
            var p = Project.Load(path);
            // The index is shared by the whole class, so each new project replaces the placement
            // that earlier tests set.
            fx.Built.Placement = p.Placement;
            return p;
        }

        // The spreadsheet edit: the first editable value of the pistol's row, rewritten in the sheet's xml.
        static byte[] EditPistol(byte[] xlsx, Func<string, string> cell, out double was) {
            // ZipArchiveMode.Update needs a stream that it can read, write and grow; copying the
            // bytes into an empty MemoryStream gives one, where a MemoryStream made over the array
            // could not grow.
            var ms = new MemoryStream();
            ms.Write(xlsx, 0, xlsx.Length);
            double old = double.NaN;
            // leaveOpen keeps ms usable after the archive is disposed, which is when the changed
            // archive is written back; that is why ToArray runs only after the using block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true)) {
                ZipArchiveEntry e = zip.GetEntry("xl/worksheets/sheet1.xml");
                string xml;
                using (var r = new StreamReader(e.Open())) xml = r.ReadToEnd();
                // The pistol's row element, matched without running past its own closing tag into
                // a later row.
                Match row = Regex.Match(xml, "<row r=\"\\d+\">(?:(?!</row>).)*FakePistol<(?:(?!</row>).)*</row>");
                // The first cell in that row with the value style and a plain number; group 1 is
                // the cell reference and group 2 the number.
                Match c = Regex.Match(row.Value, "<c r=\"([A-Z]+\\d+)\" s=\"" + TableStyles.Value + "\"><v>([^<]+)</v></c>");
                Assert.True(c.Success, "an editable value in the pistol's row");
                old = double.Parse(c.Groups[2].Value, CultureInfo.InvariantCulture);
                // cell gets the old number's text and returns the new inner XML, which goes back
                // under the same reference and style.
                xml = xml.Replace(c.Value, "<c r=\"" + c.Groups[1].Value + "\" s=\"" + TableStyles.Value + "\">" + cell(c.Groups[2].Value) + "</c>");
                // The entry is deleted and made again, so it holds only the new text.
                e.Delete();
                using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open())) w.Write(xml);
            }
            was = old;
            return ms.ToArray();
        }

        TablePlan Import(Project p, byte[] xlsx) {
            string file = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".xlsx");
            // Each import gets its own file, because TableFile.Read reads from disk.
            File.WriteAllBytes(file, xlsx);
            var ctx = new TableContext { Gi = fx.Built, P = p, History = ProjectHistory.Open(p), Roots = DataRoots.Resolve(fx.Data), Lang = "en" };
            return TableImport.Plan(TableFile.Read(file), ctx);
        }

        [Theory]
        [InlineData("xlsx", "xlsx")]
        [InlineData("csv-uk", "csv")]
        public void Export_writes_the_weapon_rows_and_reads_back_as_its_format(string format, string readAs) {
            var m = Weapons();
            byte[] data = TableExport.Bytes(m, null, null, Options(m, format), "Table");
            TableFile back = TableFile.FromBytes(data, TableExport.Extension(format));
            Assert.Equal(readAs, back.Format);
            // The first cell of the first row carries the metadata, whose version is "1".
            Assert.Equal("1", Meta.Version(Meta.Parse(back.TextAt(0, 0))));
            // Row 0 is the header, so the data rows start at 1; sorting both sides makes row order
            // irrelevant.
            Assert.Equal(m.Rows.Select(r => r.Main.Ref).OrderBy(x => x), back.Rows.Skip(1).Select(r => r[0].Text).OrderBy(x => x));
            Assert.Contains("base:ItemPrototypes:FakePistol", back.Rows.Select(r => r[0].Text));
            var keys = TableExport.ColumnsFor(m, Options(m, format)).Select(c => "[" + c.Key.Format() + "]");
            // Header cells from index 2 on hold the column key in their last brackets, in the
            // export's column order.
            Assert.Equal(keys, back.Rows[0].Skip(2).Select(h => "[" + ColumnKey.LastBracket(h.Text) + "]"));
        }

        [Fact]
        public void Import_of_a_changed_xlsx_cell_plans_one_change_and_applies_it_as_an_edit() {
            var p = NewProject();
            var m = Weapons();
            double was;
            // Raises the pistol's first editable value by 1, e.g. 500 becomes 501.
            byte[] xlsx = EditPistol(TableExport.Bytes(m, p, ProjectHistory.Open(p), Options(m, "xlsx"), "Table"), v => "<v>" + (double.Parse(v, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture) + "</v>", out was);
            TablePlan plan = Import(p, xlsx);
            Assert.Null(plan.HardError);
            Assert.Empty(plan.Errors);
            PlanCell c = Assert.Single(plan.Cells);
            Assert.Equal("change", c.Group);
            Assert.Equal("FakePistol", c.Row.Main.Key);
            // The planned value is the edited one, so the cell was read as a number.
            Assert.Equal(was + 1, c.New);
            Assert.False(plan.NeedsChoice);
            TableApplyResult res = TablePlanner.Apply(p, fx.Built, plan);
            Assert.Equal(1, res.Stored);
            // After Apply the project's current value for that cell shows the edit.
            Assert.Equal(was + 1, c.Cell.Display(TableModel.Current(c.Cell, p)));
        }

        [Fact]
        public void Import_refuses_a_formula_typed_into_a_value_cell() {
            var p = NewProject();
            var m = Weapons();
            double was;
            // A formula with a cached value of 0; the formula is refused and the cached value is
            // not taken in its place.
            byte[] xlsx = EditPistol(TableExport.Bytes(m, p, ProjectHistory.Open(p), Options(m, "xlsx"), "Table"), v => "<f>" + v + "+1</f><v>0</v>", out was);
            TablePlan plan = Import(p, xlsx);
            Assert.Equal("formula", Assert.Single(plan.Errors).Code);
            Assert.Empty(plan.Cells);
        }

        [Fact]
        public void Export_writes_a_computed_column_as_its_formula_with_the_same_value() {
            var cols = new List<TableColumn> { TableModel.FieldColumn(FieldCatalog.Get("item.cost")), TableModel.FieldColumn(FieldCatalog.Get("item.weight")), TableCalc.Column("priceperkg") };
            var m = Weapons(cols);
            string meta; List<TableColumn> written;
            var o = Options(m, "xlsx");
            // Without game columns the grid is ref, a second column, cost (C), weight (D) and the
            // computed column at index 4, which the formula's C and D references rely on.
            o.GameColumns = false;
            List<List<FileCell>> grid = TableExport.Grid(m, null, null, o, out meta, out written);
            int r = m.RowIndex("base:ItemPrototypes:FakeRifle");
            // Grid row 0 is the header, so a row at export position i is grid row 1 + i and sheet
            // row 2 + i; for position 0 the formula reads ROUND(C2/D2,2).
            FileCell calc = grid[1 + o.Rows.IndexOf(r)][4];
            Assert.Equal("3030.3", calc.Text);   // 10000 / 3.3
            Assert.StartsWith("IF(AND(ISNUMBER(C", calc.Formula);
            Assert.Contains("ROUND(C" + (2 + o.Rows.IndexOf(r)) + "/D" + (2 + o.Rows.IndexOf(r)) + ",2)", calc.Formula);
        }

        [Fact]
        public void Column_preset_is_checked_and_its_code_reads_back_to_the_same_columns() {
            string file = Path.Combine(fx.Dir, "mine" + ColumnPresets.Extension);
            // Three columns, one of them not a valid key, and a descending sort on cost.
            File.WriteAllText(file, "{\"format\":\"zms-columns\",\"formatVersion\":1,\"name\":{\"uk\":\"Мої\",\"en\":\"Mine\"},\"rows\":\"weapon\","
                + "\"columns\":[{\"key\":\"f:item.cost\",\"width\":90},{\"key\":\"c:priceperkg\"},{\"key\":\"not a key\"}],\"sort\":[{\"key\":\"f:item.cost\",\"dir\":\"desc\"}]}");
            ColumnPreset pre = ColumnPresets.Read(file, fx.Built);
            Assert.Equal(new[] { "f:item.cost", "c:priceperkg" }, pre.Keys.Select(k => k.Format()));
            // The bad key is dropped and counted; the other two keep their order.
            Assert.Equal(1, pre.Dropped);
            string code = ColumnPresets.Code(pre);
            Assert.Matches(ColumnPresets.CodeRx, code);
            // The code is found inside surrounding text and gives back the same keys and the
            // descending sort.
            ColumnPreset back = ColumnPresets.ParseCode("see " + code + " here", fx.Built);
            Assert.Equal(pre.Keys, back.Keys);
            Assert.True(back.Sort[0].Desc);
        }

        [Fact]
        public void A_damaged_xlsx_is_refused_with_the_format_error() {
            var m = Weapons();
            byte[] data = TableExport.Bytes(m, null, null, Options(m, "xlsx"), "Table");
            string file = Path.Combine(fx.Dir, "damaged.xlsx");
            // Only the first half of the bytes, which TableFile.Read refuses with the "format"
            // code.
            File.WriteAllBytes(file, data.Take(data.Length / 2).ToArray());
            Assert.Equal("format", Assert.Throws<TableFileException>(() => TableFile.Read(file)).Code);
        }
    }
}
