/*
 * Edits one stash record, held as a JSON object in Rec, over three steps: titles and a point with
 * its height, then container, items and coupon money, then the check and save. The editing setters
 * write straight into Rec through a fresh StashRecord wrapper. They then raise the dependent
 * properties and requery commands, so CanNext and CanFinish follow the record. Spawn and place
 * data come from StashData, either cached or loaded on a worker thread. When it arrives, AfterData
 * rebuilds the containers, re-reads the height under the point and refills the known places.
 * Finish and RemoveCmd each take a project snapshot before changing it and pass that snapshot to
 * the editor's Commit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using J = ZoneModStudio.Core.Text.JObject;
using CoreVanilla = ZoneModStudio.Core.Edit.Project;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// A stash: name and place, then container and content, then the check.
    /// One record, three steps. The height comes from the loaded world under the point,
    /// or from the user's typed value; it is never guessed.
    /// </summary>
    public sealed class StashSheetVm : Bindable, IRelocalize
    {
        /// <summary>
        /// Steps bounds NextCmd and GoTo. The schema is a 640 by 120 pixel strip whose half width
        /// covers SchemaRadius world units, so one pixel is 25000 / 320 = 78.125 units.
        /// </summary>
        public const int Steps = 3;
        public const double SchemaW = 640, SchemaH = 120, SchemaRadius = 25000;
        private readonly MainVm main;
        public readonly GameIndex Gi;
        public readonly J Rec;
        private readonly bool isNew;
        public bool IsNew => isNew;
        /// <summary>
        /// Content key of the stash as opened, or null for a new one; WillRenew compares the
        /// current key against it.
        /// </summary>
        private readonly string openedKey;
        private bool adding, picking, loading;
        private string problem;
        private StashData data;          // catalogue + spawn height index; loads off the UI
        private HeightResult height;     // the worldspace column under the chosen point
        /// <summary>
        /// World position of the point after StashPoint.ToWorld, not the typed form; it is only
        /// meaningful while hasPoint is true.
        /// </summary>
        private double px, py;
        private bool hasPoint;           // a point that parsed into a position

        /// <summary>
        /// The prefill line is added before the rows are built, so it shows as a row.
        /// BuildContainers runs before the data check, so the container list is filled even while
        /// loading.
        /// </summary>
        public StashSheetVm(MainVm m, J existing, string prefillRecord, int prefillCount)
        {
            main = m;
            Gi = m.S.Index;
            isNew = existing == null;
            // An existing record is re-parsed from its compact text, so edits land in Rec and
            // reach the project only when Finish upserts it.
            Rec = existing != null ? (J)Json.Parse(Json.Compact(existing)) : StashOps.New(m.S.Project ?? CoreVanilla.Create("OwnDraft", "", "", ""));
            openedKey = existing == null ? null : StashSids.ContentKey(existing);
            var s = new StashRecord(Rec);
            if (s.HasPlace)
            {
                px = s.X; py = s.Y; hasPoint = true;
                pointText = StashPoint.Show(px, py);
                zText = Fmt.Grouped(Math.Round(s.Z, 1));
                yawText = Fmt.Grouped(Math.Round(s.Yaw, 1));
                // Auto height is kept only for a saved rule starting with "near:" or "safe:"; any
                // other rule opens in typed mode with the saved Z in the box.
                zAuto = s.ZRule != null && (s.ZRule.StartsWith("near:", StringComparison.Ordinal) || s.ZRule.StartsWith("safe:", StringComparison.Ordinal));
            }
            // Money is shown with the invariant culture, so the box holds plain digits such as
            // 1500 whatever the UI language.
            moneyText = s.Money.ToString(CultureInfo.InvariantCulture);
            // The count is raised to at least one, so a prefill count of 0 or -3 adds a line of 1.
            if (prefillRecord != null) s.AddItem(prefillRecord, null, Math.Max(1, prefillCount));
            foreach (var it in s.Items) Items.Add(new StashItemRowVm(this, it));
            data = StashData.Cached(Gi);
            BuildContainers();
            // With cached data nothing is loaded and the sheet is ready at once; otherwise Load
            // fills data and calls AfterData itself.
            if (data == null) Load(); else AfterData();
            Log.Info("stash sheet opened" + (IsNew ? "" : " for " + s.Id));
        }

        /// The spawn index takes a moment: read it off the UI thread.
        private async void Load()
        {
            loading = true;
            RaiseMany("Loading", "NotLoading");
            var ses = main.S;
            try { data = await Task.Run(() => StashData.Load(ses)); }
            catch (Exception ex) { data = new StashData { Error = ex.Message }; }
            loading = false;
            AfterData();
        }

        /// <summary>
        /// Containers are rebuilt first so the step-2 check sees the loaded list. The point is then
        /// re-read without counting as a move, so a saved source is kept.
        /// </summary>
        private void AfterData()
        {
            BuildContainers();
            UpdatePoint(false);
            FillKnown();
            RaiseAll();
            Cmd.Requery();
        }

        public bool Loading => loading;
        public bool NotLoading => !loading;
        public bool LoadFailed => !loading && data != null && data.Error != null;
        public CoreVanilla ProjectOrNull => main.S.Project;
        /// <summary>
        /// Each read wraps the same Rec, so a write through any S lands in the record itself.
        /// </summary>
        public StashRecord S => new StashRecord(Rec);
        public string Title => Loc.Get(isNew ? "stash.new" : "stash.title.edit");
        public bool Tagged => OwnUi.Tagged(main);
        public bool Technical => main.Technical;

        // -- steps ---------------------------------------------------------

        private int step = 1;
        public int Step => step;
        public bool IsStep1 => step == 1;
        public bool IsStep2 => step == 2;
        public bool IsStep3 => step == 3;
        /// <summary>
        /// On step 2, Tone1 is "done", Tone2 "current" and Tone3 empty.
        /// </summary>
        private string Tone(int n) => n == step ? "current" : n < step ? "done" : "";
        public string Tone1 => Tone(1);
        public string Tone2 => Tone(2);
        public string Tone3 => Tone(3);

        /// <summary>
        /// Each setter keeps the other language's title and turns null into an empty string, then
        /// re-raises the step state, which includes NameProblem and CanNext.
        /// </summary>
        public string NameUk { get => S.RawTitle("uk"); set { S.SetTitle(value ?? "", S.RawTitle("en")); RaiseSteps(); } }
        public string NameEn { get => S.RawTitle("en"); set { S.SetTitle(S.RawTitle("uk"), value ?? ""); RaiseSteps(); } }
        public string NameProblem
        {
            get
            {
                var uk = S.RawTitle("uk");
                var en = S.RawTitle("en");
                if (uk.Length == 0 && en.Length == 0) return null;   // an empty name only blocks Next
                // Titles are checked Ukrainian first, so a 60-character Ukrainian title reports
                // "too long" even if the English one has bad text.
                foreach (var t in new[] { uk, en }) if (t.Length > 48 || (t.Length > 0 && OwnText.Problem(t, true) != null)) return Loc.Get(t.Length > 48 ? "own.text.long" : "own.text.bad");
                return null;
            }
        }

        // -- step 1: place -------------------------------------------------

        private string pointText = "";
        public string PointText
        {
            get => pointText;
            set
            {
                // Set returns false when the text is unchanged, and then nothing is re-parsed or
                // re-read.
                if (!Set(ref pointText, value ?? "", "PointText")) return;
                double x, y;
                hasPoint = StashPoint.TryParse(pointText, out x, out y);
                // px and py change only on a successful parse; a bad point keeps the old values,
                // but hasPoint hides them.
                if (hasPoint) StashPoint.ToWorld(x, y, out px, out py);
                UpdatePoint(true);
            }
        }
        /// <summary>
        /// Only non-blank text that does not parse is a problem; an empty box shows nothing here.
        /// </summary>
        public string PointProblem => pointText.Trim().Length > 0 && !hasPoint ? Loc.Get("stash.point.bad") : null;
        public string WorldLine => !hasPoint ? null : Loc.F("stash.point.world", StashRecord.Canon(px), StashRecord.Canon(py));
        public string FarLine
        {
            get
            {
                if (!hasPoint || data == null || data.Spawns == null) return null;
                double far;
                var n = data.Spawns.Nearest(px, py, _ => true, out far);
                // The warning shows when no spawn exists at all or the nearest one is more than
                // 30000 units away.
                return n == null || far > 30000 ? Loc.Get("stash.point.far") : null;
            }
        }
        public string NearLine
        {
            get
            {
                if (!hasPoint || data == null || data.Places.Count == 0) return null;
                double far;
                var p = KnownPlaces.Nearest(data.Places, px, py, out far);
                var name = p == null ? null : p.Title(Gi, Loc.I.Lang, main.Technical);
                if (name == null) return null;
                var dir = KnownPlaces.Direction(p.X, p.Y, px, py);
                // Within 500 units, or when the direction comes back as "here", the place is named
                // as the location. Otherwise the distance is divided by 100 and rounded, so 12345
                // units shows as 123.
                if (dir == "here" || far < 500) return Loc.F("stash.at", name);
                return Loc.F("stash.near", Fmt.Grouped(Math.Round(far / 100)), Loc.Get("stash.dir." + dir), name);
            }
        }

        // -- step 1: height --------------------------------------------------

        private string zText = "", yawText = "0";
        private bool zAuto = true;
        public bool ZAuto { get => zAuto; set { if (Set(ref zAuto, value)) UpdatePoint(false); } }
        public bool ZTyped { get => !zAuto; set => ZAuto = !value; }
        public string ZText { get => zText; set { if (Set(ref zText, value ?? "")) UpdatePoint(false); } }
        public string YawText { get => yawText; set { if (Set(ref yawText, value ?? "")) UpdatePoint(false); } }
        public string ZLine
        {
            get
            {
                // Without a height the line says whether the world is still loading or simply has
                // nothing under the point.
                if (height == null) return Loc.Get(loading ? "stash.loading" : "stash.z.none");
                var z = Fmt.Grouped(Math.Round(height.Z, 1));
                var dist = Fmt.Grouped(Math.Round(height.Distance / 100, 1));
                // Any rule other than "near" uses the safe wording.
                return Loc.F(height.Rule == "near" ? "stash.z.near" : "stash.z.safe.line", z, dist);
            }
        }
        public bool ZSafe => zAuto && height != null && height.Rule == "safe";
        public bool CanAuto => height != null;
        public string ZProblem
        {
            get
            {
                // In auto mode the typed box is ignored. A blank box is no problem here, but
                // UpdatePoint treats it as no height and removes the place.
                if (zAuto) return null;
                bool ok;
                OwnUi.ParseNumber(zText, out ok);
                return zText.Trim().Length > 0 && !ok ? Loc.Get("own.f.bad.short") : null;
            }
        }

        /// Re-read the loaded world under the point and push the height into the record.
        private void UpdatePoint(bool moved)
        {
            // The height is re-read on every call, so it follows the latest point and data.
            height = hasPoint && data != null && data.Spawns != null ? data.Spawns.Height(px, py) : null;
            // When nothing lies under a parsed point, the sheet switches to typed height. This is
            // skipped while loading, so auto mode survives until the data arrives.
            if (zAuto && height == null && !loading && hasPoint) zAuto = false;   // nothing loaded under it: the user types it
            bool zOk;
            double z = 0;
            if (zAuto) { zOk = height != null; if (zOk) z = height.Z; }
            else { z = OwnUi.ParseNumber(zText, out zOk); zOk = zOk && zText.Trim().Length > 0; }
            bool yOk;
            var yaw = OwnUi.ParseNumber(yawText, out yOk);
            // A move records "map" as the source; other updates keep the current source, such as a
            // "known:" place. An unparsable yaw falls back to 0, and the rule comes from the
            // height in auto mode or is "typed" otherwise.
            if (hasPoint && zOk) S.SetPlace(px, py, z, yOk ? yaw : 0, moved ? "map" : (S.Place.Str("source") ?? "map"), zAuto ? height.ZRule : "typed");
            else Rec.Remove("place");        // a half-formed place is worse than none
            Dots.Clear();
            if (hasPoint)
            {
                // 78.125 world units per pixel, from SchemaRadius over half of SchemaW.
                const double scale = SchemaRadius / (SchemaW / 2);
                if (data != null && data.Spawns != null)
                    foreach (var row in data.Spawns.Around(px, py, SchemaRadius, 80))
                        Dots.Add(Dot(row.X, row.Y, "dot", scale, Loc.Get("stash.height") + ": " + Fmt.Grouped(Math.Round(row.Z, 1))));
                if (data != null)
                {
                    double far;
                    var near = KnownPlaces.Nearest(data.Places, px, py, out far);
                    // The nearest known place is drawn only if it lies inside the schema radius.
                    if (near != null && far <= SchemaRadius) Dots.Add(Dot(near.X, near.Y, "place", scale, near.Title(Gi, Loc.I.Lang, true)));
                }
                // The chosen point is the fixed centre marker; the other dots are placed relative
                // to it.
                Dots.Add(new StashDotVm { Left = SchemaW / 2 - 6, Top = SchemaH / 2 - 6, Kind = "you", Tip = Loc.Get("stash.schema.you") });
            }
            // One update can change every derived line and both navigation checks, so all of them
            // are raised together.
            RaiseMany("PointProblem", "WorldLine", "FarLine", "NearLine", "ZLine", "ZSafe", "CanAuto", "ZAuto", "ZTyped", "ZProblem", "HasPoint", "CanNext", "CanFinish");
            Cmd.Requery();
        }
        /// <summary>
        /// The offset from the point is divided by the scale and clamped into the strip. A row
        /// 7812.5 units east gives dx = 320 + 100 = 420 and Left 417; far rows pin to the edges at
        /// 0 or 634 and 0 or 114.
        /// </summary>
        private StashDotVm Dot(double x, double y, string kind, double scale, string tip)
        {
            var dx = SchemaW / 2 + (x - px) / scale;
            var dy = SchemaH / 2 + (y - py) / scale;
            return new StashDotVm { Left = Math.Max(0, Math.Min(SchemaW - 6, dx - 3)), Top = Math.Max(0, Math.Min(SchemaH - 6, dy - 3)), Kind = kind, Tip = tip };
        }

        public bool HasPoint => hasPoint;
        public readonly ObservableCollection<StashDotVm> Dots = new ObservableCollection<StashDotVm>();
        public ObservableCollection<StashDotVm> DotList => Dots;

        // -- step 1: a known place --------------------------------------------

        public bool Picking { get => picking; set { if (Set(ref picking, value)) FillKnown(); } }
        private string knownQuery = "";
        public string KnownQuery { get => knownQuery; set { if (Set(ref knownQuery, value ?? "")) FillKnown(); } }
        public readonly ObservableCollection<KnownPlaceVm> Known = new ObservableCollection<KnownPlaceVm>();
        public ObservableCollection<KnownPlaceVm> KnownList => Known;
        public bool NoKnown => !loading && Known.Count == 0 && picking;

        private void FillKnown()
        {
            Known.Clear();
            if (data == null) return;
            // Query and titles are both normalized by GameIndex and compared ordinally, so
            // matching ignores whatever that normalization removes.
            var q = GameIndex.Normalize(knownQuery.Trim());
            var all = new List<KnownPlaceVm>();
            foreach (var p in data.Places)
            {
                var t = p.Title(Gi, Loc.I.Lang, main.Technical);
                // Places without a title in the current language and mode are never offered.
                if (t == null) continue;
                if (q.Length > 0 && GameIndex.Normalize(t).IndexOf(q, StringComparison.Ordinal) < 0) continue;
                all.Add(new KnownPlaceVm { P = p, Owner = this, Name = t, Line = StashPoint.Show(p.X, p.Y) });
            }
            // Matches are sorted by name with case-insensitive current-culture order, and only the
            // first 40 are shown.
            foreach (var v in all.OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase).Take(40)) Known.Add(v);
            Raise("NoKnown");
        }

        /// <summary>
        /// The picker can open only once data exists, since the places come from it.
        /// </summary>
        public ICommand KnownCmd => new Cmd(() => Picking = !Picking, () => data != null);

        /// A picked place sets the point and records its sid as the source.
        /// The point stays editable afterwards.
        public void PickPlace(KnownPlaceVm k)
        {
            Picking = false;
            zAuto = true;
            PointText = StashPoint.Show(k.P.X, k.P.Y);
            S.Place["source"] = "known:" + k.P.Sid;
            Log.Info("stash: known place " + k.P.Sid);
            RaiseAll();
        }

        // -- step 2: container and content -----------------------------------

        public void BuildContainers()
        {
            ContainerRows.Clear();
            foreach (var id in data == null ? StashContainers.Offered.ToList() : data.Containers)
                ContainerRows.Add(new StashContainerVm { Id = id, Owner = this });
        }
        public readonly ObservableCollection<StashContainerVm> ContainerRows = new ObservableCollection<StashContainerVm>();
        public ObservableCollection<StashContainerVm> ContainerList => ContainerRows;
        public string Container
        {
            get => S.Container;
            set
            {
                // Each row refreshes its own selected state after the record changes.
                S.Container = value;
                foreach (var c in ContainerRows) c.Update();
                RaiseMany("ContainerUntested", "CanNext", "CanFinish");
                Cmd.Requery();
            }
        }
        public bool ContainerUntested => !StashContainers.Tested(S.Container);

        public readonly ObservableCollection<StashItemRowVm> Items = new ObservableCollection<StashItemRowVm>();
        public ObservableCollection<StashItemRowVm> ItemList => Items;
        public bool NoItems => Items.Count == 0;

        private string moneyText = "0";
        public string MoneyText
        {
            get => moneyText;
            set
            {
                if (!Set(ref moneyText, value ?? "")) return;
                bool ok;
                // A blank box counts as 0. Text that does not parse stores -1, which MoneyProblem
                // and the checks then reject.
                var n = OwnUi.ParseInt(moneyText.Trim().Length == 0 ? "0" : moneyText, out ok);
                S.Money = ok ? n : -1;
                ContentChanged();
            }
        }
        /// <summary>
        /// Valid money runs from 0 to 1000000 inclusive.
        /// </summary>
        public string MoneyProblem => S.Money >= 0 && S.Money <= 1000000 ? null : Loc.Get("stash.money.bad");

        // -- items and coupons: an object found in the index, not a name typed ---

        public bool Adding { get => adding; set { if (Set(ref adding, value)) Search(); } }
        private string addQuery = "";
        public string AddQuery { get => addQuery; set { if (Set(ref addQuery, value ?? "")) Search(); } }
        public readonly ObservableCollection<StashHitVm> Hits = new ObservableCollection<StashHitVm>();
        public ObservableCollection<StashHitVm> HitList => Hits;
        public ICommand AddCmd => new Cmd(() => Adding = !Adding);
        /// <summary>
        /// The project's clones match from the first keystroke, and an empty query lists all of
        /// them. Game items need a normalized query of two or more characters and stop at 40 hits.
        /// Records that StashOps refuses are skipped, and so is a non-base record when a base
        /// record has the same key.
        /// </summary>
        private void Search()
        {
            Hits.Clear();
            if (!adding || Gi == null) return;
            var q = GameIndex.Normalize(addQuery.Trim());
            // the project's own clones first
            foreach (J rec in (main.S.Project == null ? null : (IEnumerable<J>)main.S.Project.RecordsOf("clone")) ?? new List<J>())
            {
                var o = new OwnRecord(rec);
                var n = o.Display(Loc.I.Lang);
                if (q.Length > 0 && GameIndex.Normalize(n).IndexOf(q, StringComparison.Ordinal) < 0) continue;
                Hits.Add(new StashHitVm { Owner = this, RecordId = o.Id, Name = n, Line = Loc.Get("stash.mine"), Mine = true });
            }
            // The raw trimmed query is kept for the key match in technical mode, which ignores
            // case but skips normalization.
            if (q.Length < 2) return; var _q = addQuery.Trim();
            int n2 = 0;
            foreach (var r in Gi.Records)
            {
                if (r.Group != "ItemPrototypes" || n2 >= 40) continue;
                var t = r.Display(Loc.I.Lang);
                if (GameIndex.Normalize(t).IndexOf(q, StringComparison.Ordinal) < 0 && !(main.Technical && r.Key.IndexOf(_q, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                if (StashOps.VanillaRefusal(Gi, r) != null) continue;
                if (r.Layer != "base" && Gi.Get("base", r.Group, r.Key) != null) continue;
                // Ammo gets no class label; other items show the label of their loot kind.
                Hits.Add(new StashHitVm { Owner = this, R = r, Name = t, Line = OwnOps.ClassLabel(LootCategory.KindOf(Gi.Tree(r)) == "ammo" ? null : LootCategory.KindOf(Gi.Tree(r))) });
                n2++;
            }
        }
        public void AddHit(StashHitVm h)
        {
            // A clone is added by its record id, a game item by its key, each with a count of 1.
            S.AddItem(h.RecordId, h.RecordId == null ? h.R.Key : null, 1);
            // The new row wraps the item AddItem just appended, which is the last in the record's
            // list.
            var last = S.Items; Items.Add(new StashItemRowVm(this, last[last.Count - 1]));
            Adding = false;
            AddQuery = "";
            Log.Info("stash: item " + h.Tech + " added");
            ContentChanged();
        }
        public void RemoveItem(StashItemRowVm row)
        {
            // The item is removed from the record's items array by its raw object, and its row
            // from the list.
            Rec.Arr("items").Remove(row.It.Raw);
            Items.Remove(row);
            ContentChanged();
        }

        /// <summary>
        /// Content edits can change the key and the checks, so WillRenew and both navigation checks
        /// are raised with the content lines.
        /// </summary>
        public void ContentChanged()
        {
            RaiseMany("NoItems", "MoneyProblem", "CanNext", "CanFinish", "ContentProblem", "WillRenew");
            Cmd.Requery();
        }

        /// Why the stash cannot be finished, for a problem no field shows; an empty name
        /// and a bad point are left to step 1. Shown above the Finish button.
        public string ContentProblem
        {
            get
            {
                // A row with its own problem shows it on the row, so no second message is given
                // here.
                if (Items.Any(i => i.HasProblem)) return null;
                var sid = StashOps.Problem(Gi, main.S.Project ?? CoreVanilla.Create("OwnDraft", "", "", ""), Rec);
                // Name and point problems are left to step 1; every other problem sid is shown
                // through its localized text.
                return sid == null || sid == "stash.name.empty" || sid == "stash.point.bad" ? null : Loc.Get(sid);
            }
        }

        /// True when an edit changes the content key of a saved stash, so it is saved
        /// under a new code.
        public bool WillRenew => openedKey != null && StashSids.ContentKey(Rec) != openedKey;

        // -- navigation -------------------------------------------------------

        public bool CanNext
        {
            get
            {
                switch (step)
                {
                    // Step 1 needs a title that is not blank after trimming, no title problem and
                    // a place in the record. Step 2 needs a container present in the offered rows.
                    case 1:  return NameProblem == null && (S.RawTitle("uk").Trim().Length > 0 || S.RawTitle("en").Trim().Length > 0) && S.HasPlace;
                    case 2:  return ContainerRows.Any(c => c.Id == S.Container);
                    default: return false;
                }
            }
        }
        /// <summary>
        /// Finishing needs a writable project or none yet, finished loading, no row problems and no
        /// problem from StashOps. Without a project, the check runs against a fresh draft project.
        /// </summary>
        public bool CanFinish => (main.S.Project == null || !main.S.Project.ReadOnly) && !loading && Items.All(i => !i.HasProblem) && StashOps.Problem(Gi, main.S.Project ?? CoreVanilla.Create("OwnDraft", "", "", ""), Rec) == null;
        private void RaiseSteps() { RaiseMany("Step", "IsStep1", "IsStep2", "IsStep3", "Tone1", "Tone2", "Tone3", "CanNext", "CanFinish", "IsLast", "NotLast", "NameProblem", "ContentProblem"); Cmd.Requery(); }

        /// The last step, or any step when editing a saved stash.
        public bool IsLast => step == StashSheetVm.Steps || !IsNew;
        public bool NotLast => step < StashSheetVm.Steps;
        public string FinishLabel => Loc.Get(IsNew ? "own.add" : "own.save");

        /// <summary>
        /// Next is refused past the last step, while loading, or when the current step is
        /// incomplete.
        /// </summary>
        public ICommand NextCmd => new Cmd(() => { step++; Log.Info("stash sheet: step " + step); RaiseSteps(); }, () => step < Steps && CanNext && !loading);
        public ICommand BackCmd => new Cmd(() => { step--; RaiseSteps(); }, () => step > 1);
        /// <summary>
        /// The step is clamped to 1..Steps, so GoTo(0) opens step 1 and GoTo(9) opens step 3.
        /// </summary>
        public void GoTo(int s) { step = Math.Max(1, Math.Min(Steps, s)); RaiseSteps(); }
        public string Problem => problem;
        public bool HasProblem => problem != null;

        public ICommand CancelCmd => new Cmd(() => { Log.Info("stash sheet closed without saving"); main.Dialog = null; });

        public ICommand FinishCmd => new Cmd(Finish, () => CanFinish);

        /// Saving needs a project: without one, a project is ensured first and Finish runs again.
        public void Finish()
        {
            // The sheet is kept so the callback can reopen it and run Finish again once a project
            // exists.
            if (main.S.Project == null) { var keep = this; main.EnsureProject(() => { main.Dialog = keep; keep.Finish(); }); return; }
            var p = main.S.Project;
            if (p.ReadOnly || main.Editor == null) return;
            // A new stash gets its real id only at save, and any "sids" key in the draft is
            // dropped.
            if (IsNew) { Rec["id"] = p.ReserveRecordId(); Rec.Remove("sids"); }
            var problemSid = StashOps.Problem(Gi, p, Rec);
            // A problem found at save stops here and is shown on the sheet, which stays open.
            if (problemSid != null) { problem = Loc.Get(problemSid); RaiseMany("Problem", "HasProblem"); return; }
            // The project state before the change is taken, so the editor commit can record the
            // edit.
            var before = Snapshot.Of(p);
            // Commit reports whether the stash got a new code, which picks the "new code" toast
            // for a saved stash.
            var renewed = StashOps.Commit(p, Rec);
            p.UpsertRecord(Rec);
            OwnEdit.Prepare(p, Gi);
            var payload = new J(); payload["name"] = S.Title(Loc.I.Lang);
            main.Editor.Commit(before, IsNew ? "addstash" : "changestash", payload);
            Log.Info((IsNew ? "stash added: " : "stash saved: ") + S.SpawnSid + " rev " + S.Rev + " at " + StashRecord.Canon(S.X) + ", " + StashRecord.Canon(S.Y) + ", " + StashRecord.Canon(S.Z) + " (" + S.ZRule + "), " + S.Container + ", " + S.Items.Count + " line(s), " + S.Money + " coupons");
            main.Dialog = null;
            main.Toast("done", IsNew ? "stash.added" : renewed ? "stash.newcode" : "stash.saved", new object[] { S.Title(Loc.I.Lang) }, null, null, "own");
            main.ProjectChanged();
        }

        // -- removing ---------------------------------------------------------

        public ICommand RemoveCmd => new Cmd(() => {
            var name = S.Title(Loc.I.Lang);
            var rid = S.Id;
            var m = new MessageVm { TitleKey = "stash.remove.act", TextKey = "stash.remove.confirm", TextArgs = new object[] { name }, Kind = "warn", Id = "stashremove" };
            m.Text2Key = "stash.remove"; m.Text2Tone = "caution";
            // Cancel puts this sheet back as the dialog, with its edits intact.
            m.Actions.Add(new ActionVm("ui.act.cancel", () => main.Dialog = this, "StashRemoveNo", null));
            m.Actions.Add(new ActionVm("stash.remove.act", () => {
                var p = main.S.Project;
                var before = Snapshot.Of(p);
                p.RemoveRecord(rid);
                OwnEdit.Prepare(p, Gi);
                var payload = new J(); payload["name"] = name;
                main.Editor.Commit(before, "removestash", payload);
                Log.Info("stash removed: " + rid);
                main.Dialog = null;
                main.Toast("done", "stash.removed", new object[] { name }, null, null, "own");
                main.ProjectChanged();
            }, "StashRemoveYes", "danger"));
            main.ShowMessage(m);
        }, () => !IsNew && main.S.Project != null && !main.S.Project.ReadOnly);

        /// <summary>
        /// Lists and lines built from localized text are rebuilt, then every row and this sheet
        /// raise all their properties.
        /// </summary>
        public void Relocalize() { FillKnown(); UpdatePoint(false); foreach (var c in ContainerRows) c.RaiseAll(); foreach (var i in Items) i.RaiseAll(); RaiseAll(); }
    }
}
