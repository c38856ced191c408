using System.Collections.Generic;

namespace ZoneModStudio.Core.World;

/// <summary>A guide point that no longer matches what was recorded for it.</summary>
public sealed class GuideStale
{
    public string ModName, PakFile, GuideKey, GuideSid, Element, Trip;
    public int Had, Now;
}

/// <summary>Whether a mod's guide points still find their target.</summary>
public sealed class GuideCheck
{
    public int Points;
    public readonly List<GuideStale> Stale = new List<GuideStale>();
    public readonly List<string> Replaced = new List<string>();
    public readonly List<string> Unread = new List<string>();
    public readonly List<string> UnreadGuide = new List<string>();
    public readonly List<string> Outdated = new List<string>();
    /// <summary>
    /// Unread files and Points leave Ok untouched, while an unread guide fails it.
    /// </summary>
    public bool Ok { get { return Stale.Count == 0 && Replaced.Count == 0 && UnreadGuide.Count == 0 && Outdated.Count == 0; } }
}
