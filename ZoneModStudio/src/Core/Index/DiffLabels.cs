/*
 * Builds short display labels for snapshots, adding only as much detail as needed to tell a
 * snapshot apart from others of the same project version. Label starts from the version and adds a
 * build id or a local read time only when a peer shares that version. The NumberPoint overload
 * converts points to SnapshotInfo and reuses it.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
	public static class DiffLabels
	{
		public static string Date(DateTime utc)
		{
			return utc.ToLocalTime().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Gives the version alone when no other peer has that version. It adds the build id when s
		/// has one that no such peer shares; a peer without a build id counts as sharing it.
		/// Otherwise it adds the read time: the date only, date and HH:mm if a peer was read the
		/// same day, or date and HH:mm:ss if one was read in the same minute. Peers that are s
		/// itself or share its Key16 are skipped.
		/// </summary>
		public static string Label(SnapshotInfo s, IList<SnapshotInfo> peers, string lang)
		{
			if (s == null)
			{
				return "?";
			}
			string ver = s.ProjectVersion ?? "?";
			bool sameVersion = false, buildShared = false, sameDay = false, sameMinute = false;
			if (peers != null)
			{
				foreach (SnapshotInfo p in peers)
				{
					if (p == null || ReferenceEquals(p, s) || string.Equals(p.Key16, s.Key16, StringComparison.OrdinalIgnoreCase))
						continue;
					if (!string.Equals(p.ProjectVersion ?? "?", ver, StringComparison.Ordinal))
						continue;
					sameVersion = true;
					buildShared |= string.IsNullOrEmpty(p.SteamBuildId) || string.Equals(p.SteamBuildId, s.SteamBuildId, StringComparison.Ordinal);
					sameDay |= Date(p.Age) == Date(s.Age);
					sameMinute |= Date(p.Age) == Date(s.Age) && Time(p.Age) == Time(s.Age);
				}
			}
			if (!sameVersion)
				return ver;
			if (!string.IsNullOrEmpty(s.SteamBuildId) && !buildShared)
				return ver + " · " + string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.Get(lang, "diff.build"), s.SteamBuildId);
			string when = !sameMinute ? (sameDay ? Date(s.Age) + " " + Time(s.Age) : Date(s.Age)) : Date(s.Age) + " " + s.Age.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
			return ver + " · " + string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.Get(lang, "diff.read"), when);
		}

		public static string Time(DateTime utc)
		{
			return utc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		}

		public static SnapshotInfo InfoOf(NumberPoint p)
		{
			return p == null ? null : new SnapshotInfo { BuildKey = p.Key16, ProjectVersion = p.Version, SteamBuildId = p.SteamBuildId, IndexedUtc = p.ReadUtc, CreatedUtc = p.ReadUtc };
		}

		public static string Label(NumberPoint p, IList<NumberPoint> builds, string lang)
		{
			if (p == null)
			{
				return "?";
			}
			var peers = new List<SnapshotInfo>();
			SnapshotInfo self = null;
			foreach (NumberPoint b in builds ?? new List<NumberPoint>())
			{
				SnapshotInfo it = InfoOf(b);
				peers.Add(it);
				// Taking self from the converted list lets the ReferenceEquals check skip it.
				if (string.Equals(b.Key16, p.Key16, System.StringComparison.OrdinalIgnoreCase))
					self = it;
			}
			return Label(self ?? InfoOf(p), peers, lang);
		}

		public static bool SameVersion(SnapshotInfo a, SnapshotInfo b)
		{
			return a != null && b != null && string.Equals(a.ProjectVersion ?? "?", b.ProjectVersion ?? "?", StringComparison.Ordinal);
		}
	}
}
