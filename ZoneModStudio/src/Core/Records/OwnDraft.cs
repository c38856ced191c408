using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>Step-by-step draft of an own item record cloned from a donor item.</summary>
    public sealed class OwnDraft
    {
        public readonly GameIndex Gi;
        public readonly Project P;
        /// <summary>
        /// May be null; SetDonor reads it when choosing a free type for a round.
        /// </summary>
        public SidUniverse Universe;

        /// <summary>The new record from the first donor pick on, or the record being edited ('id' untouched).</summary>
        public OwnRecord Rec { get; private set; }

        /// <summary>Why the last donor or shot pick was refused; null when it was accepted.</summary>
        public string Problem;

        /// <summary>The donor the current Raw copies — kept beside it so fields and text can read it.</summary>
        public Record Donor { get; private set; }

        /// <summary>How many pages the editor draws. A weapon adds the gear page; everything else has four.</summary>
        public int Steps => IsWeapon ? 5 : 4;
        /// <summary>
        /// Class is null before the first accepted donor pick, so the draft counts four steps until
        /// then.
        /// </summary>
        public bool IsWeapon => Class == "weapon";
        public bool IsAmmo => Class == "ammo";
        public int Step { get; private set; }
        public readonly bool IsNew;

        public OwnDraft(GameIndex gi, Project p, Record donor)
        {
            Gi = gi; P = p; IsNew = true;
            Step = 1;
            if (donor != null) SetDonor(donor);
        }

        /// <summary>Edit an existing own record. Opens on the given page.</summary>
        public OwnDraft(GameIndex gi, Project p, OwnRecord existing, int step)
        {
            Gi = gi; P = p; IsNew = false;
            // The JSON round-trip gives a separate copy, so nothing here touches the project's
            // record before Commit.
            Rec = new OwnRecord((JObject)ZoneModStudio.Core.Text.Json.Parse(ZoneModStudio.Core.Text.Json.Compact(existing.Raw)));
            Donor = OwnEdit.DonorRecord(gi, Rec);
            // Steps depends on Class, which needs Rec, so the clamp to 1..Steps comes after Rec is
            // set.
            Step = Math.Max(1, Math.Min(Steps, step));
        }

        /// <summary>Why this record cannot be the donor behind a new item; null when it can.</summary>
        public static string Refusal(GameIndex gi, Record r) => OwnDonors.Refusal(gi, r);

        /// <summary>Pick or repeat the open item's donor; the text keeps what was typed. When both names are
        /// empty they get the donor's prefill. false → <see cref="Problem"/>.</summary>
        public bool SetDonor(Record r)
        {
            var why = Refusal(Gi, r);
            if (why != null) { Problem = why; return false; }
            if (!IsNew && Rec != null && Rec.Frozen) { Problem = "own.frozen"; return false; }
            Problem = null;

            // Names and descriptions are read before Rec is replaced by the fresh clone, so a
            // repeated donor pick keeps the typed text.
            string uk = Rec == null ? "" : Rec.Name("uk"), en = Rec == null ? "" : Rec.Name("en");
            string dUk = Rec == null ? "" : Rec.Desc("uk"), dEn = Rec == null ? "" : Rec.Desc("en");
            // An id is reserved only on the first pick; later picks and edits keep the record's
            // id.
            string id = Rec == null ? P.ReserveRecordId() : Rec.Id;
            Rec = OwnRecord.NewClone(id, OwnDonors.ClassOf(Gi, r), r,
                Gi.BinSha256(r.Layer, r.Group), null);
            // The prefill applies only when both names are empty; one typed name blocks it for
            // both languages.
            if (string.IsNullOrEmpty(uk) && string.IsNullOrEmpty(en))
            {
                uk = Prefill(r, "uk", Rec.Class);
                en = Prefill(r, "en", Rec.Class);
            }
            Rec.SetText("uk", uk, dUk);
            Rec.SetText("en", en, dEn);
            Donor = r;
            if (Rec.Class == "ammo")
            {
                // A round takes the first free type on its caliber and that type's default projectile.
                string cal = WeaponSpec.EffectiveCaliber(Gi, Rec);
                var types = WeaponSpec.FreeTypes(Gi, P, Universe, cal, Rec.Id);
                var a = Rec.Raw.Ensure("ammo");
                // With no free type on the caliber, the type is null and the projectile falls back
                // to the "Default" type's.
                a["type"] = types.Count > 0 ? types[0] : null;
                a["projectile"] = WeaponEdit.DefaultProjectile(Gi, Rec, types.Count > 0 ? types[0] : "Default");
                a["fitsVanilla"] = false;
            }
            return true;
        }

        /// <summary>Key of the round the last shot change rebased onto; null otherwise.</summary>
        public string ShotRebased { get; private set; }

        /// <summary>Put the open round on a rifled-shot projectile. The donor's own shot is an edit in place.
        /// Another shot re-picks that shot's base round as donor and carries over the type, the projectile,
        /// the vanilla fit, the elem, the placement, the sid and the cost, weight and pack values.
        /// false when the shot cannot be taken; <see cref="Problem"/> then carries the reason.</summary>
        public bool SetShot(string projectile)
        {
            // Only caliber A012 takes rifled shots; this refusal leaves Problem as it was.
            if (Rec == null || !IsAmmo || WeaponSpec.EffectiveCaliber(Gi, Rec) != "A012")
                return false;
            // The shot that belongs to the donor's own fraction is changed in place, without
            // re-cloning.
            if (projectile == WeaponCatalog.ShotProjectile(WeaponCatalog.Fraction(OwnEdit.DonorTree(Gi, Rec))))
            {
                WeaponEdit.SetProjectile(Rec, projectile);
                return true;
            }
            var donor = WeaponCatalog.Of(Gi).ShotBase(Gi, projectile);
            if (donor == null || !IsNew && Rec.Frozen)
            {
                Problem = Rec.Frozen ? "own.frozen" : "ammo.shot.bad";
                return false;
            }
            // SetDonor clones the shot's base round; the values kept from the old round are written back on top.
            var prev = (JObject)ZoneModStudio.Core.Text.Json.Parse(ZoneModStudio.Core.Text.Json.Compact(Rec.Raw));
            // The type is read now, since SetDonor overwrites it with the first free type.
            string type = WeaponSpec.AmmoType(Rec);
            // When SetDonor refuses, Problem is already set and the record is unchanged.
            if (!SetDonor(donor.R))
                return false;
            var a = Rec.Raw.Ensure("ammo");
            var was = prev.Obj("ammo") ?? new JObject();
            a["type"] = type;
            a["projectile"] = projectile;
            a["fitsVanilla"] = was.Bool("fitsVanilla", false);
            if (was.Str("elem") != null) a["elem"] = was.Str("elem");
            if (prev.Arr("where") != null) Rec.Raw["where"] = ZoneModStudio.Core.Text.Json.Parse(ZoneModStudio.Core.Text.Json.Compact(prev.Arr("where")));
            if (prev.Str("sid") != null) Rec.Sid = prev.Str("sid");
            var busy = new OwnRecord(prev);
            foreach (var v in busy.Fields)
            {
                var d = OwnFields.Get(v.FieldId);
                // Only cost, weight and pack values are carried over; every other field keeps the
                // new donor's value.
                if (d == null || d.Id != "item.cost" && d.Id != "item.weight" && d.Id != "ammo.pack") continue;
                try { OwnEdit.Set(Gi, Rec, d, v.Rec, v.Number); }
                catch (ZmsException) { /* a value the new round refuses keeps its default */ }
            }
            ShotRebased = donor.R.Key;
            return true;
        }

        /// <summary>The default for a new name, from the donor's display name and the class.</summary>
        public static string Prefill(Record r, string lang) => Prefill(r, lang, null);
        public static string Prefill(Record r, string lang, string cls)
        {
            string disp = (r.Display(lang) ?? r.Key ?? "").Trim();
            string tmpl = Strings.Get(lang,
                cls == "weapon" ? "own.prefill.weapon" :
                cls == "ammo" ? "own.prefill.ammo" : "own.prefill");
            // The template's "{0}" (3 chars) is not counted, so the whole name stays within 48
            // chars. A 13-char template leaves room 38. At least one donor char is kept even when
            // room drops below 1.
            int room = 48 - Math.Max(0, tmpl.Length - 3);
            if (disp.Length > room) disp = disp.Substring(0, Math.Max(1, room)).TrimEnd();
            string s = string.Format(tmpl, disp);
            // A prefill that fails the name check becomes empty rather than invalid.
            return OwnText.Problem(s, true) == null ? s : ""; // empty is allowed, broken is not
        }

        /// <summary>null before the first accepted donor pick.</summary>
        public string Class => Rec?.Class;
        /// <summary>The donor exists only in the DLC layer.</summary>
        public bool DonorIsDlc => Donor != null && Donor.Layer == "dlc1" && Gi.Get("base", Donor.Group, Donor.Key) == null;

        /// <summary>Name or description text; empty when there is no record.</summary>
        public string Text(string lang, bool name) => Rec == null ? "" : (name ? Rec.Name(lang) : Rec.Desc(lang)) ?? "";
        public void SetText(string lang, bool name, string value)
        {
            if (Rec == null) return;
            // Rec.SetText writes name and description together, so the half not being changed is
            // read back and passed as is.
            var n = name ? value : Text(lang, true);
            var d = name ? Text(lang, false) : value;
            Rec.SetText(lang, n, d);
        }
        public string TextProblem(string lang, bool name) => OwnText.Problem(Text(lang, name), name);

        /// <summary>Fills an empty English name or description with the transliterated Ukrainian one.</summary>
        public void FillTranslit()
        {
            // The English name is always filled from the Ukrainian one, even when that is empty.
            // The description is filled only when a Ukrainian one exists.
            if (Text("en", true).Trim().Length == 0) SetText("en", true, Translit.ToLatin(Text("uk", true)));
            if (Text("en", false).Trim().Length == 0 && Text("uk", false).Length > 0)
                SetText("en", false, Translit.ToLatin(Text("uk", false)));
        }

        /// <summary>Whether the name and description keys carry the quest prefix.</summary>
        public bool QuestPrefix => Rec != null && OwnText.EffectiveQuestPrototype(OwnEdit.DonorTree(Gi, Rec), Rec);
        public string[] PreviewKeys(string sid)
        {
            string pre = OwnText.Prefix(QuestPrefix);
            return new[] { OwnText.NameKey(pre, sid), OwnText.DescKey(pre, sid) };
        }

        public bool CanNext
        {
            get
            {
                switch (Step)
                {
                    case 1: return Rec != null && Donor != null && Refusal(Gi, Donor) == null;
                    case 2: return TextProblem("uk", true) == null && TextProblem("en", true) == null
                                && TextProblem("uk", false) == null && TextProblem("en", false) == null;
                    // Ammo checks its gear here because only a weapon has the extra gear page.
                    case 3: return Problem == null && (!IsAmmo || GearProblem == null);
                    case 4: return IsWeapon && Problem == null && GearProblem == null;
                    default: return false;
                }
            }
        }
        /// <summary>The gear problem, key-shaped; null when there is none or no record.</summary>
        public string GearProblem => Rec == null ? null : WeaponSpec.Problem(Gi, P, Rec);
        public bool CanFinish
        {
            get
            {
                // CanNext reads Step, so each earlier page is checked by moving Step there and
                // restoring it afterwards. The last page is not checked.
                int at = Step; bool ok = true;
                // Every page before the last one must pass.
                for (int s = 1; s <= Steps - 1 && ok; s++) { Step = s; ok = CanNext; }
                Step = at; return ok;
            }
        }

        /// <summary>
        /// The last page never advances; Commit ends the draft instead.
        /// </summary>
        public bool Next() { if (Step >= Steps || !CanNext) return false; Step++; return true; }
        public bool Back() { if (Step <= 1) return false; Step--; return true; }
        public void GoTo(int step) { Step = Math.Max(1, Math.Min(Steps, step)); }

        public void SetValue(OwnFieldDef d, string rec, double stored)
            => OwnEdit.Set(Gi, Rec, d, rec, stored);
        public void ResetValue(OwnFieldDef d, string rec)
            => OwnEdit.Reset(Gi, Rec, d, rec);

        /// <summary>Lower-case labels of the active effect forks, plus the explosion when it is active.</summary>
        public List<string> ForkLabels(string lang)
        {
            var labels = new List<string>();
            if (Rec == null) return labels;
            var active = OwnEdit.ActiveForks(Rec);
            foreach (var e in OwnEdit.Effects(Gi, Rec))
                if (active.Contains(e.Rec))
                    labels.Add(EffectLabel(e, lang));
            if (active.Contains("explosion")) labels.Add(Strings.Get(lang, "own.group.explosion").ToLowerInvariant());
            return labels;
        }

        public string EffectLabel(OwnPart e, string lang)
        {
            string text = null;
            if (e.NameKey != null && Gi != null) text = Gi.Loc(lang).Get(e.NameKey);
            // The fallback label numbers effects from 1, so Index 0 reads as effect 1.
            if (string.IsNullOrEmpty(text)) text = string.Format(Strings.Get(lang, "own.group.effect.n"), e.Index + 1);
            return text.ToLowerInvariant();
        }

        /// <summary>Validates the whole record, gives it a fresh sid if it has none, stages it in the project
        /// and returns the saved copy. When a universe is known, an ammo pair or any sid of the record that it
        /// already holds is refused.</summary>
        public OwnRecord Commit(SidUniverse u)
        {
            if (!CanFinish) throw new ZmsException("E21", Problem ?? "own.incomplete");
            if (string.IsNullOrEmpty(Rec.Sid))
            {
                // Sids are compared case-insensitively, so a sid that differs only in case counts
                // as taken.
                var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var o in P.Records) { var s = o.Str("sid"); if (s != null) mine.Add(s); }
                // A candidate sid is refused when the project, the save universe, or the base or
                // dlc1 item prototypes already hold it.
                Rec.Sid = OwnSid.MakeItem(P.Id, Rec.Name("en"), Rec.Name("uk"), s =>
                    mine.Contains(s) || (u != null && u.Taken(s)) || Gi.Get("base", "ItemPrototypes", s) != null
                    || Gi.Get("dlc1", "ItemPrototypes", s) != null);
                OwnEdit.SyncForks(Gi, Rec);
            }
            // Forks are synced on every commit, after the sid is settled.
            OwnEdit.SyncForks(Gi, Rec);
            // A round that fits vanilla weapons needs an elem.
            if (IsAmmo && WeaponSpec.FitsVanilla(Rec) && string.IsNullOrEmpty(WeaponSpec.AmmoElem(Rec)))
                Rec.Raw.Ensure("ammo")["elem"] = "Z" + OwnSid.Hex6(P.Id) + "_a" + P.NextCounter("ammoelem").ToString(CultureInfo.InvariantCulture);
            var gear = GearProblem;
            // These three gear problem keys map to their own error codes; any other problem is
            // reported as E21.
            if (gear == "err.E52.title")
            {
                var pk = WeaponCatalog.PairKey(WeaponSpec.EffectiveCaliber(Gi, Rec), WeaponSpec.AmmoType(Rec));
                throw new ZmsException("E52", Rec.Display(Strings.Lang)) { Args = AmmoClash.Args(Gi, pk, Rec.Id) };
            }
            if (gear == "err.E53.title") throw new ZmsException("E53", Rec.Display(Strings.Lang));
            if (gear == "err.E54.title")
                throw new ZmsException("E54", Rec.Display(Strings.Lang));
            if (gear != null) throw new ZmsException("E21", gear);
            // No other round in the save may already hold this caliber and type.
            if (u != null && IsAmmo)
            {
                var pk = WeaponCatalog.PairKey(WeaponSpec.EffectiveCaliber(Gi, Rec), WeaponSpec.AmmoType(Rec));
                // A pair already held in the save is refused even when the project's own gear
                // check passed.
                if (u.AmmoPairs.TryGetValue(pk, out var held))
                    throw new ZmsException("E52", pk + ": " + held.Describe(Strings.Lang))
                        { Args = AmmoClash.Args(pk, Rec.Id, held) };
            }
            // Every sid the record writes, its own and each active fork's, is looked up in its own
            // group.
            if (u != null) foreach (var s in SidsOf(Rec))
            {
                var holder = u.Find(s[0], s[1]);
                if (holder != null) throw new ZmsException("E40", s[1] + ": " + holder.Describe(Strings.Lang));
            }
            // The record is stored first so that Prepare sees it.
            P.UpsertRecord(Rec.Raw);
            OwnEdit.Prepare(P, Gi);
            return Rec;
        }

        /// <summary>Group and sid of every sid a finished record writes — its own sid plus each active fork's.</summary>
        public static List<string[]> SidsOf(OwnRecord r)
        {
            // The first entry is always the record's own sid under ItemPrototypes.
            var l = new List<string[]> { new[] { "ItemPrototypes", r.Sid } };
            var active = OwnEdit.ActiveForks(r);
            foreach (var b in active)
            {
                var f = r.Fork(b);
                l.Add(new[] { WeaponKinds.GroupOf(b), f.Str("sid") });
            }
            return l;
        }
    }
}
