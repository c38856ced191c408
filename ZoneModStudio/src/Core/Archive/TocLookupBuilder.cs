using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>
    /// Builds a TOC lookup table in C#: ids are hashed into n|1 buckets,
    /// buckets with several ids get a seed that spreads them onto free slots,
    /// single-id buckets point straight at a slot, and buckets no seed
    /// separates become strays.
    /// </summary>
    public sealed class TocLookupBuilder : ITocLookupBuilder
    {
        /// <summary>Most chunk ids one table holds.</summary>
        public const int MaxIds = 1 << 24;

        /// <summary>Seeds tried per bucket by default.</summary>
        public const int DefaultSeedLimit = 1 << 16;

        /// <summary>
        /// Hash budget of one build: BudgetBase plus BudgetPerId for each id.
        /// Buckets still unseeded when it runs out become strays.
        /// </summary>
        public const long BudgetPerId = 64;
        /// <summary>
        /// For n = 1000 the budget is 4,194,304 + 64,000 = 4,258,304 hash calls.
        /// </summary>
        public const long BudgetBase = 4L * 1024 * 1024;

        private readonly int seedLimit;

        public TocLookupBuilder() : this(DefaultSeedLimit) { }

        /// <summary>
        /// seedLimit bounds the seeds tried per bucket; a power-of-two id count
        /// also caps them at the id count. A bucket no allowed seed separates
        /// becomes a stray instead of hanging the build.
        /// </summary>
        public TocLookupBuilder(int seedLimit)
        {
            // Zero is allowed: then no seed is tried, and every bucket with two or more ids
            // becomes a stray.
            if (seedLimit < 0) throw new ArgumentOutOfRangeException("seedLimit");
            this.seedLimit = seedLimit;
        }

        /// <summary>Work the last Build did. null until it has run.</summary>
        public TocLookupStats LastStats { get; private set; }

        /// <summary>Buckets a table has: the id count made odd.</summary>
        public static int BucketCount(int n) { return n | 1; }

        /// <summary>
        /// A bad id list is refused with E21 before any work, and the finished table is checked
        /// again by TocLookupRules.Problem before it is returned.
        /// </summary>
        public TocLookupTable Build(IList<byte[]> chunkIds)
        {
            TocLookupRules.RequireIds(chunkIds);
            int n = chunkIds.Count;
            // n = 4 gives 5 buckets and n = 5 also gives 5, always within T2's range of 1..2n+1.
            int buckets = BucketCount(n);

            // Every buffer below reads this copy of the ids, in the order given.
            var ids = new byte[n][];
            for (int i = 0; i < n; i++) ids[i] = chunkIds[i];

            // Bucket each id: its seed-0 hash modulo the bucket count.
            var bucket = new int[n];
            // This is a counting sort. After the prefix sum, bucket b's ids sit at
            // bucketOf[start[b]..start[b+1]). Counts 2, 0, 1 give start 0, 2, 2, 3.
            var start = new int[buckets + 1];
            for (int i = 0; i < n; i++)
            {
                bucket[i] = (int)(ZenHash.TocSeed(0, ids[i]) % (ulong)buckets);
                start[bucket[i] + 1]++;
            }
            for (int b = 0; b < buckets; b++) start[b + 1] += start[b];

            // Stable lists: ascending input index within each bucket, and
            // buckets themselves in ascending order.
            var bucketOf = new int[n];
            var filled = new int[buckets];
            for (int i = 0; i < n; i++)
            {
                int b = bucket[i];
                bucketOf[start[b] + filled[b]] = i;
                filled[b]++;
            }

            var stats = new TocLookupStats { Ids = n, Buckets = buckets };
            // Most ids first; equal counts by lower bucket index.
            var order = new List<long>();
            for (int b = 0; b < buckets; b++)
            {
                int count = start[b + 1] - start[b];
                if (count > stats.LargestBucket) stats.LargestBucket = count;
                // The key (n - count) << 32 | b sorts larger buckets first and breaks ties by
                // bucket index. With n = 10, a 4-id bucket 3 gets 6 << 32 | 3. Only buckets of two
                // or more ids are seeded here. Single ids go direct below, and empty buckets keep
                // seed 0.
                if (count >= 2) order.Add((long)(uint)(n - count) << 32 | (uint)b);
            }
            order.Sort();

            var seed = new int[buckets];
            var slot = new int[n];     // input index holding each slot, -1 while free
            for (int i = 0; i < n; i++) slot[i] = -1;

            // Slots hit by the current candidate seed, marked with its round.
            var tryAt = new int[n];
            int round = 0;
            var tried = new int[Math.Max(stats.LargestBucket, 1)];
            long budget = BudgetBase + BudgetPerId * n;
            var stray = new List<int>();

            // A power-of-two id count tries at most n seeds per bucket.
            int seedCap = (n & n - 1) == 0 ? Math.Min(seedLimit, n) : seedLimit;

            foreach (long bigOrder in order)
            {
                int b = (int)(bigOrder & 0xFFFFFFFFL);
                int start2 = start[b];
                int stop = start[b + 1];
                int found = 0;
                // Seeds start at 1 because 0 is both the bucketing hash and the mark of an empty
                // bucket, and a positive seed reads as Seeded. The budget is checked only between
                // seeds, so one candidate may take it a few calls below zero.
                for (int t = 1; t <= seedCap && budget > 0; t++)
                {
                    // Marks carry the round number, so tryAt need not be cleared for each
                    // candidate. On wraparound the array is cleared and rounds restart at 1, so
                    // stale marks never match.
                    if (round == int.MaxValue)
                    {
                        Array.Clear(tryAt, 0, n);
                        round = 0;
                    }
                    round++;
                    bool taken = false;
                    for (int j = start2; j < stop; j++)
                    {
                        budget--;
                        int at = (int)(ZenHash.TocSeed(t, ids[bucketOf[j]]) % (ulong)n);
                        // Taken by a placed id, or again in this candidate: the
                        // seed does not separate this bucket's ids and the next
                        // one is tried.
                        if (slot[at] >= 0 || tryAt[at] == round) { taken = true; break; }
                        tryAt[at] = round;
                        tried[j - start2] = at;
                    }
                    if (!taken) { found = t; break; }
                }

                // Slots are claimed only once a whole bucket fits, so a rejected candidate leaves
                // slot untouched.
                if (found > 0)
                {
                    seed[b] = found;
                    for (int j = start2; j < stop; j++) slot[tried[j - start2]] = bucketOf[j];
                    stats.Seeded++;
                }
                else
                {
                    // ~n marks a stray bucket; its ids take free slots below.
                    seed[b] = ~n;
                    stray.Add(b);
                }
            }
            // Counts every hash actually made, including any made after the budget reached zero.
            stats.HashCalls = BudgetBase + BudgetPerId * n - budget;

            // Direct slots: each single-id bucket takes the next free slot.
            int nextSlot = 0;
            // Direct buckets are placed before strays. Both take the lowest free slot in turn, and
            // nextSlot only moves forward, so this order fixes the layout. Free slots never run
            // out, since n slots hold n ids.
            for (int b = 0; b < buckets; b++)
            {
                if (start[b + 1] - start[b] != 1) continue;
                while (slot[nextSlot] >= 0) nextSlot++;
                slot[nextSlot] = bucketOf[start[b]];
                // ~nextSlot reads back as a slot below n, so Kind sees Direct. Slot 0 is written
                // as -1.
                seed[b] = ~nextSlot;
                stats.Direct++;
            }

            // Stray buckets in ascending order, their ids sorted by CompareIds,
            // fill the remaining free slots.
            stray.Sort();
            var strays = new List<int>();
            foreach (int b in stray)
            {
                var members = new List<int>();
                for (int j = start[b]; j < start[b + 1]; j++) members.Add(bucketOf[j]);
                // Sorting by id makes a stray bucket's layout independent of the order in which
                // the ids were given.
                members.Sort((x, y) => TocLookupRules.CompareIds(ids[x], ids[y]));
                foreach (int i in members)
                {
                    while (slot[nextSlot] >= 0) nextSlot++;
                    slot[nextSlot] = i;
                    strays.Add(nextSlot);
                }
            }

            // Stray slots are stored in ascending order.
            strays.Sort();
            stats.StrayBuckets = stray.Count;
            stats.StrayIds = strays.Count;

            var table = new TocLookupTable { Seeds = seed, Slots = slot, Strays = strays.ToArray() };
            // Defense in depth: the algorithm makes these true, and a table that
            // is not is a better refusal than a broken archive.
            string problem = TocLookupRules.Problem(chunkIds, table);
            // LastStats is set only after this check passes, so a refused build leaves the
            // previous stats in place.
            if (problem != null) throw new ZmsException("E21", "could not make a valid TOC lookup table: " + problem, null);
            LastStats = stats;
            return table;
        }
    }
}
