using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table
{
    // One saved view: the whole display state under its own name — the rows it shows, the columns and
    // order, the sort, and the filter including its conditions. A view stores no values and no edits, so
    // loading one can never apply a change; a column width outside 40..600 is simply left out.
    public sealed class TableView
    {
        public string Id;
        public string Name;
        public string Rows = "weapon";
        public string Class;
        public bool Regular = true;
        public readonly List<PresetColumn> Columns = new List<PresetColumn>();
        public readonly List<PresetSort> Sort = new List<PresetSort>();
        public TableFilter Filter = new TableFilter();
        // Game values: hide / cell / column.
        public string Game = "hide";

        /// <summary>
        /// A view without a class gives, for example, "weapon/all".
        /// </summary>
        public string RowSetId { get { return Rows + "/" + (Class ?? "all"); } }

        public JObject ToJson()
        {
            var o = new JObject();
            o["id"] = Id;
            o["name"] = Name;
            o["rows"] = Rows;
            if (Class != null) o["class"] = Class;
            var cols = new List<object>();
            foreach (PresetColumn c in Columns)
            {
                var co = new JObject();
                co["key"] = c.Key.Format();
                // The width is stored as a whole number.
                if (c.Width != null) co["width"] = (long)c.Width.Value;
                cols.Add(co);
            }
            o["columns"] = cols;
            var sort = new List<object>();
            foreach (PresetSort s in Sort)
            {
                var so = new JObject();
                so["key"] = s.Key.Format();
                so["dir"] = s.Desc ? "desc" : "asc";
                sort.Add(so);
            }
            o["sort"] = sort;
            // The filter, the regular marker and the game setting travel together: the view is one named
            // screen state, and a shared preset therefore opens exactly as it was saved.
            JObject fo = Filter.ToJson();
            // The regular flag is stored inside the filters object, and FromJson reads it back
            // from there.
            fo["regular"] = Regular;
            o["filters"] = fo;
            o["game"] = Game;
            return o;
        }

        public static TableView FromJson(JObject o)
        {
            if (o == null) return null;
            string id = o.Str("id"), name = o.Str("name"), rows = o.Str("rows");
            // A view needs an id of 1..40 characters, a name of 1..80 with no control characters,
            // and a known row kind. Otherwise it is null and Load drops it.
            if (string.IsNullOrEmpty(id) || id.Length > 40 || string.IsNullOrEmpty(name) || name.Length > 80) return null;
            if (Array.IndexOf(RowSets.Kinds, rows) < 0) return null;
            foreach (char c in name) if (char.IsControl(c)) return null;
            var v = new TableView { Id = id, Name = name, Rows = rows };
            string cls = o.Str("class");
            // An empty or over-long class becomes null, meaning all classes.
            v.Class = string.IsNullOrEmpty(cls) || cls.Length > 40 ? null : cls;
            foreach (object x in o.Arr("columns") ?? new List<object>())
            {
                JObject co = x as JObject; ColumnKey key;
                // Fixed columns never enter the column list, and at most 512 columns load.
                if (co == null || !ColumnKey.TryParse(co.Str("key"), out key) || key.IsFixed || v.Columns.Count >= 512) continue;
                var pc = new PresetColumn { Key = key };
                long w = co.Long("width", -1);
                // A width outside 40..600 is dropped, not clamped.
                if (w >= 40 && w <= 600) pc.Width = (int)w;
                v.Columns.Add(pc);
            }
            foreach (object x in o.Arr("sort") ?? new List<object>())
            {
                JObject so = x as JObject; ColumnKey key;
                // At most four sort keys load, and an unknown direction drops the key.
                if (so == null || !ColumnKey.TryParse(so.Str("key"), out key) || v.Sort.Count >= 4) continue;
                string dir = so.Str("dir");
                if (dir != "asc" && dir != "desc") continue;
                v.Sort.Add(new PresetSort { Key = key, Desc = dir == "desc" });
            }
            JObject fo = o.Obj("filters");
            v.Filter = TableFilter.FromJson(fo);
            // A view saved without the "regular" key lands on the regular setting.
            v.Regular = fo == null || !fo.Has("regular") || fo.Bool("regular", true);
            string game = o.Str("game");
            // Any game setting other than cell or column loads as hide.
            v.Game = game == "cell" || game == "column" ? game : "hide";
            return v;
        }
    }

    // The file next to the app settings: the saved views plus which one each table kind had open at exit.
    // A damaged read sets the whole file aside under a dated name and starts a fresh one, an unknown format
    // is never guessed. The whole file is capped so a hand-edited one cannot grow without bound.
    public sealed class ViewStore
    {
        public const string Format = "zms-table-views";
        public const int FormatVersion = 1;
        public const int MaxViews = 200;
        public const int MaxBytes = 512 * 1024;

        public readonly List<TableView> Views = new List<TableView>();
        public readonly Dictionary<string, string> Last = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Path;
        public bool WasDamaged;
        public string SetAside;

        public static string FileFor(string dataRoot)
        {
            return System.IO.Path.Combine(dataRoot, "tables", "views.json");
        }

        public static ViewStore Load(string dataRoot)
        {
            var s = new ViewStore { Path = FileFor(dataRoot) };
            // A missing file is not damage: the store starts empty and WasDamaged stays false.
            if (!File.Exists(s.Path)) return s;
            try
            {
                var fi = new FileInfo(s.Path);
                // The size is checked before parsing. An oversized file is set aside like a
                // damaged one.
                if (fi.Length > MaxBytes) throw new FormatException("views.json too large");
                JObject root = Json.ReadFile(s.Path);
                // A wrong format name or any other version, newer ones included, is treated as
                // damage.
                if (root.Str("format") != Format || root.Long("formatVersion", -1) != FormatVersion)
                    throw new FormatException("views.json format");
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (object x in root.Arr("views") ?? new List<object>())
                {
                    TableView v = TableView.FromJson(x as JObject);
                    // When ids repeat, the first view wins.
                    if (v == null || !seen.Add(v.Id)) continue;
                    if (s.Views.Count < MaxViews) s.Views.Add(v);
                }
                JObject last = root.Obj("last");
                if (last != null)
                    foreach (string k in last.Keys)
                    {
                        string val = last.Str(k);
                        if (val == null || k.Length > 60) continue;
                        // A remembered choice survives only if it is "default" or an id read from
                        // this file.
                        if (val == "default" || seen.Contains(val)) s.Last[k] = val;
                    }
            }
            catch (Exception ex)
            {
                // A damaged file is not read; it is set aside whole under a dated name and a fresh file starts.
                s.Views.Clear();
                s.Last.Clear();
                s.WasDamaged = true;
                // The suffix is the UTC time to the second. If the move fails, the file stays put
                // and SetAside stays null.
                string bak = s.Path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                try
                {
                    File.Move(s.Path, bak);
                    s.SetAside = bak;
                }
                catch (Exception) { }
                Log.Warn("saved table views not read, file set aside: " + ex.GetType().Name);
            }
            return s;
        }

        public JObject ToJson()
        {
            var o = new JObject();
            o["format"] = Format;
            o["formatVersion"] = (long)FormatVersion;
            var views = new List<object>();
            foreach (TableView v in Views) views.Add(v.ToJson());
            o["views"] = views;
            var last = new JObject();
            foreach (KeyValuePair<string, string> kv in Last) last[kv.Key] = kv.Value;
            o["last"] = last;
            return o;
        }

        public void Save()
        {
            byte[] b = Json.WriteBytes(ToJson());
            // This is the same cap Load applies to the file length, and nothing is written when it
            // is exceeded.
            if (b.Length > MaxBytes) throw new ZmsException("E35", "views.json", null);
            TableExport.Save(Path, b);
        }

        // The lowest id that no surviving view uses. Names may repeat; ids never do.
        public string NextId()
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (TableView v in Views) used.Add(v.Id);
            // Gaps are reused: with v1 and v3 in use, the next id is v2.
            int n = 1;
            while (used.Contains("v" + n.ToString(CultureInfo.InvariantCulture))) n++;
            return "v" + n.ToString(CultureInfo.InvariantCulture);
        }

        public TableView Add(TableView v)
        {
            // Any id already on the view is replaced.
            if (Views.Count >= MaxViews) throw new ZmsException("E35", "views", null);
            v.Id = NextId();
            Views.Add(v);
            return v;
        }

        public TableView Get(string id)
        {
            return Views.Find(delegate(TableView v) { return v.Id == id; });
        }

        public bool Rename(string id, string name)
        {
            TableView v = Get(id);
            if (v == null || string.IsNullOrWhiteSpace(name)) return false;
            // The name is trimmed, then cut to the 80 characters FromJson accepts.
            v.Name = name.Trim().Length > 80 ? name.Trim().Substring(0, 80) : name.Trim();
            return true;
        }

        // Returns where the removed view stood, or -1, so the session can undo the delete.
        public int Remove(string id)
        {
            int i = Views.FindIndex(delegate(TableView v) { return v.Id == id; });
            if (i < 0) return -1;
            Views.RemoveAt(i);
            var drop = new List<string>();
            // Remembered choices pointing at the removed view are dropped, and Restore does not
            // bring them back.
            foreach (KeyValuePair<string, string> kv in Last) if (kv.Value == id) drop.Add(kv.Key);
            foreach (string k in drop) Last.Remove(k);
            return i;
        }

        public void Restore(TableView v, int at)
        {
            // Restoring an id that is already present does nothing, and the position is clamped to
            // the list.
            if (v == null || Get(v.Id) != null) return;
            Views.Insert(Math.Max(0, Math.Min(at, Views.Count)), v);
        }

        public List<TableView> For(string kind)
        {
            return Views.FindAll(delegate(TableView v) { return v.Rows == kind; });
        }

        // Replaces the state of a view, keeping its id and name: this is "Update", which writes the
        // current columns, sort and filter back under the same name without asking.
        public bool Update(string id, TableView state)
        {
            int i = Views.FindIndex(delegate(TableView v) { return v.Id == id; });
            if (i < 0 || state == null) return false;
            // The passed object itself becomes the stored view.
            state.Id = id;
            state.Name = Views[i].Name;
            Views[i] = state;
            return true;
        }

        public static bool SameState(TableView a, TableView b)
        {
            if (a == null || b == null) return a == b;
            // The views are compared by their saved form without id and name, so widths, column
            // order, sort, filter, regular and game all count.
            JObject x = a.ToJson(), y = b.ToJson();
            x.Remove("id"); x.Remove("name"); y.Remove("id"); y.Remove("name");
            return Json.Compact(x) == Json.Compact(y);
        }
    }
}
