/*
 * Support code for the own-items sheet and the mod cards. OwnOps gathers the code universe from
 * installed mods and freezes clones, and OwnLineVm.For turns a project's raw records into card
 * lines whose commands call back into MainVm. OwnBaseHitVm and OwnFieldRowVm are donor choices and
 * editable field rows that keep a reference to their OwnSheetVm and report picks, edits and
 * problems to it. A field row keeps the typed text apart from the stored value: each edit parses
 * the text, converts it from display to stored units, writes it to the sheet's draft, then
 * notifies the sheet. OwnUi parses typed numbers and reads the paks of other installed mods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm
{
    /// <summary>Helpers for the own-items sheet: the code universe, freezing clones, number text and glyphs.</summary>
    public static class OwnOps
    {
        /// <summary>The code universe for the own-items checks: what the mods on this install already
        /// take.</summary>
        public static SidUniverse Universe(Session s)
        {
            // With no install root, both the mods folder and the registry stay null, and the
            // universe comes from the index, the project and the projects folder alone. A registry
            // read that throws ZmsException is logged and gathering goes on without it.
            string mods = s.InstallRoot == null ? null : GameWriteGate.ModsDir(s.InstallRoot);
            JObject registry = null;
            try { registry = s.InstallRoot == null ? null : s.MakeInstaller().GameRegistry(); }
            catch (ZmsException e) { Log.Warn("own items: the install registry was not read: " + e.Message); }
            // The decoders are disposed once Gather returns; u is returned from inside the using
            // block.
            using (DecoderSet ds = new DecoderSet())
            {
                SidUniverse u = SidUniverse.Gather(s.Index, s.Project, mods, s.ProjectsDir, registry, ds);
                // Mods that could not be read are only logged; the universe is still returned.
                if (u.Unread.Count > 0) Log.Warn("own items: some mods could not be read for the code check: " + string.Join(", ", u.Unread.ToArray()));
                return u;
            }
        }

        /// <summary>
        /// A null or read-only project gives false. Otherwise Frozen is set on every clone record
        /// that lacks it, and the result is true if at least one was set by this call.
        /// </summary>
        public static bool Freeze(Project p) // true if a clone got frozen now
        {
            bool any = false;
            if (p == null || p.ReadOnly) return false;
            foreach (JObject r in p.Records)
            {
                OwnRecord o = new OwnRecord(r);
                if (o.Kind == "clone" && !o.Frozen) { o.Frozen = true; any = true; }
            }
            return any;
        }

        public static string Num(double v) { return Fmt.Grouped(v); } // grouped, locale decimals

        public static string ClassLabel(string cls)
        {
            // A null class gives empty text; any other value is looked up as "own.class." plus the
            // class.
            if (cls == null) return "";
            return Loc.Get("own.class." + cls);
        }

        public static string Glyph(string cls) // the shared theme glyph for the class
        {
            // Any unlisted class, null included, gets the generic box glyph.
            switch (cls)
            {
                case "consumable": return "K.Medkit";
                case "artifact": return "K.Artefact";
                case "grenade": return "K.Grenade";
                case "armour": return "K.Armor";
                case "weapon": return "K.Rifle";
                case "ammo": return "K.Ammo";
                default: return "K.Box";
            }
        }

        /// <summary>The row glyph: pistols get their own art.</summary>
        public static string Glyph(GameIndex gi, Record donor, string cls)
        {
            // Only a weapon with both an index and a donor is looked up. A Pistol slot gets
            // K.Pistol; any other slot, or no weapon info, gets K.Rifle.
            if (cls == "weapon" && gi != null && donor != null)
            {
                WeaponInfo w = WeaponInfo.Of(gi, donor);
                return w != null && w.SlotType == "Pistol" ? "K.Pistol" : "K.Rifle";
            }
            return Glyph(cls);
        }
    }

    /// <summary>One lookup hit: where the pack already has what the user named, and what it holds
    /// there.</summary>
    public sealed class OwnHitVm : Bindable
    {
        public string Name { get; set; }
        public string Line { get; set; }
        public string Tip { get; set; }
        public ICommand OpenCmd { get; set; }
        public bool IsWeapon { get; set; }
        public string ModelLabel { get; set; }
        public string ModelTip { get; set; }
        public ICommand ModelCmd { get; set; }
        public bool HasModel { get; set; }
        public ICommand DropCmd { get; set; }
    }

    /// <summary>One line on a mod card: one thing the mod adds.</summary>
    public sealed class OwnLineVm : Bindable
    {
        /// <summary>clone, stash, world, addition or model.</summary>
        public string Kind { get; set; } = "clone";

        public string Text { get; set; }
        public string Tip { get; set; }
        public string Tone { get; set; } // caution or null

        public bool IsCaution { get { return Tone == "caution"; } }
        public ICommand OpenCmd { get; set; }

        /// <summary>The lines for everything the project adds.</summary>
        public static List<OwnLineVm> For(MainVm main, Project proj)
        {
            List<OwnLineVm> o = new List<OwnLineVm>();
            // No project or no loaded index gives an empty list. The current flag lets commands
            // run only for the project open in the session.
            if (proj == null || main.S.Index == null) return o;
            bool current = proj == main.S.Project;
            foreach (JObject raw in proj.Records)
            {
                // id is declared inside the loop, so each command lambda captures its own record's
                // id.
                string id = raw.Str("id");
                string k = raw.Str("kind");
                // Kinds are checked in order: stash, addition, world kinds, then clones. Records
                // of any other kind are skipped.
                if (k == "stash")
                {
                    StashRecord sr = new StashRecord(raw);
                    o.Add(new OwnLineVm { Text = StashOps.Line(proj, sr, Loc.I.Lang), Tip = main.Technical ? sr.SpawnSid : null, Kind = "stash",
                        OpenCmd = new Cmd(() => main.OpenStash(id), () => current && main.Dialog == null) });
                    continue;
                }
                if (k == "addition")
                {
                    // The addition's item may not resolve. Then the tip is null and the open
                    // command stays disabled.
                    Record ar = WhereOps.AdditionItem(main.S.Index, raw);
                    o.Add(new OwnLineVm { Text = RecordLayer.AdditionLine(main.S.Index, proj, raw, Loc.I.Lang), Tip = main.Technical && ar != null ? ar.Key : null, Kind = "addition",
                        OpenCmd = new Cmd(() => main.OpenWhere(ar), () => current && ar != null && main.Dialog == null) });
                    continue;
                }
                if (WorldKinds.Is(k))
                {
                    // The technical tip takes the first non-null of name, sid, then the sids
                    // entries loc, spawn, lair and record.
                    JObject wsids = raw.Obj("sids");
                    o.Add(new OwnLineVm { Text = WorldOps.Line(main.S.Index, proj, raw, Loc.I.Lang), Tip = main.Technical ? (raw.Str("name") ?? raw.Str("sid") ?? (wsids != null ? (wsids.Str("loc") ?? wsids.Str("spawn") ?? wsids.Str("lair") ?? wsids.Str("record")) : null)) : null, Kind = "world",
                        OpenCmd = new Cmd(() => main.OpenWorld(id), () => current && main.Dialog == null) });
                    continue;
                }
                OwnRecord r = new OwnRecord(raw);
                if (r.Kind != "clone") continue;
                // A weapon clone that RecordLayer.Nowhere reports for this project gets the
                // caution tone.
                o.Add(new OwnLineVm { Text = RecordLayer.Line(main.S.Index, proj, r, Loc.I.Lang),
                    Tone = WeaponSpec.IsWeapon(r) && RecordLayer.Nowhere(proj, raw) ? "caution" : null,
                    Tip = main.Technical ? r.Sid : null,
                    OpenCmd = new Cmd(() => main.OpenOwnRecord(id, 2), () => current && main.Dialog == null) });
                // A model line follows its clone only when the model asset id resolves in the
                // project. Opening it also needs ModelRefusal to return null.
                string mid = r.ModelAssetId;
                JObject ma = mid == null ? null : proj.FindAsset(mid);
                if (ma != null) o.Add(new OwnLineVm { Text = Loc.F("wmodel.line.short", RightsGate.FileOf(ma)), Tip = main.Technical ? mid : null, Kind = "model", OpenCmd = new Cmd(() => main.OpenModelFor(id), () => current && main.Dialog == null && main.ModelRefusal(r) == null) });
            }
            return o;
        }
    }

    /// <summary>One donor to pick from, with the reason it is refused, if any.</summary>
    public sealed class OwnBaseHitVm : Bindable
    {
        private readonly OwnSheetVm sheet;
        public readonly Record R;
        public readonly string Refusal;

        public OwnBaseHitVm(OwnSheetVm s, Record r, string refusal)
        { sheet = s; R = r; Refusal = refusal; }

        public string Name { get { return R.Display(Loc.I.Lang); } }
        /// <summary>The short family line, or the reason it cannot serve.</summary>
        public string Line { get { return Refusal == null ? sheet.DonorLine(R) : Loc.Get(Refusal); } }
        public bool IsRefused { get { return Refusal != null; } }
        public bool IsDlc { get { return R.Layer == "dlc1"; } }
        public string Tech { get { return R.Key; } }

        public string Automation { get { return Name + ". " + Line; } }
        /// <summary>
        /// Each read makes a new command that hands this hit to the sheet.
        /// </summary>
        public ICommand PickCmd { get { return new Cmd(() => sheet.Pick(this)); } }
    }

    /// <summary>One editable field, shaped for the grid: the display number, its range, what the donor
    /// holds, and whether this record has moved it off that value.</summary>
    public sealed class OwnFieldRowVm : Bindable
    {
        private readonly OwnSheetVm sheet;
        public readonly OwnFieldDef Def;
        public readonly string Rec;
        /// <summary>
        /// When set, this key replaces the field definition's own label.
        /// </summary>
        public string LabelKey; // a fixed key, localized on display
        private string input;

        public OwnFieldRowVm(OwnSheetVm s, OwnFieldDef d, string rec)
        {
            sheet = s;
            Def = d;
            Rec = rec;
            // The text box starts from the current stored value, converted to display units.
            input = Shown(CurrentStored);
        }

        public string Label { get { return LabelKey != null ? Loc.Get(LabelKey) : Def.Label(Loc.I.Lang); } }
        public string AutoId { get { return "OwnField:" + Rec + ":" + Def.Id; } }
        public string DecName { get { return Loc.F("ui.field.dec", Label); } }
        public string IncName { get { return Loc.F("ui.field.inc", Label); } }
        /// <summary>The raw vanilla text.</summary>
        public string VanillaRaw { get { return OwnEdit.Vanilla(sheet.Gi, sheet.Draft.Rec, Rec, Def.Path); } }
        /// <summary>The stored value as display text.</summary>
        private string Shown(double stored) { return OwnOps.Num(OwnFields.ToDisplay(Def, stored)); }
        /// <summary>
        /// A missing vanilla or current text counts as 0.
        /// </summary>
        public double VanillaStored { get { return ValueLexer.Scalar(VanillaRaw ?? "0"); } }
        public double CurrentStored { get { return ValueLexer.Scalar(OwnEdit.Current(sheet.Gi, sheet.Draft.Rec, Rec, Def.Path) ?? "0"); } }


        /// <summary>
        /// True whenever the draft holds an override for this field, even one equal to the vanilla
        /// value.
        /// </summary>
        public bool Changed { get { return sheet.Draft.Rec.Field(Rec, Def.Path) != null; } }

        /// <summary>The donor's own text for this field.</summary>
        public string Original { get { return Shown(VanillaStored); } }
        /// <summary>A note shown with the row; set by the sheet.</summary>
        public string Hint { get; set; }
        public bool HasHint { get { return !string.IsNullOrEmpty(Hint); } }

        /// <summary>Before to now, when something differs; else null.</summary>
        public string DiffText { get { return Changed ? Fmt.Diff(OwnFields.ToDisplay(Def, VanillaStored), OwnFields.ToDisplay(Def, CurrentStored)) : null; } }
        public bool HasDiff { get { return Changed; } }

        /// <summary>
        /// Set returns false for unchanged text, so retyping the same text does not apply it again.
        /// </summary>
        public string Input { get { return input; } set { if (!Set(ref input, value)) return; Apply(); } }

        private string problem;
        public string Problem { get { return problem; } }
        public bool HasProblem { get { return problem != null; } }
        public string Limits { get { double lo, hi; OwnFields.DisplayRange(Def, out lo, out hi); return Loc.F("own.f.limits", OwnOps.Num(lo), OwnOps.Num(hi)); } }

        private void Apply()
        {
            double val;
            string issue;
            // Text is parsed as a whole number only when the field has no converter and its
            // structure kind is int; otherwise decimals are accepted.
            string structKind = OwnFields.KindFor(Def, VanillaRaw);
            double lo, hi;
            OwnFields.DisplayRange(Def, out lo, out hi);
            if (!NumberInput.TryParse(input ?? "", Def.Converter == null && structKind == "int" ? "int" : "float", Loc.I.Lang, out val, out issue))
            { SetProblem(Loc.F("own.f.bad", OwnOps.Num(lo), OwnOps.Num(hi))); return; }
            // The display value is converted to stored units before it is written. The magazine
            // field is the exception: its display value, rounded, goes to SetOwnMagazine.
            double stored = OwnFields.FromDisplay(Def, val);
            try
            {
                if (Def.Id == "weapon.magazine") sheet.SetOwnMagazine((int)Math.Round(val));
                else sheet.Draft.SetValue(Def, Rec, stored);
                SetProblem(null);
            }
            catch (ZmsException) { SetProblem(Loc.F("own.f.bad", OwnOps.Num(lo), OwnOps.Num(hi))); }
            // The diff flags are raised and the sheet notified after success or after a rejected
            // write, but not after a parse failure, which returns earlier.
            RaiseMany("DiffText", "HasDiff", "Changed");
            sheet.FieldsChanged();
        }

        private void SetProblem(string p)
        {
            problem = p; RaiseMany("Problem", "HasProblem");
            // The sheet is told each row's problem state, so it can track rows with bad input.
            sheet.RowProblem(this, p != null);
        }

        public ICommand ResetCmd
        {
            get
            {
                // Reset drops the override, then writes the field behind Input directly so that
                // Apply does not run again, and refreshes every binding.
                return new Cmd(() =>
                {
                    sheet.Draft.ResetValue(Def, Rec);
                    input = Shown(CurrentStored);
                    SetProblem(null);
                    RaiseAll(); sheet.FieldsChanged();
                }, () => Changed || HasProblem); // a marked-bad text is a change still being made: Reset takes it back too
            }
        }

        /// <summary>Re-echoes the number and the range in the current language.</summary>
        public void Relocalize()
        {
            // Any unsaved typed text is replaced by the stored value in the new language's number
            // format; Problem is left as it was.
            input = Shown(CurrentStored);
            RaiseAll();
        }
    }

    /// <summary>
    /// A titled group of field rows with an optional fork note. Only SetFork raises change notices,
    /// so assigning Title or ForkLine directly does not refresh bindings.
    /// </summary>
    public sealed class OwnGroupVm : Bindable
    {
        public string Title;
        /// <summary>A note shown under the title once set.</summary>
        public string ForkLine;
        public string TitleText { get { return Title; } }
        public string ForkText { get { return ForkLine; } }
        public bool HasFork { get { return !string.IsNullOrEmpty(ForkLine); } }
        public ObservableCollection<OwnFieldRowVm> RowList { get { return Rows; } }
        public void SetFork(string line)
        {
            ForkLine = line;
            RaiseMany("ForkText", "HasFork");
        }

        public readonly ObservableCollection<OwnFieldRowVm> Rows = new ObservableCollection<OwnFieldRowVm>();
    }

    /// <summary>Small helpers for the own-items window.</summary>
    public static class OwnUi
    {
        /// <summary>Whether the game index's gate view is tagged.</summary>
        public static bool Tagged(MainVm m)
        {
            // A null main or an unloaded index passes null to OwnGates.Tagged.
            return OwnGates.Tagged(m == null || m.S.Index == null ? null : m.S.Index.GateView);
        }

        /// <summary>Other installed mods' paks, read per pak.</summary>
        public static List<PakLeavesDetailed> Foreign(MainVm m)
        {
            List<PakLeavesDetailed> o = new List<PakLeavesDetailed>();
            string iroot = m.S.InstallRoot;
            if (iroot == null) return o;
            JObject reg = null;
            // A registry read failure is ignored and ForeignPaks gets null.
            try { reg = m.S.MakeInstaller().GameRegistry(); }
            catch (ZmsException) { /* the gate simply finds less */ }
            // The open project's pak name is its ModName plus "_P.pak", for example "Foo" gives
            // "Foo_P.pak"; with no project it is null.
            string own = m.S.Project == null ? null : m.S.Project.ModName + "_P.pak";
            foreach (string pak in OwnDoctor.ForeignPaks(GameWriteGate.ModsDir(iroot), reg, own))
                o.Add(ModLeaves.Cached(pak, () => new DecoderSet()));
            return o;
        }

        /// <summary>A typed number; ok is false for unreadable text.</summary>
        public static double ParseNumber(string text, out bool ok)
        {
            double v;
            string why;
            // When parsing fails, v is whatever TryParse left, so callers must check ok.
            ok = NumberInput.TryParse(text ?? "", "float", Loc.I.Lang, out v, out why);
            return v;
        }

        /// <summary>A typed whole number.</summary>
        public static int ParseInt(string text, out bool ok)
        {
            double v;
            string why;
            // Fractions and magnitudes of 2147483647 or more are refused. For example, "2.5" gives
            // ok false and 0, and "-7" gives -7.
            ok = NumberInput.TryParse(text ?? "", "int", Loc.I.Lang, out v, out why) && v == Math.Floor(v) && Math.Abs(v) < 2147483647.0;
            return ok ? (int)v : 0;
        }
    }
}
