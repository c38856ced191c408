/*
 * Builds a page model that compares two number snapshots of the game and lists each difference as
 * a row. Loading runs once from the constructor: snapshots are listed and a cached diff is fetched
 * on a worker thread, then `Mine` collects what installed mods and the open project set, and
 * `Build` turns each diff row into a `DiffRowVm` with labels, marks and restore commands. `Filter`
 * then applies the query and toggles, inserts group headers and refreshes the group chips.
 * Restoring writes an old value through the editor; `AfterQuestion` settles the row once any
 * overwrite question is answered. `Relocalize` rebuilds the rows while keeping restored marks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The page that compares two number snapshots of the game: each changed, added
    /// or removed value, grouped by kind, with what the installed mods and the open
    /// project already set, and a way to set a changed number back to its old value.
    ///
    /// Rows are built off the UI thread and keep the diff's own order within each group.
    /// </summary>
    public sealed class DiffPageVm : Bindable, IRelocalize, IFocusFirst, IAfterQuestion
    {
        /// <summary>
        /// Owner of the shared state (roots, index, project, editor, mods, dialog) that every step
        /// reads.
        /// </summary>
        private readonly MainVm main;
        /// <summary>
        /// Snapshot list from the last load; stays empty if listing fails, which makes the empty
        /// state "none".
        /// </summary>
        private List<SnapshotInfo> snaps = new List<SnapshotInfo>();
        /// <summary>
        /// The diff shown; null when no pair or cached diff could be found.
        /// </summary>
        private DiffResult diff;
        /// <summary>
        /// Every built row in group order, before filtering; `Filter` reads it and `Relocalize`
        /// replaces it.
        /// </summary>
        private List<DiffRowVm> all = new List<DiffRowVm>();
        private bool loading = true;
        /// <summary>
        /// One of "loading", "none", "one", "same" or "rows"; `HasRows`, `Empty` and `EmptyFilter`
        /// switch on it.
        /// </summary>
        private string state = "loading";
        /// <summary>
        /// Active group key from `GroupOrder`; "all" shows every group.
        /// </summary>
        private string group = "all";
        /// <summary>
        /// `onlyKnown` starts on, so rows whose field has no catalog entry are hidden until widened
        /// through `ShowMoreCmd`.
        /// </summary>
        private bool onlyKnown = true, onlyMine;
        private string query = "";
        /// <summary>
        /// Incremented on each `Filter` call and exposed as `FilterRuns`.
        /// </summary>
        private int filterRun;
        // What the installed mods and the open project set, by field key: title \x01 value.
        private Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.Ordinal);
        // Parsed records, read once each when a row's restore state is first asked.
        private readonly Dictionary<Record, CfgNode> trees = new Dictionary<Record, CfgNode>();
        /// <summary>
        /// Visible row count per group from the last `Filter`, ignoring the active group, so every
        /// chip shows what it would hold.
        /// </summary>
        private Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Filtered rows with header rows placed before each group.
        /// </summary>
        public readonly ObservableCollection<DiffRowVm> Rows = new ObservableCollection<DiffRowVm>();
        /// <summary>
        /// Group chips shown right now, a subset of `choices` in `GroupOrder` order.
        /// </summary>
        public readonly ObservableCollection<ChoiceVm> Groups = new ObservableCollection<ChoiceVm>();
        /// <summary>
        /// One chip per group key, created once and reused when `Groups` is rebuilt.
        /// </summary>
        private readonly Dictionary<string, ChoiceVm> choices = new Dictionary<string, ChoiceVm>(StringComparer.Ordinal);
        /// <summary>
        /// Order of the chips and of the groups in the row list; "all" never holds rows of its own.
        /// </summary>
        public static readonly string[] GroupOrder = { "all", "weapon", "armor", "item", "npc", "trader", "reward", "other" };

        public DiffPageVm(MainVm main)
        {
            this.main = main;
            foreach (string g in GroupOrder)
            {
                string x = g;
                // The label lambda reads `Count` on each call, so a chip's count follows the last
                // `Filter` once the chip is raised.
                choices[g] = new ChoiceVm("Diff_" + g, () => Loc.Get("diff.group." + x) + " " + Fmt.Count(Count(x)),
                    () => group == x, () => { group = x; Filter(); });
            }
            // Started without waiting; the page reads as loading until `Load` finishes.
            Load();
        }

        public string FocusId { get { return "DiffSearch"; } }

        /// <summary>
        /// Async void, so the constructor returns at once; later steps run back on the calling
        /// context.
        /// </summary>
        private async void Load()
        {
            // Roots and index are read before the worker thread starts, so the work sees one
            // consistent pair.
            DataRoots roots = main.S.Roots;
            GameIndex gi = main.S.Index;
            string key = gi == null ? null : gi.BuildKey;
            try
            {
                await Task.Run(delegate
                {
                    snaps = NumberSnapshots.List(roots);
                    // Picks the two snapshots to compare for this build key; null when no suitable
                    // pair exists.
                    KeyValuePair<SnapshotInfo, SnapshotInfo>? pair = BuildDiff.Pair(snaps, key);
                    if (pair != null) diff = DiffCache.Get(roots, pair.Value.Key, pair.Value.Value);
                    // Falls back to the latest cached diff for the first 16 characters of the
                    // build key, or the whole key if it is shorter.
                    if (diff == null && key != null) diff = DiffCache.Latest(roots, key.Substring(0, Math.Min(16, key.Length)));
                });
            }
            catch (Exception ex) { Log.Warn("numbers diff page: " + ex.Message); }
            // Without a diff, the state depends on how many snapshots were listed: none at all, or
            // only one and so nothing to compare.
            if (diff == null)
                state = snaps.Count == 0 ? "none" : "one";
            else
            {
                state = diff.Rows.Count == 0 ? "same" : "rows";
                // Mods and project are collected before the rows are built, because `Build` reads
                // `mine` for the third column.
                Mine();
                await BuildAsync();
            }
            // `BuildMs` is logged only when a diff exists; without one it keeps whatever earlier
            // value it had.
            Log.Info("numbers diff page: " + state + (diff == null ? "" : " " + diff.PairId + ", "
                + diff.Rows.Count + " row(s), built in " + BuildMs + " ms"));
            // Cleared only after rows are built, then `Filter` fills `Rows` and `RaiseAll`
            // refreshes every bound property.
            loading = false;
            Filter();
            RaiseAll();
        }

        /// <summary>
        /// Static, so it holds the last build time of any instance.
        /// </summary>
        public static int BuildMs;

        private async Task BuildAsync()
        {
            Stopwatch sw = Stopwatch.StartNew();
            List<DiffRowVm> rows = null;
            try
            {
                // Read on the calling thread and passed in, so the worker never reads
                // `main.Technical` itself.
                bool technical = main.Technical;
                rows = await Task.Run(() => Build(technical));
            }
            catch (Exception ex)
            {
                Log.Warn("numbers diff page: rows not built: " + ex.Message);
                // A failed build leaves an empty list, so `Filter` and the counts still work and
                // show no rows.
                rows = new List<DiffRowVm>();
            }
            all = rows;
            BuildMs = (int)sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Collects what the installed mods and the open project already set for each
        /// field, keyed by layer, group, record and path.
        /// </summary>
        private void Mine()
        {
            // Cleared first, so keys from a mod or edit that is gone do not linger across calls
            // from `Undo` and `AfterQuestion`.
            mine.Clear();
            try
            {
                Core.Text.JObject game = InstalledMods.Game(main);
                List<object> mods = game == null ? null : game.Arr("mods");
                if (mods == null) mods = new List<object>();
                foreach (object o in mods)
                {
                    JObject m = o as JObject;
                    // Only mods whose state is "installed" count; others are skipped.
                    if (m == null || m.Str("state") != "installed") continue;
                    string title = ModTitleOf(m.Str("modName"));
                    foreach (object t in m.Arr("touches") ?? new List<object>())
                    {
                        string s = t as string;
                        // A touch reads as pack and scope, then '|', then root '/' path, then '='
                        // and the value; the last '=' is used, so the value is what follows it.
                        int bar = s == null ? -1 : s.IndexOf('|');
                        int eq = s == null ? -1 : s.LastIndexOf('=');
                        string pack, scope;
                        // Needs text before the bar and an '=' after it, else the touch is
                        // skipped; for example "X|R/a/b=12" gives bar 1 and eq 7.
                        if (bar <= 0 || eq <= bar) continue;
                        if (!Packs.TrySplit(s.Substring(0, bar), out pack, out scope)) continue;
                        // From the example this yields tp "R/a/b", split below at its first '/'
                        // into root "R" and path "a/b".
                        string tp = s.Substring(bar + 1, eq - bar - 1);
                        int ci = tp.IndexOf('/');
                        if (ci <= 0) continue;
                        // The group defaults to the scope's first segment; a scope equal to a
                        // known scope group, or under it, takes that group instead, with a later
                        // match in `Packs.ScopeGroups` winning.
                        string layer = Packs.LayerOf(pack), g = scope.Split('/')[0];
                        foreach (string sg in Packs.ScopeGroups)
                            if (scope.Equals(sg, StringComparison.OrdinalIgnoreCase) || scope.StartsWith(sg + "/", StringComparison.OrdinalIgnoreCase)) g = sg;
                        // The key becomes layer:group:root|/path, with the value stored as title,
                        // \x01, value; a later touch of the same key replaces an earlier one.
                        mine[layer + ":" + g + ":" + tp.Substring(0, ci) + "|/" + tp.Substring(ci + 1)]
                            = title + "\x01" + s.Substring(eq + 1);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("numbers diff: installed mods not read: " + ex.Message); }
            // Project edits are written after the mods, so for the same key the open project's
            // value replaces a mod's.
            Project p = main.S.Project;
            if (p != null)
            {
                string title = MainVm.ProjectTitle(p);
                foreach (EditEntry e in p.Edits) mine[e.Layer + ":" + e.Group + ":" + e.Root + "|/" + e.PathText] = title + "\x01" + e.Value;
            }
        }

        /// <summary>
        /// Matches the mod name case-insensitively among the app's own mod rows; falls back to the
        /// raw name when there is no match or no title.
        /// </summary>
        private string ModTitleOf(string modName)
        {
            if (main.Mods != null)
            {
                ModRowVm r = main.Mods.Ours.FirstOrDefault(x => string.Equals(x.Name, modName, StringComparison.OrdinalIgnoreCase));
                if (r != null && !string.IsNullOrEmpty(r.TitleText)) return r.TitleText;
            }
            return modName;
        }

        /// <summary>
        /// Results are cached per record in the dictionary `Build` passes, so links are looked up
        /// once per record per build.
        /// </summary>
        private string GroupOf(GameIndex gi, Record r, Dictionary<Record, string> cache)
        {
            // A row without a resolved record goes to "other" and is not cached.
            if (r == null) return "other";
            string g;
            if (cache.TryGetValue(r, out g)) return g;
            g = "other";
            // The reward check comes first, so a reward record is "reward" whatever its kind.
            if (Rewards.IsRewardRecord(r)) g = "reward";
            else if (r.Kind == "weapon" || r.Kind == "armor" || r.Kind == "item" || r.Kind == "npc" || r.Kind == "trader") g = r.Kind;
            else
            {
                // Records with other kinds are placed by who links to them: a generator used by a
                // trade record reads as "trader", and weapon data used by a weapon reads as
                // "weapon".
                if (r.Group == "ItemGeneratorPrototypes" && gi.LinkedFrom(r).Any(x => x.Group == "TradePrototypes")) g = "trader";
                else if (r.Group.StartsWith("WeaponData/", StringComparison.Ordinal) && gi.LinkedFrom(r).Any(x => x.Kind == "weapon")) g = "weapon";
            }
            cache[r] = g;
            return g;
        }

        /// <summary>
        /// Formats a raw literal for display: null gives a dash, a non-number is shown as written,
        /// and a number is grouped with its percent sign and unit.
        /// </summary>
        private static string Num(string literal, FieldDef def)
        {
            if (literal == null) return "—";
            double? v = Core.Text.Num.Value(literal);
            if (v == null) return literal;
            // A rate of fire is shown in the unit the player knows.
            string s = Fmt.Grouped(def != null && def.Converter == "rpm" ? Math.Round(NumberInput.ToDisplay("rpm", v.Value)) : v.Value);
            // Keeps a trailing percent sign from the literal; Ukrainian puts a space before it.
            if (literal.EndsWith("%", StringComparison.Ordinal)) s += Loc.I.Lang == "uk" ? " %" : "%";
            string u = def == null ? null : def.Unit(Loc.I.Lang);
            return string.IsNullOrEmpty(u) ? s : s + " " + u;
        }

        /// <summary>
        /// Drops the leading slash and splits on '/'; a null path gives a single empty segment.
        /// </summary>
        private static List<string> Segs(string path) { return new List<string>((path ?? "").TrimStart('/').Split('/')); }

        /// <summary>
        /// Caches parsed records across threads; parsing runs outside the lock, so two threads may
        /// both parse one record and the later write stays.
        /// </summary>
        private CfgNode Tree(GameIndex gi, Record r)
        {
            lock (trees) { CfgNode t; if (trees.TryGetValue(r, out t)) return t; }
            CfgNode node = null;
            try { node = gi.Tree(r); }
            catch (ZmsException ex) { Log.Warn("numbers diff: record " + r.Ref + " not read: " + ex.Message); }
            lock (trees) trees[r] = node;
            return node;
        }

        /// <summary>Compares a value already set with the new game value.</summary>
        private string MineText(string title, string mineValue, string newValue, FieldDef def)
        {
            // Returns null, and so no third-column text, when either value is not a number.
            double? m = Core.Text.Num.Value(mineValue), n = Core.Text.Num.Value(newValue);
            if (m == null || n == null) return null;
            if (Core.Text.Num.Same(mineValue, newValue)) return Loc.F("diff.mine.same", title, Num(mineValue, def));
            // With a new value of 0 no percentage can be formed, so both values are shown side by
            // side.
            if (n.Value == 0) return Loc.F("diff.mine.vs", title, Num(mineValue, def), Num(newValue, def));
            // The difference is taken relative to the new game value: mine 120 against new 100
            // gives 20, mine 80 against new 100 also gives 20.
            double pct = Math.Abs((m.Value - n.Value) / n.Value * 100.0);
            // Below 10 the percentage keeps one decimal, from 10 up it is whole.
            string p = Fmt.Grouped(pct >= 10 ? Math.Round(pct) : Math.Round(pct, 1)) + (Loc.I.Lang == "uk" ? " %" : "%");
            // Picks the "more" text when mine is above the new value and the "less" text
            // otherwise, so 120 against 100 reads as more and 80 against 100 as less.
            return Loc.F(m.Value > n.Value ? "diff.mine" : "diff.mine.less", title, Num(mineValue, def), p, Num(newValue, def));
        }

        /// <summary>
        /// Runs on a worker thread; every label is built in the current language here, which is why
        /// `Relocalize` rebuilds.
        /// </summary>
        private List<DiffRowVm> Build(bool technical)
        {
            List<DiffRowVm> shown = new List<DiffRowVm>();
            GameIndex gi = main.S.Index;
            // Rows are gathered per group and joined in `GroupOrder` at the end, so each group
            // stays together in the diff's own order.
            Dictionary<string, List<DiffRowVm>> per = new Dictionary<string, List<DiffRowVm>>(StringComparer.Ordinal);
            Dictionary<Record, string> cache = new Dictionary<Record, string>();
            foreach (string g in GroupOrder) per[g] = new List<DiffRowVm>();
            // The older snapshot's label, used in the restore tips and passed to the editor on
            // restore.
            string build = DiffLabels.Label(diff.Older, snaps, Loc.I.Lang);
            foreach (DiffRow r in diff.Rows)
            {
                Record rec = gi == null ? null : gi.Get(r.ShownRef);
                string pk, origin, name; DiffRow.Split(r.ShownRef, out pk, out origin, out name);
                // A field is looked up in the catalog only when the row has a path and its ref has
                // an origin; otherwise `def` stays null.
                FieldDef def = r.Path == null || origin == null ? null : FieldCatalog.ByPath(origin, Segs(r.Path));
                DiffRowVm v = new DiffRowVm
                {
                    Row = r, Record = rec,
                    Name = rec != null ? Labels.Display(rec) : name,
                    Group = gi == null ? "other" : GroupOf(gi, rec, cache),
                    Tech = technical ? r.ShownRef + r.Path : null,
                    Known = r.Path == null || def != null
                };
                if (r.Path != null)
                {
                    List<string> segs = Segs(r.Path);
                    // An unknown field falls back to a text built from its last path segment.
                    v.Field = def != null ? def.Label(Loc.I.Lang) : Loc.F("diff.field", segs[segs.Count - 1]);
                }
                List<string> marks = new List<string>();
                switch (r.Kind)
                {
                    case "changed":
                        v.OldNew = Num(r.Old, def) + " → " + Num(r.New, def);
                        double? o = Core.Text.Num.Value(r.Old), n = Core.Text.Num.Value(r.New);
                        // The change chip needs both sides numeric; otherwise the row has none.
                        v.Chip = o != null && n != null ? Fmt.Diff(o.Value, n.Value) : null;
                        break;
                    case "added": v.OldNew = "— → " + Num(r.New, def); marks.Add(Loc.Get("diff.mark.added")); break;
                    case "removed": v.OldNew = Num(r.Old, def) + " → —"; marks.Add(Loc.Get("diff.mark.removed")); break;
                    case "recordAdded": marks.Add(Loc.Get("diff.mark.new")); break;
                    case "recordRemoved": marks.Add(Loc.Get("diff.mark.gone")); break;
                    case "renamed":
                        // For a rename the third part of the ref is shown in the mark.
                        string a, b, n2; DiffRow.Split(r.Ref, out a, out b, out n2);
                        marks.Add(Loc.F("diff.mark.renamed", n2));
                        break;
                    case "moved":
                        string o2, o3, pk2; DiffRow.Split(r.NewRef, out o2, out o3, out pk2);
                        // The layer taken from the new ref is shown as the base layer's name, its
                        // tag, or the raw text when there is no tag.
                        marks.Add(Loc.F("diff.mark.moved", o2 == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(o2) ?? o2));
                        break;
                }
                if (r.Positional) { marks.Add(Loc.Get("diff.mark.pos")); v.MarkTip = Loc.Get("diff.mark.pos.tip"); }
                if (r.Resized) marks.Add(Loc.F("diff.mark.resized", Fmt.Count(r.ResizedTo), Fmt.Count(r.ResizedFrom)));
                // Marks are joined with " · "; a row without any gets null.
                v.Mark = marks.Count == 0 ? null : string.Join(" · ", marks.ToArray());

                // The third column: the value already in your install, or in the project open here.
                string mineValue;
                // The lookup key is the shown ref, '|', then the path, which matches `Mine`'s
                // layer:group:root|/path keys when the path carries its leading slash.
                if (r.Path != null && mine.TryGetValue(r.ShownRef + "|" + r.Path, out mineValue))
                {
                    string[] split = mineValue.Split('\x01');
                    v.InMine = true;
                    // The row is marked as set in mods or project even when there is no new value
                    // to compare; the text is only built when the new value exists.
                    if (r.New != null) { v.Mine = MineText(split[0], split[1], r.New, def); v.MineTone = v.Mine == null ? null : "mine"; }
                }
                else if (r.Path == null && (r.Kind == "recordRemoved" || r.Kind == "renamed"))
                {
                    // A record that was removed or renamed is checked against any mod or project
                    // key under its ref, and the first match found gives a caution.
                    string prefix = r.Ref + "|";
                    string key = mine.Keys.FirstOrDefault(k => k.StartsWith(prefix, StringComparison.Ordinal));
                    if (key != null) { v.InMine = true; v.Mine = Loc.F("diff.mine.gone", mine[key].Split('\x01')[0]); v.MineTone = "caution"; }
                }

                // A row opens its record; a changed number can be set back to its old
                // value, with the same lock reasons the record card gives.
                if (rec != null)
                {
                    Record target = rec;
                    v.OpenCmd = new Cmd(() => { main.Dialog = null; if (main.Editor != null) main.Editor.Open(target); });
                }
                // Restore needs a plain value change, a resolved record and a catalog field.
                if (r.Kind == "changed" && rec != null && def != null)
                {
                    Record target = rec;
                    List<string> path = Segs(r.Path);
                    string versionOld = r.Old, key16 = diff.Older.Key16, label = def.Label(Loc.I.Lang);
                    // The names follow the editor's view: the value now in the game is what gets
                    // replaced, and the older value is what gets written.
                    string shownOld = Num(r.New, def), shownNew = Num(versionOld, def);
                    DiffRowVm row = v;
                    // Same key the editor uses for this field, so the project edit and undo can
                    // find it.
                    v.RestoreKey = EditorVm.Key(rec, path);
                    if (r.Positional)
                        // A positional value cannot be restored from here.
                        v.SetRestore(() => false, () => Loc.Get("diff.restore.pos"));
                    else
                    {
                        // The card's own lock reasons, settled once per row.
                        CardField cf = null;
                        // Built on the first call only; both the restore check and its tooltip
                        // share the result, so the record is parsed once per row.
                        Func<CardField> field = delegate
                        {
                            if (cf == null)
                            {
                                CfgNode node = Tree(gi, target);
                                CfgNode slot = node == null ? null : node.Find(path);
                                cf = new CardField { Def = def, Record = target, Path = path, Vanilla = slot == null ? null : slot.Value };
                                if (cf.Vanilla != null)
                                {
                                    // Census and lock classification run only when the record
                                    // actually holds the field.
                                    cf.Census = gi.CensusFor(target.Group, path);
                                    RecordCard.Classify(gi, cf);
                                }
                            }
                            return cf;
                        };
                        v.SetRestore(
                            () => { CardField f = field(); return f.Vanilla != null && f.Editable && (main.S.Project == null || !main.S.Project.ReadOnly); },
                            () => { CardField f = field(); return (f.Vanilla == null || !f.Editable) ? FieldRowVm.LockText(f.Lock)
                                : (main.S.Project != null ? Loc.F("diff.restore.tip", build, Num(versionOld, def), MainVm.ProjectTitle(main.S.Project))
                                                         : Loc.F("diff.restore.tip.new", build, Num(versionOld, def))); });
                    }
                    v.RestoreCmd = new Cmd(() => Restore(row, target, path, def.Id, versionOld, build, key16, label, shownOld, shownNew), () => row.CanRestore);
                    // Undo is offered only when this restore created the edit; undo resets the
                    // whole key, which would also drop an edit that existed before.
                    v.UndoCmd = new Cmd(() => Undo(row), () => row.Restored && !row.HadEdit);
                }
                // Search covers the display name, the raw name from the ref and the field label,
                // normalized like the query.
                v.Search = GameIndex.Normalize(v.Name + " " + name + " " + v.Field);
                per[v.Group].Add(v);
            }
            // "all" is skipped because no row is ever placed in it.
            foreach (string g in GroupOrder) if (g != "all") shown.AddRange(per[g]);
            return shown;
        }

        // Writes the old value through the editor's prepatch, which may ask before
        // overwriting an existing edit.
        private void Restore(DiffRowVm row, Record target, List<string> path, string fieldId, string old, string build, string key16, string label, string shownOld, string shownNew)
        {
            // Nothing happens without an open editor.
            EditorVm ed = main.Editor;
            if (ed == null) return;
            Project p = main.S.Project;
            // Recorded before writing, so `UndoCmd` can tell whether the edit existed before the
            // restore.
            row.HadEdit = p != null && p.FindEdit(row.RestoreKey) != null;
            pending = row;
            // Registers this page before the prepatch, so an overwrite question can call
            // `AfterQuestion` once it is answered.
            main.ReturnAfterQuestion(this);
            ed.ApplyPrepatch(target, path, fieldId, old, build, key16, null, label, shownOld, shownNew);
            // When no message dialog was opened, no question is pending, so the row is settled
            // right away.
            if (!(main.Dialog is MessageVm)) AfterQuestion();
        }

        private void Undo(DiffRowVm row)
        {
            // Needs an editor and a restore key; otherwise nothing is reset.
            if (main.Editor == null || row.RestoreKey == null) return;
            main.Editor.ResetKeys(new List<string> { row.RestoreKey });
            row.Restored = false; row.ForgetRestore(); row.RaiseRestored();
            Log.Info("numbers diff: restore undone for " + row.RestoreKey);
            // Recollects mods and project so later lookups no longer see the reset edit.
            Mine();
        }

        /// <summary>
        /// The row waiting on a restore question; at most one at a time.
        /// </summary>
        private DiffRowVm pending;

        /// <summary>Runs once the restore question is answered, or at once when none
        /// was asked: the row reads as restored only if the project now holds the old value.</summary>
        public void AfterQuestion()
        {
            DiffRowVm row = pending;
            // Cleared before use, so a second call finds nothing and returns.
            pending = null;
            if (row == null) return;
            Project p = main.S.Project;
            EditEntry e = p == null || row.RestoreKey == null ? null : p.FindEdit(row.RestoreKey);
            // The row counts as restored only if the project now holds a value numerically equal
            // to the old one, so a declined question leaves it unrestored.
            row.Restored = e != null && Core.Text.Num.Same(e.Value, row.Row.Old);
            row.ForgetRestore(); row.RaiseRestored();
            Mine();
            // Keep the third column in step with what the project now says.
            string v;
            if (row.Restored && mine.TryGetValue(row.Row.ShownRef + "|" + row.Row.Path, out v))
            {
                string[] split = v.Split('\x01');
                // The row's record is non-null here, since restore commands exist only for rows
                // with a record.
                FieldDef def = FieldCatalog.ByPath(row.Record.Group, Segs(row.Row.Path));
                row.InMine = true;
                row.Mine = MineText(split[0], split[1], row.Row.New, def);
                row.MineTone = row.Mine == null ? null : "mine";
                row.RaiseMine();
            }
        }

        /// <summary>
        /// Groups not counted by the last `Filter` read as 0.
        /// </summary>
        private int Count(string g) { int k; return counts.TryGetValue(g, out k) ? k : 0; }

        private bool Visible(DiffRowVm r, string q)
        {
            // The known-field and mods/project toggles are checked before the text search.
            if (onlyKnown && !r.Known) return false;
            if (onlyMine && !r.InMine) return false;
            // An empty normalized query matches every row.
            return q.Length == 0 || r.Search.Contains(q);
        }

        private void Filter()
        {
            filterRun++;
            string q = GameIndex.Normalize(query);
            Dictionary<string, int> c = new Dictionary<string, int>(StringComparer.Ordinal);
            // Every group starts at 0, so a group with no visible rows still has an entry for the
            // chip and header lookups.
            foreach (string g in GroupOrder) c[g] = 0;
            List<DiffRowVm> shown = new List<DiffRowVm>();
            foreach (DiffRowVm r in all)
            {
                if (!Visible(r, q)) continue;
                // Counts ignore the active group, so chips show what each group would hold under
                // the current query and toggles.
                c["all"]++; c[r.Group]++;
                // Only the active group's rows are shown, or every group's under "all".
                if (group == "all" || r.Group == group) shown.Add(r);
            }
            counts = c;
            Rows.Clear();
            string last = null;
            foreach (DiffRowVm r in shown)
            {
                // `all` is ordered by group, so a header is added once at the start of each group,
                // carrying that group's visible count.
                if (r.Group != last)
                {
                    last = r.Group;
                    Rows.Add(new DiffRowVm { IsHeader = true, Group = last, Name = Loc.Get("diff.group." + last).ToUpper(Loc.Culture) + " · " + Fmt.Count(c[last]) });
                }
                Rows.Add(r);
            }
            // A group chip with no rows is hidden; "all" and the active one stay even at 0.
            List<string> now = GroupOrder.Where(g => g == "all" || g == group || c[g] > 0).ToList();
            // Chip ids are "Diff_" plus the group key; the chip list is rebuilt only when the set
            // of visible groups changes.
            if (!now.SequenceEqual(Groups.Select(x => x.Id.Substring("Diff_".Length))))
            {
                Groups.Clear(); foreach (string g in now) Groups.Add(choices[g]);
            }
            // Chips are always raised so their counts and selection follow this filter run.
            foreach (ChoiceVm x in Groups) x.RaiseAll();
            RaiseMany("MoreText", "HasMore", "EmptyFilter", "RowList");
        }

        public ObservableCollection<DiffRowVm> RowList { get { return Rows; } }
        public ObservableCollection<ChoiceVm> GroupList { get { return Groups; } }
        public bool Loading { get { return loading; } }
        public string State { get { return state; } }
        /// <summary>
        /// True only when the diff has at least one row.
        /// </summary>
        public bool HasRows { get { return state == "rows"; } }
        public string Title { get { return Loc.Get("diff.title"); } }

        /// <summary>
        /// Labels a snapshot in the current language, relative to the other listed snapshots.
        /// </summary>
        private string Label(SnapshotInfo s) { return DiffLabels.Label(s, snaps, Loc.I.Lang); }

        public string Head
        {
            get
            {
                // No header text without a diff.
                if (diff == null) return null;
                string old = Label(diff.Older), nw = Label(diff.Newer);
                if (old == nw)
                {
                    // Two snapshots of the same build: the reading times tell them apart.
                    string of = Loc.F("diff.read", DiffLabels.Date(diff.Older.Age) + " " + DiffLabels.Time(diff.Older.Age));
                    string en = Loc.F("diff.read", DiffLabels.Date(diff.Newer.Age) + " " + DiffLabels.Time(diff.Newer.Age));
                    old = old + " · " + of; nw = nw + " · " + en;
                }
                // The header names both snapshots, the number count, and how many records were
                // added and removed.
                return Loc.F("diff.head", old, nw, Fmt.CountOf(diff.Numbers, "ui.forms.number"), Fmt.Count(diff.RecordsAdded), Fmt.Count(diff.RecordsRemoved));
            }
        }

        public string Start
        {
            get
            {
                // Uses the first listed snapshot, or the diff's older one when the list is empty.
                SnapshotInfo v = snaps.Count > 0 ? snaps[0] : diff != null ? diff.Older : null;
                return v == null ? null : Loc.F("diff.start", v.ProjectVersion ?? "?");
            }
        }

        public string Empty
        {
            get
            {
                switch (state)
                {
                    case "none": return Loc.Get("diff.empty.none");
                    // With only one snapshot, the last listed one is named.
                    case "one": return Loc.F("diff.empty.one", snaps.Count > 0 ? Label(snaps[snaps.Count - 1]) : "?");
                    case "same": return Loc.F("diff.empty.same", Label(diff.Older), Label(diff.Newer));
                    // "loading" and "rows" give no empty text.
                    default: return null;
                }
            }
        }
        public bool HasEmpty { get { return Empty != null; } }
        /// <summary>
        /// True when there are differences but the current filter hides all of them.
        /// </summary>
        public bool EmptyFilter { get { return state == "rows" && Rows.Count == 0; } }

        /// <summary>A note when the older snapshot of the pair no longer exists.</summary>
        public string OlderPruned
        {
            // Only when a diff exists and reports its older snapshot as gone; a missing version
            // reads as "?".
            get { return diff == null || !diff.OlderGone ? null : Loc.F("diff.olderpruned", diff.Older.ProjectVersion ?? "?"); }
        }

        /// <summary>How many numbers the older snapshot does not hold, if any.</summary>
        public string NotInOld
        {
            get
            {
                // Null without a diff or when the count is zero or below.
                return diff == null || diff.NotInOld <= 0 ? null
                    : Loc.F("diff.notinold", Fmt.CountOf(diff.NotInOld, "ui.forms.number"), diff.Older.ProjectVersion ?? "?");
            }
        }
        /// <summary>Rows hidden by the default filter (fields without a known label),
        /// counted for the chosen group so the filter can be widened.</summary>
        public string MoreText
        {
            get
            {
                if (!onlyKnown || diff == null) return null;
                // Counts hidden unknown rows in the chosen group that pass the mods toggle,
                // ignoring the search query.
                int more = all.Count(x => !x.Known && (group == "all" || x.Group == group) && (!onlyMine || x.InMine));
                return more == 0 ? null : Loc.F("diff.more", Fmt.CountOf(more, "ui.forms.change"));
            }
        }
        public bool HasMore { get { return MoreText != null; } }
        /// <summary>
        /// A new command on each read; it turns the known-only filter off, and the setter runs
        /// `Filter`.
        /// </summary>
        public ICommand ShowMoreCmd { get { return new Cmd(() => OnlyKnown = false); } }

        /// <summary>
        /// Each setter runs `Filter` only when the value actually changed.
        /// </summary>
        public bool OnlyKnown { get { return onlyKnown; } set { if (Set(ref onlyKnown, value)) Filter(); } }
        public bool OnlyMine { get { return onlyMine; } set { if (Set(ref onlyMine, value)) Filter(); } }
        public string Query { get { return query; } set { if (Set(ref query, value ?? "")) Filter(); } }
        /// <summary>
        /// Sets the group and filters without checking that the key exists in `GroupOrder`.
        /// </summary>
        public void PickGroup(string g) { group = g; Filter(); }
        /// <summary>
        /// Counts real rows only, leaving out group headers.
        /// </summary>
        public int Shown { get { return Rows.Count(x => !x.IsHeader); } }
        public int FilterRuns { get { return filterRun; } }
        /// <summary>
        /// Closing clears the main dialog.
        /// </summary>
        public ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }

        public async void Relocalize()
        {
            if (diff != null)
            {
                // Restored marks live only in the rows, so they are carried over the rebuild.
                HashSet<string> restored = new HashSet<string>(
                    all.Where(x => x.Restored && x.RestoreKey != null).Select(x => x.RestoreKey), StringComparer.Ordinal);
                // Rows are rebuilt so names, fields, marks and tips use the new language; `mine`
                // is kept as is.
                await BuildAsync();
                // Rows are matched to their old restored marks by restore key.
                foreach (DiffRowVm v in all) if (v.RestoreKey != null && restored.Contains(v.RestoreKey)) v.Restored = true;
            }
            // Runs even without a diff, so chip and header texts follow the new language.
            Filter();
            RaiseAll();
        }
    }
}
