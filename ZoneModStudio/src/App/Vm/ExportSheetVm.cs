using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The export sheet: format → numeric decimal → columns → what to export →
    /// name, saved to the install's <c>tables/</c> folder. The xlsx workbook itself is
    /// assembled behind the seam in <see cref="TableExport"/>.</summary>
    public sealed class ExportSheetVm : Bindable, IRelocalize
    {
        private readonly TableVm t;
        private string format;
        private char dec;
        private bool game;
        private bool visible = true;
        private bool changed;
        private string copyDec;
        public ObservableCollection<ChoiceVm> Formats { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> Decimals { get; } = new ObservableCollection<ChoiceVm>();
        public ObservableCollection<ChoiceVm> CopyDecimals { get; } = new ObservableCollection<ChoiceVm>();
        /// <summary>The path of the last export this sheet wrote.</summary>
        public string LastFile;

        public ExportSheetVm(TableVm table)
        {
            t = table;
            var last = t.Ed.Main.S.Settings.Data.Obj("table.export");
            format = last != null ? (last.Str("format") ?? "xlsx") : "xlsx";
            // A future settings file may name a format this version no longer ships — fall back rather
            // than restoring a value the Formats list cannot select.
            if (Array.IndexOf(TableExport.Formats, format) < 0) format = "xlsx";
            var d = last == null ? null : last.Str("decimal");
            // Only "," or "." are restored; anything else, or no saved value, takes the format's
            // default: csv-uk gives ',', csv-en gives '.', any other format the culture's mark.
            dec = d == "," || d == "." ? d[0] : DefaultDecimal(format);
            // "Also write the game's column names" defaults ON: a file made to be read by
            // another tool is only half-readable without them, and the override the first cut talked
            // up is one click while the default saves every reader from finding it.
            game = last == null || !last.Has("game") || last.Bool("game");
            foreach (var id in TableExport.Formats)
            {
                var fid = id;
                // The choice key drops hyphens, so "csv-uk" becomes "Exp_csvuk".
                Formats.Add(new ChoiceVm("Exp_" + fid.Replace("-", ""),
                    () => FormatName(fid), () => format == fid, () => { Format = fid; }));
            }
            Decimals.Add(new ChoiceVm("ExpDecComma", () => Loc.Get("exp.dec.comma"),
                () => dec == ',', () => { Decimal = ','; }));
            Decimals.Add(new ChoiceVm("ExpDecDot", () => Loc.Get("exp.dec.dot"),
                () => dec == '.', () => { Decimal = '.'; }));
            // What a copy puts numbers in: "Auto" is the culture's own decimal, so a German
            // user pastes 29,15 into Excel with no options box in between.
            var s = t.Ed.Main.S.Settings.Data.Str("table.copy.decimal");
            // A missing or unrecognised saved value means "auto".
            copyDec = s == "," || s == "." ? s : "auto";
            // The Auto label names the current culture's mark, so it reads right before anything
            // is copied.
            CopyDecimals.Add(new ChoiceVm("CopyDecAuto", () => Loc.F("exp.copydec.auto",
                Dialect.DecimalOf(CultureInfo.CurrentCulture) == ',' ? Loc.Get("exp.dec.comma.short") : Loc.Get("exp.dec.dot.short")),
                () => copyDec == "auto", () => { CopyDecimal = "auto"; }));
            CopyDecimals.Add(new ChoiceVm("CopyDecComma", () => Loc.Get("exp.dec.comma"),
                () => copyDec == ",", () => { CopyDecimal = ","; }));
            CopyDecimals.Add(new ChoiceVm("CopyDecDot", () => Loc.Get("exp.dec.dot"),
                () => copyDec == ".", () => { CopyDecimal = "."; }));
        }

        /// <summary>What a csv export is <i>right for</i> in the current culture, judged by its list
        /// separator and decimal mark.</summary>
        public static string Recommended
        {
            get
            {
                var c = CultureInfo.CurrentCulture;
                var ls = c.TextInfo.ListSeparator;
                var dc = c.NumberFormat.NumberDecimalSeparator;
                // A culture whose list separator and decimal mark agree with one csv dialect gets
                // that one. Otherwise the decimal mark alone decides: a ";" separator with a "."
                // decimal still gets csv-en.
                if (ls == ";" && dc == ",")
                {
                    return "csv-uk";
                }
                if (ls == "," && dc == ".")
                {
                    return "csv-en";
                }
                return dc == "," ? "csv-uk" : "csv-en";
            }
        }

        public static string FormatName(string id)
        {
            // The text key drops hyphens too: "csv-uk" reads "exp.csvuk".
            var n = Loc.Get("exp." + id.Replace("-", ""));
            return id == Recommended ? n + " · " + Loc.Get("exp.rec") : n;
        }

        private static char DefaultDecimal(string f)
        {
            // Formats other than the two csv dialects follow the culture's decimal mark.
            return f == "csv-uk" ? ',' : f == "csv-en" ? '.' : Dialect.DecimalOf(CultureInfo.CurrentCulture);
        }

        // ── bindings ───────────────────────────────────────────────────────

        public string Title { get { return Loc.Get("exp.title"); } }
        public string Head
        {
            get
            {
                // The class label is added only when the chosen class option has a non-empty id.
                var what = Loc.Get("tbl.kind." + t.Kind) + (t.ClassOption != null && t.ClassOption.Id.Length > 0 ? " · " + t.ClassOption.Label : "");
                var n = Rows().Count;
                var total = t.Model == null ? n : t.Model.Rows.Count;
                // "n of total" is shown only when the chosen rows are fewer than the table's.
                var rows = n < total ? Loc.F("exp.rows.of", Fmt.Grouped(n), Fmt.Grouped(total)) : Fmt.Grouped(n);
                return Loc.F("exp.head", what, rows, Fmt.Grouped(TableExport.ColumnsFor(t.Model, Options()).Count));
            }
        }
        public string Format
        {
            get { return format; }
            set
            {
                // Re-picking the current format returns here, so a decimal the user chose is kept.
                if (value == format)
                {
                    return;
                }
                format = value;
                // A real format change resets the decimal to that format's default and drops any
                // earlier pick.
                dec = DefaultDecimal(format);
                foreach (var c in Formats)
                {
                    c.RaiseAll();
                }
                foreach (var c in Decimals)
                {
                    c.RaiseAll();
                }
                // These three read the format, so they must refresh with it.
                RaiseMany("Hint", "DecimalEnabled", "Head");
            }
        }
        public char Decimal
        {
            get { return dec; }
            set
            {
                // The choice is not saved here; it is remembered only after an export writes.
                dec = value;
                foreach (var c in Decimals)
                {
                    c.RaiseAll();
                }
            }
        }
        /// <summary>What a copy (Ctrl+C, F2) puts numbers in — Auto / Comma / Dot. Remembered;
        /// every copy reads it, without asking again.</summary>
        public string CopyDecimal
        {
            get { return copyDec; }
            set
            {
                // Any value other than "," or "." is stored as "auto". Unlike the export choices,
                // this one is saved at once, because every copy reads it.
                copyDec = value == "," || value == "." ? value : "auto";
                t.Ed.Main.S.Settings.Data["table.copy.decimal"] = copyDec;
                t.Ed.Main.S.Save();
                foreach (var c in CopyDecimals)
                {
                    c.RaiseAll();
                }
            }
        }
        /// <summary>
        /// Options passes no decimal for xlsx, so the choice has nothing to act on there.
        /// </summary>
        public bool DecimalEnabled { get { return format != "xlsx"; } }
        public string Hint { get { return Loc.Get("exp." + format.Replace("-", "") + ".hint"); } }
        public bool GameColumns
        {
            get { return game; }
            // Head shows the column count, which depends on the options, so it refreshes on each
            // of these toggles.
            set { if (Set(ref game, value)) { Raise("Head"); } }
        }
        public bool VisibleOnly
        {
            get { return visible; }
            set { if (Set(ref visible, value)) { Raise("Head"); } }
        }
        public bool ChangedOnly
        {
            get { return changed; }
            set { if (Set(ref changed, value)) { Raise("Head"); } }
        }

        /// <summary>Which rows the export writes, in the sheet's own order — the filtered, sorted view
        /// unless <i>Visible rows only</i> is off. <i>Changes only</i> keeps the rows that count as
        /// changed.</summary>
        private List<int> Rows()
        {
            // A copy of the view's order, so later filtering never touches the grid's list; with
            // the view off, every row in model order.
            var rows = visible ? new List<int>(t.RowOrder) : Enumerable.Range(0, t.Model.Rows.Count).ToList();
            if (changed)
            {
                // The filter keeps the order of the set it was given.
                rows = rows.Where(r => TableExport.RowChanged(t.Model, t.P, r)).ToList();
            }
            return rows;
        }

        public ExportOptions Options()
        {
            // Each call rebuilds the row list. Head, Bytes and the log line each call this.
            return new ExportOptions
            {
                Format = format,
                Decimal = format == "xlsx" ? (char?)null : dec,
                GameColumns = game,
                OnlyChanged = changed,
                Rows = Rows(),
                Columns = new List<int>(t.ColOrder),
                Lang = Loc.I.Lang,
            };
        }

        /// <summary>The file name this export suggests.</summary>
        public string DefaultName
        {
            get { return TableExport.FileName(t.Set, format, DateTime.Now, t.P == null ? null : t.P.ModName, Loc.I.Lang); }
        }
        /// <summary>Save the export into the install's own <c>tables/</c> folder, so a bad export never
        /// lands where the game reads from.</summary>
        public ICommand SaveCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // Created first so the dialog can open in it.
                    var dir = TableSheets.TablesDir(t.Ed.Main.S.Roots);
                    Directory.CreateDirectory(dir);
                    var ext = TableExport.Extension(format);
                    var dlg = new SaveFileDialog
                    {
                        Filter = (format == "xlsx" ? Loc.Get("exp.filter.xlsx") + "|*.xlsx"
                            : format == "tsv" ? Loc.Get("exp.filter.tsv") + "|*.tsv"
                            : Loc.Get("exp.filter.csv") + "|*.csv"),
                        FileName = DefaultName,
                        InitialDirectory = dir,
                        DefaultExt = ext,
                        AddExtension = true,
                    };
                    // ShowDialog returns a nullable bool; only true means a path was picked.
                    if (dlg.ShowDialog(t.Ed.Main.Owner) == true)
                    {
                        SaveTo(dlg.FileName);
                    }
                }, () => t.Model != null);
            }
        }

        /// <summary>
        /// The dialog can browse anywhere, so the picked path is checked against every known game
        /// root. Empty roots are skipped.
        /// </summary>
        private bool InsideGame(string path)
        {
            // A path under any of the game's own folders is refused.
            var roots = new System.Collections.Generic.List<string>();
            var s = t.Ed.Main.S;
            if (s.Game != null)
            {
                roots.Add(s.Game.Root);
            }
            if (!string.IsNullOrEmpty(s.InstallRoot))
            {
                roots.Add(s.InstallRoot);
            }
            if (!string.IsNullOrEmpty(s.Settings.GameRoot))
            {
                roots.Add(s.Settings.GameRoot);
            }
            foreach (var r in roots)
            {
                // A root whose check throws is passed over and counts as not containing the path.
                try
                {
                    if (PathRules.SameOrWithin(r, path))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>Write the export to an exact path — the Save command, and the toast that re-saves a
        /// file that was locked. Returns whether it wrote.</summary>
        public bool SaveTo(string path)
        {
            // The refusal comes before any bytes are built, and the sheet stays open.
            if (InsideGame(path))
            {
                t.Ed.Main.Toast("caution", "exp.ingame",
                    id: "tableexport");
                return false;
            }
            try
            {
                // Built in full before writing, so a failure while building leaves any existing
                // file alone.
                var bytes = TableExport.Bytes(t.Model, t.P, t.Ed.History, Options(), Loc.Get("tbl.title"));
                TableExport.Save(path, bytes);
                LastFile = path;
                // Choices are remembered only after a write succeeds; the decimal is stored even
                // for xlsx.
                var o = new JObject();
                o["format"] = format;
                o["decimal"] = dec.ToString();
                o["game"] = game;
                t.Ed.Main.S.Settings.Data["table.export"] = o;
                t.Ed.Main.S.Save();
                Log.Info("table exported: " + Path.GetFileName(path) + " (" + format + ", " + bytes.Length + " bytes, " + Options().Rows.Count + " row(s))");
                // The sheet closes before the toast so the toast is not left under it.
                t.Ed.Main.Dialog = null;
                var name = Path.GetFileName(path);
                t.Ed.TableExported(path);
                t.Ed.Main.Toast("done", "tbl.toast.export", new object[] { name }, "tbl.toast.open", () => Native.OpenTableFile(path), "tableexport");
                // The sheet no longer holds the keys — return them to the grid.
                t.RequestGridFocus();
                return true;
            }
            catch (TableFileException ex)
            {
                // A locked file gets its own message and leaves the sheet open, so the same path
                // can be tried again.
                if (ex.Code == "locked")
                {
                    t.Ed.Main.Toast("caution", "exp.locked",
                        id: "tableexport");
                    return false;
                }
                t.Ed.Main.Toast("caution", "tbl.edit.error", new object[] { TableSheets.FileError(ex) }, id: "tableexport");
            }
            catch (Exception ex)
            {
                // Any other failure is shown and the call reports that nothing was written.
                t.Ed.Main.ShowError(ex);
            }
            return false;
        }

        public ICommand CloseCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    t.Ed.Main.Dialog = null;
                    // The sheet's keys go back to the grid — the same rule as the Maths and Goto sheets.
                    t.RequestGridFocus();
                });
            }
        }

        public void Relocalize()
        {
            // Labels are read from Loc each time they are asked for, so raising them is enough to
            // show the new language.
            foreach (var c in Formats)
            {
                c.RaiseAll();
            }
            foreach (var c in Decimals)
            {
                c.RaiseAll();
            }
            foreach (var c in CopyDecimals)
            {
                c.RaiseAll();
            }
            RaiseAll();
        }
    }
}
