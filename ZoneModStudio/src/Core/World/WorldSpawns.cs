using System;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// What the world records share for their spawn places: the spawn index and the place refusal.
    /// </summary>
    public static class WorldSpawns
    {
        // the spawn index may not load: the callers go on without it
        public static SpawnPosIndex TryLoad(GameIndex gi)
        {
            // Only these exception types mean "no index"; any other exception still reaches the
            // caller.
            try { return SpawnPosIndex.Load(gi); }
            catch (Exception e) when (e is System.IO.IOException || e is System.FormatException
                || e is ZmsException || e is InvalidOperationException || e is ArgumentException) { return null; }
        }

        // the place refusal of a record, by its kind; null when it may stand
        public static string Refusal(SpawnPosIndex idx, JObject rec)
        {
            // A missing or unknown kind gives null, so such a record is never refused.
            switch (rec.Str("kind"))
            {
                case "zone": return ZoneCheck.Refusal(idx, rec);
                case "scene": return SceneCheck.Refusal(idx, rec);
                default: return null;
            }
        }
    }
}
