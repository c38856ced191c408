/*
 * Compares two snapshots of numeric record values and reports whole-record moves, renames,
 * additions and removals, plus per-path value changes. Compute first sorts record refs into
 * common, removed and added ones. It pairs removed refs with added ones by tag and shape, and then
 * by an identical value signature. It then diffs the leaves of every common or moved pair. Leaf
 * paths are compared in canonical form. When both snapshots carry anchors, ElementSegments and
 * CanonPath replace indexed list segments with anchor-based names, so reordered elements still
 * line up. Side holds each record's raw and canonical path maps and caches the per-list element
 * counts used to flag resized lists.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Hooks;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
	public sealed class BuildDiff : IBuildDiff
	{
		public DiffResult Diff(NumberSet older, NumberSet newer)
		{
			return Compute(older, newer);
		}

		/// <summary>The differences between two indexes held in memory, one line each: kind, ref,
		/// path, old and new value, tab-separated.</summary>
		public IEnumerable<string> Diff(GameIndex older, GameIndex newer)
		{
			// Null old or new values become empty fields, and lines keep the sorted order Compute
			// leaves the rows in.
			var lines = new List<string>();
			foreach (DiffRow r in Compute(SetOf(older), SetOf(newer)).Rows)
				lines.Add(r.Kind + "\t" + r.ShownRef + "\t" + r.Path + "\t" + (r.Old ?? "") + "\t" + (r.New ?? ""));
			return lines;
		}

		/// <summary>The rows and anchors a snapshot of the index would hold, without a file.</summary>
		private static NumberSet SetOf(GameIndex gi)
		{
			// AllRecords is set on both sides, so Present counts records with no numeric values as
			// present too.
			var set = new NumberSet { Info = new SnapshotInfo { BuildKey = gi.BuildKey, ProjectVersion = gi.ProjectVersion,
				Format = NumberSnapshots.FormatVersion, AllRecords = true } };
			foreach (Model.Record r in gi.Records)
			{
				Cfg.CfgNode tree = gi.Tree(r);
				// Records without a tree are left out entirely, so they appear as added or removed
				// if the other index has them.
				if (tree == null) continue;
				var flat = new Dictionary<string, string>(StringComparer.Ordinal);
				Cfg.PatchSimulator.Flat(tree, "", flat);
				var rows = new Dictionary<string, string>(StringComparer.Ordinal);
				// Only values passing IsNumberOrF are kept, trimmed; a record whose leaves are all
				// filtered out is still stored with an empty map.
				foreach (KeyValuePair<string, string> kv in flat) if (NumberSnapshots.IsNumberOrF(kv.Value)) rows[kv.Key] = kv.Value.Trim();
				set.Records[r.Ref] = rows;
				var anchors = new List<KeyValuePair<string, string>>();
				// Anchors are collected only for records that kept numeric leaves, and stored only
				// when any were found.
				if (rows.Count > 0) NumberSnapshots.CollectAnchors(tree, "", anchors);
				if (anchors.Count == 0) continue;
				var a = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (KeyValuePair<string, string> kv in anchors) a[kv.Key] = kv.Value;
				set.Anchors[r.Ref] = a;
			}
			return set;
		}

		/// <summary>
		/// Gives each indexed anchor path a stable name. Anchors are grouped by parent path and
		/// sorted by numeric index. Each element is named {value#k}, where k counts earlier
		/// siblings with the same anchor value. For example, w/[0]=gun, w/[1]=knife and w/[2]=gun
		/// become {gun#0}, {knife#0} and {gun#1}. Keys whose last segment is not an index key, or
		/// whose text between the first and last character does not parse as an integer, are
		/// skipped. Null or empty anchors give null, which makes CanonPath return paths unchanged.
		/// </summary>
		public static Dictionary<string, string> ElementSegments(Dictionary<string, string> anchors)
		{
			if (anchors == null || anchors.Count == 0)
			{
				return null;
			}
			var lists = new Dictionary<string, List<KeyValuePair<int, string>>>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, string> kv in anchors)
			{
				int slash = kv.Key.LastIndexOf('/');
				if (slash < 0)
				{
					continue;
				}
				string last = kv.Key.Substring(slash + 1);
				int n;
				if (!GameIndex.IsIndexKey(last) || !int.TryParse(last.Substring(1, last.Length - 2), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n))
				{
					continue;
				}
				string par = kv.Key.Substring(0, slash);
				List<KeyValuePair<int, string>> group;
				if (!lists.TryGetValue(par, out group))
				{
					group = new List<KeyValuePair<int, string>>();
					lists[par] = group;
				}
				group.Add(new KeyValuePair<int, string>(n, kv.Key));
			}
			var seg = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> grp in lists)
			{
				grp.Value.Sort((x, y) => { return x.Key.CompareTo(y.Key); });
				var dup = new Dictionary<string, int>(StringComparer.Ordinal);
				foreach (KeyValuePair<int, string> kv in grp.Value)
				{
					string f = anchors[kv.Value];
					int prev;
					// TryGetValue leaves prev at zero for an unseen value, so the first sibling
					// with a given anchor gets #0.
					dup.TryGetValue(f, out prev);
					dup[f] = prev + 1;
					seg[kv.Value] = "{" + f + "#" + prev.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
				}
			}
			return seg;
		}

		/// <summary>
		/// Rewrites a path one segment at a time. An index segment whose raw prefix path is a key
		/// in seg is replaced by its anchored name, and every other segment is copied. Tracing
		/// w/[2]/dmg with seg mapping w/[2] to {gun#1}: w is copied, /[2] becomes /{gun#1}, and
		/// /dmg is copied, giving w/{gun#1}/dmg. Lookups use the raw prefix, matching how
		/// ElementSegments keys its map.
		/// </summary>
		public static string CanonPath(string path, Dictionary<string, string> seg)
		{
			if (seg == null || path.IndexOf('[') < 0)
			{
				return path;
			}
			var sb = new System.Text.StringBuilder(path.Length + 16);
			for (int i = 0; i < path.Length; )
			{
				int j = i;
				int end = path.IndexOf('/', i + 1);
				if (end < 0)
				{
					end = path.Length;
				}
				string seg2 = path.Substring(j, end - j);
				string key = seg2.Length > 0 && seg2[0] == '/' ? seg2.Substring(1) : seg2;
				string anchored;
				if (GameIndex.IsIndexKey(key) && seg.TryGetValue(path.Substring(0, end), out anchored))
				{
					sb.Append('/').Append(anchored);
				}
				else
				{
					sb.Append(seg2);
				}
				i = end;
			}
			return sb.ToString();
		}

		/// <summary>
		/// True when any '/'-separated segment is an index key; paths without a bracket return
		/// false without splitting.
		/// </summary>
		private static bool HasIndex(string path)
		{
			if (path.IndexOf('[') < 0)
			{
				return false;
			}
			foreach (string t in path.Split('/'))
			{
				if (GameIndex.IsIndexKey(t))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Leaves maps raw path to value, Canon maps raw to canonical path, and ByCanon maps back,
		/// with the last raw path winning if two share a canonical path. Seg is null when anchors
		/// are off.
		/// </summary>
		private sealed class Side
		{
			public Dictionary<string, string> Leaves;
			public Dictionary<string, string> Seg;
			public Dictionary<string, string> Canon = new Dictionary<string, string>(StringComparer.Ordinal);
			public Dictionary<string, string> ByCanon = new Dictionary<string, string>(StringComparer.Ordinal);
			public Dictionary<string, int> Counts;
		}

		/// <summary>
		/// A null leaf map counts as empty. Compute passes useAnchors true only when both snapshots
		/// have anchors, so both sides of a comparison use the same path form.
		/// </summary>
		private static Side Prepare(Dictionary<string, string> leaves, Dictionary<string, string> anchors, bool useAnchors)
		{
			var s = new Side { Leaves = leaves ?? new Dictionary<string, string>(StringComparer.Ordinal) };
			s.Seg = useAnchors ? ElementSegments(anchors) : null;
			foreach (KeyValuePair<string, string> kv in s.Leaves)
			{
				string cp = CanonPath(kv.Key, s.Seg);
				s.Canon[kv.Key] = cp;
				s.ByCanon[cp] = kv.Key;
			}
			return s;
		}

		/// <summary>
		/// Counts distinct index segments under each canonical parent path, across leaf paths and
		/// anchor paths. For example, leaves x/[0]/a, x/[1]/a and x/[1]/b give x a count of 2. The
		/// result is cached on the Side, so later calls return it whatever anchors they pass.
		/// </summary>
		private static Dictionary<string, int> Counts(Side s, Dictionary<string, string> anchors)
		{
			if (s.Counts != null)
			{
				return s.Counts;
			}
			var sets = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
			Action<string> merge = raw =>
			{
				for (int j = 0, idx; j < raw.Length; j = idx)
				{
					idx = raw.IndexOf('/', j + 1);
					if (idx < 0)
					{
						idx = raw.Length;
					}
					string seg = raw.Substring(j + 1, idx - j - 1);
					if (GameIndex.IsIndexKey(seg))
					{
						string parent = CanonPath(raw.Substring(0, j), s.Seg);
						HashSet<string> set;
						if (!sets.TryGetValue(parent, out set))
						{
							set = new HashSet<string>(StringComparer.Ordinal);
							sets[parent] = set;
						}
						set.Add(seg);
					}
				}
			};
			foreach (string path in s.Leaves.Keys)
			{
				if (path.IndexOf('[') >= 0) merge(path);
			}
			if (anchors != null)
			{
				foreach (string path in anchors.Keys)
				{
					if (path.IndexOf('[') >= 0) merge(path);
				}
			}
			var counts = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, HashSet<string>> kv in sets)
			{
				counts[kv.Key] = kv.Value.Count;
			}
			s.Counts = counts;
			return counts;
		}

		/// <summary>
		/// Checks every proper prefix of the canonical path, from the empty string to the last
		/// parent, against both count maps. Where the counts differ, the row gets the old and new
		/// counts, and a deeper prefix overwrites a shallower one. For example, for w/{gun#0}/dmg,
		/// if w holds 2 elements in the old snapshot and 3 in the new, the row is marked resized
		/// from 2 to 3.
		/// </summary>
		private static void MarkResized(DiffRow row, string canon, Dictionary<string, int> a, Dictionary<string, int> b)
		{
			if (a == null || b == null || a.Count == 0)
			{
				return;
			}
			for (int i = 0, end; i < canon.Length; i = end)
			{
				end = canon.IndexOf('/', i + 1);
				if (end < 0)
				{
					end = canon.Length;
				}
				string key = canon.Substring(0, i);
				int na, nb;
				if (a.TryGetValue(key, out na) && b.TryGetValue(key, out nb) && na != nb)
				{
					row.ResizedFrom = na;
					row.ResizedTo = nb;
				}
			}
		}

		/// <summary>
		/// Fingerprints a record's content for rename matching: the canonical path and normalized
		/// value of each leaf, sorted and newline-joined, so leaf order does not matter. Records
		/// with fewer than three leaves get null and are never matched as renamed.
		/// </summary>
		private static string Signature(Side s)
		{
			if (s.Leaves.Count < 3)
			{
				return null;
			}
			var lines = new List<string>(s.Leaves.Count);
			foreach (KeyValuePair<string, string> kv in s.Leaves)
			{
				lines.Add(s.Canon[kv.Key] + "=" + Num.Norm(kv.Value));
			}
			lines.Sort(StringComparer.Ordinal);
			return string.Join("\n", lines.ToArray());
		}

		/// <summary>
		/// With all set, every record ref counts, including empty ones; otherwise only records
		/// holding at least one value count.
		/// </summary>
		private static HashSet<string> Present(NumberSet s, bool all)
		{
			var set = new HashSet<string>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, Dictionary<string, string>> kv in s.Records)
			{
				if (all || kv.Value.Count > 0)
				{
					set.Add(kv.Key);
				}
			}
			return set;
		}

		public static DiffResult Compute(NumberSet older, NumberSet newer)
		{
			var r = new DiffResult { Older = older.Info, Newer = newer.Info };
			// Broad and narrow mark which side lacks anchors and steer the IsFLiteral handling
			// below.
			bool anchoredPair = older.HasAnchors && newer.HasAnchors;
			bool broad = !older.HasAnchors;
			bool narrow = !newer.HasAnchors;
			bool allRecords = older.Info != null && newer.Info != null && older.Info.AllRecords && newer.Info.AllRecords;
			// Refs are processed in ordinal order, so pairing does not depend on hash-set order.
			HashSet<string> oldIds = Present(older, allRecords), newIds = Present(newer, allRecords);
			var idsOrdered = new List<string>(oldIds);
			idsOrdered.Sort(StringComparer.Ordinal);
			var removed = new List<string>();
			foreach (string r0 in idsOrdered) if (!newIds.Contains(r0)) removed.Add(r0);
			var added = new List<string>();
			foreach (string s in newIds) if (!oldIds.Contains(s)) added.Add(s);
			added.Sort(StringComparer.Ordinal);
			var pairs = new List<KeyValuePair<string, string>>();
			foreach (string i in idsOrdered)
			{
				if (newIds.Contains(i))
				{
					pairs.Add(new KeyValuePair<string, string>(i, i));
				}
			}
			var takenNew = new HashSet<string>(StringComparer.Ordinal);
			var matched = new HashSet<string>(StringComparer.Ordinal);
			var byShape = new Dictionary<string, List<string>>(StringComparer.Ordinal);
			// The prefix part from DiffRow.Split is ignored, so a removed record whose tag and
			// shape match an added one is reported as moved.
			foreach (string p in added)
			{
				string pPfx, pTag, pShape;
				DiffRow.Split(p, out pPfx, out pTag, out pShape);
				string sk = pTag + ":" + pShape;
				List<string> list;
				if (!byShape.TryGetValue(sk, out list))
				{
					list = new List<string>();
					byShape[sk] = list;
				}
				list.Add(p);
			}
			foreach (string p in removed)
			{
				string rPfx, rTag, rShape;
				DiffRow.Split(p, out rPfx, out rTag, out rShape);
				List<string> list;
				if (byShape.TryGetValue(rTag + ":" + rShape, out list))
				{
					// Each removed ref takes the first free added ref of its group in sorted
					// order, so an added ref pairs at most once; moved pairs are diffed leaf by
					// leaf like common ones.
					string cand = list.Find(x => { return !takenNew.Contains(x); });
					if (cand != null)
					{
						takenNew.Add(cand);
						matched.Add(p);
						r.Rows.Add(new DiffRow { Kind = "moved", Ref = p, NewRef = cand });
						r.Moved++;
						pairs.Add(new KeyValuePair<string, string>(p, cand));
					}
				}
			}
			var bySig = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (string a in added)
			{
				if (!takenNew.Contains(a))
				{
					string aPfx, aTag, aShape;
					DiffRow.Split(a, out aPfx, out aTag, out aShape);
					string sig = Signature(Prepare(newer.Records[a], newer.AnchorsOf(a), anchoredPair));
					// Only the first added ref per tag and signature is kept, so among identical
					// added records only that one can be claimed by a rename.
					if (sig != null && !bySig.ContainsKey(aTag + "\n" + sig)) bySig[aTag + "\n" + sig] = a;
				}
			}
			if (bySig.Count > 0)
			{
				foreach (string i in removed)
				{
					if (!matched.Contains(i))
					{
						string rPfx, rTag, rShape;
						DiffRow.Split(i, out rPfx, out rTag, out rShape);
						// Renamed pairs are not added to pairs, so they yield no leaf rows; a
						// second removed record with the same signature finds the target taken and
						// is reported removed.
						string sig = Signature(Prepare(older.Records[i], older.AnchorsOf(i), anchoredPair));
						string j;
						if (sig != null && bySig.TryGetValue(rTag + "\n" + sig, out j) && !takenNew.Contains(j))
						{
							takenNew.Add(j);
							matched.Add(i);
							r.Rows.Add(new DiffRow { Kind = "renamed", Ref = i, NewRef = j });
							r.Renamed++;
						}
					}
				}
			}
			// Whatever stayed unmatched is reported as a whole-record removal or addition.
			foreach (string r0 in removed)
			{
				if (!matched.Contains(r0))
				{
					r.Rows.Add(new DiffRow { Kind = "recordRemoved", Ref = r0 });
					r.RecordsRemoved++;
				}
			}
			foreach (string s in added)
			{
				if (!takenNew.Contains(s))
				{
					r.Rows.Add(new DiffRow { Kind = "recordAdded", Ref = s });
					r.RecordsAdded++;
				}
			}
			foreach (KeyValuePair<string, string> p in pairs)
			{
				Dictionary<string, string> oldRec = older.Records[p.Key], newRec = newer.Records[p.Value];
				Dictionary<string, string> oldAnch = older.AnchorsOf(p.Key), newAnch = newer.AnchorsOf(p.Value);
				Side os = Prepare(oldRec, oldAnch, anchoredPair), ns = Prepare(newRec, newAnch, anchoredPair);
				// Rows for a paired record carry the new ref.
				string label = p.Key == p.Value ? p.Key : p.Value;
				foreach (KeyValuePair<string, string> kv in ns.Leaves)
				{
					string canon = ns.Canon[kv.Key];
					string prevRaw;
					// Leaves match by canonical path, and a row is made only when Num.Close
					// rejects the two values.
					if (os.ByCanon.TryGetValue(canon, out prevRaw))
					{
						string prev = os.Leaves[prevRaw];
						if (!Num.Close(prev, kv.Value))
						{
							// With anchors on, an index left in the canonical path had no anchor
							// name; otherwise any index in the raw path marks the row positional.
							var ch = new DiffRow { Kind = "changed", Ref = label, Path = kv.Key, Old = prev, New = kv.Value, Positional = anchoredPair ? HasIndex(canon) : HasIndex(kv.Key) };
							MarkResized(ch, canon, Counts(os, oldAnch), Counts(ns, newAnch));
							r.Rows.Add(ch);
							r.Changed++;
						}
					}
					else if (broad && NumberSnapshots.IsFLiteral(kv.Value))
					{
						// When the old snapshot lacks anchors, a new-only leaf passing IsFLiteral
						// is only counted, not reported as added.
						r.NotInOld++;
					}
					else
					{
						var ad = new DiffRow { Kind = "added", Ref = label, Path = kv.Key, New = kv.Value, Positional = anchoredPair ? HasIndex(canon) : HasIndex(kv.Key) };
						MarkResized(ad, canon, Counts(os, oldAnch), Counts(ns, newAnch));
						r.Rows.Add(ad);
						r.Added++;
					}
				}
				foreach (KeyValuePair<string, string> kv in os.Leaves)
				{
					string canon = os.Canon[kv.Key];
					if (!ns.ByCanon.ContainsKey(canon))
					{
						// Likewise, when the new snapshot lacks anchors, an old-only leaf passing
						// IsFLiteral goes into the same NotInOld counter.
						if (narrow && NumberSnapshots.IsFLiteral(kv.Value))
						{
							r.NotInOld++;
						}
						else
						{
							var rm = new DiffRow { Kind = "removed", Ref = label, Path = kv.Key, Old = kv.Value, Positional = anchoredPair ? HasIndex(canon) : HasIndex(kv.Key) };
							MarkResized(rm, canon, Counts(os, oldAnch), Counts(ns, newAnch));
							r.Rows.Add(rm);
							r.Removed++;
						}
					}
				}
			}
			// A null path sorts as empty, ahead of any non-empty path of the same shown ref.
			r.Rows.Sort((x, y) => { int c = string.CompareOrdinal(x.ShownRef, y.ShownRef); return c == 0 ? string.CompareOrdinal(x.Path ?? "", y.Path ?? "") : c; });
			return r;
		}

		/// <summary>
		/// Pairs the snapshot whose BuildKey matches currentKey, ignoring case, with the other
		/// snapshot of latest Age, with ties going to the latest CreatedUtc. Returns null when the
		/// list or key is null, when no snapshot has the key, or when every snapshot has it.
		/// </summary>
		public static KeyValuePair<SnapshotInfo, SnapshotInfo>? Pair(List<SnapshotInfo> all, string currentKey)
		{
			if (all == null || currentKey == null)
			{
				return null;
			}
			SnapshotInfo newer = all.Find(s => { return string.Equals(s.BuildKey, currentKey, StringComparison.OrdinalIgnoreCase); });
			if (newer == null)
			{
				return null;
			}
			SnapshotInfo older = null;
			foreach (SnapshotInfo s in all)
			{
				if (!string.Equals(s.BuildKey, currentKey, StringComparison.OrdinalIgnoreCase) && (older == null || s.Age > older.Age || s.Age == older.Age && s.CreatedUtc > older.CreatedUtc))
				{
					older = s;
				}
			}
			return older == null ? (KeyValuePair<SnapshotInfo, SnapshotInfo>?)null : new KeyValuePair<SnapshotInfo, SnapshotInfo>(older, newer);
		}
	}
}
