using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Records
{
	/// <summary>cross-cutting per-project hooks: the old-build detection and
	/// do-the-records-differ-from-what-is-in-the-mod-yet</summary>
	public static class OwnInstall
	{
		public static bool HasClones(Project p)
		{
			if (p == null) return false;
			foreach (JObject r in p.Records)
				if (r.Str("kind") == "clone") return true;
			return false;
		}
		/// <summary>stash roots and world additions count as weapon/record installs, too</summary>
		public static bool HasNewRoots(Project p)
		{
			return HasClones(p) || (p != null && p.RecordsOf("stash").Count > 0) || WorldKinds.Any(p);
		}
		/// <summary>installed, and the sidecar has not a single own_ anywhere on it</summary>
		public static bool IsOldBuild(Project p, JObject mod)
		{
			// Only an installed mod with clones, stash roots or world additions can be an old
			// build.
			if (!HasNewRoots(p) || mod == null || mod.Str("state") != "installed") return false;
			JObject sids = mod.Obj("sids");
			// An installed sidecar without any sids object is an old build.
			if (sids == null) return true;
			foreach (string layer in sids.Keys)
			{
				List<object> arr = sids.Arr(layer);
				if (arr != null && arr.Count > 0) return false;
			}
			return true;
		}
		public static bool RecordsChanged(Project p, JObject mod)
		{
			if (p == null || mod == null) return false;
			string hash = mod.Str("recordsHash");
			// With no records left, the records changed only if a hash had been stored before.
			return p.RecordCount == 0 ? hash != null : hash != p.RecordsHash();
		}
	}
}
