using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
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
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The editor page: the search on the left with its goals and results, and on the right the
    /// home page (goal tiles, recent mods), one record's card, a comparison, a goal sheet or the
    /// table. Every edit made on the page goes through here into the open project and its history.
    /// </summary>
    public sealed partial class EditorVm : Bindable, IRelocalize
    {
        public readonly MainVm Main;
        /// <summary>The editor's own view listens here to bring a section or a field row on screen.</summary>
        public event Action<object> ScrollRequest;

        public const int MaxResults = 200;

        public EditorVm(MainVm main)
        {
            Main = main;
            foreach (GoalTile t in Core.Index.GoalTiles.All()) GoalTiles.Add(new GoalTileVm(this, t));
            FillTiles();
            LoadRecent();
            Search();
        }

        public GameIndex Gi { get { return Main.S.Index; } }
        public Project P { get { return Main.S.Project; } }

        // ---- search -----------------------------------------------------

        private string query = "";
        private string kind = "all";
        private string sort;
        private bool sortable;
        private bool descScope, inDescriptions;
        private string noResultsSub;
        private readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
        private bool technical, techOnce, mutantList;
        private bool queryPending;
        private int queryTicket;

        /// <summary>A value search runs at once rather than after the typing pause (self-check runs).</summary>
        public static bool SyncQuery;
        /// <summary>The typing pause before a value search runs.</summary>
        public const int QueryDelayMs = 200;

        // Properties, not fields: the view binds them.
        public ObservableCollection<ResultVm> Results { get; } = new ObservableCollection<ResultVm>();
        public ObservableCollection<GoalVm> Goals { get; } = new ObservableCollection<GoalVm>();
        public ObservableCollection<QueryChipVm> Chips { get; } = new ObservableCollection<QueryChipVm>();
        public ObservableCollection<ExampleVm> Suggestions { get; } = new ObservableCollection<ExampleVm>();

        /// <summary>What is typed in the search box; every change searches again.</summary>
        public string Query
        {
            get { return query; }
            set { if (Set(ref query, value ?? "", "Query")) Search(); }
        }

        /// <summary>The kind chip: all, weapon, armor, item, npc or trader.</summary>
        public string Kind
        {
            get { return kind; }
            set { if (Set(ref kind, value ?? "all", "Kind")) { Raise("ShowSubs"); Search(); } }
        }
        public bool KindAll { get { return kind == "all"; } set { if (value) Kind = "all"; } }
        public bool KindWeapon { get { return kind == "weapon"; } set { if (value) Kind = "weapon"; } }
        public bool KindArmor { get { return kind == "armor"; } set { if (value) Kind = "armor"; } }
        public bool KindItem { get { return kind == "item"; } set { if (value) Kind = "item"; } }
        public bool KindNpc { get { return kind == "npc"; } set { if (value) Kind = "npc"; } }
        public bool KindTrader { get { return kind == "trader"; } set { if (value) Kind = "trader"; } }
        /// <summary>The weapon chip's count for the search: the groups the weapon list shows.</summary>
        public string CountWeapon { get { int n; counts.TryGetValue("weapon", out n); return Fmt.Count(n); } }
        /// <summary>Columns of the kind chips: two once the text is large.</summary>
        public int KindColumns { get { return TextScale.Current >= 1.25 ? 2 : 3; } }
        /// <summary>The item chip shows its sub-kinds under the kind row.</summary>
        public bool ShowSubs { get { return kind == "item"; } }
        public bool ShowTech { get { return Main.Technical; } }
        /// <summary>Service records for this search alone (the mutants goal); the next search drops them.</summary>
        public bool Technical { get { return technical; } }
        /// <summary>The list holds the mutants the goal asked for.</summary>
        public bool MutantList { get { return mutantList; } }

        public bool QueryMode { get { return Chips.Count > 0; } }
        public bool HasChips { get { return Chips.Count > 0; } }
        public bool HasResults { get { return Results.Count > 0; } }
        public bool HasGoals { get { return Goals.Count > 0; } }
        /// <summary>A share code is in the search box: the hint under it opens the code.</summary>
        public bool CodeInSearch { get { return ModShare.LooksLikeCode(query); } }
        /// <summary>Opens the code in the search box as a shared mod, and clears the search.</summary>
        public ICommand OpenCodeCmd { get { return new Cmd(() => { string text = query; Query = ""; Main.OpenShareCode(text); }, () => CodeInSearch && Main.Dialog == null); } }
        /// <summary>A value search waits for the typing to pause, or is running off the window's thread.</summary>
        public bool QueryPending { get { return queryPending; } }
        /// <summary>Nothing listed for a typed search, and no goal either.</summary>
        public bool NoResults { get { return !queryPending && !CodeInSearch && query.Trim().Length > 0 && Results.Count == 0 && Goals.Count == 0; } }
        public bool HasSuggestions { get { return Suggestions.Count > 0; } }
        /// <summary>The description chip beside the search box: the text is looked for in descriptions too.</summary>
        public bool DescScope
        {
            get { return descScope; }
            set { if (Set(ref descScope, value, "DescScope")) Search(); }
        }
        /// <summary>What the empty list says: nothing by name, or nothing in the descriptions.</summary>
        public string NoResultsText { get { return Loc.Get(inDescriptions ? "ui.results.none.desc" : "ui.results.none"); } }
        /// <summary>For a number bound nobody reaches, the best value the game has.</summary>
        public string NoResultsSub { get { return noResultsSub; } }
        public bool HasNoResultsSub { get { return noResultsSub != null; } }
        /// <summary>The results get their own header under the goals.</summary>
        public bool ShowResultsKicker { get { return HasResults && HasGoals; } }
        /// <summary>Counts the listed groups as the kind chips do, copies opened under them left out.</summary>
        public string ResultsKicker { get { return Loc.F("ui.results.kicker", Fmt.Count(Results.Count(r => !r.IsChild))); } }
        /// <summary>A number filter gives the results an order by value or by name.</summary>
        public bool ShowSort { get { return HasResults && sortable; } }
        public bool SortByValue { get { return sort != "name"; } set { if (value && sort == "name") { sort = "value"; Search(); } } }
        public bool SortByName { get { return sort == "name"; } set { if (value && sort != "name") { sort = "name"; Search(); } } }

        /// <summary>Shows one kind of card, for a goal that names it.</summary>
        public void ShowKind(string k) { CloseSheet(); Kind = k; }

        /// <summary>
        /// Lists the mutants: the characters whose faction descends from the game's Mutant
        /// faction; all characters when the game names no such faction.
        /// </summary>
        public void ShowMutants()
        {
            CloseSheet();
            query = ""; Raise("Query");
            techOnce = true;
            if (kind == "npc") Search(); else Kind = "npc";
            mutantList = true;
            RaiseMany("Technical", "MutantList");
            RelationModel rel = null;
            try { rel = Gi == null ? null : RelationsVm.ModelOf(Main.S.Game, Gi); } catch (ZmsException) { }
            if (rel == null || !rel.Factions.Contains("Mutant")) return;
            var keep = Results.Where(r => { CfgNode t = Gi.Tree(r.R); string f = t == null ? null : t.Leaf("Faction"); return f != null && rel.IsMutant(f); }).ToList();
            if (keep.Count == 0) return;
            Results.Clear();
            foreach (ResultVm r in keep) Results.Add(r);
            RaiseMany("HasResults", "ResultsKicker", "ShowResultsKicker");
        }

        /// <summary>Looks for every record whose field holds the same value.</summary>
        public void FindByValue(Record r, string pathText, string value)
        {
            string q = QueryParser.ValueQuery(pathText, value ?? "");
            Log.Info("find records with this value: " + q);
            Kind = r == null ? "all" : (Array.IndexOf(GameIndex.Kinds, r.Kind) >= 0 ? r.Kind : "all");
            Query = q;
        }

        public void RemoveChip(QueryChipVm chip)
        {
            if (chip == null || string.IsNullOrEmpty(chip.Source)) return;
            int at = query.IndexOf(chip.Source, StringComparison.Ordinal);
            if (at < 0) return;
            Log.Info("query: chip removed");
            Query = (query.Substring(0, at) + " " + query.Substring(at + chip.Source.Length)).Trim();
        }

        private void Search()
        {
            Results.Clear(); Chips.Clear(); Goals.Clear(); Suggestions.Clear(); counts.Clear();
            sortable = false; inDescriptions = false; noResultsSub = null;
            technical = techOnce; techOnce = false; mutantList = false;
            bool tech = Main.Technical || technical;
            int ticket = ++queryTicket;
            queryPending = false;
            GameIndex gi = Gi;
            string q = query.Trim(), lang = Loc.I.Lang;
            if (gi != null)
            {
                QueryAst ast = q.Length == 0 ? null : QueryParser.Parse(q, lang);
                if (ast != null && descScope) ast.Scope = QueryAst.ScopeDescriptions;
                inDescriptions = ast != null && ast.InDescriptions;
                if (ast != null && ast.IsQuery)
                {
                    foreach (QueryChip c in ast.Chips(lang)) Chips.Add(new QueryChipVm(this, c));
                    sortable = ast.Filters.Any(f => f.Field != null || f.Raw != null);
                    string k = kind, by = sortable ? sort : null;
                    var ctx = new QueryContext { Project = P };
                    if (SyncQuery)
                    {
                        Log.Info("query: '" + q + "'");
                        ShowQuery(ast, QueryEval.Run(gi, ast, k, tech, lang, ctx, MaxResults, by), lang);
                    }
                    else
                    {
                        queryPending = true;
                        QueryLater(ticket, () => QueryEval.Run(gi, ast, k, tech, lang, ctx, MaxResults, by), ast, q, lang);
                    }
                }
                else
                {
                    SearchResult res = gi.Find(q, kind, null, tech, lang, MaxResults);
                    foreach (string k in GameIndex.Kinds) counts[k] = res.GroupCount(k);
                    var seen = new HashSet<int>();
                    foreach (GameIndex.Hit h in res.Hits)
                    {
                        // Copies of one name list under the card they copy; the group opens on it.
                        Record root = gi.SameNameAncestor(h.Record, lang) ?? h.Record;
                        if (!tech && root.Hidden) root = h.Record;
                        if (!seen.Add(root.Id)) continue;
                        Results.Add(new ResultVm { R = root, Root = root, Ed = this, Query = q, CopyCount = CopiesOf(root).Count });
                    }
                    foreach (string s in res.Suggestions)
                    {
                        string text = s;
                        Suggestions.Add(new ExampleVm { Text = text, Command = new Cmd(() => Query = text) });
                    }
                }
                if (q.Length > 0) foreach (GoalHit g in Core.Index.Goals.Match(q, 3)) Goals.Add(new GoalVm(this, g));
                MarkResults();
            }
            RefreshOwnHits();
            RaiseResults();
            if (NoResults) Log.Info(Loc.Get("nav.noresults") + ": '" + q + "'");
        }

        /// <summary>
        /// The value search runs once the typing pauses, off the window's thread; a newer search
        /// in the meantime drops it, so only the last text runs.
        /// </summary>
        private async void QueryLater(int ticket, Func<QueryResult> run, QueryAst ast, string q, string lang)
        {
            await Task.Delay(QueryDelayMs);
            if (ticket != queryTicket) return;
            Log.Info("query: '" + q + "'");
            QueryResult res = null;
            Exception fail = null;
            try { res = await Task.Run(run); }
            catch (Exception ex) { fail = ex; }
            if (ticket != queryTicket) return;
            queryPending = false;
            if (fail != null) Main.ShowError(fail);
            else { ShowQuery(ast, res, lang); MarkResults(); }
            RaiseResults();
            if (NoResults) Log.Info(Loc.Get("nav.noresults") + ": '" + q + "'");
        }

        private void ShowQuery(QueryAst ast, QueryResult res, string lang)
        {
            foreach (KeyValuePair<string, int> c in res.Counts) counts[c.Key] = c.Value;
            foreach (QueryHit h in res.Hits)
                Results.Add(new ResultVm { R = h.Record, Root = h.Record, Ed = this, Query = ast.TextQuery,
                    Matched = h.Matched, Snippet = h.Snippet, SnippetLang = h.SnippetLang });
            double? best = res.Max ?? res.Min;
            QueryFilter bound = ast.Filters.FirstOrDefault(f => f.Field != null);
            if (res.Total == 0 && best.HasValue && bound != null)
                noResultsSub = Loc.F(res.Max.HasValue ? "ui.results.none.max" : "ui.results.none.min",
                    FieldCatalog.Get(bound.Field).Label(lang), Fmt.Number(best.Value));
        }

        private void RaiseResults()
        {
            RaiseMany("HasResults", "HasGoals", "NoResults", "NoResultsText", "NoResultsSub", "HasNoResultsSub", "ShowResultsKicker", "ResultsKicker", "ShowSort", "SortByValue",
                "SortByName", "QueryMode", "HasChips", "HasSuggestions", "KindAll", "KindWeapon", "KindArmor", "KindItem",
                "KindNpc", "KindTrader", "CountWeapon", "Technical", "MutantList", "CodeInSearch");
        }

        public readonly ObservableCollection<OwnHitVm> OwnHits = new ObservableCollection<OwnHitVm>();
        public ObservableCollection<OwnHitVm> OwnHitList { get { return OwnHits; } }
        public bool HasOwnHits { get { return OwnHits.Count > 0; } }

        /// <summary>The mod's own records the search names, as their own group above the game's.</summary>
        public void RefreshOwnHits()
        {
            OwnHits.Clear();
            string q = query.Trim(), lang = Loc.I.Lang;
            if (P != null && Gi != null && q.Length > 0)
                foreach (OwnRecord w in RecordLayer.Search(P, q, Main.Technical))
                {
                    string id = w.Id, refusal = Main.ModelRefusal(w);
                    bool model = w.ModelAssetId != null;
                    OwnHits.Add(new OwnHitVm { Name = w.Display(lang), Line = RecordLayer.Line(Gi, P, w, lang), Tip = Main.Technical ? w.Sid : null,
                        OpenCmd = new Cmd(() => Main.OpenOwnRecord(id, 2), () => Main.Dialog == null && !P.ReadOnly),
                        IsWeapon = WeaponSpec.IsWeapon(w), HasModel = model, ModelLabel = Loc.Get(model ? "wmodel.change" : "wmodel.open"),
                        ModelTip = refusal == null ? null : Loc.Get(refusal),
                        ModelCmd = new Cmd(() => Main.OpenModelFor(id), () => refusal == null && Main.Dialog == null),
                        DropCmd = new Cmd(() => Main.DropModel(id), () => model && refusal == null && Main.Dialog == null) });
                }
            Raise("HasOwnHits");
        }

        private List<Record> CopiesOf(Record root)
        {
            return Gi.SameNameInheritors(root, Loc.I.Lang).Where(c => Main.Technical || !c.Hidden).ToList();
        }

        /// <summary>Opens or folds a group of copies in place, under its row.</summary>
        public void SetGroup(ResultVm row, bool open)
        {
            if (row == null) return;
            ResultVm head = row.IsChild ? Results.FirstOrDefault(x => !x.IsChild && ReferenceEquals(x.Root, row.Root)) : row;
            if (head == null || !head.IsGroup || head.Expanded == open) return;
            int at = Results.IndexOf(head);
            if (open)
            {
                foreach (Record c in CopiesOf(head.Root))
                    Results.Insert(++at, new ResultVm { R = c, Root = head.Root, Ed = this, Query = head.Query, IsChild = true,
                        CopyCount = CopiesOf(c).Count });
            }
            else
                while (at + 1 < Results.Count && Results[at + 1].IsChild) Results.RemoveAt(at + 1);
            head.Expanded = open;
            MarkResults();
        }

        public void ToggleGroup(ResultVm row) { if (row != null) SetGroup(row, !row.Expanded); }

        /// <summary>1 on a card the mod edits, 2 on a card an edit on a linked record reaches.</summary>
        private void MarkResults()
        {
            var edited = new HashSet<string>(StringComparer.Ordinal);
            if (P != null) foreach (EditEntry e in P.Edits) edited.Add(e.Layer + ":" + e.Group + ":" + e.Root);
            foreach (ResultVm r in Results)
                r.Mark = edited.Count == 0 ? 0 : edited.Contains(r.R.Ref) ? 1
                    : CardLinks.All(Gi, r.R).Any(l => !ReferenceEquals(l.Value, r.R) && edited.Contains(l.Value.Ref)) ? 2 : 0;
        }

        private ResultVm selected;
        /// <summary>Picking a row opens its card: a group row opens the card the copies copy.</summary>
        public ResultVm Selected
        {
            get { return selected; }
            set
            {
                if (!Set(ref selected, value, "Selected") || value == null) return;
                Open(value.IsChild ? value.R : value.Root);
            }
        }

        // ---- goals ------------------------------------------------------

        public ObservableCollection<GoalTileVm> GoalTiles { get; } = new ObservableCollection<GoalTileVm>();
        /// <summary>The kind tiles on home: each counts the groups of its kind and opens that list.</summary>
        public ObservableCollection<TileVm> Tiles { get; } = new ObservableCollection<TileVm>();
        public int TileColumns { get { return homeCompact ? 2 : 4; } }

        private bool goalsCompact;
        /// <summary>The goal list without its reason lines, when it would not fit.</summary>
        public bool GoalsCompact
        {
            get { return goalsCompact; }
            set { if (Set(ref goalsCompact, value, "GoalsCompact")) foreach (GoalVm g in Goals) g.Raise("ShowSub"); }
        }

        private List<string> aim;
        /// <summary>The row the last aimed card opened at.</summary>
        public FieldRowVm LastAimed { get; private set; }
        public bool AimPending { get { return aim != null; } }

        /// <summary>The next card opens at the first of these fields; an open card that has one turns to it now.</summary>
        public void AimAt(List<string> fields)
        {
            aim = fields == null || fields.Count == 0 ? null : new List<string>(fields);
            TakeAim(true);
        }

        private void TakeAim(bool keep = false)
        {
            if (aim == null || Card == null) return;
            FieldRowVm row = aim.Select(id => Card.AllRows().FirstOrDefault(x => x.F.Def != null && x.F.Def.Id == id))
                .FirstOrDefault(x => x != null);
            if (row == null) return;
            if (!keep) aim = null;
            LastAimed = row;
            Log.Info("goal: the card of " + Card.Rec.Ref + " opens at the field " + row.F.Def.Id);
            RequestScroll(row);
        }

        /// <summary>Searches a goal's example and opens its first card at the goal's field.</summary>
        public void UseGoalExample(string example, List<string> fields)
        {
            CloseSheet();
            Kind = "all";
            Query = example;
            aim = fields == null || fields.Count == 0 ? null : new List<string>(fields);
            if (Results.Count > 0) Open(Results[0].Root);
        }

        private GoalSheetVm sheet;
        public GoalSheetVm Sheet { get { return sheet; } private set { if (Set(ref sheet, value, "Sheet")) RaiseArea(); } }
        public bool HasSheet { get { return sheet != null; } }

        public void OpenTile(GoalTileVm tile)
        {
            if (tile == null || !CommitPending()) return;
            TileTarget t = tile.Target;
            Log.Info("tile used: " + tile.Id + " -> " + t.Target);
            CloseCard();
            Sheet = new GoalSheetVm(this, tile.Tile.Goal);
            // A goal that can be edited lists the cards it is edited on under its sheet: the items
            // when its fields are on them (as the goal's instead action prefers), else the first.
            if (!tile.Tile.Goal.NotYet)
            {
                List<string> cards = sheet.Inner.Hit.Cards();
                if (cards.Count > 0) Kind = cards.Contains("item") ? "item" : cards[0];
            }
        }

        public void CloseSheet() { Sheet = null; }

        /// <summary>The counts are the groups the kind's list shows for an empty search.</summary>
        private void FillTiles()
        {
            Tiles.Clear();
            if (Gi == null) return;
            SearchResult all = Gi.KindCounts(Main.Technical, Loc.I.Lang);
            foreach (string k in GameIndex.Kinds)
            {
                string kind = k;
                Tiles.Add(new TileVm { Kind = k, Count = all.GroupCount(k), Command = new Cmd(() => ShowKind(kind)) });
            }
        }

        // ---- home -------------------------------------------------------

        public readonly ObservableCollection<RecentVm> Recent = new ObservableCollection<RecentVm>();
        public ObservableCollection<RecentVm> RecentList { get { return Recent; } }

        /// <summary>The mods of the projects folder and the recent list, newest first.</summary>
        public void LoadRecent()
        {
            Recent.Clear();
            foreach (string path in Main.S.RecentProjects())
            {
                try
                {
                    Project p = P != null && string.Equals(P.FilePath, path, StringComparison.OrdinalIgnoreCase) ? P : Project.Load(path);
                    string file = path;
                    Recent.Add(new RecentVm { Path = path, ModName = p.ModName, Title = MainVm.ProjectTitle(p), Edits = p.EditCount,
                        When = File.GetLastWriteTime(path), Current = ReferenceEquals(p, P), OpenCmd = new Cmd(() => OpenProjectFile(file)) });
                }
                catch (Exception ex) { Log.Warn("recent mod not read: " + ex.Message); }
            }
            Raise("HasRecent");
        }
        public bool HasRecent { get { return Recent.Count > 0; } }

        private bool homeCompact, scopeInline, firstLanding;
        /// <summary>Set by the view from the width of the right pane.</summary>
        public bool HomeCompact { get { return homeCompact; } set { if (Set(ref homeCompact, value, "HomeCompact")) Raise("TileColumns"); } }
        /// <summary>Set by the view: the scope chip sits in the search row.</summary>
        public bool ScopeInline { get { return scopeInline; } set { Set(ref scopeInline, value, "ScopeInline"); } }
        /// <summary>The first time the editor opens after the game was indexed.</summary>
        public bool FirstLanding { get { return firstLanding; } set { Set(ref firstLanding, value, "FirstLanding"); } }

        public bool ShowHomePage { get { return card == null && compare == null && sheet == null && table == null; } }
        public bool ShowCardArea { get { return card != null && compare == null && sheet == null && table == null; } }
        private void RaiseArea() { RaiseMany("ShowHomePage", "ShowCardArea", "HasSheet", "HasCompare", "HasTable"); }

        public ICommand NewProjectCmd { get { return new Cmd(() => { if (CommitPending()) Main.NewProject(null); }, () => Main.Dialog == null); } }
        public ICommand OpenProjectCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    string path = Native.PickFile(Main.Owner, Loc.Get("ui.act.open"), "Zone Mod Studio (*.zmsproj)|*.zmsproj", null);
                    if (path != null) OpenProjectFile(path);
                }, () => Main.Dialog == null);
            }
        }
        public ICommand StashCmd { get { return new Cmd(() => Main.OpenStash(null), () => CanSheet); } }
        // The home's tiles: the sheets that start from nothing (as a new stash does) and the pages that only read the game.
        private bool CanSheet { get { return Main.Dialog == null && Gi != null && (P == null || !P.ReadOnly); } }
        public ICommand OwnCmd { get { return new Cmd(() => Main.OpenOwn(null), () => CanSheet); } }
        public ICommand OwnWeaponCmd { get { return new Cmd(() => Main.OpenOwn(null, "weapon"), () => CanSheet); } }
        public ICommand GuideCmd { get { return new Cmd(Main.OpenGuide, () => CanSheet); } }
        public ICommand ZoneCmd { get { return new Cmd(Main.OpenZone, () => CanSheet); } }
        public ICommand SceneCmd { get { return new Cmd(Main.OpenScene, () => CanSheet); } }
        public ICommand WorldRelationsCmd { get { return new Cmd(Main.OpenWorldRelations, () => CanSheet); } }
        public ICommand UpgradeCmd { get { return new Cmd(() => Main.OpenUpgrade(null), () => CanSheet); } }
        public ICommand RelationsCmd { get { return new Cmd(Main.OpenRelations, () => Main.Dialog == null && Gi != null); } }
        public ICommand RewardsCmd { get { return new Cmd(() => Main.OpenRewards(null), () => Main.Dialog == null && Gi != null); } }
        public ICommand TableCmd { get { return Main.OpenTableCmd; } }
        /// <summary>The own tiles carry the Experimental tag when the own sheet does.</summary>
        public bool OwnTagged { get { return OwnUi.Tagged(Main); } }

        /// <summary>Opens a project file in the editor; what is typed is decided first.</summary>
        public void OpenProjectFile(string path)
        {
            if (!CommitPending()) return;
            try { Main.OpenProject(path); }
            catch (Exception ex) { Main.ShowError(ex); }
            LoadRecent();
        }

        /// <summary>The query cheat sheet.</summary>
        public void ShowHint() { if (Main.Dialog == null) Main.Dialog = new CheatSheetVm(Main); }

        // ---- the card ---------------------------------------------------

        private CardVm card;
        public CardVm Card { get { return card; } private set { if (Set(ref card, value, "Card")) RaiseArea(); } }
        /// <summary>Cards opened lately, newest first; the compare picker offers them.</summary>
        public readonly List<Record> RecentCards = new List<Record>();
        private readonly Stack<object> back = new Stack<object>();
        public bool HasBack { get { return back.Count > 0; } }

        private bool allTab;
        /// <summary>The card's main tab: the fields by what they do.</summary>
        public bool IsMainTab { get { return !allTab; } set { if (value && allTab) { allTab = false; RaiseTabs(); } } }
        /// <summary>The card's other tab: every value of its records as a tree.</summary>
        public bool IsAllTab { get { return allTab; } set { if (value && !allTab) { allTab = true; Card?.EnsureRaw(); RaiseTabs(); } } }
        private void RaiseTabs() { RaiseMany("IsMainTab", "IsAllTab"); Card?.Raise("ShowStats"); }

        /// <summary>
        /// Opens a record's card. What is typed on the open card is decided first; the card, table
        /// or comparison it replaces can be gone back to, and the card joins the recent ones unless
        /// remember is false.
        /// </summary>
        public void Open(Record r, bool remember = true)
        {
            if (r == null || Gi == null || !CommitPending()) return;
            if (card != null && ReferenceEquals(card.Rec, r) && compare == null && sheet == null && table == null) { TakeAim(); return; }
            object from = table ?? (object)(card == null ? null : card.Rec);
            if (from != null) back.Push(from);
            ShowCard(r);
            if (remember) { RecentCards.Remove(r); RecentCards.Insert(0, r); if (RecentCards.Count > 20) RecentCards.RemoveAt(20); }
            Raise("HasBack");
        }

        private void ShowCard(Record r)
        {
            Compare = null; Sheet = null; Table = null;
            Card = new CardVm(this, r);
            if (allTab) card.EnsureRaw();
            Log.Info("card opened: " + r.Ref);
            TakeAim();
        }

        public void CloseCard() { Compare = null; Card = null; selected = null; back.Clear(); RaiseMany("HasBack", "Selected"); }

        /// <summary>One step back: the card, table or comparison the last open replaced.</summary>
        public void Back()
        {
            if (back.Count == 0) return;
            object to = back.Pop();
            if (to is TableVm t) { Compare = null; Card = null; Table = t; t.ProjectChanged(); }
            else ShowCard((Record)to);
            Raise("HasBack");
        }

        /// <summary>
        /// Escape on the page: a comparison, then a sheet, the table, the card and last the search.
        /// False when nothing stepped back: all is closed, or a typed value could not be applied.
        /// </summary>
        public bool EscapeStep()
        {
            if (compare != null) CloseCompare();
            else if (sheet != null) CloseSheet();
            else if (table != null) CloseTable();
            else if (card != null) { if (!CommitPending()) return false; CloseCard(); }
            else if (query.Length > 0) Query = "";
            else return false;
            return true;
        }

        public void RequestScroll(object target) { if (target != null) ScrollRequest?.Invoke(target); }

        // ---- compare ----------------------------------------------------

        private CompareVm compare;
        public CompareVm Compare { get { return compare; } private set { if (Set(ref compare, value, "Compare")) RaiseArea(); } }
        public bool HasCompare { get { return compare != null; } }

        public void OpenCompare(Record a, Record b)
        {
            if (a == null || b == null || !CommitPending()) return;
            Log.Info("compare: " + a.Ref + " with " + b.Ref);
            Compare = new CompareVm(this, a, b);
        }

        public void CloseCompare() { Compare = null; }

        // ---- banners and raises ------------------------------------------

        private DiffBannerVm diffBanner;
        /// <summary>The numbers that changed in this game build, once per pair of builds.</summary>
        public DiffBannerVm DiffBanner { get { return diffBanner; } set { if (Set(ref diffBanner, value, "DiffBanner")) Raise("HasDiffBanner"); } }
        public bool HasDiffBanner { get { return diffBanner != null; } }
        private bool diffTools;
        /// <summary>At least two number snapshots: what changed between builds can be shown.</summary>
        public bool HasDiffTools { get { return diffTools; } }
        public void RaiseDiffTools(bool has) { diffTools = has; Raise("HasDiffTools"); }

        /// <summary>The mod line under the project menu.</summary>
        public string ProjectState
        {
            get
            {
                if (P == null) return Loc.Get("ui.project.state.none");
                if (Main.ProjectInstalled) return Main.ProjectOutdatedInGame ? Loc.Get("ui.project.state.outdated")
                    : Loc.F("ui.project.state.installedat", Main.InstalledAtText);
                return Loc.Get(Main.ChangesCount > 0 ? "ui.project.state.notingame" : "ui.project.state.empty");
            }
        }
        public string ProjectTone { get { return P == null ? "idle" : Main.ProjectInstalled && !Main.ProjectOutdatedInGame ? "good" : Main.ChangesCount > 0 ? "caution" : "idle"; } }
        public string ProjectHeader { get { return P == null ? Loc.Get("ui.project.none") : MainVm.ProjectTitle(P); } }
        /// <summary>The project box counts the mod's changes; empty without a mod.</summary>
        public string ChangedText { get { return P == null ? "" : Fmt.Changes(Main.ChangesCount); } }
        public bool HasInstalledOld { get { return Main.ProjectInstalled && Main.ProjectOutdatedInGame; } }
        /// <summary>A mod is open while the checks of this game version are unknown: its changes are experimental.</summary>
        public bool CoreStrip { get { return P != null && Gi != null && Gi.GatesFor(P.Placement).CoreStrip; } }
        public string CoreStripText { get { return Loc.F("gate.strip", (Gi == null ? null : Gi.ProjectVersion) ?? Loc.Get("gate.strip.version.unknown")); } }
        public void RaiseInstallState() { RaiseMany("ProjectState", "ProjectTone", "ProjectHeader", "ChangedText", "HasInstalledOld", "CoreStrip", "CoreStripText"); }

        public void RaiseTheme() { RaiseAll(); card?.RaiseAll(); foreach (ResultVm r in Results) r.RaiseAll(); }
        public void RaiseScale() { RaiseMany("KindColumns", "TileColumns"); card?.RaiseDesc(); card?.Raise("BarStacked"); }

        public void RaiseLabels()
        {
            Gi?.NamesChanged();
            foreach (ResultVm r in Results) r.RaiseAll();
            card?.RaiseLabels();
            compare?.RaiseAll();
        }

        public void TechnicalChanged()
        {
            Search();
            FillTiles();
            card?.Relocalize();
            compare?.Relocalize();
            Raise("ShowTech");
        }

        /// <summary>The gates decide which fields are locked, so the card is built again.</summary>
        public void GatesChanged()
        {
            if (card != null && compare == null) Card = new CardVm(this, card.Rec);
            foreach (GoalTileVm t in GoalTiles) t.RaiseAll();
            RaiseMany("CoreStrip", "CoreStripText", "OwnTagged");
        }

        public void Relocalize()
        {
            Search();
            card?.Relocalize();
            compare?.Relocalize();
            sheet?.Relocalize();
            table?.Relocalize();
            FillTiles();
            foreach (GoalTileVm t in GoalTiles) t.RaiseAll();
            foreach (RecentVm r in Recent) r.RaiseAll();
            RaiseAll();
        }

        // ---- helpers callers share ---------------------------------------

        /// <summary>The key an edit of this field is stored under.</summary>
        public static string Key(Record r, IList<string> path) { return RecordCompare.KeyOf(r, path); }

        /// <summary>A layer as the lists tag it; null for the base game.</summary>
        public static string LayerLabel(string layer) { return layer == null ? null : Labels.LayerTag(layer); }

        /// <summary>The table rows a card belongs to: its kind and, for weapons, armor and items, its class.</summary>
        public static RowSet RowSetOf(GameIndex gi, Record r)
        {
            string k = RowSets.CardKind(r);
            if (gi == null || k == null || Array.IndexOf(RowSets.Kinds, k) < 0) return null;
            return new RowSet { Kind = k, Class = k == "weapon" || k == "armor" || k == "item" ? ClassStats.For(gi).ClassOf(r) : null };
        }

        /// <summary>Why a typed value cannot be written, from the reader's code or message.</summary>
        public static string ValueErrorText(string code)
        {
            if (string.IsNullOrEmpty(code)) return Loc.Get("err.E06.title");
            if (code == NumberInput.WholeNumber) return Loc.Get("timp.err.whole");
            if (code == NumberInput.Ambiguous) return Loc.Get("timp.err.ambiguous");
            if (code.StartsWith("rel:", StringComparison.Ordinal))
            {
                // rel:KIND, rel:suggest:TEXT, or rel:min|max:LIMIT:VALUE
                string[] p = code.Split(new[] { ':' }, 4);
                if (p[1] == "suggest") return Loc.F("rel.suggest", p.Length > 2 ? p[2] : "");
                if ((p[1] == "min" || p[1] == "max") && p.Length == 4) return Loc.F("rel." + p[1], p[3], p[2]);
                return Loc.Get("rel." + p[1]);
            }
            if (code.Length == 3 && code[0] == 'E') return Loc.Get("err." + code + ".title") + ". " + Loc.Get("err." + code + ".why");
            return code;
        }
    }
}
