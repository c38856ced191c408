/*
 * View models for the quest rewards page and for rows that report received changes. RewardsPageVm
 * reads a RewardBook on a worker task and wraps each quest in a RewardQuestVm. If the leftover
 * Others bucket has variants, it is wrapped too. The page sorts these rows once, filters them into
 * List by the search text and two toggles, and rebuilds Variants each time Selected changes. Quest
 * rows call back into the page for edit state and Technical mode, and Changed refreshes rows after
 * edits or questions. ImportRowVm turns one ReceivedChange into a display row through an EditEntry
 * and an EditLineVm.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm {

// One quest's reward offers. Each of the Variants is one thing the quest object could give.
public sealed class RewardQuestVm : Bindable {
    readonly RewardsPageVm page;
    public readonly RewardQuest Q;
    public RewardQuestVm(RewardsPageVm page, RewardQuest q) { this.page = page; Q = q; }

    /// <summary>
    /// The Others bucket gets a fixed label, and an untitled quest is named by its prefix. When two
    /// quests share a title, technical mode adds the prefix and the plain view adds the part
    /// number, so "Title" with Part 2 becomes the rew.part text.
    /// </summary>
    public static string TitleOf(RewardQuest q, bool technical) {
        if (q.Other) return Loc.Get("rew.other");
        string t = q.Title(Loc.I.Lang);
        if (t == null) return Loc.F("rew.unnamed", q.Prefix);
        // Two different objects can share one journal title. The reward side keeps the objects
        // apart, so the name stays unique and the difference is said.
        if (!q.Collision) return t;
        return technical ? t + " · " + q.Prefix : Loc.F("rew.part", t, q.Part);
    }
    public string Title { get { return TitleOf(Q, page.Main.Technical); } }
    public string Sub {
        get {
            if (Q.Other) return null;
            if (!Q.Named) return Loc.Get("rew.unnamed.sub");
            // Of named quests, only chapters get a subtitle; every other named quest returns null,
            // which hides the line.
            return Q.TitleKind == "chapter" ? Loc.Get("rew.chapter") : null;
        }
    }
    public bool HasSub { get { return Sub != null; } }
    public string Count { get { return Fmt.Count(Q.Variants.Count); } }
    // Whether any of its variants is edited.
    public bool Mine { get { return Q.Variants.Any(v => page.HasEdits(v.Record)); } }
    /// <summary>
    /// Accessible name: title, subtitle if any, option count and the edited marker, joined by
    /// commas.
    /// </summary>
    public string Automation { get { return Title + (HasSub ? ", " + Sub : "")
        + ", " + Fmt.CountOf(Q.Variants.Count, "ui.forms.option") + (Mine ? ", " + Loc.Get("rew.mine") : ""); } }
    /// <summary>
    /// The leading digit groups the rows: named quests first ("0"), then unnamed ones ("1"), then
    /// the Others bucket ("2"). Within a group, named rows sort by title and the rest by prefix.
    /// For example, a named "Alpha" gives "0Alpha" and an unnamed "q12" gives "1q12".
    /// </summary>
    public string SortKey { get { return (Q.Other ? "2" : Q.Named ? "0" : "1") + (Q.Named ? Q.Title(Loc.I.Lang) : Q.Prefix); } }

    /// <summary>
    /// The toggles exclude rows before the text is checked, and an empty query keeps every row that
    /// passes them. The normalized query is then matched against the shown title, the prefix and
    /// the title in the other language (uk against en), so either language finds the quest.
    /// </summary>
    public bool Matches(string q, bool named, bool money) {
        if (named && !Q.Named) return false;
        if (money && !Q.HasMoney) return false;
        if (string.IsNullOrEmpty(q)) return true;
        string nq = GameIndex.Normalize(q);
        return GameIndex.Normalize(Title).Contains(nq) || GameIndex.Normalize(Q.Prefix).Contains(nq)
            || GameIndex.Normalize(Q.Title(Loc.I.Lang == "uk" ? "en" : "uk") ?? "").Contains(nq);
    }

    /// <summary>
    /// Only the edit marker and the text built from it change when edits change, so only those two
    /// are raised.
    /// </summary>
    public void Refresh() { RaiseMany("Mine", "Automation"); }
}

// The Quest rewards page. Per quest, one view of the reward trees that give a journal entry:
// what the quest gives when it is played through, and the other things the same object could
// give if one of its choices were changed.
public sealed class RewardsPageVm : Bindable, IRelocalize, IFocusFirst, IAfterQuestion {
    public readonly MainVm Main;
    RewardBook book;
    List<RewardQuestVm> quests = new List<RewardQuestVm>();
    public readonly ObservableCollection<RewardQuestVm> List = new ObservableCollection<RewardQuestVm>();
    public readonly ObservableCollection<RewardVariantVm> Variants = new ObservableCollection<RewardVariantVm>();
    RewardQuestVm selected;
    string query = "";
    bool onlyNamed, onlyMoney;
    bool loading = true;
    /// <summary>
    /// The prefix asked for when the page opened; it is used once, after loading, to choose the
    /// first selection.
    /// </summary>
    readonly string want;

    /// <summary>
    /// Load is async void, so the constructor returns before the data is there and Loading stays
    /// true until it ends.
    /// </summary>
    public RewardsPageVm(MainVm main, string prefix) { Main = main; want = prefix; Load(); }

    public string FocusId { get { return "RewSearch"; } }
    public void AfterQuestion() { Changed(); }

    async void Load() {
        GameIndex gi = Main.S.Index;
        try {
            // The index is read before the task starts, so the worker uses the same index the page
            // saw.
            book = await Task.Run(() => Rewards.All(gi));
        } catch (Exception ex) {
            Log.Warn("quest rewards not read: " + ex.Message);
            // A failed read is logged and leaves an empty book, so the page shows "none" instead
            // of failing.
            book = new RewardBook();
        }
        quests = book.Quests.Select(q => new RewardQuestVm(this, q)).ToList();
        if (book.Others.Variants.Count > 0) quests.Add(new RewardQuestVm(this, book.Others));
        Sort();
        // This is cleared before Filter so that None and NoGame can report on the loaded data.
        loading = false;
        Log.Info("quest rewards page: " + book.Quests.Count + " quest(s), " + book.Roots + " reward root(s), "
            + book.Quests.Count(q => q.Named) + " with a journal title");
        Filter();
        // Matching is case-insensitive on the prefix. No filter is set yet, so any quest found
        // here is also in List.
        RewardQuestVm pref = want == null ? null
            : quests.FirstOrDefault(q => string.Equals(q.Q.Prefix, want, StringComparison.OrdinalIgnoreCase));
        Selected = pref ?? List.FirstOrDefault();
        RaiseAll();
    }

    /// <summary>
    /// The compare is culture-aware, and titles depend on the language, so Relocalize sorts again.
    /// </summary>
    void Sort() { quests.Sort((a, b) => string.Compare(a.SortKey, b.SortKey, StringComparison.CurrentCultureIgnoreCase)); }

    /// <summary>
    /// Rebuilds List from the sorted quests, keeping their order; Selected is left as it is, even
    /// when its row is filtered out.
    /// </summary>
    void Filter() {
        List.Clear();
        foreach (RewardQuestVm q in quests)
            if (q.Matches(query, onlyNamed, onlyMoney)) List.Add(q);
        RaiseMany("None", "QuestsLine");
    }

    public ObservableCollection<RewardQuestVm> QuestList { get { return List; } }
    public ObservableCollection<RewardVariantVm> VariantList { get { return Variants; } }

    public bool Loading { get { return loading; } }
    public bool None { get { return !loading && List.Count == 0; } }
    /// <summary>
    /// NoGame means no reward roots were found at all. None only means no row passes the current
    /// filter.
    /// </summary>
    public bool NoGame { get { return !loading && book != null && book.Roots == 0; } }

    public string QuestsLine {
        get { return book != null ? Loc.F("rew.quests", Fmt.Count(book.Quests.Count),
            Fmt.Count(book.Quests.Count(q => q.Named))) : null; }
    }

    public RewardQuestVm Selected {
        get { return selected; }
        set {
            // Set returns false for the same value, so picking the current quest again does not
            // rebuild Variants.
            if (!Set(ref selected, value)) return;
            Variants.Clear();
            if (value != null) {
                foreach (RewardVariant v in value.Q.Variants) Variants.Add(new RewardVariantVm(this, v, value.Q.Other));
                // Only real quests are remembered as the last one shown; the Others bucket is not.
                if (!value.Q.Other) Main.S.Settings.Data["rewards.lastQuest"] = value.Q.Prefix;
                Log.Info("quest rewards: " + (value.Q.Other ? "other rewards" : value.Q.Prefix) + " shown");
            }
            RaiseMany("HasSelected", "DetailTitle", "DetailCode", "HasDetailCode", "DetailLine", "IsMain", "KindLine");
        }
    }

    public bool HasSelected { get { return selected != null; } }
    public string DetailTitle { get { return selected != null ? selected.Title : null; } }
    /// <summary>
    /// An unnamed quest already shows its prefix as its title, so the code line is only for named
    /// quests in technical mode.
    /// </summary>
    public string DetailCode { get { return selected != null && !selected.Q.Other && selected.Q.Named
        && Main.Technical ? selected.Q.Prefix : null; } }

    // Difficulty names, read from the table this game's texts ship; the program's own strings
    // are the fallback. Four values, in difficulty order.
    static readonly string[] diffKey = { "Novice", "Stalker", "Veteran", "Master" };
    /// <summary>
    /// i indexes diffKey, so 0 to 3 are the valid values. The game table is tried first, then the
    /// pipe-separated fallback string, then the raw key if that list is short.
    /// </summary>
    public string DifficultyName(int i) {
        try {
            ZoneModStudio.Core.Loc.LocTable loc = Main.S.Index == null ? null : Main.S.Index.Loc(Loc.I.Lang);
            string v;
            if (loc != null && loc.Map.TryGetValue("sid_misc_newGame_difficulty" + diffKey[i] + "_STI", out v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim();
        } catch (Exception) { }
        string[] fb = Loc.Get("rew.diff.names").Split('|');
        return i < fb.Length ? fb[i] : diffKey[i];
    }
    public string DifficultyText { get { return Loc.F("rew.difficulty", DifficultyName(0), DifficultyName(1),
        DifficultyName(2), DifficultyName(3)); } }
    bool aboutOpen;
    public bool AboutOpen { get { return aboutOpen; } set { Set(ref aboutOpen, value); } }
    public bool HasDetailCode { get { return DetailCode != null; } }
    public bool IsMain { get { return selected != null && !selected.Q.Other && selected.Q.Main; } }
    public string KindLine { get { return selected != null && !selected.Q.Other
        ? Loc.Get(selected.Q.Main ? "rew.main" : "rew.side") : null; } }

    /// <summary>
    /// Money bounds from every variant are collected. A minimum is always kept, but a maximum of
    /// zero is read as "no maximum" and skipped. Variants 500–0 and 1000–2000 give {500, 1000,
    /// 2000}, so lo is 500 and hi is 2000 and a range is shown; equal bounds show one number.
    /// </summary>
    public string DetailLine {
        get {
            if (selected == null) return null;
            var bits = new List<string> { Fmt.CountOf(selected.Q.Variants.Count, "ui.forms.option") };
            var money = new List<double>();
            foreach (RewardVariant v in selected.Q.Variants) {
                double? mn = Num.Value(v.MoneyMin), mx = Num.Value(v.MoneyMax);
                if (mn != null) money.Add(mn.Value);
                if (mx != null && mx.Value != 0) money.Add(mx.Value);
            }
            if (money.Count > 0) {
                double lo = money.Min(), hi = money.Max();
                bits.Add(Loc.F("rew.head.money", lo == hi ? Fmt.Grouped(lo) : Fmt.Grouped(lo) + "–" + Fmt.Grouped(hi)));
            }
            if (selected.Q.Variants.Any(v => v.Items.Count > 0)) bits.Add(Loc.Get("rew.head.items"));
            if (KindLine != null) bits.Add(KindLine);
            return string.Join(" · ", bits);
        }
    }

    /// <summary>
    /// A null query is stored as "", and the list is filtered again only when a value really
    /// changed.
    /// </summary>
    public string Query { get { return query; } set { if (Set(ref query, value ?? "")) Filter(); } }
    public bool OnlyNamed { get { return onlyNamed; } set { if (Set(ref onlyNamed, value)) Filter(); } }
    public bool OnlyMoney { get { return onlyMoney; } set { if (Set(ref onlyMoney, value)) Filter(); } }

    // The cell's own edit, when there is one. Lookup by the same key showing the cell strings
    // up, rather than a search through the project's edits.
    public EditEntry Edit(Record r, List<string> path) {
        EditorVm ed = Main.Editor;
        EditEntry e;
        // With no editor open, no cell has an edit.
        return ed != null && ed.EditsByKey.TryGetValue(EditorVm.Key(r, path), out e) ? e : null;
    }
    // Whether this record has any edit at all - the variant's reward, or a header cell.
    public bool HasEdits(Record r) {
        Project p = Main.S.Project;
        // Any edit on the same group, root key and layer counts, whatever its path.
        return p != null && p.Edits.Any(e => e.Group == r.Group && e.Root == r.Key && e.Layer == r.Layer);
    }

    // The item text: its display name plus the count. A technical reader also gets the id.
    public string ItemText(RewardVariant v, RewardItem it) {
        GameIndex gi = Main.S.Index;
        Record tgt = it.Sid == null ? null : gi.FindLinkTarget(v.Record.Layer, "ItemPrototypes", it.Sid);
        string label = tgt != null ? Labels.Display(tgt) : (it.Sid ?? "?");
        // In technical mode the id follows the name, unless the name is the id itself.
        string hover = Main.Technical && tgt != null && label != it.Sid ? label + " (" + it.Sid + ")" : null;
        string show = hover ?? label;
        // Counts, traced: both null gives "×1"; Min "2" with no Max gives "×2". Min "1" with Max
        // "3" gives "×1–3", and Min "1" with Max "0" gives "×1", since a zero maximum is ignored.
        string max = it.Max ?? it.Min;
        string count = it.Min == null && max == null ? "×1"
            : it.Min != null && !Num.Same(it.Min, max) && (Num.Value(max) ?? 0) != 0
                ? "×" + Fmt.Grouped(Num.Value(it.Min) ?? 0) + "–" + Fmt.Grouped(Num.Value(max) ?? 0)
                : "×" + Fmt.Grouped(Num.Value(it.Min ?? max) ?? 1);
        double? ch = Num.Value(it.Chance);
        // Only a chance below 1 is shown, as a rounded percent: 0.25 becomes 25, with a space
        // before the sign in Ukrainian.
        string chance = ch != null && ch.Value < 1 ? " (" + Loc.F("rew.chance", Fmt.Grouped(Math.Round(ch.Value * 100)) + (Loc.I.Lang == "uk" ? " %" : "%")) + ")" : "";
        return show + " " + count + chance;
    }

    // Redraws what every variant and quest shows, without a new selection.
    public void Changed() { foreach (RewardVariantVm v in Variants) v.Refresh(); foreach (RewardQuestVm q in List) q.Refresh(); }
    public string Automation => Loc.Get("rew.title");
    /// <summary>
    /// Each read makes a new command; running it closes the page by clearing the main dialog.
    /// </summary>
    public ICommand CloseCmd { get { return new Cmd(() => Main.Dialog = null); } }

    public void Relocalize() {
        Sort(); Filter();
        // The field is cleared first so the setter does not see an equal value and skip it, which
        // forces Variants to be rebuilt in the new language. If the old row is filtered out, the
        // first row is chosen.
        RewardQuestVm s = selected; selected = null;
        Selected = s != null && List.Contains(s) ? s : List.FirstOrDefault();
        RaiseAll();
    }
}

// One received change with one thing said about it, so each row carries the state and the
// line that says what happened.
public sealed class ImportRowVm : Bindable {
    public string Name { get; set; }
    public string Field { get; set; }
    public string Value { get; set; }
    public string Note { get; set; }
    // "good" / "off" - colours the row, not the text.
    public string Tone { get; set; }
    public string Tech { get; set; }
    public int Count { get; set; }
    public bool HasNote { get { return !string.IsNullOrEmpty(Note); } }
    public bool HasValue { get { return !string.IsNullOrEmpty(Value); } }
    public bool HasTech { get { return !string.IsNullOrEmpty(Tech); } }
    /// <summary>
    /// A count of one is not shown; only repeats get the bracketed number.
    /// </summary>
    public bool HasCount { get { return Count > 1; } }
    public string CountText { get { return "(" + Fmt.Count(Count) + ")"; } }
    public bool IsGood { get { return Tone == "good"; } }
    public bool IsOff { get { return Tone == "off"; } }
    public string Automation { get { return Name + (Field != null ? ", " + Field : "")
        + (HasValue ? ": " + Value : "") + (HasNote ? ", " + Note : ""); } }

    // What the received file asked for: an edit, before the project's own work is looked at.
    public static string ValueOf(ReceivedChange c) {
        var j = new JObject();
        j["pack"] = c.Pack; j["bin"] = c.Bin; j["root"] = c.Root;
        // The final path is used when there is one, otherwise the path as received.
        j["path"] = new List<object>((c.FinalPath ?? c.Path).ToArray());
        j["kind"] = c.Kind; j["value"] = c.Value; j["fieldId"] = c.FieldId;
        return new EditLineVm { E = new EditEntry(j) }.NewText;
    }

    public static ImportRowVm Of(MainVm m, ReceivedChange c, string tone, string note) {
        // The vanilla value is included so the line can show the change from the game's value.
        var he = new EditEntry(new JObject { ["pack"] = c.Pack, ["bin"] = c.Bin, ["root"] = c.Root,
            ["path"] = new List<object>((c.FinalPath ?? c.Path).ToArray()), ["kind"] = c.Kind,
            ["value"] = c.Value, ["vanilla"] = c.Vanilla, ["fieldId"] = c.FieldId });
        GameIndex gi = m.S.Index;
        // The owner record is preferred for the name, then the changed record, then the raw root.
        Record own = gi == null ? null : (c.Record != null ? ProjectPanelVm.OwnerOf(gi, c.Record) : null);
        var line = new EditLineVm { E = he, Technical = m.Technical };
        string name = own != null ? Labels.Display(own) : (c.Record != null ? Labels.Display(c.Record) : c.Root);
        // A change with a known game value shows old to new. One without it shows an arrow to the
        // new text, and one marked as-in-game shows just the value.
        string val = c.Vanilla != null && c.State != "as-in-game" ? line.Change : "→ " + line.NewText;
        if (c.State == "as-in-game") val = line.NewText;
        return new ImportRowVm { Name = name, Field = line.FieldLabel, Value = val, Tone = tone, Note = note,
            Tech = m.Technical ? (c.File != null ? c.File + (c.Line > 0 ? ":" + c.Line : "") + " · " : "") + c.Root + "/" + c.PathText : null };
    }
}
}
