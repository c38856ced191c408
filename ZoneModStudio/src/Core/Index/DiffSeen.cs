/*
 * Records in the settings object which diff pairs have been seen, as a string list under Key
 * capped at 64 entries, dropping the oldest first.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
	public static class DiffSeen
	{
		public const string Key = "numbers.diffSeen";

		public static bool Has(JObject settings, string pairId)
		{
			List<object> a = settings == null ? null : settings.Arr(Key);
			return a != null && pairId != null && a.Exists(o => { return o as string == pairId; });
		}

		public static void Mark(JObject settings, string pairId)
		{
			if (settings == null || pairId == null || Has(settings, pairId))
			{
				return;
			}
			List<object> cur = settings.Arr(Key);
			// The stored list is copied, extended and trimmed, then written back under Key.
			var list = cur == null ? new List<object>() : new List<object>(cur);
			list.Add(pairId);
			while (list.Count > 64)
			{
				list.RemoveAt(0);
			}
			settings[Key] = list;
		}
	}
}
