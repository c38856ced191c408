using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
	/// <summary>Launch A — the in-memory editing half. Create a clone; read the vanilla values under each
	/// field; set/reset one (all its occurrences at once) honoring the lock, range and integer rules of
	/// the design; keep the weapon-fork UI bars consistent. Nothing is written to disk here (B does).</summary>
	public static class OwnEdit
	{
		/// <summary>Refuse a record another mod already clones or one
		/// already shadowed by a loose file (E41), then draw a fresh own_… and clone its donor.</summary>
		public static OwnRecord Create(Project p, GameIndex gi, Record donor, string uk, string en,
			SidUniverse u)
		{
			// The refusal comes before a sid is drawn, so a refused donor never uses up a name or
			// a record id.
			string refusal = OwnDonors.Refusal(gi, donor);
			if (refusal != null) throw new ZmsException("E41", refusal + ": " + (donor == null ? "?" : donor.Key), null);
			string cls = OwnDonors.ClassOf(gi, donor);
			// The candidate sid must be free in three places: this project's own records, the
			// wider sid universe and the base ItemPrototypes group. The set is case-insensitive,
			// so a sid that differs only in case counts as taken.
			var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (JObject r in p.Records)
			{
				string s = r.Str("sid");
				if (s != null) mine.Add(s);
			}
			string sid = OwnSid.MakeItem(p.Id, en, uk,
				text => mine.Contains(text) || (u != null && u.Taken(text)) || (gi != null && gi.Get("base", "ItemPrototypes", text) != null));
			// The donor's binary hash is stored here so that State can later tell whether the
			// donor changed underneath the clone.
			var record = OwnRecord.NewClone(p.ReserveRecordId(), cls, donor, gi.BinSha256(donor.Layer, donor.Group), sid);
			record.SetText("uk", uk, "");
			record.SetText("en", en, "");
			return record;
		}
		public static Record DonorRecord(GameIndex gi, OwnRecord r)
		{
			return gi == null || r.DonorLayer == null ? null : gi.Get(r.DonorLayer, r.DonorGroup, r.DonorRoot);
		}
		public static CfgNode DonorTree(GameIndex gi, OwnRecord r)
		{
			Record d = DonorRecord(gi, r);
			return d == null ? null : (CfgNode)gi.Tree(d);
		}
		/// <summary>The donor's own effects, exactly those.</summary>
		public static List<OwnPart> Effects(GameIndex gi, OwnRecord r)
		{
			var list = new List<OwnPart>();
			Record d = DonorRecord(gi, r);
			CfgNode ev = d == null ? null : (CfgNode)gi.Tree(d);
			if (ev == null) return list;
			List<string> sids = OwnDonors.EffectSids(ev);
			for (int i = 0; i < sids.Count; i++)
			{
				Record er = OwnDonors.EffectRecord(gi, d.Layer, sids[i]);
				CfgNode et = er == null ? null : (CfgNode)gi.Tree(er);
				string loc = et == null ? null : et.Leaf("LocalizationSID");
				list.Add(new OwnPart
				{
					Rec = "effect:" + i.ToString(CultureInfo.InvariantCulture),
					Index = i,
					Record = er,
					Tree = et,
					NameKey = string.IsNullOrEmpty(loc) ? null : "sid_effects_" + loc + "_name"
				});
			}
			return list;
		}
		public static OwnPart Explosion(GameIndex gi, OwnRecord r)
		{
			Record d = DonorRecord(gi, r);
			CfgNode ev = d == null ? null : (CfgNode)gi.Tree(d);
			string sid = ev == null ? null : ev.Leaf("ExplosionPrototypeSID");
			Record er = d == null ? null : OwnDonors.ExplosionRecord(gi, d.Layer, sid);
			return er == null ? null : new OwnPart { Rec = "explosion", Record = er, Tree = gi.Tree(er) };
		}
		public static CfgNode PartTree(GameIndex gi, OwnRecord r, string rec)
		{
			if (rec == "item") return DonorTree(gi, r);
			if (WeaponKinds.IsWeaponFork(rec))
			{
				WeaponInfo info = WeaponSpec.Info(gi, r);
				if (info == null) return null;
				switch (rec)
				{
					case "setup": return info.SetupTree;
					case "player": return info.AttrTree;
					case "playerDmg": return info.DmgTree;
					default: return info.MagTree;
				}
			}
			if (rec == "explosion")
			{
				OwnPart ex = Explosion(gi, r);
				return ex == null ? null : ex.Tree;
			}
			foreach (OwnPart p in Effects(gi, r)) if (p.Rec == rec) return p.Tree;
			return null;
		}
		/// <summary>The value the donor has right now — read at open, not at pack.</summary>
		public static string Vanilla(GameIndex gi, OwnRecord r, string rec, IList<string> path)
		{
			CfgNode t = PartTree(gi, r, rec);
			CfgNode n = t == null ? null : t.Find(path);
			// Only a leaf has a value. A path that ends on a block gives null, and Set reports
			// that as E24, the same as a path that does not exist.
			return n != null && n.Kids == null ? n.Value : null;
		}
		/// <summary>The clone's overlay value if there is one, else the donor's.</summary>
		public static string Current(GameIndex gi, OwnRecord r, string rec, params string[] path)
		{
			OwnFieldValue f = r.Field(rec, path);
			return f != null ? f.Value : Vanilla(gi, r, rec, path);
		}
		/// <summary>Set one field (every occurrence of it). The integer check runs on every set — hand-edited
		/// JSON can't sneak a 11.5; an amount outside the range refuses the one record, not the whole
		/// application. A lock partner moves by the same fraction.</summary>
		public static void Set(GameIndex gi, OwnRecord r, OwnFieldDef d, string rec, double stored)
		{
			foreach (string[] path in PathsOf(d))
			{
				string vanilla = Vanilla(gi, r, rec, path);
				if (vanilla == null) throw new ZmsException("E24", rec + "/" + string.Join("/", path), null);
				if (stored < d.Min || stored > d.Max)
					throw new ZmsException("E21", d.Id + " = " + stored.ToString(CultureInfo.InvariantCulture) +
						" is outside " + d.Min.ToString(CultureInfo.InvariantCulture) + "…" + d.Max.ToString(CultureInfo.InvariantCulture), null);
				string kind = OwnFields.KindFor(d, vanilla);
				if (kind == "int" && stored != Math.Floor(stored)) throw new ZmsException("E06", d.Id + ": whole number expected", null);
				// A value equal to vanilla removes the override instead of storing it, so the
				// record only ever holds real differences. The compare is exact, so 11.0 against
				// "11" counts as equal.
				if (ValueLexer.Scalar(vanilla) == stored) r.RemoveField(rec, path);
				else r.SetField(rec, path, kind, stored, vanilla, d.Id);
			}
			// Order matters. The partner is set first, the bars are derived next from the values
			// just written, and the forks are synced last because they mirror whatever fields now
			// exist.
			if (d.LinkRec != null) SetLinked(gi, r, d, stored);
			if (WeaponSpec.IsWeapon(r)) UpdateBars(gi, r);
			SyncForks(gi, r);
		}
		/// <summary>Locks: the partner is edited in the same proportion, or not at all. When the
		/// partner would end at its vanilla value, its override goes.</summary>
		static void SetLinked(GameIndex gi, OwnRecord r, OwnFieldDef d, double stored)
		{
			string primary = Vanilla(gi, r, d.Rec, d.Path);
			string partner = Vanilla(gi, r, d.LinkRec, d.LinkPath);
			if (partner == null) return;
			// A missing primary vanilla reads as 0, and that takes the plain-copy branch below.
			double pr = ValueLexer.Scalar(primary ?? "0");
			double pa = ValueLexer.Scalar(partner);
			// A same-value lock only holds while both vanilla values agree. Otherwise the partner
			// is left at vanilla instead of being forced to match.
			if (d.LinkSame && Math.Abs(pa - pr) > 1e-9) { r.RemoveField(d.LinkRec, d.LinkPath); return; }
			// Example: primary vanilla 100, partner vanilla 50, new value 120 gives a partner of
			// 50·120/100 = 60. A zero primary cannot give a ratio, so the partner takes the new
			// value as is.
			double want = pr == 0 ? stored : Math.Round(pa * stored / pr, d.LinkSame ? 6 : 4);
			OwnFieldDef dp = OwnFields.Get(d.LinkId);
			// A partner that lands back on its vanilla value loses its override, as in Set.
			if (pa == want) r.RemoveField(d.LinkRec, d.LinkPath);
			else r.SetField(d.LinkRec, d.LinkPath, OwnFields.KindFor(dp, partner), want, partner, d.LinkId);
		}
		/// <summary>The two UI bars (in the weapon's own «Damage UI» UX): they show other numbers than
		/// the damage and rate values, so they follow them — proportionally when the donor shows the pair.
		/// Derived after every change to a damage/rate value or a mode; only a real, non-vanilla value is
		/// kept as an override (a kept vanilla override would over-pin the weapon to its current parts).</summary>
		public static void UpdateBars(GameIndex gi, OwnRecord r)
		{
			string[] uiDmg = { "DamageUI" }, uiRate = { "RateOfFireUI" };
			// A weapon without the UI bars must keep no bar overrides, so any left from an earlier
			// state are dropped.
			if (!WeaponSpec.UiBars(r))
			{
				r.RemoveField("playerDmg", uiDmg);
				r.RemoveField("playerDmg", uiRate);
				return;
			}
			// Damage bar ratio = current/vanilla BaseDamage. No BaseDamage override means no
			// ratio, and the bar goes back to vanilla.
			Bar(gi, r, uiDmg, "weapon.damageUI",
				r.Field("playerDmg", new[] { "BaseDamage" }) != null
					? (double?)Ratio(Vanilla(gi, r, "playerDmg", new[] { "BaseDamage" }),
						Current(gi, r, "playerDmg", new[] { "BaseDamage" }))
					: null);
			// The rate ratio is inverted: vanilla/current FireInterval, because a shorter interval
			// means faster fire. Example: 0.10 → 0.08 gives 1.25.
			Bar(gi, r, uiRate, "weapon.rateUI",
				r.Field("setup", new[] { "FireInterval" }) != null
					? (double?)Ratio(Current(gi, r, "setup", new[] { "FireInterval" }),
						Vanilla(gi, r, "setup", new[] { "FireInterval" }))
					: null);
		}
		static double Ratio(string over, string under)
		{
			double u = ValueLexer.Scalar(under ?? "0"), o = ValueLexer.Scalar(over ?? "0");
			// A zero or missing first value returns 1, so the bar stays as the donor has it and
			// there is no division by zero.
			return o == 0 ? 1 : u / o;
		}
		static void Bar(GameIndex gi, OwnRecord r, string[] path, string id, double? ratio)
		{
			string donor = Vanilla(gi, r, "playerDmg", path);
			// With no donor bar, or no change to follow, no override is kept.
			if (donor == null || ratio == null) { r.RemoveField("playerDmg", path); return; }
			// The bar is clamped to 0.05…1.0 and rounded to 2 places. Example: donor 0.6 × 1.25 =
			// 0.75, while donor 0.9 × 1.25 = 1.125 becomes 1.0.
			double want = Math.Round(Math.Max(0.05, Math.Min(1.0, ValueLexer.Scalar(donor) * ratio.Value)), 2);
			// If clamping and rounding bring the bar back to the donor's value, the override goes.
			if (Math.Abs(want - ValueLexer.Scalar(donor)) < 1e-9) { r.RemoveField("playerDmg", path); return; }
			r.SetField("playerDmg", path, OwnFields.KindFor(OwnFields.Get(id), donor), want, donor, id);
		}
		/// <summary>Back to the donor: one field line, or (whole path list) nothing of that field at all.</summary>
		public static void Reset(GameIndex gi, OwnRecord r, OwnFieldDef d, string rec)
		{
			// Every occurrence goes, and so does the lock partner. Nothing is kept for the partner
			// even if it had been set on its own.
			foreach (string[] path in PathsOf(d)) r.RemoveField(rec, path);
			if (d.LinkRec != null) r.RemoveField(d.LinkRec, d.LinkPath);
			if (WeaponSpec.IsWeapon(r)) UpdateBars(gi, r);
			SyncForks(gi, r);
		}
		/// <summary>Every place one UI value lives: its path, the ValueMax of a pair, and a second path if any.</summary>
		public static List<string[]> PathsOf(OwnFieldDef d)
		{
			// The main path is always first. A pair adds ValueMax, and PairPath adds one more
			// path, so Set and Reset touch all of them together.
			var paths = new List<string[]> { d.Path };
			if (d.Pair) paths.Add(new[] { "ValueMax" });
			if (d.PairPath != null) paths.Add(d.PairPath);
			return paths;
		}
		/// <summary>The fork block always mirrors the parts the record edits, its identity rows
		/// are the ones the parts have at the moment of writing, and unused forks are marked off.</summary>
		public static void SyncForks(GameIndex gi, OwnRecord r)
		{
			// Weapons and ammo have their own fork rules. The generic sync below only covers
			// effects and the explosion.
			if (WeaponSpec.IsWeapon(r) || WeaponSpec.IsAmmo(r)) { WeaponSpec.SyncForks(gi, r); return; }
			JObject forks = r.Raw.Ensure("forks");
			var active = new HashSet<string>(StringComparer.Ordinal);
			// "item" is the clone itself, not a fork. Every other rec with at least one field
			// makes its fork active.
			foreach (OwnFieldValue f in r.Fields) if (f.Rec != "item") active.Add(f.Rec);
			foreach (string rec in active)
			{
				JObject block = forks.Obj(rec);
				if (block == null) { block = new JObject(); forks[rec] = block; }
				// A fork sid, once given, is kept. It is only drawn when the block has none and
				// the record has a sid.
				if (block.Str("sid") == null && !string.IsNullOrEmpty(r.Sid))
				{
					int i;
					// "effect:" is 7 characters, so "effect:2" gives effect fork 2. A rec that
					// does not parse falls back to the record sid plus "_F".
					block["sid"] = rec == "explosion" ? OwnSid.ExplosionFork(r.Sid) :
						int.TryParse(rec.Substring(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? OwnSid.EffectFork(r.Sid, i) : r.Sid + "_F";
				}
				OwnPart part = null;
				if (gi != null)
				{
					if (rec == "explosion") part = Explosion(gi, r);
					else foreach (OwnPart e in Effects(gi, r)) if (e.Rec == rec) part = e;
				}
				// Donor key and pack are rewritten on every sync, so the block names the part as
				// it is now.
				if (part != null && part.Record != null) { block["donor"] = part.Record.Key; block["pack"] = part.Record.Pack; }
				block.Remove("off");
			}
			// The keys are copied first because the blocks are changed while looping. Forks with
			// no fields are marked off, not deleted, and 235 clears the mark when they come back.
			foreach (string rec in new List<string>(forks.Keys))
				if (!active.Contains(rec)) forks.Obj(rec)["off"] = true;
		}
		/// <summary>The forks frozen by this record, in the order they stand.</summary>
		public static List<string> ActiveForks(OwnRecord r)
		{
			var list = new List<string>();
			JObject forks = r.Forks;
			if (forks == null) return list;
			foreach (string rec in forks.Keys)
			{
				JObject b = forks.Obj(rec);
				// A block that is absent or marked off is not active. The list keeps the order of
				// the forks object.
				if (b != null && !b.Bool("off", false)) list.Add(rec);
			}
			return list;
		}
		/// <summary>Which packs the project's records will need at install: for now, DLC1.
		/// An item whose whereabouts or whose own donor is dlc1-only, with some donor evidence for it.</summary>
		public static List<string> NeedsPacks(Project p, GameIndex gi)
		{
			var packs = new List<string>();
			foreach (JObject rr in p.Records)
			{
				bool dlc = false;
				if (gi != null)
				{
					foreach (WhereEntry w in WhereOps.Traders(rr))
					{
						Record tr = TraderTargets.Trader(gi, w.Pack, w.Trader);
						// A dlc1 trader counts when it can't be found at all or exists only in the
						// DLC.
						dlc |= w.Layer == "dlc1" && (tr == null || TraderTargets.DlcOnly(gi, tr));
					}
					if (rr.Str("kind") == "addition") dlc |= TraderTargets.DlcOnly(gi, WhereOps.AdditionItem(gi, rr));
					if (rr.Str("kind") == "stash") dlc |= StashOps.NeedsDlc(gi, p, rr);
				}
				if (dlc && !packs.Contains("DLC1")) packs.Add("DLC1");
				// The pack checks above run for every record kind. Only clones go on to the donor
				// checks.
				var own = new OwnRecord(rr);
				if (own.Kind != "clone") continue;
				Record d = OwnEdit.DonorRecord(gi, own);
				// A dlc1 donor only counts when base has no record with the same root. Without an
				// index, the layer alone decides.
				bool donor = own.DonorLayer == "dlc1" && (gi == null || gi.Get("base", own.DonorGroup, own.DonorRoot) == null);
				// When the donor is gone, its parts can't be looked up, so only the donor's own
				// layer counts.
				if (d != null)
				{
					foreach (OwnPart part in OwnEdit.Effects(gi, own))
						if (own.HasFieldsFor(part.Rec) && part.Record != null && part.Record.Layer == "dlc1" && gi.Get("base", part.Record.Group, part.Record.Key) == null) donor = true;
					OwnPart ex = own.HasFieldsFor("explosion") ? OwnEdit.Explosion(gi, own) : null;
					if (ex != null && ex.Record.Layer == "dlc1" && gi.Get("base", ex.Record.Group, ex.Record.Key) == null) donor = true;
					donor |= WeaponNeedsDlc(gi, p, own);
				}
				if (donor && !packs.Contains("DLC1")) packs.Add("DLC1");
			}
			// the world's additions may need the pack too
			if (gi != null && !packs.Contains("DLC1") && ZoneModStudio.Core.World.WorldKinds.Any(p))
			{
				var wd = ZoneModStudio.Core.World.WorldData.Of(gi);
				bool dlc = ZoneModStudio.Core.World.WorldPlanner.NeedsDlc(p, wd);
				// The full plan only runs when the index has a dlc1 layer. A plan that throws is
				// read as "no pack needed".
				if (!dlc && wd != null && gi.Layers().Contains("dlc1"))
				{
					// only those a DLC1 donor could serve (a base find always wins)
					try { dlc = ZoneModStudio.Core.World.WorldPlanner.Plan(new RecordPlan { ModKey = p.ModKey }, p, gi, null); }
					catch (ZmsException) { dlc = false; }
				}
				if (dlc) packs.Add("DLC1");
			}
			// The list is empty or holds only "DLC1", at most once.
			return packs;
		}
		/// <summary>Would THIS weapon need DLC1 at install? A weapon whose parts, built-in
		/// attachments or chosen magazine are dlc1-only; an ammo is DLC1 only when a vanilla chambering
		/// it fits is dlc1-only.</summary>
		public static bool WeaponNeedsDlc(GameIndex gi, Project p, OwnRecord r)
		{
			if (WeaponSpec.IsAmmo(r))
			{
				// Ammo that fits no vanilla chambering never pulls in the pack.
				if (!WeaponSpec.FitsVanilla(r)) return false;
				foreach (Record su in WeaponCatalog.Of(gi).SetupsOf(WeaponSpec.EffectiveCaliber(gi, r)))
					if (WeaponKinds.DlcOnly(gi, su)) return true;
				return false;
			}
			WeaponInfo info = WeaponSpec.Info(gi, r);
			// A weapon with a refusal, or with no info, is not counted.
			if (info == null || info.Refusal != null) return false;
			if (info.DlcOnly(gi) || (WeaponSpec.MagMode(r) == "own" && WeaponKinds.DlcOnly(gi, info.Mag))) return true;
			var offered = WeaponSpec.Offered(gi, info);
			foreach (WBuiltin b in WeaponSpec.Builtins(r))
			{
				WElem e = WeaponSpec.Find(offered, b.Attach, b.Socket);
				if (e != null && e.DlcOnly) return true;
				// A built-in attachment also needs the pack when its rail partner is DLC-only.
				WElem partner = e == null ? null : WeaponSpec.RailPartner(gi, e);
				if (partner != null && partner.DlcOnly) return true;
			}
			if (WeaponSpec.MagMode(r) == "game")
			{
				WElem m = WeaponSpec.Find(WeaponSpec.Magazines(gi, info), WeaponSpec.MagGame(r), null);
				if (m != null && m.DlcOnly) return true;
			}
			return false;
		}
	public static void Prepare(Project p, GameIndex gi)
	{
		// Without an index or records, NeedsPacks is left as it was.
		if (gi != null && p.RecordCount > 0) p.NeedsPacks = NeedsPacks(p, gi);
	}
	}
}
