/*
 * Handles faction relationships for two record kinds. A relations record lists faction pairs plus
 * an apply mode. A faction record defines a new faction with a parent and pairs against itself.
 * RelLevels converts named levels to numbers and back. RelOps reads and edits pairs, validates
 * records against game and project factions through parent chains, and assigns names and SIDs on
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
	/// <summary>
	/// Relationship levels: a relations record is a list of pairs plus one apply mode; a faction
	/// record holds its own pairs.
	/// </summary>
	public static class RelLevels
	{
		public static readonly string[] Ids = { "enemy", "dislike", "neutral", "friend" };
		public static readonly int[] Values = { -1000, -500, 0, 900 };
		public const int Self = 800;
		public const int MaxPairs = 20;

		public static int Value(string level)
		{
			var i = Array.IndexOf(Ids, level);
			// An unknown or null level counts as 0, the neutral value.
			return i >= 0 ? Values[i] : 0;
		}

		public static string Of(int value)
		{
			// The bands are: up to -800 is enemy, -799 to -201 is dislike, -200 to 200 is neutral
			// and above 200 is friend. So 300 reads as friend, even though Value("friend") is 900.
			if (value <= -800) return "enemy";
			if (value <= -201) return "dislike";
			return value > 200 ? "friend" : "neutral";
		}

		/// <summary>
		/// Clamps to -1000..1000 while the value is still a long, so 5000 becomes 1000 before the
		/// int cast.
		/// </summary>
		public static int Clamp(long v) { return (int)Math.Max(-1000, Math.Min(1000, v)); }
	}

	public sealed class RelEntry
	{
		public string A, B, Level;                // `A` is empty on a faction's own pairs
		public int? Exact;                        // set when the pair stores an exact value
		/// <summary>
		/// An exact value wins over the level. Exact 1500 gives 1000, while Level "dislike" with no
		/// exact value gives -500.
		/// </summary>
		public int Value { get { return Exact.HasValue ? RelLevels.Clamp(Exact.Value) : RelLevels.Value(Level); } }
	}

	public static class RelOps
	{
		public static List<RelEntry> Pairs(JObject rec)
		{
			var r = new List<RelEntry>();
			// A missing pairs array gives an empty list, and entries that are not objects are
			// skipped.
			foreach (var o in rec.Arr("pairs") ?? new List<object>())
			{
				var d = o as JObject;
				if (d == null) continue;
				var e = new RelEntry { A = d.Str("a"), B = d.Str("b"), Level = d.Str("level") };
				if (d.Has("value")) e.Exact = (int)d.Long("value", 0);
				r.Add(e);
			}
			return r;
		}

		public static void SetPair(JObject rec, string a, string b, string level)
		{
			var list = rec.Arr("pairs");
			if (list == null) { list = new List<object>(); rec["pairs"] = list; }
			for (var i = 0; i < list.Count; i++)
			{
				var d = list[i] as JObject;
				if (d == null) continue;
				var da = d.Str("a"); var db = d.Str("b");
				// A pair matches in either order, and only the first match is changed. A null
				// level removes it; otherwise the level is set and any exact value is dropped so
				// that the level takes effect.
				if ((da == a && db == b) || (da == b && db == a))
				{
					if (level == null) list.RemoveAt(i); else { d["level"] = level; d.Remove("value"); }
					return;
				}
			}
			if (level != null)
			{
				var d = new JObject();
				if (rec.Str("kind") != "faction") d["a"] = a;  // the faction's own identity is `name`
				d["b"] = b; d["level"] = level;
				list.Add(d);
			}
		}

		public static JObject NewRelations(Project p)
		{
			return new JObject { ["id"] = p.ReserveRecordId(), ["kind"] = "relations",
				["apply"] = "both", ["pairs"] = new List<object>() };
		}

		public static JObject NewFaction(Project p)
		{
			var r = new JObject { ["id"] = p.ReserveRecordId(), ["kind"] = "faction" };
			WorldTitle.Set(r, "label", "", "");
			r["parent"] = "Neutrals";
			r["pairs"] = new List<object>();
			return r;
		}

		/// <summary>The faction's ID = its game name: "Z", six hex digits of the project and a slug of
		/// its label. A stored name is kept; a taken one gets a number appended.</summary>
		public static string FactionName(Project p, JObject rec, Func<string, bool> taken)
		{
			var n = rec.Str("name");
			if (!string.IsNullOrEmpty(n)) return n;     // a repeat / an update keeps its ID
			var baseName = "Z" + OwnSid.Hex6(p.Id) + "_" + OwnSid.Slug(WorldTitle.Raw(rec, "label", "en"), WorldTitle.Raw(rec, "label", "uk"));
			// A null taken check accepts the base name as it is. Otherwise suffixes 2 to 99 are
			// tried in turn, so if the base is taken and base2 is free, base2 is returned.
			if (taken == null || !taken(baseName)) return baseName;
			for (var k = 2; k < 100; k++) { var alt = baseName + k.ToString(CultureInfo.InvariantCulture); if (!taken(alt)) return alt; }
			throw new ZmsException("E47", baseName);
		}

		// parent map of the project's own factions
		public static Dictionary<string, string> OwnParents(Project p)
		{
			// Maps each named own faction to its parent, ignoring case. Unnamed factions are
			// skipped, and a later duplicate name overwrites an earlier one.
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var f in p.RecordsOf("faction"))
				if (f.Str("name") != null) d[f.Str("name")] = f.Str("parent");
			return d;
		}

		// parent chain of a faction ID (the project's own first, then the game's;
		// unknown names: nothing but themselves)
		public static List<string> Chain(WorldData wd, Project p, string f)
		{
			var own = OwnParents(p);
			var r = new List<string>();
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var cur = f;
			// The list starts with f itself. The seen set stops the walk if parents form a loop,
			// and a null f gives an empty list.
			while (cur != null && seen.Add(cur))
			{
				r.Add(cur);
				string par;
				if (own.TryGetValue(cur, out par)) cur = par;
				else cur = (wd != null && wd.Parents.TryGetValue(cur, out par)) ? par : null;
			}
			return r;
		}

		public static bool Known(WorldData wd, Project p, string f)
		{
			return f == "Player" || (wd != null && wd.HasFaction(f)) || OwnParents(p).ContainsKey(f ?? "");
		}

		// checks one pair
		public static string PairProblem(WorldData wd, Project p, string a, string b)
		{
			// Checks run in this order, all ignoring case: empty or identical sides, then unknown
			// factions, then either side appearing in the other's parent chain.
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
				return "wrel.no.self";
			if (!Known(wd, p, a) || !Known(wd, p, b)) return "wrel.unknown";
			foreach (var anc in Chain(wd, p, a))
				if (string.Equals(anc, b, StringComparison.OrdinalIgnoreCase)) return "wrel.no.ancestor";
			foreach (var anc in Chain(wd, p, b))
				if (string.Equals(anc, a, StringComparison.OrdinalIgnoreCase)) return "wrel.no.ancestor";
			return null;
		}

		public static string Problem(WorldData wd, Project p, JObject rec)
		{
			var kind = rec.Str("kind");
			var pairs = Pairs(rec);
			// Checks run in a fixed order and the first problem found is returned, beginning with
			// the limit of 20 pairs.
			if (pairs.Count > RelLevels.MaxPairs) return "wrel.pairs.many";
			if (kind == "relations")
			{
				var at = rec.Str("apply");
				if (at != "new" && at != "current" && at != "both") return "wrel.apply.bad";
				if (pairs.Count == 0) return "wrel.pairs.none";
			}
			else
			{
				var t = WorldTitle.Problem(rec, "label", true);
				if (t != null) return t;
				var nm = rec.Str("name");
				// A stored name must be Z, then six lowercase hex digits, an underscore and 1 to
				// 32 letters, digits or underscores.
				if (nm != null && !System.Text.RegularExpressions.Regex.IsMatch(nm, "^Z[0-9a-f]{6}_[A-Za-z0-9_]{1,32}$")) return "fac.name.bad";
				var par = rec.Str("parent");
				// The parent must be a game faction that does not descend from Mutant. Without
				// world data it is always rejected.
				if (par == null || wd == null || !wd.HasFaction(par) || wd.Descends(par, "Mutant")) return "fac.parent.bad";
			}
			foreach (var e in pairs)
			{
				// On a faction record the left side is its own name, or the placeholder Zself
				// before a name is assigned.
				var a = kind == "faction" ? (rec.Str("name") ?? "Zself") : e.A;
				if (kind == "faction")
				{
					if (!Known(wd, p, e.B)) return "wrel.unknown";
					if (string.Equals(e.B, a, StringComparison.OrdinalIgnoreCase)) return "wrel.no.self";
					// Ancestors come from the parent's chain, which works even before the faction
					// has a name.
					foreach (var anc in Chain(wd, p, rec.Str("parent")))
						if (string.Equals(anc, e.B, StringComparison.OrdinalIgnoreCase)) return "wrel.no.ancestor";
					if (!e.Exact.HasValue && Array.IndexOf(RelLevels.Ids, e.Level) < 0) return "wrel.level.bad";
				}
				else
				{
					var x = PairProblem(wd, p, a, e.B); if (x != null) return x;
					if (!e.Exact.HasValue && Array.IndexOf(RelLevels.Ids, e.Level) < 0) return "wrel.level.bad";
				}
			}
			return null;
		}

		/// <summary>Assigns the record's codes: a faction also gets its ID (its game name); both kinds
		/// get a record SID and a quest SID.</summary>
		public static void Commit(Project p, JObject rec, Func<string, bool> factionTaken)
		{
			if (rec.Str("kind") == "faction")
			{
				rec["name"] = FactionName(p, rec, factionTaken);
				var n = WorldRev.Number(p, rec, "faction");
				var rev = WorldRev.Bump(rec, WorldRev.Without(rec, "label"));
				var sids = rec.Obj("sids");
				// A faction's record SID is built from its number with no revision and _Rel
				// appended. A relations record's SID carries the revision instead.
				sids["record"] = WorldSids.Plain(p.Id, "F", n) + "_Rel";
				var q = (int)sids.Long("q", 0);
				// The quest number is taken from the project counter only once, then reused on
				// later commits while it is stored.
				if (q <= 0) { q = p.NextCounter("quest"); sids["q"] = (long)q; }
				sids["quest"] = WorldSids.Rec(p.Id, "Q", q, rev);
				return;
			}
			var number = WorldRev.Number(p, rec, "rel");
			var revision = WorldRev.Bump(rec, WorldRev.Without(rec));
			var sidsObj = rec.Obj("sids");
			var quest = (int)sidsObj.Long("q", 0);
			if (quest <= 0) { quest = p.NextCounter("quest"); sidsObj["q"] = (long)quest; }
			sidsObj["record"] = WorldSids.Rec(p.Id, "R", number, revision);
			sidsObj["quest"] = WorldSids.Rec(p.Id, "Q", quest, revision);
		}

		public static string Pack(GameIndex gi)
		{
			// Returns DLC1 when the game index has a dlc1 layer, and BaseGame otherwise, including
			// when there is no index.
			return gi != null && gi.Layers().Contains("dlc1") ? "DLC1" : "BaseGame";
		}

		public static readonly string[] Parents = { "FreeStalkers", "Neutrals", "Bandits", "Militaries", "Duty", "Freedom",
			"Mercenaries", "Monolith", "Scientists", "Varta", "Noon", "Spark", "Corpus" };
	}
}
