/*
 * View models for two world-editing sheets: a guide-NPC sheet (place, name, which guides, price)
 * and a zone sheet (type, weather slots, table, size, fog, psy, name), both built on WorldSheetVm
 * and editing the shared record Rec directly. Each setter writes a field of Rec, raises change
 * notifications for every property derived from that field, then calls Refresh, which refills the
 * check notes before the base refresh. The small item view models (name hits, zone types, weather
 * slots) keep an Owner back-reference and send their edits through owner methods, so the record
 * stays the one source that all of them read back. AfterData rebuilds the row, hit and table lists
 * from the world data Wd.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm {

// A name the search offers for a guide-NPC: the key and both readings.
public sealed class GuideNameHitVm : Bindable {
    public string Key;
    public string Uk { get; set; }
    public string En { get; set; }
    public GuideSheetVm Owner;
    /// <summary>
    /// A new Cmd is built on every read; running it hands this hit back to the owning sheet's
    /// PickName.
    /// </summary>
    public ICommand PickCmd => new Cmd(() => Owner.PickName(this));
    public string Automation { get { return Uk + " · " + En; } }
}

// The guide-NPC sheet: a place, a name and a price.
public sealed class GuideSheetVm : WorldSheetVm {
    string priceText;
    string nameQuery = "";
    public readonly ObservableCollection<GuideRowVm> Rows = new ObservableCollection<GuideRowVm>();
    public readonly ObservableCollection<GuideNameHitVm> Hits = new ObservableCollection<GuideNameHitVm>();
    public GuideSheetVm(MainVm m, ZoneModStudio.Core.Text.JObject existing)
        : base(m, existing, ZoneModStudio.Core.World.GuideOps.New) {
        // The text box starts from the stored price in invariant culture. After that the text is
        // kept apart from the record, so text that is not a number stays visible while the record
        // holds -1.
        priceText = GuideOps.Price(Rec).ToString(CultureInfo.InvariantCulture);
        Place = new WorldPlaceVm(this, "a1", true);
        Start();
    }
    public override string Kind { get { return "guidepoint"; } }
    public override int Steps { get { return 3; } }
    protected override void AfterData() {
        Rows.Clear();
        // Only guides with a menu get a row. With no world data the sequence is empty, so Rows
        // ends up empty and Search still runs.
        var gs = Wd == null ? new List<GuideInfo>() : Wd.Guides.Where(x => x.HasMenu);
        foreach (var g in gs) Rows.Add(new GuideRowVm { G = g, Owner = this });
        // Search runs again here because its seed keys come from Wd.LocationNames and Data.Places.
        Search();
        base.AfterData();
    }
    // The guide's label: the translated name of his location, or his location or sid
    // when no name is known.
    public string GuideLabel(GuideInfo g) {
        // key is the location's name id only when the guide has a current location and the world
        // data maps it. Otherwise it stays null and the label falls back to the raw location, or
        // to the sid when Current is null.
        string key = g.Current != null && Wd != null && Wd.LocationNames.ContainsKey(g.Current)
            ? Wd.LocationNames[g.Current] : null;
        string name = key == null || Gi == null ? null : Gi.Loc(Loc.I.Lang).Get("sid_locations_" + key + "_name");
        // F(), not bare Format: the TEXT is translated, and {0} is a free slot the
        // translated text does not control.
        return Loc.F("guide.guider", string.IsNullOrEmpty(name) ? (object)(g.Current ?? g.Sid) : name);
    }
    // The chosen NPC's name: his own display name, or a game name on his game.
    public bool GameName {
        get { return GuideOps.GameName(Rec); }
        set {
            // Setting the same value returns early. Switching to game writes the bare prefix
            // "game:" with no key, so an earlier picked key is not kept; switching back writes
            // "own".
            if (value == GameName) return;
            Rec["nameSource"] = value ? "game:" : "own";
            Raise("GameName"); RaiseMany("OwnName", "PickedName", "NameProblem");
            Refresh();
        }
    }
    public bool OwnName { get { return !GameName; } set { GameName = !value; } }
    public string NameUk { get { return WorldTitle.Raw(Rec, "title", "uk"); }
        // Each name setter rewrites both languages, reading the other one back from the record, so
        // editing one reading leaves the other unchanged; null is stored as "".
        set { ZoneModStudio.Core.World.WorldTitle.Set(Rec, "title", value ?? "", ZoneModStudio.Core.World.WorldTitle.Raw(Rec, "title", "en")); RaiseMany("NameProblem"); Refresh(); } }
    public string NameEn { get { return WorldTitle.Raw(Rec, "title", "en"); }
        set { ZoneModStudio.Core.World.WorldTitle.Set(Rec, "title", ZoneModStudio.Core.World.WorldTitle.Raw(Rec, "title", "uk"), value ?? ""); RaiseMany("NameProblem"); Refresh(); } }
    /// <summary>
    /// While a game name is used, the own title is not checked, so no problem is reported.
    /// </summary>
    public string NameProblem { get { return GameName ? null : TitleProblem(Rec, "title", false); } }
    public string PickedName {
        get {
            string k = GuideOps.GameKey(Rec);
            // In technical mode the raw key is appended after the display name.
            return string.IsNullOrEmpty(k) ? Loc.Get("guide.name.none")
                : GuideOps.DisplayName(Gi, P, Rec, Loc.I.Lang) + (Technical ? " · " + k : "");
        }
    }
    // The search box. The game's location names, both languages, filtered.
    public string NameQuery {
        get { return nameQuery; }
        // Set returns true only on a real change, so the search reruns only when the query text
        // differs.
        set { if (Set(ref nameQuery, value ?? "")) Search(); }
    }
    public ObservableCollection<GuideNameHitVm> HitList { get { return Hits; } }
    void Search() {
        Hits.Clear();
        if (Gi == null) return;
        // The trimmed query is passed through the same Normalize as the candidate text below, so
        // both sides are compared in one form.
        string q = GameIndex.Normalize(nameQuery.Trim());
        // The seed list is every location name the world data knows.
        var keys = new List<string>();
        if (Wd != null) foreach (string loc in Wd.LocationNames.Values) {
            string k = "sid_locations_" + loc + "_name";
            // The Contains check keeps each key once, in the order it was first seen.
            if (!keys.Contains(k)) keys.Add(k);
        }
        // The known places' location-name keys are added too; a key with no text
        // in either language is never offered.
        if (Data != null && Data.Places != null) foreach (var kp in Data.Places.Places)
            if (kp.TitleKey != null && kp.TitleKey.StartsWith("sid_locations_", StringComparison.Ordinal)
                && kp.TitleKey.EndsWith("_name", StringComparison.Ordinal) && !keys.Contains(kp.TitleKey)) keys.Add(kp.TitleKey);
        var hits = new List<GuideNameHitVm>();
        foreach (string k in keys) {
            // Both languages are always looked up, whatever the UI language is.
            string uk = Gi.Loc("uk").Get(k), en = Gi.Loc("en").Get(k);
            if (string.IsNullOrEmpty(uk) && string.IsNullOrEmpty(en)) continue;
            // A key passes when the query is empty, or when the normalized "uk en" text contains
            // it. In technical mode a key also passes when it contains the trimmed raw query,
            // ignoring case; for example, "sid_locations" then matches every key.
            if (q.Length > 0 && GameIndex.Normalize((uk ?? "") + " " + (en ?? "")).IndexOf(q, StringComparison.Ordinal) < 0
                && !(Technical && k.IndexOf(nameQuery.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            // A missing reading is filled from the other language, so both columns always show
            // text.
            hits.Add(new GuideNameHitVm { Key = k, Uk = uk ?? en, En = en ?? uk, Owner = this });
        }
        // Sorted by what the USER reads in their own language - not by the key.
        foreach (var h in hits.OrderBy(x => Loc.I.Lang == "uk" ? x.Uk : x.En, StringComparer.CurrentCultureIgnoreCase).Take(30)) Hits.Add(h);
    }
    /// <summary>
    /// Picking stores the key in nameSource and copies both readings into the title, so the
    /// own-name fields show the picked text afterwards.
    /// </summary>
    public void PickName(GuideNameHitVm h) {
        Rec["nameSource"] = "game:" + h.Key;
        WorldTitle.Set(Rec, "title", h.Uk, h.En);
        Log.Info("guide sheet: game name " + h.Key);
        RaiseMany("PickedName", "GameName", "OwnName", "NameUk", "NameEn"); Refresh();
    }
    // "which guide-NPCs": all the game's, or a picked few.
    public bool AllGuides {
        get { return GuideOps.All(Rec); }
        set {
            // Turning "all" off expands it to an explicit list of every row's sid, so all guides
            // stay picked until they are unticked one by one. If the record already holds a list,
            // setting false leaves it as it is.
            if (value) Rec["guides"] = "all";
            else if (GuideOps.All(Rec)) Rec["guides"] = new List<object>(Rows.Select(r => (object)r.G.Sid));
            RaiseMany("AllGuides", "PickGuides", "AllLabel");
            foreach (var r in Rows) r.Update();
            Refresh();
        }
    }
    public bool PickGuides { get { return !AllGuides; } set { AllGuides = !value; } }
    public string AllLabel { get { return Loc.F("guide.who.all", Fmt.Count(Rows.Count)); } }
    public bool SquadNote { get { return Gi != null && GuideOps.SquadGuides(Gi.ProjectVersion); } }
    public ObservableCollection<GuideRowVm> RowList { get { return Rows; } }
    public bool IsPicked(GuideInfo g) { return GuideOps.All(Rec) || GuideOps.Picked(Rec).Contains(g.Sid); }
    public void SetPicked(GuideInfo g, bool on) {
        // When the record says "all", the list starts from every row's sid, so unticking one guide
        // keeps the others. Remove followed by Add keeps a sid once and moves a re-ticked sid to
        // the end.
        var list = GuideOps.All(Rec) ? Rows.Select(r => r.G.Sid).ToList() : GuideOps.Picked(Rec);
        list.Remove(g.Sid); if (on) list.Add(g.Sid);
        Rec["guides"] = new List<object>(list.Cast<object>());
        RaiseMany("AllGuides", "PickGuides");
        foreach (var r in Rows) r.Update();
        Refresh();
    }
    // The PRICE: one number from 0 to 100000, the four ranks computed and shown
    // but never typed. Text that is not a number is REJECTED, not "free".
    const long PriceMax = 100000;
    public string PriceText {
        get { return priceText; }
        set {
            if (!Set(ref priceText, value ?? "")) return;
            bool ok; int n = OwnUi.ParseInt(priceText, out ok);
            // Example: "250" stores 250, while "abc" stores -1, which PriceProblem reports because
            // any negative value is out of range.
            Rec["price"] = ok ? (long)n : -1;     // -1 = not a number
            RaiseMany("PriceProblem", "RanksLine"); Refresh();
        }
    }
    public string PriceProblem {
        // Valid prices run from 0 to 100000 inclusive.
        get { long p = GuideOps.Price(Rec); return p < 0 || p > PriceMax ? Loc.Get("guide.price.bad") : null; }
    }
    // The four ranks - the one place a person meets the number.
    public string RanksLine {
        get {
            // A negative price, meaning unparsable text, counts as 0 here, so the ranks line still
            // shows numbers. Pay is called once for each rank index 0 to 3.
            long p = Math.Max(0, GuideOps.Price(Rec));
            return Loc.F("guide.price.ranks", Fmt.Count(GuideOps.Pay(p, 0, 2)), Fmt.Count(GuideOps.Pay(p, 1, 2)),
                Fmt.Count(GuideOps.Pay(p, 2, 2)), Fmt.Count(GuideOps.Pay(p, 3, 2)));
        }
    }
    /// <summary>
    /// Each step goes through the PriceText setter, so the record, the problem text and the ranks
    /// all update. Minus takes 50 off and floors at 0, so 30 becomes 0. Plus treats -1 as 0, adds
    /// 50 and caps at 100000, so 99980 becomes 100000.
    /// </summary>
    public ICommand PriceMinusCmd { get { return new Cmd(() => PriceText = Math.Max(0, GuideOps.Price(Rec) - 50).ToString(CultureInfo.InvariantCulture)); } }
    public ICommand PricePlusCmd { get { return new Cmd(() => PriceText = Math.Min(PriceMax, Math.Max(0, GuideOps.Price(Rec)) + 50).ToString(CultureInfo.InvariantCulture)); } }
    protected override bool CanNextAt(int s) {
        switch (s) {
            case 1: return Place.Complete;
            // In game mode the step needs a non-empty key. In own mode it needs no title problem
            // and at least one language that is not blank.
            case 2: return GameName ? (GuideOps.GameKey(Rec) != null && GuideOps.GameKey(Rec).Length > 0)
                                    : NameProblem == null && (NameUk.Trim().Length > 0 || NameEn.Trim().Length > 0);
            default: return true;
        }
    }
    /// <summary>
    /// Before step 2 is reached, reasons starting with "guide.name" also count as ignored, on top
    /// of whatever the base ignores.
    /// </summary>
    protected override bool IgnoredWhile(string why) { return base.IgnoredWhile(why) || (step < 2 && why.StartsWith("guide.name", StringComparison.Ordinal)); }
    public override void Refresh() {
        // The notes are recomputed from Spawns and the record on every refresh, before the base
        // refresh runs.
        FillNotes(GuideCheckNotes.Notes(Spawns, Rec));
        RaiseMany("NoGround");
        base.Refresh();
    }
    public bool NoGround { get { return Place != null && Place.NoGround; } }
    /// <summary>
    /// The search reruns because its sort follows the UI language; the rows are updated for their
    /// localized labels.
    /// </summary>
    public override void Relocalize() { Search(); foreach (var r in Rows) r.Update(); base.Relocalize(); }
}

// A zone type the zone sheet offers.
public sealed class ZoneTypeVm : Bindable {
    public string Id; public ZoneSheetVm Owner;
    /// <summary>
    /// vanilla-weather uses its own text key; every other id maps to "zone." plus the id.
    /// </summary>
    public string Label { get { return Loc.Get(Id == "vanilla-weather" ? "zone.weather.like" : "zone." + Id); } }
    /// <summary>
    /// Setting false does nothing, so the type changes only when another type is selected. A
    /// disabled type cannot be chosen.
    /// </summary>
    public bool Selected { get { return ZoneOps.Type(Owner.Rec) == Id; } set { if (value && Enabled) Owner.SetType(Id); } }
    /// <summary>
    /// Only psyarea can be disabled, and only while PsyAreaOpen is false.
    /// </summary>
    public bool Enabled { get { return Id != "psyarea" || Owner.PsyAreaOpen; } }
    public string Sub { get { return Loc.Get("zone.sub." + Id); } }
    public string Note { get { return Enabled ? null : Loc.Get("zone.psyarea.wait"); } }
    // Found from the outside; AutomationProperties.AutomationId stays on the
    // control, this is the same spelling made readable by an agent.
    public string AutoId { get { return "ZoneType:" + Id; } }
    public void Update() { RaiseAll(); }
}
public sealed class ZoneWeatherVm : Bindable {
    public string Slot; public ZoneSheetVm Owner;
    public string Label { get { return Loc.Get("zone.w." + Slot.ToLowerInvariant()); } }
    public bool On {
        // A slot is on when its key appears in the record's slot list.
        get { return ZoneOps.Slots(Owner.Rec).Any(s => s.Key == Slot); }
        set { Owner.SetSlot(Slot, value, Weight()); }
    }
    // The weight of this weather slot: the stored one while the slot is on,
    // otherwise what was typed.
    public string WeightText {
        get { var s = ZoneOps.Slots(Owner.Rec).FirstOrDefault(s0 => s0.Key == Slot);
              // A missing slot gives the default pair with a null Key, and then the remembered
              // typed weight is shown.
              return s.Key != null ? s.Value.ToString(CultureInfo.InvariantCulture) : weight; }
        // The typed weight is always remembered but written to the record only while the slot is
        // on. Turning the slot on later uses it.
        set { weight = value ?? ""; if (On) Owner.SetSlot(Slot, true, Weight()); }
    }
    /// <summary>
    /// Blank or unparsable text gives weight 0.
    /// </summary>
    int Weight() { bool ok; int n = OwnUi.ParseInt(weight, out ok); return ok ? n : 0; }
    public string AutoId { get { return "ZoneWeather:" + Slot; } }
    public void Update() { RaiseAll(); }
    string weight = "100";     // a blank box writes 0
}

// The zone sheet.
public sealed class ZoneSheetVm : WorldSheetVm {
    string sizeText, psySizeText;
    public readonly ObservableCollection<ZoneTypeVm> Types = new ObservableCollection<ZoneTypeVm>();
    public readonly ObservableCollection<ZoneWeatherVm> Weathers = new ObservableCollection<ZoneWeatherVm>();
    public readonly ObservableCollection<WorldChoiceVm> Tables = new ObservableCollection<WorldChoiceVm>();
    public ZoneSheetVm(MainVm m, ZoneModStudio.Core.Text.JObject existing)
        : base(m, existing, p => ZoneOps.New(p, "weather")) {
        // The shown size is the stored Size times 2 divided by 100, rounded to one decimal; stored
        // 2500 shows as 50. The SizeText setter applies the inverse, n*100/2.
        sizeText = Fmt.Grouped(Math.Round(ZoneOps.Size(Rec) * 2d / 100d, 1));
        psySizeText = Fmt.Grouped(Math.Round(ZoneOps.PsySize(Rec) * 2d / 100d, 1));
        Place = new WorldPlaceVm(this, "v", false);
        foreach (var t in ZoneOps.Types) Types.Add(new ZoneTypeVm { Id = t, Owner = this });
        foreach (var w in ZoneOps.Weathers) Weathers.Add(new ZoneWeatherVm { Slot = w, Owner = this });
        Start();
    }
    public override string Kind { get { return "zone"; } }
    public override int Steps { get { return 3; } }
    public bool PsyAreaOpen { get { return ZoneModStudio.Core.Proof.WorldGates.PsyAreaOpen(Gi == null ? null : Gi.GateView); } }
    protected override void AfterData() {
        Tables.Clear();
        // The ordinal sort keeps the table order independent of culture.
        var keys = Wd == null ? new List<string>() : Wd.Weathers.OrderBy(x => x, StringComparer.Ordinal).ToList();
        foreach (string k in keys) {
            if (k == "BaseWeatherHistory") continue;                 // a shared sub-table
            // The tables a vanilla weather can be like.
            if (ZoneOps.LikeKey(k) != null) Tables.Add(new WorldChoiceVm { Key = k, Group = "ZoneTable",
                Label = ZoneOps.TableLabel(k, Loc.I.Lang) + (ZoneOps.NoEmission(k) ? " · " + Loc.Get("zone.like.noemission.short") : ""),
                Current = () => Rec.Str("volumeSid") ?? "", Pick = x => Table = x });
        }
        // Any other non-story table: shown in technical mode, or where the zone
        // already points at it.
        foreach (string k in keys) {
            // The second pass skips what the first pass covers and any story table. The others
            // appear in technical mode, or when the zone already points at them, so the current
            // choice stays visible.
            if (k == "BaseWeatherHistory" || ZoneOps.LikeKey(k) != null || ZoneOps.IsStoryTable(k)) continue;
            if (Technical || Rec.Str("volumeSid") == k) Tables.Add(new WorldChoiceVm { Key = k, Group = "ZoneTable",
                Label = k + " · " + Loc.Get("zone.like.expert"), Current = () => Rec.Str("volumeSid") ?? "", Pick = x => Table = x });
        }
        base.AfterData();
    }
    public ObservableCollection<ZoneTypeVm> TypeList { get { return Types; } }
    public ObservableCollection<ZoneWeatherVm> WeatherList { get { return Weathers; } }
    public ObservableCollection<WorldChoiceVm> TableList { get { return Tables; } }
    public string Type { get { return ZoneOps.Type(Rec); } }
    public bool IsWeather { get { return Type == "weather"; } }
    public bool IsLike { get { return Type == "vanilla-weather"; } }
    public bool IsFog { get { return Type == "fog"; } }
    public bool IsDry { get { return Type == "dry"; } }
    public bool IsPsy { get { return Type == "psyspot" || Type == "psyarea"; } }
    public bool IsSpot { get { return Type == "psyspot"; } }
    public bool NotSpot { get { return !IsSpot; } }
    public void SetType(string t) {
        Rec["type"] = t;
        foreach (var x in Types) x.Update();
        RaiseMany("Type", "IsWeather", "IsLike", "IsFog", "IsDry", "IsPsy", "IsSpot", "NotSpot", "SizeProblem");
        Refresh();
    }
    public void SetSlot(string slot, bool on, int weight) {
        // The slot's old entry is dropped before it is re-added with the new weight, so each slot
        // appears at most once.
        var list = ZoneOps.Slots(Rec).Where(s => s.Key != slot).ToList();
        if (on) list.Add(new KeyValuePair<string, int>(slot, weight));
        // In the order the weather slots are listed.
        ZoneOps.SetSlots(Rec, list.OrderBy(s => Array.IndexOf(ZoneOps.Weathers, s.Key)).ToList());
        foreach (var w in Weathers) w.Update();
        Refresh();
    }
    /// <summary>
    /// A record without "instant" reads as true.
    /// </summary>
    public bool Instant { get { return Rec.Bool("instant", true); } set { Rec["instant"] = value; Raise("Instant"); Refresh(); } }
    public string Table {
        get { return Rec.Str("volumeSid"); }
        // Each table choice is updated so its selected mark follows the new volumeSid.
        set { Rec["volumeSid"] = value; Raise("Table"); foreach (var t in Tables) t.Update(); Refresh(); }
    }
    public bool Circle { get { return ZoneOps.Form(Rec) == "circle"; }
        // Switching the form keeps the current size number.
        set { ZoneOps.SetSize(Rec, value ? "circle" : "square", ZoneOps.Size(Rec)); RaiseMany("Circle", "Square"); Refresh(); } }
    public bool Square { get { return !Circle; } set { Circle = !value; } }
    public string SizeText {
        get { return sizeText; }
        set {
            if (!Set(ref sizeText, value ?? "")) return;
            bool ok; double n = OwnUi.ParseNumber(sizeText, out ok);
            // Unparsable text stores size 0, which SizeProblem then flags. Example: "50" is stored
            // as 2500.
            ZoneOps.SetSize(Rec, ZoneOps.Form(Rec), ok ? n * 100d / 2d : 0);
            Raise("SizeProblem"); Refresh();
        }
    }
    /// <summary>
    /// The size is valid when Size*2 lies between 300 and 30001 inclusive, which is about 3 to 300
    /// in shown units. A shown 2 is stored as 100, gives 200, and is rejected.
    /// </summary>
    public string SizeProblem { get { double s = ZoneOps.Size(Rec); return s * 2d < 300 || s * 2d > 30001 ? Loc.Get("zone.size.bad") : null; } }
    public string PsySizeText {
        get { return psySizeText; }
        set {
            if (!Set(ref psySizeText, value ?? "")) return;
            bool ok; double n = OwnUi.ParseNumber(psySizeText, out ok);
            // The psy size uses the same halving scale as the size, passed through
            // StashRecord.Canon, with no range check in this sheet.
            Rec["psySize"] = StashRecord.Canon(ok ? n * 100d / 2d : 0); Refresh();
        }
    }
    // FOG: light, thick or very thick.
    public bool FogLight { get { return Rec.Str("fog") == "light"; } set { SetFog(value, "light"); } }
    public bool FogThick { get { return Rec.Str("fog") == "thick"; } set { SetFog(value, "thick"); } }
    public bool FogVeryThick { get { return Rec.Str("fog") == "verythick"; } set { SetFog(value, "verythick"); } }
    /// <summary>
    /// A false value is ignored, so a radio button being unchecked never clears the stored fog;
    /// only the newly checked one writes.
    /// </summary>
    void SetFog(bool on, string v) { if (!on) return; Rec["fog"] = v; RaiseMany("FogLight", "FogThick", "FogVeryThick"); Refresh(); }
    // PSY strength.
    public bool PsyWeak { get { return Rec.Str("psy") == "weak"; } set { SetPsy(value, "weak"); } }
    public bool PsyMedium { get { return Rec.Str("psy") == "medium"; } set { SetPsy(value, "medium"); } }
    public bool PsyStrong { get { return Rec.Str("psy") == "strong"; } set { SetPsy(value, "strong"); } }
    /// <summary>
    /// PsyRate is raised too, because the rate shown depends on the strength.
    /// </summary>
    void SetPsy(bool on, string v) { if (!on) return; Rec["psy"] = v; RaiseMany("PsyWeak", "PsyMedium", "PsyStrong", "PsyRate"); Refresh(); }
    // The rate in seconds as the game gives it.
    public string PsyRate { get { return Loc.F("zone.psy.rate", Fmt.Grouped(ZoneOps.RateSeconds(Rec))); } }
    // A WORLD NAME - the ZONE's own title, never the weather's.
    public string NameUk { get { return WorldTitle.Raw(Rec, "title", "uk"); }
        set { WorldTitle.Set(Rec, "title", value ?? "", WorldTitle.Raw(Rec, "title", "en")); Raise("NameProblem"); Refresh(); } }
    public string NameEn { get { return WorldTitle.Raw(Rec, "title", "en"); }
        set { WorldTitle.Set(Rec, "title", WorldTitle.Raw(Rec, "title", "uk"), value ?? ""); Raise("NameProblem"); Refresh(); } }
    public string NameProblem { get { return TitleProblem(Rec, "title", false); } }
    // The summary line - read back by the same writer the file gets.
    public string Summary { get { return Loc.F("zone.will", ZoneWriter.Line(Rec, Loc.I.Lang)); } }
    public bool StoryRefused { get { return ZoneCheck.Refusal(Spawns, Rec) != null; } }
    // The refusal is checked on top of the base validation.
    protected override string Validate(ZoneModStudio.Core.Edit.Project p) {
        // The base validation runs first; the story refusal is consulted only when the base finds
        // nothing.
        return base.Validate(p) ?? ZoneCheck.Refusal(Spawns, Rec);
    }
    protected override bool CanNextAt(int s) {
        switch (s) {
            case 1: return Place.Complete && SizeProblem == null && NameProblem == null;
            // Step 2 passes when there is no problem, or when the only problem is an empty name.
            case 2: { string p = ZoneOps.Problem(Wd, Rec, false); return p == null || p == "world.name.empty"; }
            default: return true;
        }
    }
    /// <summary>
    /// Summary, StoryRefused and PsyRate are all read from the record, so they are raised on every
    /// refresh.
    /// </summary>
    public override void Refresh() { FillNotes(ZoneCheck.Notes(Spawns, P, Rec)); RaiseMany("Summary", "StoryRefused", "PsyRate"); base.Refresh(); }
    /// <summary>
    /// Type and weather labels come from Loc, so they are re-raised when the language changes.
    /// </summary>
    public override void Relocalize() { foreach (var t in Types) t.Update(); foreach (var w in Weathers) w.Update(); base.Relocalize(); }
}
}
