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
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The place at which a new record is anchored: the map point, its height and
    /// its heading. The marker keeps its own typed numbers, so switching back never
    /// loses them, and nothing here touches the disk.
    /// </summary>
    public sealed class WorldPlaceVm : Bindable
    {
        /// <summary>The schematic's size and its fixed reach in world units.</summary>
        public const double SchemaW = 640;
        public const double SchemaH = 120;
        public const double SchemaRadius = 30000;

        /// <summary>The owning sheet, for the record, the index and the loaded data.</summary>
        public readonly WorldSheetVm Owner;

        public string Rule { get; private set; }
        public bool ShowYaw { get; private set; }
        bool picking;
        HeightResult height;
        double px;
        double py;
        bool hasPoint;

        public WorldPlaceVm(WorldSheetVm owner, string rule, bool yaw)
        {
            Owner = owner;
            Rule = rule;
            ShowYaw = yaw;
            WPlace seed = WPlace.Of(owner.Rec);
            // Only a complete stored place seeds the fields; zAuto stays on unless a rule is
            // stored that is "typed", and a place with no rule opens as typed.
            if (seed != null && seed.Complete) { px = seed.X; py = seed.Y; hasPoint = true; pointText = StashPoint.Show(px, py);
                zText = Fmt.Grouped(Math.Round(seed.Z, 1));
                yawText = Fmt.Grouped(Math.Round(seed.Yaw, 1));
                zAuto = seed.ZRule != null && seed.ZRule != "typed";
            }
        }

        SpawnPosIndex Spawns
        {
            // Null until data with places is loaded, which every height and drawing path checks.
            get { return Owner.Data == null || Owner.Data.Places == null ? null : Owner.Data.Places.Spawns; }
        }

        string pointText = "";
        public string PointText
        {
            get
            {
                return pointText;
            }
            set
            {
                if (!Set(ref pointText, value ?? "")) return;
                double x, y;
                hasPoint = StashPoint.TryParse(pointText, out x, out y);
                if (hasPoint) StashPoint.ToWorld(x, y, out px, out py);
                Update(true);
            }
        }

        /// <summary>Says a typed point is not a map position at all — never mistaken
        /// for one of the named places.</summary>
        public string PointProblem
        {
            // Blank text is no problem, only text that fails to parse.
            get { return pointText.Trim().Length <= 0 || hasPoint ? null : Loc.Get("stash.point.bad"); }
        }

        /// <summary>The world coordinates the map point becomes — the schematic's
        /// metres, exactly what X and Y are.</summary>
        public string WorldLine
        {
            get { return !hasPoint ? null : Loc.F("stash.point.world", StashRecord.Canon(px), StashRecord.Canon(py)); }
        }

        public bool HasPoint { get { return hasPoint; } }

        /// <summary>The honest notice when nothing is within the schematic's reach,
        /// so the hitboxes on the map never read as the whole picture.</summary>
        public string FarLine
        {
            get
            {
                SpawnPosIndex sp = Spawns;
                if (!hasPoint || sp == null) return null;
                double d;
                // The notice shows when there are no rows at all, or when even the nearest one
                // lies beyond the 30000-unit reach.
                return sp.Nearest(px, py, r => true, out d) != null && d <= WorldPlaceVm.SchemaRadius
                    ? null : Loc.Get("stash.point.far");
            }
        }

        /// <summary>The component ids in the hitboxes, shown only for an advanced
        /// user — the ordinary map names the place itself.</summary>
        public bool Technical { get { return Owner.Technical; } }

        /// <summary>The nearest catalogued place and its way from the point, when one
        /// lies close enough to be meant.</summary>
        public string NearLine
        {
            get
            {
                List<KnownPlace> pl = Owner.Data == null || Owner.Data.Places == null ? null : Owner.Data.Places.Places;
                if (!hasPoint || pl == null || pl.Count == 0) return null;
                double d;
                KnownPlace best = KnownPlaces.Nearest(pl, px, py, out d);
                string name = best == null ? null : best.Title(Owner.Gi, Loc.I.Lang, Owner.Technical);
                if (name == null) return null;
                // The way is measured from the place to the point.
                string dir = KnownPlaces.Direction(best.X, best.Y, px, py);
                // Under 500 units, or when the way reads "here", the place counts as the spot
                // itself; beyond that the distance is shown in hundreds, e.g. 2340 units reads as
                // 23.
                return dir == "here" || d < 500
                    ? Loc.F("stash.at", name)
                    : Loc.F("stash.near", Fmt.Grouped(Math.Round(d / 100)), Loc.Get("stash.dir." + dir), name);
            }
        }

        bool zAuto = true;
        public bool ZAuto
        {
            get
            {
                return zAuto;
            }
            set
            {
                if (!Set(ref zAuto, value)) return;
                Update(false);
            }
        }

        public bool ZTyped
        {
            get { return !zAuto; }
            set
            {
                ZAuto = !value;
            }
        }

        string zText = "";
        public string ZText
        {
            get
            {
                return zText;
            }
            set
            {
                if (!Set(ref zText, value ?? "")) return;
                Update(false);
            }
        }

        string yawText = "0";
        public string YawText
        {
            get
            {
                return yawText;
            }
            set
            {
                if (!Set(ref yawText, value ?? "")) return;
                Update(false);
            }
        }

        public bool CanAuto
        {
            get { return height != null; }
        }

        /// <summary>
        /// False while loading, so a missing height is not reported before the spawns are in.
        /// </summary>
        public bool NoGround { get { return hasPoint && height == null && !Owner.Loading; } }

        /// <summary>What the height tool would give — said in the open whenever it cannot
        /// supply a height: the map is still loading, or no spawn anchor is near enough.
        /// Saying nothing there read as an absent feature.</summary>
        public string ZLine
        {
            get
            {
                if (height == null)
                {
                    HeightResult hint = Hint();
                    // The far hint is offered only after loading; during the load the loading text
                    // wins.
                    if (hint != null && !Owner.Loading)
                        return Loc.F("world.z.a1far", Fmt.Grouped(Math.Round(hint.Z, 1)), Fmt.Grouped(Math.Round(hint.Distance / 100.0)));
                    return Loc.Get(Owner.Loading ? "stash.loading" : "world.z.none");
                }
                string atA = Fmt.Grouped(Math.Round(height.Z, 1));
                // Distance in hundreds with one decimal: 1234 units reads 12.3.
                string atB = Fmt.Grouped(Math.Round(height.Distance / 100.0, 1));
                // The text key follows the rule the height came from, so each rule needs its own
                // "world.z." entry.
                return Loc.F("world.z." + height.Rule, atA, atB);
            }
        }

        public string ZProblem
        {
            get
            {
                if (zAuto) return null;
                bool ok;
                OwnUi.ParseNumber(zText, out ok);
                return zText.Trim().Length > 0 && !ok ? Loc.Get("own.f.bad.short") : null;
            }
        }

        public bool Complete
        {
            get
            {
                WPlace p = WPlace.Of(Owner.Rec);
                return p != null && p.Complete;
            }
        }

        HeightResult Height()
        {
            SpawnPosIndex sp = Spawns;
            if (!hasPoint || sp == null) return null;
            // "a1" and "ca" have their own height rules; every other rule, including null, falls
            // to the volume rule.
            switch (Rule)
            {
                case "a1":
                    return WorldPlaces.Arrival(sp, px, py);
                case "ca":
                    return WorldPlaces.Seat(sp, px, py);
                default:
                    return WorldPlaces.Volume(sp, px, py);
            }
        }

        HeightResult Hint()
        {
            SpawnPosIndex sp = Spawns;
            // Only the "a1" rule has a fallback hint; for the others no height means no
            // suggestion.
            return hasPoint && sp != null && Rule == "a1" ? WorldPlaces.ArrivalHint(sp, px, py) : null;
        }

        public bool ZCaution
        {
            // Set when no height can be measured but a fallback hint exists, so the view can mark
            // the suggested height as uncertain.
            get { return height == null && Hint() != null; }
        }

        /// <summary>Recomputes the stored point from the marker and, in automatic mode,
        /// from the map; a moved marker is a press-time measurement, a retyped number
        /// is just that number.</summary>
        public void Update(bool moved)
        {
            height = Height();
            // Automatic mode is left for typed once loading is over and no height can be found, so
            // the drafter gets an input instead of a dead switch. The field is set directly, so no
            // nested Update runs; RaiseAll below announces it.
            if (zAuto && height == null && !Owner.Loading && hasPoint) zAuto = false;
            // The hint only fills an empty box after a marker move, so a number the drafter typed
            // is never overwritten.
            if (height == null && moved && zText.Trim().Length == 0)
            { HeightResult h = Hint(); if (h != null) zText = Fmt.Grouped(Math.Round(h.Z, 1)); }
            double z;
            bool zOk;
            if (zAuto)
            {
                zOk = height != null;
                z = zOk ? height.Z : 0;
            }
            else
            {
                z = OwnUi.ParseNumber(zText, out zOk);
                // An empty box parses as not ok here, so a cleared height removes the place rather
                // than storing zero.
                zOk = zOk && zText.Trim().Length > 0;
            }
            bool yawOk = true;
            double yaw = ShowYaw ? OwnUi.ParseNumber(yawText, out yawOk) : 0;

            JObject place = Owner.Rec.Obj("place");
            if (hasPoint && zOk)
            {
                // Only a moved marker or a missing place resets the source to "map"; retyping
                // height or yaw keeps an earlier "known:" source.
                string source = moved || place == null ? "map" : place.Str("source") ?? "map";
                // In automatic mode zOk is true only when height is not null, so height.Rule
                // cannot be read from null here. An unparsable yaw is stored as 0 instead of
                // dropping the place.
                WPlace.Set(Owner.Rec, px, py, z, yawOk ? yaw : 0, source, zAuto ? height.Rule : "typed");
            }
            else Owner.Rec.Remove("place");

            Draw();
            RaiseAll();
            Owner.PlaceChanged();
        }

        /// <summary>The dots drawn on the schematic, refilled when the pick or the
        /// marker moves rather than at each property change.</summary>
        public readonly ObservableCollection<StashDotVm> Dots = new ObservableCollection<StashDotVm>();

        void Draw()
        {
            Dots.Clear();
            if (!hasPoint) return;
            // World units per schematic pixel: 30000 / (640 / 2) = 93.75, so the reach spans half
            // the width each way from the marker.
            const double SchemaK = WorldPlaceVm.SchemaRadius / (WorldPlaceVm.SchemaW / 2);
            SpawnPosIndex sp = Spawns;
            if (sp != null)
                foreach (SpawnRow r in sp.Around(px, py, SchemaRadius, 120))
                {
                    string kind = r.TypeName == "Anomaly" ? "hazard"
                        : r.TypeName == "LairSpawner" && r.Active ? "hazard"
                        : r.TypeName == "ContextualAction" ? "ca"
                        : r.Type <= 4 ? "dot" : null;
                    if (kind == null) continue;
                    Dots.Add(Dot(r.X, r.Y, kind, SchemaK, Tip(r)));
                }
            List<KnownPlace> pl = Owner.Data == null || Owner.Data.Places == null ? null : Owner.Data.Places.Places;
            if (pl != null)
            {
                double dd;
                KnownPlace nb = KnownPlaces.Nearest(pl, px, py, out dd);
                if (nb != null && dd <= SchemaRadius) Dots.Add(Dot(nb.X, nb.Y, "place", SchemaK, nb.Title(Owner.Gi, Loc.I.Lang, true)));
            }
            // The marker goes in last and always at the centre, so it is drawn above the other
            // dots; its offset of 6 differs from the dots' 3.
            Dots.Add(new StashDotVm { Left = SchemaW / 2 - 6, Top = SchemaH / 2 - 6, Kind = "you", Tip = Loc.Get("stash.schema.you") });
        }

        public ObservableCollection<StashDotVm> DotList { get { return Dots; } }

        static string Tip(SpawnRow r)
        {
            switch (r.TypeName)
            {
                case "Anomaly": return Loc.Get("world.hazard.anomaly");
                case "LairSpawner": return Loc.F("world.hazard.lair", RelationsWriter.FactionLabel(r.Extra, Loc.I.Lang));
                case "ContextualAction": return Loc.Get("world.dot.ca");
                default: return Loc.Get("stash.height") + ": " + Fmt.Grouped(Math.Round((double)r.Z, 1));
            }
        }

        StashDotVm Dot(double x, double y, string kind, double scale, string tip)
        {
            // A point 9375 units east of the marker lands 100 px right of centre (320 + 100 - 3 =
            // 417); the 3 px offset sets the dot's centre on the spot.
            double left = WorldPlaceVm.SchemaW / 2 + (x - px) / scale - 3;
            double top = WorldPlaceVm.SchemaH / 2 + (y - py) / scale - 3;
            // Dots beyond the edge are clamped to [0, W-6] and [0, H-6] rather than dropped, so a
            // far row still shows, pressed against the border.
            return new StashDotVm { Left = Math.Max(0, Math.Min(WorldPlaceVm.SchemaW - 6, left)), Top = Math.Max(0, Math.Min(WorldPlaceVm.SchemaH - 6, top)), Kind = kind, Tip = tip };
        }

        public bool Picking
        {
            get
            {
                return picking;
            }
            set
            {
                if (!Set(ref picking, value)) return;
                FillKnown();
            }
        }

        string knownQuery = "";
        public string KnownQuery
        {
            get
            {
                return knownQuery;
            }
            set
            {
                if (!Set(ref knownQuery, value ?? "")) return;
                FillKnown();
            }
        }

        public readonly ObservableCollection<WorldKnownVm> Known = new ObservableCollection<WorldKnownVm>();
        public ObservableCollection<WorldKnownVm> KnownList { get { return Known; } }

        public bool NoKnown { get { return !Owner.Loading && Known.Count == 0 && picking; } }

        public void FillKnown()
        {
            Known.Clear();
            List<KnownPlace> all = Owner.Data == null || Owner.Data.Places == null ? null : Owner.Data.Places.Places;
            if (all == null) return;
            string look = GameIndex.Normalize(knownQuery.Trim());
            List<WorldKnownVm> rows = new List<WorldKnownVm>();
            foreach (KnownPlace p in all)
            {
                string name = p.Title(Owner.Gi, Loc.I.Lang, Owner.Technical);
                if (name == null) continue;
                // Both sides are normalized the same way and compared ordinally, so the match does
                // not depend on the UI culture.
                if (look.Length > 0 && GameIndex.Normalize(name).IndexOf(look, StringComparison.Ordinal) < 0) continue;
                rows.Add(new WorldKnownVm { P = p, Owner = this, Name = name, Line = StashPoint.Show(p.X, p.Y) });
            }
            // Sorting happens after the filter and before the cap, so the first 40 matches by name
            // are shown, not the first 40 in catalogue order.
            foreach (WorldKnownVm k in rows.OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase).Take(40))
                Known.Add(k);
            Raise("NoKnown");
        }

        public ICommand KnownCmd
        {
            get
            {
                // A new command on each read; it toggles the list and is enabled once data exists,
                // even data that failed to load.
                return new Cmd(() => Picking = !Picking, () => Owner.Data != null);
            }
        }

        public void PickPlace(WorldKnownVm k)
        {
            Picking = false;
            // The field is set before PointText so the Update it triggers measures in automatic
            // mode. The source is written after, because that Update (moved = true) sets it to
            // "map". When Update stored no place, no source is written.
            zAuto = true;
            PointText = StashPoint.Show(k.P.X, k.P.Y);
            JObject place = Owner.Rec.Obj("place");
            if (place != null) place["source"] = "known:" + k.P.Sid;
            Log.Info("world sheet: known place " + k.P.Sid);
            RaiseAll();
        }

        /// <summary>Refills the list's labels for a changed local language, and
        /// redraws the schematic's hover text the same way.</summary>
        public void Relocalize()
        {
            FillKnown();
            Draw();
            RaiseAll();
        }
    }

    /// <summary>
    /// The shared shell of the creation sheets: the load on opening, the
    /// steps, the refusal a following step watches, and the save through the
    /// shared world operations.
    /// </summary>
    public abstract class WorldSheetVm : Bindable, IRelocalize
    {
        protected readonly MainVm main;
        public readonly GameIndex Gi;
        public readonly JObject Rec;
        protected readonly bool isNew;
        string problem;

        /// <summary>The record kind this sheet creates.</summary>
        public abstract string Kind { get; }
        public abstract int Steps { get; }

        public WorldPlaceVm Place { get; protected set; }
        protected int step = 1;

        /// <summary>Refuses another record a stable sid the schema names —
        /// null where the kind takes none, or where the schema says nothing.</summary>
        protected virtual Func<string, bool> FactionTaken()
        {
            return null;
        }

        protected WorldSheetVm(MainVm m, JObject existing, Func<Project, JObject> make)
        {
            main = m;
            // Gi is taken once at opening; a later index change in the session does not reach this
            // sheet.
            Gi = m.S.Index;
            isNew = existing == null;
            // The edited record is a copy made by a round trip through text, so cancelling leaves
            // the project's record as it was.
            Rec = existing != null ? (JObject)Json.Parse(Json.Compact(existing))
                : make(m.S.Project ?? Project.Create("WorldDraft", "", "", ""));
            // Null when nothing is cached yet; Start then loads.
            Data = WorldLoad.Cached(Gi);
        }

        /// <summary>Loads the data when it is not cached yet, or goes straight on.</summary>
        protected void Start()
        {
            if (Data == null) Load();
            else AfterData();
            Log.Info(Kind + " sheet opened" + (isNew ? "" : " for " + Rec.Str("id")));
        }

        async void Load()
        {
            loading = true;
            RaiseMany("Loading", "NotLoading");
            Session ses = main.S;
            // The read runs off the UI thread; the await resumes on the WPF context, so AfterData
            // touches bindings there. A failure becomes a load with Error set, so LoadFailed turns
            // true and AfterData still runs.
            try { Data = await Task.Run<WorldLoad>(() => WorldLoad.Get(ses)); }
            catch (Exception ex) { Data = new WorldLoad { Error = ex.Message }; }
            loading = false;
            AfterData();
        }

        /// <summary>Runs once the reads are in — redrawn from data that arrived too late.</summary>
        protected virtual void AfterData()
        {
            // The place is measured again here because heights and known places need the spawns,
            // which may have arrived after the step was built.
            if (Place != null) { Place.Update(false); Place.FillKnown(); }
            Refresh();
            RaiseAll();
            Cmd.Requery();
        }

        public WorldData Wd { get { return Data == null ? null : Data.Wd; } }
        public SpawnPosIndex Spawns { get { return Data == null || Data.Places == null ? null : Data.Places.Spawns; } }
        public bool IsNew { get { return isNew; } }
        bool loading;
        public bool Loading { get { return loading; } }
        public bool NotLoading { get { return !loading; } }
        public bool LoadFailed { get { return !loading && Data != null && Data.Error != null; } }

        /// <summary>The advanced-user setting: the technical field names and ids are
        /// shown only when wanted.</summary>
        public bool Technical { get { return main.Technical; } }

        public bool Tagged
        {
            get { return WorldGates.Tagged(Gi == null ? null : Gi.GateView, Kind); }
        }

        public WorldLoad Data;
        public Project ProjectOrNull { get { return main.S.Project; } }
        public Project P { get { return main.S.Project ?? Project.Create("WorldDraft", "", "", ""); } }
        public virtual string Title { get { return Loc.Get(WorldOps.KindKey(Kind)); } }

        public int Step { get { return step; } }
        public bool IsStep1 { get { return step == 1; } }
        public bool IsStep2 { get { return step == 2; } }
        public bool IsStep3 { get { return step == 3; } }
        public bool IsStep4 { get { return step == 4; } }
        /// <summary>
        /// Steps before the current one read "done", the current one "current", the rest get no
        /// tone.
        /// </summary>
        string Tone(int n) { return n < step ? "done" : n == step ? "current" : ""; }
        public string Tone1 { get { return Tone(1); } }
        public string Tone2 { get { return Tone(2); } }
        public string Tone3 { get { return Tone(3); } }
        public string Tone4 { get { return Tone(4); } }
        /// <summary>
        /// When editing an existing record with more than one step, every step counts as last, so
        /// save is offered at any step.
        /// </summary>
        public bool IsLast { get { return step == Steps || (!isNew && Steps > 1); } }
        public bool NotLast { get { return step < Steps; } }
        public string FinishLabel { get { return Loc.Get(isNew ? "own.add" : "own.save"); } }
        public readonly ObservableCollection<WorldNoteVm> Notes = new ObservableCollection<WorldNoteVm>();
        public ObservableCollection<WorldNoteVm> NoteList { get { return Notes; } }

        /// <summary>Whether the step may move on; a kind overrides it for its own steps.</summary>
        protected virtual bool CanNextAt(int s) { return true; }
        public bool CanNext { get { return !loading && CanNextAt(step); } }

        /// <summary>Everything a save would check.</summary>
        protected virtual string Validate(Project p)
        {
            return WorldOps.Problem(Gi, Wd, p, Rec, Gi == null ? null : Gi.GateView, OtherCells());
        }

        /// <summary>The other AIO cells the realm check measures against — only the
        /// one kind that places more than one has any.</summary>
        protected virtual System.Collections.Generic.IList<string[]> OtherCells()
        {
            return null;
        }

        public string Refusal
        {
            get
            {
                if (loading || Data == null) return null;
                string why = Validate(P);
                // Ignored checks only hide the line; CanFinish still runs Validate, so the save
                // stays disabled until they pass.
                return why != null && !IgnoredWhile(why) ? Loc.Get(why) : null;
            }
        }

        /// <summary>Checks that fail while a step is the one typing the value — the
        /// empty name while the drafter writes it — are not the save's business yet.</summary>
        protected virtual bool IgnoredWhile(string why)
        {
            return why == "world.name.empty" || why == "stash.point.bad";
        }

        public bool CanFinish
        {
            get
            {
                Project p = main.S.Project;
                // A missing project does not block; Finish asks for one first.
                return !loading && Data != null && Wd != null && (p == null || !p.ReadOnly) && Validate(P) == null;
            }
        }

        /// <summary>Called by a step's own view-model when what it watches changes;
        /// only the shared commands are re-evaluated here.</summary>
        public void PlaceChanged() { Refresh(); }

        public virtual void Refresh()
        {
            RaiseMany("CanNext", "CanFinish", "Refusal");
            Cmd.Requery();
        }

        protected void FillNotes(IEnumerable<WorldNote> notes)
        {
            Notes.Clear();
            foreach (WorldNote n in notes) Notes.Add(new WorldNoteVm { N = n });
        }

        /// <summary>Redraws the whole step rule.</summary>
        protected void RaiseSteps()
        {
            RaiseMany("Step", "IsStep1", "IsStep2", "IsStep3", "IsStep4", "Tone1", "Tone2", "Tone3", "Tone4", "IsLast", "NotLast");
            Refresh();
        }

        public ICommand NextCmd
        {
            get
            {
                return new Cmd(() => { step++; Log.Info(Kind + " sheet: step " + step); OnStep(); RaiseSteps(); }, () => step < Steps && CanNext);
            }
        }

        public ICommand BackCmd
        {
            get
            {
                return new Cmd(() => { step--; OnStep(); RaiseSteps(); }, () => step > 1);
            }
        }

        /// <summary>Runs whenever the step changes; a kind overrides it.</summary>
        protected virtual void OnStep() { }

        /// <summary>Straight to a step — for the step the list sits on.</summary>
        public void GoTo(int s)
        {
            // A step outside the range is clamped: GoTo(7) with 4 steps lands on 4, and GoTo(0) on
            // 1.
            step = Math.Max(1, Math.Min(Steps, s));
            OnStep();
            RaiseSteps();
        }

        public string Problem { get { return problem; } }
        public bool HasProblem { get { return problem != null; } }

        public ICommand CancelCmd
        {
            get
            {
                return new Cmd(() => { Log.Info(Kind + " sheet closed without saving"); Closed(false); });
            }
        }

        protected virtual void Closed(bool saved)
        {
            main.Dialog = null;
        }

        public ICommand FinishCmd
        {
            get { return new Cmd(Finish, () => CanFinish); }
        }

        /// <summary>The save: reserve the id, check, commit the record through the
        /// world operations, write, and prepare the project.</summary>
        public void Finish()
        {
            if (main.S.Project == null)
            {
                WorldSheetVm keep = this;
                // EnsureProject may replace the dialog, so this sheet is put back before Finish
                // runs again with the new project.
                main.EnsureProject(() => { main.Dialog = keep; keep.Finish(); });
                return;
            }
            Project p = main.S.Project;
            if (p.ReadOnly || main.Editor == null) return;
            if (isNew)
            {
                // A new record gets its id only at save, and is validated with it; its sids are
                // dropped so the commit assigns them.
                Rec["id"] = p.ReserveRecordId();
                Rec.Remove("sids");
            }
            string bad = Validate(p);
            if (bad != null)
            {
                problem = Loc.Get(bad);
                RaiseMany("Problem", "HasProblem");
                return;
            }
            // The snapshot is taken before Commit, so the editor's undo restores the state before
            // the save. A ZmsException returns before the record is written or the edit committed.
            Snapshot snap = Snapshot.Of(p);
            try { WorldOps.Commit(p, Gi, Wd, null, Rec, FactionTaken(), Kind == "scene" ? Core.World.SceneOps.ProjectIds(main.S.ProjectsDir, p) : null); }
            catch (ZmsException ex) { problem = ex.Message; RaiseMany("Problem", "HasProblem"); return; }
            p.UpsertRecord(Rec);
            Core.Records.OwnEdit.Prepare(p, Gi);
            JObject args = new JObject();
            args["name"] = WorldOps.Title(Gi, p, Rec, Loc.I.Lang);
            main.Editor.Commit(snap, isNew ? "addworld" : "changeworld", args, null);
            Log.Info((isNew ? "world record added: " : "world record saved: ")
                + Rec.Str("kind") + " " + Rec.Str("id") + " " + Json.Compact(Rec.Obj("sids")));
            main.Toast("done", isNew ? "world.added" : "world.saved", new object[] { args.Str("name") }, null, null, "world");
            main.ProjectChanged();
            Closed(true);
        }

        public ICommand RemoveCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    string name = WorldOps.Title(Gi, main.S.Project, Rec, Loc.I.Lang);
                    string id = Rec.Str("id");
                    JObject live = main.S.Project.FindRecord(id);
                    // A live record that leaves state, is built and is not already off is offered
                    // switching off instead of removal; that branch returns, so no remove action
                    // is added.
                    bool off = live != null && WorldOps.LeavesState(live) && live.Bool("built", false)
                        && !SafeRemoval.IsOff(live);
                    MessageVm q = new MessageVm
                    {
                        TitleKey = "world.remove.act",
                        TextKey = "world.remove.confirm",
                        TextArgs = new object[] { name },
                        Kind = "warn",
                        Id = "worldremove",
                    };
                    q.Text2Key = off
                        ? "world.remove.offtext"
                        : SafeRemoval.IsOff(live) ? "world.remove.forever"
                        : WorldOps.LeavesState(Rec) ? "world.remove.state" : null;
                    q.Text2Tone = "caution";
                    // Cancel reopens this sheet as the dialog.
                    q.Actions.Add(new ActionVm("ui.act.cancel", () => { main.Dialog = this; }, "WorldRemoveNo"));
                    if (off)
                    {
                        q.Actions.Add(new ActionVm("world.remove.off", () =>
                        {
                            Project p = main.S.Project;
                            Snapshot snap = Snapshot.Of(p);
                            // The record is read from the project at click time, not from the
                            // sheet's copy, so unsaved edits in the sheet are not written.
                            JObject cur = p.FindRecord(id);
                            cur["off"] = true;
                            p.UpsertRecord(cur);
                            Core.Records.OwnEdit.Prepare(p, Gi);
                            JObject args = new JObject();
                            args["name"] = name;
                            main.Editor.Commit(snap, "changeworld", args, null);
                            Log.Info("world record switched off (kept as a stub): " + id);
                            main.Dialog = null;
                            main.Toast("done", "world.offdone", new object[] { name }, null, null, "world");
                            main.ProjectChanged();
                        }, "WorldRemoveOff", "primary"));
                        main.ShowMessage(q);
                        return;
                    }
                    q.Actions.Add(new ActionVm("world.remove.act", () =>
                    {
                        Project p = main.S.Project;
                        Snapshot snap = Snapshot.Of(p);
                        // Removal is committed with a snapshot taken first, so it can be undone.
                        p.RemoveRecord(id);
                        Core.Records.OwnEdit.Prepare(p, Gi);
                        JObject args = new JObject();
                        args["name"] = name;
                        main.Editor.Commit(snap, "removeworld", args, null);
                        Log.Info("world record removed: " + id);
                        main.Dialog = null;
                        main.Toast("done", "world.removed", new object[] { name }, null, null, "world");
                        main.ProjectChanged();
                    }, "WorldRemoveYes", "danger"));
                    main.ShowMessage(q);
                }, () => !isNew && main.S.Project != null && !main.S.Project.ReadOnly);
            }
        }

        /// <summary>Refills every identification string for a changed local language:
        /// the place schematic, each note, the refusal.</summary>
        public virtual void Relocalize()
        {
            if (Place != null) Place.Relocalize();
            Refresh();
            foreach (WorldNoteVm n in Notes) n.RaiseAll();
            RaiseAll();
        }

        /// <summary>The title's problem as a localized line; an empty name is not
        /// reported here.</summary>
        protected static string TitleProblem(JObject rec, string field, bool required)
        {
            string bad = WorldTitle.Problem(rec, field, required);
            // An empty name gives null here, like no problem, so it is never shown as an error by
            // this helper.
            return bad == "world.name.empty" ? null : bad == null ? null : Loc.Get(bad);
        }
    }

    /// <summary>One row in the guide sheet: a guide that can be picked, named and
    /// checked through the owning sheet.</summary>
    public sealed class GuideRowVm : Bindable
    {
        public GuideInfo G;
        public GuideSheetVm Owner;
        public string Name { get { return Owner.GuideLabel(G); } }
        public string Tech { get { return G.Sid + " · " + G.Key; } }

        public bool Picked
        {
            get { return Owner.IsPicked(G); }
            set { Owner.SetPicked(G, value); }
        }

        /// <summary>The controlled-check id: a checkbox without one reads to a tester
        /// as three identical rows in the accessibility tree. The sid is unique.</summary>
        public string AutoId { get { return "GuidePick:" + G.Sid; } }

        public void Update()
        {
            RaiseAll();
        }
    }
}
