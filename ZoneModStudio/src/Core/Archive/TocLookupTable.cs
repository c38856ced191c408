namespace ZoneModStudio.Core.Archive;

/// <summary>
/// A TOC lookup table as TocLookupBuilder makes it: one seed per bucket, the input index held by
/// each slot, and the slots of the stray ids.
/// </summary>
public sealed class TocLookupTable
{
    public int[] Seeds;
    public int[] Slots;
    public int[] Strays;
}

/// <summary>The work one TocLookupBuilder.Build did.</summary>
public sealed class TocLookupStats
{
    public int Ids, Buckets, LargestBucket, Seeded, Direct, StrayBuckets, StrayIds;
    public long HashCalls;
}
