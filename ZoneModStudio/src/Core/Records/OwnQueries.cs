using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
	/// <summary>pure queries over the project's records — no I/O here</summary>
	public static class RecordLayer
	{
		/// <summary>One Studio layer file per project — package it as studio:&lt;modKey&gt;:&lt;sid&gt; so its
		/// sids clash with no other mod and hide under the mod's remaining loads</summary>
		public static string StudioRef(Project p, OwnRecord r)
		{
			// Example: mod key "m" and sid "own_x" give "studio:m:own_x".
			return "studio:" + p.ModKey + ":" + r.Sid;
		}
		/// <summary>What would this record's record set say RIGHT NOW: an item record set
		/// with every cross-record link overlaid — the gun's lines in the magazine and in the holding
		/// places' stock — else the donor's set; null when neither can be built</summary>
		public static CfgNode Tree(Project p, GameIndex gi, OwnRecord r)
		{
			// A JSON round trip gives a deep copy, so planning never touches the live project.
			var sub = new Project { Data = (JObject)Json.Parse(Json.Compact(p.Data)) };
			List<object> l = sub.ListRaw("records", true);
			// The copy keeps only this record, plus its own ammo below, each with an empty where
			// list, so the plan covers just these.
			l.Clear();
			var root = (JObject)Json.Parse(Json.Compact(r.Raw));
			root["where"] = new List<object>();
			l.Add(root);
			// The weapon's own ammo records go in too, so the gun's lines in the magazine are part
			// of the plan.
			if (WeaponSpec.IsWeapon(r))
				foreach (string own in WeaponSpec.AmmoTypes(r) ?? new List<string>())
				{
					string id = WeaponSpec.OwnId(own);
					JObject rc = id == null ? null : p.FindRecord(id);
					// Ammo ids that don't resolve in the project are skipped.
					if (rc == null) continue;
					var ar = (JObject)Json.Parse(Json.Compact(rc));
					ar["where"] = new List<object>();
					l.Add(ar);
				}
			// the cross-record overlay lives in the project-level planning, tree or no tree
			OwnPlannedRoot p0 = NewRecords.Plan(sub, gi).Roots.Find(x => x.Role == "item" && x.RecordId == r.Id);
			// Only this record's item root counts. No such root gives null.
			return p0 == null ? null : RecordCheck.Apply(p0.Base, p0.Node);
		}
		/// <summary>Did what the record is built on change underneath it</summary>
		public static string State(GameIndex gi, OwnRecord r, out string note)
		{
			note = null;
			Record d = OwnEdit.DonorRecord(gi, r);
			// A missing donor puts its root name into the note.
			if (d == null) { note = r.DonorRoot; return "missing"; }
			string stored = r.Donor.Str("binSha256"), now = gi.BinSha256(d.Layer, d.Group);
			// Fields are only compared when both hashes are known and differ. If the hash moved
			// but no edited field's vanilla value did, the state is "ok".
			if (stored != null && now != null && stored != now)
			{
				var changed = new List<string>();
				foreach (OwnFieldValue f in r.Fields)
				{
					string cur = OwnEdit.Vanilla(gi, r, f.Rec, f.Path);
					if (cur != null && f.Vanilla != null && !Num.Same(cur, f.Vanilla)) changed.Add(f.PathText + " " + f.Vanilla + " → " + cur);
				}
				note = string.Join("; ", changed.ToArray());
				return changed.Count > 0 ? "vanilla-changed" : "ok";
			}
			return "ok";
		}
		/// <summary>Project search: name in any language typed (case/accent-folded), plus the
		/// technical sid when the technical mode is on</summary>
		public static List<OwnRecord> Search(Project p, string query, bool technical)
		{
			var arr = new List<OwnRecord>();
			if (p == null || string.IsNullOrWhiteSpace(query)) return arr;
			// Names are matched after the same folding on both sides. The sid match uses the raw
			// trimmed query, case-insensitively and unfolded.
			string q = GameIndex.Normalize(query.Trim());
			foreach (JObject r in p.Records)
			{
				var o = new OwnRecord(r);
				if (o.Kind != "clone") continue;
				bool hit = false;
				foreach (string ln in new[] { "uk", "en" })
				{
					string n = o.Name(ln);
					if (!string.IsNullOrEmpty(n) && GameIndex.Normalize(n).IndexOf(q, StringComparison.Ordinal) >= 0) hit = true;
				}
				if (technical && o.Sid != null && o.Sid.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) hit = true;
				if (hit) arr.Add(o);
			}
			return arr;
		}
		/// <summary>Where an own record stands, one short line — name and where it is sold/kept
		/// </summary>
		public static string Line(GameIndex gi, OwnRecord r, string lang)
		{
			return Line(gi, null, r, lang);
		}
		/// <summary>where a project record is sold. Traders and the stashes that hold it; "nowhere" text when nowhere yet.</summary>
		public static string Where(Project p, JObject rec, string lang)
		{
			var parts = new List<string>();
			int t = WhereOps.Traders(rec).Count;
			if (t > 0) parts.Add(string.Format(Strings.Get(lang, "own.where.sold"), t.ToString(CultureInfo.InvariantCulture) + " " + Plural.Pick(lang, t, Strings.Get(lang, "own.forms.trader"))));
			if (p != null) foreach (StashRecord st in StashOps.Holding(p, rec.Str("id")))
					parts.Add(string.Format(Strings.Get(lang, "own.where.instash"), st.Title(lang)));
			return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : Strings.Get(lang, "own.where.nowhere");
		}
		public static string Line(GameIndex gi, Project p, OwnRecord r, string lang)
		{
			Record d = OwnEdit.DonorRecord(gi, r);
			string dn = d == null ? r.DonorRoot ?? "?" : d.Display(lang);
			if (WeaponSpec.IsWeapon(r) && gi != null)
				return string.Format(Strings.Get(lang, "wpn.line"), Quotes.Inner(r.Display(lang), lang), Quotes.Inner(dn, lang),
					WeaponKinds.CaliberLabel(WeaponSpec.EffectiveCaliber(gi, r), lang), WhereOrHint(p, r.Raw, lang));
			if (WeaponSpec.IsAmmo(r) && gi != null)
			{
				// The vanilla weapons for the calibre only count when the ammo fits a vanilla
				// chambering.
				int n = WeaponSpec.WeaponsListing(gi, p, r.Id).Count + (WeaponSpec.FitsVanilla(r) ? WeaponCatalog.Of(gi).WeaponsFor(gi, WeaponSpec.EffectiveCaliber(gi, r)).Count : 0);
				return string.Format(Strings.Get(lang, "ammo.line"), Quotes.Inner(r.Display(lang), lang), Strings.Get(lang, WeaponKinds.TypeKey(WeaponSpec.AmmoType(r))), n);
			}
			return string.Format(Strings.Get(lang, "own.line.item"), Quotes.Inner(r.Display(lang), lang), Quotes.Inner(dn, lang), Where(p, r.Raw, lang));
		}
		/// <summary>The designed count cue: nothing sells it and nothing holds it</summary>
		public static bool Nowhere(Project p, JObject rec)
		{
			return WhereOps.Traders(rec).Count == 0 && (p == null || StashOps.Holding(p, rec.Str("id")).Count == 0);
		}
		public static string WhereOrHint(Project p, JObject rec, string lang)
		{
			return Nowhere(p, rec) ? Strings.Get(lang, "own.check.nowhere") : Where(p, rec, lang);
		}
		/// <summary>Text markup guards typographic marks</summary>
		public static string Inner(string s)
		{
			// Guillemets become „ and “, so a name never carries the marks the line templates put
			// around it.
			return s == null ? null : s.Replace("«", "„").Replace("»", "“");
		}
		public static string AdditionLine(GameIndex gi, JObject rec, string lang)
		{
			Record d = WhereOps.AdditionItem(gi, rec);
			JObject o = rec.Obj("item");
			string dn = d == null ? (o == null ? "?" : o.Str("root")) : d.Display(lang);
			int n = WhereOps.Traders(rec).Count;
			string tr = n.ToString(CultureInfo.InvariantCulture) + " " + Plural.Pick(lang, n, Strings.Get(lang, "own.forms.trader"));
			return string.Format(Strings.Get(lang, "own.line.addition"), dn, tr);
		}
		/// <summary>One line of any addition — a weapon also names its calibre, which is what
		/// tells two addition spellings of one gun apart</summary>
		public static string AdditionLine(GameIndex gi, Project p, JObject rec, string lang)
		{
			string cal = WeaponSales.ForWeapon(p, rec, lang);
			// A null calibre falls back to the plain addition line.
			if (cal == null) return AdditionLine(gi, rec, lang);
			Record d = WhereOps.AdditionItem(gi, rec);
			JObject o = rec.Obj("item");
			string dn = d == null ? (o == null ? "?" : o.Str("root")) : d.Display(lang);
			int n = WhereOps.Traders(rec).Count;
			string tr = n.ToString(CultureInfo.InvariantCulture) + " " + Plural.Pick(lang, n, Strings.Get(lang, "own.forms.trader"));
			return string.Format(Strings.Get(lang, "own.line.addition.for"), Quotes.Inner(dn, lang), tr, Quotes.Inner(cal, lang));
		}
		/// <summary>The records in THIS project that sit on the donor at hand</summary>
		public static List<string> ProvenanceFor(Project p, Record vanilla, string lang)
		{
			var list = new List<string>();
			if (p == null || vanilla == null) return list;
			foreach (JObject rc in p.Records)
			{
				var r = new OwnRecord(rc);
				// Both root and layer must match, so the same root in another layer is not
				// counted.
				if (r.Kind == "clone" && r.DonorRoot == vanilla.Key && r.DonorLayer == vanilla.Layer)
					list.Add(r.Display(lang));
			}
			return list;
		}
	}

	/// <summary>Every sid has ONE owner: project records, the game, and other installed mods</summary>
	public sealed class SidHolder
	{
		public string Kind;
		public string Name;
		public string ProjectId;
		public string Sid;
		public string Describe(string lang)
		{
			switch (Kind)
			{
				case "game": return Strings.Format("own.sid.where.game", Name);
				case "project": return Strings.Format("own.sid.where.project", Name);
				case "own": return Strings.Get("own.sid.where.own");
				// Any kind other than game, project or own is shown as an installed mod.
				default: return Strings.Format("own.sid.where.mod", Name);
			}
		}
	}
}
